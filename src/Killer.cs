using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace Hunted;

// Everything that makes the Killer's body what it is.
//
// Every tick this works out who the Killer is, and
//
//   - scales their avatar's visuals;
//   - raises the local Killer's eye point (and the crouch and crawl camera
//     drops) to match the new height;
//   - keeps the body from casting shadows;
//   - collects the sounds the avatar can make, so the sound patches below can
//     recognise them.
internal static class KillerBody
{
    /// <summary>
    /// The visuals' scale before the Killer's multiplier. It is put back when the Killer changes or
    /// the mode ends.
    /// </summary>
    private static Vector3 _baseScale = Vector3.one;
    private static PlayerAvatar _scaled;

    // Every Sound field on the Killer's avatar, collected by reflection once
    // per avatar, so whatever the game adds later is covered too.
    private static readonly HashSet<Sound> Sounds = [];

    /// <summary>
    /// Built once when the class loads. Private fields declared on base classes of PlayerAvatar are
    /// not included.
    /// </summary>
    private static readonly FieldInfo[] SoundFields = typeof(PlayerAvatar)
        .GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
        .Where(f => f.FieldType == typeof(Sound))
        .ToArray();

    // Sounds found on item effects, and the objects already walked for them.
    private static readonly HashSet<Sound> ItemSounds = [];
    /// <summary>
    /// Keyed by GameObject instance ID and cleared only by Reset, so each item hierarchy is walked
    /// at most once between resets.
    /// </summary>
    private static readonly HashSet<int> ItemsDone = [];

    private static PlayerAvatar _soundOwner;

    // How many of the Killer's noises are in progress; Heavy counts the
    // footsteps, jumps and landings among them.
    internal static int Muted;
    internal static int Heavy;

    internal static bool IsKillerSound(Sound sound)
    {
        // Membership is by reference to the collected Sound objects.
        return Sounds.Contains(sound) || ItemSounds.Contains(sound);
    }

