/*
 * Keeps each extraction point's map marker in step with the point's state while the killer mode
 * and extraction are both active. Tick walks every point and picks which of three floor groups
 * (inactive, active, used) should be visible. It writes a debug summary only when that summary
 * differs from the one last stored for the point in Reported. Once every floor piece has a map
 * object and some piece disagrees with the wanted group, Tick shows the wanted group and hides the
 * other two. Reset clears the stored summaries, so the next Tick logs every point again.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Hunted;

internal static class MapMarkers
{
    /// <summary>
    /// Holds the last summary logged for each point, so the debug log gets a new line only when
    /// something changes.
    /// </summary>
    private static readonly Dictionary<ExtractionPoint, string> Reported = new Dictionary<ExtractionPoint, string>();

    internal static void Reset()
    {
        Reported.Clear();
    }

    /// <summary>
    /// A map object counts as shown when at least one direct child is itself active; an object with
    /// no children reads as hidden.
    /// </summary>
    private static bool Shown(MapObject mapObject)
    {
        foreach (Transform child in mapObject.transform)
        {
            if (child.gameObject.activeSelf)
                return true;
        }
        return false;
    }

    internal static void Tick()
    {
        if (!KillerRole.ModeActive || !ExtractionState.Active)
            return;

        foreach (ExtractionPoint point in ExtractionPoints.Get())
        {
            if (point == null)
                continue;

            // This is an index into floors below: 0 is inactive, 1 is active and 2 is used. Every
            // state other than None, Idle or Complete maps to the active group.
            int wanted;
            switch (point.currentState)
            {
                case ExtractionPoint.State.None:
                case ExtractionPoint.State.Idle:
                    wanted = 0;
                    break;
                case ExtractionPoint.State.Complete:
                    wanted = 2;
                    break;
                default:
                    wanted = 1;
                    break;
            }

            DirtFinderMapFloor[][] floors = { point.mapInactive, point.mapActive, point.mapUsed };
            // A null group turns into an empty one, so the counts and the loops below never meet a
            // null array.
            List<DirtFinderMapFloor> all = floors.SelectMany(group => group ?? new DirtFinderMapFloor[0]).ToList();
            int built = all.Count(floor => floor != null && floor.MapObject != null);

            string report = $"{point.currentState}: inactive {point.mapInactive?.Length ?? 0}, active {point.mapActive?.Length ?? 0}, used {point.mapUsed?.Length ?? 0} pieces, {built} of {all.Count} built on the map";
            if (!Reported.TryGetValue(point, out string last) || last != report)
            {
                Reported[point] = report;
                Hunted.Logger.LogDebug($"Map marker of the extraction point at {point.transform.position}: {report}");
            }

            // The point waits until every piece has its map object, so no piece is left behind in
            // an older state. A point with no pieces at all is skipped.
            if (all.Count == 0 || built != all.Count)
                continue;

            bool correct = true;
            for (int group = 0; group < floors.Length && correct; group++)
            {
                foreach (DirtFinderMapFloor floor in floors[group] ?? new DirtFinderMapFloor[0])
                {
                    // Pieces without children are left out of this check, because Shown cannot
                    // tell them from hidden ones. Example: wanted is 1 and an active-group piece
                    // has no active child, so correct becomes false.
                    if (floor.MapObject.transform.childCount > 0 && Shown(floor.MapObject) != (group == wanted))
                        correct = false;
                }
            }

            if (correct)
                continue;

            string name = wanted == 0 ? "inactive" : wanted == 1 ? "active" : "used";
            Hunted.Logger.LogDebug($"Map marker of the extraction point at {point.transform.position} set to {name}.");
            // Shows every piece of the wanted group and hides every piece of the other groups,
            // whatever state each piece was in.
            for (int group = 0; group < floors.Length; group++)
            {
                foreach (DirtFinderMapFloor floor in floors[group] ?? new DirtFinderMapFloor[0])
                {
                    if (group == wanted)
                        floor.MapObject.Show();
                    else
                        floor.MapObject.Hide();
                }
            }
        }
    }
}
