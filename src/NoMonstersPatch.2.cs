using HarmonyLib;

namespace Hunted;

// Tuning: "MonstersPerTier: number of monsters in each round: 0 means none at all".
// The value is set in LevelGenerator.Generate, which is where monsters are spawned, so setting it
// there behaves like any other option that can be changed between rounds.
[HarmonyPatch(typeof(LevelGenerator), "Generate")]
internal static class NoMonstersPatch
{
    [HarmonyPrefix]
    private static void Generate_Prefix(LevelGenerator __instance)
    {
        // The host's value is what spawning uses.
        if (Tuning.Monsters.MonstersPerTier <= 0 && SemiFunc.IsMasterClientOrSingleplayer())
        {
            // Only ever switched on here; this patch never turns it off again.
            __instance.DebugNoEnemy = true;
            Hunted.Logger.LogInfo("No monsters: Monsters.MonstersPerTier in Tuning.json is 0.");
        }
    }
}
