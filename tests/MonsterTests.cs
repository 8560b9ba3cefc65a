/*
 * These tests register enemy entries in the director's difficulty lists, generate a small level
 * with one truck and one room, and check which monsters are chosen, where they start and how they
 * react to the killer and the survivors. Level() builds and registers the level prefabs and then
 * steps frames until the generator reports Generated, so every test calls it after World.Round and
 * before it looks at any monsters. Setup() turns each name into inactive monster prefabs, so the
 * only live monsters are the copies spawned from them. InRoom checks a position against the killer
 * room's square, half a tile each way.
 */
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace Hunted.Tests
{
    public class MonsterTests
    {
        /// <summary>
        /// One grid tile in metres; half of it bounds a room's square in InRoom.
        /// </summary>
        private const float Tile = 15f; // LevelGenerator.ModuleWidth * TileSize

        [Fact]
        public void MonstersComeFromTheTopTiersStartInTheKillerRoomAndStay()
        {
            World.Round();
            var director = EnemyDirector.instance;
            // c has a second prefab, "C head", so it is the group entry.
            EnemySetup a = Setup("A"), b = Setup("B"), c = Setup("C", "C head");
            // A level 1 entry that never appears in the chosen list, since only levels 3 and 2 are
            // used.
            director.enemiesDifficulty1.Add(Setup("Weak"));
            director.enemiesDifficulty3.AddRange(new[] { a, b });
            // Both level-3 entries are in level 2 too: level 2 is left with C only (a group entry).
            director.enemiesDifficulty2.AddRange(new[] { a, b, c });
            Level();
            EngineLoop.Steps(5);

            // The two level 3 entries come first in either order, which is why the names are
            // sorted before comparing.
            Assert.Equal(new[] { "A", "B" }, director.enemyListCurrent.Take(2).Select(e => e.name).OrderBy(n => n));
            // Because A and B are already taken, level 2 fills both of its slots with c, which
            // makes the total of 4 checked next.
            Assert.Equal(new[] { c, c }, director.enemyListCurrent.Skip(2));
            Assert.Equal(4, director.totalAmount);
            // One monster per entry, each started in the killer room.
            var monsters = Object.FindObjectsByType<EnemyParent>(FindObjectsSortMode.None);
            Assert.Equal(4, monsters.Length);
            var room = World.KillerRoomCentre();
            // Every monster is out, has used its first spawn point and stands inside the killer
            // room's tile.
            Assert.All(monsters, m => Assert.True(m.Spawned && m.firstSpawnPointUsed && InRoom(m.Enemy.transform.position, room)));

            // 400 s later (the game's own stay is 300 s) they are all still out.
            EngineLoop.Steps(40, 10f);
            // After 40 steps of 10 s each (400 s), every monster is still spawned and its
            // SpawnedTimer is above 600.
            Assert.All(monsters, m => Assert.True(m.Spawned && m.SpawnedTimer > 600f));
            Assert.Contains("Info: Monsters: 2 of level 3 and 2 of level 2.", Plugin.Log);
        }

        [Fact]
        public void EnemiesLeaveTheKillerOut()
        {
            var (host, ann) = World.Round(players: 2);
            Level();
            // At (30, 30) the survivor is two tiles from the origin, well away from the killer.
            ann.Spawn(new Vector3(30f, 0f, 30f), Quaternion.identity);
            Assert.Equal("1", KillerRole.KillerSteamId);

            // A bang head next to the killer: it neither sees him nor lights its fuse.
            var bang = World.Monster(host.transform.position).GetComponentInChildren<EnemyBang>();
            EngineLoop.Steps(5);
            // Standing right beside the killer, the bang stays idle.
            Assert.Equal(EnemyBang.State.Idle, bang.currentState);
            var vision = bang.GetComponentInChildren<EnemyVision>();
            // The vision table holds only key 902, the other player's.
            Assert.Equal(new[] { 902 }, vision.VisionTriggered.Keys);

            // Next to a survivor it does.
            bang.transform.position = ann.transform.position;
            EngineLoop.Steps(2);
            // Two frames next to the survivor are enough to light the fuse.
            Assert.Equal(EnemyBang.State.Fuse, bang.currentState);
        }

        [Fact]
        public void EnemyTablesListEveryPlayerWithTheKiller()
        {
            World.Round(players: 2);
            Level();
            var enemy = World.Monster(new Vector3(30f, 0f, 30f)).GetComponentInChildren<Enemy>();

            // Adding one player fills both vision and on-screen tables with every player, 901
            // included.
            enemy.PlayerAdded(902);

            Assert.Equal(new[] { 901, 902 }, enemy.Vision.VisionTriggered.Keys.OrderBy(id => id));
            Assert.Equal(new[] { 901, 902 }, enemy.OnScreen.OnScreen.Keys.OrderBy(id => id));
        }

        [Fact]
        public void EndingSplitsMonstersBetweenTrucksAndTeleportsLandInTheKillerRoom()
        {
            var (_, ann) = World.Round(players: 2);
            var director = EnemyDirector.instance;
            director.enemiesDifficulty3.AddRange(new[] { Setup("A"), Setup("B") });
            director.enemiesDifficulty2.AddRange(new[] { Setup("C"), Setup("D") });
            // The round director exists before generation, so the extraction state can be set on
            // it later.
            var round = World.Make<RoundDirector>("Round Director");
            Level();
            EngineLoop.Steps(5);
            var monsters = Object.FindObjectsByType<EnemyParent>(FindObjectsSortMode.None);
            Assert.Equal(4, monsters.Length);

            // Ann stands in the killer room: the game would teleport 10 m away from her, out of it.
            var room = World.KillerRoomCentre();
            ann.Spawn(room, Quaternion.identity);
            var enemy = monsters[0].Enemy;
            // The 10 m teleport still returns a point inside the killer room, and the enemy is
            // moved to exactly that point.
            var point = enemy.TeleportToPoint(10f);
            Assert.True(InRoom(point.transform.position, room));
            Assert.Equal(point.transform.position, enemy.transform.position);

            // The ending: a call at the first truck sends two monsters to each truck.
            round.extractionPoints = round.extractionPointsCompleted = 1;
            // One frame lets the director mark every extraction point as completed.
            EngineLoop.Steps(1);
            Assert.True(round.allExtractionPointsCompleted);
            // Ordered by z, so fronts[0] is the first truck and fronts[1] the second.
            var fronts = LevelGenerator.Instance.LevelPathPoints.Where(p => p.name == "Truck Front")
                .Select(p => p.transform.position).OrderBy(p => p.z).ToList();
            Assert.Equal(2, fronts.Count);
            // A single call at the first truck triggers all four monsters: two are sent to each
            // truck instead of all going to the call.
            SemiFunc.EnemyInvestigate(fronts[0], 20f);
            var sent = monsters.Select(m => m.Enemy.StateInvestigate).ToList();
            Assert.All(sent, s => Assert.True(s.investigateTriggered));
            Assert.Equal(2, sent.Count(s => s.investigatePosition == fronts[0]));
            Assert.Equal(2, sent.Count(s => s.investigatePosition == fronts[1]));
        }

        [Fact]
        public void MuseumBotIgnoresTheKiller()
        {
            var (host, ann) = World.Round(players: 2);
            Level();
            var bot = World.Make<MuseumMegaSemiBot>("Museum Bot");
            // A 200 x 50 x 200 box covers both players, so only the killer check can keep the host
            // out.
            bot.activationBox = bot.gameObject.AddComponent<BoxCollider>();
            ((BoxCollider)bot.activationBox).size = new Vector3(200f, 50f, 200f);
            // The bot room reuses the same collider, so both checks test the same space.
            bot.botRoom = bot.activationBox;
            Assert.Equal("1", KillerRole.KillerSteamId);

            Assert.False(bot.PlayerInActivationBox(host));
            Assert.False(bot.PlayerInBotRoom(host));
            Assert.True(bot.PlayerInActivationBox(ann));
            Assert.True(bot.PlayerInBotRoom(ann));
        }

        // ---- helpers ----

        /// <summary>
        /// Generates the run's level from a truck (a truck point and one in front of it) and a room
        /// module with four level points.
        /// </summary>
        private static void Level()
        {
            // The Level holds the truck and room prefabs that the generator draws from.
            var level = new GameObject("Level").AddComponent<Level>();
            var truck = new GameObject("Start Room");
            truck.AddComponent<StartRoom>();
            // StartRoom on the module marks this prefab as a truck.
            truck.AddComponent<Module>().StartRoom = true;
            var volume = World.Part<RoomVolume>(truck, "Truck Volume", new Vector3(0f, 0f, -5f));
            volume.Truck = true;
            var inside = World.Part<LevelPoint>(truck, "Truck Point", new Vector3(0f, 0f, -5f));
            // The inside point is flagged both as truck and as in the start room, and it is tied
            // to the truck volume.
            inside.Truck = inside.inStartRoom = true;
            inside.Room = volume;
            // Also in the start room, but not flagged as truck; tests find it by the name "Truck
            // Front".
            World.Part<LevelPoint>(truck, "Truck Front", new Vector3(0f, 0f, -2f)).inStartRoom = true;
            level.StartRooms.Add(World.Prefab("Level/" + truck.name, truck));
            var room = new GameObject("Room");
            room.AddComponent<Module>();
            // The four points sit 4 m from the centre on each axis, inside the 7.5 m half tile.
            foreach (var spot in new[] { new Vector3(-4f, 0f, -4f), new Vector3(4f, 0f, 4f), new Vector3(4f, 0f, -4f), new Vector3(-4f, 0f, 4f) })
                World.Part<LevelPoint>(room, "Level Point", spot);
            level.Modules.Add(World.Prefab("Level/" + room.name, room));
            RunManager.instance.levels.Add(level);
            // Set as the current level, so code reading RunManager.instance.levelCurrent sees this
            // level.
            RunManager.instance.levelCurrent = level;
            var generator = new GameObject("Level Generator").AddComponent<LevelGenerator>();
            generator.Level = level;
            // Steps frames until the level is generated, up to a limit of 600 frames.
            for (int i = 0; i < 600 && !generator.Generated; i++) EngineLoop.Step();
        }

        /// <summary>An enemy entry whose objects are monster prefabs, one per name.</summary>
        private static EnemySetup Setup(string name, params string[] parts)
        {
            var setup = World.Make<EnemySetup>(name);
            // The entry's own name comes first, then any extra parts, one prefab for each.
            foreach (var part in new[] { name }.Concat(parts))
            {
                // Made a prefab before it wakes, so only its copies join the director's list.
                var monster = World.Monster(Vector3.zero, active: false).gameObject;
                monster.name = part;
                // Each prefab is registered under "Enemies/" plus its part name.
                setup.spawnObjects.Add(World.Prefab("Enemies/" + part, monster));
            }
            return setup;
        }

        /// <summary>
        /// The y value is ignored; both x and z must lie within half a tile of the centre, edges
        /// included.
        /// </summary>
        private static bool InRoom(Vector3 position, Vector3 centre) =>
            Mathf.Abs(position.x - centre.x) <= Tile / 2f && Mathf.Abs(position.z - centre.z) <= Tile / 2f;
    }
}
