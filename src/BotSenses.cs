/*
 * Sense runs on each think. It decides whether the killer is heard or seen, updates and shares the
 * bot's memory of the killer through BotIntel, records fallen heads in sight, and handles planted
 * eyes through NoticeEyes. Speeds and stamina come from the local PlayerController, with fallbacks
 * when there is none. SpotTime predicts how long the killer would need to spot the bot in a given
 * stance; Decide relies on it, on KillerApproaching and on NearestBang. KillerDistance is a
 * pessimistic estimate that the work stance uses.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace Hunted;

internal partial class Bot
{
    // ---- senses ----

    private float _seenAt = -100f, _hurtAt = -100f;

    private bool KillerKnown => Time.time - _lastNoticed < MemorySeconds;
    private float MemorySeconds => Tuning.Bots.MemorySeconds;
    private float BoostLeft => Mathf.Max(0f, BoostUntil - Time.time);
    /// <summary>
    /// Counts only with more than 1.5 s of boost left.
    /// </summary>
    private bool Boosted => BoostLeft > 1.5f;
    private Vector3 _killerLook = Vector3.forward;

    private static float WalkSpeed
    {
        get
        {
            PlayerController pc = PlayerController.instance;
            // Falls back to 2 m/s without a controller or with a zero speed.
            return pc != null && pc.playerOriginalMoveSpeed > 0f ? pc.playerOriginalMoveSpeed : 2f;
        }
    }
    private static float RunSpeed
    {
        get
        {
            PlayerController pc = PlayerController.instance;
            return pc != null && pc.playerOriginalSprintSpeed > 0f ? pc.playerOriginalSprintSpeed : WalkSpeed * 2f;
        }
    }
    private static float SprintDrain
    {
        get
        {
            PlayerController pc = PlayerController.instance;
            // Kept at least 0.01, so the stamina divisions below stay finite.
            return pc != null ? Mathf.Max(0.01f, pc.EnergySprintDrain + pc.SprintSpeedUpgrades) : 1f;
        }
    }
    /// <summary>
    /// Example: 40 energy at a drain of 4 gives 10 s of sprinting.
    /// </summary>
    private static float StaminaSeconds =>
        (PlayerController.instance != null ? PlayerController.instance.EnergyStart : Tuning.Survivor.Stamina) / SprintDrain;
    private static float StaminaRecovery =>
        (PlayerController.instance != null ? PlayerController.instance.sprintRechargeAmount : 2f) / SprintDrain;
    private static float KillerTopSpeed => WalkSpeed * HuntedConfig.KillerWalkSpeed;

    /// <summary>
    /// How far the killer may be by now: the distance to where it was last noticed, less how far
    /// it could have come since.
    /// </summary>
    private float KillerDistance
    {
        get
        {
            if (!KillerKnown) return float.PositiveInfinity;
            float since = Mathf.Min(Time.time - _lastNoticed, 5f);
            // Example: 20 m to where the killer was noticed 4 s ago, with a top speed of 3, gives
            // 20 − 4·3·0.5 = 14 m. The elapsed time is capped at 5 s.
            return Mathf.Max(0f, Vector3.Distance(transform.position, _lastKnown) - (since * KillerTopSpeed * 0.5f));
        }
    }

    private Vector3 EyeFor(StanceKind stance)
    {
        // The eye sits at 1.5 m standing, 0.8 m crouched and 0.3 m crawling.
        return transform.position + (Vector3.up * (stance == StanceKind.Stand ? 1.5f
            : stance == StanceKind.Crouch ? 0.8f
            : 0.3f));
    }

    private void Sense()
    {
        Vector3 eye = EyeFor(Stance);
        // With no killer eye, it is placed 1000 m overhead, outside any range shorter than that.
        Vector3 killerEye = BotIntel.HasEyes ? BotIntel.EyePosition : eye + (Vector3.up * 1000f);
        Vector3 to = killerEye - eye;
        float gap = to.magnitude;
        float killerSpeed = BotIntel.KillerSpeed;
        // Full hearing range for a fast killer (over 2.5 m/s), 60% above 0.4 m/s, 20% when it is
        // almost still.
        _heard = gap <= Tuning.Bots.HearRange * (killerSpeed > 2.5f ? 1f : killerSpeed > 0.4f ? 0.6f : 0.2f);

        _seen = false;
        // A glance looks all round: when hearing the killer, when it is under 3 m away, or on a
        // timer that runs faster while it is remembered. Otherwise sight covers about 75° either
        // side of forward (dot 0.25).
        bool glance = _heard || gap < 3f || Time.time >= _glanceAt;
        if (glance)
        {
            _glanceAt = Time.time + (KillerKnown ? Random.Range(0.6f, 1.2f) : Random.Range(1f, 2.5f));
        }
        if (gap <= Tuning.Bots.SightRange && gap > 0.01f
            && (glance || Vector3.Dot(transform.forward, to / gap) >= 0.25f))
        {
            _seen = !Physics.Linecast(eye, killerEye, SightMask, QueryTriggerInteraction.Ignore);
        }

        if (_seen || _heard)
        {
            _lastKnown = killerEye;
            _lastNoticed = Time.time;
            _killerVelocity = BotIntel.KillerVelocity;
            BotIntel.Report(killerEye, _killerVelocity);
        }
        else if (BotIntel.ReportedAt > _lastNoticed && Time.time - BotIntel.ReportedAt >= 1f)
        {
            _lastKnown = BotIntel.ReportedPosition;
            _killerVelocity = BotIntel.ReportedVelocity;
            _lastNoticed = BotIntel.ReportedAt;
        }
        if (_seen)
        {
            _seenAt = Time.time;
            // The killer's facing is kept for SpotTime.
            _killerLook = BotIntel.EyeForward;
        }

        // Fallen heads in sight are remembered, so they can be fetched later.
        foreach (PlayerDeathHead fallenHead in FallenHeads())
        {
            if (_headsSeen.Contains(fallenHead)) continue;
            Vector3 fallenGap = fallenHead.transform.position - eye;
            float fallenDistance = fallenGap.magnitude;
            if (fallenDistance > Tuning.Bots.SightRange || fallenDistance < 0.01f) continue;
            if (!glance && Vector3.Dot(transform.forward, fallenGap / fallenDistance) < 0.25f) continue;
            // The line stops 0.4 m short, so the head's own collider does not block it.
            if (Physics.Linecast(eye, eye + (fallenGap / fallenDistance * Mathf.Max(0f, fallenDistance - 0.4f)), SightMask,
                QueryTriggerInteraction.Ignore))
            {
                continue;
            }
            _headsSeen.Add(fallenHead);
            DebugNote("sees the head of " + fallenHead.playerAvatar.playerName);
        }
        // Heads that are gone or no longer triggered are forgotten.
        _headsSeen.RemoveWhere(head => head == null || !head.triggered);

        NoticeEyes(eye, glance);
    }

    /// <summary>
    /// How long the killer, looking the way it last looked, would take to spot this one in the
    /// given stance: at once or never while standing, longer the lower and further away it is.
    /// </summary>
    private float SpotTime(StanceKind stance)
    {
        Vector3 gaze = EyeFor(stance) - _lastKnown;
        float gap = gaze.magnitude;
        if (gap < 0.01f) return 0f;
        float aim = Mathf.Clamp01(Vector3.Dot(_killerLook, gaze / gap));
        if (stance == StanceKind.Stand || KillerRoomRules.CannotHideAt(transform.position))
        {
            // Nothing to fall back on: seen as soon as the killer is pointed this way.
            return aim > 0.35f ? 0f : float.PositiveInfinity;
        }

        // Crouching or crawling: seen once the aim and closeness have charged up past the threshold.
        Tuning.VisionValues v = Tuning.Vision;
        if (gap >= v.ProximityRange) return float.PositiveInfinity;
        float proximity = Mathf.Pow(1f - (gap / v.ProximityRange), 2f);
        float rate = (v.ChargePerSecond * aim * aim * proximity) - v.DecayPerSecond;
        if (rate <= 0f) return float.PositiveInfinity;
        // Example with range 10, gap 5, charge 4, aim 1 and decay 0.5: proximity 0.25, rate 0.5,
        // so a threshold of 1 takes 2 s.
        return (stance == StanceKind.Crawl ? v.CrawlThreshold : v.CrouchThreshold) / rate;
    }

    private Vector3 _killerVelocity;

    /// <summary>
    /// Whether the killer is moving towards this one.
    /// </summary>
    private bool KillerApproaching
    {
        get
        {
            Vector3 towards = transform.position - _lastKnown;
            towards.y = 0f;
            // Approaching means a speed over 0.8 m/s with its heading within about 53° (dot 0.6)
            // of the flat line to the bot.
            return _killerVelocity.magnitude > 0.8f
                && towards.sqrMagnitude > 0.01f
                && Vector3.Dot(_killerVelocity.normalized, towards.normalized) > 0.6f;
        }
    }

    /// <summary>
    /// The nearest bomber head or monster close enough to run from.
    /// </summary>
    private bool NearestBang(out Vector3 position)
    {
        position = default;
        float best = float.MaxValue;
        foreach (var (candidate, shrinking) in _bangs)
        {
            float gap = Vector3.Distance(candidate, transform.position);
            // Bombers marked as shrinking count within 10 m, everything else within 7 m. The
            // nearest one wins.
            if (gap < (shrinking ? RunWithinMetres : 7f) && gap < best)
            {
                best = gap;
                position = candidate;
            }
        }
        return best < float.MaxValue;
    }
}
