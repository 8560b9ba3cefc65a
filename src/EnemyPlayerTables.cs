using HarmonyLib;

namespace Hunted;

/// <summary>
/// After an enemy's PlayerAdded runs in the mode, its vision and on-screen tables are given an entry for
/// every player in the level.
/// </summary>
[HarmonyPatch]
internal static class EnemyPlayerTables
{
    [HarmonyPatch(typeof(Enemy), nameof(Enemy.PlayerAdded))]
    [HarmonyPostfix]
    private static void PlayerAdded_Postfix(Enemy __instance)
    {
        if (!KillerRole.ModeActive || GameDirector.instance == null)
        {
            return;
        }

        // Reads the list directly, not through FilterList, so the Killer gets entries too. Players
        // without a photonView are skipped.
        foreach (var player in GameDirector.instance.PlayerList)
        {
            if (player == null || player.photonView == null)
            {
                continue;
            }
            var id = player.photonView.ViewID;
            if (__instance.HasVision && __instance.Vision != null)
            {
                __instance.Vision.PlayerAdded(id);
            }
            if (__instance.HasOnScreen && __instance.OnScreen != null)
            {
                __instance.OnScreen.PlayerAdded(id);
            }
        }
    }
}
