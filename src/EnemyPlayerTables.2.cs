using HarmonyLib;
using UnityEngine;

namespace Hunted;

/// <summary>
/// While the mode is on, an enemy that adds a player registers every player in its vision and on-screen tables.
/// </summary>
[HarmonyPatch]
internal static class EnemyPlayerTables
{
    /// <summary>
    /// Runs after the enemy's own PlayerAdded and adds every player in the roster, not just the one
    /// that joined.
    /// </summary>
    [HarmonyPatch(typeof(Enemy), nameof(Enemy.PlayerAdded))]
    [HarmonyPostfix]
    private static void PlayerAdded_Postfix(Enemy __instance)
    {
        if (!KillerRole.ModeActive || GameDirector.instance == null) return;

        foreach (var player in GameDirector.instance.PlayerList)
        {
            if (player == null || player.photonView == null) continue;

            // Players without a photonView are skipped because their ViewID is the key used by the
            // vision and on-screen tables.
            var viewId = player.photonView.ViewID;
            if (__instance.HasVision && __instance.Vision != null) __instance.Vision.PlayerAdded(viewId);
            if (__instance.HasOnScreen && __instance.OnScreen != null) __instance.OnScreen.PlayerAdded(viewId);
        }
    }
}
