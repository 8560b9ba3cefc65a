using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

namespace Hunted;

/// <summary>
/// What the killer sees. A survivor stays hidden until the killer has watched them closely enough, within range, to build
/// up a score past the threshold of their posture. Being hurt always shows them for a moment. The killer also gets a
/// night-vision light and a fog held at the configured distance.
/// </summary>
internal static class KillerVision
{
    /// <summary>How much of each survivor the killer has seen in the open, and whether they are shown now.</summary>
    private class Spot
    {
        internal float Score;
        internal bool Shown;
        internal bool InRange;
        internal float HurtUntil;
        internal float HoldUntil;
        internal float Threshold;
        internal Renderer[] Renderers = Array.Empty<Renderer>();
        internal float RendererRefresh;
        internal bool Logged;
        internal bool RenderersLogged;
    }

    /// <summary>
    /// This is keyed by Component so that the dummy survivor shares the table with player avatars.
    /// Entries stay until Reset; keys whose objects are destroyed compare equal to null and are
    /// skipped when visibility is applied.
    /// </summary>
    private static readonly Dictionary<Component, Spot> Spots = new();

    /// <summary>
    /// How close a survivor must be to be seen at all, and how fast the killer's gaze fills the score.
    /// </summary>
    private static float ProximityRange => Tuning.Vision.ProximityRange;
    private static float ChargePerSecond => Tuning.Vision.ChargePerSecond;
    private static float DecayPerSecond => Tuning.Vision.DecayPerSecond;
    /// <summary>The drop when the gaze is too weak to charge the score.</summary>
    private static float FastDecayPerSecond => Tuning.Vision.FastDecayPerSecond;
    /// <summary>The score a crouching or tumbling survivor needs before being shown.</summary>
    private static float CrouchThreshold => Tuning.Vision.CrouchThreshold;
    /// <summary>The score a crawling survivor needs before being shown.</summary>
    private static float CrawlThreshold => Tuning.Vision.CrawlThreshold;
    /// <summary>How long a sighting holds after the survivor takes a posture that needs more score, and how much score
    /// above the threshold can be built up.</summary>
    private static float RevealLingerSeconds => Tuning.Vision.RevealLingerSeconds;

    internal static void Reset()
    {
        foreach (var spot in Spots.Values)
        {
            foreach (var renderer in spot.Renderers)
            {
                if (renderer != null)
                {
                    // Rendering has to be turned back on here, or the survivors would stay
                    // invisible once the mode ends or this client stops being the killer.
                    renderer.forceRenderingOff = false;
                }
            }
        }
        Spots.Clear();
        if (_nightLight != null)
        {
            UnityEngine.Object.Destroy(_nightLight);
        }
        _nightLight = null;
        if (_grading != null)
        {
            _grading.colorFilter.value = _filter;
            _grading.postExposure.value = _exposure;
        }
        _grading = null;
    }

    internal static bool IsRevealed(PlayerAvatar player)
    {
        // Hurt shows a survivor at any distance. A sighting counts here only while the survivor is
        // also in range, so names and subtitles fade out of range even while the body may still
        // render.
        return player != null && Spots.TryGetValue(player, out var spot) && (Time.time < spot.HurtUntil || (spot.Shown && spot.InRange));
    }

    internal static void RevealHurt(PlayerAvatar player)
    {
        if (!KillerRole.ModeActive || !KillerRole.LocalIsKiller || player == null || player.isLocal || KillerRole.IsKiller(player))
        {
            return;
        }
        if (!Spots.TryGetValue(player, out var spot))
        {
            spot = new Spot();
            Spots[player] = spot;
        }
        // Max keeps a later, shorter reveal from cutting an earlier one short.
        spot.HurtUntil = Mathf.Max(spot.HurtUntil, Time.time + Tuning.Vision.HitRevealSeconds);
    }

    private static float _checkTimer;

