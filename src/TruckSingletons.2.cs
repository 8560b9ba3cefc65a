using System.Linq;
using UnityEngine;

namespace Hunted;

// A level can hold more than one of each truck object. Once the level is generated, each truck
// singleton and the truck path point are pointed at the instance nearest the world origin.
internal static class TruckSingletons
{
    private static bool _fixed;

    internal static void Reset() => _fixed = false;

    internal static void Tick()
    {
        if (_fixed || !KillerRole.ModeActive || LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated)
        {
            return;
        }
        // Set before the search, so this runs once per level even when nothing is found.
        _fixed = true;

        TruckScreenText screen = Closest<TruckScreenText>();
        // Each singleton is replaced only when an instance exists.
        if (screen != null) TruckScreenText.instance = screen;

        TruckHealer healer = Closest<TruckHealer>();
        if (healer != null) TruckHealer.instance = healer;

        ChargingStation station = Closest<ChargingStation>();
        if (station != null) ChargingStation.instance = station;

        TruckSafetySpawnPoint safety = Closest<TruckSafetySpawnPoint>();
        if (safety != null) TruckSafetySpawnPoint.instance = safety;

        LevelPoint truck = Object.FindObjectsByType<LevelPoint>(FindObjectsInactive.Include, FindObjectsSortMode.None)
            .Where(point => point.Truck)
            .OrderBy(point => point.transform.position.sqrMagnitude)
            .FirstOrDefault();
        if (truck != null)
        {
            LevelGenerator.Instance.LevelPathTruck = truck;
        }
    }

    /// <summary>
    /// Sorts by squared distance from the origin; inactive objects are included. Returns null when
    /// there is no instance.
    /// </summary>
    private static T Closest<T>() where T : Component =>
        Object.FindObjectsByType<T>(FindObjectsInactive.Include, FindObjectsSortMode.None)
            .OrderBy(component => component.transform.position.sqrMagnitude)
            .FirstOrDefault();
}