    // Every Sound field on the item's behaviours and their base types.
    internal static void AddItemSounds(Component item)
    {
        // Once per GameObject: re-walking the same hierarchy is pure loss.
        if (item == null || !ItemsDone.Add(item.gameObject.GetInstanceID())) return;
        foreach (var behaviour in item.GetComponentsInChildren<MonoBehaviour>(true))
        {
            // Missing or destroyed behaviours compare equal to null in Unity.
            if (behaviour == null) continue;
            // GetFields never returns private fields of base classes, so each type up to
            // MonoBehaviour is asked for its own declared fields.
            for (var type = behaviour.GetType();
                 type != null && type != typeof(MonoBehaviour);
                 type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public |
                                                     BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (field.FieldType == typeof(Sound) && field.GetValue(behaviour) is Sound sound)
                        ItemSounds.Add(sound);
        }
    }

    internal static void AddSound(Sound sound) { if (sound != null) ItemSounds.Add(sound); }

    /// <summary>
    /// Scale, eye point and shadows are restored first, while _scaled still holds the avatar. Then
    /// the collected sounds are dropped and both counters are zeroed.
    /// </summary>
    internal static void Reset()
    {
        if (_scaled != null && _scaled.playerAvatarVisuals != null)
            _scaled.playerAvatarVisuals.transform.localScale = _baseScale;
        RestoreEyes();
        RestoreShadows();
        _scaled = null;
        _soundOwner = null;
        Sounds.Clear();
        ItemSounds.Clear();
        ItemsDone.Clear();
        Muted = Heavy = 0;
    }

    // ---- eye level --------------------------------------------------------

    // The eye point is CameraPosition.instance.playerOffset, raised by the
    // Killer's extra height; the crouch and crawl drops are scaled once. The
    // original values are kept so RestoreEyes can put them back.
    private static float? _baseEyeOffset;
    private static float? _baseCrouchDrop;
    private static float? _baseCrawlDrop;

    private static void RaiseEyes(PlayerAvatar killer)
    {
        var position = CameraPosition.instance;
        // Only the Killer's own client moves its camera. On a survivor's client the camera is the
        // survivor's.
        if (position == null || !killer.isLocal) return;

        // ??= keeps the first value seen, and the offset is rebuilt from it every tick, so
        // repeated ticks don't compound. With Scale 1.5 the eye point rises (1.5 − 1) × 1.7 = 0.85
        // m.
        _baseEyeOffset ??= position.playerOffset.y;
        var offset = position.playerOffset;
        offset.y = _baseEyeOffset.Value + (Tuning.Killer.Scale - 1f) * 1.7f;
        position.playerOffset = offset;

        var crouch = CameraCrouchPosition.instance;
        var crawl = CameraCrawlPosition.instance;
        // Multiplying is not idempotent, so each drop is scaled only while no base is stored.
        // RestoreEyes clears the base, which lets the next Killer scale it again.
        if (crouch != null && !_baseCrouchDrop.HasValue)
        {
            _baseCrouchDrop = crouch.Position;
            crouch.Position *= Tuning.Killer.Scale;
            Hunted.Logger.LogDebug($"Killer's eyes: raised {offset.y - _baseEyeOffset.Value:0.##} m to an offset of {offset.y:0.##}, crouch drop {_baseCrouchDrop:0.##} -> {crouch.Position:0.##}.");
        }

        if (crawl != null && !_baseCrawlDrop.HasValue)
        {
            _baseCrawlDrop = crawl.Position;
            crawl.Position *= Tuning.Killer.Scale;
            Hunted.Logger.LogDebug($"Killer's eyes: crawl drop {_baseCrawlDrop:0.##} -> {crawl.Position:0.##}.");
        }
    }

    private static void RestoreEyes()
    {
        var position = CameraPosition.instance;
        if (position != null && _baseEyeOffset.HasValue)
        {
            var offset = position.playerOffset;
            offset.y = _baseEyeOffset.Value;
            position.playerOffset = offset;
        }
        // Cleared even when the camera is gone, so the next RaiseEyes reads a fresh base.
        _baseEyeOffset = null;

        if (CameraCrouchPosition.instance != null && _baseCrouchDrop.HasValue)
            CameraCrouchPosition.instance.Position = _baseCrouchDrop.Value;
        _baseCrouchDrop = null;

        if (CameraCrawlPosition.instance != null && _baseCrawlDrop.HasValue)
            CameraCrawlPosition.instance.Position = _baseCrawlDrop.Value;
        _baseCrawlDrop = null;
    }

    // ---- shadows ----------------------------------------------------------

    // Re-run once a second rather than once, so renderers that appear later
    // are covered too.
    private static float _shadowTimer;

    // Each renderer switched off, with the mode it had, so RestoreShadows can put it back.
    private static readonly Dictionary<Renderer, ShadowCastingMode> Shadowless = new();

    private static void NoShadows(PlayerAvatar killer)
    {
        var renderers = new List<Renderer>(killer.GetComponentsInChildren<Renderer>(true));
        // The tumble object's renderers are gathered as well as the avatar's children.
        if (killer.tumble != null)
            renderers.AddRange(killer.tumble.GetComponentsInChildren<Renderer>(true));
        // The Killer's weapon is part of the body too.
        if (KillerWeapon.Weapon != null)
            renderers.AddRange(KillerWeapon.Weapon.GetComponentsInChildren<Renderer>(true));

        foreach (var renderer in renderers)
        {
            // Renderers that are already off are skipped, so the once-a-second pass only changes
            // new ones.
            if (renderer == null || renderer.shadowCastingMode == ShadowCastingMode.Off) continue;
            // Particle renderers are left as they are.
            if (renderer is not ParticleSystemRenderer)
            {
                Shadowless.TryAdd(renderer, renderer.shadowCastingMode);
                renderer.shadowCastingMode = ShadowCastingMode.Off;
            }
        }
    }

    private static void RestoreShadows()
    {
        foreach (var pair in Shadowless)
            if (pair.Key != null) pair.Key.shadowCastingMode = pair.Value;
        Shadowless.Clear();
    }

    // ---- the tick ---------------------------------------------------------

    internal static void Tick()
    {
        PlayerAvatar killer = null;
        if (KillerRole.ModeActive && KillerRole.KillerSteamId != null)
            killer = SemiFunc.PlayerGetList().FirstOrDefault(p => p != null && KillerRole.IsKiller(p));
        // With no Killer, Reset runs once to undo the last one. It is skipped while nothing is
        // held.
        if (killer == null || killer.playerAvatarVisuals == null)
        {
            if (_scaled != null || _soundOwner != null)
                Reset();
            return;
        }

        if (_scaled != killer)
        {
            // The previous Killer gets their base scale, eye point and shadows back before the new
            // avatar's base is read.
            if (_scaled != null) { _scaled.playerAvatarVisuals.transform.localScale = _baseScale; RestoreEyes(); RestoreShadows(); }
            _scaled = killer;
            _baseScale = killer.playerAvatarVisuals.transform.localScale;
            Hunted.Logger.LogInfo($"Killer {killer.playerName} scaled x{Tuning.Killer.Scale:0.##} (model {_baseScale} -> {_baseScale * Tuning.Killer.Scale}, this game is {(killer.isLocal ? "the killer" : "a survivor")}).");
        }
        // Set from the stored base each tick rather than multiplied, so it stays at base × Scale
        // however often this runs.
        killer.playerAvatarVisuals.transform.localScale = _baseScale * Tuning.Killer.Scale;
        RaiseEyes(killer);

        // Unscaled time, so the pass keeps running while the time scale is zero.
        _shadowTimer -= Time.unscaledDeltaTime;
        if (_shadowTimer <= 0f)
        {
            _shadowTimer = 1f;
            NoShadows(killer);
        }

        // Fields are read only when the Killer changes, so a Sound later swapped into one is not
        // collected until then.
        if (_soundOwner != killer)
        {
            _soundOwner = killer;
            Sounds.Clear();
            foreach (var field in SoundFields)
                if (field.GetValue(killer) is Sound sound && sound != null)
                    Sounds.Add(sound);
        }
    }
}

// Counts the noises the Killer's body is making: footsteps, jumps and
// landings are heavy, voice is not. While any is in progress the sounds played
// are reshaped and the enemy director's investigations are suppressed.
[HarmonyPatch]
static class KillerBodyPatches
{
    /// <summary>
    /// Finalizers run even when the patched method throws, so every counted Enter gets its Leave
    /// and the counters cannot stay raised.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch(typeof(PlayerAvatar), "Footstep")]
    static void Footstep_Prefix(PlayerAvatar __instance) => Enter(__instance, heavy: true);
    [HarmonyFinalizer, HarmonyPatch(typeof(PlayerAvatar), "Footstep")]
    static void Footstep_Finalizer(PlayerAvatar __instance) => Leave(__instance, heavy: true);