    internal static void Tick(float dt)
    {
        if (!KillerRole.ModeActive || !KillerRole.LocalIsKiller)
        {
            // This resets only when there is something to clear, so it does not run every frame.
            if (Spots.Count > 0 || _nightLight != null)
            {
                Reset();
            }
            return;
        }
        var camera = CameraUtils.Instance != null ? CameraUtils.Instance.MainCamera : null;
        if (camera == null)
        {
            return;
        }
        NightVision(camera);
        SteadyFog();
        _checkTimer -= dt;
        // The survivors are judged ten times a second; in between, only the current visibility is applied.
        if (_checkTimer > 0f)
        {
            ApplyVisibility();
            return;
        }
        // The interval counts the time since the last judgement, overshoot included: a frame that
        // leaves the timer at -0.03 gives a step of 0.13 seconds, so the score moves at the same
        // rate whatever the frame rate.
        var interval = 0.1f + Mathf.Max(0f, -_checkTimer);
        _checkTimer = 0.1f;
        foreach (var avatar in SemiFunc.PlayerGetList())
        {
            if (avatar == null || avatar.isLocal || KillerRole.IsKiller(avatar))
            {
                continue;
            }
            Evaluate(camera, new Subject(avatar, avatar.playerName, avatar.PlayerVisionTarget.VisionTransform.position,
                avatar.isDisabled, avatar.isCrouching, avatar.isCrawling, avatar.isTumbling, KillerRoomRules.CannotHide(avatar)), interval);
        }
        // The dummy survivor is judged by the same rules as the survivors.
        var dummy = DummySurvivor.Current;
        if (dummy != null)
        {
            // The dummy has no room check of its own, so it is judged by its position.
            var exposed = KillerRoomRules.CannotHideAt(dummy.transform.position);
            Evaluate(camera, new Subject(dummy, "the dummy survivor", dummy.TargetPosition, false, dummy.Crouching, false, dummy.Tumbling, exposed), interval);
        }
        ApplyVisibility();
    }

    private readonly struct Subject
    {
        internal readonly Component Key;
        internal readonly string Name;
        internal readonly Vector3 Target;
        internal readonly bool Disabled;
        internal readonly bool Crouching;
        internal readonly bool Crawling;
        internal readonly bool Tumbling;
        internal readonly bool Exposed;

        internal Subject(Component key, string name, Vector3 target, bool disabled, bool crouching, bool crawling, bool tumbling, bool exposed)
        {
            Key = key;
            Name = name;
            Target = target;
            Disabled = disabled;
            Crouching = crouching;
            Crawling = crawling;
            Tumbling = tumbling;
            Exposed = exposed;
        }
    }

    private static void Evaluate(Camera camera, Subject subject, float step)
    {
        if (!Spots.TryGetValue(subject.Key, out var spot))
        {
            spot = new Spot();
            Spots[subject.Key] = spot;
        }
        // A survivor the killer room rules expose counts as standing, whatever their posture.
        var exposed = subject.Exposed;
        // Crawling takes the higher crawl threshold unless the survivor is also tumbling; a
        // tumbling survivor falls through to the crouch threshold on the next line.
        var crawling = subject.Crawling && !subject.Tumbling && !exposed;
        var crouching = (subject.Crouching || subject.Tumbling) && !exposed;
        // A standing or exposed survivor gets a threshold of zero, and since the score never drops
        // below zero, they are shown whenever they are not disabled.
        var threshold = crawling ? CrawlThreshold : crouching ? CrouchThreshold : 0f;
        var offset = subject.Target - camera.transform.position;
        var distance = offset.magnitude;
        spot.InRange = distance <= ProximityRange;
        var gaze = 0f;
        // The gaze charges by how directly the camera points at the survivor and by how close they are; a disabled
        // survivor is never charged.
        if (!subject.Disabled && spot.InRange && distance > 0.01f)
        {
            // Aim runs from 0 to 1 and is 0 for anything beside or behind the camera. Squaring it
            // makes the charge drop off quickly away from the centre of view.
            var aim = Mathf.Clamp01(Vector3.Dot(camera.transform.forward, offset / distance));
            // Proximity is 1 right at the camera and 0 at the edge of the range. With a range of
            // 10 m, a survivor 5 m away gives (1 - 0.5)² = 0.25.
            var proximity = Mathf.Pow(1f - distance / ProximityRange, 2f);
            gaze = ChargePerSecond * aim * aim * proximity;
        }
        // The ceiling the score can reach: high enough to cross the threshold, and to carry the sighting
        // through a short fall.
        var ceiling = threshold + RevealLingerSeconds * DecayPerSecond;
        // A strong enough gaze charges the score; otherwise it falls at the fast rate.
        var speed = gaze > DecayPerSecond ? gaze - DecayPerSecond : gaze - FastDecayPerSecond;
        spot.Score = Mathf.Clamp(spot.Score + speed * step, 0f, ceiling);
        // A shown survivor who takes a posture that needs more score is held in sight for a while.
        if (threshold > spot.Threshold && spot.Shown)
        {
            spot.HoldUntil = Time.time + RevealLingerSeconds;
        }
        spot.Threshold = threshold;
        // A disabled survivor is never shown this way, whatever their score or hold. Only the hurt
        // timer can still show them.
        spot.Shown = !subject.Disabled && (spot.Score >= threshold || Time.time < spot.HoldUntil);
        if (spot.Shown != spot.Logged)
        {
            spot.Logged = spot.Shown;
            var state = exposed ? "in the killer room" : crawling ? "crawling" : crouching ? subject.Tumbling ? "tumbled" : "crouching" : "standing";
            Hunted.Logger.LogDebug($"Killer {(spot.Shown ? "spotted" : "lost")} {subject.Name} at {distance:0.#} m ({state}, score {spot.Score:0.##} of {threshold:0.##}).");
        }
    }

