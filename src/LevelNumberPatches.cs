using HarmonyLib;
using TMPro;
using UnityEngine;

namespace Hunted;

/// <summary>
/// While the mode is on, hides the level number on the loading screen and the level HUD.
/// </summary>
[HarmonyPatch]
internal static class LevelNumberPatches
{
    [HarmonyPatch(typeof(LoadingUI), nameof(LoadingUI.LevelAnimationStart))]
    [HarmonyPostfix]
    private static void LevelAnimationStart_Postfix(LoadingUI __instance)
    {
        if (KillerRole.ModeActive && __instance.levelNumberText != null && SemiFunc.RunIsLevel())
            __instance.levelNumberText.text = "";
    }

    internal static void HideLevelUi()
    {
        var levelUi = LevelUI.instance;
        if (levelUi == null) return;

        // The level HUD is shown only when the mode is off, and SetActive is called only on
        // change.
        var active = !KillerRole.ModeActive;
        if (levelUi.gameObject.activeSelf != active) levelUi.gameObject.SetActive(active);
    }
}
