using System;
using System.Linq;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Rendering;

namespace Hunted;

/// The Everseer's one tool: a mask of eyes. Choosing it lights the eyes and charges the laser; tap its slot again to switch it off, or fire the laser with the interact key.
/// Each shot uses part of a gauge that drains over time and recharges in the killer's room. The beams are copies of the game's cart laser (or, failing that, the laser gun),
/// and only a hidden third beam hurts players.
internal static class Everseer
{
    // network events for the laser state and the mask flag.
    const byte LaserEvent = 80;
    /// <summary>
    /// Laser states travel as plain ints in LaserEvent, so these values must be the same on every
    /// client.
    /// </summary>
    const int Off = 0, Boot = 1, Fire = 2, Ready = 3;

    const byte MaskEvent = 83;

    static readonly Color Purple = new Color(0.65f, 0.15f, 1f);
    static bool _ready;
    /// <summary>
    /// Gauge from 0 to 100. Each shot costs ShotCost of it.
    /// </summary>
    static float _energy = 100f;
    static float _cooldown;
    // the laser state is replicated over the network so every client shows the same charge and beams.
    static int _laser;
    static float _laserTimer, _laserSince;

    const int StrikeBeam = 2;
    /// <summary>
    /// Indices 0 and 1 are the visible eye beams, and 2 is the hidden strike beam. Beams() walks
    /// all three.
    /// </summary>
    static SemiLaser[] _beams = new SemiLaser[3];
    /// <summary>
    /// One core line for each visible eye beam, indexed like the first two beams.
    /// </summary>
    static LineRenderer[] _cores = new LineRenderer[2];
    // shared, and kept out of the scene.
    static Material _coreMaterial;
    static ItemGunLaser _gun; static ItemCartLaser _cart;
    /// <summary>
    /// Set only once StatsManager exists, so the search is retried until then and then never
    /// repeated.
    /// </summary>
    static bool _searched;
    static Sound _buildupLoop;
    static AudioSource _buildupSource;
    static float _pulseAt;
    /// <summary>
    /// Zero means not yet computed.
    /// </summary>
    static int _sightMask;

    internal static bool IsCurrent => KillerRole.ModeActive && KillerRole.KillerSteamId != null && KillerKinds.Current == KillerKind.Everseer;

    /// Synced to every client: the mask is on.
    internal static bool MaskOn { get; private set; }

    internal static void Init()
    {
        // Receives every Photon event. OnEvent picks out its own codes.
        PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
        PlantedEyes.Init();
    }

    internal static void Reset()
    {
        // The gauge itself is not touched here. Clearing _ready makes the next LocalTick refill it
        // to 100.
        _ready = false; MaskOn = false; _laser = Off;
        _laserTimer = 0f;
        foreach (var beam in _beams)
            if (beam != null) UnityEngine.Object.Destroy(beam.gameObject);
        // Fresh arrays make Beam() and Core() build new objects on next use.
        _beams = new SemiLaser[3];
        foreach (var core in _cores)
            if (core != null) UnityEngine.Object.Destroy(core.gameObject);
        _cores = new LineRenderer[2];
        KillerStaff.Reset();
        PlantedEyes.Reset();
    }

    /// <summary>
    /// Example: 3 shots gives 33.33 per shot. The Max guards against a setting of zero or less.
    /// </summary>
    static float ShotCost => 100f / Mathf.Max(1, HuntedConfig.LaserShots.Value);
    /// <summary>
    /// The epsilon absorbs float drift: 66.6666 / 33.3333 can come out as 1.99999, which would
    /// floor to 1 instead of 2.
    /// </summary>
    static int ShotsReady => Mathf.FloorToInt(_energy / ShotCost + 1e-4f);

    internal static void Tick(float dt)
    {
        bool current = IsCurrent;
        // Only the killer's client runs the gauge and the input. Other clients follow the
        // replicated state.
        if (current && KillerRole.LocalIsKiller) LocalTick(dt);
        // Show no longer runs, so the cores are hidden here rather than left lit where they stood.
        else if (!current) { MaskOn = false; _laser = Off; ShowCores(false); }
        if (current)
        {
            KillerStaff.Tick(dt);
            Show(dt);
        }
        PlantedEyes.Tick(dt, current);
    }

