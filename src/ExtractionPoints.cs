/*
 * Builds and caches the level's extraction points that stand outside the truck, ordered by
 * position. The list is rebuilt at most once per generated level and is returned as one shared
 * list. Reset empties it so that the next Get after generation builds it again.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Hunted {
    internal static class ExtractionPoints {
        private static readonly List<ExtractionPoint> Points = new();

        /// <summary>
        /// Instance ID of the LevelGenerator the list was built for; 0 marks it as not built yet.
        /// </summary>
        private static int _builtFor;

        internal static void Reset() {
            Points.Clear();
            _builtFor = 0;
        }

        /// <summary>
        /// Scans every RoomVolume, inactive ones included, and tests only those marked as truck.
        /// Collider.bounds is a world-space axis-aligned box, so a point just outside a rotated
        /// collider's shape can still count as inside.
        /// </summary>
        internal static bool IsInsideTruck(Vector3 position) {
            foreach (RoomVolume volume in Object.FindObjectsByType<RoomVolume>(FindObjectsInactive.Include, FindObjectsSortMode.None)) {
                if (!volume.Truck) {
                    continue;
                }

                foreach (Collider collider in volume.GetComponentsInChildren<Collider>(true)) {
                    if (collider.bounds.Contains(position)) {
                        return true;
                    }
                }
            }

            return false;
        }

        internal static IReadOnlyList<ExtractionPoint> Get() {
            LevelGenerator level = LevelGenerator.Instance;
            // Before the level is generated, or without a RoundDirector, the list comes back as it
            // stands, which may be empty or left over from an earlier build.
            if (level == null || !level.Generated || RoundDirector.instance == null) {
                return Points;
            }

            if (_builtFor == level.GetInstanceID()) {
                return Points;
            }

            _builtFor = level.GetInstanceID();
            Points.Clear();

            Points.AddRange(RoundDirector.instance.extractionPointList
                .Where(go => go != null)
                .Select(go => go.GetComponent<ExtractionPoint>())
                .Where(p => p != null && !IsInsideTruck(p.transform.position))
                .OrderBy(p => System.Math.Round(p.transform.position.x, 1))
                .ThenBy(p => System.Math.Round(p.transform.position.z, 1)));
            Hunted.Logger.LogInfo($"Found {Points.Count} extraction points outside the truck.");
            return Points;
        }
    }
}
