/*
 * Each bot is a separate "mind" GameObject that carries its own NavMeshAgent. Every frame, Update
 * reads the agent's position and velocity and pushes them, with a stance, into the borrowed
 * PlayerAvatar through BotAvatar.Drive. Attach creates a mind and registers it in the static All
 * list, which every bot reads to share out targets and to spread out. Reset destroys all minds and
 * clears the shared BotIntel, BotHideSpots and BotCarry state. Tick advances those shared systems
 * only while at least one mind exists. A dead, disabled or tumbling avatar makes the mind go down;
 * when the avatar recovers, the mind rejoins the navmesh at the avatar's position.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace Hunted;

/// <summary>
/// A bot survivor: drives an out-of-the-way PlayerAvatar with the game's own animation, two-state
/// stamina, a memory of the killer, and a list of things to do.
/// </summary>
internal partial class Bot : MonoBehaviour
{
    /// <summary>
    /// Every live mind. Other bots scan it to avoid claiming the same valuable, head, hide spot or
    /// rest spot, and to count loads in transit. Destroyed entries are pruned in Tick.
    /// </summary>
    internal static readonly List<Bot> All = new();

    internal PlayerAvatar? Avatar { get; private set; }
    internal int Slot { get; private set; }
    /// <summary>
    /// The fallback name is one-based: slot 0 reads "Bot 1".
    /// </summary>
    internal string Name => Avatar != null ? Avatar!.playerName : $"Bot {Slot + 1}";
    /// <summary>
    /// Dereferences Avatar with the null-forgiving operator, so it must only be read while Avatar
    /// is set.
    /// </summary>
    private bool InTruck => Avatar!.RoomVolumeCheck != null && Avatar!.RoomVolumeCheck!.inTruck;
    /// <summary>
    /// The stance actually applied: the higher of what behaviour wants and what the ceiling forces.
    /// </summary>
    internal StanceKind Stance { get; private set; } = StanceKind.Stand;

    private NavMeshAgent? _agent;
    private float _stamina = 5f;
    private float _coverTimer;
    private Mode _mode = Mode.Idle;
    private float _modeUntil;
    private float _repathAt;
    /// <summary>
    /// Starts 100 s in the past, so the killer counts as unknown at start for any memory time up to
    /// 100 s.
    /// </summary>
    private float _lastNoticed = -100f;
    /// <summary>
    /// Combined by taking the larger enum value, which relies on the order Stand &lt; Crouch &lt;
    /// Crawl.
    /// </summary>
    private StanceKind _wanted = StanceKind.Stand, _forced = StanceKind.Stand;
    private bool _sprinting;
    /// <summary>
    /// A shove velocity. Behave applies it and decays it each frame.
    /// </summary>
    private Vector3 _knock;
    private bool _down;
    private bool _moving;

    private Vector3 _lastKnown;
    private ValuableObject? _target, _carrying;
    private ExtractionPoint? _point;
    private float _noteAt;
    private readonly HashSet<ValuableObject> _skipped = new();
    /// <summary>
    /// Threat positions, rebuilt on each Decide. The flag selects the flee radius in NearestBang:
    /// 10 m when set, 7 m otherwise.
    /// </summary>
    private readonly List<(Vector3 position, bool shrinking)> _bangs = new();
    /// <summary>
    /// Shared by every bot. Each TryPath overwrites it, together with the static Corners buffer.
    /// </summary>
    private static NavMeshPath? _scratch;
    private static int _sightMask;
    private PlayerDeathHead? _targetHead, _carriedHead;
    private readonly HashSet<PlayerDeathHead> _headsSeen = new();
    private float _thinkAt, _glanceAt;

    /// <summary>
    /// Built lazily, with 0 meaning not yet computed: vision-obstructing layers minus the Player
    /// layer, so bodies never block a sight line.
    /// </summary>
    private static int SightMask => _sightMask != 0 ? _sightMask
        : _sightMask = (int)SemiFunc.LayerMaskGetVisionObstruct() & ~LayerMask.GetMask("Player");
    private bool Alive => Avatar != null && !Avatar!.deadSet && !Avatar!.isDisabled;
    private float BoostUntil => BotAvatar.BoostUntil(Slot);

    internal static Bot Attach(PlayerAvatar avatar, int slot)
    {
        var go = new GameObject($"Hunted Bot {slot + 1} Mind");
        go.transform.SetPositionAndRotation(avatar.clientPosition, avatar.clientRotation);

        // Avatar and Slot are set before Join, because Join reads Slot for the avoidance priority.
        var bot = go.AddComponent<Bot>();
        bot.Avatar = avatar;
        bot.Slot = slot;
        bot._stamina = StaminaSeconds;

        // The first ChooseTask runs once this 1.5 s idle ends.
        bot.SetMode(Mode.Idle, 1.5f);
        bot.Join(avatar.clientPosition);
        All.Add(bot);
        return bot;
    }

    /// <summary>
    /// Destroys the minds and forgets what the bots shared.
    /// </summary>
    internal static void Reset()
    {
        foreach (Bot bot in All)
        {
            // Destroyed Unity objects compare equal to null, so entries already destroyed are
            // skipped.
            if (bot != null)
            {
                Object.Destroy(bot.gameObject);
            }
        }
        All.Clear();
        BotIntel.Reset();
        BotHideSpots.Reset();
        BotCarry.Reset();
    }

    internal static void Tick()
    {
        // Prunes minds that destroyed themselves in Update once their avatar was gone.
        All.RemoveAll(bot => bot == null);
        if (All.Count == 0)
        {
            return;
        }
        BotIntel.Tick(Time.deltaTime);
        BotHideSpots.Tick();
        BotCarry.Tick();
    }

    /// <summary>
    /// Every mode change clears the repath timer, so the new mode paths on its first Act. _spot
    /// survives only into Hide and _targetHead only into FetchHead, so callers must set those after
    /// or before this call accordingly.
    /// </summary>
    private void SetMode(Mode mode, float seconds)
    {
        _mode = mode;
        _modeUntil = Time.time + seconds;
        _repathAt = 0f;
        if (mode != Mode.Hide)
        {
            _spot = null;
        }
        _restSpot = null;
        if (mode != Mode.FetchHead)
        {
            _targetHead = null;
        }
        _wanted = StanceKind.Stand;
    }

    private void DebugNote(string what)
    {
        // At most one note per bot every 3 s; notes in between are dropped, not queued.
        if (Time.time < _noteAt)
        {
            return;
        }
        _noteAt = Time.time + 3f;
        Hunted.Logger.LogDebug($"{Name} {what}.");
    }

    // ---- taking the game's avatar's place ----

    private void Join(Vector3 at)
    {
        // With movement off, no agent is created and the bot stays where it is.
        if (!Tuning.Bots.Moves)
        {
            return;
        }
        // Snaps onto navmesh within 4 m; if there is none, the raw position is used.
        if (NavMesh.SamplePosition(at, out NavMeshHit hit, 4f, NavMesh.AllAreas))
        {
            at = hit.position;
        }

        transform.position = at;
        if (_agent == null)
        {
            // Added while inactive, so the agent is set up before it first runs.
            gameObject.SetActive(false);
            _agent = gameObject.AddComponent<NavMeshAgent>();
            _agent.radius = 0.3f;
            _agent.height = 1.7f;
            _agent.acceleration = 14f;
            _agent.angularSpeed = 480f;
            _agent.obstacleAvoidanceType = ObstacleAvoidanceType.LowQualityObstacleAvoidance;
            // Slot 0 gets 30 and slot 1 gets 38. Lower numbers win avoidance in Unity, so later
            // slots give way to earlier ones.
            _agent.avoidancePriority = 30 + (Slot * 8);
            gameObject.SetActive(true);
        }
        // Re-enabled here because GoDown disables it.
        _agent.enabled = true;
        _agent.Warp(at);
    }

    // ---- senses ----

    internal void OnHurt()
    {
        _hurtAt = Time.time;
        // A hit taken within 6 m of the killer's eye reveals the killer's position, as if the bot
        // had noticed it.
        if (BotIntel.HasEyes && Vector3.Distance(BotIntel.EyePosition, transform.position) < 6f)
        {
            _lastKnown = BotIntel.EyePosition;
            _lastNoticed = Time.time;
        }
        if (Tuning.Bots.Moves && _mode != Mode.Flee)
        {
            StartFlee(4f);
        }
    }

    internal void Knock(Vector3 force) => _knock = Vector3.ClampMagnitude(force, 6f);

    // ---- the avatar we drive ----

    private void Update()
    {
        // Without an avatar the mind destroys itself; Tick removes it from All afterwards.
        if (Avatar == null)
        {
            Object.Destroy(gameObject);
            return;
        }

        if (!Alive || Avatar!.isTumbling)
        {
            // Goes down only once, then does nothing until the avatar is alive and upright again.
            if (!_down)
            {
                GoDown();
            }
            return;
        }
        if (_down)
        {
            _down = false;
            // On recovery, takes the avatar's yaw and position and idles briefly before choosing a
            // task.
            transform.rotation = Quaternion.Euler(0f, Avatar!.clientRotation.eulerAngles.y, 0f);
            Join(Avatar!.clientPosition);
            SetMode(Mode.Idle, 0.5f);
        }

        _coverTimer -= Time.deltaTime;
        if (_coverTimer <= 0f)
        {
            _coverTimer = 0.2f;
            // Re-probed every 0.2 s with an upward ray from 0.1 m, up to 1.9 m. A hit under 0.85 m
            // forces Crawl, any other hit forces Crouch. For example, a table top 1.2 m up forces
            // Crouch.
            _forced = Physics.Raycast(transform.position + (Vector3.up * 0.1f), Vector3.up,
                out RaycastHit crouchHit, 1.9f, SightMask, QueryTriggerInteraction.Ignore)
                ? (crouchHit.distance < 0.85f ? StanceKind.Crawl : StanceKind.Crouch)
                : StanceKind.Stand;
        }

        // Cleared every frame; Behave sets it again if the mode wants to sprint.
        _sprinting = false;
        Behave();

        Stance = (StanceKind)Mathf.Max((int)_wanted, (int)_forced);

        bool onMesh = _agent != null && _agent.enabled && _agent.isOnNavMesh;
        Vector3 world = onMesh ? _agent!.velocity : Vector3.zero;
        // Counts as moving while sliding by hand, or when the agent speed exceeds 0.2 m/s (0.04
        // squared).
        _moving = _sliding || world.sqrMagnitude > 0.04f;

        CarryValuable();
        CarryHead();
        // Sprint animation only while actually moving and standing. Velocity is passed in local
        // space.
        BotAvatar.Drive(Avatar!, transform.position, transform.rotation, Stance, _moving,
            _sprinting && _moving && Stance == StanceKind.Stand, transform.InverseTransformDirection(world));
    }

    private void GoDown()
    {
        _down = true;
        // Drops both the valuable and any head, then pins the avatar at its current client pose.
        DropCarried();
        _knock = Vector3.zero;
        _offMesh = false;
        _sliding = false;
        _moving = false;
        BotAvatar.Drive(Avatar!, Avatar!.clientPosition, Avatar!.clientRotation, Stance, false, false, Vector3.zero);
        _target = null;
        _point = null;
        if (_agent != null)
        {
            if (_agent.enabled && _agent.isOnNavMesh)
            {
                _agent.ResetPath();
            }
            _agent.enabled = false;
        }
    }

    private void OnDestroy() => DropCarried();

    /// <summary>
    /// Sums the dollar value that every bot, this one included, is carrying to the given point,
    /// truncated to whole dollars.
    /// </summary>
    private static int InTransit(ExtractionPoint point)
    {
        float total = 0f;
        foreach (Bot other in All)
        {
            if (other != null && other._carrying != null && other._point == point)
            {
                total += other._carrying!.dollarValueCurrent;
            }
        }
        return (int)total;
    }

    /// <summary>
    /// Holds up to 64 path corners; GetCornersNonAlloc fills no more than that.
    /// </summary>
    private static readonly Vector3[] Corners = new Vector3[64];
    /// <summary>
    /// Not cleared by Reset, so each point's warning appears only once per process.
    /// </summary>
    private static readonly HashSet<ExtractionPoint> LoggedPoints = new();

    private enum Mode
    {
        Idle,
        Wander,
        Scavenge,
        Deliver,
        Flee,
        Hide,
        Escape,
        Rest,
        FetchHead,
        BringHead,
    }

    /// <summary>
    /// The order is significant: higher values are lower stances and win the max in Update.
    /// </summary>
    internal enum StanceKind
    {
        Stand,
        Crouch,
        Crawl,
    }
}
