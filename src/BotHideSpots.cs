using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Hunted;

/// <summary>
/// Where a hunted survivor could actually be: on the map and standing on walkable floor.
/// </summary>
internal static class BotHideSpots
{
    /// <summary>
    /// A spot together with the way in. <c>Position</c> is the spot itself, just above the floor;
    /// <c>Entry</c> is the nearest point on the navmesh.
    /// </summary>
    internal sealed class Spot
    {
        internal Vector3 Position;
        internal Vector3 Entry;
        internal Kind Kind;
    }

    internal enum Kind
    {
        Alcove,

        /// <summary>A low space with something over it on most sides — the spots the game does not mark.</summary>
        UnderFurniture,

        /// <summary>The game's own hiding place.</summary>
        GameHidingVolume,
    }

    internal static readonly List<Spot> Spots = new();

    /// <summary>Spacing of the scan grid.</summary>
    private const float Step = 0.7f;
    private const float MinGap = 0.5f;
    private const float MaxGap = 1.2f;
    private const int MaxSpots = 500;

    private static readonly Stopwatch Clock = new();

    private static int _builtFor;
    private static bool _designedDone;
    private static bool _gridDone;
    private static bool _hasGrid;
    private static Bounds _area;
    private static float _x;
    private static float _z;
    private static int _mask;

    internal static void Reset()
    {
        Spots.Clear();
        _builtFor = 0;
        _designedDone = false;
        _gridDone = false;
        _hasGrid = false;
    }

    /// <summary>
    /// Spends at most about 1.5 ms a frame, so the scan is spread over several frames.
    ///
    /// The work is two parts, and the first runs to completion before the second starts: the game's own hiding volumes
    /// first, then the grid.
    /// </summary>
    internal static void Tick()
    {
        var generator = LevelGenerator.Instance;
        if (generator == null || !generator.Generated) return;

        // A different generator instance means a new level, so everything is rebuilt from scratch,
        // starting with the mask every raycast here uses.
        if (_builtFor != generator.GetInstanceID())
        {
            Reset();
            _builtFor = generator.GetInstanceID();
            _mask = LayerMask.GetMask("Default", "StaticGrabObject");
        }

        if (_gridDone) return;

        if (!_designedDone)
        {
            // The flag is set before the call, so the game's volumes run once, in a frame of their
            // own. Being added first, they claim spacing that grid spots must then respect.
            _designedDone = true;
            AddDesigned();
            return;
        }

        // With no path points there is no grid; only the game's volumes are kept.
        if (!_hasGrid && !StartGrid(generator))
        {
            _gridDone = true;
            return;
        }

        Clock.Restart();
        // The budget is checked before each column, so at least one column runs per frame and a
        // single column can overrun 1.5 ms.
        while (Clock.Elapsed.TotalMilliseconds < 1.5)
        {
            ScanColumn(_x, _z);

            // z is the inner loop and x the outer one. The grid is done once x passes the far
            // edge.
            _z += Step;
            if (_z <= _area.max.z) continue;

            _z = _area.min.z;
            _x += Step;
            if (_x <= _area.max.x) continue;

            _gridDone = true;
            Hunted.Logger.LogInfo(
                $"Hiding spots for the bots: {Spots.Count(s => s.Kind == Kind.GameHidingVolume)} of the game's own, " +
                $"{Spots.Count(s => s.Kind == Kind.UnderFurniture)} under furniture, " +
                $"{Spots.Count(s => s.Kind == Kind.Alcove)} alcoves.");
            return;
        }
    }

    /// <summary>
    /// Grid over the bounds of the level's path points, expanded by a margin.
    /// </summary>
    private static bool StartGrid(LevelGenerator generator)
    {
        var points = generator.LevelPathPoints;
        if (points == null || points.Count == 0) return false;

        _area = new Bounds(points[0].transform.position, Vector3.zero);
        foreach (var p in points)
        {
            if (p != null) _area.Encapsulate(p.transform.position);
        }
        // Bounds.Expand grows the size, so this adds 8 m on each horizontal side and 4 m above and
        // below.
        _area.Expand(new Vector3(16f, 8f, 16f));

        _x = _area.min.x;
        _z = _area.min.z;
        _hasGrid = true;
        return true;
    }

    /// <summary>
    /// The game's own hiding volumes: the floor under every active hide trigger or crawl trigger, sampled every 2 m.
    /// </summary>
    private static void AddDesigned()
    {
        var triggerLayer = LayerMask.NameToLayer("HideTriggers");
        var volumes = Object.FindObjectsByType<Collider>(FindObjectsSortMode.None).Where(c =>
            c != null && c.gameObject.activeInHierarchy &&
            (c.gameObject.layer == triggerLayer || c.GetComponent<CrawlTrigger>() != null));

        foreach (var volume in volumes)
        {
            var bounds = volume.bounds;

            // The first sample is inset by 1 m, or by the half-width when that is smaller, so a
            // volume under 2 m across is sampled once at its centre. A 5 m wide volume is sampled
            // at min+1 and min+3.
            for (var x = bounds.min.x + Mathf.Min(1f, bounds.extents.x); x <= bounds.max.x; x += 2f)
            {
                for (var z = bounds.min.z + Mathf.Min(1f, bounds.extents.z); z <= bounds.max.z; z += 2f)
                {
                    // The ray starts 0.2 m above the volume's top and reaches 1.3 m below its
                    // bottom, so a floor just under the volume is still found.
                    if (!Physics.Raycast(
                            new Vector3(x, bounds.max.y + 0.2f, z), Vector3.down, out var hit,
                            bounds.size.y + 1.5f, _mask, QueryTriggerInteraction.Ignore))
                    {
                        continue;
                    }

                    TryAdd(hit.point, Kind.GameHidingVolume, 1.5f);
                }
            }
        }
    }

