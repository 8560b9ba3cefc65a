using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace Hunted;

/// <summary>
/// Eyes the Everseer plants on walls.
///
/// They are copies of the game's own ceiling eye. A survivor one of them can see is revealed, the
/// killer sees every eye through walls, and a survivor who holds grab on an eye long enough destroys it.
/// </summary>
internal static class PlantedEyes
{
    /// <summary>Raised when an eye is planted: its id, where it sits, and the wall's outward normal.</summary>
    private const byte PlantEvent = 81;

    /// <summary>Raised when an eye is destroyed.</summary>
    private const byte DestroyEvent = 84;

    private static readonly Dictionary<int, PlantedEye> Eyes = [];

    private static int _nextId;
    private static GameObject _visual;
    private static bool _visualSearched;
    private static float _sightTimer;
    private static bool _registered;

    private static PlantedEye _held;
    private static float _heldFor;
    private static Sound _holdLoop;
    private static AudioSource _holdSource;

    internal static IEnumerable<PlantedEye> All => Eyes.Values.Where(e => e != null);

    internal static void Init() => PhotonNetwork.NetworkingClient.EventReceived += OnEvent;

    /// <summary>A new round starts with no eyes planted.</summary>
    internal static void Reset()
    {
        foreach (var eye in Eyes.Values)
        {
            if (eye != null)
            {
                KillerXray.Hide(eye);
                Object.Destroy(eye.gameObject);
            }
        }

        Eyes.Clear();
        _nextId = 0;
    }

    /// <summary>Runs the eyes while there is a round to run.</summary>
    internal static void Tick(float dt, bool everseer)
    {
        if (!everseer)
        {
            // A round without the Everseer clears any leftover eyes, once, since Eyes is empty
            // afterwards.
            if (Eyes.Count > 0) Reset();
            return;
        }

        if (!_registered)
        {
            _registered = true;
            // This is added once per session and never removed, even by Reset. The check returns
            // true only while the Everseer is current.
            SurvivorReveal.AddSource(subject => subject.Player != null && IsCurrentlyWatched(subject.Player));
        }

        _sightTimer -= dt;
        if (_sightTimer <= 0f)
        {
            // The sight checks run every 0.15 s, not every frame. Each one costs up to two
            // linecasts per eye per survivor.
            _sightTimer = 0.15f;
            Look();

            if (KillerRole.LocalIsKiller)
            {
                foreach (var eye in All)
                    KillerXray.Show(eye, eye.transform, KillerStaff.Purple);
            }
        }

        // Hold runs every frame even when grab is up, so letting go resets the progress and stops
        // the sound.
        var self = SemiFunc.PlayerAvatarLocal();
        var holding = self != null && !KillerRole.IsKiller(self) && !self.isDisabled && !self.deadSet
                      && SemiFunc.InputHold(InputKey.Grab);
        Hold(dt, holding);
    }

    /// <summary>Whether anyone's planted eye is seeing this player right now.</summary>
    private static bool IsCurrentlyWatched(PlayerAvatar player)
        => Everseer.IsCurrent && All.Any(eye => eye.Watching.Contains(player));

    // ------------------------------------------------------------------ planting

    internal static void Plant(Vector3 position, Vector3 normal)
    {
        // The counter is pre-incremented, so ids start at 1 after each reset.
        var id = ++_nextId;
        // The eye is created here first, and then only the other clients are told, so the planter
        // never builds it twice.
        Create(id, position, normal);
        if (SemiFunc.IsMultiplayer())
            PhotonNetwork.RaiseEvent(
                PlantEvent,
                new object[] { id, position, normal },
                new RaiseEventOptions { Receivers = ReceiverGroup.Others },
                SendOptions.SendReliable);
    }

