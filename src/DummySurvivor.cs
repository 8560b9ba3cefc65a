/*
 * Spawns a local physics capsule that a lone killer can carry, and keeps it only while the debug
 * switch and mode conditions hold. Tick, called from outside, creates it through Spawn, removes it
 * through Reset, and respawns it after a fall below -30. Each frame, Update runs CarryLogic. Every
 * 0.2 s it also casts upward and switches between the crouching and tumbled sizes through Apply.
 * Current holds the one shared instance.
 */
using System.Linq;
using UnityEngine;

namespace Hunted;

// The single-player dummy survivor: a body that lets the killer play a round alone.
//
// It is a separate object and moves nothing of the player's.
//
// SPAWN SPOT: a fixed point ahead of the player's camera, dropped to the ground below it.
internal class DummySurvivor : MonoBehaviour
{
    internal static DummySurvivor? Current { get; private set; }

    internal bool Crouching => true;

    internal bool Tumbling { get; private set; }

    /// <summary>
    /// Aims at roughly mid-body: 0.5 above the feet for the 0.9-tall crouching collider, 0.2 for
    /// the 0.4-tall tumbled one.
    /// </summary>
    internal Vector3 TargetPosition
    {
        get { return transform.position + Vector3.up * (Tumbling ? 0.2f : 0.5f); }
    }

    private Rigidbody _body = null!;
    private CapsuleCollider _collider = null!;
    private Transform _visual = null!;
    private Renderer _renderer = null!;
    private bool _carried;
    private float _carryDistance = 2f;
    private float _coverTimer;

    internal static void Reset()
    {
        // Destroy takes effect at the end of the frame, but Current is cleared at once, so the
        // Spawn that follows in Tick creates a new body.
        if (Current != null)
            GameObject.Destroy(Current.gameObject);
        Current = null;
    }

    internal static void Tick()
    {
        // Only alone, as the killer, in the killer mode, once the level is generated.
        var want = DebugToggles.DummySurvivor &&
                   KillerRole.PlayerCountForMode == 1 &&
                   KillerRole.ModeActive &&
                   KillerRole.LocalIsKiller &&
                   LevelGenerator.Instance != null &&
                   LevelGenerator.Instance.Generated;

        if (!want)
        {
            if (Current != null)
                Reset();
            return;
        }

        if (Current == null)
        {
            Spawn();
            return;
        }

        // A body outside the level geometry keeps falling, and this catches it and places a fresh
        // one ahead of the player.
        if (Current.transform.position.y < -30f)
        {
            Hunted.Logger.LogDebug($"The dummy survivor fell out of the map and is brought back.");
            Reset();
            Spawn();
        }
    }

    // A fixed spot ahead of the player's camera.
    private static void Spawn()
    {
        var player = PlayerController.instance;
        var camera = CameraUtils.Instance != null ? CameraUtils.Instance.MainCamera : null;
        if (player == null || camera == null)
            return;

        // Flattening the camera direction keeps the spot 3 m ahead horizontally even when the
        // player looks up or down.
        var forward = Vector3.ProjectOnPlane(camera.transform.forward, Vector3.up).normalized;
        var position = player.transform.position + forward * 3f + Vector3.up * 1.5f;
        Vector3 ground;
        // The ray starts 1.5 m up and searches 6 m down. Ground is 5 cm above the hit, and with no
        // hit, 2 m ahead at the player's foot height is used.
        if (Physics.Raycast(position, Vector3.down, out var hit, 6f, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore))
            ground = hit.point + Vector3.up * 0.05f;
        else
            ground = player.transform.position + forward * 2f;

        var container = new GameObject("Hunted Dummy Survivor");
        container.transform.position = ground;

        var dummy = container.AddComponent<DummySurvivor>();
        dummy.Build();
        Current = dummy;

        Hunted.Logger.LogInfo($"Dummy survivor placed at {ground}: stow the weapon, look at it and hold the grab button to carry it.");
    }

