using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

namespace Hunted;

/// <summary>
/// Where each player starts: outside the truck, the killer at the killer room's spawn and every
/// survivor at a free point away from the killer room and, where possible, from the killer. Decided
/// when an avatar spawns, so the killer has to be picked before that.
/// </summary>
internal static class SpawnPlanner
{
    /// <summary>Points decided for the level in progress, so a respawn lands where the first spawn did.</summary>
    private static readonly Dictionary<string, Vector3> Plan = new();

    /// <summary>Points already handed out, so no two players share one while a free one is left.</summary>
    private static readonly List<Vector3> Used = new();

    /// <summary>Level points outside the truck: the pool both picks draw from.</summary>
    private static List<Vector3> _points = new();

    /// <summary>The level generator the plan was built for, so a new level starts a new plan.</summary>
    private static int _planFor;

    /// <summary>
    /// Forgets the plan. The next TryGet builds one for the current generator.
    /// </summary>
    internal static void Reset()
    {
        Plan.Clear();
        Used.Clear();
        _points = new List<Vector3>();
        _killerPoint = null;
        _planFor = 0;
    }

    /// <summary>A point that isn't inside the truck, or inside a room marked as the truck.</summary>
    internal static bool IsOutsideTruck(LevelPoint point) =>
        point != null && !point.Truck && (point.Room == null || !point.Room.Truck);

    private static void EnsurePlan(LevelGenerator generator)
    {
        // The same generator instance keeps its plan. A different instance wipes the plan, the
        // used points and the killer point before building again.
        if (_planFor == generator.GetInstanceID())
        {
            return;
        }
        Reset();
        _planFor = generator.GetInstanceID();
        Build(generator);
    }

    internal static bool TryGet(PlayerAvatar player, out Vector3 position)
    {
        EnsurePlan(LevelGenerator.Instance);
        // An empty pool means the caller keeps the game's own spawn.
        if (_points.Count == 0)
        {
            position = default;
            return false;
        }
        // Keyed by steamID, so a respawn gets the same point.
        if (Plan.TryGetValue(player.steamID, out position))
        {
            return true;
        }
        // This has to run before any survivor pick, so survivors are placed relative to the
        // killer's point.
        ResolveKillerPoint();
        // A killer whose point couldn't be resolved is placed like a survivor.
        position = KillerRole.IsKiller(player) && _killerPoint.HasValue ? _killerPoint.Value : PickSurvivorPoint();
        Plan[player.steamID] = position;
        if (!Used.Contains(position))
        {
            Used.Add(position);
        }
        Hunted.Logger.LogInfo($"Spawn for {player.playerName}: {position} ({(KillerRole.IsKiller(player) ? "killer" : "survivor")}).");
        return true;
    }

    private static void Build(LevelGenerator generator)
    {
        // Start-room points are left out. If that leaves nothing, they are let back in.
        List<LevelPoint> points = generator.LevelPathPoints.Where(p => IsOutsideTruck(p) && !p.inStartRoom).ToList();
        if (points.Count == 0)
        {
            points = generator.LevelPathPoints.Where(IsOutsideTruck).ToList();
        }
        if (points.Count == 0)
        {
            Hunted.Logger.LogWarning("No level points outside the truck, using vanilla spawns.");
            return;
        }
        _points = points.Select(p => p.transform.position).ToList();
    }

    /// <summary>The killer's point, kept so the survivor placement can be made with it in mind.</summary>
    private static Vector3? _killerPoint;

    private static void ResolveKillerPoint()
    {
        // Resolved once per plan, and only after a killer has been picked.
        if (_killerPoint.HasValue || KillerRole.KillerSteamId == null || _points.Count == 0)
        {
            return;
        }
        Vector3? roomSpawn = KillerRoom.KillerSpawn;
        if (!roomSpawn.HasValue)
        {
            Hunted.Logger.LogWarning("The killer room is not ready; the killer gets a random spawn.");
        }
        _killerPoint = roomSpawn ?? _points[Random.Range(0, _points.Count)];
        Used.Add(_killerPoint.Value);
    }

    /// <summary>A free point at least two tiles from the killer room (or else among the quarter furthest from it), and clear of the killer when one is.</summary>
    private static Vector3 PickSurvivorPoint()
    {
        // Once every point has been handed out, the whole pool is used again.
        List<Vector3> free = _points.Where(p => !Used.Contains(p)).ToList();
        if (free.Count == 0)
        {
            free = _points;
        }
        // A point with no known distance counts as 99 tiles here, so it passes. In the fallback
        // below it counts as 0.
        List<Vector3> away = free.Where(p => KillerRoom.TilesFromRoom(p).GetValueOrDefault(99) >= 2).ToList();
        if (away.Count == 0)
        {
            // For example, 10 free points keep the 2 furthest. Fewer than 8 keep just 1.
            away = free.OrderByDescending(p => KillerRoom.TilesFromRoom(p).GetValueOrDefault()).Take(Mathf.Max(1, free.Count / 4)).ToList();
        }
        if (!_killerPoint.HasValue)
        {
            return away[Random.Range(0, away.Count)];
        }
        Vector3 killer = _killerPoint.Value;
        List<Vector3> clear = away.Where(p => Vector3.Distance(p, killer) >= Tuning.Spawn.MinKillerDistance).ToList();
        if (clear.Count > 0)
        {
            return clear[Random.Range(0, clear.Count)];
        }
        // If none is clear of the killer, the survivor gets the away point furthest from the
        // killer.
        return away.OrderByDescending(p => Vector3.Distance(p, killer)).First();
    }
}
