/*
 * Behave is the per-frame body that Update calls. It handles walking by hand off the navmesh,
 * knockback, a think (Sense then Decide) every 0.15–0.25 s, Act for the current mode, stuck
 * detection, stamina, and agent speed and height. Act turns the mode into a wanted stance, a
 * sprint flag and destinations sent through GoTo. The final stretch into a hide spot is walked by
 * moving the transform with the agent disabled, and the agent is warped back on when the bot
 * leaves. TryPath is the shared route query: it fills the static Corners buffer that PathRisk then
 * reads.
 */
using UnityEngine;
using UnityEngine.AI;

namespace Hunted;

internal partial class Bot
{
    /// <summary>
    /// _offMesh means the agent is disabled and the transform is moved directly; _sliding tells
    /// Update to animate that movement.
    /// </summary>
    private bool _offMesh, _sliding;
    private Vector3 _offMeshEntry, _offMeshSpot;
    /// <summary>
    /// A latch with hysteresis, toggled in Jog.
    /// </summary>
    private bool _jogging;
    /// <summary>
    /// Whether the current flight has picked a route yet.
    /// </summary>
    private bool _routed;
    /// <summary>
    /// The reachable spot next to the extraction point that the bot actually walks to.
    /// </summary>
    private Vector3 _pointWalk;
    private Vector3? _restSpot;
    /// <summary>
    /// What this one was last carrying, so it is favoured when looking for something to pick up again.
    /// </summary>
    private ValuableObject? _reclaim;
    /// <summary>
    /// A point the bot got stuck going to is skipped by FindPoint for 20 s.
    /// </summary>
    private ExtractionPoint? _avoidPoint;
    private float _avoidUntil;
    private Vector3 _progressFrom;
    private float _progressAt;
    private int _stuck;
    private float _scanYaw, _scanAt;
    private const float RunWithinMetres = 10f;

    private void ActOffMesh()
    {
        bool hiding = _mode == Mode.Hide;
        // Off the navmesh the bot always crawls.
        _wanted = StanceKind.Crawl;
        if (hiding && _settled)
        {
            Watch();
            return;
        }

        // Walked by hand: into the hiding spot, or back out to where the navmesh was left.
        Vector3 goal = hiding ? _offMeshSpot : _offMeshEntry;
        // Crawls in at half walking speed and comes out at 0.8 of it.
        float speed = WalkSpeed * (hiding ? 0.5f : 0.8f);
        transform.position = Vector3.MoveTowards(transform.position, goal, speed * Time.deltaTime);
        Vector3 look = goal - transform.position;
        look.y = 0f;
        if (look.sqrMagnitude > 0.01f)
        {
            transform.rotation = Quaternion.RotateTowards(transform.rotation,
                Quaternion.LookRotation(look), 360f * Time.deltaTime);
        }
        _sliding = true;
        // Keeps moving until within 5 cm (0.0025 squared).
        if ((transform.position - goal).sqrMagnitude > 0.0025f) return;

        _sliding = false;
        if (hiding)
        {
            SettleIn();
            return;
        }
        // Leaving the hide spot: the agent is re-enabled and warped to where it was left, so
        // pathing resumes from there.
        _offMesh = false;
        _agent!.enabled = true;
        _agent.Warp(goal);
    }

    private bool RouteHolds()
    {
        // The route still holds if the current destination is reachable and its risk at running
        // speed stays under 10. Note that this overwrites the shared path buffers.
        return _agent != null && _agent.hasPath && TryPath(_agent.destination, out int corners, out _)
            && PathRisk(corners, RunSpeed) < 10f;
    }

    private StanceKind WorkStance()
    {
        if (Boosted) return StanceKind.Stand;
        if (_seen) return StanceKind.Crouch;
        if (KillerDistance < 14f)
        {
            // Within an estimated 14 m, the bot stands only when urgency is full and the last
            // known position is more than 10 m away; otherwise it crouches.
            return BotIntel.Urgency >= 1f && Vector3.Distance(transform.position, _lastKnown) > RunWithinMetres
                ? StanceKind.Stand
                : StanceKind.Crouch;
        }
        return StanceKind.Stand;
    }

