using Photon.Pun;
using UnityEngine;

namespace Hunted;

/// <summary>
/// The host's answer to "how much loot wins" and "how many points", shared with everybody else
/// through the room.
/// </summary>
internal static class ExtractionState
{
    private const string RoomKey = "Hunted.Gen";

    internal static int Goal { get; private set; }
    internal static int Required { get; private set; }

    /// <summary>
    /// Required stays 0 until Init or ReadFromRoom sets it, which keeps everything here inactive.
    /// </summary>
    internal static bool Active => Required > 0;

    /// <summary>True once the required number of points is completed.</summary>
    internal static bool TrucksOpen => Active && RoundDirector.instance != null &&
                                      RoundDirector.instance.extractionPointsCompleted >= Required;

    internal static void Reset()
    {
        Goal = 0;
        Required = 0;
    }

    internal static void Init(int required)
    {
        Goal = HuntedConfig.ExtractionGoal.Value;
        Required = required;
        // Shared as "goal|required" for the other clients to read.
        RoomSync.Set(RoomKey, $"{Goal}|{Required}");
    }

    internal static void ReadFromRoom()
    {
        var value = RoomSync.Get<string>(RoomKey);
        if (value == null) return;

        var parts = value.Split('|');
        // A value that does not split into two integers is ignored and the current values stay.
        if (parts.Length == 2 && int.TryParse(parts[0], out var goal) && int.TryParse(parts[1], out var required))
        {
            Goal = goal;
            Required = required;
        }
    }

    internal static void ApplyToRound()
    {
        if (Active && RoundDirector.instance != null && RoundDirector.instance.extractionPoints != Required)
            RoundDirector.instance.extractionPoints = Required;
    }
}
