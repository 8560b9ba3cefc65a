/*
 * Tick scans every room volume, inactive ones included, once the level is generated. It picks
 * truck or start-room volumes that are not extraction rooms and have no map module. Cover then
 * adds one map volume for each box or mesh collider under the volume. The Done set keeps any
 * volume from being handled twice.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Hunted;

// For survivors, gives the truck and the start room map volumes when they have none of their own,
// fitted to each of the room's colliders.
internal static class TruckMapCover
{
    private static readonly HashSet<RoomVolume> Done = new();

    internal static void Reset() => Done.Clear();

    internal static void Tick()
    {
        if (!KillerRole.ModeActive || KillerRole.LocalIsKiller || Map.Instance == null ||
            LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated)
        {
            return;
        }

        foreach (var volume in Object.FindObjectsByType<RoomVolume>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (volume == null || volume.MapModule != null || volume.Extraction || volume.Module == null || Done.Contains(volume))
            {
                continue;
            }
            if (!volume.Truck && !volume.Module.StartRoom)
            {
                continue;
            }
            // Marked before Cover, so a volume with no colliders, whose MapModule stays null,
            // isn't retried.
            Done.Add(volume);
            Cover(volume);
        }
    }

    private static void Cover(RoomVolume volume)
    {
        // One map volume for each collider of the room.
        foreach (var collider in volume.GetComponentsInChildren<BoxCollider>())
        {
            // Half extents use the absolute world scale: a size of 4 with a scale of -2 gives a
            // half extent of 4.
            Vector3 half = collider.size * 0.5f;
            half.x *= Mathf.Abs(collider.transform.lossyScale.x);
            half.y *= Mathf.Abs(collider.transform.lossyScale.y);
            half.z *= Mathf.Abs(collider.transform.lossyScale.z);
            Vector3 centre = collider.transform.TransformPoint(collider.center);
            // Only the yaw is kept, so the map volume stays level.
            var rotation = new Vector3(0f, collider.transform.rotation.eulerAngles.y, 0f);
            // Each collider overwrites MapModule, which ends up holding the last volume added.
            volume.MapModule = Map.Instance.AddRoomVolume(volume.gameObject, centre, Quaternion.Euler(rotation), half, volume.Module, null);
        }
        foreach (var collider in volume.GetComponentsInChildren<MeshCollider>())
        {
            volume.MapModule = Map.Instance.AddRoomVolume(volume.gameObject, collider.transform.position,
                collider.transform.rotation, collider.transform.lossyScale * 0.5f, volume.Module, collider.sharedMesh);
        }
    }
}
