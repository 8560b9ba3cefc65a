using UnityEngine;

namespace Hunted;

/// <summary>
/// On the host, sets how many extraction points are needed and the goal of each,
/// and activates every idle extraction point.
/// </summary>
internal static class ExtractionHost
{
    internal static void Tick()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !KillerRole.ModeActive) return;

        var round = RoundDirector.instance;
        var points = ExtractionPoints.Get();
        // Waits until the round director has fetched its extraction points.
        if (round == null || points.Count == 0 || !round.extractionPointsFetched) return;

        if (!ExtractionState.Active)
        {
            // Never asks for more points than exist outside the truck.
            var required = Mathf.Min(LevelPatches.ExtractionAmountPatch.Required, points.Count);
            ExtractionState.Init(required);
            Hunted.Logger.LogInfo(
                $"{required} of {points.Count} extraction points must be completed, goal ${ExtractionState.Goal} each.");
        }

        ExtractionState.ApplyToRound();
        // The total haul goal is the per-point goal times the required count, e.g. 3 points at
        // 1000 each -> 3000.
        round.haulGoal = ExtractionState.Goal * ExtractionState.Required;

        foreach (var point in points)
        {
            // Only idle points are pressed, so each point is started once.
            if (point != null && point.currentState == ExtractionPoint.State.Idle) point.ButtonPress();
        }
    }
}