    [HarmonyPrefix, HarmonyPatch(typeof(PlayerAvatar), "JumpRPC")]
    static void Jump_Prefix(PlayerAvatar __instance) => Enter(__instance, true);
    [HarmonyFinalizer, HarmonyPatch(typeof(PlayerAvatar), "JumpRPC")]
    static void Jump_Finalizer(PlayerAvatar __instance) => Leave(__instance, true);

    [HarmonyPrefix, HarmonyPatch(typeof(PlayerAvatar), "LandRPC")]
    static void Land_Prefix(PlayerAvatar __instance) => Enter(__instance, true);
    [HarmonyFinalizer, HarmonyPatch(typeof(PlayerAvatar), "LandRPC")]
    static void Land_Finalizer(PlayerAvatar __instance) => Leave(__instance, true);

    /// <summary>
    /// Voice raises Muted but not Heavy. Investigations are blocked while it runs, but only the
    /// Killer's own sounds are reshaped.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch(typeof(PlayerVoiceChat), "Update")]
    static void Voice_Prefix(PlayerVoiceChat __instance) => Enter(__instance.playerAvatar, heavy: false);
    [HarmonyFinalizer, HarmonyPatch(typeof(PlayerVoiceChat), "Update")]
    static void Voice_Finalizer(PlayerVoiceChat __instance) => Leave(__instance.playerAvatar, heavy: false);

