// Job 33 (the Skelespawn's bomber heads) and job 34 (the Everseer's mask, laser, staff and planted eyes).
using System;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using MenuLib.MonoBehaviors;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;
using Xunit;

namespace Hunted.Tests
{
    public class KillerToolsTests : IDisposable
    {
        private const int Skelespawn = 0, Everseer = 1;

        public void Dispose()
        {
            World.Clear();
            Physics.Geometry.Clear();
            PickKind(Skelespawn);
        }

        [Fact]
        public void BomberHeadIsTakenOutDroppedSentAtTheNearestSurvivorAndExplodes()
        {
            var (_, survivor) = Round(Skelespawn);

            Slot(1).HandleInput();
            EngineLoop.Steps(10);
            var head = Heads().Single();
            var tag = head.GetComponent<BangerTag>();
            Assert.True(tag.Held);
            Assert.Equal(Camera.main.transform.position + Camera.main.transform.forward * 2f, head.transform.position);
            Assert.Same(head.enemy.Rigidbody.physGrabObject, PhysGrabber.instance.grabbedPhysGrabObject); // job 27: a held head is his to grab

            Press(InputKey.Interact);
            EngineLoop.Steps(3);
            Assert.False(tag.Held);
            Assert.Equal(EnemyBangDirector.State.Retreat, EnemyBangDirector.instance.currentState);
            Assert.Equal(survivor.transform.position, EnemyBangDirector.instance.attackPosition);
            Assert.True(head.enemy.NavMeshAgent.overrideSpeed > 0f);

            // Within the ignite distance the fuse is lit; the survivor then runs up to it.
            survivor.transform.position = head.transform.position + new Vector3(0f, -1.5f, 5f);
            EngineLoop.Steps(3);
            Assert.True(head.fuseActive);
            survivor.transform.position = head.transform.position + new Vector3(0f, -1.5f, 0.5f);
            EngineLoop.Steps(60 * 6);
            Assert.Equal(EnemyBang.State.Destroy, head.currentState);
            // The game's blast does 50; a head's is multiplied.
            Assert.Equal(Math.Max(0, 100 - Mathf.RoundToInt(50 * Tuning.Banger.DamageMultiplier)), survivor.playerHealth.health);
        }

        [Fact]
        public void BomberUsesRunOutAndRechargeAndALostHeadDestroysItselfAfterItsTime()
        {
            var (_, survivor) = Round(Skelespawn);
            var game = PhotonNetwork.InstantiateRoomObject("Enemies/Enemy - Bang", new Vector3(0f, 0f, -30f), Quaternion.identity);
            for (int i = 0; i < 4; i++)
            {
                Slot(1).HandleInput();
                EngineLoop.Steps(20);
                Slot(0).HandleInput(); // another slot drops it
                EngineLoop.Steps(20);
            }
            Assert.Equal(3, Heads().Length);
            Assert.DoesNotContain(Heads(), head => head.GetComponent<BangerTag>().Held);
            Assert.Null(game.GetComponentInChildren<BangerTag>());

            // Far from the survivor, the thrown heads blow themselves up after their time.
            EngineLoop.Steps(Steps(Tuning.Banger.SelfDestructSeconds));
            Assert.DoesNotContain(Heads(), head => head.enemy.EnemyParent.Spawned);
            Assert.Equal(100, survivor.playerHealth.health);

            // One use comes back every BomberSecondsPerUse.
            Slot(1).HandleInput();
            EngineLoop.Steps(20);
            Assert.DoesNotContain(Heads(), head => head.GetComponent<BangerTag>().Held);
            EngineLoop.Steps(Steps(HuntedConfig.BomberSecondsPerUse.Value - Tuning.Banger.SelfDestructSeconds));
            Slot(1).HandleInput();
            EngineLoop.Steps(20);
            Assert.Single(Heads(), head => head.GetComponent<BangerTag>().Held);
        }

        [Fact]
        public void BomberUsesRechargeTwiceAsFastInTheKillerRoom()
        {
            var (killer, _) = Round(Skelespawn, rooms: true);
            killer.transform.position = KillerRoom.KillerSpawn.Value;
            for (int i = 0; i < 3; i++)
            {
                Slot(1).HandleInput();
                EngineLoop.Steps(20);
                Slot(0).HandleInput();
                EngineLoop.Steps(20);
            }
            // Out of uses: in his room one is back after half of BomberSecondsPerUse (17 s of 30, outside 0.57 of a use).
            EngineLoop.Steps(Steps(HuntedConfig.BomberSecondsPerUse.Value / 2f));
            Slot(1).HandleInput();
            EngineLoop.Steps(20);
            Assert.Single(Heads(), head => head.GetComponent<BangerTag>().Held);
        }

