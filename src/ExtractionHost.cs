using UnityEngine;

namespace Hunted;

/// Host: once the game has fetched the extraction points, sets how many must be completed and their goal,
/// keeps the round in line with it and presses every idle point.
internal static class ExtractionHost
{
    internal static void Tick()
    {
        // Host only. Clients get the values through ExtractionState.ReadFromRoom.
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !KillerRole.ModeActive) return;
        var round = RoundDirector.instance;
        var points = ExtractionPoints.Get();
        // Waits until the round has fetched its points.
        if (round == null || points.Count == 0 || !round.extractionPointsFetched) return;
        // Set up once, until ExtractionState.Reset. If Init gets zero, the mode stays inactive and
        // is retried the next tick.
        if (!ExtractionState.Active)
        {
            // Capped by the points that actually spawned.
            int required = Mathf.Min(LevelPatches.ExtractionAmountPatch.Required, points.Count);
            ExtractionState.Init(required);
            Hunted.Logger.LogInfo($"{required} of {points.Count} extraction points must be completed, goal ${ExtractionState.Goal} each.");
            int wanted = LevelPatches.ExtractionAmountPatch.Required + Tuning.Extraction.ExtraSpawnedPoints;
            if (points.Count < wanted)
                Hunted.Logger.LogWarning($"Only {points.Count} of the {wanted} extraction points wanted fit on the map.");
        }
        ExtractionState.ApplyToRound();
        // Example: a $500 goal with 3 required points gives a haul goal of $1500.
        round.haulGoal = ExtractionState.Goal * ExtractionState.Required;
        foreach (var point in points)
            if (point != null && point.currentState == ExtractionPoint.State.Idle) point.ButtonPress();
    }
}

/// The shared objective values of the extraction mode, synced to every client through RoomSync so late joiners see them too.
internal static class ExtractionState
{
    const string RoomKey = "Hunted.Gen";

    /// Goal of each point, in dollars.
    internal static int Goal { get; private set; }
    internal static int Required { get; private set; }
    /// <summary>
    /// Zero required means the mode is inactive.
    /// </summary>
    internal static bool Active => Required > 0;

    internal static void Reset()
    {
        Goal = 0;
        Required = 0;
    }

    internal static void Init(int required)
    {
        // The setting is in hundreds: 12 gives $1200.
        Goal = HuntedConfig.ExtractionGoalHundreds.Value * 100;
        Required = required;
        // Stored as "goal|required", for example "1200|3".
        RoomSync.Set(RoomKey, $"{Goal}|{Required}");
    }

    internal static void ReadFromRoom()
    {
        string data = RoomSync.Get<string>(RoomKey);
        if (data == null) return;
        string[] parts = data.Split('|');
        // A missing or malformed value leaves the current values unchanged.
        if (parts.Length == 2 && int.TryParse(parts[0], out int goal) && int.TryParse(parts[1], out int required))
        {
            Goal = goal;
            Required = required;
        }
    }

    /// Keeps the round's extraction point count at the required one.
    internal static void ApplyToRound()
    {
        if (Active && RoundDirector.instance != null && RoundDirector.instance.extractionPoints != Required)
            RoundDirector.instance.extractionPoints = Required;
    }

    internal static bool TrucksOpen
    {
        get
        {
            var round = RoundDirector.instance;
            // The trucks open once the required number of points is completed.
            return Active && round != null && round.extractionPointsCompleted >= Required;
        }
    }
}