    private void Behave()
    {
        if (_offMesh)
        {
            // Knockback is discarded while walking by hand.
            _knock = Vector3.zero;
            if (!Tuning.Bots.Moves || _agent == null) return;
            if (Time.time >= _thinkAt)
            {
                _thinkAt = Time.time + Random.Range(0.15f, 0.25f);
                Sense();
                Decide();
            }
            ActOffMesh();
            // Off the navmesh there is no sprinting, so stamina only recovers.
            _stamina = Mathf.Min(StaminaSeconds, _stamina + (Time.deltaTime * StaminaRecovery));
            return;
        }

        if (_knock.sqrMagnitude > 0.01f)
        {
            if (_agent != null && _agent.isOnNavMesh)
            {
                // Agent.Move keeps the shove on the navmesh; without navmesh the transform is
                // moved directly.
                _agent.Move(_knock * Time.deltaTime);
            }
            else
            {
                transform.position += _knock * Time.deltaTime;
            }
            // Decays by a factor of 6·dt per frame: at 60 fps about 10% is lost each frame.
            _knock = Vector3.Lerp(_knock, Vector3.zero, 6f * Time.deltaTime);
        }

        bool moves = Tuning.Bots.Moves && _agent != null && _agent.isOnNavMesh;
        // A bot not on the navmesh neither thinks nor updates stamina here.
        if (!moves) return;
        _agent!.enabled = true;
        _agent.isStopped = false;

        if (Time.time >= _thinkAt)
        {
            _thinkAt = Time.time + Random.Range(0.15f, 0.25f);
            Sense();
            Decide();
        }
        Act();
        CheckProgress();

        // Stamina: full while boosted, drained by sprinting, recovered otherwise.
        bool boosted = Time.time < BoostUntil;
        if (boosted)
        {
            _stamina = StaminaSeconds;
        }
        else
        {
            if (_sprinting)
            {
                // Sprinting drains one stamina-second per second, and the sprint stops at zero.
                _stamina = Mathf.Max(0f, _stamina - Time.deltaTime);
                if (_stamina <= 0f)
                {
                    _sprinting = false;
                    DebugNote("is out of stamina and can only walk");
                }
            }
            else
            {
                _stamina = Mathf.Min(StaminaSeconds, _stamina + (Time.deltaTime * StaminaRecovery));
            }
        }

        StanceKind want = (StanceKind)Mathf.Max((int)_wanted, (int)_forced);
        // With a walking speed of 2, crawling is 0.7 and crouching 1.2. Carrying multiplies any of
        // these by 0.85.
        float speed = want == StanceKind.Crawl ? WalkSpeed * 0.35f
            : want == StanceKind.Crouch ? WalkSpeed * 0.6f
            : _sprinting ? RunSpeed : WalkSpeed;
        if (_carrying != null) speed *= 0.85f;
        _agent.speed = speed;
        // The agent gets lower in crouch and crawl, so it can path under obstacles.
        _agent.height = want == StanceKind.Stand ? 1.7f : 0.9f;
    }

