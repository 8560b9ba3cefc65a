/*
 * With the mode active, the door's Update runs only while ExtractionState reports the trucks open.
 * On a 0.2 s unscaled timer, KeepKillerOutOfTruck checks whether the local killer is inside the
 * truck. If so, it teleports the killer to the nearest level path point that SpawnPlanner counts
 * as outside the truck.
 */
using HarmonyLib;
using System.Linq;
using UnityEngine;

namespace Hunted;

[HarmonyPatch]
internal static class TruckPatches
{
    /// <summary>
    /// Returning false from this prefix skips the door's own Update.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(TruckDoor), "Update")]
    private static bool TruckDoor_Update_Prefix()
    {
        if (!KillerRole.ModeActive)
        {
            return true;
        }
        return TrucksOpen;
    }

    internal static bool TrucksOpen => ExtractionState.TrucksOpen;

    private static float _truckCheckTimer;

    // Moves the killer back out of the truck. Checked on a timer rather than every frame.
    internal static void KeepKillerOutOfTruck()
    {
        if (!KillerRole.LocalIsKiller || !KillerRole.InPlayableLevel)
        {
            return;
        }
        // Unscaled time keeps the timer running regardless of the game's time scale.
        _truckCheckTimer -= Time.unscaledDeltaTime;
        if (_truckCheckTimer > 0f)
        {
            return;
        }
        _truckCheckTimer = 0.2f;

        PlayerAvatar avatar = SemiFunc.PlayerAvatarLocal();
        LevelGenerator generator = LevelGenerator.Instance;
        if (avatar == null || generator == null || !generator.Generated || !avatar.RoomVolumeCheck.inTruck)
        {
            return;
        }

        // To the nearest path point outside the truck.
        Vector3 here = PlayerController.instance.transform.position;
        // Yields null when no path point is outside the truck, and the killer is then left where
        // they are.
        LevelPoint spot = generator.LevelPathPoints
            .Where(SpawnPlanner.IsOutsideTruck)
            .OrderBy(point => Vector3.Distance(point.transform.position, here))
            .FirstOrDefault();
        if (spot == null)
        {
            return;
        }
        // The transform and the rigidbody both get the target, raised 0.25 units, so the two
        // positions agree.
        Vector3 target = spot.transform.position + Vector3.up * 0.25f;
        PlayerController.instance.transform.position = target;
        PlayerController.instance.rb.position = target;
        Hunted.Logger.LogInfo("Killer tried to enter the truck and was moved out.");
    }
}