    private static void ScanColumn(float x, float z)
    {
        var origin = new Vector3(x, _area.max.y, z);
        var remaining = _area.size.y;

        // At most six surfaces per column.
        for (var i = 0; i < 6 && remaining > 0f; i++)
        {
            if (!Physics.Raycast(origin, Vector3.down, out var hit, remaining, _mask, QueryTriggerInteraction.Ignore))
                return;

            // Each next ray starts 0.1 m below the hit to pass through that surface. Shrinking the
            // remaining length keeps every ray above the area's bottom.
            remaining -= hit.distance + 0.1f;
            origin = hit.point + Vector3.down * 0.1f;

            // Surfaces whose normal y is under 0.7, steeper than about 45 degrees, are not floor
            // but are still passed through.
            if (hit.normal.y < 0.7f) continue;

            if (Under(hit.point))
            {
                // Under-furniture takes precedence over alcove and packs closer: 1.2 m apart
                // against 3 m.
                TryAdd(hit.point, Kind.UnderFurniture, MaxGap);
            }
            else if (Alcove(hit.point))
            {
                TryAdd(hit.point, Kind.Alcove, 3f);
            }
        }
    }

    /// <summary>
    /// Floor with something low over it, here and on at least three of the four sides around it.
    /// </summary>
    private static bool Under(Vector3 floor)
    {
        if (!LowAbove(floor)) return false;

        var covered = 0;
        foreach (var side in new[] { Vector3.forward, Vector3.back, Vector3.left, Vector3.right })
        {
            if (LowAbove(floor + side * 0.4f)) covered++;
        }
        return covered >= 3;
    }

    private static bool LowAbove(Vector3 floor)
    {
        // The ray starts 5 cm up, so cover counts only between about 0.55 m and 1.25 m above the
        // floor.
        return Physics.Raycast(floor + Vector3.up * 0.05f, Vector3.up, out var hit, MaxGap, _mask,
            QueryTriggerInteraction.Ignore) && hit.distance >= MinGap;
    }

    /// <summary>
    /// Walkable floor near a navmesh edge, with geometry close around it at waist and at shoulder height.
    /// </summary>
    private static bool Alcove(Vector3 floor)
    {
        // The floor must be within 0.3 m of the navmesh, with a navmesh edge no more than one grid
        // step (0.7 m) away.
        if (!UnityEngine.AI.NavMesh.SamplePosition(floor, out var on, 0.3f, -1) ||
            !UnityEngine.AI.NavMesh.FindClosestEdge(on.position, out var wall, -1) || wall.distance > Step)
        {
            return false;
        }

        var waist = 0;
        var shoulder = 0;
        for (var angle = 0f; angle < 360f; angle += 45f)
        {
            var dir = Quaternion.Euler(0f, angle, 0f) * Vector3.forward;
            if (Physics.Raycast(floor + Vector3.up * 0.5f, dir, 1.4f, _mask, QueryTriggerInteraction.Ignore)) waist++;
            if (Physics.Raycast(floor + Vector3.up * 1.5f, dir, 1.4f, _mask, QueryTriggerInteraction.Ignore)) shoulder++;
        }
        // Of eight directions 45 degrees apart, at least five must hit within 1.4 m at waist
        // height and three at shoulder height.
        return waist >= 5 && shoulder >= 3;
    }

    private static void TryAdd(Vector3 floor, Kind kind, float spacing)
    {
        // Past 500 spots, later candidates are dropped. The game's volumes come first, so they are
        // never crowded out by grid spots.
        if (Spots.Count >= MaxSpots) return;

        if (KillerRoomRules.CannotHideAt(floor)) return;

        var position = floor + Vector3.up * 0.03f;

        // Something solid right where a hider would lie.
        if (Physics.CheckCapsule(
                position + Vector3.up * 0.22f, position + Vector3.up * 0.3f, 0.18f, _mask, QueryTriggerInteraction.Ignore))
        {
            return;
        }

        foreach (var spot in Spots)
        {
            // The spacing is the newcomer's own, checked against every existing spot of any kind.
            if ((spot.Position - position).sqrMagnitude < spacing * spacing) return;
        }

        // On the navmesh in plan, within half a metre vertically.
        if (!UnityEngine.AI.NavMesh.SamplePosition(position, out var on, 2.5f, -1) ||
            Mathf.Abs(on.position.y - position.y) > 0.5f)
        {
            return;
        }

        // And reachable from it: nothing in the way between the navmesh point and the spot.
        var from = on.position + Vector3.up * 0.3f;
        var to = position + Vector3.up * 0.3f;
        var gap = to - from;
        // When the spot and the navmesh point are within 0.2 m, no obstruction check is made.
        if (gap.magnitude > 0.2f &&
            Physics.SphereCast(from, 0.18f, gap.normalized, out _, gap.magnitude, _mask,
                QueryTriggerInteraction.Ignore))
        {
            return;
        }

        Spots.Add(new Spot { Position = position, Entry = on.position, Kind = kind });
    }

}