    private void Act()
    {
        float now = Time.time;
        bool boosted = now < BoostUntil;
        float distance = KillerKnown ? Vector3.Distance(transform.position, _lastKnown) : float.PositiveInfinity;

        switch (_mode)
        {
            case Mode.Flee:
                _wanted = StanceKind.Stand;
                // Sprints while boosted, or with stamina left and a recent threat: fleeing a bang,
                // seen within 3 s, or killer under 12 m away.
                _sprinting = boosted || (_stamina > 0f && (_fleeingBang || now - _seenAt < 3f || distance < 12f));
                if (InTruck && ExtractionState.TrucksOpen && !_fleeingBang)
                {
                    StartRest();
                    break;
                }
                // Due every 2 s. Once arrived, the check may come up to 1.5 s early, because &&
                // binds tighter than ||.
                if (now >= _repathAt || Arrived(1.5f) && now >= _repathAt - 1.5f)
                {
                    _repathAt = now + 2f;
                    // Keeps the current route unless none was chosen yet, it was reached, or
                    // RouteHolds rejects it.
                    if (!_routed || Arrived(1.5f) || !RouteHolds())
                    {
                        _routed = true;
                        GoTo(PickRoute(run: true));
                    }
                }
                break;

            case Mode.Hide:
                _sprinting = false;
                if (_spot == null) { SetMode(Mode.Idle, 0.2f); break; }
                if (_settled)
                {
                    _wanted = StanceKind.Crawl;
                    _agent!.ResetPath();
                    Watch();
                    break;
                }
                _wanted = _seen && distance >= RunWithinMetres ? StanceKind.Crouch : StanceKind.Stand;
                // In C#, | binds tighter than &&, so this reads: standing, with stamina left, and
                // (killer within 15 m or boosted).
                _sprinting = _wanted == StanceKind.Stand && _stamina > 0f && distance < RunWithinMetres + 5f | boosted;
                if (Arrived(0.4f))
                {
                    _agent!.ResetPath();
                    // Within 0.3 m of the spot the bot settles where it stands; otherwise it walks
                    // the rest by hand.
                    if (Vector3.Distance(transform.position, _spot!.Position) < 0.3f)
                    {
                        _wanted = StanceKind.Crawl;
                        SettleIn();
                    }
                    else
                    {
                        // The last stretch is off the navmesh, so it is walked by hand.
                        _offMeshEntry = transform.position;
                        _offMeshSpot = _spot!.Position;
                        _agent!.enabled = false;
                        _offMesh = true;
                    }
                }
                break;

            case Mode.Idle:
                _sprinting = false;
                _wanted = WorkStance();
                // The path is cleared every frame, so Idle stays put until ChooseTask sets a new
                // mode.
                _agent!.ResetPath();
                Watch();
                if (now >= _modeUntil) ChooseTask();
                break;

            case Mode.Wander:
                _wanted = WorkStance();
                _sprinting = false;
                // A wander ends at its destination or after its 25 s timer, followed by a short
                // idle.
                if (Arrived(1f) || now >= _modeUntil)
                {
                    SetMode(Mode.Idle, Random.Range(1f, 2.5f));
                }
                break;

            case Mode.Scavenge:
                _wanted = WorkStance();
                Jog(distance);
                ScavengeLogic();
                break;

            case Mode.Deliver:
                _wanted = WorkStance();
                Jog(distance);
                DeliverLogic();
                break;

            case Mode.Escape:
                _wanted = WorkStance();
                Jog(distance);
                EscapeLogic();
                break;

            case Mode.FetchHead:
                _wanted = WorkStance();
                Jog(distance);
                FetchHeadLogic();
                break;

            case Mode.BringHead:
                _wanted = WorkStance();
                Jog(distance);
                BringHeadLogic();
                break;

            case Mode.Rest:
                _wanted = StanceKind.Stand;
                if (!InTruck)
                {
                    // Leaving the truck area sends the bot back to Escape.
                    SetMode(Mode.Escape, 180f);
                }
                else if (_restSpot.HasValue && !Arrived(0.4f))
                {
                    // Without a rest spot, or once there, the bot stands and watches.
                    _sprinting = _stamina > 0f && distance < 12f;
                    if (now >= _repathAt)
                    {
                        _repathAt = now + 1f;
                        GoTo(_restSpot!.Value);
                    }
                }
                else
                {
                    _sprinting = false;
                    _agent!.ResetPath();
                    Watch();
                }
                break;
        }
    }

    /// <summary>
    /// Jogging on errands while stamina lasts, unless the killer is close.
    /// </summary>
    private void Jog(float distance)
    {
        if (Boosted)
        {
            _sprinting = _wanted == StanceKind.Stand;
            return;
        }
        bool urgent = BotIntel.Urgency >= 1f;
        // Example with 10 s of stamina: jogging starts at 9 s and stops at 5 s, or at 1.5 s when
        // urgent.
        if (_stamina >= StaminaSeconds * 0.9f) _jogging = true;
        else if (_stamina <= StaminaSeconds * (urgent ? 0.15f : 0.5f)) _jogging = false;
        // Sprints only standing, only when urgent or the killer is over 25 m away, and only with
        // more than 6 m of path left.
        _sprinting = _jogging && _wanted == StanceKind.Stand
            && (urgent || distance > 25f) && _agent != null
            && _agent.remainingDistance > 6f;
    }

