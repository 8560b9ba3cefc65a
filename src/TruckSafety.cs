/*
 * Harmony prefixes return false to skip the game's hurt and tumble methods whenever Safe holds for
 * the target player, that is, a non-killer inside the truck while the mode is active.
 */
using HarmonyLib;

namespace Hunted;

/// <summary>
///     Nothing hurts a survivor while they are in the truck: no damage, no knock-over.
/// </summary>
[HarmonyPatch]
static class TruckSafety
{
    internal static bool Safe(PlayerAvatar player)
    {
        // The null checks come before the RoomVolumeCheck access. Killers are never protected.
        return KillerRole.ModeActive && player != null && !KillerRole.IsKiller(player) &&
               player.RoomVolumeCheck != null && player.RoomVolumeCheck.inTruck;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(PlayerHealth), nameof(PlayerHealth.Hurt))]
    private static bool Hurt_Prefix(PlayerHealth __instance)
    {
        return !Safe(__instance.playerAvatar);
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(HurtCollider), nameof(HurtCollider.PlayerHurt))]
    private static bool PlayerHurt_Prefix(PlayerAvatar _player)
    {
        return !Safe(_player);
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(PlayerTumble), nameof(PlayerTumble.TumbleRequest))]
    private static bool TumbleRequest_Prefix(PlayerTumble __instance, bool _isTumbling, bool _playerInput)
    {
        // Only blocks the start of a tumble not asked for by the player. Ending a tumble or a
        // player-chosen tumble still runs.
        return !_isTumbling || _playerInput || !Safe(__instance.playerAvatar);
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(PlayerTumble), nameof(PlayerTumble.TumbleSet))]
    private static bool TumbleSet_Prefix(PlayerTumble __instance, bool _isTumbling, bool _playerInput, bool _reset)
    {
        // The same rule as TumbleRequest, but a reset call is also let through.
        return !_isTumbling || _playerInput || _reset || !Safe(__instance.playerAvatar);
    }
}
