using HarmonyLib;
using Photon.Pun;

namespace Hunted;

/// <summary>
/// When the tuning asks for zero monsters per tier, the host tells the level generator
/// to spawn no enemies.
/// </summary>
[HarmonyPatch]
internal static class NoMonstersPatch
{
    [HarmonyPatch(typeof(LevelGenerator), "Generate")]
    [HarmonyPrefix]
    private static void Generate_Prefix(LevelGenerator __instance)
    {
        // Only the host or a single player decides this, and any count above zero leaves level
        // generation as it is.
        if (Tuning.Monsters.MonstersPerTier > 0 || !SemiFunc.IsMasterClientOrSingleplayer())
            return;

        __instance.DebugNoEnemy = true;
        Hunted.Logger.LogInfo("No monsters: Monsters.MonstersPerTier in Tuning.json is 0.");
    }
}