        [Fact]
        public void EverseerMaskChargesTheLaserAndItsShotHurtsSurvivorsButNeverTheKiller()
        {
            var (killer, survivor) = Round(Everseer);
            PhotonNetwork.Sent.Clear();
            Slot(0).HandleInput();
            EngineLoop.Steps(5);
            Assert.True(GameObject.Find("Hunted Screen Tint").GetComponent<Image>().color.a > 0f);
            Assert.Contains(PhotonNetwork.Sent, e => e.Code == 83);
            // Under the mask he walks a second at the mask's pace times a survivor's.
            var controller = killer.GetComponent<PlayerController>();
            controller.InputDirection = Vector3.forward;
            EngineLoop.Steps(60);
            controller.InputDirection = Vector3.zero;
            Assert.Equal(controller.MoveSpeed * Tuning.Everseer.MaskSpeedMultiplier, killer.transform.position.z, 0.1f);

            Press(InputKey.Interact);
            Assert.Null(GameObject.Find("Hunted Eye Laser 2"));
            EngineLoop.Steps(Steps(HuntedConfig.LaserChargeSeconds.Value));
            Press(InputKey.Interact);
            EngineLoop.Steps(2);
            Assert.Contains(PhotonNetwork.Sent, e => e.Code == 80);
            var strike = GameObject.Find("Hunted Eye Laser 2").GetComponent<SemiLaser>().hurtCollider;
            Assert.False(GameObject.Find("Hunted Eye Laser 0").GetComponent<SemiLaser>().hurtCollider.playerLogic);
            Assert.True(strike.playerLogic);
            var aim = Camera.main.transform;
            Assert.Equal(aim.position + aim.forward * HuntedConfig.LaserRange.Value, strike.transform.position);

            strike.PlayerHurt(killer);
            Assert.Equal(Vector3.zero, killer.GetComponent<Rigidbody>().linearVelocity);
            strike.PlayerHurt(survivor);
            Assert.Equal(100 - HuntedConfig.LaserDamage.Value, survivor.playerHealth.health);
        }

        [Fact]
        public void EverseerStaffIsSpawnedAndItsShotPlantsAnEyeThatRevealsTheNearestSurvivor()
        {
            var (killer, survivor) = Round(Everseer);
            EngineLoop.Steps(120);
            var staff = UnityEngine.Object.FindObjectsByType<ItemStaffVoid>(FindObjectsSortMode.None).Single();
            Assert.Equal("Staff of Seeing", staff.GetComponent<ItemAttributes>().itemName);
            Assert.True(staff.GetComponent<ItemEquippable>().isEquipped);

            // A wall 5 m ahead, and a shot the staff casts at it.
            var wall = new GameObject("Wall").AddComponent<BoxCollider>();
            wall.transform.position = new Vector3(0f, 1.5f, 6f);
            wall.size = new Vector3(10f, 4f, 1f);
            Physics.Geometry.Add(wall);
            var cast = new GameObject("Shot");
            cast.transform.position = new Vector3(0f, 1.5f, 1f);
            cast.AddComponent<PhotonView>();
            var shot = cast.AddComponent<SlowProjectile>();
            shot.spawner = staff.gameObject;
            PhotonNetwork.Sent.Clear();
            survivor.transform.position = new Vector3(2f, 0f, 0f);
            for (int i = 0; i < 30 && shot != null; i++)
            {
                shot.transform.position += Vector3.forward * 0.5f;
                EngineLoop.Step();
            }
            Assert.True(shot == null);
            Assert.Contains(PhotonNetwork.Sent, e => e.Code == 81);
            var eye = GameObject.Find("Hunted Planted Eye 1").GetComponent<PlantedEye>();
            Assert.Equal(new Vector3(0f, 1.5f, 5.5f), eye.transform.position);
            EngineLoop.Steps(20);
            Assert.Same(survivor, eye.Target);
            Assert.NotNull(survivor.GetComponent<MapCustom>());
        }

