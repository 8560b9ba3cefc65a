using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

namespace Hunted;

/// <summary>
/// During the ending, the monsters are kept at the two start rooms: each one is dealt
/// to one of the rooms' point sets, and the two rooms get equal shares.
/// </summary>
internal static class EndgameEnemies
{
    // Each enemy is dealt to the truck that has fewer enemies so far; a tie is settled at random.
    private static readonly Dictionary<EnemyParent, int> Assigned = new();
    /// <summary>
    /// Built on first use and kept until Reset. A null result is never cached, so a call made
    /// before the level exists tries again later.
    /// </summary>
    private static List<LevelPoint>[] _roomPoints;

    internal static void Reset()
    {
        Assigned.Clear();
        _roomPoints = null;
    }

    /// <summary>The two rooms' own points, one per truck.</summary>
    internal static List<LevelPoint>[] RoomPoints()
    {
        if (_roomPoints != null)
        {
            return _roomPoints;
        }
        var generator = LevelGenerator.Instance;
        if (!generator || generator.LevelPathPoints == null)
        {
            return null;
        }
        // Points in a start room that are neither on a truck nor in a truck's room, grouped by
        // their StartRoom. Sorting by distance from the world origin keeps the order of the rooms
        // the same on every call.
        var rooms = generator.LevelPathPoints
            .Where(p => p && p.inStartRoom && !p.Truck && (!p.Room || !p.Room.Truck))
            .GroupBy(p => p.GetComponentInParent<StartRoom>())
            .Where(g => g.Key)
            .OrderBy(g => g.Key.transform.position.sqrMagnitude)
            .Select(g => g.ToList()).ToList();
        if (rooms.Count == 0)
        {
            return null;
        }

        // With only one start room, both trucks share its points.
        _roomPoints = new[] { rooms[0], rooms.Count > 1 ? rooms[1] : rooms[0] };
        Hunted.Logger.LogInfo($"Monsters will split between the trucks ({_roomPoints[0].Count} and {_roomPoints[1].Count} points in front of them).");
        return _roomPoints;
    }

    internal static int TruckOf(EnemyParent enemy)
    {
        // Once dealt, an enemy keeps its truck until Reset.
        if (Assigned.TryGetValue(enemy, out var already))
        {
            return already;
        }
        // Destroyed enemies are dropped first, so they no longer count towards either side.
        foreach (var stale in Assigned.Keys.Where(e => !e).ToList())
        {
            Assigned.Remove(stale);
        }
        var atFirst = Assigned.Values.Count(v => v == 0);
        var atSecond = Assigned.Values.Count(v => v == 1);
        // For example, with three enemies at the first truck and two at the second, the new one
        // goes to the second.
        var side = atFirst < atSecond ? 0 : atSecond < atFirst ? 1 : UnityEngine.Random.Range(0, 2);
        Assigned[enemy] = side;
        return side;
    }

    /// <summary>A point at this enemy's own truck, preferably at least minDistance away from awayFrom.</summary>
    internal static LevelPoint RandomPoint(EnemyParent enemy, Vector3? awayFrom = null, float minDistance = 0f)
    {
        var rooms = RoomPoints();
        if (rooms == null)
        {
            return null;
        }
        var points = rooms[TruckOf(enemy)];
        if (awayFrom.HasValue && minDistance > 0f)
        {
            // If no point is far enough away, the whole list is used instead.
            var further = points.Where(p => Vector3.Distance(p.transform.position, awayFrom.Value) >= minDistance).ToList();
            if (further.Count > 0)
            {
                points = further;
            }
        }
        return points.Count == 0 ? null : points[UnityEngine.Random.Range(0, points.Count)];
    }
}

/// <summary>
/// Sends the monsters to their own truck's points instead of wherever the game would send them.
/// </summary>
[HarmonyLib.HarmonyPatch]
internal static class EndgameEnemyPatches
{
    /// <summary>
    /// During the ending, an investigation aimed at one of the start rooms' points sends
    /// every spawned enemy to a point at its own truck instead.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(EnemyDirector), "SetInvestigate")]
    [HarmonyLib.HarmonyPrefix]
    private static bool SetInvestigate_Prefix(EnemyDirector __instance, Vector3 position, float radius, bool pathfindOnly)
    {
        if (!KillerRole.ModeActive || !SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.EnemyDirectorEndingHeadToTruck())
        {
            return true;
        }
        var rooms = EndgameEnemies.RoomPoints();
        // A squared distance of 0.25 means within 0.5 units of a room point. Investigations
        // anywhere else are left to the game.
        if (rooms == null || rooms.All(r => r.All(p => (p.transform.position - position).sqrMagnitude >= 0.25f)))
        {
            return true;
        }

        SemiEyes.Investigate(position, radius, pathfindOnly);

        foreach (var enemy in __instance.enemiesSpawned)
        {
            if (!enemy)
            {
                continue;
            }
            if (!enemy.Spawned)
            {
                // Not spawned: only a loud call keeps it away a while longer.
                if (radius >= 15f)
                {
                    enemy.DisableDecrease(5f);
                }
                continue;
            }
            var point = EndgameEnemies.RandomPoint(enemy);
            if (point && enemy.Enemy.HasStateInvestigate)
            {
                enemy.Enemy.StateInvestigate.Set(point.transform.position, pathfindOnly);
            }
        }
        // Returning false skips the game's own SetInvestigate.
        return false;
    }

    /// <summary>
    /// After an enemy's first spawn, its teleports go to its own truck once all extractions
    /// are done, and to the killer room before that, away from the nearest player.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Enemy), "TeleportToPoint")]
    [HarmonyLib.HarmonyPrefix]
    private static bool TeleportToPoint_Prefix(Enemy __instance, float minDistance, ref LevelPoint __result)
    {
        // The first spawn is left to the game.
        if (!KillerRole.ModeActive || !__instance.EnemyParent.firstSpawnPointUsed)
        {
            return true;
        }
        var truckOpen = RoundDirector.instance.allExtractionPointsCompleted;
        // The position of the nearest active player. The cast to Vector3? makes an empty list give
        // null rather than the origin, and RandomPoint then ignores distance.
        var playerPosition = SemiFunc.PlayerGetList().Where(p => p && !p.isDisabled).Select(p => (Vector3?)p.transform.position)
            .OrderBy(p => (p.Value - __instance.transform.position).sqrMagnitude).FirstOrDefault();
        var point = truckOpen
            ? EndgameEnemies.RandomPoint(__instance.EnemyParent, playerPosition, minDistance)
            : KillerRoom.RandomPoint(playerPosition, minDistance);
        if (!point)
        {
            // With no point found, the game's own teleport runs.
            return true;
        }
        __instance.TeleportPosition = point.transform.position;
        __instance.EnemyTeleported(__instance.TeleportPosition);
        __result = point;
        return false;
    }
}
