// Builds the game's scene on the stand-ins for a test: players, a run, a generated level.
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace Hunted.Tests
{
    internal static class World
    {
        /// <summary>
        /// Destroys every object but the plug-in's and leaves a lone host in a multiplayer room.
        /// </summary>
        internal static void Clear()
        {
            var keep = Plugin.Instance.gameObject;
            foreach (var go in Object.FindObjectsByType<GameObject>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (go != null && go != keep && go.transform.parent == null)
                {
                    Object.DestroyImmediate(go);
                }
            }
            PhotonView.Registry.Clear();
            PhotonNetwork.Prefabs.Clear();
            PhotonNetwork.IsMasterClient = true;
            PhotonNetwork.InRoom = true;
            PhotonNetwork.LocalPlayer = new Player { ActorNumber = 1, NickName = "Host" };
            PhotonNetwork.CurrentRoom = new Room(PhotonNetwork.LocalPlayer);
            SemiFunc.inputDown.Clear();
            SemiFunc.inputHeld.Clear();
            SemiFunc.inputUp.Clear();
        }

        internal static T Make<T>(string name) where T : Component => new GameObject(name).AddComponent<T>();

        /// <summary>The game's managers, in a multiplayer game.</summary>
        internal static void Game()
        {
            Make<GameManager>("Game Manager").gameMode = 1;
            Make<GameDirector>("Game Director").currentState = GameDirector.gameState.Main;
            Make<StatsManager>("Stats Manager");
            Make<EnemyDirector>("Enemy Director");
            Make<RunManager>("Run Manager");
        }

        /// <summary>A Photon player in the room, with the mod's build set unless <paramref name="modded"/> is false.</summary>
        internal static Player RoomPlayer(int actor, string name)
        {
            var player = new Player { ActorNumber = actor, NickName = name };
            PhotonNetwork.CurrentRoom.AddPlayer(player);
            return player;
        }

        /// <summary>
        /// A player's avatar with the parts the game's player prefab has; the local one's view is
        /// ours and it has the player controller.
        /// </summary>
        internal static PlayerAvatar Avatar(string name, string steamId, bool local, Player owner = null)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            var view = go.AddComponent<PhotonView>();
            view.IsMine = local;
            view.Owner = owner ?? (local ? PhotonNetwork.LocalPlayer : null);
            go.AddComponent<Rigidbody>();
            go.AddComponent<BoxCollider>();
            var avatar = go.AddComponent<PlayerAvatar>();
            avatar.playerName = name;
            avatar.steamID = steamId;
            avatar.playerHealth = go.AddComponent<PlayerHealth>();
            avatar.playerHealth.playerAvatar = avatar;
            avatar.playerHealth.photonView = view;
            avatar.tumble = Part<PlayerTumble>(go, "Tumble");
            avatar.tumble.playerAvatar = avatar;
            avatar.RoomVolumeCheck = go.AddComponent<RoomVolumeCheck>();
            avatar.PlayerVisionTarget = go.AddComponent<PlayerVisionTarget>();
            avatar.PlayerVisionTarget.VisionTransform = new GameObject("Vision").transform;
            avatar.PlayerVisionTarget.VisionTransform.SetParent(go.transform, false);
            avatar.PlayerVisionTarget.VisionTransform.localPosition = Vector3.up * 1.5f;
            avatar.playerAvatarVisuals = Part<PlayerAvatarVisuals>(go, "Visuals");
            avatar.playerAvatarVisuals.playerAvatar = avatar;
            avatar.playerCosmetics = go.AddComponent<PlayerCosmetics>();
            avatar.playerCosmetics.playerAvatarVisuals = avatar.playerAvatarVisuals;
            avatar.playerDeathHead = Part<PlayerDeathHead>(go, "Death Head");
            avatar.playerDeathHead.playerAvatar = avatar;
            var grabber = go.AddComponent<PhysGrabber>();
            grabber.playerAvatar = avatar;
            grabber.photonView = view;
            grabber.isLocal = local;
            if (local)
            {
                var controller = go.AddComponent<PlayerController>();
                controller.playerAvatarScript = avatar;
                controller.rb = go.GetComponent<Rigidbody>();
            }
            go.SetActive(true);
            return avatar;
        }

        private static T Part<T>(GameObject parent, string name) where T : Component
        {
            var part = new GameObject(name);
            part.transform.SetParent(parent.transform, false);
            return part.AddComponent<T>();
        }

        /// <summary>
        /// Makes the run's current level a playable one and lets its generator run to the end.
        /// </summary>
        internal static LevelGenerator Level(int frames = 600)
        {
            var level = new GameObject("Level").AddComponent<Level>();
            var run = RunManager.instance;
            run.levels.Add(level);
            run.levelCurrent = level;
            var generator = new GameObject("Level Generator").AddComponent<LevelGenerator>();
            generator.Level = level;
            for (int i = 0; i < frames && !generator.Generated; i++)
            {
                EngineLoop.Step();
            }
            return generator;
        }
    }
}
