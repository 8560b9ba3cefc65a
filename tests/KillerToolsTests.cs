// The Skelespawn's bomber heads and the Everseer's mask, laser, staff and planted eyes.
using System;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Hunted.Tests
{
    /// <summary>
    /// Tests the Skelespawn's bomber heads and the Everseer's mask, laser, staff and planted eyes,
    /// from both the host's and a client's game. KillerRound builds a host round with the local
    /// killer, a survivor 20 m ahead and three inventory spots. ClientRound builds a client whose
    /// room names host "1" as an Everseer, and Receive injects Photon events as if host actor 1
    /// sent them. Slot inputs and Press drive the tools, and Steps turns seconds into frames. xUnit
    /// calls Dispose after every test, which clears the static world and physics geometry and puts
    /// the lobby back to Skelespawn.
    /// </summary>
    public class KillerToolsTests : IDisposable
    {
        /// <summary>
        /// These are the lobby's int values for the two killer kinds.
        /// </summary>
        private const int Skelespawn = 0, Everseer = 1;

        public void Dispose()
        {
            World.Clear();
            Physics.Geometry.Clear();
            // The lobby is reset to Skelespawn so a following test that does not set it starts
            // from a known kind.
            World.Lobby("Killer", Skelespawn);
        }

        [Fact]
        public void BomberHeadIsTakenOutDroppedSentAtTheNearestSurvivorAndExplodes()
        {
            var (_, survivor) = KillerRound(Skelespawn);

            // Slot 1 takes out a head. It is held 2 m in front of the camera, and his PhysGrabber
            // holds its rigidbody.
            Slot(1).HandleInput();
            EngineLoop.Steps(10);
            var head = Heads().Single();
            var tag = head.GetComponent<BangerTag>();
            Assert.True(tag.Held);
            Assert.Equal(Camera.main.transform.position + Camera.main.transform.forward * 2f, head.transform.position);
            Assert.Same(head.enemy.Rigidbody.physGrabObject, PhysGrabber.instance.grabbedPhysGrabObject); // a held head is his to grab

            // Interact drops the head. The director retreats with the survivor's position as its
            // target, and the head gets a nonzero speed.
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
            // The survivor is moved to within half a metre of the head; 360 steps give the fuse
            // six seconds.
            survivor.transform.position = head.transform.position + new Vector3(0f, -1.5f, 0.5f);
            EngineLoop.Steps(60 * 6);
            Assert.Equal(EnemyBang.State.Destroy, head.currentState);
            // The game's blast does 50; a head's is multiplied.
            Assert.Equal(Math.Max(0, 100 - Mathf.RoundToInt(50 * Tuning.Banger.DamageMultiplier)), survivor.playerHealth.health);
        }

        [Fact]
        public void BomberUsesRunOutAndRechargeAndALostHeadDestroysItselfAfterItsTime()
        {
            var (_, survivor) = KillerRound(Skelespawn);
            // A head spawned by the game itself must stay untagged and not count among his heads.
            var game = PhotonNetwork.InstantiateRoomObject("Enemies/Enemy - Bang", new Vector3(0f, 0f, -30f), Quaternion.identity);
            // Four take-out and drop rounds leave only three heads, so his uses run out at three.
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
            // After SelfDestructSeconds no head is spawned any more, and the far survivor is
            // unhurt.
            Assert.DoesNotContain(Heads(), head => head.enemy.EnemyParent.Spawned);
            Assert.Equal(100, survivor.playerHealth.health);

            // One use comes back every BomberSecondsPerUse.
            Slot(1).HandleInput();
            EngineLoop.Steps(20);
            Assert.DoesNotContain(Heads(), head => head.GetComponent<BangerTag>().Held);
            // The time already spent waiting for self-destruction counts towards the recharge, so
            // only the rest of BomberSecondsPerUse is added.
            EngineLoop.Steps(Steps(HuntedConfig.BomberSecondsPerUse.Value - Tuning.Banger.SelfDestructSeconds));
            Slot(1).HandleInput();
            EngineLoop.Steps(20);
            Assert.Single(Heads(), head => head.GetComponent<BangerTag>().Held);
        }

        [Fact]
        public void BomberUsesRechargeTwiceAsFastInTheKillerRoom()
        {
            var (killer, _) = KillerRound(Skelespawn, rooms: true);
            // Standing at KillerSpawn puts him in the killer room for the whole test.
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
            var (killer, survivor) = KillerRound(Everseer);
            // Clearing the sent events lets the assertions see only events raised after the mask
            // goes on.
            PhotonNetwork.Sent.Clear();
            Slot(0).HandleInput();
            EngineLoop.Steps(5);
            // The mask tints the screen and raises event 83.
            Assert.True(GameObject.Find("Hunted Screen Tint").GetComponent<Image>().color.a > 0f);
            Assert.Contains(PhotonNetwork.Sent, e => e.Code == 83);
            // Under the mask he walks a second at the mask's pace times a survivor's.
            var controller = killer.GetComponent<PlayerController>();
            controller.InputDirection = Vector3.forward;
            EngineLoop.Steps(60);
            controller.InputDirection = Vector3.zero;
            // He started at z = 0, so his z position is the distance walked in one second.
            Assert.Equal(controller.MoveSpeed * Tuning.Everseer.MaskSpeedMultiplier, killer.transform.position.z, 0.1f);

            Press(InputKey.Interact);
            // An Interact press before the charge is complete fires nothing.
            Assert.Null(GameObject.Find("Hunted Eye Laser 2"));
            EngineLoop.Steps(Steps(HuntedConfig.LaserChargeSeconds.Value));
            Press(InputKey.Interact);
            EngineLoop.Steps(2);
            Assert.Contains(PhotonNetwork.Sent, e => e.Code == 80);
            var strike = GameObject.Find("Hunted Eye Laser 2").GetComponent<SemiLaser>().hurtCollider;
            // Laser 0 does not hurt players but laser 2 does, and its hurt collider sits
            // LaserRange metres along the aim.
            Assert.False(GameObject.Find("Hunted Eye Laser 0").GetComponent<SemiLaser>().hurtCollider.playerLogic);
            Assert.True(strike.playerLogic);
            var aim = Camera.main.transform;
            Assert.Equal(aim.position + aim.forward * HuntedConfig.LaserRange.Value, strike.transform.position);

            strike.PlayerHurt(killer);
            // A laser hit on the killer leaves him motionless, while the survivor loses exactly
            // LaserDamage.
            Assert.Equal(Vector3.zero, killer.GetComponent<Rigidbody>().linearVelocity);
            strike.PlayerHurt(survivor);
            Assert.Equal(100 - HuntedConfig.LaserDamage.Value, survivor.playerHealth.health);
        }

        [Fact]
        public void EverseerStaffIsSpawnedAndItsShotPlantsAnEyeThatRevealsTheNearestSurvivor()
        {
            var (killer, survivor) = KillerRound(Everseer);
            // 120 steps give the staff time to spawn and be equipped.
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
            // The shot moves 0.5 m per step from z = 1 and reaches the face after about nine
            // steps. The loop stops once Unity's null check shows the shot destroyed.
            for (int i = 0; i < 30 && shot != null; i++)
            {
                shot.transform.position += Vector3.forward * 0.5f;
                EngineLoop.Step();
            }
            Assert.True(shot == null);
            Assert.Contains(PhotonNetwork.Sent, e => e.Code == 81);
            // Event 81 is sent and the eye is named with index 1.
            var eye = GameObject.Find("Hunted Planted Eye 1").GetComponent<PlantedEye>();
            Assert.Equal(new Vector3(0f, 1.5f, 5.5f), eye.transform.position);
            EngineLoop.Steps(20);
            // After 20 steps the eye targets the survivor at (2, 0, 0) and adds a MapCustom marker
            // to her.
            Assert.Same(survivor, eye.Target);
            Assert.NotNull(survivor.GetComponent<MapCustom>());
        }

        [Fact]
        public void ClientSeesTheKillersMaskAndLaserFromTheirEvents()
        {
            ClientRound();
            // The killer is the player whose steamID is "1", as named in the room property.
            var killer = GameDirector.instance.PlayerList.Single(p => p.steamID == "1");
            // Event 83 with true turns his mask on, and the color checked is the mask's purple.
            Receive(83, new object[] { true });
            Receive(80, new object[] { 3 }); // the laser is ready
            EngineLoop.Steps(2);
            var purple = new Color(0.65f, 0.15f, 1f);
            Assert.Equal(purple, killer.playerHealth.materialSpecialColor);
            // A ready laser flashes his body every 0.15 s (a laser that is off, every 0.4 s).
            killer.playerHealth.materialSpecialColor = Color.clear;
            EngineLoop.Steps(12);
            Assert.Equal(purple, killer.playerHealth.materialSpecialColor);
        }

        [Fact]
        public void SurvivorHoldingGrabOnAPlantedEyeDestroysIt()
        {
            var survivor = ClientRound();
            // Event 81 gives the eye index 1, its position and a direction.
            Receive(81, new object[] { 1, new Vector3(0f, 1.5f, 5f), Vector3.back });
            var eye = GameObject.Find("Hunted Planted Eye 1");
            Assert.NotNull(eye);

            SemiFunc.inputHeld.Add(InputKey.Grab);
            // Holding grab for ten steps less than EyeHoldSeconds (plus Steps' margin) leaves the
            // eye; twelve more steps destroy it.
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

            // Event 84 with index 1 destroys eye 1.
            Receive(84, new object[] { 1 });
            EngineLoop.Steps(2);
            Assert.True(eye == null);
        }

        // ---------------------------------------------------------------- the scene

        private static void Receive(byte code, object data) =>
            PhotonNetwork.NetworkingClient.OnEvent(new EventData { Code = code, CustomData = data, Sender = 1 });

        /// <summary>
        /// A client's game: the local survivor 'Ann' looking ahead from the origin, the host 'Host'
        /// published as an Everseer killer.
        /// </summary>
        private static PlayerAvatar ClientRound()
        {
            // In a client round, the second avatar returned is the local survivor.
            var (_, survivor) = World.Round(players: 2, client: true);
            World.EnemySetups();
            World.Items();
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { "Hunted.Killer", "1" }, { "Hunted.KillerKind", Everseer } });
            var camera = new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
            World.Make<CameraUtils>("Camera Utils").MainCamera = camera;
            World.Level();
            EngineLoop.Steps(30);
            // Positions are set after the level's steps so that the plug-in's setup does not move
            // them afterwards.
            survivor.transform.position = Vector3.zero;
            camera.transform.position = Vector3.up * 1.5f;
            return survivor;
        }

        private static void Press(InputKey key)
        {
            // The key is in inputDown for exactly one step, which counts as a single press.
            SemiFunc.inputDown.Add(key);
            EngineLoop.Step();
            SemiFunc.inputDown.Remove(key);
        }

        /// <summary>
        /// Seconds are turned into frames at 60 per second, rounded up, plus two steps of margin.
        /// For example, 1.5 s becomes 92.
        /// </summary>
        private static int Steps(float seconds) => Mathf.CeilToInt(seconds * 60f) + 2;

        /// <summary>
        /// A generated level with the host as the killer of that kind, the survivor Ann whose blows
        /// land on her own game (her view counts as ours), the camera at the killer's eyes and the inventory;
        /// with <paramref name="rooms"/> the level has rooms and a killer room.
        /// </summary>
        private static (PlayerAvatar killer, PlayerAvatar survivor) KillerRound(int kind, bool rooms = false)
        {
            var (killer, survivor) = World.Round(players: 2);
            World.Lobby("Killer", kind);
            World.EnemySetups();
            World.Items();
            // Marking the survivor's view as ours makes hits on her take effect in this game.
            survivor.photonView.IsMine = true;
            var camera = new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
            // The camera is parented 1.5 m above the killer, so it moves with him and sets the
            // head and laser positions.
            camera.transform.SetParent(killer.transform, false);
            camera.transform.localPosition = Vector3.up * 1.5f;
            killer.localCamera = camera.gameObject.AddComponent<PlayerLocalCamera>();
            World.Make<CameraUtils>("Camera Utils").MainCamera = camera;
            var inventory = World.Make<Inventory>("Inventory");
            for (int i = 0; i < 3; i++)
                World.Part<InventorySpot>(inventory, "Spot " + i).inventorySpotIndex = i;
            // The map gets a custom-object root, which the planted-eye marker needs.
            World.Make<Map>("Map").CustomObject = new GameObject("Map Custom");
            World.Level(rooms: rooms);
            EngineLoop.Steps(30);
            // These positions are set after setup: the killer at the origin and the survivor 20 m
            // ahead, outside the distance at which a head ignites.
            killer.transform.position = Vector3.zero;
            survivor.transform.position = new Vector3(0f, 0f, 20f);
            EngineLoop.Steps(2);
            return (killer, survivor);
        }

        private static InventorySpot Slot(int index) => Inventory.instance.GetSpotByIndex(index);

        /// <summary>
        /// Only heads with a BangerTag count, which leaves out bang enemies spawned by the game.
        /// </summary>
        private static EnemyBang[] Heads() =>
            UnityEngine.Object.FindObjectsByType<EnemyBang>(FindObjectsSortMode.None).Where(b => b.GetComponent<BangerTag>() != null).ToArray();
    }
}
