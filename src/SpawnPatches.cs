using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace Hunted;

/// <summary>
/// Moves each avatar's spawn, on the host, to the point the planner picked for it.
/// </summary>
[HarmonyPatch(typeof(PlayerAvatar))]
internal static class SpawnPatches
{
    /// <summary>
    /// The killer is picked first, since the planner places the survivors around the killer's point.
    /// The spawn is lifted a little off the point and turned to a random facing.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch("Spawn")]
    private static void Spawn_Prefix(PlayerAvatar __instance, ref Vector3 position, ref Quaternion rotation, bool _debug)
    {
        // Debug spawns, the mode being off, and non-host clients all leave the spawn as given.
        if (_debug || !KillerRole.ModeActive || !SemiFunc.IsMasterClientOrSingleplayer())
        {
            return;
        }
        // Must come before TryGet, because the planner reads the killer's identity and point.
        KillerRole.HostEnsurePicked();
        // When the planner has no point, the position and rotation pass through unchanged.
        if (SpawnPlanner.TryGet(__instance, out Vector3 spot))
        {
            // Lifted a quarter unit above the point.
            position = spot + Vector3.up * 0.25f;
            rotation = Quaternion.Euler(0, UnityEngine.Random.Range(0, 360f), 0);
        }
    }
}
