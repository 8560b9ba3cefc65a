/*
 * Writes a one-time text report of the generated level to the debug log, only on the host or in
 * single player and only in the killer mode. Tick adds up frame time once the generator says the
 * level is generated, and after eight seconds it calls Dump exactly once until Reset clears the
 * flag and timer again. Dump draws the grid row by row with truck markers above and below and
 * counts rooms, doors, loops and straight stretches. It then appends TruckReport, which lists the
 * start rooms, probes both truck doorways with object counts and a raycast, and searches the level
 * path points for truck points the first truck cannot reach.
 */
using System.Linq;
using System.Text;
using UnityEngine;

namespace Hunted;

/// <summary>
/// Text maps and a wiring check for the level that was generated, for when a
/// grid, length or connection needs looking at.
/// </summary>
internal static class MapDump
{
    /// <summary>
    /// Set once the report has been written, so each Reset allows one report at most.
    /// </summary>
    static bool _done;
    static float _timer;

    internal static void Reset()
    {
        _done = false;
        _timer = 0f;
    }

    /// <summary>
    /// Time only adds up on calls where every condition below holds, so the eight seconds count
    /// from generation, not from the start of the scene.
    /// </summary>
    internal static void Tick(float dt)
    {
        if (_done || !SemiFunc.IsMasterClientOrSingleplayer() || !KillerRole.ModeActive ||
            LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated)
        {
            return;
        }
        _timer += dt;
        // At a steady frame time of 0.016 s the report fires on about the 500th qualifying call.
        if (_timer < 8f)
        {
            return;
        }
        // The flag is set before Dump runs, so an exception inside Dump is not repeated on every
        // later call.
        _done = true;
        Dump(LevelGenerator.Instance);
    }

    /// <summary>
    /// Also serves as the grouping key for the per-type counts, so inactive tiles and unknown types
    /// each share one letter there.
    /// </summary>
    static char Letter(LevelGenerator.Tile tile)
    {
        if (tile.active == false)
        {
            return '.';
        }
        return tile.type switch
        {
            Module.Type.Passage => 'P',
            Module.Type.Dead => 'd',
            Module.Type.Extraction => 'E',
            Module.Type.Special => 'X',
            Module.Type.Mega => 'M',
            _ => '#',
        };
    }

    static void Dump(LevelGenerator generator)
    {
        LevelGenerator.Tile[,] grid = generator.LevelGrid;
        int width = generator.LevelWidth;
        int height = generator.LevelHeight;
        // The bounds check makes cells off the grid count as empty, so the neighbour tests below
        // need no edge cases.
        bool Active(int x, int y) => x >= 0 && x < width && y >= 0 && y < height && grid[x, y].active;

        if (grid == null)
        {
            return;
        }

        var sb = new StringBuilder();
        sb.AppendLine($"Level layout {width}x{height}  (# room, P passage corridor, E extraction, d dead end, X special, M mega, T truck, K killer room, . empty)");
        // Where the second truck should stand is drawn above the column the map
        // put it in.
        int truckColumn = SecondTruck.Tile != null && SecondTruck.RoomPosition.z > 1f ? SecondTruck.Tile.x : -1;
        var northRow = new StringBuilder("  trucks N  ");
        for (int x = 0; x < width; x++)
        {
            northRow.Append(x == truckColumn ? " T" : " .");
        }
        sb.AppendLine(northRow.ToString());
        // Rows go from the highest y down, so the far row prints at the top and row 0, next to the
        // first truck, at the bottom.
        for (int y = height - 1; y >= 0; y--)
        {
            sb.Append($"  y={y,-2}      ");
            for (int x = 0; x < width; x++)
            {
                // The killer room is matched by tile reference and overrides the type letter.
                sb.Append(' ').Append(grid[x, y] == KillerRoom.Tile ? 'K' : Letter(grid[x, y]));
            }
            sb.AppendLine();
        }
        var southRow = new StringBuilder("  trucks S  ");
        for (int x = 0; x < width; x++)
        {
            // The first truck stands at the middle column of the first row.
            southRow.Append(x == width / 2 ? " T" : " .");
        }
        sb.AppendLine(southRow.ToString());

        int tiles = 0, connections = 0, straight = 0;
        foreach (LevelGenerator.Tile tile in grid)
        {
            if (tile.active == false)
            {
                continue;
            }
            tiles++;
            // Looking only towards +x and +y counts each neighbouring pair once; loops are doors
            // beyond a spanning tree, so a full 2x2 block gives 4 rooms, 4 doors and 1 loop.
            if (Active(tile.x + 1, tile.y)) { connections++; }
            if (Active(tile.x, tile.y + 1)) { connections++; }
            // A corridor leading straight on through its room.
            bool straightVertical = Active(tile.x, tile.y + 1) && Active(tile.x, tile.y - 1) &&
                !Active(tile.x + 1, tile.y) && !Active(tile.x - 1, tile.y);
            bool straightHorizontal = Active(tile.x + 1, tile.y) && Active(tile.x - 1, tile.y) &&
                !Active(tile.x, tile.y + 1) && !Active(tile.x, tile.y - 1);
            // A room counts as straight when exactly two opposite neighbours are active and the
            // other two are not.
            if (straightVertical || straightHorizontal)
            {
                straight++;
            }
        }
        // Groups sort by character code, so '#' comes before the capitals and 'd' comes last, as
        // in "#=5 E=2 P=3 d=1".
        string types = string.Join(" ", grid.Cast<LevelGenerator.Tile>().Where(t => t.active).GroupBy(Letter).OrderBy(g => g.Key).Select(g => $"{g.Key}={g.Count()}"));
        sb.AppendLine($"  {tiles} rooms, {connections} doors, {connections - (tiles - 1)} loops, {straight} straight 1-wide stretches; {types}");
        sb.AppendLine(TruckReport(generator));

        Hunted.Logger.LogDebug("\n" + sb.ToString().TrimEnd());
    }

