/*
 * While the killer mode is active, this skips Show for currency, shop cost and cosmetic world UI,
 * so those popups stay hidden. All other UI, and all UI outside the mode, shows as usual.
 */
using HarmonyLib;

namespace Hunted;

[HarmonyPatch(typeof(SemiUI), "Show")]
internal static class MoneyPopupPatch
{
    [HarmonyPrefix]
    private static bool Show_Prefix(SemiUI __instance)
    {
        return !KillerRole.ModeActive
            || !(__instance is CurrencyUI) && !(__instance is ShopCostUI) && !(__instance is CosmeticWorldObjectUI);
    }
}
