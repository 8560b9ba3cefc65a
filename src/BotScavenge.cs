/*
 * The valuable and escape errands. FindValuable picks a target, ScavengeLogic walks to it and
 * picks it up, CarryValuable keeps it in front of the bot each frame through BotCarry, and
 * FindPoint with WalkSpotOf choose where to deliver it. DeliverLogic then drops it in the
 * extraction zone. DropCarried is where every release goes through: it restores collisions and
 * remembers the item for reclaiming. Once the trucks are open, EscapeLogic and GoToTruck reach a
 * truck, and StartRest with FindSpotInTruck settles the bot deep inside it.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace Hunted;

internal partial class Bot
{
    // ---- what there is and how long it takes to get ----

    private bool FindValuable(out ValuableObject valuable, out float walk)
    {
        valuable = null!;
        walk = 0f;
        Vector3 origin = transform.position;
        // The return leg is measured to the best extraction point, or to the bot's own position
        // when there is none.
        Vector3 goal = FindPoint(out ExtractionPoint? nearPoint, out _)
            ? nearPoint!.transform.position
            : origin;
        bool killerKnown = KillerKnown;
        // A cheap pre-filter: value per straight-line trip (to it, on to the goal, plus 15 m).
        // Example: $1000 that is 10 m away and 20 m short of the goal scores 1000/45 ≈ 22. Only
        // the top 10 get real paths.
        var candidates = Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None)
            .Where(v => v != null && v.isActiveAndEnabled
                && !_skipped.Contains(v) && !Claimed(v)
                && v.dollarValueCurrent > 0f
                && !v.committedToExtraction
                && v.physGrabObject != null
                && !v.physGrabObject.grabbed && v.physGrabObject.playerGrabbing.Count == 0
                // Not already in a truck or at an extraction point.
                && (v.roomVolumeCheck == null
                    || !v.roomVolumeCheck.CurrentRooms.Any(r => r != null && (r.Truck || r.Extraction))))
            .Select(v => (valuable: v, value: v.dollarValueCurrent
                / (Vector3.Distance(v.transform.position, origin)
                    + Vector3.Distance(v.transform.position, goal) + 15f)))
            .OrderByDescending(c => c.value).Take(10).ToList();

        float best = float.MinValue;
        foreach (var (candidate, _) in candidates)
        {
            Vector3 at = candidate.transform.position;
            if (!TryPath(at, out int corners, out float length)) continue;
            // Rescored with the navmesh length in place of the straight line out.
            float score = candidate.dollarValueCurrent / (length + Vector3.Distance(at, goal) + 15f);
            // Example: a path risk of 40 divides the score by 3 at urgency 0, but only by 1.6 at
            // urgency 1.
            score /= 1f + (PathRisk(corners, WalkSpeed) * 0.05f * (1f - (BotIntel.Urgency * 0.7f)));
            // The item this bot dropped last is strongly favoured for picking up again.
            if (candidate == _reclaim) score *= 3f;
            if (KillerRoomRules.CannotHideAt(at)) score *= 0.05f;  // nowhere to hide while grabbing it
            if (killerKnown && Vector3.Distance(at, _lastKnown) < 12f) score *= 0.2f;
            foreach (Bot other in All)
            {
                if (other != this && other != null && Vector3.Distance(other.transform.position, at) < 8f)
                {
                    // Each other bot within 8 m cuts the score by 40%.
                    score *= 0.6f;  // somebody is already there
                }
            }
            if (score > best)
            {
                best = score;
                valuable = candidate;
                walk = length;
            }
        }
        // False when no candidate had a complete path.
        return valuable != null;
    }

    /// <summary>
    /// Another bot has already picked this up, or is already walking over to it:
    /// that is one trip, not two.
    /// </summary>
    private bool Claimed(ValuableObject valuable)
    {
        return All.Any(b => b != this && (b._target == valuable || b._carrying == valuable));
    }

    private bool FindPoint(out ExtractionPoint? point, out float length)
    {
        point = null;
        length = 0f;
        float best = float.MinValue;
        // Kept at least 1, so the fullness ratio never divides by zero.
        int goal = Mathf.Max(1, ExtractionState.Goal);
        foreach (ExtractionPoint candidate in ExtractionPoints.Get())
        {
            if (candidate == null || candidate.currentState != ExtractionPoint.State.Active || candidate.extractionArea == null) continue;
            if (candidate == _avoidPoint && Time.time < _avoidUntil) continue;
            if (!WalkSpotOf(candidate, out Vector3 spot, out int corners, out float walk)) continue;

            int haul = ExtractionPatches.HaulAt(candidate);
            // For the point this bot already heads to, loads in transit are not counted at all.
            int coming = candidate == _point ? 0 : InTransit(candidate);
            // Example: $300 of a $1000 goal, a 20 m walk and no risk score 18 − 8 = 10.
            float score = (60f * Mathf.Clamp01((float)haul / goal)) - (0.4f * walk) - PathRisk(corners, WalkSpeed);
            // A point that is already full, or will be with the loads in transit, is heavily
            // penalised but not excluded.
            if (haul + coming >= goal) score -= 80f;  // already full, or about to be
            if (KillerKnown && Vector3.Distance(spot, _lastKnown) < 15f)
            {
                // Near the killer the penalty is 60, shrinking to 18 at full urgency.
                score -= 60f * (1f - (BotIntel.Urgency * 0.7f));
            }
            if (score > best)
            {
                best = score;
                point = candidate;
                length = walk;
            }
        }
        return point != null;
    }

    private bool WalkSpotOf(ExtractionPoint point, out Vector3 spot, out int corners, out float length)
    {
        // Tried in order: the safety spawn, the point, then its area, each snapped within 5 m. The
        // first complete path wins.
        var tries = new List<Vector3>();
        if (point.safetySpawn != null)
        {
            tries.Add(point.safetySpawn.position);
        }
        tries.Add(point.transform.position);
        if (point.extractionArea != null)
        {
            tries.Add(point.extractionArea.transform.position);
        }
        foreach (Vector3 candidate in tries)
        {
            if (TryPath(candidate, out corners, out length, 5f))
            {
                spot = candidate;
                return true;
            }
        }
        spot = default;
        corners = 0;
        length = 0f;
        if (LoggedPoints.Add(point))
        {
            Hunted.Logger.LogWarning($"{Name} finds no way to the extraction point at {point.transform.position}: " +
                $"from {transform.position}, tried {string.Join(", ", tries)}.");
        }
        return false;
    }

    private void IgnoreBody(ValuableObject valuable, bool ignore)
    {
        if (Avatar == null) return;
        // Toggles collisions between every collider of the valuable and both avatar colliders.
        foreach (Collider body in valuable.GetComponentsInChildren<Collider>())
        {
            if (Avatar!.playerCollider != null)
            {
                Physics.IgnoreCollision(body, Avatar!.playerCollider, ignore);
            }
            if (Avatar!.playerAvatarCollision != null && Avatar!.playerAvatarCollision!.Collider != null)
            {
                Physics.IgnoreCollision(body, Avatar!.playerAvatarCollision!.Collider, ignore);
            }
        }
    }

    private void PickUp(ValuableObject valuable)
    {
        // Not grabbed through the game's grab system; CarryValuable moves it every frame instead.
        _carrying = valuable;
        // While carried, it does not push against this avatar.
        IgnoreBody(valuable, ignore: true);
        Hunted.Logger.LogDebug($"{Name} picked up a valuable (${valuable.dollarValueCurrent:0}).");
    }

    private void DropCarried(Vector3? at = null, bool keepHead = false)
    {
        // The head goes too unless keepHead. A null drop position leaves placement to
        // BotCarry.LetGo.
        if (!keepHead)
        {
            DropHead();
        }
        ValuableObject? valuable = _carrying;
        _carrying = null;
        if (valuable == null) return;

        // Remembered so FindValuable favours picking it back up.
        _reclaim = valuable;
        if (valuable!.physGrabObject != null)
        {
            BotCarry.LetGo(valuable!.physGrabObject!, at);
        }
        IgnoreBody(valuable!, ignore: false);
    }

    /// <summary>
    /// Keeps the carried valuable in front of this bot (<see cref="BotCarry.HoldAt"/>).
    /// </summary>
    private void CarryValuable()
    {
        ValuableObject? valuable = _carrying;
        if (valuable == null) return;

        bool taken = valuable!.physGrabObject != null && valuable!.physGrabObject!.grabbed;
        // A player grabbing it, or a missing Rigidbody, ends the carry.
        if (valuable!.GetComponent<Rigidbody>() == null || taken)
        {
            Hunted.Logger.LogDebug($"{Name} lost its valuable (somebody took it).");
            DropCarried();
            return;
        }
        if (valuable!.physGrabObject != null)
        {
            // Held 0.7 m ahead, 1 m up while standing and 0.5 m up otherwise.
            BotCarry.HoldAt(valuable!.physGrabObject!, transform.position + transform.forward * 0.7f
                + (Vector3.up * (Stance == StanceKind.Stand ? 1f : 0.5f)));
        }
    }

    private void ScavengeLogic()
    {
        ValuableObject? target = _target;
        if (target == null || !target.isActiveAndEnabled || target.physGrabObject == null
            || target.physGrabObject.grabbed || Time.time >= _modeUntil)
        {
            if (target != null && Time.time >= _modeUntil)
            {
                // Only a timeout blacklists the target; losing it to a grab does not.
                _skipped.Add(target);
            }
            _target = null;
            SetMode(Mode.Idle, 0.3f);
            return;
        }
        Vector3 gap = target.transform.position - transform.position;
        gap.y = 0f;
        // Picked up within 2 m horizontally and 2.2 m vertically.
        if (gap.magnitude < 2f && Mathf.Abs(target.transform.position.y - transform.position.y) < 2.2f)
        {
            PickUp(target);
            _target = null;
            // It is carried now, so no longer something to reclaim.
            _reclaim = null;
            SetMode(Mode.Idle, 0.2f);
            return;
        }
        if (Time.time >= _repathAt)
        {
            _repathAt = Time.time + 1f;
            GoTo(target.transform.position);
        }
    }

    private void DeliverLogic()
    {
        ExtractionPoint? point = _point;
        if (_carrying == null || point == null || point.extractionArea == null
            || point.currentState != ExtractionPoint.State.Active || Time.time >= _modeUntil)
        {
            if (_carrying != null && Time.time >= _modeUntil)
            {
                Hunted.Logger.LogDebug($"{Name} ran out of time delivering: " +
                    $"{Vector3.Distance(transform.position, point != null ? point.transform.position : transform.position):0} m from the point, " +
                    $"path {(_agent != null && _agent.isOnNavMesh ? _agent.pathStatus.ToString() : "none")}.");
            }
            _point = null;
            SetMode(Mode.Idle, 0.3f);
            return;
        }
        Vector3 drop = ExtractionPatches.DropSpotOf(point);
        Vector3 there = _pointWalk - transform.position;
        there.y = 0f;
        // Delivered once a point 0.5 m above the feet is in the zone, or once within 3 m of the
        // walk spot with the agent arrived.
        if (ExtractionPatches.InZone(point, transform.position + (Vector3.up * 0.5f))
            || (there.magnitude < 3f && Arrived(0.6f)))
        {
            Hunted.Logger.LogInfo($"{Name} brought a valuable (${_carrying.dollarValueCurrent:0}) to an extraction point " +
                $"(${ExtractionPatches.HaulAt(point)} of ${ExtractionState.Goal} there).");
            // Scattered up to 0.7 m around the drop spot, so deliveries do not land in one stack.
            Vector2 jitter = Random.insideUnitCircle * 0.7f;
            DropCarried(drop + new Vector3(jitter.x, 0f, jitter.y), keepHead: true);
            _reclaim = null;
            _point = null;
            SetMode(Mode.Idle, 0.3f);
            return;
        }
        if (Time.time >= _repathAt)
        {
            _repathAt = Time.time + 1f;
            GoTo(_pointWalk);
        }
    }

    private void EscapeLogic()
    {
        if (InTruck)
        {
            DebugNote("reached the truck");
            StartRest();
            return;
        }
        GoToTruck();
    }

    private void StartRest()
    {
        Vector3? spot = FindSpotInTruck();
        // A timer of a million seconds means Rest never ends by time; only leaving the truck ends
        // it.
        SetMode(Mode.Rest, 1e6f);
        _agent!.ResetPath();
        _restSpot = spot;
        if (spot.HasValue)
        {
            Hunted.Logger.LogDebug($"{Name} goes to the back of the truck, {Vector3.Distance(transform.position, spot.Value):0.0} m further in.");
        }
    }

    /// <summary>
    /// A free spot inside the truck, as far along the navmesh from here as possible.
    /// </summary>
    private Vector3? FindSpotInTruck()
    {
        // The search box covers the colliders of every truck room the avatar is in.
        List<RoomVolume> rooms = Avatar!.RoomVolumeCheck.CurrentRooms.Where(r => r != null && r.Truck).ToList();
        List<Collider> colliders = rooms.SelectMany(r => r.GetComponentsInChildren<Collider>(true)).ToList();
        if (colliders.Count == 0)
        {
            return null;
        }
        Bounds bounds = colliders[0].bounds;
        foreach (Collider collider in colliders)
        {
            bounds.Encapsulate(collider.bounds);
        }

        Vector3 here = transform.position;
        var spots = new List<Vector3>();
        for (float x = bounds.min.x; x <= bounds.max.x; x += 0.75f)
        {
            for (float z = bounds.min.z; z <= bounds.max.z; z += 0.75f)
            {
                // A 0.75 m grid: each cell needs navmesh within 0.5 m and within 1.5 m of the
                // bot's height.
                if (!NavMesh.SamplePosition(new Vector3(x, here.y, z), out NavMeshHit hit, 0.5f, NavMesh.AllAreas)
                    || Mathf.Abs(hit.position.y - here.y) > 1.5f)
                {
                    continue;
                }
                Vector3 inside = hit.position + (Vector3.up * 0.5f);
                // Non-convex mesh colliders are tested by their bounds; other colliders count as
                // containing the point when ClosestPoint lands within 0.1 m of it. Cells within
                // 1.2 m of another bot's rest spot are excluded.
                if (colliders.Any(c => c is MeshCollider { convex: false }
                        ? c.bounds.Contains(inside)
                        : (c.ClosestPoint(inside) - inside).sqrMagnitude < 0.01f)
                    && !All.Any(b => b != this && b != null && b._restSpot.HasValue
                        && Vector3.Distance(b._restSpot.Value, hit.position) < 1.2f))
                {
                    spots.Add(hit.position);
                }
            }
        }

        Vector3? best = null;
        // Starts at 1, so spots less than 1 m of path away are never chosen. Only the 8 farthest
        // in a straight line get paths.
        float longest = 1f;
        foreach (Vector3 spot in spots.OrderByDescending(s => Vector3.Distance(s, here)).Take(8))
        {
            if (TryPath(spot, out _, out float length, 0.5f) && length > longest)
            {
                longest = length;
                best = spot;
            }
        }
        return best;
    }

    private void GoToTruck()
    {
        if (Time.time < _repathAt) return;
        // Re-chosen every 2 s. If no truck point is reachable, the bot keeps its current path.
        _repathAt = Time.time + 2f;
        List<LevelPoint>? points = LevelGenerator.Instance != null ? LevelGenerator.Instance.LevelPathPoints : null;
        if (points == null) return;

        float best = float.MinValue;
        Vector3? target = null;
        foreach (LevelPoint point in points)
        {
            if (point == null || !point.Truck || !TryPath(point.transform.position, out int corners, out float length)) continue;
            float score = -length - PathRisk(corners, WalkSpeed);
            // Truck points within 10 m of the killer lose 40.
            if (KillerKnown && Vector3.Distance(point.transform.position, _lastKnown) < RunWithinMetres)
            {
                score -= 40f;
            }
            if (score > best)
            {
                best = score;
                target = point.transform.position;
            }
        }
        if (target.HasValue)
        {
            GoTo(target.Value);
        }
    }
}
