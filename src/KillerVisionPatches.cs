using HarmonyLib;
using UnityEngine;

namespace Hunted;

/// <summary>Killer-side flashlight and name rules: the killer's flashlight stays hidden, and the survivors' names and subtitles go dark unless revealed.</summary>
[HarmonyPatch]
internal static class KillerVisionPatches
{
    [HarmonyPatch(typeof(FlashlightController), "Update")]
    [HarmonyPrefix]
    private static void Flashlight_Prefix(FlashlightController __instance)
    {
        // Runs for every flashlight on every client, so the killer's light is hidden from
        // everyone.
        if (KillerRole.IsKiller(__instance.PlayerAvatar))
            __instance.hideFlashlight = true;
    }

    [HarmonyPatch(typeof(WorldSpaceUITTS), "Update")]
    [HarmonyPostfix]
    private static void Subtitle_Postfix(WorldSpaceUITTS __instance)
    {
        // Only the local killer has subtitles hidden. The killer's own subtitles, other killers'
        // subtitles and revealed players' subtitles stay visible.
        if (!KillerRole.LocalIsKiller || __instance.playerAvatar == null || __instance.text == null ||
            __instance.playerAvatar.isLocal || KillerRole.IsKiller(__instance.playerAvatar) ||
            KillerVision.IsRevealed(__instance.playerAvatar))
            return;
        var colour = __instance.text.color;
        // Zero alpha hides the text without removing it. This runs after every Update, so the text
        // is hidden again each frame.
        colour.a = 0f;
        __instance.text.color = colour;
    }

    /// <summary>Someone losing health has their name revealed for a while.</summary>
    [HarmonyPatch(typeof(PlayerHealth), "UpdateHealthRPC")]
    [HarmonyPrefix]
    private static void UpdateHealth_Prefix(PlayerHealth __instance, out int __state) => __state = __instance.health;

    /// <summary>
    /// The prefix saved the health from before the RPC in __state. Only a drop reveals the player:
    /// healing or unchanged health does not.
    /// </summary>
    [HarmonyPatch(typeof(PlayerHealth), "UpdateHealthRPC")]
    [HarmonyPostfix]
    private static void UpdateHealth_Postfix(PlayerHealth __instance, int __state)
    {
        if (__instance.health < __state && __instance.playerAvatar != null)
            KillerVision.RevealHurt(__instance.playerAvatar);
    }

    [HarmonyPatch(typeof(WorldSpaceUIPlayerName), "Update")]
    [HarmonyPostfix]
    private static void PlayerName_Postfix(WorldSpaceUIPlayerName __instance)
    {
        // As with subtitles, only survivors' names go dark: the killer's own name stays.
        if (KillerRole.LocalIsKiller && __instance.playerAvatar != null && !KillerRole.IsKiller(__instance.playerAvatar) &&
            !KillerVision.IsRevealed(__instance.playerAvatar))
            __instance.text.color = new Color(1f, 1f, 1f, 0f);
    }
}
