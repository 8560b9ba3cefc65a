using HarmonyLib;

namespace Hunted;

/// <summary>
/// Shows the map marker of a dead Survivor's head once the room it is in has been explored.
/// </summary>
[HarmonyPatch(typeof(PlayerDeathHead), nameof(PlayerDeathHead.Update))]
internal static class DeathHeadMap
{
    [HarmonyPostfix]
    private static void Update_Postfix(PlayerDeathHead __instance)
    {
        // Only heads that have been triggered are considered.
        if (!KillerRole.ModeActive || !__instance.triggered || __instance.mapCustom == null)
        {
            return;
        }

        var entity = __instance.mapCustom.mapCustomEntity;
        if (entity == null)
        {
            return;
        }

        // The head's current room.
        var volumes = __instance.GetComponent<RoomVolumeCheck>();
        if (volumes == null || volumes.CurrentRooms.Count == 0)
        {
            return;
        }

        // Only the first of the head's rooms is consulted.
        var room = volumes.CurrentRooms[0];
        // A room with no map module counts as explored. The hide timer is zeroed on every frame
        // this holds, and a null room leaves the marker as it is.
        if (room != null && (room.Explored || room.MapModule == null))
        {
            entity.mapCustomHideTimer = 0f;
        }
    }
}
