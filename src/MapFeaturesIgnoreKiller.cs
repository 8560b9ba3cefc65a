using HarmonyLib;

namespace Hunted
{
    /// <summary>The museum's bot does not count the killer as a player in its activation box or its room.</summary>
    [HarmonyPatch(typeof(MuseumMegaSemiBot))]
    internal static class MapFeaturesIgnoreKiller
    {
        [HarmonyPostfix]
        [HarmonyPatch("PlayerInActivationBox")]
        private static void InActivationBox_Postfix(PlayerAvatar _player, ref bool __result)
        {
            // Only a true result is changed, so the killer never counts and every other player is
            // left as the game decided.
            if (__result && KillerRole.IsKiller(_player))
                __result = false;
        }

        [HarmonyPostfix]
        [HarmonyPatch("PlayerInBotRoom")]
        private static void InBotRoom_Postfix(PlayerAvatar _player, ref bool __result)
        {
            // The rule is the same as for the activation box, applied to the bot's room.
            if (__result && KillerRole.IsKiller(_player))
                __result = false;
        }
    }
}