    internal static void Destroy(int id)
    {
        Remove(id);
        if (SemiFunc.IsMultiplayer())
            PhotonNetwork.RaiseEvent(DestroyEvent, new object[] { id }, new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
    }

    private static void OnEvent(EventData data)
    {
        // Payloads of the wrong length or type are ignored rather than throwing.
        if (data.Code == PlantEvent && data.CustomData is object[] plant
            && plant.Length > 2 && plant[0] is int id && plant[1] is Vector3 position && plant[2] is Vector3 normal)
            Create(id, position, normal);

        else if (data.Code == DestroyEvent && data.CustomData is object[] removal
                 && removal.Length > 0 && removal[0] is int destroyed)
            Remove(destroyed);
    }

    private static void Remove(int id)
    {
        if (!Eyes.TryGetValue(id, out var eye)) return;
        if (eye != null)
        {
            KillerXray.Hide(eye);
            Object.Destroy(eye.gameObject);
        }

        Eyes.Remove(id);
    }

    private static void Create(int id, Vector3 position, Vector3 normal)
    {
        // A repeated plant event for an id that is already known does nothing.
        if (Eyes.ContainsKey(id)) return;

        var visual = Visual();
        if (visual == null) return;

        // The animator comes along: the spawn, blink and stare are its own.
        var copy = VisualClone.Make(visual, true);
        copy.name = "Hunted Planted Eye " + id;
        // The model's forward is set to the wall's outward normal, and PlantedEye uses that
        // forward as its look axis.
        copy.transform.SetPositionAndRotation(position, Quaternion.LookRotation(normal));
        // The copy has no parent, so its local scale is its world scale: a source of lossy scale
        // 1.5 with an EyeScale of 0.5 ends up at 0.75.
        copy.transform.localScale = visual.transform.lossyScale * Tuning.Everseer.EyeScale;

        // The beam has no place here.
        var beam = copy.transform.Find("Main Animation/Eye Offset/temp_beam");
        // DestroyImmediate removes the beam before the copy is switched on, so it is never drawn.
        // A deferred Destroy would leave it in place until the end of the frame.
        if (beam != null) Object.DestroyImmediate(beam.gameObject);

        copy.AddComponent<EyeAnimationSink>();
        var eye = copy.AddComponent<PlantedEye>();
        eye.Id = id;
        eye.Normal = normal.normalized;
        copy.SetActive(true);

        Eyes[id] = eye;
    }

    /// <summary>The game's own ceiling eye model, found among the enemy setups.</summary>
    private static GameObject Visual()
    {
        // Nothing is marked as searched until the enemy director exists, so a call made too early
        // returns null and the search is retried later. After one full search, the result, even a
        // null one, is kept.
        if (_visual != null || _visualSearched) return _visual;
        var director = EnemyDirector.instance;
        if (director == null) return null;
        _visualSearched = true;

        foreach (var level in new[]
                 {
                     director.enemiesDifficulty1,
                     director.enemiesDifficulty2,
                     director.enemiesDifficulty3
                 })
        {
            foreach (var setup in level)
            {
                if (setup == null || setup.spawnObjects == null) continue;
                // The loop does not stop at the first match, so the last ceiling eye found is the
                // one used.
                foreach (var reference in setup.spawnObjects)
                {
                    if (reference == null || reference.ResourcePath == null
                        || !reference.ResourcePath.EndsWith("/Enemy - Ceiling Eye")) continue;

                    var enemy = reference.Prefab;
                    var anim = enemy != null ? enemy.GetComponentInChildren<EnemyCeilingEyeAnim>(true) : null;
                    if (anim != null) _visual = anim.gameObject;
                }
            }
        }

        if (_visual == null)
            Hunted.Logger.LogError("The game's ceiling eye was not found, so the Everseer's wand plants nothing.");
        return _visual;
    }

    // ------------------------------------------------------------------- seeing

    /// <summary>
    /// What each planted eye is watching: the players it has a clear line to, and the one it stares at.
    /// </summary>
    private static void Look()
    {
        var range = HuntedConfig.EyeSightRange.Value;
        var mask = Everseer.SightMask;
        var survivors = SemiFunc.PlayerGetList()
                                .Where(p => p != null && !KillerRole.IsKiller(p) && !p.isDisabled && !p.deadSet)
                                .ToList();

        foreach (var eye in All)
        {
            // This is cleared on every pass, so a survivor who leaves sight stops being revealed
            // at the next look, at most 0.15 s later.
            eye.Watching.Clear();

            // The ray starts 0.4 out from the wall along the normal, so the linecast does not
            // begin inside the wall the eye is planted in.
            var from = eye.transform.position + eye.Normal * 0.4f;
            PlayerAvatar nearest = null;
            var nearestDistance = float.MaxValue;

            foreach (var player in survivors)
            {
                foreach (var point in Points(player))
                {
                    var to = point - from;
                    var distance = to.magnitude;
                    // Points closer than 0.01 are skipped so the division on the next line never
                    // runs on a length near zero.
                    if (distance > range || distance < 0.01f) continue;
                    // Only points in front of the wall count: the dot product of 0.05 allows up to
                    // about 87 degrees from the normal.
                    if (Vector3.Dot(eye.Normal, to / distance) < 0.05f) continue;
                    if (Physics.Linecast(from, point, mask, QueryTriggerInteraction.Ignore)) continue;

                    // The first visible point decides, so the body is tried only when the head is
                    // hidden. The nearest player is taken by the distance to that point.
                    eye.Watching.Add(player);
                    if (distance >= nearestDistance) break;

                    nearestDistance = distance;
                    nearest = player;
                    break;
                }
            }

            eye.Target = nearest;
        }
    }

    /// <summary>Where a player can be seen from: their head first, then their body.</summary>
    private static IEnumerable<Vector3> Points(PlayerAvatar player)
    {
        if (player.PlayerVisionTarget != null && player.PlayerVisionTarget.VisionTransform != null)
            yield return player.PlayerVisionTarget.VisionTransform.position;
        yield return player.transform.position + Vector3.up * 0.5f;
    }

    // ------------------------------------------------------------------ holding

    /// <summary>The planted eye at the end of a ray.</summary>
    internal static PlantedEye Aimed(Vector3 origin, Vector3 direction, float maxDistance = 500f)
    {
        PlantedEye best = null;
        // This starts at the ray's length and shrinks to each accepted eye's distance, so the eye
        // nearest along the ray wins and eyes beyond the ray's end are skipped.
        var nearest = maxDistance;
        var radius = Tuning.Everseer.EyeTouchRadius;

        foreach (var eye in All)
        {
            var centre = eye.Centre;
            // The camera's forward is unit length, so this is the distance along the ray, and a
            // value at or below zero means the eye is behind the viewer.
            var along = Vector3.Dot(centre - origin, direction);
            if (along <= 0f || along > nearest) continue;

            var off = (origin + direction * along - centre).magnitude;
            if (off > radius) continue;

            // Anything between the ray's start and the eye's surface hides it.
            var surface = along - Mathf.Sqrt(Mathf.Max(0f, radius * radius - off * off));
            // The 0.05 of slack keeps the eye's own wall, hit right at the sphere's surface, from
            // hiding it.
            if (Physics.Raycast(origin, direction, out var blocking, surface,
                                Everseer.SightMask, QueryTriggerInteraction.Ignore)
                && blocking.distance < surface - 0.05f)
                continue;

            nearest = along;
            best = eye;
        }

        return best;
    }

    /// <summary>
    /// Holding grab on an eye fills its hold; looking away or letting go starts over, and finishing
    /// the hold destroys the eye for everyone.
    /// </summary>
    private static void Hold(float dt, bool holding)
    {
        var camera = CameraUtils.Instance != null ? CameraUtils.Instance.MainCamera : null;
        var aimed = holding && camera != null
            ? Aimed(camera.transform.position, camera.transform.forward)
            : null;

        // Aiming at a different eye, or at none, clears the old eye's progress, so every hold
        // starts over from zero.
        if (aimed != _held)
        {
            if (_held != null) _held.HoldProgress = 0f;
            _held = aimed;
            _heldFor = 0f;
        }

        // The hold lasts at least 0.1 s, which also keeps a zero or negative setting from dividing
        // by zero.
        var seconds = Mathf.Max(0.1f, HuntedConfig.EyeHoldSeconds.Value);

        if (_held != null)
        {
            _heldFor += dt;
            // For example, 1.5 s into a 3 s hold this is 0.5.
            _held.HoldProgress = Mathf.Clamp01(_heldFor / seconds);
            if (_heldFor >= seconds)
            {
                Destroy(_held.Id);
                _held = null;
                _heldFor = 0f;
            }
        }

        HoldSound(_held != null, _heldFor / seconds);
    }

    /// <summary>
    /// A loop rising in pitch for as long as the hold lasts.
    ///
    /// The sounds are the truck screen's charge chat loop, played through a source of its own that
    /// is not spatial, so it sounds the same wherever the holder is looking.
    /// </summary>
    private static void HoldSound(bool playing, float progress)
    {
        // The sound is built lazily on the first hold. Without the truck screen or its clips, the
        // build is tried again on the next frame.
        if (_holdLoop == null)
        {
            if (!playing) return;
            var screen = TruckScreenText.instance != null ? TruckScreenText.instance : Object.FindObjectOfType<TruckScreenText>();
            var chat = screen != null ? screen.chargeChatLoop : null;
            if (chat == null || chat.Sounds == null || chat.Sounds.Length == 0) return;

            var holder = new GameObject("Hunted Eye Hold");
            _holdSource = holder.AddComponent<AudioSource>();
            _holdSource.playOnAwake = false;
            _holdSource.loop = true;
            _holdSource.spatialBlend = 0f;
            if (AudioManager.instance != null)
                _holdSource.outputAudioMixerGroup = AudioManager.instance.SoundMasterGroup;

            _holdLoop = new Sound
                        {
                            Source = _holdSource,
                            Sounds = chat.Sounds,
                            Type = chat.Type,
                            Volume = chat.Volume,
                            VolumeRandom = 0f,
                            Pitch = 1f,
                            PitchRandom = 0f,
                            SpatialBlend = 0f
                        };
        }

        // If the holder object is destroyed, for example with the scene, the Sound is dropped and
        // rebuilt on the next hold.
        if (_holdSource == null)
        {
            _holdLoop = null;
            return;
        }

        // 1 + progress climbs from 1 at the start of the hold to 2 at its end.
        _holdLoop.PlayLoop(playing, 0.9f, 0.9f, 1f + progress, 1f);
    }
}

/// <summary>
/// One of Everseer's eyes, planted in a wall.
///
/// A living copy of the game's ceiling eye: it spawns, opens while it has someone to look at or is
/// being held, stares at the nearest survivor it can see, and shivers while it is held.
/// </summary>
internal class PlantedEye : MonoBehaviour
{
    internal int Id;
    internal Vector3 Normal;