    // The gauge drains over time and recharges while the killer is in their room.
    static void LocalTick(float dt)
    {
        if (!_ready) { _ready = true; _energy = 100f; }
        var killer = PlayerController.instance;
        if (killer == null) return;
        bool inRoom = KillerRoom.Contains(killer.transform.position);
        // Drain and charge are both per second, so in the room the net rate is charge minus drain.
        _energy = Mathf.Clamp(_energy
            - HuntedConfig.EnergyDrainPerSecond.Value * dt
            + (inRoom ? HuntedConfig.ChargeRate.Value * dt : 0f), 0f, 100f);
        _cooldown -= dt;
        if (!MaskOn)
        {
            // Keeps the laser off whenever the mask is off, whatever switched the mask off.
            if (_laser != Off) SetLaser(Off);
            return;
        }
        // Taking the staff in hand takes the mask off.
        if (KillerStaff.InHand) { SetMask(false); return; }
        _laserTimer -= dt;
        switch (_laser)
        {
            case Boot:
                if (_laserTimer <= 0f)
                {
                    SetLaser(Ready);
                    Inventory.instance?.GetSpotByIndex(0)?.Ping(10f, 20f, 0.2f);
                }
                break;
            case Ready:
                if (SemiFunc.InputDown(InputKey.Interact))
                {
                    // The cost is taken at the press. A result below zero is clamped back on the
                    // next tick.
                    _energy -= ShotCost;
                    SetLaser(Fire);
                }
                break;
            case Fire:
                // One shot per wearing: the mask switches off when the shot ends.
                if (_laserTimer <= 0f) { SetMask(false); return; }
                break;
        }
        // Not checked while firing, so a shot already under way always finishes.
        if (_laser != Fire && ShotsReady < 1) SetMask(false);
    }

    // Slot 0 is the mask: a click puts it on (stowing the staff), a second click switches it off, but not while the laser fires.
    // Slot 1 switches a mask left on off.   Everything else falls through to the game.
    internal static bool OnSlotPressed(int index)
    {
        // Returning true lets the game handle the slot. False swallows the press.
        if (!IsCurrent || !KillerRole.LocalIsKiller) return true;
        if (index == 1)
        {
            if (MaskOn && _laser != Fire) SetMask(false);
            return true;
        }
        if (index != 0) return true;
        // A 0.25 s debounce. Presses inside it are swallowed.
        if (_cooldown > 0f) return false;
        _cooldown = 0.25f;
        // While the laser fires, the click is swallowed and the mask stays on.
        if (MaskOn) { if (_laser != Fire) SetMask(false); return false; }
        if (ShotsReady < 1)
        {
            // The ping is the refusal cue when less than one shot is stored.
            Inventory.instance?.GetSpotByIndex(0)?.Ping(10f, 20f, 0.2f);
            return false;
        }
        KillerStaff.Stow();
        SetMask(true);
        return false;
    }