    // Impacts of an object the Killer is holding count as the Killer's noise;
    // Muted falls when EnemyInvestigate returns, including its early returns.
    [HarmonyPrefix, HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "EnemyInvestigate",
        typeof(float), typeof(Vector3))]
    static void Impact_Prefix(PhysGrabObjectImpactDetector __instance, out bool __state)
    {
        // __state records whether Muted was raised, so the finalizer lowers it only then, even if
        // the role changes during the call.
        __state = KillerRole.ModeActive && __instance.physGrabObject != null &&
            __instance.physGrabObject.playerGrabbing.Any(g => g != null && KillerRole.IsKiller(g.playerAvatar));
        if (__state) KillerBody.Muted++;
    }
    [HarmonyFinalizer, HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "EnemyInvestigate",
        typeof(float), typeof(Vector3))]
    static void Impact_Finalizer(bool __state) { if (__state) KillerBody.Muted--; }

    // No investigation while the Killer's noise is being made.
    [HarmonyPrefix, HarmonyPatch(typeof(EnemyDirector), "SetInvestigate")]
    static bool SetInvestigate_Prefix() => KillerBody.Muted <= 0;

    static void Enter(PlayerAvatar avatar, bool heavy)
    {
        if (!KillerRole.ModeActive || !KillerRole.IsKiller(avatar)) return;
        KillerBody.Muted++;
        if (heavy) KillerBody.Heavy++;
    }
    static void Leave(PlayerAvatar avatar, bool heavy)
    {
        if (!KillerRole.ModeActive || !KillerRole.IsKiller(avatar)) return;
        // Floored at zero, because Enter and Leave each test the role separately and a Leave can
        // come without a counted Enter.
        KillerBody.Muted = Math.Max(0, KillerBody.Muted - 1);
        if (heavy) KillerBody.Heavy = Math.Max(0, KillerBody.Heavy - 1);
    }
}

// Every sound the Killer makes gets the Killer's pitch; for everyone else it
// is also quieter and carries a different range. The postfix restores the
// nominal volume and pitch.
[HarmonyPatch]
static class KillerSoundPatch
{
    /// <summary>
    /// The overload taking a position and four floats. TargetMethod hands it to Harmony.
    /// </summary>
    private static readonly MethodInfo PlayMethod = AccessTools.Method(typeof(Sound), "Play",
        new[] { typeof(Vector3), typeof(float), typeof(float), typeof(float), typeof(float) });

    static System.Reflection.MethodBase TargetMethod() => PlayMethod;

    [HarmonyPrefix]
    static void Play_Prefix(Sound __instance, ref float falloffMultiplier,
                            out (float volume, float pitch, bool ours) __state)
    {
        // The nominal values are captured before any change, for the postfix.
        __state = (__instance.Volume, __instance.Pitch, false);
        // && binds tighter than ||. While a heavy noise is in progress every sound played is
        // reshaped; otherwise only the Killer's own sounds are.
        if (!KillerRole.ModeActive || KillerBody.Heavy <= 0 && !KillerBody.IsKillerSound(__instance)) return;

        __instance.Pitch *= Tuning.Killer.SoundPitchMultiplier;
        // The Killer hears their own sounds at normal volume and range; only the pitch changes.
        if (!KillerRole.LocalIsKiller)
        {
            __instance.Volume *= Tuning.Killer.SoundVolumeMultiplier;
            falloffMultiplier *= Tuning.Killer.SoundRangeMultiplier;
        }
        __state.ours = true;
    }

    [HarmonyPostfix]
    static void Play_Postfix(Sound __instance, (float volume, float pitch, bool ours) __state)
    {
        if (!__state.ours) return;
        // Volume and Pitch live on the Sound object, so without this restore they would be
        // multiplied again on every play. falloffMultiplier is an argument and needs no restore.
        __instance.Volume = __state.volume;
        __instance.Pitch = __state.pitch;
    }
}