    private void Build()
    {
        _body = gameObject.AddComponent<Rigidbody>();
        _body.mass = 20f;
        _body.constraints = RigidbodyConstraints.FreezeRotation;
        _body.interpolation = RigidbodyInterpolation.Interpolate;

        _collider = gameObject.AddComponent<CapsuleCollider>();
        _collider.radius = 0.25f;

        var look = GameObject.CreatePrimitive(PrimitiveType.Capsule);
        look.name = "Look";
        // Only the root CapsuleCollider takes part in physics and raycasts; the mesh child just
        // shows the shape.
        Destroy(look.GetComponent<Collider>());
        look.transform.SetParent(transform, false);
        _visual = look.transform;
        _renderer = look.GetComponent<Renderer>();
        _renderer.material.color = new Color(0.2f, 0.9f, 0.3f);
        _renderer.forceRenderingOff = true;
        _renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

        Apply(false);
    }

    private void Apply(bool tumbled)
    {
        Tumbling = tumbled;
        var h = tumbled ? 0.4f : 0.9f;
        var r = tumbled ? 0.2f : 0.25f;
        _collider.height = h;
        // Centering at half height keeps the capsule's bottom at the root, so the root stays at
        // the feet; crouching h 0.9 gives center 0.45.
        _collider.center = new Vector3(0f, h / 2f, 0f);
        _collider.radius = r;
        // Unity's capsule mesh is 2 tall and 1 wide, so crouching gives scale 0.5, 0.45, 0.5.
        _visual.localScale = new Vector3(r * 2f, h / 2f, r * 2f);
        _visual.localPosition = new Vector3(0f, h / 2f, 0f);
        _renderer.material.color = tumbled ? new Color(1f, 0.55f, 0.1f) : new Color(0.2f, 0.9f, 0.3f);
        Hunted.Logger.LogDebug($"Dummy survivor is now {(tumbled ? "tumbled (something is above it)" : "crouching")}.");
    }

    private void Update()
    {
        var camera = CameraUtils.Instance != null ? CameraUtils.Instance.MainCamera : null;
        if (camera == null)
            return;

        CarryLogic(camera);

        _coverTimer -= Time.deltaTime;
        if (_coverTimer > 0f)
            return;
        _coverTimer = 0.2f;

        // Anything other than itself within 1.1 m above the feet tumbles it, and a clear ray
        // restores crouching.
        var covered = Physics.Raycast(transform.position + Vector3.up * 0.1f, Vector3.up, out var hit, 1.1f, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore) &&
                       hit.collider.GetComponentInParent<DummySurvivor>() != this;
        if (covered != Tumbling)
            Apply(covered);
    }

    private void CarryLogic(Camera camera)
    {
        // Only the killer, with the weapon stowed, can carry it.
        var canCarry = KillerRole.LocalIsKiller && !KillerWeapon.WeaponInHand();

        if (_carried)
        {
            // Releasing grab, drawing the weapon or no longer being the killer drops it back to
            // physics.
            if (!canCarry || !SemiFunc.InputHold(InputKey.Grab))
            {
                _carried = false;
                _body.isKinematic = false;
                Hunted.Logger.LogDebug($"Dummy survivor put down.");
                return;
            }
        }
        else if (canCarry && SemiFunc.InputDown(InputKey.Grab) && Physics.Raycast(camera.transform.position, camera.transform.forward, out var aim, 4f, ~0, QueryTriggerInteraction.Ignore) && aim.collider.GetComponentInParent<DummySurvivor>() == this)
        {
            _carried = true;
            // The grab ray's hit distance becomes the hold distance, so a hit at 4 m holds it at
            // 3.5 m.
            _carryDistance = Mathf.Clamp(aim.distance, 1.3f, 3.5f);
            _body.isKinematic = true;
            Hunted.Logger.LogDebug($"Dummy survivor picked up.");
        }

        if (!_carried)
            return;

        var from = camera.transform.position;
        var dir = camera.transform.forward;
        var distance = _carryDistance;
        // Pulls the hold point in front of any wall that is not this body or a player, keeping at
        // least 0.6 m; a wall at 2 m gives 1.9 m.
        if (Physics.SphereCast(from, 0.25f, dir, out var wall, distance, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore) && wall.collider.GetComponentInParent<DummySurvivor>() != this && wall.collider.GetComponentInParent<PlayerController>() == null)
            distance = Mathf.Max(0.6f, wall.distance - 0.1f);

        // Hangs 0.6 m (tumbled 0.3 m) below the view line and closes 15×dt of the gap each frame,
        // so it trails smoothly.
        var target = from + dir * distance - Vector3.up * (Tumbling ? 0.3f : 0.6f);
        transform.position = Vector3.Lerp(transform.position, target, 15f * Time.deltaTime);
    }
}
