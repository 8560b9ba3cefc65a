/*
 * Decide is the threat brain, run every 0.15–0.25 s right after Sense. It rebuilds the list of
 * bombers and monsters and then reacts in fixed priority order. A nearby bomber or monster causes
 * a flight. Being visible causes a flight, with the load dropped if the killer is close. An active
 * boost is spent on getting away. After those checks comes the mode's own logic. A flight ends in
 * a hide or in Idle. A hide ends when its timer runs out. Work modes switch to Escape when the
 * trucks open, react to being seen, go for a known head, or flee or hide on hearing the killer
 * close. StartFlee, StartHide and SettleIn set up the modes that Act and ActOffMesh then carry
 * out.
 */
using UnityEngine;

namespace Hunted;

internal partial class Bot
{
    /// <summary>
    /// Refreshed by Sense on every think.
    /// </summary>
    private bool _seen, _heard;
    /// <summary>
    /// Until this time, the bot treats itself as possibly visible to the killer.
    /// </summary>
    private float _spottedUntil;
    private Vector3 _dangerBang;
    private bool _fleeingBang;
    private BotHideSpots.Spot? _spot;
    /// <summary>
    /// True once the bot is lying in its hide spot. Act and ActOffMesh then only watch.
    /// </summary>
    private bool _settled;

