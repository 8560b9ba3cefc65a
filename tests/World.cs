// Builds the game's scene on the stand-ins for a test: players, a run, a generated level, the game's prefabs.
using System.Globalization;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using MenuLib.MonoBehaviors;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.AI;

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

        /// <summary>
        /// A multiplayer game with <paramref name="players"/> players in the room, the host's avatar
        /// ('Host', view 901) and, with two players or more, player 2's ('Ann', view 902). The game is
        /// the host's, or with <paramref name="client"/> Ann's.
        /// </summary>
        internal static (PlayerAvatar host, PlayerAvatar ann) Round(int players = 1, bool client = false)
        {
            Clear();
            Game();
            var hostPlayer = PhotonNetwork.LocalPlayer;
            for (var actor = 2; actor <= players; actor++) RoomPlayer(actor, "Player " + actor);
            if (client)
            {
                PhotonNetwork.IsMasterClient = false;
                PhotonNetwork.LocalPlayer = PhotonNetwork.CurrentRoom.Players[2];
            }
            var host = Avatar("Host", "1", !client, hostPlayer);
            host.photonView.ViewID = 901;
            if (players < 2) return (host, null);
            var ann = Avatar("Ann", "2", client, PhotonNetwork.CurrentRoom.Players[2]);
            ann.photonView.ViewID = 902;
            return (host, ann);
        }

        /// <summary>The host's lobby panel slider of that name set to that value.</summary>
        internal static void Lobby(string slider, int value)
        {
            var lobby = Make<MenuPageLobby>("Lobby");
            EngineLoop.Step();
            Object.FindObjectsByType<REPOSlider>(FindObjectsSortMode.None).Single(s => s.text == slider).SetValue(value);
            Object.DestroyImmediate(lobby.gameObject);
        }

        /// <summary>The killer room's centre as the host published it.</summary>
        internal static Vector3 KillerRoomCentre()
        {
            var parts = ((string)PhotonNetwork.CurrentRoom.CustomProperties["Hunted.KillerRoom"]).Split('|');
            return new Vector3(float.Parse(parts[0], CultureInfo.InvariantCulture), 0f, float.Parse(parts[1], CultureInfo.InvariantCulture));
        }

        /// <summary>The game's player prefab, registered with Photon under its name.</summary>
        internal static void PlayerPrefab()
        {
            var avatar = Avatar("Player", null, false);
            GameDirector.instance.PlayerList.Remove(avatar);
            PhotonNetwork.Prefabs[avatar.gameObject.name] = EngineLoop.MakePrefab(avatar.gameObject);
            Make<NetworkManager>("Network Manager").playerAvatarPrefab = avatar.gameObject;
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
            var volume = Part<RoomVolume>(room, "Room Volume");
            volume.Module = module;
            volume.gameObject.AddComponent<BoxCollider>().size = new Vector3(15f, 6f, 15f);
            foreach (var spot in new[] { new Vector3(-4f, 0f, -4f), new Vector3(4f, 0f, 4f), new Vector3(4f, 0f, -4f) })
                Part<LevelPoint>(room, "Level Point", spot).Room = volume;
            var lamp = Part<Light>(room, "Lamp", Vector3.up * 3f);
            var prop = lamp.gameObject.AddComponent<PropLight>();
            prop.lightComponent = lamp;
            prop.originalIntensity = lamp.intensity;
            var floor = Part<DirtFinderMapFloor>(room, "Map Floor");
            floor.MapObject = Part<MapObject>(floor, "Map Object");
            Part<SpriteRenderer>(floor.MapObject, "Sprite");
            level.Modules.Add(Prefab("Level/" + room.name, room));

            level.BlockObject = new PrefabRef { ResourcePath = "Level/Wall Plug" };
        }

        /// <summary>The game's level-1 enemy setups the killers' tools come from: the bang group and the ceiling eye.</summary>
        internal static void EnemySetups()
        {
            var director = EnemyDirector.instance;
            var bangs = Setup("Enemy - Bang");
            bangs.spawnObjects.Add(Prefab("Enemies/Enemy - Bang Director", BangDirector()));
            bangs.spawnObjects.Add(Prefab("Enemies/Enemy - Bang", Bang()));
            director.enemiesDifficulty1.Add(bangs);
            var eye = Setup("Enemy - Ceiling Eye");
            eye.spawnObjects.Add(Prefab("Enemies/Enemy - Ceiling Eye", CeilingEye()));
            director.enemiesDifficulty1.Add(eye);
        }

        /// <summary>
        /// The game's item catalogue: the cart laser and the void staff. The plug-in looks for the lasers
        /// (and the ceiling eye) once per game; every round here is a fresh game with its own catalogue.
        /// </summary>
        internal static void Items()
        {
            foreach (var (type, field) in new[] { (typeof(global::Hunted.Everseer), "_searched"), (typeof(PlantedEyes), "_visualSearched") })
                type.GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            var stats = StatsManager.instance;
            var cart = Asset("Item Cart Laser");
            var laser = Part<SemiLaser>(cart, "Semi Laser");
            laser.gameObject.AddComponent<LineRenderer>().positionCount = 2;
            laser.hurtCollider = Part<HurtCollider>(laser, "Hurt Collider");
            cart.AddComponent<ItemCartLaser>().semiLaser = laser;
            stats.itemDictionary["Item Cart Laser"] = Item("Items/Item Cart Laser", cart);
            var staff = Asset("Item Staff Void");
            staff.AddComponent<PhotonView>();
            staff.AddComponent<PhysGrabObject>();
            staff.AddComponent<ItemEquippable>();
            staff.AddComponent<ItemBattery>();
            staff.AddComponent<ItemAttributes>().itemName = "Void Staff";
            staff.AddComponent<ItemStaffVoid>();
            stats.itemDictionary["Item Staff Void"] = Item("Items/Item Staff Void", staff);
        }

        private static Item Item(string path, GameObject prefab)
        {
            var item = Asset(prefab.name + " Data").AddComponent<Item>();
            item.itemName = prefab.name;
            item.prefab = Prefab(path, prefab);
            return item;
        }

        private static EnemySetup Setup(string name)
        {
            var setup = Asset(name).AddComponent<EnemySetup>();
            EngineLoop.MakePrefab(setup.gameObject);
            return setup;
        }

        private static GameObject BangDirector()
        {
            var go = Asset("Enemy - Bang Director");
            go.AddComponent<PhotonView>();
            go.AddComponent<EnemyBangDirector>();
            return go;
        }

        private static GameObject Bang()
        {
            var go = Asset("Enemy - Bang");
            go.AddComponent<EnemyParent>();
            var body = Part(go, "Enable");
            body.AddComponent<PhotonView>();
            body.AddComponent<NavMeshAgent>();
            body.AddComponent<EnemyNavMeshAgent>();
            body.AddComponent<Enemy>();
            body.AddComponent<EnemyBang>();
            body.AddComponent<ParticleScriptExplosion>();
            var rb = Part(body, "Rigidbody");
            rb.AddComponent<Rigidbody>();
            rb.AddComponent<PhysGrabObject>();
            rb.AddComponent<EnemyRigidbody>();
            return go;
        }

        private static GameObject CeilingEye()
        {
            var go = Asset("Enemy - Ceiling Eye");
            go.AddComponent<EnemyParent>();
            var visual = Part(go, "Visuals");
            visual.AddComponent<Animator>();
            visual.AddComponent<EnemyCeilingEyeAnim>();
            var offset = Part(Part(visual, "Main Animation"), "Eye Offset");
            Part<MeshRenderer>(Part(Part(offset, "Eye Shake"), "Eye LookAt"), "Eye");
            Part(offset, "temp_beam");
            return go;
        }

        /// <summary>A monster: its parent, and an enemy that sees, shows on screen, investigates and is a bang head.</summary>
        internal static EnemyParent Monster(Vector3 position, bool active = true)
        {
            var go = new GameObject("Monster");
            go.SetActive(false);
            go.transform.position = position;
            go.AddComponent<PhotonView>();
            var parent = go.AddComponent<EnemyParent>();
            var enemy = Part<Enemy>(go, "Enemy");
            enemy.gameObject.AddComponent<EnemyVision>();
            enemy.gameObject.AddComponent<EnemyOnScreen>();
            enemy.gameObject.AddComponent<EnemyStateInvestigate>();
            enemy.gameObject.AddComponent<EnemyBang>();
            go.SetActive(active);
            // One made in the scene is already out, where it stands.
            parent.SetupDone = parent.Spawned = active;
            parent.SpawnedTimer = 300f;
            return parent;
        }

        /// <summary>A valuable of that worth lying at that position, with the parts a player or bot carries.</summary>
        internal static ValuableObject Valuable(Vector3 at, float dollars)
        {
            var go = new GameObject("Valuable");
            go.transform.position = at;
            go.AddComponent<Rigidbody>();
            go.AddComponent<BoxCollider>();
            var valuable = go.AddComponent<ValuableObject>();
            valuable.physGrabObject = go.AddComponent<PhysGrabObject>();
            valuable.roomVolumeCheck = go.AddComponent<RoomVolumeCheck>();
            valuable.dollarValueOriginal = dollars;
            valuable.DollarValueSetLogic();
            return valuable;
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

        /// <summary>A child object of <paramref name="parent"/>, at that local position.</summary>
        internal static GameObject Part(GameObject parent, string name, Vector3 position = default)
        {
            var part = new GameObject(name);
            part.transform.SetParent(parent.transform, false);
            part.transform.localPosition = position;
            return part;
        }

        internal static T Part<T>(GameObject parent, string name, Vector3 position = default) where T : Component =>
            Part(parent, name, position).AddComponent<T>();

        internal static T Part<T>(Component owner, string name) where T : Component => Part<T>(owner.gameObject, name);
    }
}