    private static void ApplyVisibility()
    {
        foreach (var pair in Spots)
        {
            var key = pair.Key;
            var spot = pair.Value;
            if (key == null)
            {
                continue;
            }
            // The renderers of the avatar, its parent, its visuals and its tumble rig are collected again every quarter
            // second; particle renderers are left alone.
            if (Time.time >= spot.RendererRefresh)
            {
                spot.RendererRefresh = Time.time + 0.25f;
                // Inactive children are included, so renderers that are switched on later are
                // hidden too.
                var found = new List<Renderer>(key.GetComponentsInChildren<Renderer>(true));
                if (key is PlayerAvatar player)
                {
                    if (player.transform.parent != null)
                    {
                        found.AddRange(player.transform.parent.GetComponentsInChildren<Renderer>(true));
                    }
                    if (player.playerAvatarVisuals != null)
                    {
                        found.AddRange(player.playerAvatarVisuals.GetComponentsInChildren<Renderer>(true));
                    }
                    if (player.tumble != null)
                    {
                        found.AddRange(player.tumble.GetComponentsInChildren<Renderer>(true));
                    }
                }
                // Distinct is needed because the parent's children can include the avatar and its
                // visuals, which would list the same renderer twice.
                spot.Renderers = found.Where(r => r != null && r is not ParticleSystemRenderer).Distinct().ToArray();
                if (!spot.RenderersLogged && key is PlayerAvatar caught && spot.Renderers.Length > 0)
                {
                    spot.RenderersLogged = true;
                    var model = caught.playerAvatarVisuals;
                    Hunted.Logger.LogDebug($"Hiding {spot.Renderers.Length} renderers of {caught.playerName} (model is a child of the avatar: {model != null && model.transform.IsChildOf(caught.transform)}, model renderers: {(model != null ? model.GetComponentsInChildren<Renderer>(true).Length : 0)}).");
                }
            }
            // Renderers follow Shown alone, not InRange. This differs from the rule that
            // IsRevealed applies to names and subtitles.
            var shown = spot.Shown || Time.time < spot.HurtUntil;
            foreach (var renderer in spot.Renderers)
            {
                if (renderer != null)
                {
                    renderer.forceRenderingOff = !shown;
                }
            }
        }
    }

    /// <summary>
    /// Holds the fog at the configured distance through the environment director's override once the level is generated;
    /// a fog end of zero or less leaves the game's fog alone.
    /// </summary>
    private static void SteadyFog()
    {
        var end = HuntedConfig.KillerFogEnd.Value;
        var director = EnvironmentDirector.Instance;
        if (end <= 0f || director == null || LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated)
        {
            return;
        }
        // The fog start is kept at least 1 below the end. For example, with a configured start of
        // 30 and an end of 25, the start becomes 24.
        var start = Mathf.Min(HuntedConfig.KillerFogStart.Value, end - 1f);
        director.OverrideFogDistance(new Vector2(start, end), 0.2f);
        // The far clip plane is kept just past the end of the fog.
        director.FarClipPlaneOverride(end + 1f, 0.2f);
    }