    /// <summary>The nearest survivor the eye can see, whom it stares at.</summary>
    internal PlayerAvatar Target;

    /// <summary>0 to 1 while someone holds grab on it.</summary>
    internal float HoldProgress;

    /// <summary>Everyone the eye has a clear line to: who gets revealed.</summary>
    internal readonly HashSet<PlayerAvatar> Watching = new();

    private Transform _shake;
    private Animator _animator;
    private Transform _look;
    private Transform _centre;
    private GameObject _lidOpen;
    private GameObject _lidClosed;
    private bool _started;
    private float _born;

    /// <summary>Where the eye itself is, for aiming at it.</summary>
    internal Vector3 Centre => _centre != null ? _centre.position : transform.position + Normal * 0.3f;

    private void Start()
    {
        _animator = GetComponent<Animator>();
        _look = transform.Find("Main Animation/Eye Offset/Eye Shake/Eye LookAt");
        _shake = transform.Find("Main Animation/Eye Offset/Eye Shake");
        _centre = transform.Find("Main Animation/Eye Offset/Eye Shake/Eye LookAt/Eye")
                  ?? transform.Find("Main Animation/Center");
        _lidOpen = transform.Find("Main Animation/Eyelid Open")?.gameObject;
        _lidClosed = transform.Find("Main Animation/Eyelid Closed")?.gameObject;
        _born = Time.time;

        if (_animator != null)
        {
            // Root motion is off so the animation cannot move the eye away from its planted
            // position.
            _animator.applyRootMotion = false;
            _animator.keepAnimatorStateOnDisable = true;
            // If the controller has no state by this name, the failure is ignored and the eye
            // starts in its default state.
            try { _animator.Play("Ceiling Eye Spawn", 0, 0f); } catch { }
        }
    }

