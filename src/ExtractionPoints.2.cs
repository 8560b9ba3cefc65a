/*
 * Builds and caches the level's extraction points, leaving out any that sit inside a truck room
 * volume and sorting the rest by position so every client gets the same order. Get rebuilds once
 * per LevelGenerator instance and otherwise returns the cached list, which is empty or stale
 * before generation finishes; Reset clears it.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Hunted;

internal static class ExtractionPoints
{
    private static readonly List<ExtractionPoint> Points = new();

    private static int _builtFor;

    internal static void Reset()
    {
        Points.Clear();
        _builtFor = 0;
    }

    /// <summary>
    /// Whether the position lies inside one of the truck's room volumes; such extraction points are left out.
    /// </summary>
    internal static bool IsInsideTruck(Vector3 position)
    {
        foreach (var volume in Object.FindObjectsByType<RoomVolume>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (!volume.Truck) continue;

            foreach (var collider in volume.GetComponentsInChildren<Collider>(true))
            {
                // Uses the axis-aligned world bounds of every collider, inactive ones included, so
                // a point just outside a truck collider's shape can still count as inside.
                if (collider.bounds.Contains(position)) return true;
            }
        }
        return false;
    }

    internal static IReadOnlyList<ExtractionPoint> Get()
    {
        var generator = LevelGenerator.Instance;
        if (generator == null || !generator.Generated || RoundDirector.instance == null)
            return Points;

        if (_builtFor == generator.GetInstanceID()) return Points;
        _builtFor = generator.GetInstanceID();

        Points.Clear();
        Points.AddRange(RoundDirector.instance.extractionPointList
            .Where(go => go != null)
            .Select(go => go.GetComponent<ExtractionPoint>())
            .Where(p => p != null && !IsInsideTruck(p.transform.position))
            // Always the same order, whoever builds the list.
            .OrderBy(p => System.Math.Round(p.transform.position.x, 1))
            .ThenBy(p => System.Math.Round(p.transform.position.z, 1)));

        Hunted.Logger.LogInfo($"Found {Points.Count} extraction points outside the truck.");
        return Points;
    }
}
