using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Hunted
{

    [HarmonyPatch]
    internal static class MonsterPatches
    {
        /// <summary>
        /// Replaces the vanilla enemy amounts: Monsters.MonstersPerTier monsters
        /// from the level 3 tier and as many from the level 2 tier, none from
        /// level 1, and no setup picked in both tiers.
        /// </summary>
        [HarmonyPatch(typeof(EnemyDirector), "AmountSetup")]
        [HarmonyPrefix]
        private static bool AmountSetup_Prefix(EnemyDirector __instance)
        {
            if (!KillerRole.ModeActive)
            {
                return true;
            }

            int perTier = Tuning.Monsters.MonstersPerTier;
            // The vanilla list is cleared first so that only this mod's picks spawn.
            __instance.enemyListCurrent.Clear();

            var level3 = PickTier(__instance, __instance.enemiesDifficulty3, perTier, "level 3", null);
            // The level 2 pick excludes everything the level 3 pick chose, so the same setup never
            // fills both tiers.
            PickTier(__instance, __instance.enemiesDifficulty2, perTier, "level 2", new HashSet<EnemySetup>(level3));

            __instance.amountCurve1Value = 0;
            __instance.amountCurve2Value = perTier;
            __instance.amountCurve3Value = perTier;
            __instance.despawnedTimeMultiplier = 1f;
            // The total is taken from the list actually filled, which can be fewer than two per
            // tier when a tier is empty.
            __instance.totalAmount = __instance.enemyListCurrent.Count;

            Hunted.Logger.LogInfo($"Monsters: {perTier} of level 3 and {perTier} of level 2.");
            return false;
        }

        private static List<EnemySetup> PickTier(EnemyDirector director, List<EnemySetup> tier, int count, string label, HashSet<EnemySetup> exclude)
        {
            var chosen = new List<EnemySetup>();
            var pool = tier
                .Where(e => e != null && e.spawnObjects != null && e.spawnObjects.Count > 0
                    && (exclude == null || !exclude.Contains(e)))
                .Distinct()
                .ToList();
            Hunted.Logger.LogDebug($"{label} entries: " +
                string.Join(", ", pool.Select(e => $"{e.name} x{e.spawnObjects.Count}")));
            var singles = pool.Where(e => e.spawnObjects.Count == 1).ToList();
            // Group entries are used only when no single entries exist. EnemySpawnObject_Prefix
            // spawns only their first object.
            if (singles.Count == 0 && pool.Count > 0)
            {
                Hunted.Logger.LogWarning($"The {label} tier has only group entries; using them (one monster each).");
                singles = pool;
            }
            if (singles.Count == 0)
            {
                Hunted.Logger.LogWarning($"The {label} tier has no monsters.");
                return chosen;
            }

            // One of each, least used first - and never the same one as the
            // other tier.
            if (singles.Count < count)
            {
                Hunted.Logger.LogWarning($"Only {singles.Count} different {label} monsters exist for {count} survivors; some repeat.");
            }

            var used = singles.ToDictionary(e => e, _ => 0);
            for (int i = 0; i < count; i++)
            {
                // Picks at random among the least used setups. With 3 singles and a count of 5,
                // two of them appear twice.
                int least = used.Values.Min();
                EnemySetup setup = singles
                    .Where(e => used[e] == least)
                    .OrderBy(_ => Random.value)
                    .First();
                used[setup]++;
                chosen.Add(setup);
                director.enemyListCurrent.Add(setup);
                // Picks are added to both the director's current list and its full list.
                director.enemyList.Add(setup);
            }
            Hunted.Logger.LogDebug($"Monsters ({label}): " + string.Join(", ", chosen.Select(e => e.name)));
            return chosen;
        }

        /// <summary>
        /// Only the first of a setup's spawn objects is spawned, so a group
        /// entry yields one monster.
        /// </summary>
        [HarmonyPatch(typeof(LevelGenerator), "EnemySpawnObject")]
        [HarmonyPrefix]
        private static bool EnemySpawnObject_Prefix(PrefabRef _enemy, EnemySetup _setup)
        {
            if (!KillerRole.ModeActive || _setup == null || _setup.spawnObjects == null || _setup.spawnObjects.Count < 2)
            {
                return true;
            }
            // Skips every spawn object after the first, so a group setup spawns just one monster.
            return _setup.spawnObjects[0] == _enemy;
        }

        /// <summary>
        /// Each monster's first spawn point is taken in turn from the killer
        /// room and the points near it.
        /// </summary>
        [HarmonyPatch(typeof(EnemyDirector), "FirstSpawnPointAdd")]
        [HarmonyPrefix]
        private static bool FirstSpawnPointAdd_Prefix(EnemyParent _enemyParent)
        {
            if (!KillerRole.ModeActive)
            {
                return true;
            }

            LevelPoint point = KillerRoom.NextEnemyPoint();
            if (point == null)
            {
                // Without a room point, the game picks the spawn point itself.
                return true;
            }

            _enemyParent.firstSpawnPoint = point;
            return false;
        }

        /// <summary>
        /// Keeps a spawned monster's timer from running low, so it is not
        /// despawned for idling.
        /// </summary>
        [HarmonyPatch(typeof(EnemyParent), "Update")]
        [HarmonyPostfix]
        private static void EnemyParentUpdate_Postfix(EnemyParent __instance)
        {
            // Topping the timer up below 600 to 3600 keeps it from ever running out while the mode
            // is on.
            if (__instance.Spawned && __instance.SpawnedTimer < 600f && KillerRole.ModeActive)
            {
                __instance.SpawnedTimer = 3600f;
            }
        }

    }
}
