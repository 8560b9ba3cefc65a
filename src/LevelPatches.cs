using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace Hunted
{
    /// <summary>Level size and extraction point count for the mode.</summary>
    [HarmonyPatch]
    internal static class LevelPatches
    {
        /// <summary>
        /// Sizes the level by the number of levels completed: the grid's rooms are divided by five
        /// plus one per level (up to ten), plus one more per level past ten (up to five), never below one.
        /// </summary>
        [HarmonyPatch(typeof(LevelGenerator), "TileGeneration")]
        [HarmonyPrefix]
        private static void TileGeneration_Prefix(LevelGenerator __instance)
        {
            if (!KillerRole.ModeActive) return;

            var levelNumber = RunManager.instance.levelsCompleted;
            // Level 0 gives 5, level 3 gives 8, level 10 gives 10 + 1 = 11, and level 14 or later
            // gives the ceiling of 15.
            var target = Math.Min(5 + levelNumber, 10)
                       + (levelNumber >= 10
                          ? Math.Min(levelNumber - 9, 5)
                          : 0);
            // With 30 rooms and a target of 10, the size is 3; any result below 1 is raised to 1.
            __instance.DebugLevelSize = Mathf.Max(1f, MapGridSize.Rooms / (float)target);
        }

        /// <summary>The number of extraction points the level generator spawns.</summary>
        [HarmonyPatch]
        internal static class ExtractionAmountPatch
        {
            /// <summary>
            /// TileGeneration is an iterator, so its body runs inside the enumerator's MoveNext,
            /// and that is the method patched here.
            /// </summary>
            private static MethodBase TargetMethod() =>
                AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(LevelGenerator), "TileGeneration"));

            /// <summary>Passes every read of the generator's extraction amount through <see cref="Override"/>.</summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                var field = AccessTools.Field(typeof(LevelGenerator), "ExtractionAmount");
                var hook = AccessTools.Method(typeof(ExtractionAmountPatch), nameof(Override));
                foreach (var instruction in instructions)
                {
                    yield return instruction;
                    // The call follows the load, so the loaded amount becomes Override's argument
                    // and its return value replaces it on the stack.
                    if (instruction.opcode == OpCodes.Ldfld && instruction.operand is FieldInfo loaded && loaded == field)
                        yield return new CodeInstruction(OpCodes.Call, hook);
                }
            }

            internal static int Required => KillerRole.SurvivorCount + Tuning.Extraction.ExtraRequiredPoints;

            /// <summary>What generation will ask for, given the game's own amount.</summary>
            internal static int Desired(int original) => Override(original);

            public static int Override(int original)
            {
                if (!KillerRole.ModeActive) return original;

                // Start-room points are switched off in the mode by ExtractionPatches, so none are
                // subtracted.
                var inStartRooms = 0;
                var desired = Mathf.Max(0, Required + Tuning.Extraction.ExtraSpawnedPoints - inStartRooms);
                // Override runs on every read of the field, so it logs only when the value
                // changes.
                if (desired != _lastRequested)
                {
                    _lastRequested = desired;
                    Hunted.Logger.LogInfo($"Level generation: {desired} extraction points requested ({inStartRooms} already in the start rooms).");
                }
                return desired;
            }

            private static int _lastRequested = -1;
        }
    }
}
