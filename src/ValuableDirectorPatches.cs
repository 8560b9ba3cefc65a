/*
 * While the mode is active, the host's valuable setup runs with both the valuable and the
 * cosmetic-object debug settings forced to None.
 */
using HarmonyLib;

namespace Hunted;

[HarmonyPatch(typeof(ValuableDirector))]
internal static class ValuableDirectorPatches
{
    [HarmonyPrefix]
    [HarmonyPatch("SetupHost")]
    private static void SetupHost_Prefix(ValuableDirector __instance)
    {
        if (!KillerRole.ModeActive)
        {
            return;
        }
        __instance.valuableDebug = ValuableDirector.ValuableDebug.None;
        __instance.cosmeticWorldObjectDebug = ValuableDirector.CosmeticWorldObjectDebug.None;
    }
}