    private void Watch()
    {
        // A random look direction is re-picked every 1–2.5 s; a remembered killer position
        // overrides it.
        if (Time.time >= _scanAt)
        {
            _scanAt = Time.time + Random.Range(1f, 2.5f);
            _scanYaw = Random.Range(0f, 360f);
        }
        Vector3 look = KillerKnown ? _lastKnown - transform.position
            : Quaternion.Euler(0f, _scanYaw, 0f) * Vector3.forward;
        look.y = 0f;
        if (look.sqrMagnitude > 0.01f)
        {
            transform.rotation = Quaternion.RotateTowards(transform.rotation,
                Quaternion.LookRotation(look), 180f * Time.deltaTime);
        }
    }

    private void CheckProgress()
    {
        if (Time.time < _progressAt) return;
        // Checked every 2 s. Moving less than 0.4 m (0.16 squared) with more than 1 m of path left
        // counts as no progress.
        _progressAt = Time.time + 2f;

        bool moved = (transform.position - _progressFrom).sqrMagnitude > 0.16f;
        _progressFrom = transform.position;
        bool stuckPath = !moved && _agent != null && _agent.hasPath && !_agent.pathPending
            && _agent.remainingDistance > 1f;
        if (!stuckPath)
        {
            _stuck = 0;
            return;
        }

        _stuck++;
        _repathAt = 0f;
        // The first failure only clears the path so the mode repaths; the second in a row abandons
        // the errand. Modes not listed below just reset the count.
        _agent!.ResetPath();
        if (_stuck < 2) return;
        _stuck = 0;

        DebugNote("is stuck and gives up on this");
        switch (_mode)
        {
            case Mode.Scavenge:
                // FindValuable excludes skipped valuables from then on.
                if (_target != null) _skipped.Add(_target);
                _target = null;
                SetMode(Mode.Idle, 0.2f);
                break;
            case Mode.Deliver:
                _avoidPoint = _point;
                _avoidUntil = Time.time + 20f;
                _point = null;
                SetMode(Mode.Idle, 0.2f);
                break;
            case Mode.FetchHead:
                // Forgotten until Sense sees the head again.
                if (_targetHead != null) _headsSeen.Remove(_targetHead);
                _targetHead = null;
                SetMode(Mode.Idle, 0.2f);
                break;
            case Mode.Hide:
                // Marked bad so FindHideSpot never offers it again, then another spot is sought.
                if (_spot != null) _badSpots.Add(_spot);
                StartHide();
                break;
        }
    }

    // ---- world queries ----

    /// <summary>
    /// Whether the agent can get to <paramref name="destination"/> along a complete navmesh route,
    /// and the route's corners and length if it can.
    /// </summary>
    private bool TryPath(Vector3 destination, out int corners, out float length, float reach = 2.5f)
    {
        corners = 0;
        length = 0f;
        // The destination is snapped to navmesh within reach, and the route must be complete from
        // the bot's current position. Corners stays valid only until the next TryPath call by any
        // bot.
        if (_agent == null || !_agent.isOnNavMesh
            || !NavMesh.SamplePosition(destination, out NavMeshHit hit, reach, NavMesh.AllAreas))
        {
            return false;
        }
        _scratch ??= new NavMeshPath();
        if (!NavMesh.CalculatePath(transform.position, hit.position, NavMesh.AllAreas, _scratch!)
            || _scratch!.status != NavMeshPathStatus.PathComplete)
        {
            return false;
        }
        corners = _scratch!.GetCornersNonAlloc(Corners);
        for (int i = 1; i < corners; i++)
        {
            length += Vector3.Distance(Corners[i - 1], Corners[i]);
        }
        return true;
    }

    /// <summary>
    /// Returns -1 when no complete path exists.
    /// </summary>
    private float PathLength(Vector3 destination) => TryPath(destination, out _, out float length) ? length : -1f;
}