    private static GameObject? _nightLight;
    // The grading tinted for night vision, with its colour filter and exposure from before.
    private static ColorGrading? _grading;
    private static Color _filter;
    private static float _exposure;

    private static void NightVision(Camera camera)
    {
        if (_nightLight == null)
        {
            // The light is created only once and follows the camera as its child.
            _nightLight = new GameObject("Hunted Night Vision");
            _nightLight.transform.SetParent(camera.transform, false);
            var light = _nightLight.AddComponent<Light>();
            light.type = LightType.Point;
            light.shadows = LightShadows.None;
            light.color = new Color(0.55f, 1f, 0.6f);
        }
        var torch = _nightLight.GetComponent<Light>();
        // Range and intensity are read again every tick, so changes to the config take effect
        // while the mode is running.
        torch.range = HuntedConfig.NightVisionRange.Value;
        torch.intensity = HuntedConfig.NightVisionIntensity.Value;
        var grading = PostProcessing.Instance != null ? PostProcessing.Instance.colorGrading : null;
        if (grading != null)
        {
            // Taken once for each grading, so Reset puts back the picture as it was.
            if (!ReferenceEquals(_grading, grading))
            {
                _grading = grading;
                _filter = grading.colorFilter.value;
                _exposure = grading.postExposure.value;
            }
            grading.colorFilter.value = new Color(0.6f, 1f, 0.65f);
            grading.postExposure.value = 0.6f;
        }
    }
}

/// <summary>
/// Hides the killer's flashlight, hides the subtitles and names of survivors the killer has not spotted, and shows a
/// survivor to the killer for a moment when their health drops.
/// </summary>
[HarmonyPatch]
internal static class KillerVisionPatches
{
    [HarmonyPatch(typeof(FlashlightController), "Update")]
    [HarmonyPrefix]
    private static void Flashlight_Prefix(FlashlightController __instance)
    {
        if (KillerRole.IsKiller(__instance.PlayerAvatar))
        {
            __instance.hideFlashlight = true;
        }
    }

    [HarmonyPatch(typeof(WorldSpaceUITTS), "Update")]
    [HarmonyPostfix]
    private static void Subtitle_Postfix(WorldSpaceUITTS __instance)
    {
        if (!KillerRole.LocalIsKiller || __instance.playerAvatar == null || __instance.text == null ||
            __instance.playerAvatar.isLocal || KillerRole.IsKiller(__instance.playerAvatar) || KillerVision.IsRevealed(__instance.playerAvatar))
        {
            return;
        }
        var color = __instance.text.color;
        // Only the alpha is cleared, so the game's own text colour comes back as soon as the
        // survivor is revealed.
        color.a = 0f;
        __instance.text.color = color;
    }

    [HarmonyPatch(typeof(PlayerHealth), nameof(PlayerHealth.UpdateHealthRPC))]
    [HarmonyPrefix]
    private static void UpdateHealth_Prefix(PlayerHealth __instance, out int __state)
    {
        // The health before the RPC is captured here. The postfix then reveals the survivor only
        // on a drop, not on healing or an unchanged value.
        __state = __instance.health;
    }

    [HarmonyPatch(typeof(PlayerHealth), nameof(PlayerHealth.UpdateHealthRPC))]
    [HarmonyPostfix]
    private static void UpdateHealth_Postfix(PlayerHealth __instance, int __state)
    {
        if (__instance.health < __state && __instance.playerAvatar != null)
        {
            KillerVision.RevealHurt(__instance.playerAvatar);
        }
    }

    [HarmonyPatch(typeof(WorldSpaceUIPlayerName), "Update")]
    [HarmonyPostfix]
    private static void PlayerName_Postfix(WorldSpaceUIPlayerName __instance)
    {
        // Only survivors' names go dark, as with subtitles.
        if (KillerRole.LocalIsKiller && __instance.playerAvatar != null && !KillerRole.IsKiller(__instance.playerAvatar) &&
            !KillerVision.IsRevealed(__instance.playerAvatar))
        {
            // This runs after the game's own Update, so it overrides the colour set for this
            // frame.
            __instance.text.color = new Color(1f, 1f, 1f, 0f);
        }
    }
}