// The same for looping sounds.
[HarmonyPatch(typeof(Sound), "PlayLoop")]
static class KillerLoopSoundPatch
{
    [HarmonyPrefix]
    static void PlayLoop_Prefix(Sound __instance, ref float pitchMultiplier, ref float volumeMultiplier)
    {
        // Loops are reshaped through their multiplier arguments, so nothing on the Sound changes
        // or needs restoring. Heavy plays no part here.
        if (!KillerRole.ModeActive || !KillerBody.IsKillerSound(__instance)) return;
        pitchMultiplier *= Tuning.Killer.SoundPitchMultiplier;
        if (!KillerRole.LocalIsKiller)
            volumeMultiplier *= Tuning.Killer.SoundVolumeMultiplier;
    }
}

// The local Killer's collision body is scaled with the avatar.
[HarmonyPatch(typeof(PlayerCollision), "Update")]
static class KillerColliderPatch
{
    [HarmonyPostfix]
    static void Update_Postfix(PlayerCollision __instance)
    {
        if (!KillerRole.ModeActive || !KillerRole.LocalIsKiller) return;
        // Runs after the game's Update, on the Killer's own client only.
        __instance.transform.localScale *= Tuning.Killer.Scale;
    }
}

// Every enemy collider ignores every collider on the Killer's body, the
// weapon included. Re-run once a second since enemies spawn; each collider is
// paired only when it is first seen.
internal static class KillerEnemyContacts
{
    /// <summary>
    /// Instance IDs of colliders already paired. Add returning false marks one as already seen.
    /// </summary>
    private static readonly HashSet<int> KillerIgnored = [];
    private static readonly HashSet<int> EnemyIgnored = [];
    private static float _timer;

    internal static void Reset()
    {
        KillerIgnored.Clear();
        EnemyIgnored.Clear();
        // Zero, so the next Tick pairs at once.
        _timer = 0f;
    }

    internal static void Tick(float dt)
    {
        if (!KillerRole.ModeActive || KillerRole.KillerSteamId == null) return;
        _timer -= dt;
        if (_timer > 0f) return;
        _timer = 1f;

        var bodyParts = new List<Collider>();
        var killer = SemiFunc.PlayerGetList().FirstOrDefault(p => KillerRole.IsKiller(p));
        if (killer != null) bodyParts.AddRange(killer.GetComponentsInChildren<Collider>(true));
        // On the Killer's own client the controller's colliders are the body too.
        if (KillerRole.LocalIsKiller && PlayerController.instance != null)
            bodyParts.AddRange(PlayerController.instance.GetComponentsInChildren<Collider>(true));
        if (KillerWeapon.Weapon != null)
            bodyParts.AddRange(KillerWeapon.Weapon.GetComponentsInChildren<Collider>(true));
        // Avatar and controller colliders can overlap. Distinct keeps a collider from being paired
        // twice.
        bodyParts = bodyParts.Where(c => c != null).Distinct().ToList();

        var enemies = UnityEngine.Object.FindObjectsByType<EnemyParent>(FindObjectsInactive.Include, FindObjectsSortMode.None)
            .SelectMany(e => e.GetComponentsInChildren<Collider>(true))
            .Where(c => c != null)
            .ToList();

        // New colliders on either side.
        var freshBody = bodyParts.Where(c => KillerIgnored.Add(c.GetInstanceID())).ToList();
        // ToList runs each Add exactly once. A lazy query would re-run them, find nothing new and
        // pair nothing.
        var freshEnemies = enemies.Where(c => EnemyIgnored.Add(c.GetInstanceID())).ToList();
        if (freshBody.Count == 0 && freshEnemies.Count == 0) return;

        foreach (var bodyCollider in freshBody)
            foreach (var enemyCollider in enemies)
                Ignore(bodyCollider, enemyCollider);
        // New enemy colliders meet only the older body parts, because new body parts already met
        // every enemy above. With 2 old and 1 new body collider against 3 old and 1 new enemy
        // collider, that is 1×4 + 1×2 = 6 pairs rather than all 12.
        foreach (var enemyCollider in freshEnemies)
            foreach (var bodyCollider in bodyParts.Except(freshBody))
                Ignore(bodyCollider, enemyCollider);
    }

    private static void Ignore(Collider first, Collider second)
    {
        // A collider is never paired with itself.
        if (first != null && second != null && first != second)
            Physics.IgnoreCollision(first, second, true);
    }
}
