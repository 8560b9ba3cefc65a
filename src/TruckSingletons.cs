using System.Linq;
using UnityEngine;

namespace Hunted;

/// <summary>
///     There can be more than one truck; each truck singleton is set to the one closest to the world origin.
/// </summary>
static class TruckSingletons
{
    private static bool _fixed;

    internal static void Reset()
    {
        _fixed = false;
    }

    internal static void Tick()
    {
        // This runs once per level, until Reset. _fixed is set first, so a level without these
        // objects is not searched again.
        if (_fixed || !KillerRole.ModeActive || LevelGenerator.Instance == null ||
            !LevelGenerator.Instance.Generated) return;
        _fixed = true;
        var screen = Closest<TruckScreenText>();
        if (screen != null) TruckScreenText.instance = screen;
        var healer = Closest<TruckHealer>();
        if (healer != null) TruckHealer.instance = healer;
        var station = Closest<ChargingStation>();
        if (station != null) ChargingStation.instance = station;
        var safety = Closest<TruckSafetySpawnPoint>();
        if (safety != null) TruckSafetySpawnPoint.instance = safety;
        // The level's truck point is the truck level point closest to the origin.
        var truck = Object.FindObjectsByType<LevelPoint>(FindObjectsInactive.Include, FindObjectsSortMode.None)
            .Where(p => p.Truck).OrderBy(p => p.transform.position.sqrMagnitude).FirstOrDefault();
        if (truck != null) LevelGenerator.Instance.LevelPathTruck = truck;
    }

    private static T Closest<T>() where T : Component
    {
        // Ordering by squared length picks the same object as true distance without a square root.
        // Inactive objects count too. With no object, the result is null and the existing
        // singleton is left as it is.
        return Object.FindObjectsByType<T>(FindObjectsInactive.Include, FindObjectsSortMode.None)
            .OrderBy(c => c.transform.position.sqrMagnitude).FirstOrDefault();
    }
}
