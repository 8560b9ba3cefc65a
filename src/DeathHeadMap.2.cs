using HarmonyLib;
using UnityEngine;

namespace Hunted;

// In the killer mode, the map pin of a triggered death head stays visible once the room it lies
// in is explored (or has no map module).
[HarmonyPatch(typeof(PlayerDeathHead), "Update")]
internal static class DeathHeadMap
{
    [HarmonyPostfix]
    private static void Update_Postfix(PlayerDeathHead __instance)
    {
        if (!KillerRole.ModeActive || !__instance.triggered || __instance.mapCustom == null)
            return;

        var pin = __instance.mapCustom.mapCustomEntity;
        if (pin == null)
            return;

        // Shown only when the head's room is explored or has no map module.
        var volumes = __instance.GetComponent<RoomVolumeCheck>();
        // No room known means the pin is left to its normal behaviour.
        if (volumes == null || volumes.CurrentRooms.Count == 0)
            return;

        var room = volumes.CurrentRooms[0];
        if (room != null && (room.Explored || room.MapModule == null))
        {
            // Resetting the hide timer every frame keeps the pin from ever hiding.
            pin.mapCustomHideTimer = 0f;
        }
    }
}
