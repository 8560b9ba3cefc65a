using HarmonyLib;

namespace Hunted;

/// <summary>
/// The mega truck's bots do not count the killer as a player standing in their
/// activation box or in their room.
/// </summary>
[HarmonyPatch(typeof(MuseumMegaSemiBot))]
internal static class MapFeaturesIgnoreKiller
{
    /// <summary>
    /// Only a true result is changed, so a false from the game always stays false.
    /// </summary>
    [HarmonyPostfix, HarmonyPatch("PlayerInActivationBox")]
    static void InActivationBox_Postfix(PlayerAvatar _player, ref bool __result)
    {
        if (__result && KillerRole.IsKiller(_player))
        {
            __result = false;
        }
    }

    /// <summary>
    /// The room check gets the same rule as the activation box, so the killer cannot wake the bots
    /// from either side.
    /// </summary>
    [HarmonyPostfix, HarmonyPatch("PlayerInBotRoom")]
    static void InBotRoom_Postfix(PlayerAvatar _player, ref bool __result)
    {
        if (__result && KillerRole.IsKiller(_player))
        {
            __result = false;
        }
    }
}
