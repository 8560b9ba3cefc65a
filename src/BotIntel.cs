using System.Linq;
using UnityEngine;

namespace Hunted;

/// <summary>
/// What the bots know about the killer: where the killer's eyes are, a smoothed estimate of how fast those eyes
/// are moving, and the last position someone reported.
///
/// The eyes are read as a <i>position</i>, never as a camera.
/// </summary>
internal static class BotIntel
{
    internal static Vector3 KillerVelocity { get; private set; }
    internal static float KillerSpeed => KillerVelocity.magnitude;

    internal static Vector3 ReportedPosition { get; private set; }
    internal static Vector3 ReportedVelocity { get; private set; }
    /// <summary>
    /// -100 makes the time since the last report start large, so a fresh round reads as having no
    /// recent report.
    /// </summary>
    internal static float ReportedAt { get; private set; } = -100f;

    internal static void Reset()
    {
        KillerVelocity = Vector3.zero;
        ReportedAt = -100f;
        _hasPrevious = false;
    }

    /// <summary>True while the killer's eyes could be read.</summary>
    internal static bool HasEyes { get; private set; }
    internal static Vector3 EyePosition { get; private set; }
    internal static Vector3 EyeForward { get; private set; } = Vector3.forward;

    private static Vector3 _previous;
    private static bool _hasPrevious;

    /// <summary>
    /// A local killer's eyes are the main camera; a remote killer's are read from the avatar's camera override
    /// transform.
    /// </summary>
    internal static void Tick(float dt)
    {
        var killer = SemiFunc.PlayerGetList().FirstOrDefault(p => p != null && KillerRole.IsKiller(p));
        HasEyes = killer != null && !killer.isDisabled;
        if (!HasEyes) return;

        Transform? eyes = null;
        if (killer!.isLocal)
        {
            eyes = CameraUtils.Instance != null && CameraUtils.Instance.MainCamera != null ? CameraUtils.Instance.MainCamera.transform : null;
        }
        else if (killer.localCamera != null)
        {
            eyes = killer.localCamera.GetOverrideTransform();
        }
        if (eyes == null)
        {
            HasEyes = false;
            return;
        }

        EyePosition = eyes.position;
        EyeForward = eyes.forward;

        // The first tick after Reset only stores a position. The dt check avoids a division by
        // zero.
        if (_hasPrevious && dt > 0f)
        {
            // Velocity comes from eye displacement per second. Dropping y keeps only horizontal
            // movement, so looking up or crouching adds no speed.
            var raw = (EyePosition - _previous) / dt;
            raw.y = 0f;
            // Raw speed is capped at 15 m/s and blended by dt*6. At 60 fps that is 0.1, a tenth of
            // the way each frame; any dt of 1/6 s or more jumps straight to the raw value.
            KillerVelocity = Vector3.Lerp(KillerVelocity, Vector3.ClampMagnitude(raw, 15f), Mathf.Clamp01(dt * 6f));
        }
        _previous = EyePosition;
        _hasPrevious = true;
    }

    /// <summary>A position was reported.</summary>
    internal static void Report(Vector3 position, Vector3 velocity)
    {
        ReportedPosition = position;
        ReportedVelocity = velocity;
        ReportedAt = Time.time;
    }

    /// <summary>
    /// How desperate the hunted bots should be. Climbs through the round and saturates once the escape is open.
    /// </summary>
    internal static float Urgency
    {
        get
        {
            if (ExtractionState.TrucksOpen) return 1f;
            if (EscapeRule.SecondsLeft is not double left) return 0f;

            // The limit is at least 90 s. At 10 minutes, limit is 600 and 345 s left gives 1 -
            // 255/511, about 0.5. From 90 s left down it clamps to 1. The +1 keeps the divisor at
            // least 1 when the limit is 90.
            var limit = Mathf.Max(90f, HuntedConfig.TimeLimitMinutes.Value * 60f);
            return Mathf.Clamp01(1f - ((float)left - 90f) / (limit - 90f + 1f));
        }
    }
}