        [Fact]
        public void ClientSeesTheKillersMaskAndLaserFromTheirEvents()
        {
            ClientRound();
            var killer = GameDirector.instance.PlayerList.Single(p => p.steamID == "1");
            Receive(83, new object[] { true });
            Receive(80, new object[] { 3 }); // the laser is ready
            EngineLoop.Steps(2);
            Assert.Equal(new Color(0.65f, 0.15f, 1f), killer.playerHealth.materialSpecialColor);
        }

        [Fact]
        public void SurvivorHoldingGrabOnAPlantedEyeDestroysIt()
        {
            var survivor = ClientRound();
            Receive(81, new object[] { 1, new Vector3(0f, 1.5f, 5f), Vector3.back });
            var eye = GameObject.Find("Hunted Planted Eye 1");
            Assert.NotNull(eye);

            SemiFunc.inputHeld.Add(InputKey.Grab);
            EngineLoop.Steps(Steps(HuntedConfig.EyeHoldSeconds.Value) - 10);
            Assert.True(eye != null);
            EngineLoop.Steps(12);
            Assert.True(eye == null);
        }

        [Fact]
        public void ClientKeepsItsPlantedEyeWhenABotStateArrivesAndLosesItToARealDestroy()
        {
            ClientRound();
            Receive(81, new object[] { 1, new Vector3(0f, 1.5f, 5f), Vector3.back });
            var eye = GameObject.Find("Hunted Planted Eye 1");

            // The bots' state (event 82) for bot slot 1: slot, position, rotation, flags, velocity.
            Receive(82, new object[] { 1, Vector3.zero, Quaternion.identity, 0, Vector3.zero });
            EngineLoop.Steps(2);
            Assert.True(eye != null);

            Receive(84, new object[] { 1 });
            EngineLoop.Steps(2);
            Assert.True(eye == null);
        }

        // ---------------------------------------------------------------- the scene

        private static void Receive(byte code, object data) =>
            PhotonNetwork.NetworkingClient.OnEvent(new EventData { Code = code, CustomData = data, Sender = 1 });