    private void Decide()
    {
        float now = Time.time;

        // Bomber heads and monsters are dangers of their own.
        Banger.CollectThreats(_bangs);
        if (EnemyDirector.instance != null)
        {
            foreach (EnemyParent parent in EnemyDirector.instance.enemiesSpawned)
            {
                if (parent != null && parent.Spawned && parent.Enemy != null && parent.Enemy.CenterTransform != null
                    && parent.GetComponentInChildren<BangerTag>(true) == null)
                {
                    _bangs.Add((parent.Enemy.CenterTransform.position, false));
                }
            }
        }

        // A bomber or a monster comes first, because neither waits where you stand.
        if (NearestBang(out Vector3 bang))
        {
            _dangerBang = bang;
            _fleeingBang = true;
            if (_mode != Mode.Flee)
            {
                DebugNote("runs from a bomber head or monster");
                StartFlee(3f);
            }
            else
            {
                // Already fleeing: the flight is extended to at least 1 s from now and never
                // shortened.
                _modeUntil = Mathf.Max(_modeUntil, now + 1f);
            }
            return;
        }
        // Kept through the rest of a flight from a bomber or monster, so its end knows what it ran from.
        if (_mode != Mode.Flee) _fleeingBang = false;

        // A resting bot in the truck reacts to nothing but bombers and monsters.
        if (_mode == Mode.Rest) return;

        // Infinite when the killer is not remembered, so every distance test below fails.
        float distance = KillerKnown ? Vector3.Distance(transform.position, _lastKnown) : float.PositiveInfinity;

        // Being hurt reveals you to the killer for a little while even if you cannot see it now.
        if (now - _hurtAt < Tuning.Vision.HitRevealSeconds)
        {
            _spottedUntil = now + 3f;
        }

        if (_seen)
        {
            float time = SpotTime(Stance);
            // Marked spotted if the killer would see this stance almost at once (under 0.4 s). It
            // is also marked spotted if the killer is within 10 m, except for a bot already
            // settled in a hide spot.
            if (time < 0.4f || (distance < RunWithinMetres && (_mode != Mode.Hide || !_settled)))
            {
                _spottedUntil = now + 3f;
            }
        }

        // Example: last seen 1.5 s ago, killer 20 m away, spotted window open for 1 s more: the
        // bot is visible and flees.
        bool visibleNow = now < _spottedUntil && (_seen || now - _seenAt < 2f || distance < RunWithinMetres);
        if (visibleNow)
        {
            if (_mode != Mode.Flee)
            {
                DebugNote("was spotted and runs");
                StartFlee(5f);
            }
            else
            {
                _modeUntil = Mathf.Max(_modeUntil, now + 2f);
            }

            if (_carrying != null || _carriedHead != null)
            {
                // The load is dropped only when the killer is within 10 m; further off, the bot
                // keeps it while running.
                if (distance < RunWithinMetres) DropCarried();
            }
            return;
        }

        // It has the boost, and the killer is close enough to run down: it uses it.
        if (Boosted && distance < 30f && _mode != Mode.Flee && _mode != Mode.Escape)
        {
            DebugNote("uses its boost to get away");
            StartFlee(BoostLeft);
            return;
        }

        switch (_mode)
        {
            case Mode.Flee:
                // Returning keeps the flight alive without checking its timer.
                if (Boosted && distance < 35f) return;  // keep running until it is used up
                if (now >= _modeUntil && now - _seenAt > 2f)
                {
                    // A flight turns into a hide only if the killer is under 14 m away and was
                    // noticed within 5 s, the flight was not from a bomber or monster, and urgency
                    // is below 1.
                    if (distance < 14f && now - _lastNoticed < 5f && !_fleeingBang && BotIntel.Urgency < 1f)
                    {
                        StartHide();
                    }
                    else
                    {
                        SetMode(Mode.Idle, 0.2f);
                    }
                }
                break;

            case Mode.Hide:
                // Even crawling would be seen within 3 s, so the bot counts as spotted; the
                // visible check on the next think turns this into a flight.
                if (_seen && SpotTime(StanceKind.Crawl) < 3f)
                {
                    _spottedUntil = now + 3f;
                    break;
                }
                // Hearing the killer within 8 m keeps the bot hidden for at least 2 s more.
                if (_heard && distance < 8f && BotIntel.Urgency < 1f)
                {
                    _modeUntil = Mathf.Max(_modeUntil, now + 2f);
                }

                if (now >= _modeUntil) SetMode(Mode.Idle, 0.2f);
                break;

            default:
                // Once the trucks are open, getting into one beats everything but a head still to fetch.
                if (ExtractionState.TrucksOpen && _mode != Mode.Escape && _mode != Mode.FetchHead
                    && _mode != Mode.BringHead && !FindHead(out _))
                {
                    // Keeps a carried head, so BringHead can still take it to a truck. After
                    // switching, the checks below still run in this same call.
                    DropCarried(keepHead: true);
                    _reclaim = null;
                    _target = null;
                    _point = null;
                    SetMode(Mode.Escape, 180f);
                }
                if (_seen)
                {
                    // Crouching holds for now if it would take the killer over 3 s to spot. The
                    // exception is a killer approaching within 14 m. WorkStance already crouches a
                    // seen bot.
                    if (SpotTime(StanceKind.Crouch) > 3f && !(KillerApproaching && distance < 14f))
                    {
                        return;  // crouching is enough for a moment
                    }
                    if (SpotTime(StanceKind.Crawl) > 3f)
                    {
                        DebugNote("makes for cover");
                        StartHide();
                        return;
                    }
                    _spottedUntil = now + 3f;
                    return;
                }
                if ((_mode == Mode.Scavenge || _mode == Mode.Wander || _mode == Mode.Idle)
                    && _carrying == null && _carriedHead == null && FindHead(out PlayerDeathHead head))
                {
                    StartFetchHead(head);
                    return;
                }
                // Within 12 m of the end of a delivery, hearing the killer no longer sends the bot
                // to hide, so the delivery gets finished.
                bool deliverAhead = _mode == Mode.Deliver && _agent != null && _agent.isOnNavMesh && _agent.remainingDistance < 12f;
                if (_heard && KillerApproaching && distance < 8f)
                {
                    DebugNote("hears the killer right behind it");
                    StartFlee(4f);
                }
                else if (_heard && KillerApproaching && distance < 12f && BotIntel.Urgency < 1f && !deliverAhead)
                {
                    DebugNote("hears the killer coming");
                    StartHide();
                }
                break;
        }
    }

    private void StartFlee(float seconds)
    {
        SetMode(Mode.Flee, seconds);
        _settled = false;
        // Clearing _routed makes the first Act of the flight pick a fresh route.
        _routed = false;
        _target = null;
    }

    private void StartHide()
    {
        BotHideSpots.Spot? spot = FindHideSpot();
        if (spot == null)
        {
            DebugNote("finds nowhere to hide and keeps moving");
            StartFlee(3f);
            return;
        }
        SetMode(Mode.Hide, 60f);
        DropCarried();
        _target = null;
        _spot = spot;
        _settled = false;
        // Heads for the navmesh entry. Act takes the last stretch to the spot itself off-mesh.
        GoTo(spot!.Entry);
        DebugNote($"goes to hide ({spot.Kind}, {Vector3.Distance(transform.position, spot.Position):0} m away)");
    }

    private void SettleIn()
    {
        _settled = true;
        _sliding = false;
        // Stays for the configured time on average, but only a fraction as long when things are urgent.
        _modeUntil = Time.time + (Random.Range(0.7f, 1.3f) * Tuning.Bots.HideSeconds * Mathf.Lerp(1f, 0.3f, BotIntel.Urgency));
    }
}
