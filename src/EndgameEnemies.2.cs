using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Hunted;

// Once the enemies head to the trucks at the end of a round, the two trucks become the hunt's
// anchors instead: every enemy is owned by one truck (half of them each), and both its
// investigations and its "move" teleports aim at that truck's own points.
internal static class EndgameEnemies
{
    // Each enemy belongs to a single truck, picked so both trucks get about the same number
    // of enemies (ties are broken at random).
    private static readonly Dictionary<EnemyParent, int> Assigned = new Dictionary<EnemyParent, int>();

    // Path points inside the start rooms (outside the trucks themselves), grouped by start room
    // and split into two.
    private static List<LevelPoint>[] _roomPoints;

    internal static void Reset()
    {
        Assigned.Clear();
        _roomPoints = null;
    }

    // Cached until Reset (the points belong to the generated level).
    // Start rooms are ordered by their distance from the world origin; with a single start room
    // both halves use the same points.
    internal static List<LevelPoint>[] RoomPoints()
    {
        if (_roomPoints != null) return _roomPoints;
        var generator = LevelGenerator.Instance;
        // Nothing is cached while the level isn't generated, so a later call tries again.
        if (generator == null || generator.LevelPathPoints == null) return null;
        var rooms = generator.LevelPathPoints
            .Where(p => p != null && p.inStartRoom && !p.Truck && (p.Room == null || !p.Room.Truck))
            .GroupBy(p => p.GetComponentInParent<StartRoom>())
            .Where(g => g.Key != null)
            .OrderBy(g => g.Key.transform.position.sqrMagnitude)
            .Select(g => g.ToList())
            .ToList();
        if (rooms.Count == 0) return null;
        // Index 0 is the start room nearest the origin. With one start room, both indices point at
        // the same list, so TruckOf still indexes safely.
        _roomPoints = new[] { rooms[0], rooms.Count > 1 ? rooms[1] : rooms[0] };
        Logger.LogInfo($"Monsters will split between the trucks ({_roomPoints[0].Count} and {_roomPoints[1].Count} points in front of them).");
        return _roomPoints;
    }

    internal static int TruckOf(EnemyParent enemy)
    {
        if (Assigned.TryGetValue(enemy, out var assigned)) return assigned;
        // Enemies that Unity has destroyed compare equal to null; they are dropped first so they
        // don't count toward either truck's total.
        foreach (var stale in Assigned.Keys.Where(e => e == null).ToList()) Assigned.Remove(stale);
        var onZero = Assigned.Values.Count(v => v == 0);
        var onOne = Assigned.Values.Count(v => v == 1);
        // The truck with fewer enemies wins. For example, 3 on truck 0 and 2 on truck 1 gives
        // truck 1; on a tie, either truck.
        assigned = onZero < onOne ? 0 : onOne < onZero ? 1 : Random.Range(0, 2);
        Assigned[enemy] = assigned;
        return assigned;
    }

    internal static LevelPoint RandomPoint(EnemyParent enemy, Vector3? awayFrom = null, float minDistance = 0f)
    {
        var rooms = RoomPoints();
        if (rooms == null) return null;
        var points = rooms[TruckOf(enemy)];
        if (awayFrom.HasValue && minDistance > 0f)
        {
            // If no point is at least minDistance away, the full list is kept, so an enemy still
            // gets a point.
            var far = points.Where(p => Vector3.Distance(p.transform.position, awayFrom.Value) >= minDistance).ToList();
            if (far.Count > 0) points = far;
        }
        return points.Count == 0 ? null : points[Random.Range(0, points.Count)];
    }
}

[HarmonyLib.HarmonyPatch]
internal static class EndgameEnemyPatches
{
    // Investigations aimed at a start-room point while the enemies head to the trucks are
    // redirected: every spawned enemy investigates a point in front of its own truck.
    [HarmonyLib.HarmonyPatch(typeof(EnemyDirector), nameof(EnemyDirector.SetInvestigate))]
    [HarmonyLib.HarmonyPrefix]
    private static bool SetInvestigate_Prefix(EnemyDirector __instance, Vector3 position, float radius, bool pathfindOnly)
    {
        if (!KillerRole.ModeActive || !SemiFunc.IsMasterClientOrSingleplayer()
            || !SemiFunc.EnemyDirectorEndingHeadToTruck()) return true;
        var rooms = EndgameEnemies.RoomPoints();
        // Within 0.5 units (0.25 squared) of a start-room point. Any other investigation, such as
        // the killer room's calls, runs unchanged.
        if (rooms == null || !rooms.Any(r => r.Any(p => (p.transform.position - position).sqrMagnitude < 0.25f))) return true;
        // SemiEyes is told about the original position before the per-enemy redirect replaces it.
        SemiEyes.Investigate(position, radius, pathfindOnly);
        foreach (var enemy in __instance.enemiesSpawned)
        {
            if (!enemy) continue;
            if (!enemy.Spawned)
            {
                // Loud, wide investigations shorten the wait of enemies that aren't spawned.
                if (radius >= 15f) enemy.DisableDecrease(5f);
                continue;
            }
            var point = EndgameEnemies.RandomPoint(enemy);
            if (point != null && enemy.Enemy.HasStateInvestigate) enemy.Enemy.StateInvestigate.Set(point.transform.position, pathfindOnly);
        }
        // Returning false skips the original SetInvestigate, so no enemy is also sent to the
        // original point.
        return false;
    }

    // Teleports pick a point away from the nearest active player.
    [HarmonyLib.HarmonyPatch(typeof(Enemy), nameof(Enemy.TeleportToPoint))]
    [HarmonyLib.HarmonyPrefix]
    private static bool TeleportToPoint_Prefix(Enemy __instance, float minDistance, ref LevelPoint __result)
    {
        // Only enemies that have already used their first spawn point are redirected; the very
        // first placement is left to the game.
        if (!KillerRole.ModeActive || !__instance.EnemyParent.firstSpawnPointUsed) return true;
        var allOpen = RoundDirector.instance.allExtractionPointsCompleted;
        var playerPosition = SemiFunc.PlayerGetList()
            .Where(p => p != null && !p.isDisabled)
            .Select(p => (Vector3?)p.transform.position)
            .OrderBy(p => (p.Value - __instance.transform.position).sqrMagnitude)
            .FirstOrDefault();
        // All extractions completed: a point in front of the enemy's own truck; otherwise the killer room's choice.
        var point = allOpen ? EndgameEnemies.RandomPoint(__instance.EnemyParent, playerPosition, minDistance)
            : KillerRoom.RandomPoint(playerPosition, minDistance);
        // With no candidate point, the game's own teleport runs instead.
        if (point == null) return true;
        __instance.TeleportPosition = point.transform.position;
        // __result is set by hand because the original method, which would return the point, is
        // skipped.
        __instance.EnemyTeleported(__instance.TeleportPosition);
        __result = point;
        return false;
    }
}
