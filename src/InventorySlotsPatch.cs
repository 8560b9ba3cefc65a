/*
 * Harmony hooks for the slot limit: after InventoryUI.LayoutSetup the full slot arrays are saved,
 * and before InventorySpot.HandleInput the original is skipped.
 */
using HarmonyLib;
using UnityEngine;

namespace Hunted {
    [HarmonyPatch]
    internal static class InventorySlotsPatch {
        [HarmonyPatch(typeof(InventoryUI), "LayoutSetup"), HarmonyPostfix]
        private static void LayoutSetup_Postfix(InventoryUI __instance) {
            InventorySlots.Remember(__instance);
        }

        // Slots past the allowed count ignore their key.
        [HarmonyPatch(typeof(InventorySpot), "HandleInput"), HarmonyPrefix]
        private static bool HandleInput_Prefix(InventorySpot __instance) {
            // Returning false skips the original; for survivors Allowed is 0, so every slot
            // ignores its key.
            return __instance.inventorySpotIndex < InventorySlots.Allowed;
        }
    }
}