    /// <summary>
    /// Collects at most four names from the transform upwards, skipping "Level Generator" without
    /// counting it, then reverses them into a root-first path.
    /// </summary>
    static string Path(Transform transform)
    {
        var parts = new System.Collections.Generic.List<string>();
        for (Transform current = transform; current != null && parts.Count < 4; current = current.parent)
        {
            if (current.name != "Level Generator")
            {
                parts.Add(current.name);
            }
        }
        parts.Reverse();
        return string.Join("/", parts);
    }

    /// <summary>
    /// The wall plugs near a truck's doorway and every collider on a line
    /// through it. The distances are from the door, so anything standing on the
    /// map side of it shows up as negative.
    /// </summary>
    static string DoorwayReport(string label, Vector3 door, Vector3 intoTruck)
    {
        int plugs = Object.FindObjectsByType<ModuleBlockObject>(FindObjectsInactive.Include, FindObjectsSortMode.None)
            .Count(b => Vector3.Distance(b.transform.position, door) < 2f);
        // The ray starts 4 m before the door and 1.2 m up and runs 10 m, hitting every layer and
        // ignoring triggers; subtracting 4 makes a hit 3 m along the ray read -1.0 m.
        Vector3 from = door - intoTruck * 4f + Vector3.up * 1.2f;
        var hits = Physics.RaycastAll(from, intoTruck, 10f, ~0, QueryTriggerInteraction.Ignore)
            .OrderBy(h => h.distance)
            .Select(h => $"{Path(h.collider.transform)} [{LayerMask.LayerToName(h.collider.gameObject.layer)}] {h.distance - 4f:0.0} m");
        return $"  doorway of the {label} at {door}: {plugs} wall plugs; solid things on a line through it (distance from the door, negative = on the map side):\n      " + string.Join("\n      ", hits);
    }

    /// <summary>
    /// Reports the start rooms, the pieces around the second truck's door and
    /// which truck points can be reached from the first truck.
    /// </summary>
    static string TruckReport(LevelGenerator generator)
    {
        var sb = new StringBuilder();
        StartRoom[] startRooms = Object.FindObjectsByType<StartRoom>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        foreach (StartRoom room in startRooms.OrderBy(r => r.transform.position.sqrMagnitude))
        {
            sb.AppendLine($"  start room '{room.name}' at {room.transform.position} rotation {room.transform.rotation.eulerAngles}");
        }
        if (SecondTruck.Tile != null)
        {
            Vector3 door = SecondTruck.RoomPosition;
            int connections = Object.FindObjectsByType<ModuleConnectObject>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                .Count(c => Vector3.Distance(c.transform.position, door) < 3f);
            string blockName = generator.Level.BlockObject != null ? generator.Level.BlockObject.PrefabName : "";
            // A plug count of -1 means the level has no block prefab name to match against.
            int plugs = blockName.Length == 0 ? -1 : Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                .Count(t => t.name.StartsWith(blockName) && Vector3.Distance(t.position, door) < 3f);
            Vector3 tileAtDoor = door + new Vector3(0f, 1f, door.z > 1f ? -4f : 4f); // inside the far end of the row
            string tile = generator.TryGetModuleAtPosition(tileAtDoor, out Module module) ? $"{module.name} ({module.type})" : "none found";
            // The first truck's door is taken at the world origin, with the truck lying towards
            // -z.
            sb.AppendLine(DoorwayReport("first truck", Vector3.zero, Vector3.back));
            // When the door stands beyond the far row (z above 1), the inside of the truck lies
            // towards +z.
            sb.AppendLine(DoorwayReport("second truck", door, door.z > 1f ? Vector3.forward : Vector3.back));
            sb.AppendLine($"  second truck door at {door}: {connections} connect objects and {plugs} wall plugs within 3 m, tile module: {tile}");
        }

        var points = generator.LevelPathPoints.Where(p => p != null).ToList();
        var trucks = points.Where(p => p.Truck).ToList();
        if (trucks.Count > 0)
        {
            // The start is the truck point nearest the origin, which is taken to be the first
            // truck.
            LevelPoint start = trucks.OrderBy(p => p.transform.position.sqrMagnitude).First();
            var reached = new System.Collections.Generic.HashSet<LevelPoint> { start };
            var queue = new System.Collections.Generic.Queue<LevelPoint>();
            queue.Enqueue(start);
            // Each entry is a new list, so adding back-links below leaves the points' own
            // ConnectedPoints unchanged; back-links are only added for targets that are themselves
            // among the points.
            var links = points.ToDictionary(p => p, p => p.ConnectedPoints.Where(c => c != null).ToList());
            // The links back are added as well, so the search goes both ways.
            foreach (LevelPoint point in points)
            {
                foreach (LevelPoint target in point.ConnectedPoints.Where(c => c != null && links.ContainsKey(c)))
                {
                    links[target].Add(point);
                }
            }
            while (queue.Count > 0)
            {
                foreach (LevelPoint next in links[queue.Dequeue()])
                {
                    if (reached.Add(next))
                    {
                        queue.Enqueue(next);
                    }
                }
            }
            // Truck points the search never reached are the ones counted as not reachable.
            var stranded = trucks.Where(t => !reached.Contains(t)).ToList();
            sb.AppendLine($"  level points: {points.Count} total, {reached.Count} reachable from the first truck; {trucks.Count} truck points, {stranded.Count} of them not reachable");
        }
        return sb.ToString().TrimEnd();
    }
}