    static void SetMask(bool on)
    {
        // An unchanged value raises no event and does not restart the laser.
        if (MaskOn == on) return;
        MaskOn = on;
        if (SemiFunc.IsMultiplayer())
            PhotonNetwork.RaiseEvent(MaskEvent, new object[] { on }, new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
        SetLaser(on ? Boot : Off);
    }

    // The mask key is the ability's icon, framed like any pickup's with the charge count on it; lit while the gauge is charging.
    internal static void DrawSlot(InventorySpot spot)
    {
        if (!IsCurrent || !KillerRole.LocalIsKiller || spot.CurrentItem != null || spot.inventorySpotIndex != 0) return;
        var killer = PlayerController.instance;
        bool charging = killer != null && KillerRoom.Contains(killer.transform.position) && _energy < 100f;
        // Same Max(1, …) as ShotCost, so capacity and cost agree.
        PseudoSlot.Draw(spot, PseudoSlot.Icon("Hunted.MaskIcon.png"), Mathf.Max(1, HuntedConfig.LaserShots.Value), ShotsReady, charging, MaskOn);
    }

    // ---------------------------------------------------------------- state

    static void SetLaser(int state)
    {
        // A repeated state keeps its running timer and sends nothing.
        if (_laser == state)
        {
            return;
        }
        // Only Boot and Fire count down. Ready and Off wait on input or the mask.
        _laserTimer = state == Fire ? Tuning.Everseer.LaserShotSeconds : state == Boot ? HuntedConfig.LaserChargeSeconds.Value : 0f;
        ApplyLaser(state);
        if (SemiFunc.IsMultiplayer())
            PhotonNetwork.RaiseEvent(LaserEvent, new object[] { state }, new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
    }

    static void OnEvent(EventData data)
    {
        // Remote clients call ApplyLaser rather than SetLaser, so they never rebroadcast and their
        // timers stay untouched.
        if (data.Code == LaserEvent && data.CustomData is object[] { Length: > 0 } laserData && laserData[0] is int state) ApplyLaser(state);
        if (data.Code == MaskEvent && data.CustomData is object[] { Length: > 0 } maskData && maskData[0] is bool on) MaskOn = on;
    }

    static PlayerAvatar Killer() =>
        SemiFunc.PlayerGetList().FirstOrDefault(p => p != null && KillerRole.IsKiller(p));

    // Applies a state on every client and plays its cue at the killer's eyes.
    static void ApplyLaser(int state)
    {
        // Cues play only on an actual change of state.
        int previous = _laser;
        _laser = state;
        // Start of the current state. It drives boot progress in Show and the build-up pitch.
        _laserSince = Time.time;
        var killer = Killer();
        Find();
        KillerBody.AddSound(_cart?.soundBuildupStart);
        KillerBody.AddSound(_gun?.soundReload2);
        KillerBody.AddSound(_gun?.soundInitialCrack);
        KillerBody.AddSound(_buildupLoop);
        // The state is applied even with no killer present. Only the cue is skipped.
        if (killer == null) return;
        var eyePosition = EyePosition(killer, 0);
        if (state == Boot && previous != Boot) _cart?.soundBuildupStart?.Play(eyePosition);
        if (state == Ready && previous != Ready) _gun?.soundReload2?.Play(eyePosition);
        if (state == Fire && previous != Fire) _gun?.soundInitialCrack?.Play(eyePosition);
    }

    /// Both of the game's lasers: the cart's beam and build-up sounds, the laser gun's sounds and its beam as a fallback.
    static void Find()
    {
        if (_searched || StatsManager.instance == null) return;
        _searched = true;
        foreach (var item in StatsManager.instance.itemDictionary.Values)
        {
            var prefab = item != null && item.prefab != null ? item.prefab.Prefab : null;
            if (prefab == null) continue;
            // The gun counts only if it carries a semi laser. The cart is searched in inactive
            // children too.
            if (_gun == null) { var gun = prefab.GetComponent<ItemGunLaser>(); if (gun != null && gun.semiLaser != null) _gun = gun; }
            if (_cart == null) { var cart = prefab.GetComponentInChildren<ItemCartLaser>(true); if (cart != null) _cart = cart; }
        }
        // Logged once, since the search runs once.
        if (_gun == null && _cart == null) Hunted.Logger.LogError("Neither of the game's lasers was found, so the Everseer has no laser.");
        else if (_cart == null) Hunted.Logger.LogWarning("The game's cart laser was not found, so the Everseer's laser looks like the laser gun's and builds up silently.");
    }

    static void Show(float dt)
    {
        var killer = Killer();
        if (killer == null || killer.isDisabled) { ShowCores(false); return; }
        Find();
        // Boot progress from 0 to 1. Example: a 2 s charge, 1 s in, gives 0.5. The 0.1 floor
        // guards against a zero setting.
        float boot = Mathf.Clamp01((Time.time - _laserSince) / Mathf.Max(0.1f, HuntedConfig.LaserChargeSeconds.Value));
        // The eyes wind up with the charge, pulse while ready and stay lit while firing.
        float glow = !MaskOn ? 0f
            : _laser == Boot ? Mathf.Lerp(0.4f, 0.8f, boot)
            : _laser == Ready ? 0.85f + 0.15f * Mathf.Sin(Time.time * 12f)
            : 0.6f;
        if (MaskOn && killer.isLocal)
        {
            ScreenTint.Request(new Color(0.55f, 0.1f, 1f), 0.35f * glow, 0.85f * glow);
            if (_laser == Ready && ItemInfoUI.instance != null)
            {
                // The bound key is shown underlined and bold.
                string key = SemiFunc.InputDisplayReplaceTags("[interact]", "<u><b>", "</b></u>");
                ItemInfoUI.instance.ItemInfoText(null, "Eye Laser <color=#FFFFFF>[" + key + "]</color>");
            }
        }
        if (MaskOn && !killer.isLocal && Time.time >= _pulseAt && killer.playerHealth != null)
        {
            // Other clients see the body flash purple: every 0.15 s when ready, speeding from 0.5
            // s to 0.2 s over the charge, and every 0.4 s otherwise.
            _pulseAt = Time.time + (_laser == Ready ? 0.15f : (_laser == Boot ? Mathf.Lerp(0.5f, 0.2f, boot) : 0.4f));
            killer.playerHealth.SetMaterialSpecial(Purple);
        }
        EyeLights(killer, glow);
        BuildupSound(killer);
        if (_laser == Fire) Beams(killer);
        ShowCores(_laser == Fire);
    }

    static void ShowCores(bool on)
    {
        foreach (var core in _cores)
            if (core != null && core.enabled != on) core.enabled = on;
    }

    static void EyeLights(PlayerAvatar killer, float strength)
    {
        var eyes = killer.playerAvatarVisuals != null ? killer.playerAvatarVisuals.playerEyes : null;
        if (eyes == null) return;
        foreach (var socket in new[] { eyes.eyeLeft, eyes.eyeRight })
        {
            // Sockets without this named light are skipped.
            var light = socket != null ? socket.Find("Hunted Eye Light")?.GetComponent<Light>() : null;
            if (light == null) continue;
            // At strength 1 the light is 6 times as bright and reaches 2.5 times as far.
            light.intensity = Tuning.Killer.EyeLightIntensity * (1f + 5f * strength);
            light.range = Tuning.Killer.EyeLightRange * (1f + 1.5f * strength);
        }
    }

    // The cart's build-up loop plays at the killer's eyes throughout the charge, rising in pitch.
    static void BuildupSound(PlayerAvatar killer)
    {
        // Without the cart's loop there is no build-up sound at all.
        if (_cart == null || _cart.soundBuildupLoop == null || _cart.soundBuildupLoop.Sounds.Length == 0) return;
        if (_buildupSource == null)
        {
            // Built once and moved to the eyes each frame. Random volume and pitch are zeroed so
            // the pitch ramp stays steady.
            var go = new GameObject("Hunted Laser Buildup");
            _buildupSource = go.AddComponent<AudioSource>();
            _buildupSource.playOnAwake = false;
            _buildupSource.loop = true;
            _buildupSource.spatialBlend = 1f;
            _buildupSource.minDistance = 3f;
            _buildupSource.maxDistance = 30f;
            if (AudioManager.instance != null) _buildupSource.outputAudioMixerGroup = AudioManager.instance.SoundMasterGroup;
            var src = _cart.soundBuildupLoop;
            _buildupLoop = new Sound
            {
                Source = _buildupSource, Sounds = src.Sounds, Type = src.Type, Volume = src.Volume, VolumeRandom = 0f,
                Pitch = src.Pitch, PitchRandom = 0f, SpatialBlend = 1f, FalloffMultiplier = src.FalloffMultiplier
            };
            KillerBody.AddSound(_buildupLoop);
        }
        _buildupSource.transform.position = EyePosition(killer, 0);
        float t = Mathf.Max(0.1f, HuntedConfig.LaserChargeSeconds.Value);
        // Loops only during Boot. Pitch rises from 0.8 to 1.4 over the charge time.
        _buildupLoop.PlayLoop(_laser == Boot, 5f, 5f, Mathf.Lerp(0.8f, 1.4f, Mathf.Clamp01((Time.time - _laserSince) / t)));
    }

    // One semi laser per position: the two eye beams, and a hidden third one that carries the hits.
    static SemiLaser Beam(int index, PlayerAvatar killer)
    {
        if (_beams[index] != null)
            return _beams[index];
        // The cart's beam is preferred and the gun's is the fallback. With neither, no beam is
        // built and Beams() skips the index.
        var source = _cart != null && _cart.semiLaser != null ? _cart.semiLaser : _gun != null ? _gun.semiLaser : null;
        if (source == null) return null;
        var go = UnityEngine.Object.Instantiate(source.gameObject);
        go.name = $"Hunted Eye Laser {index}";
        var beam = go.GetComponent<SemiLaser>();
        var hurt = go.GetComponentInChildren<HurtCollider>(true);
        if (hurt != null) Configure(hurt, index, killer);
        // The strike beam is made invisible and silent but keeps its hurt collider.
        if (index == StrikeBeam)
        {
            foreach (var renderer in go.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
            foreach (var light in go.GetComponentsInChildren<Light>(true)) light.enabled = false;
            foreach (var audio in go.GetComponentsInChildren<AudioSource>(true)) audio.mute = true;
            foreach (var sound in new[] { beam.soundLaserStart, beam.soundLaserStartGlobal, beam.soundLaserEnd, beam.soundLaserEndGlobal,
                                          beam.soundLaserLoop, beam.soundLaserHitStart, beam.soundLaserHitEnd, beam.soundLaserHitLoop, beam.soundLaserGrace })
                if (sound != null) sound.Volume = 0f;
        }
        else if (killer.isLocal)
        {
            // The killer's own view: thinner and fainter beams.
            var tuning = Tuning.Everseer;
            beam.beamThickness *= tuning.LaserOwnThickness;
            VisualClone.Recolour(go, Purple * tuning.LaserOwnAlpha, 1.5f);
            foreach (var line in go.GetComponentsInChildren<LineRenderer>(true))
            { line.startColor = new Color(line.startColor.r, line.startColor.g, line.startColor.b, tuning.LaserOwnAlpha); line.endColor = new Color(line.endColor.r, line.endColor.g, line.endColor.b, tuning.LaserOwnAlpha); }
            // The muzzle particles would sit right in the killer's view.
            if (beam.shootTransform != null)
                foreach (var puff in beam.shootTransform.GetComponentsInChildren<ParticleSystem>(true)) puff.gameObject.SetActive(false);
        }
        else
        {
            beam.beamThickness *= Tuning.Everseer.LaserThickness;
            VisualClone.Recolour(go, Purple, 1.5f);
            foreach (var light in go.GetComponentsInChildren<Light>(true)) { light.intensity *= Tuning.Everseer.LaserLight; light.range *= 1.5f; }
        }
        KillerBody.AddItemSounds(beam);
        _beams[index] = beam;
        return beam;
    }

    // For the killer, a point just below their camera, offset per eye; for everyone else the eye socket itself.
    static Vector3 EyePosition(PlayerAvatar killer, int index)
    {
        if (killer.isLocal && CameraUtils.Instance?.MainCamera != null)
        {
            var camera = CameraUtils.Instance.MainCamera.transform;
            // The left eye is index 0. Both sit 0.4 ahead of the camera, 0.3 below it and 0.12 to
            // either side.
            return camera.position + camera.forward * 0.4f - camera.up * 0.3f + camera.right * (index == 0 ? -0.12f : 0.12f);
        }
        var eyes = killer.playerAvatarVisuals != null ? killer.playerAvatarVisuals.playerEyes : null;
        var socket = eyes == null ? null : index == 0 ? eyes.eyeLeft : eyes.eyeRight;
        if (socket != null) return socket.position;
        return killer.localCamera != null ? killer.localCamera.transform.position : killer.transform.position + Vector3.up * 2f;
    }

    /// <summary>
    /// Players are left out of the mask, so the eye beams stop at walls rather than at the hunters
    /// they pass.
    /// </summary>
    internal static int SightMask => _sightMask != 0 ? _sightMask : _sightMask = (int)SemiFunc.LayerMaskGetVisionObstruct() & ~LayerMask.GetMask("Player");

    // The eye beams run from the eyes to the first wall along the killer's view; the hidden strike beam runs the full range.
    static void Beams(PlayerAvatar killer)
    {
        if (killer.localCamera == null) return;
        var aim = killer.localCamera.transform;
        var farPoint = aim.position + aim.forward * HuntedConfig.LaserRange.Value;
        // Starts 0.5 ahead of the camera and ignores triggers.
        bool hit = Physics.Raycast(aim.position + aim.forward * 0.5f, aim.forward, out var wall, HuntedConfig.LaserRange.Value, SightMask, QueryTriggerInteraction.Ignore);
        var target = hit ? wall.point : farPoint;
        for (int i = 0; i < 3; i++)
        {
            var beam = Beam(i, killer);
            if (beam == null) continue;
            // Reconfigured every frame so the damage follows whether the killer is in the room
            // right now.
            if (beam.hurtCollider != null) Configure(beam.hurtCollider, i, killer);
            if (i == StrikeBeam)
                beam.LaserActive(EyePosition(killer, 0), farPoint, false, 0, 0, 0);
            else
            {
                var source = EyePosition(killer, i);
                if (killer.isLocal) beam.LaserActive(source, target, hit, 0f, 0f, 0f);
                else beam.LaserActive(source, target, hit, 8f, 12f, 3f);
                // A core width of zero turns the cores off.
                if (Tuning.Everseer.LaserCoreWidth > 0f)
                {
                    var core = Core(i, killer);
                    if (core != null) { core.SetPosition(0, source); core.SetPosition(1, target); }
                }
            }
        }
    }

    // A bright core line drawn along each eye beam.
    static LineRenderer Core(int index, PlayerAvatar killer)
    {
        if (_cores[index] != null)
            return _cores[index];
        if (_coreMaterial == null)
        {
            // With neither shader available, no core is drawn.
            var shader = Shader.Find("Sprites/Default") ?? Shader.Find("Hidden/Internal-Colored");
            if (shader == null) return null;
            _coreMaterial = new Material(shader) { name = "Hunted Laser Core", hideFlags = HideFlags.HideAndDontSave };
        }
        var tuning = Tuning.Everseer;
        var go = new GameObject($"Hunted Laser Core {index}");
        var core = go.AddComponent<LineRenderer>();
        core.sharedMaterial = _coreMaterial;
        core.positionCount = 2;
        core.useWorldSpace = true;
        core.numCapVertices = 4;
        core.shadowCastingMode = ShadowCastingMode.Off;
        core.receiveShadows = false;
        bool own = killer.isLocal;
        var coreColour = new Color(0.8f, 0.45f, 1f, own ? tuning.LaserOwnAlpha : 1f);
        core.startColor = core.endColor = coreColour;
        core.widthMultiplier = tuning.LaserCoreWidth * (own ? tuning.LaserOwnThickness : tuning.LaserThickness);
        // Starts hidden. Show() enables it only while firing.
        core.enabled = false;
        _cores[index] = core;
        return core;
    }

    static void Configure(HurtCollider hurt, int index, PlayerAvatar killer)
    {
        hurt.playerLogic = index == StrikeBeam; // only the hidden strike beam hurts players
        // Example: 25 damage with an empowerment of 1.5 gives 37.5, which rounds to 38.
        hurt.playerDamage = Mathf.RoundToInt(HuntedConfig.LaserDamage.Value * (KillerRoom.Contains(killer.transform.position) ? Tuning.Killer.KillerRoomEmpowerment : 1f));
        hurt.playerDamageCooldown = Tuning.Everseer.LaserHitCooldown;
        // The beam never kills outright.
        hurt.playerKill = false;
        hurt.playerTumbleForce = Tuning.Everseer.LaserTumbleForce;
        hurt.playerTumbleTorque = Tuning.Everseer.LaserTumbleForce;
        hurt.playerTumbleTime = Tuning.Everseer.LaserTumbleSeconds;
        hurt.playerHitForce = Tuning.Everseer.LaserKnockback;
        hurt.playerRayCast = false;
        hurt.playerCausingHurtOverride = killer;
        hurt.enemyLogic = false;
        hurt.physLogic = false;
        hurt.physDestroy = false;     // doors caught in the beam keep standing
        hurt.physHingeDestroy = false;
        hurt.physHingeBreak = false;
        hurt.physHitForce = 0f;
        hurt.physHitTorque = 0f;
        hurt.physImpact = HurtCollider.BreakImpact.None;
    }

    /// Whether the collider belongs to one of the eye lasers.
    internal static bool IsLaser(HurtCollider collider) =>
        _beams.Any(b => b != null && b.hurtCollider == collider);
}

/// The mask's slot key and icon, and the eye lasers never hurting the killer.
[HarmonyPatch]
static class EverseerPatches
{
    /// <summary>
    /// Returning false skips the game's own handling of this slot.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(InventorySpot), "HandleInput")]
    static bool HandleInput_Prefix(InventorySpot __instance) => Everseer.OnSlotPressed(__instance.inventorySpotIndex);

    [HarmonyPostfix]
    [HarmonyPatch(typeof(InventorySpot), "Update")]
    static void SpotUpdate_Postfix(InventorySpot __instance) => Everseer.DrawSlot(__instance);

    /// <summary>
    /// Skipping PlayerHurt means none of the three beams ever hurts the killer, while other
    /// colliders still do.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(HurtCollider), "PlayerHurt")]
    static bool PlayerHurt_Prefix(HurtCollider __instance, PlayerAvatar _player) =>
        _player == null || !KillerRole.IsKiller(_player) || !Everseer.IsLaser(__instance);
}
