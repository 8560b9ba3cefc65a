using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Hunted;

/// <summary>
/// Sets the level's monsters: a fixed number from each of the two top tiers, first placed
/// on the killer room's points, with multi-part entries spawning a single monster.
/// </summary>
[HarmonyPatch]
internal static class MonsterPatches
{
    /// <summary>
    /// Replaces the vanilla count with the configured number of level-3 and level-2
    /// monsters, the level-2 ones chosen apart from the level-3 picks.
    /// </summary>
    [HarmonyPatch(typeof(EnemyDirector), "AmountSetup")]
    [HarmonyPrefix]
    private static bool AmountSetup_Prefix(EnemyDirector __instance)
    {
        if (!KillerRole.ModeActive)
        {
            // Returning true lets the game's own AmountSetup run.
            return true;
        }

        var perTier = Tuning.Monsters.MonstersPerTier;
        __instance.enemyListCurrent.Clear();

        var usedLevel3 = PickTier(__instance, __instance.enemiesDifficulty3, perTier, "level 3", null);
        // The level-3 picks are excluded, so no entry appears in both tiers.
        PickTier(__instance, __instance.enemiesDifficulty2, perTier, "level 2", [.. usedLevel3]);

        // No level-1 entries are added, so that amount is 0. The others match the per-tier count.
        __instance.amountCurve1Value = 0;
        __instance.amountCurve2Value = perTier;
        __instance.amountCurve3Value = perTier;
        __instance.despawnedTimeMultiplier = 1f;
        __instance.totalAmount = __instance.enemyListCurrent.Count;

        Hunted.Logger.LogInfo($"Monsters: {perTier} of level 3 and {perTier} of level 2.");
        // False skips the game's own count.
        return false;
    }

    /// <summary>
    /// Draws <paramref name="count"/> monsters from a tier, preferring single-monster entries
    /// and spreading picks evenly, so a type repeats only when the tier has fewer entries
    /// than needed.
    /// </summary>
    private static List<EnemySetup> PickTier(
        EnemyDirector director,
        List<EnemySetup> tier,
        int count,
        string label,
        HashSet<EnemySetup> exclude)
    {
        var used = new List<EnemySetup>();
        var candidates = tier
            .Where(e => e != null && e.spawnObjects is { Count: > 0 } && (exclude == null || !exclude.Contains(e)))
            .Distinct()
            .ToList();
        Hunted.Logger.LogDebug($"{label} entries: {string.Join(", ", candidates.Select(e => $"{e.name} x{e.spawnObjects.Count}"))}");

        var singles = candidates.Where(e => e.spawnObjects.Count == 1).ToList();
        if (singles.Count == 0 && candidates.Count > 0)
        {
            Hunted.Logger.LogWarning($"The {label} tier has only group entries; using them (one monster each).");
            // Group entries still give one monster, since EnemySpawnObject_Prefix spawns only
            // their first object.
            singles = candidates;
        }
        if (singles.Count == 0)
        {
            Hunted.Logger.LogWarning($"The {label} tier has no monsters.");
            return used;
        }
        if (singles.Count < count)
        {
            Hunted.Logger.LogWarning($"Only {singles.Count} different {label} monsters exist for {count} survivors; some repeat.");
        }

        var taken = singles.ToDictionary(e => e, _ => 0);
        for (var i = 0; i < count; i++)
        {
            // Each pick goes to a least-used entry. Three entries for five picks give counts of 2,
            // 2 and 1.
            var fewest = taken.Values.Min();
            var monster = singles.Where(e => taken[e] == fewest).OrderBy(_ => UnityEngine.Random.value).First();
            taken[monster]++;
            used.Add(monster);
            director.enemyListCurrent.Add(monster);
            director.enemyList.Add(monster);
        }

        Hunted.Logger.LogDebug($"Monsters ({label}): {string.Join(", ", used.Select(e => e.name))}");
        return used;
    }

    /// <summary>
    /// Spawns only the first object of a multi-part entry, so each entry counts as one monster.
    /// </summary>
    [HarmonyPatch(typeof(LevelGenerator), "EnemySpawnObject")]
    [HarmonyPrefix]
    private static bool EnemySpawnObject_Prefix(PrefabRef _enemy, EnemySetup _setup)
    {
        if (!KillerRole.ModeActive || _setup == null || _setup.spawnObjects is not { Count: > 1 })
        {
            return true;
        }
        // Only the entry's first object spawns. Every other part returns false and is skipped.
        return ReferenceEquals(_setup.spawnObjects[0], _enemy);
    }

    /// <summary>
    /// Starts monsters at the killer room's points, then at the nearest points outside it.
    /// </summary>
    [HarmonyPatch(typeof(EnemyDirector), "FirstSpawnPointAdd")]
    [HarmonyPrefix]
    private static bool FirstSpawnPointAdd_Prefix(EnemyParent _enemyParent)
    {
        if (!KillerRole.ModeActive)
        {
            return true;
        }

        var point = KillerRoom.NextEnemyPoint();
        if (point == null)
        {
            // Falls back to the game's own spawn point while the room is not ready.
            return true;
        }

        _enemyParent.firstSpawnPoint = point;
        return false;
    }

    /// <summary>
    /// Keeps spawned monsters out longer: their spawned timer is raised to 3600 whenever it
    /// falls below 600.
    /// </summary>
    [HarmonyPatch(typeof(EnemyParent), "Update")]
    [HarmonyPostfix]
    private static void EnemyParentUpdate_Postfix(EnemyParent __instance)
    {
        // This runs every frame, so the timer never stays below 600 while the mode is active.
        if (__instance.Spawned && __instance.SpawnedTimer < 600f && KillerRole.ModeActive)
        {
            __instance.SpawnedTimer = 3600f;
        }
    }
}