        /// <summary>
        /// A client's game: the local survivor 'Sam' looking ahead from the origin, the host 'Host'
        /// published as an Everseer killer.
        /// </summary>
        private static PlayerAvatar ClientRound()
        {
            _ = Plugin.Instance;
            World.Clear();
            World.Game();
            EnemySetups();
            Items();
            PhotonNetwork.IsMasterClient = false;
            var host = PhotonNetwork.LocalPlayer;
            PhotonNetwork.LocalPlayer = World.RoomPlayer(2, "Sam");
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { "Hunted.Killer", "1" }, { "Hunted.KillerKind", Everseer } });
            World.Avatar("Host", "1", false, host);
            var survivor = World.Avatar("Sam", "2", true);
            var camera = new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
            World.Make<CameraUtils>("Camera Utils").MainCamera = camera;
            World.Level();
            EngineLoop.Steps(30);
            survivor.transform.position = Vector3.zero;
            camera.transform.position = Vector3.up * 1.5f;
            return survivor;
        }


        private static void Press(InputKey key)
        {
            SemiFunc.inputDown.Add(key);
            EngineLoop.Step();
            SemiFunc.inputDown.Remove(key);
        }

        private static int Steps(float seconds) => Mathf.CeilToInt(seconds * 60f) + 2;

        /// <summary>
        /// A generated level with the host as the killer of that kind, a survivor 'Sam' whose blows
        /// land on his own game (his view counts as ours), the camera at the killer's eyes and the inventory;
        /// with <paramref name="rooms"/> the level has rooms and a killer room.
        /// </summary>
        private static (PlayerAvatar killer, PlayerAvatar survivor) Round(int kind, bool rooms = false)
        {
            _ = Plugin.Instance;
            World.Clear();
            World.Game();
            PickKind(kind);
            EnemySetups();
            Items();
            var killer = World.Avatar("Host", "1", true);
            var survivor = World.Avatar("Sam", "2", false, World.RoomPlayer(2, "Sam"));
            survivor.photonView.IsMine = true;
            var camera = new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
            camera.transform.SetParent(killer.transform, false);
            camera.transform.localPosition = Vector3.up * 1.5f;
            killer.localCamera = camera.gameObject.AddComponent<PlayerLocalCamera>();
            World.Make<CameraUtils>("Camera Utils").MainCamera = camera;
            var inventory = World.Make<Inventory>("Inventory");
            for (int i = 0; i < 3; i++)
            {
                var spot = new GameObject("Spot " + i).AddComponent<InventorySpot>();
                spot.transform.SetParent(inventory.transform, false);
                spot.inventorySpotIndex = i;
            }
            World.Make<Map>("Map").CustomObject = new GameObject("Map Custom");
            World.Level(rooms: rooms);
            EngineLoop.Steps(30);
            killer.transform.position = Vector3.zero;
            survivor.transform.position = new Vector3(0f, 0f, 20f);
            EngineLoop.Steps(2);
            return (killer, survivor);
        }

        /// <summary>The host's lobby pick, through the lobby panel's Killer slider.</summary>
        private static void PickKind(int kind)
        {
            var lobby = World.Make<MenuPageLobby>("Lobby");
            EngineLoop.Step();
            var slider = UnityEngine.Object.FindObjectsByType<REPOSlider>(FindObjectsSortMode.None).Single(s => s.text == "Killer");
            slider.SetValue(kind);
            UnityEngine.Object.DestroyImmediate(lobby.gameObject);
        }

        private static InventorySpot Slot(int index) => Inventory.instance.GetSpotByIndex(index);

        private static EnemyBang[] Heads() =>
            UnityEngine.Object.FindObjectsByType<EnemyBang>(FindObjectsSortMode.None).Where(b => b.GetComponent<BangerTag>() != null).ToArray();

        /// <summary>The game's level-1 enemy setups the tools come from: the bang group and the ceiling eye.</summary>
        private static void EnemySetups()
        {
            var director = EnemyDirector.instance;
            var bangs = Setup("Enemy - Bang");
            bangs.spawnObjects.Add(World.Prefab("Enemies/Enemy - Bang Director", BangDirector()));
            bangs.spawnObjects.Add(World.Prefab("Enemies/Enemy - Bang", Bang()));
            director.enemiesDifficulty1.Add(bangs);
            var eye = Setup("Enemy - Ceiling Eye");
            eye.spawnObjects.Add(World.Prefab("Enemies/Enemy - Ceiling Eye", CeilingEye()));
            director.enemiesDifficulty1.Add(eye);
        }

        /// <summary>
        /// The game's item catalogue: the cart laser and the void staff. The plug-in looks for the lasers
        /// (and the ceiling eye) once per game; every round here is a fresh game with its own catalogue.
        /// </summary>
        private static void Items()
        {
            foreach (var (type, field) in new[] { (typeof(global::Hunted.Everseer), "_searched"), (typeof(PlantedEyes), "_visualSearched") })
                type.GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            var stats = StatsManager.instance;
            var cart = World.Asset("Item Cart Laser");
            var laser = Part(cart, "Semi Laser").AddComponent<SemiLaser>();
            laser.gameObject.AddComponent<LineRenderer>().positionCount = 2;
            laser.hurtCollider = Part(laser.gameObject, "Hurt Collider").AddComponent<HurtCollider>();
            cart.AddComponent<ItemCartLaser>().semiLaser = laser;
            stats.itemDictionary["Item Cart Laser"] = Item("Items/Item Cart Laser", cart);
            var staff = World.Asset("Item Staff Void");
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
            var item = World.Asset(prefab.name + " Data").AddComponent<Item>();
            item.itemName = prefab.name;
            item.prefab = World.Prefab(path, prefab);
            return item;
        }

        private static EnemySetup Setup(string name)
        {
            var setup = World.Asset(name).AddComponent<EnemySetup>();
            EngineLoop.MakePrefab(setup.gameObject);
            return setup;
        }

        private static GameObject BangDirector()
        {
            var go = World.Asset("Enemy - Bang Director");
            go.AddComponent<PhotonView>();
            go.AddComponent<EnemyBangDirector>();
            return go;
        }

        private static GameObject Bang()
        {
            var go = World.Asset("Enemy - Bang");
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
            var go = World.Asset("Enemy - Ceiling Eye");
            go.AddComponent<EnemyParent>();
            var visual = Part(go, "Visuals");
            visual.AddComponent<Animator>();
            visual.AddComponent<EnemyCeilingEyeAnim>();
            var look = Part(Part(Part(Part(visual, "Main Animation"), "Eye Offset"), "Eye Shake"), "Eye LookAt");
            Part(look, "Eye").AddComponent<MeshRenderer>();
            Part(visual.transform.Find("Main Animation/Eye Offset").gameObject, "temp_beam");
            return go;
        }

        private static GameObject Part(GameObject parent, string name)
        {
            var part = new GameObject(name);
            part.transform.SetParent(parent.transform, false);
            return part;
        }
    }
}
