/*
 * Outside the mode both patches change nothing. While it is active, the prefix sets the
 * generator's size multiplier so the map comes out at the configured room count. The transpiler
 * replaces every ExtractionAmount value read in the generation coroutine with Override's result,
 * which is survivors plus two buffers.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace Hunted;

[HarmonyPatch]
internal static class LevelPatches
{
    // Scales the level generator's size so the map comes out at the configured
    // room count; the stock size for the current level is recomputed here.
    [HarmonyPatch(typeof(LevelGenerator), "TileGeneration")]
    [HarmonyPrefix]
    private static void TileGeneration_Prefix(LevelGenerator __instance)
    {
        if (!KillerRole.ModeActive)
        {
            return;
        }
        var levelsCompleted = RunManager.instance.levelsCompleted;
        // Stock size grows by one per level up to 10, then by one more per level up to 15. For
        // example, 3 completed gives 8, and 12 completed gives 10 + 3 = 13.
        var stockSize = Mathf.Min(5 + levelsCompleted, 10)
            + (levelsCompleted >= 10 ? Mathf.Min(levelsCompleted - 9, 5) : 0);
        // Max keeps the multiplier at least 1, so the map never comes out smaller than stock.
        __instance.DebugLevelSize = Mathf.Max(1f, (float)MapGridSize.Rooms / stockSize);
    }

    // Every read of ExtractionAmount inside the generation coroutine is passed
    // through Override.
    [HarmonyPatch]
    internal static class ExtractionAmountPatch
    {
        /// <summary>
        /// Patches MoveNext of the iterator, where the coroutine's body actually runs.
        /// </summary>
        private static MethodBase TargetMethod() =>
            AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(LevelGenerator), "TileGeneration"));

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var field = AccessTools.Field(typeof(LevelGenerator), "ExtractionAmount");
            var hook = AccessTools.Method(typeof(ExtractionAmountPatch), nameof(Override));
            foreach (var instruction in instructions)
            {
                yield return instruction;
                // The call comes right after the field load, so Override takes the loaded value as
                // its argument and leaves its result on the stack in its place.
                if (instruction.opcode == OpCodes.Ldfld && instruction.operand as FieldInfo == field)
                {
                    yield return new CodeInstruction(OpCodes.Call, hook);
                }
            }
        }

        // With a killer, one point per survivor plus a configured buffer.
        internal static int Required => KillerRole.SurvivorCount + Tuning.Extraction.ExtraRequiredPoints;

        internal static int Desired(int original) => Override(original);

        public static int Override(int original)
        {
            if (!KillerRole.ModeActive)
            {
                return original;
            }
            var alreadySpawned = 0;
            var desired = Mathf.Max(0, Required + Tuning.Extraction.ExtraSpawnedPoints - alreadySpawned);
            // Logs only when the count changes, since the field may be read many times.
            if (desired != _lastRequested)
            {
                _lastRequested = desired;
                Hunted.Logger.LogInfo($"Level generation: {desired} extraction points requested ({alreadySpawned} already in the start rooms).");
            }
            return desired;
        }
        private static int _lastRequested = -1;
    }
}
