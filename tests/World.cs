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
        /// Loads an empty scene (what the game keeps across scene loads stays, the plug-in's object
        /// with it) and leaves a lone host in a multiplayer room.
        /// </summary>
        internal static void Clear()
        {
            _ = Plugin.Instance;
            EngineLoop.LoadScene();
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

        /// <summary>A Photon player in the room.</summary>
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

        /// <summary>The game's player prefab, registered with Photon under its name.</summary>
        internal static void PlayerPrefab()
        {
            var avatar = Avatar("Player", null, false);
            GameDirector.instance.PlayerList.Remove(avatar);
            PhotonNetwork.Prefabs[avatar.gameObject.name] = EngineLoop.MakePrefab(avatar.gameObject);
            Make<NetworkManager>("Network Manager").playerAvatarPrefab = avatar.gameObject;
        }

        private static T Part<T>(GameObject parent, string name) where T : Component
        {
            var part = new GameObject(name);
            part.transform.SetParent(parent.transform, false);
            return part.AddComponent<T>();
        }

        /// <summary>
        /// Makes the run's current level a playable one and lets its generator run to the end. With
        /// <paramref name="rooms"/> the level has the prefabs of <see cref="Rooms"/>.
        /// </summary>
        internal static LevelGenerator Level(int frames = 600, bool rooms = false)
        {
            var level = new GameObject("Level").AddComponent<Level>();
            if (rooms) Rooms(level);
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

        /// <summary>
        /// Gives a level the prefabs its generator builds from, registered with Photon: the truck
        /// ("Start Room": a truck room volume and level point), a room module ("Room": a room volume
        /// filling its 15 m tile, three level points, a lamp and a map floor) and a wall plug.
        /// </summary>
        internal static void Rooms(Level level)
        {
            var truck = new GameObject("Start Room");
            truck.AddComponent<StartRoom>();
            truck.AddComponent<Module>().StartRoom = true;
            var truckVolume = Part<RoomVolume>(truck, "Truck Volume", new Vector3(0f, 0f, -5f));
            truckVolume.Truck = true;
            truckVolume.gameObject.AddComponent<BoxCollider>().size = new Vector3(8f, 4f, 10f);
            var truckPoint = Part<LevelPoint>(truck, "Truck Point", new Vector3(0f, 0f, -5f));
            truckPoint.Truck = truckPoint.inStartRoom = true;
            truckPoint.Room = truckVolume;
            level.StartRooms.Add(Prefab("Level/" + truck.name, truck));

            var room = new GameObject("Room");
            var module = room.AddComponent<Module>();
            var volume = Part<RoomVolume>(room, "Room Volume", Vector3.zero);
            volume.Module = module;
            volume.gameObject.AddComponent<BoxCollider>().size = new Vector3(15f, 6f, 15f);
            foreach (var spot in new[] { new Vector3(-4f, 0f, -4f), new Vector3(4f, 0f, 4f), new Vector3(4f, 0f, -4f) })
                Part<LevelPoint>(room, "Level Point", spot).Room = volume;
            var lamp = Part<Light>(room, "Lamp", Vector3.up * 3f);
            var prop = lamp.gameObject.AddComponent<PropLight>();
            prop.lightComponent = lamp;
            prop.originalIntensity = lamp.intensity;
            var floor = Part<DirtFinderMapFloor>(room, "Map Floor", Vector3.zero);
            floor.MapObject = Part<MapObject>(floor.gameObject, "Map Object", Vector3.zero);
            Part<SpriteRenderer>(floor.MapObject.gameObject, "Sprite", Vector3.zero);
            level.Modules.Add(Prefab("Level/" + room.name, room));

            level.BlockObject = new PrefabRef { ResourcePath = "Level/Wall Plug" };
        }

        /// <summary>An object made switched off, so it wakes only once it is a prefab or in place.</summary>
        internal static GameObject Asset(string name)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            return go;
        }

        /// <summary>
        /// Makes an object a prefab asset, registered with Photon under <paramref name="path"/>, and
        /// switches it on, so its copies wake.
        /// </summary>
        internal static PrefabRef Prefab(string path, GameObject go)
        {
            PhotonNetwork.Prefabs[path] = EngineLoop.MakePrefab(go);
            go.SetActive(true);
            return new PrefabRef { Prefab = go, ResourcePath = path };
        }

        private static T Part<T>(GameObject parent, string name, Vector3 position) where T : Component
        {
            var part = Part<T>(parent, name);
            part.transform.localPosition = position;
            return part;
        }
    }
}
