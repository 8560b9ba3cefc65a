/*
 * Each test builds a round with World.Round, generates a level from the room prefabs through
 * Level(), advances frames with EngineLoop.Steps, and then checks the generator's grid, the scene
 * objects and the plugin log. The world and grid checks share one conversion: a 15 m tile, with
 * column 2 centred on x = 0, so the column is round(x / 15) + 2. Each test reads only log lines
 * written after its own instance was created, so lines left by earlier tests can't satisfy its
 * assertions. Every test sets up the round before it generates the level.
 */
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace Hunted.Tests
{
    public class LevelTests
    {
        /// <summary>
        /// Positions divided by this give offsets in grid cells, for example x = -15 gives -1,
        /// which is column 1 after the +2 shift.
        /// </summary>
        private const float Tile = 15f; // LevelGenerator.ModuleWidth * TileSize

        /// <summary>
        /// xUnit creates a new instance for every test, so this records how long the shared log was
        /// when the test began, and Log skips those older lines.
        /// </summary>
        private readonly int _logStart = Plugin.Log.Count;

        [Fact]
        public void MapGridSizesTheLevelForTheSurvivors()
        {
            // Five players: four survivors, so 4 + 0 extra required + 2 extra spawned extraction rooms.
            World.Round(players: 5);
            // Generated after the five-player round above, so the grid is sized for four
            // survivors.
            var generator = Level();

            Assert.Equal(5, generator.LevelWidth); // 3 columns and a side column either side
            // Six rows for six extraction rooms; the count on the next line confirms there are six
            // of them.
            Assert.Equal(6, generator.LevelHeight); // one row per extraction room
            Assert.Equal(6, Tiles(generator).Count(t => t.active && t.type == Module.Type.Extraction));
            Assert.All(Tiles(generator).Where(t => t.type == Module.Type.Extraction), t => Assert.True(t.x == 0 || t.x == 4));
            // The middle cell of row 0 is the one marked first.
            Assert.True(generator.LevelGrid[2, 0].first);
            // ceil(3 x 6 x 80%) = 15 rooms over 5 for the first level.
            Assert.Equal(3f, generator.DebugLevelSize);
            // Both the grid size and the wanted count come from a single log line, so the two
            // checks must match on that line.
            Assert.Contains(Log, line => line.StartsWith("Info: Map grid 5x6: ") && line.Contains("6 extraction rooms wanted"));
        }

        [Fact]
        public void SecondTruckStandsBeyondTheFarRowWithAnOpenDoorway()
        {
            // The default round gives the 5x4 grid that the map dump test also shows, so rows run
            // from 0 to 3.
            World.Round();
            var generator = Level();

            // Sorting by z puts the farther truck second.
            var trucks = Object.FindObjectsByType<StartRoom>(FindObjectsSortMode.None).OrderBy(r => r.transform.position.z).ToList();
            Assert.Equal(2, trucks.Count);
            var door = trucks[1].transform.position;
            // For example, a door at x = 15 gives round(1) + 2 = 3, and x = -15 gives 1; the
            // middle column 2 is never used for this truck.
            var column = Mathf.RoundToInt(door.x / Tile) + 2;
            Assert.Contains(column, new[] { 1, 3 });
            // z = 60 is one tile past the far row 3, so the truck stands just outside the grid.
            Assert.Equal(4 * Tile, door.z);
            // A 180 degree turn makes it face back toward the level.
            Assert.Equal(180f, trucks[1].transform.rotation.eulerAngles.y, 3);
            // A connect object sits exactly on the door and no block object lies within 2 m of it,
            // so the doorway stays open.
            Assert.Contains(Object.FindObjectsByType<ModuleConnectObject>(FindObjectsSortMode.None), c => c.transform.position == door);
            Assert.DoesNotContain(Object.FindObjectsByType<ModuleBlockObject>(FindObjectsSortMode.None), b => Vector3.Distance(b.transform.position, door) < 2f);
            Assert.Contains(Log, line => line == "Debug: Wall plugs found at the second truck's door: 0");
            Assert.True(generator.LevelGrid[column, 3].module.ConnectingTop);
            // Elsewhere the far row is closed to the north.
            Assert.All(Tiles(generator).Where(t => t.y == 3 && t.x != column && t.module != null), t => Assert.False(t.module.ConnectingTop));
        }

        [Fact]
        public void KillerRoomIsPickedPublishedAndMarkedForTheKiller()
        {
            var (host, _) = World.Round();
            var generator = Level();
            // Runs 60 frames before the test reads the lights and corners.
            EngineLoop.Steps(60);

            var centre = World.KillerRoomCentre();
            // Room centres lie half a tile above their row's lower edge, so 7.5 is taken off
            // before dividing; for example z = 37.5 gives 30 / 15 = 2, which is row 2.
            var cell = new Vector2Int(Mathf.RoundToInt(centre.x / Tile) + 2, Mathf.RoundToInt((centre.z - Tile / 2f) / Tile));
            // Only the middle column, in row 1 or row 2, is accepted.
            Assert.Contains(cell, new[] { new Vector2Int(2, 1), new Vector2Int(2, 2) });
            var room = generator.LevelGrid[cell.x, cell.y].module;
            Assert.Equal(centre, room.transform.position);

            // Its lights are red and brighter for everyone, its map floor red for the killer.
            var light = room.GetComponentInChildren<Light>();
            Assert.Equal(KillerKinds.Colour, light.color);
            Assert.Equal(3f, light.intensity);
            // The true argument also searches inactive children, so the map floor sprite is found
            // even while it is hidden.
            Assert.Equal(KillerKinds.Tinted(Color.white, 0.35f), room.GetComponentInChildren<SpriteRenderer>(true).color);
            // Lights in every other module keep their plain white colour.
            Assert.All(Object.FindObjectsByType<Module>(FindObjectsSortMode.None).Where(m => m != room).SelectMany(m => m.GetComponentsInChildren<Light>()),
                other => Assert.Equal(Color.white, other.color));

            // Corners: three lines at each of the eight corners of its tile.
            var corners = GameObject.Find("Hunted Killer Room Corners");
            // Eight corners times three lines gives 24 renderers.
            Assert.Equal(24, corners.GetComponentsInChildren<LineRenderer>().Length);
            // One line starts at the tile's south-west corner, lifted 0.05 above the floor.
            Assert.Contains(corners.GetComponentsInChildren<LineRenderer>(), line => line.GetPosition(0) == new Vector3(centre.x - Tile / 2f, 0.05f, centre.z - Tile / 2f));

            // The killer starts inside it, where the ambient light turns red.
            Assert.True(Mathf.Abs(host.transform.position.x - centre.x) <= Tile / 2f && Mathf.Abs(host.transform.position.z - centre.z) <= Tile / 2f);
            // The killer stands in the room, so the ambient colour is the tinted one.
            Assert.True(AmbientInKillerColour());
        }

        [Fact]
        public void ClientTakesTheHostsKillerRoom()
        {
            // The local player here is the client, and the host's choices reach it only through
            // the room properties.
            var (_, ann) = World.Round(players: 2, client: true);
            // The host's choices, as they reach the client in the room properties.
            PhotonNetwork.CurrentRoom.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { { "Hunted.Killer", "1" }, { "Hunted.KillerRoom", "0|37.5" } });
            // The level is generated after the properties are set, so the client can already read
            // the killer room.
            Level();
            // The host's room objects arrive: the killer room and the room north of it.
            var room = Object.Instantiate(PhotonNetwork.Prefabs["Level/Room"], new Vector3(0f, 0f, 37.5f), Quaternion.identity);
            // One tile north, 52.5 = 37.5 + 15, so this room must not be treated as the killer
            // room.
            var next = Object.Instantiate(PhotonNetwork.Prefabs["Level/Room"], new Vector3(0f, 0f, 52.5f), Quaternion.identity);
            // At (2, 36) the player is within half a tile of the centre (0, 37.5), so inside the
            // room.
            ann.Spawn(new Vector3(2f, 0f, 36f), Quaternion.identity);
            EngineLoop.Steps(90);

            Assert.Contains(Log, line => line == "Info: Killer room at (0, 37.5) (from the host).");
            // Only the room whose position matches the published value is brightened to 3; its
            // neighbour keeps intensity 1.
            Assert.Equal(3f, room.GetComponentInChildren<Light>().intensity);
            Assert.Equal(1f, next.GetComponentInChildren<Light>().intensity);
            // Ann is a survivor: no red map floor, no corners for her.
            Assert.Equal(Color.white, room.GetComponentInChildren<SpriteRenderer>(true).color);
            Assert.Null(GameObject.Find("Hunted Killer Room Corners"));
            // The ambient colour still turns red, because standing in the room is enough whether
            // or not the player is the killer.
            Assert.True(AmbientInKillerColour());
        }

        [Fact]
        public void SurvivorsInTheKillerRoomCannotHideAndCallTheMonsters()
        {
            var (_, ann) = World.Round(players: 2);
            Level();
            var centre = World.KillerRoomCentre();
            // One tile south of the room's centre, so 15 m from the player when she stands at the
            // centre.
            var monster = Monster(centre + new Vector3(0f, 0f, -15f));
            ann.SetState(true, false, false, false, false);

            // Crouching 15 m from a monster that sees 20 m (10 m crouched): seen in the killer room...
            ann.transform.position = centre;
            EngineLoop.Steps(150);
            // The monster's vision has fired for key 902, the second player's entry.
            Assert.True(monster.GetComponentInChildren<EnemyVision>().VisionTriggered[902]);
            var investigate = monster.GetComponentInChildren<EnemyStateInvestigate>();
            // She is seen, and the investigate state is sent to her exact position.
            Assert.True(investigate.investigateTriggered);
            Assert.Equal(centre, investigate.investigatePosition);

            // ...hidden outside it.
            ann.transform.position = centre + new Vector3(0f, 0f, -30f);
            // At 30 m south of the centre she is still 15 m from the monster, so only being
            // outside the room changes the result.
            EngineLoop.Steps(2);
            Assert.False(monster.GetComponentInChildren<EnemyVision>().VisionTriggered[902]);
        }

        [Fact]
        public void KillerSpawnsInTheKillerRoomAndSurvivorsAwayFromIt()
        {
            var (host, ann) = World.Round(players: 2);
            var generator = Level();
            var centre = World.KillerRoomCentre();

            Assert.Equal("1", KillerRole.KillerSteamId);
            // A tile distance of 0 means the same tile as the killer room.
            Assert.Equal(0, Tiles(host.transform.position, centre));
            // Spawned players stand 0.25 above a level point that is not inside a truck.
            Assert.Contains(generator.LevelPathPoints, p => !p.Truck && p.transform.position + Vector3.up * 0.25f == host.transform.position);
            // The distance is at least 2 tiles on the larger axis, so the survivor never starts in
            // or next to the killer room.
            Assert.True(Tiles(ann.transform.position, centre) >= 2);
            Assert.Contains(generator.LevelPathPoints, p => !p.Truck && p.transform.position + Vector3.up * 0.25f == ann.transform.position);
        }

        [Fact]
        public void MapDumpLogsTheGridEightSecondsAfterGeneration()
        {
            World.Round();
            Level();
            // 28 steps of 0.25 s make 7 s, which is still before the dump.
            EngineLoop.Steps(28, 0.25f);
            Assert.DoesNotContain(Log, line => line.StartsWith("Debug: \nLevel layout"));
            // 8 more steps bring the total to 9 s, past the 8 s mark, so the dump must now appear
            // exactly once.
            EngineLoop.Steps(8, 0.25f);

            var dump = Assert.Single(Log, line => line.StartsWith("Debug: \nLevel layout 5x4"));
            // The north truck's T may fall in column 1 or column 3, matching the second truck's
            // choice.
            Assert.Matches(@"trucks N   \. (\. \. T|T \. \.) \.", dump);
            Assert.Contains("  trucks S   . . T . .", dump);
            // Exactly one grid row holds the K of the killer room.
            Assert.Single(dump.Split('\n'), row => row.StartsWith("  y=") && row.Contains(" K"));
            Assert.Equal(2, dump.Split('\n').Count(row => row.StartsWith("  start room 'Start Room(Clone)'")));
            Assert.Contains("level points: ", dump);
        }

        // ---- helpers ----

        /// <summary>The log lines of this test.</summary>
        private System.Collections.Generic.IEnumerable<string> Log => Plugin.Log.Skip(_logStart);

        /// <summary>The level with the prefabs of <see cref="World.Rooms"/>, under the game's environment director.</summary>
        private static LevelGenerator Level()
        {
            World.Make<EnvironmentDirector>("Environment Director");
            // The generator is returned so that tests can read its grid and level points.
            return World.Level(rooms: true);
        }

        /// <summary>A spawned monster that sees 20 m and investigates when called.</summary>
        private static EnemyParent Monster(Vector3 position)
        {
            var go = new GameObject("Monster");
            // Components added to an inactive object don't run Awake until it is activated, so all
            // three are in place before any of them wakes.
            go.SetActive(false);
            go.transform.position = position;
            var parent = go.AddComponent<EnemyParent>();
            var body = new GameObject("Enemy");
            body.transform.SetParent(go.transform, false);
            body.AddComponent<EnemyVision>();
            body.AddComponent<EnemyStateInvestigate>();
            body.AddComponent<Enemy>();
            go.SetActive(true);
            // Marking it as spawned lets the vision and investigate checks treat it as out in the
            // level.
            parent.Spawned = true;
            return parent;
        }

        /// <summary>The ambient light is the level's, washed once in the killer kind's colour.</summary>
        private static bool AmbientInKillerColour()
        {
            // Expected ambient: the level's own ambient colour passed through Tinted with 1.5 and
            // 0.07.
            Color c = RenderSettings.ambientLight, k = KillerKinds.Tinted(RunManager.instance.levelCurrent.AmbientColor, 1.5f, 0.07f);
            // The colour channels are compared within 0.001 to allow for float rounding, and alpha
            // is ignored.
            return Mathf.Max(Mathf.Abs(c.r - k.r), Mathf.Abs(c.g - k.g), Mathf.Abs(c.b - k.b)) < 0.001f;
        }

        /// <summary>
        /// Chebyshev distance in whole tiles; for example dx = 31 and dz = 14 round to 2 and 1,
        /// giving 2.
        /// </summary>
        private static int Tiles(Vector3 a, Vector3 b) =>
            Mathf.Max(Mathf.Abs(Mathf.RoundToInt((a.x - b.x) / Tile)), Mathf.Abs(Mathf.RoundToInt((a.z - b.z) / Tile)));

        /// <summary>
        /// Cast flattens the 2D grid so every tile can be queried with LINQ.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<LevelGenerator.Tile> Tiles(LevelGenerator generator) =>
            generator.LevelGrid.Cast<LevelGenerator.Tile>();
    }
}
