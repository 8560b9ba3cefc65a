// The round's jobs: killer pick, extraction, trucks, round end, carts, valuables and small rules.
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using Xunit;

namespace Hunted.Tests
{
    public class RoundTests
    {
        private const string HostId = "1", SurvivorId = "2";

        /// <summary>
        /// The host, with its own avatar, picks itself as killer. A client then adopts whatever
        /// killer the room property names.
        /// </summary>
        [Fact]
        public void KillerPick_HostPicksItselfPublishesAndClientsApply()
        {
            var scene = Round();
            // Forty frames give the host's round logic time to pick a killer and write it into the
            // room properties before anything is read back.
            EngineLoop.Steps(40);

            Assert.Equal(HostId, Room<string>("Hunted.Killer"));
            Assert.Equal((int)KillerKinds.HostPick, Room<int>("Hunted.KillerKind"));
            // debugNoVision holds exactly the killer's id and nothing else, so a wrong pick or a
            // stale extra entry fails this comparison.
            Assert.Equal(new[] { HostId }, EnemyDirector.instance.debugNoVision);
            Assert.Contains(Plugin.Log, line => line == "Info: Killer is Host");

            // A client takes the host's published choice, and the previous killer is seen again.
            PhotonNetwork.IsMasterClient = false;
            // IsMasterClient was turned off first, so this write stands in for the host's update
            // arriving at a client. The client must act on it instead of picking by itself.
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { "Hunted.Killer", SurvivorId } });
            EngineLoop.Steps(40);
            // The list is replaced, not appended to: the host's id is gone and only the survivor's
            // id remains.
            Assert.Equal(new[] { SurvivorId }, EnemyDirector.instance.debugNoVision);
        }

        /// <summary>
        /// With no host avatar and two bots present, the only real player with an avatar must be
        /// the one picked.
        /// </summary>
        [Fact]
        public void KillerPick_WithoutTheHostsAvatarARealPlayerIsPicked()
        {
            // Bots are never picked.
            var scene = Round(hostAvatar: false, bots: 2);
            EngineLoop.Steps(40);
            // BotCount is static and outlives this test, so it is reset once the pick is done; the
            // assertions below do not read it.
            LobbyOptions.BotCount = 0;
            // Three entries: the survivor's avatar plus the two bots, with no host avatar among
            // them.
            Assert.Equal(3, GameDirector.instance.PlayerList.Count);

            // Even with the bots in PlayerList, the killer is the survivor, the only real player
            // left.
            Assert.Equal(SurvivorId, Room<string>("Hunted.Killer"));
            Assert.Equal(new[] { SurvivorId }, EnemyDirector.instance.debugNoVision);
        }

        [Fact]
        public void Extraction_RequiredPointsGoalZonesMarkersAndSync()
        {
            // Two survivors means Round adds room players for actors 2 and 3.
            var scene = Round(survivors: 2);
            EngineLoop.Steps(40);

            // Two survivors: two points required, goal 30 hundreds each.
            Assert.Equal("3000|2", Room<string>("Hunted.Gen"));
            // The required count comes from the part after the bar in the published value.
            Assert.Equal(2, scene.Director.extractionPoints);
            // The haul goal is the per-point goal times the required count: 3000 × 2 = 6000.
            Assert.Equal(6000, scene.Director.haulGoal);
            // The start room's own point in the hall stays switched off; only points in extraction
            // modules take part.
            Assert.False(scene.StartRoomPoint.gameObject.activeSelf);
            var door = scene.Truck.GetComponentInChildren<TruckDoor>();

            // The host opens one point at a time; the haul carried into its zone is extracted there.
            for (int done = 1; done <= 2; done++)
            {
                // Single fails if no point or several points are active, so this checks that
                // exactly one is open on each pass.
                var open = scene.Points.Single(p => p.currentState == ExtractionPoint.State.Active);
                Assert.True(Shown(open.mapActive[0]) && !Shown(open.mapInactive[0]));
                // Every point still idle keeps its inactive map floor shown.
                Assert.All(scene.Points.Where(p => p.currentState == ExtractionPoint.State.Idle), p => Assert.True(Shown(p.mapInactive[0])));
                // The truck door stays shut while any required point is unfinished.
                Assert.False(door.open);
                // The valuable is worth exactly one point's goal of 3000, dropped in the
                // extraction area that lies inside the zone.
                var haul = World.Valuable(open.extractionArea.transform.position, 3000);
                EngineLoop.Steps(40);

                Assert.Equal(ExtractionPoint.State.Complete, open.currentState);
                Assert.True(Shown(open.mapUsed[0]) && !Shown(open.mapActive[0]));
                Assert.Equal(done, scene.Director.extractionPointsCompleted);
                // Unity's overloaded == makes a destroyed object compare equal to null, so this
                // checks the haul was destroyed on extraction.
                Assert.True(haul == null);
                Assert.Empty(scene.Director.dollarHaulList);
            }
            // The door opens only after the second of the two required points completes.
            Assert.True(door.open);

            // A client takes the host's published objective.
            PhotonNetwork.IsMasterClient = false;
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { "Hunted.Gen", "1200|2" } });
            EngineLoop.Steps(40);
            // The required count follows the published value. The per-point goal differs from the
            // host's own, but only the count is checked.
            Assert.Equal(2, scene.Director.extractionPoints);
        }

        /// <summary>
        /// Played as a client: the host is the killer and the objective is one point.
        /// </summary>
        [Fact]
        public void Trucks_ShutUntilDoneSafeInsideOneSetOfSingletonsAndOnTheSurvivorsMap()
        {
            // asClient makes the survivor the local player, with HostId published as killer and a
            // one-point objective.
            var scene = Round(asClient: true);
            var survivor = scene.Survivor;
            // The survivor is put in the truck before stepping, so the room check registers the
            // truck as the survivor's room.
            survivor.transform.position = scene.Truck.transform.position;
            EngineLoop.Steps(40);

            var door = scene.Truck.GetComponentInChildren<TruckDoor>();
            Assert.False(door.open);
            // The generated level holds two start rooms. The static instances must point at the
            // components of scene.Truck, the one nearest the origin.
            Assert.Same(scene.Truck.GetComponentInChildren<TruckScreenText>(), TruckScreenText.instance);
            Assert.Same(scene.Truck.GetComponentInChildren<TruckHealer>(), TruckHealer.instance);
            Assert.Same(scene.Truck.GetComponentInChildren<ChargingStation>(), ChargingStation.instance);
            Assert.Same(scene.Truck.GetComponentInChildren<TruckSafetySpawnPoint>(), TruckSafetySpawnPoint.instance);
            Assert.Same(scene.Truck.GetComponentInChildren<LevelPoint>(), scene.Generator.LevelPathTruck);

            // In the truck nothing hurts or knocks the survivor over.
            survivor.playerHealth.Hurt(30, false);
            var trap = World.Make<HurtCollider>("Trap");
            trap.playerDamage = 30;
            trap.playerTumbleTime = 1f;
            trap.PlayerHurt(survivor);
            survivor.tumble.TumbleRequest(true, false);
            // Still at 100 after a 30-point hurt, a 30-point trap and a tumble request.
            Assert.Equal(100, survivor.playerHealth.health);
            Assert.False(survivor.isTumbling);

            // The truck and the start room's hall are drawn on the survivor's map, extraction rooms are not.
            var covered = Object.FindObjectsByType<RoomVolume>(FindObjectsSortMode.None).Where(v => v.MapModule != null).ToList();
            Assert.Contains(scene.Truck, covered);
            Assert.Contains(scene.Hall, covered);
            Assert.DoesNotContain(covered, v => v.Extraction);

            // One completion meets the one-point objective that Round published for the client,
            // which is what opens the door.
            scene.Director.extractionPointsCompleted = 1;
            EngineLoop.Steps(20);
            Assert.True(door.open);

            // Outside the truck the survivor gets hurt again.
            survivor.transform.position = scene.Points[0].transform.position;
            // Two frames let the room check notice that the survivor has left the truck.
            EngineLoop.Steps(2);
            survivor.playerHealth.Hurt(30, false);
            // 100 − 30 = 70, so damage applies again outside.
            Assert.Equal(70, survivor.playerHealth.health);

            // Once the host makes this player the killer, the truck is out of bounds for him.
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { "Hunted.Killer", SurvivorId } });
            survivor.transform.position = scene.Truck.transform.position;
            EngineLoop.Steps(30);

            Assert.False(survivor.RoomVolumeCheck.inTruck);
            // Three units is half the truck box's 6-unit length, so the killer was pushed at least
            // that far from the truck's origin.
            Assert.True(Vector3.Distance(survivor.transform.position, scene.Truck.transform.position) > 3f);
            Assert.Contains(Plugin.Log, line => line == "Info: Killer tried to enter the truck and was moved out.");
        }

        /// <summary>
        /// Checks the round clock and each way a round can end: all survivors dead, escape in the
        /// open truck, and time running out.
        /// </summary>
        [Fact]
        public void RoundEnd_DeadlineClockAllDeadResultThenNextLevel()
        {
            var scene = Round();
            var arena = new GameObject("Arena").AddComponent<Level>();
            RunManager.instance.levelArena.Add(arena);
            GoalUi();
            var message = World.Make<BigMessageUI>("Big Message");
            // Seventy one-second steps cover the start delay before the clock starts.
            EngineLoop.Steps(70, 1f);

            // After the start delay the clock runs: 12 minutes less the seconds since.
            var deadline = Room<double>("Hunted.Deadline");
            var left = deadline - PhotonNetwork.Time;
            // 720 seconds is 12 minutes; up to 20 of them may already have run since the clock
            // started.
            Assert.InRange(left, 700, 720);
            var clock = GameObject.Find("Hunted Round Clock").GetComponent<TextMeshProUGUI>();
            // The text is whole minutes and zero-padded seconds of the ceiled time left. For
            // example, 715.2 s ceils to 716 and shows "11:56".
            Assert.Equal($"{Mathf.CeilToInt((float)left) / 60}:{Mathf.CeilToInt((float)left) % 60:00}", clock.text);

            // The clock turns red in the last minute.
            while (deadline - PhotonNetwork.Time > 61) EngineLoop.Step(1f);
            Assert.DoesNotContain("color", clock.text);
            EngineLoop.Steps(10, 1f);
            // Ten seconds later about 51 remain. The text carries the colour tag, and "0:5"
            // matches anything from 50 to 59 seconds.
            Assert.StartsWith("<color=#FF2A20>0:5", clock.text);
            Assert.Null(Room<string>("Hunted.Result"));

            // The scene has only one survivor, so this death leaves none alive.
            scene.Survivor.PlayerDeath(-1);
            EngineLoop.Steps(14, 1f);
            Assert.Equal("ALL SURVIVORS ARE DEAD - THE KILLER WINS", Room<string>("Hunted.Result"));
            Assert.Equal("ALL SURVIVORS ARE DEAD - THE KILLER WINS", message.message);
            Assert.False(clock.gameObject.activeSelf);
            // Right after the result, the level has not changed yet.
            Assert.Same(scene.Level, RunManager.instance.levelCurrent);

            // Twenty more seconds pass, and the run loads the arena.
            EngineLoop.Steps(20, 1f);
            Assert.Same(arena, RunManager.instance.levelCurrent);
            // Out of the level the killer is cleared; the next level starts without a result.
            Assert.Null(Room<string>("Hunted.Killer"));
            // A fresh Round starts the next level, and the previous result must not carry over.
            scene = Round();
            EngineLoop.Steps(2);
            Assert.Null(Room<string>("Hunted.Result"));

            // There the survivors escape only in an open truck.
            EngineLoop.Steps(70, 1f);
            // The survivor enters the truck while no point is done, so the door is shut and nobody
            // escapes yet.
            scene.Survivor.transform.position = scene.Truck.transform.position;
            EngineLoop.Steps(20, 1f);
            Assert.Null(Room<string>("Hunted.Result"));
            // Completing the one required point opens the door, and the survivor already inside
            // escapes.
            scene.Director.extractionPointsCompleted = 1;
            EngineLoop.Steps(20, 1f);
            Assert.Equal("THE SURVIVORS ESCAPED", Room<string>("Hunted.Result"));

            // In the level after, the time runs out: the start delay, the 12 minutes and a few seconds.
            scene = Round();
            // 70 seconds of start delay, plus 720 seconds on the clock, plus 10 spare seconds,
            // makes 800 one-second steps.
            EngineLoop.Steps(70 + 12 * 60 + 10, 1f);
            Assert.Equal("TIME IS UP - THE KILLER WINS", Room<string>("Hunted.Result"));
            // When time is up, the remaining survivor is killed.
            Assert.True(scene.Survivor.deadSet);
        }

        [Fact]
        public void Carts_SpawnedAtPointsAndBoughtOnesKeptOutOfTheTruck()
        {
            var scene = Round();
            // A medium cart prefab is registered under its resource path and listed as a cart-type
            // item, so it can be spawned and recognised as bought.
            var cart = new GameObject("Item Cart Medium");
            cart.AddComponent<PhysGrabCart>();
            EngineLoop.MakePrefab(cart);
            PhotonNetwork.Prefabs["Items/Item Cart Medium"] = cart;
            var item = World.Make<Item>("Cart Item");
            item.itemType = SemiFunc.itemType.cart;
            item.prefab = new PrefabRef { Prefab = cart, ResourcePath = "Items/Item Cart Medium" };
            StatsManager.instance.itemDictionary["Item Cart Medium"] = item;
            // Two hundred frames let the round open a point and place the carts.
            EngineLoop.Steps(200);

            // The carts stand at the points still waiting, not at the open one.
            var waiting = scene.Points.Where(p => p.currentState != ExtractionPoint.State.Active).ToList();
            var carts = Object.FindObjectsByType<PhysGrabCart>(FindObjectsSortMode.None);
            // Exactly one point is open, so the others are waiting.
            Assert.Equal(scene.Points.Count - 1, waiting.Count);
            Assert.Equal(waiting.Count, carts.Length);
            // One cart stands 0.8 units above the platform of each waiting point.
            Assert.All(waiting, p => Assert.Contains(carts, c => c.transform.position == p.platform.position + Vector3.up * 0.8f));

            // A bought cart stays out of the truck.
            World.Make<ItemManager>("Item Manager").purchasedItems.Add(item);
            World.Make<PunManager>("Pun Manager").TruckPopulateItemVolumes(new List<PunManager.ItemSpawn>());
            Assert.Empty(ItemManager.instance.purchasedItems);
            Assert.Contains(Plugin.Log, line => line == "Info: Left 1 cart(s) out of the truck rooms.");
        }

        [Fact]
        public void Valuables_GameSpawnsOffFillRespawnAwayFromPlayersAndKillerRoomBonus()
        {
            var scene = Round();
            EngineLoop.Steps(10);
            // One small slot, in the killer room the host published.
            var centre = Room<string>("Hunted.KillerRoom").Split('|').Select(v => float.Parse(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            var slot = new GameObject("Small Volume");
            // The slot is placed at the killer room's centre, at ground height.
            slot.transform.position = new Vector3(centre[0], 0f, centre[1]);
            slot.AddComponent<ValuableVolume>().VolumeType = ValuableVolume.Type.Small;
            // The valuable sits on the PhysGrabObject layer and has a collider so it can be found
            // physically.
            var valuable = new GameObject("Valuable") { layer = LayerMask.NameToLayer("PhysGrabObject") };
            valuable.AddComponent<BoxCollider>();
            valuable.AddComponent<ValuableObject>().dollarValueOriginal = 100f;
            EngineLoop.MakePrefab(valuable);
            PhotonNetwork.Prefabs["Valuables/Valuable"] = valuable;
            var director = World.Make<ValuableDirector>("Valuable Director");
            director.smallValuables.Add(new PrefabRef { Prefab = valuable, ResourcePath = "Valuables/Valuable" });
            // Players next to the slot.
            scene.Host.transform.position = scene.Survivor.transform.position = slot.transform.position;
            // One hundred one-second steps let the fill place its one valuable.
            EngineLoop.Steps(100, 1f);

            var spawned = Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None);
            Assert.Single(spawned);
            // The original value of 100 ends up at 300, tripled because the slot lies in the
            // killer room.
            Assert.Equal(300f, spawned[0].dollarValueCurrent);

            // Carried off the slot, with the players still next to it.
            spawned[0].transform.position += Vector3.forward * 3f;
            EngineLoop.Steps(100, 1f);
            // Still just one valuable: the slot is not refilled while players are near it.
            Assert.Single(Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None));

            // Away from the players, one more spawns and then holds the slot.
            scene.Host.transform.position = scene.Survivor.transform.position = slot.transform.position + Vector3.right * 40f;
            EngineLoop.Steps(200, 1f);
            // Exactly two after 200 seconds. The new valuable holds the slot, so no third one
            // spawns.
            Assert.Equal(2, Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None).Length);
        }

        [Fact]
        public void SmallRules_LevelNumberPopupsSeasonalEventAndDeadHeads()
        {
            // As a client; the host's avatar is not the local player.
            var scene = Round(asClient: true);
            var levelUi = World.Make<LevelUI>("Level UI");
            var loading = World.Make<LoadingUI>("Loading UI");
            loading.levelNumberText = World.Make<TextMeshProUGUI>("Level Number");
            // A level number is set so the test can see it being cleared.
            loading.levelNumberText.text = "3";
            var currency = World.Make<CurrencyUI>("Currency UI");
            currency.gameObject.SetActive(false);
            GameManager.instance.currentGameEvent = GameManager.GameEvents.Halloween;
            // A dead survivor's head in the first extraction room.
            var head = scene.Host.playerDeathHead;
            head.gameObject.AddComponent<RoomVolumeCheck>();
            head.mapCustom = head.gameObject.AddComponent<MapCustom>();
            // The host is moved into the first extraction room before dying, so the death head
            // lies there.
            scene.Host.transform.position = scene.Points[0].transform.position;
            scene.Host.PlayerDeath(-1);
            EngineLoop.Steps(40);

            // Each call below is made after the plugin is in place. The assertions check the level
            // number is blanked, the level UI and currency UI stay hidden, and the Halloween event
            // is turned off even when the host sets it.
            loading.LevelAnimationStart();
            currency.Show();
            GameManager.instance.GameEventHostSet(GameManager.GameEvents.Halloween);
            Assert.Equal("", loading.levelNumberText.text);
            Assert.False(levelUi.gameObject.activeSelf);
            Assert.False(currency.gameObject.activeSelf);
            Assert.Equal(GameManager.GameEvents.None, GameManager.instance.currentGameEvent);
            Assert.False(SemiFunc.GameEventIsHalloween());

            var room = scene.Points[0].roomVolume.GetComponent<RoomVolume>();
            var entity = head.mapCustom.mapCustomEntity;
            // Giving the room a MapModule puts it on the map but does not mark it explored.
            room.MapModule = World.Make<MapModule>("Map Module");
            entity.mapCustomHideTimer = 5f;
            EngineLoop.Steps(2);
            // Unchanged at 5: the head's map timer is left alone while the room is unexplored.
            Assert.Equal(5f, entity.mapCustomHideTimer);
            room.SetExplored();
            EngineLoop.Steps(2);
            // Once the room is explored, the timer is zeroed.
            Assert.Equal(0f, entity.mapCustomHideTimer);
        }

        // ---------- the scene ----------

        private sealed class Scene
        {
            /// <summary>
            /// Host is null when Round is called with hostAvatar false.
            /// </summary>
            public PlayerAvatar Host, Survivor;
            public Level Level;
            public LevelGenerator Generator;
            public RoundDirector Director;
            /// <summary>
            /// Both are the ones nearest the origin, that is, in the level's own start room.
            /// </summary>
            public RoomVolume Truck, Hall;
            public ExtractionPoint StartRoomPoint;
            /// <summary>
            /// The list is sorted by z, so indexes are stable between runs.
            /// </summary>
            public readonly List<ExtractionPoint> Points = new();
        }

        /// <summary>
        /// The host and the survivors (one with an avatar) in a generated level: a start room with the truck, its hall
        /// and a point, and a level point in each module and an extraction point in each
        /// extraction module. As a client the survivor is the local player and the host has
        /// published itself as the killer and a one-point objective.
        /// </summary>
        private static Scene Round(bool asClient = false, bool hostAvatar = true, int bots = 0, int survivors = 1)
        {
            _ = Plugin.Instance;
            World.Clear();
            World.Game();
            // BotCount is set before the first frames so that bots are spawned; the player prefab
            // is only built when bots are wanted.
            LobbyOptions.BotCount = bots;
            if (bots > 0) World.PlayerPrefab();
            // Out of a level first, as between levels: the previous killer is cleared.
            EngineLoop.Steps(40);
            var scene = new Scene { Director = World.Make<RoundDirector>("Round Director") };
            World.Make<Map>("Map");
            // The survivor is actor 2. Extra survivors take actors 3 up to survivors + 1, so
            // survivors = 2 adds only actor 3.
            var survivorPlayer = World.RoomPlayer(2, "Survivor");
            for (int actor = 3; actor <= survivors + 1; actor++) World.RoomPlayer(actor, "Survivor " + actor);
            // The host avatar is the local one unless asClient is set.
            scene.Host = hostAvatar ? World.Avatar("Host", HostId, !asClient, PhotonNetwork.LocalPlayer) : null;
            scene.Survivor = World.Avatar("Survivor", SurvivorId, asClient, survivorPlayer);

            scene.Level = new GameObject("Level").AddComponent<Level>();
            scene.Level.StartRooms.Add(StartRoom());
            RunManager.instance.levels.Add(scene.Level);
            RunManager.instance.levelCurrent = scene.Level;
            var generator = scene.Generator = new GameObject("Level Generator").AddComponent<LevelGenerator>();
            generator.Level = scene.Level;
            // Generation is run, with a cap of 600 frames, only until it reaches ConnectObjects.
            // That way the level and extraction points below are added to the modules before the
            // level finishes.
            for (int i = 0; i < 600 && generator.State < LevelGenerator.LevelState.ConnectObjects; i++) EngineLoop.Step();
            foreach (var module in Object.FindObjectsByType<Module>(FindObjectsSortMode.None).Where(m => !m.StartRoom))
            {
                World.Part<LevelPoint>(module, "Level Point");
                if (module.type == Module.Type.Extraction) scene.Points.Add(ExtractionPointIn(module));
            }
            // Sorting by z makes Points[0] the point with the smallest z.
            scene.Points.Sort((a, b) => a.transform.position.z.CompareTo(b.transform.position.z));
            if (asClient)
            {
                PhotonNetwork.IsMasterClient = false;
                PhotonNetwork.LocalPlayer = survivorPlayer;
                // The switch to client happens before generation completes, so the host's killer
                // and one-point objective are already published when the round logic first runs.
                PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { "Hunted.Killer", HostId }, { "Hunted.Gen", "3000|1" } });
            }
            // The remaining generation runs, again with a cap of 600 frames.
            for (int i = 0; i < 600 && !generator.Generated; i++) EngineLoop.Step();

            var volumes = Object.FindObjectsByType<RoomVolume>(FindObjectsSortMode.None);
            // The level's own start room stands at the origin, the second one further out.
            scene.Truck = volumes.Where(v => v.Truck).OrderBy(v => v.transform.position.sqrMagnitude).First();
            scene.Hall = volumes.Where(v => v.name == "Hall").OrderBy(v => v.transform.position.sqrMagnitude).First();
            // Inactive objects are included because the start room's point ends up deactivated.
            scene.StartRoomPoint = Object.FindObjectsByType<ExtractionPoint>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                .First(p => p.GetComponentInParent<StartRoom>() != null);
            return scene;
        }

        /// <summary>The level's start room: the truck, and a hall with an extraction point.</summary>
        private static PrefabRef StartRoom()
        {
            var room = new GameObject("Start Room");
            room.AddComponent<StartRoom>();
            var module = room.AddComponent<Module>();
            module.StartRoom = true;
            // The truck sits 4 units behind the room's origin and the hall 12 behind, so their
            // boxes do not overlap.
            Truck(room, new Vector3(0f, 0f, -4f)).Module = module;
            var hall = World.Part(room, "Hall", new Vector3(0f, 0f, -12f));
            hall.AddComponent<RoomVolume>().Module = module;
            // The hall's box is 6 × 4 × 6, centred on the hall.
            hall.AddComponent<BoxCollider>().size = new Vector3(6f, 4f, 6f);
            World.Part<LevelPoint>(hall, "Level Point").inStartRoom = true;
            World.Part<ExtractionPoint>(hall, "Extraction Point");
            EngineLoop.MakePrefab(room);
            // The prefab is registered under the same path the PrefabRef names, so the generator
            // can instantiate the start room by that path.
            PhotonNetwork.Prefabs["Start Rooms/Start Room"] = room;
            return new PrefabRef { Prefab = room, ResourcePath = "Start Rooms/Start Room" };
        }

        /// <summary>A truck: its room volume, door, screen, healer, charger, safety spawn and truck level point.</summary>
        private static RoomVolume Truck(GameObject parent, Vector3 position)
        {
            var truck = World.Part(parent, "Truck", position);
            var volume = truck.AddComponent<RoomVolume>();
            volume.Truck = true;
            var box = truck.AddComponent<BoxCollider>();
            // Centred 1 up, the 4 × 3 × 6 box spans heights from −0.5 to 2.5 and lengths from −3
            // to 3.
            box.center = Vector3.up;
            box.size = new Vector3(4f, 3f, 6f);
            // The door sits at z = 3, the front face of the 6-unit-long box.
            World.Part<TruckDoor>(truck, "Door", new Vector3(0f, 0f, 3f));
            World.Part<TruckScreenText>(truck, "Screen", Vector3.up);
            World.Part<TruckHealer>(truck, "Healer", Vector3.up);
            World.Part<ChargingStation>(truck, "Charging Station", Vector3.up);
            World.Part<TruckSafetySpawnPoint>(truck, "Safety Spawn");
            var point = World.Part<LevelPoint>(truck, "Truck Point");
            point.Truck = true;
            point.inStartRoom = true;
            // The truck level point names the truck volume as its room.
            point.Room = volume;
            return volume;
        }

        /// <summary>An extraction point as an extraction module holds it: zone, platform, area and map pieces.</summary>
        private static ExtractionPoint ExtractionPointIn(Module module)
        {
            var go = World.Part(module.gameObject, "Extraction Point", new Vector3(0f, 0f, 3f));
            var point = go.AddComponent<ExtractionPoint>();
            point.roomVolume = World.Part(go, "Room Volume");
            var volume = point.roomVolume.AddComponent<RoomVolume>();
            volume.Extraction = true;
            volume.Module = module;
            // The 4 × 2 × 4 zone, centred 1 up, spans heights 0 to 2. The extraction area 0.5 up
            // lies inside it, which is where the extraction test drops its haul.
            var zone = point.roomVolume.AddComponent<BoxCollider>();
            zone.center = Vector3.up;
            zone.size = new Vector3(4f, 2f, 4f);
            point.platform = World.Part(go, "Platform").transform;
            point.extractionArea = World.Part(go, "Extraction Area", Vector3.up * 0.5f);
            // Only the inactive floor starts shown; the active and used ones start hidden.
            point.mapInactive = new[] { MapFloor(go, "Inactive", true) };
            point.mapActive = new[] { MapFloor(go, "Active", false) };
            point.mapUsed = new[] { MapFloor(go, "Used", false) };
            return point;
        }

        /// <summary>
        /// The floor's map object sits under the Map, placed where the point is. Its first child,
        /// "Graphic", carries the shown state.
        /// </summary>
        private static DirtFinderMapFloor MapFloor(GameObject point, string name, bool shown)
        {
            var floor = World.Part<DirtFinderMapFloor>(point, "Map Floor " + name);
            var piece = World.Part(Map.Instance.gameObject, "Map Piece " + name, point.transform.position);
            floor.MapObject = piece.AddComponent<MapObject>();
            World.Part(piece, "Graphic").SetActive(shown);
            return floor;
        }

        /// <summary>The HUD's extraction goal counter, a text on a UI object.</summary>
        private static void GoalUi()
        {
            var goal = new GameObject("Goal", typeof(RectTransform));
            goal.AddComponent<TextMeshProUGUI>().text = "$0";
            goal.AddComponent<GoalUI>();
        }

        /// <summary>
        /// Reads child 0, the Graphic that MapFloor created first.
        /// </summary>
        private static bool Shown(DirtFinderMapFloor floor) => floor.MapObject.transform.GetChild(0).gameObject.activeSelf;

        /// <summary>
        /// Returns default when the key is missing or holds another type. For example,
        /// Room&lt;string&gt; on an int property gives null.
        /// </summary>
        private static T Room<T>(string key) =>
            PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(key, out var value) && value is T typed ? typed : default;
    }
}