    private void LateUpdate()
    {
        // The eye shivers while it is held, harder as the hold goes on.
        if (_shake != null)
            _shake.localPosition = HoldProgress > 0f
                ? Random.insideUnitSphere * (0.04f + 0.12f * HoldProgress)
                : Vector3.zero;

        var watched = Target != null;

        // Being held wakes it as well.
        var awake = watched || HoldProgress > 0f;

        if (_animator != null)
        {
            _animator.SetBool("hasTarget", awake);
            _animator.SetBool("despawn", false);
        }

        if (!_started)
        {
            // Wait for the spawn animation to finish, or three seconds at most.
            _started = _animator == null || Time.time - _born > 3f
                       || !_animator.GetCurrentAnimatorStateInfo(0).IsName("Ceiling Eye Spawn");
            if (!_started) return;
        }

        // Open while awake, closed while it stands guard.
        if (_lidClosed != null && _lidClosed.activeSelf == awake) _lidClosed.SetActive(!awake);
        if (_lidOpen != null && _lidOpen.activeSelf != awake) _lidOpen.SetActive(awake);

        if (_look == null) return;
        if (watched)
        {
            // The eye aims 0.8 above the target's feet, held within 35 degrees of the wall's
            // normal.
            var to = SemiFunc.ClampDirection(Target.transform.position + Vector3.up * 0.8f - _look.position,
                                             transform.forward, 35f);
            _look.rotation = Quaternion.RotateTowards(_look.rotation, Quaternion.LookRotation(to),
                                                      360f * Time.deltaTime);
        }
        else
        {
            _look.localRotation = Quaternion.Slerp(_look.localRotation, Quaternion.identity,
                                                   5f * Time.deltaTime);
        }
    }
}
