using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Hunted;

/// <summary>
///     The truck doors stay shut in this mode until the trucks are opened,
///     and the killer is kept out of the truck.
/// </summary>
[HarmonyPatch]
static class TruckPatches
{
    internal static bool TrucksOpen => ExtractionState.TrucksOpen;

    [HarmonyPrefix]
    [HarmonyPatch(typeof(TruckDoor), "Update")]
    private static bool TruckDoor_Update_Prefix()
    {
        // Outside this mode the original door logic runs unchanged. Returning false skips
        // TruckDoor.Update.
        if (!KillerRole.ModeActive) return true;
        return TrucksOpen;
    }

    // A killer found in the truck is moved to the nearest level point outside it.
    private static float _truckCheckTimer;

    internal static void KeepKillerOutOfTruck()
    {
        if (!KillerRole.LocalIsKiller || !KillerRole.InPlayableLevel) return;
        // Unscaled time keeps the 0.2 s check rate independent of Time.timeScale.
        _truckCheckTimer -= Time.unscaledDeltaTime;
        if (_truckCheckTimer > 0) return;
        _truckCheckTimer = 0.2f;
        var avatar = SemiFunc.PlayerAvatarLocal();
        var level = LevelGenerator.Instance;
        if (avatar == null || level == null || !level.Generated || !avatar.RoomVolumeCheck.inTruck) return;
        var here = PlayerController.instance.transform.position;
        // This is the nearest path point outside the truck. If there is none, the killer stays
        // where he is.
        var outside = level.LevelPathPoints
            .Where(SpawnPlanner.IsOutsideTruck)
            .OrderBy(p => Vector3.Distance(p.transform.position, here))
            .FirstOrDefault();
        if (outside == null) return;
        // The player is lifted 0.25 above the point.
        var position = outside.transform.position + Vector3.up * 0.25f;
        PlayerController.instance.transform.position = position;
        // The rigidbody is moved too, not only the transform.
        PlayerController.instance.rb.position = position;
        Hunted.Logger.LogInfo("Killer tried to enter the truck and was moved out.");
    }
}
