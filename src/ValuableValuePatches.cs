/*
 * The prefix records whether a valuable's dollar value was still unset. The postfix then lets
 * ValuableSpawner apply its killer-room bonus only on that first setting, and only on the host or
 * in singleplayer.
 */
using HarmonyLib;

namespace Hunted;

[HarmonyPatch(typeof(ValuableObject), nameof(ValuableObject.DollarValueSetLogic))]
internal static class ValuableValuePatches
{
    [HarmonyPrefix]
    private static void Prefix(ValuableObject __instance, out bool __state) => __state = !__instance.dollarValueSet;

    [HarmonyPostfix]
    private static void Postfix(ValuableObject __instance, bool __state)
    {
        if (__state && KillerRole.ModeActive && SemiFunc.IsMasterClientOrSingleplayer())
        {
            ValuableSpawner.ApplyRoomBonus(__instance);
        }
    }
}
