/*
 * Choosing what to do and where to go. ChooseTask runs when Idle ends and ranks errands: a carried
 * head, a head to fetch, escape once the trucks are open, delivering, scavenging, then wandering.
 * FindHideSpot chooses among the shared hiding spots, and Arrived and GoTo wrap the agent. The
 * head errand runs from FindHead through StartFetchHead and FetchHeadLogic to BringHeadLogic, with
 * CarryHead and DropHead holding and releasing the head through BotCarry. NoticeEyes finds planted
 * eyes in view, keeps one in sight for a while, then faces it and destroys it after a delay.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace Hunted;

internal partial class Bot
{
    /// <summary>
    /// Spots this bot got stuck reaching; FindHideSpot never offers them again.
    /// </summary>
    private readonly HashSet<BotHideSpots.Spot> _badSpots = new();

    private BotHideSpots.Spot? FindHideSpot()
    {
        Vector3 here = transform.position;
        bool known = KillerKnown;
        // The pre-filter keeps spots within 40 m (1600 squared), at least 7 m from the killer and
        // not claimed by another bot. They are ranked by kind value minus distance, plus half the
        // distance from the killer up to 30, and the top 8 get paths.
        List<BotHideSpots.Spot> candidates = BotHideSpots.Spots
            .Where(s => !_badSpots.Contains(s)
                && (s.Position - here).sqrMagnitude < 1600f
                && !(known && Vector3.Distance(s.Position, _lastKnown) < 7f)
                && !All.Any(b => b != this && b != null && b._spot == s))
            .OrderByDescending(s => KindValue(s.Kind) - Vector3.Distance(s.Position, here)
                + (known ? Mathf.Min(30f, Vector3.Distance(s.Position, _lastKnown)) * 0.5f : 0f))
            .Take(8)
            .ToList();

        BotHideSpots.Spot? best = null;
        float bestScore = float.MinValue;
        foreach (BotHideSpots.Spot spot in candidates)
        {
            // Routes longer than 45 m are dropped.
            if (!TryPath(spot.Entry, out int corners, out float length) || length > 45f) continue;
            // Example: furniture 10 m of path away, no risk, killer 20 m from it and out of its
            // sight: 30 − 7 + 10 + 30 = 63.
            float score = KindValue(spot.Kind) - PathRisk(corners, RunSpeed) - (0.7f * length);
            if (known)
            {
                score += Mathf.Min(30f, Vector3.Distance(spot.Position, _lastKnown)) * 0.5f;
                if (!InKillerSight(spot.Position)) score += 30f;
            }
            if (score > bestScore)
            {
                bestScore = score;
                best = spot;
            }
        }
        return best;
    }

    private static float KindValue(BotHideSpots.Kind kind) => kind switch
    {
        BotHideSpots.Kind.GameHidingVolume => 40f,
        BotHideSpots.Kind.UnderFurniture => 30f,
        _ => 5f,
    };

    private bool Arrived(float within)
    {
        // Having no path at all also counts as arrived.
        return _agent != null && _agent.isOnNavMesh && !_agent.pathPending
            && (!_agent.hasPath || _agent.remainingDistance <= within);
    }

    private void GoTo(Vector3 point)
    {
        if (_agent != null && _agent.isOnNavMesh)
        {
            // Snaps the destination within 2.5 m; if there is no navmesh near it, the raw point is
            // sent. Off the navmesh nothing happens.
            if (NavMesh.SamplePosition(point, out NavMeshHit hit, 2.5f, NavMesh.AllAreas))
            {
                _agent.SetDestination(hit.position);
            }
            else
            {
                _agent.SetDestination(point);
            }
        }
    }

    private void ChooseTask()
    {
        // A head already carried is taken in above all else.
        if (_carriedHead != null)
        {
            SetMode(Mode.BringHead, 90f);
            return;
        }
        // Heads come before money.
        if (_carrying == null && FindHead(out PlayerDeathHead head))
        {
            StartFetchHead(head);
            return;
        }
        // Once the trucks are open, getting into one is all that is left to do.
        if (ExtractionState.TrucksOpen)
        {
            SetMode(Mode.Escape, 180f);
            return;
        }
        if (Tuning.Bots.Scavenges)
        {
            if (_carrying != null && FindPoint(out ExtractionPoint? near, out float back))
            {
                _point = near;
                _pointWalk = WalkSpotOf(near!, out Vector3 spot, out _, out _) ? spot : near!.transform.position;
                // Time budget: 2.5 times the walking time plus 15 s. Example: 40 m at 2 m/s gives
                // 65 s.
                SetMode(Mode.Deliver, (back / WalkSpeed * 2.5f) + 15f);
                DebugNote($"takes ${_carrying!.dollarValueCurrent:0} to an extraction point {back:0} m away " +
                    $"(${ExtractionPatches.HaulAt(near!)} of ${ExtractionState.Goal} there)");
                return;
            }
            if (_carrying == null && FindValuable(out ValuableObject valuable, out float walk))
            {
                _target = valuable;
                SetMode(Mode.Scavenge, (walk / WalkSpeed * 2.5f) + 15f);
                return;
            }
        }
        // When nothing else applies, the bot wanders for up to 25 s along a walking route.
        SetMode(Mode.Wander, 25f);
        GoTo(PickRoute(false));
    }

    // ---- heads ----

    private static IEnumerable<PlayerDeathHead> FallenHeads()
    {
        foreach (PlayerAvatar avatar in SemiFunc.PlayerGetList())
        {
            // The killer's own head is never a target.
            if (avatar != null && !KillerRole.IsKiller(avatar) && avatar.playerDeathHead != null && avatar.playerDeathHead.triggered)
            {
                yield return avatar.playerDeathHead;
            }
        }
    }

    /// <summary>
    /// Already at an extraction point, or in a truck once the trucks are open.
    /// </summary>
    private static bool WhereItBelongs(PlayerDeathHead head)
    {
        return head.roomVolumeCheck != null
            && (head.roomVolumeCheck.inExtractionPoint || ExtractionState.TrucksOpen && head.roomVolumeCheck.inTruck);
    }

    private bool FindHead(out PlayerDeathHead head)
    {
        head = null!;
        float best = float.MaxValue;
        foreach (PlayerDeathHead candidate in _headsSeen)
        {
            if (candidate == null || !candidate.triggered) continue;
            // Skipped if another bot is going for it or carrying it, or if a player holds it.
            if (All.Any(b => b != this && b != null && (b._targetHead == candidate || b._carriedHead == candidate))) continue;
            Vector3 at = candidate.transform.position;
            if (candidate.physGrabObject != null
                && (candidate.physGrabObject.grabbed || candidate.physGrabObject.playerGrabbing.Count > 0))
            {
                continue;
            }
            // Heads within 10 m of where the killer was noticed in the last 8 s are left alone,
            // unless urgency is full.
            if (KillerKnown && Time.time - _lastNoticed < 8f && Vector3.Distance(at, _lastKnown) < RunWithinMetres
                && BotIntel.Urgency < 1f)
            {
                continue;  // too close to where the killer just was
            }
            // The head with the shortest complete path wins; heads already at a point, or in an
            // open truck, are skipped.
            if (WhereItBelongs(candidate) || !TryPath(at, out _, out float length) || length >= best) continue;
            best = length;
            head = candidate;
        }
        return head != null;
    }

    private void StartFetchHead(PlayerDeathHead head)
    {
        _target = null;
        // Set before SetMode, which keeps _targetHead only when switching to FetchHead.
        _targetHead = head;
        SetMode(Mode.FetchHead, 60f);
        DebugNote("goes for the head of " + head.playerAvatar.playerName);
    }

    /// <summary>
    /// Walks to the head and picks it up when it is in reach. Anyone else getting to it first
    /// ends the errand.
    /// </summary>
    private void FetchHeadLogic()
    {
        PlayerDeathHead? head = _targetHead;
        if (head == null || !head.triggered || Time.time >= _modeUntil
            || head.physGrabObject != null && head.physGrabObject.grabbed)
        {
            _targetHead = null;
            SetMode(Mode.Idle, 0.2f);
            return;
        }
        // Close enough to pick it up.
        if (Vector3.Distance(head.transform.position, transform.position + (Vector3.up * 0.3f)) < 1.6f)
        {
            _carriedHead = head;
            _targetHead = null;
            SetMode(Mode.BringHead, 90f);
            Hunted.Logger.LogInfo($"{Name} picked up the head of {head.playerAvatar.playerName}.");
            return;
        }
        if (Time.time >= _repathAt)
        {
            _repathAt = Time.time + 1f;
            GoTo(head.transform.position);
        }
    }

    /// <summary>
    /// Takes the carried head to a truck once the trucks are open, and otherwise to the best
    /// extraction point.
    /// </summary>
    private void BringHeadLogic()
    {
        PlayerDeathHead? head = _carriedHead;
        if (head == null || Time.time >= _modeUntil)
        {
            DropHead();
            _point = null;
            SetMode(Mode.Idle, 0.2f);
            return;
        }
        // With the trucks open the head goes to a truck and is dropped there, not at a point.
        if (ExtractionState.TrucksOpen)
        {
            _point = null;
            if (InTruck)
            {
                Hunted.Logger.LogInfo($"{Name} brought the head of {head.playerAvatar.playerName} to a truck.");
                DropHead();
                SetMode(Mode.Idle, 0.2f);
            }
            else
            {
                GoToTruck();
            }
            return;
        }
        // The point must still exist and still be taking deliveries.
        if (_point == null || _point.currentState != ExtractionPoint.State.Active)
        {
            // The point is re-chosen when it is missing or no longer active; with none available,
            // the bot heads for a truck instead.
            if (!FindPoint(out ExtractionPoint? near, out float length))
            {
                DebugNote("has nowhere to take the head of " + head.playerAvatar.playerName);
                GoToTruck();
                return;
            }
            _point = near;
            _pointWalk = WalkSpotOf(near!, out Vector3 spot, out _, out _) ? spot : near!.transform.position;
            _repathAt = 0f;
        }
        Vector3 there = _pointWalk - transform.position;
        there.y = 0f;
        // _point is non-null here, since it was set just above when missing.
        if (ExtractionPatches.InZone(_point, transform.position + (Vector3.up * 0.5f))
            || (there.magnitude < 3f && Arrived(0.6f)))
        {
            Hunted.Logger.LogInfo($"{Name} brought the head of {head.playerAvatar.playerName} to an extraction point.");
            Vector2 jitter = Random.insideUnitCircle * 0.7f;
            DropHead(ExtractionPatches.DropSpotOf(_point!) + new Vector3(jitter.x, 0f, jitter.y));
            _point = null;
            SetMode(Mode.Idle, 0.2f);
        }
        else if (Time.time >= _repathAt)
        {
            _repathAt = Time.time + 1f;
            GoTo(_pointWalk);
        }
    }

    /// <summary>
    /// Keeps the carried head in front of this bot (<see cref="BotCarry.HoldAt"/>).
    /// </summary>
    private void CarryHead()
    {
        PlayerDeathHead? head = _carriedHead;
        if (head == null) return;
        PhysGrabObject? grab = head!.physGrabObject;
        // A head that is no longer triggered, or has no grab object, is forgotten without a drop.
        if (!head.triggered || grab == null)
        {
            _carriedHead = null;
            return;
        }
        if (grab!.grabbed)
        {
            // A player grabbed it; it is theirs now.
            DropHead();
            return;
        }
        // Held 0.6 m ahead, at the same heights as a valuable.
        BotCarry.HoldAt(grab!, transform.position + (transform.forward * 0.6f)
            + (Vector3.up * (Stance == StanceKind.Stand ? 1f : 0.5f)));
    }

    private void DropHead(Vector3? at = null)
    {
        PlayerDeathHead? head = _carriedHead;
        // Cleared before releasing, so CarryHead stops holding it at once.
        _carriedHead = null;
        if (head != null && head!.physGrabObject != null)
        {
            BotCarry.LetGo(head!.physGrabObject!, at);
        }
    }

    // ---- planted eyes ----

    /// <summary>
    /// A planted eye this bot has noticed and is about to destroy.
    /// </summary>
    private PlantedEye? _eyeSpotted;
    /// <summary>
    /// When the noticed eye gets destroyed.
    /// </summary>
    private float _eyeTouchAt;
    private PlantedEye? _eyeGlimpsed;
    /// <summary>
    /// The glimpsed eye and how long it has been in view; the eye is noticed after a random 0.6–1.4
    /// times the configured time.
    /// </summary>
    private float _eyeGlimpsedSince, _eyeNoticeAfter;

    private void NoticeEyes(Vector3 eye, bool glance)
    {
        // Planted eyes exist only while Everseer is current.
        if (!Everseer.IsCurrent)
        {
            _eyeSpotted = null;
            return;
        }
        if (_eyeSpotted == null)
        {
            PlantedEye? near = null;
            foreach (PlantedEye candidate in PlantedEyes.All)
            {
                Vector3 gap = candidate.Centre - eye;
                float distance = gap.magnitude;
                if (distance > Tuning.Everseer.BotEyeNoticeRange || distance < 0.01f) continue;
                // Needs to be within about 53° of forward (dot 0.6), and the aimed ray must reach
                // that eye first.
                if (Vector3.Dot(transform.forward, gap / distance) < 0.6f) continue;
                if (PlantedEyes.Aimed(eye, gap / distance, distance + 1f) != candidate) continue;
                near = candidate;
                break;
            }
            // Only one kept in view for a moment is noticed.
            if (near != _eyeGlimpsed)
            {
                _eyeGlimpsed = near;
                _eyeGlimpsedSince = Time.time;
                _eyeNoticeAfter = Random.Range(Tuning.Everseer.BotEyeNoticeSeconds * 0.6f, Tuning.Everseer.BotEyeNoticeSeconds * 1.4f);
            }
            if (near == null || Time.time - _eyeGlimpsedSince < _eyeNoticeAfter) return;
            _eyeSpotted = near;
            _eyeGlimpsed = null;
            // Destroyed 0.4–1 s plus the configured hold time after being noticed.
            _eyeTouchAt = Time.time + Random.Range(0.4f, 1f) + HuntedConfig.EyeHoldSeconds.Value;
            DebugNote("notices a planted eye");
            return;
        }

        Vector3 onIt = _eyeSpotted.Centre - eye;
        // Losing line of sight to it drops the eye; noticing it again starts over.
        if (onIt.sqrMagnitude > 0.0001f
            && PlantedEyes.Aimed(eye, onIt.normalized, onIt.magnitude + 1f) != _eyeSpotted)
        {
            _eyeSpotted = null;  // lost it
            return;
        }
        Vector3 flat = new(onIt.x, 0f, onIt.z);
        if (flat.sqrMagnitude > 0.01f)
        {
            // Snaps to face it each think while waiting.
            transform.rotation = Quaternion.LookRotation(flat);
        }
        if (Time.time < _eyeTouchAt) return;

        // Checked once more at the moment it is touched.
        PlantedEye touched = _eyeSpotted;
        _eyeSpotted = null;
        Vector3 again = touched.Centre - eye;
        if (again.sqrMagnitude < 0.0001f) return;
        // Checked again when touched: the eye must still be the first thing hit.
        if (PlantedEyes.Aimed(eye, again.normalized, again.magnitude + 1f) != touched) return;
        Vector3 face = new(again.x, 0f, again.z);
        if (face.sqrMagnitude > 0.01f)
        {
            transform.rotation = Quaternion.LookRotation(face);
        }
        PlantedEyes.Destroy(touched.Id);
        DebugNote("destroys a planted eye");
    }
}
