using System.Collections.Generic;
using UnityEngine;

namespace Hunted;

/// <summary>
///     The truck and the start room get a map module built from their own colliders when the map has none for them,
///     so they show on a survivor's map. Extraction rooms are left out.
/// </summary>
static class TruckMapCover
{
    // Every room that is done, even if it covered nothing.
    private static readonly HashSet<RoomVolume> Done = [];

    internal static void Reset()
    {
        Done.Clear();
    }

    internal static void Tick()
    {
        if (!KillerRole.ModeActive || KillerRole.LocalIsKiller || Map.Instance == null ||
            LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated) return;
        foreach (var room in Object.FindObjectsByType<RoomVolume>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (room == null || room.MapModule != null || room.Extraction || room.Module == null || Done.Contains(room)) continue;
            // Only the truck and the start room are covered.
            if (!room.Truck && !room.Module.StartRoom) continue;
            // The room is marked before covering, so a room whose colliders add nothing is not
            // tried again on every tick.
            Done.Add(room);
            Cover(room);
        }
    }

    // Like Map.AddRoomVolume, but from the volume's own box and mesh colliders.
    private static void Cover(RoomVolume volume)
    {
        foreach (var collider in volume.GetComponentsInChildren<BoxCollider>())
        {
            // The collider size is the full extent, so it is halved. It is then multiplied by the
            // absolute lossy scale: size 4 at scale -2 gives a half extent of 4.
            var scale = collider.size * 0.5f;
            scale.x *= Mathf.Abs(collider.transform.lossyScale.x);
            scale.y *= Mathf.Abs(collider.transform.lossyScale.y);
            scale.z *= Mathf.Abs(collider.transform.lossyScale.z);
            var position = collider.transform.TransformPoint(collider.center);
            // Only the yaw is kept, so the map piece stays flat.
            var angles = new Vector3(0, collider.transform.rotation.eulerAngles.y, 0);
            // Each collider overwrites MapModule, so the field ends up holding the last one added.
            volume.MapModule = Map.Instance.AddRoomVolume(volume.gameObject, position, Quaternion.Euler(angles),
                scale, volume.Module, null);
        }

        foreach (var collider in volume.GetComponentsInChildren<MeshCollider>())
            volume.MapModule = Map.Instance.AddRoomVolume(volume.gameObject, collider.transform.position,
                collider.transform.rotation, collider.transform.lossyScale * 0.5f, volume.Module, collider.sharedMesh);
    }
}
