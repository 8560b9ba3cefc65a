/*
 * Tick resets any event already set on the game manager. The prefixes rewrite every requested
 * event to None, and they make the Halloween check return false without running the original.
 */
using HarmonyLib;

namespace Hunted;

/// <summary>
/// Ends the seasonal event, whatever it is and whoever set it.
/// </summary>
[HarmonyPatch]
internal static class NoSeasonalEvent
{
    internal static void Tick()
    {
        GameManager manager = GameManager.instance;
        // The check stops Tick from calling GameEventSet and logging on every tick once the event
        // is already None.
        if (manager != null && manager.currentGameEvent != GameManager.GameEvents.None)
        {
            // This call also passes through GameEventSet_Prefix, which forces None as well.
            manager.GameEventSet(GameManager.GameEvents.None);
            Hunted.Logger.LogInfo("Seasonal event turned off.");
        }
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(GameManager), "GameEventSet")]
    private static void GameEventSet_Prefix(ref GameManager.GameEvents _event)
    {
        _event = GameManager.GameEvents.None;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(GameManager), "GameEventHostSet")]
    private static void GameEventHostSet_Prefix(ref GameManager.GameEvents _event)
    {
        _event = GameManager.GameEvents.None;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(SemiFunc), "GameEventIsHalloween")]
    private static bool IsHalloween_Prefix(ref bool __result)
    {
        __result = false;
        // Returning false skips the original method, so callers get the false set here.
        return false;
    }
}
