using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Hunted;

/// <summary>
/// Which hiders the killer sees. A score climbs with nearness times the square of how directly he
/// looks at them, against a threshold set by stance: standing shows at once, crouching and crawling
/// need more. On the killer's client everyone he does not see has their renderers switched off.
/// </summary>
internal static class KillerVision
{
    private static float ProximityRange => Tuning.Vision.ProximityRange;

    private static float ChargePerSecond => Tuning.Vision.ChargePerSecond;
    private static float DecayPerSecond => Tuning.Vision.DecayPerSecond;
    private static float FastDecayPerSecond => Tuning.Vision.FastDecayPerSecond;

    private static float CrouchThreshold => Tuning.Vision.CrouchThreshold;
    private static float CrawlThreshold => Tuning.Vision.CrawlThreshold;

    /// <summary>
    /// How long a seen hider stays shown after stepping down into a stance with a higher threshold;
    /// also sets how far above its threshold the score may climb.
    /// </summary>
    private static float RevealLingerSeconds => Tuning.Vision.RevealLingerSeconds;

    // Per hider, on the killer's client; renderers are re-collected every 0.25 s.
    private class Spot
    {
        internal float Score;
        internal bool Shown;                 // whether the killer sees them now
        internal bool InRange;               // within proximity range
        internal float HurtUntil;            // a hit reveals them outright until then
        internal float HoldUntil;            // stays shown until then after stepping down while seen
        internal float Threshold;            // last evaluation's stance threshold
        internal float RendererRefresh;
        internal bool Logged;
        internal bool RenderersLogged;
        internal Renderer[] Renderers = Array.Empty<Renderer>();
    }

    /// <summary>
    /// Keyed by Component, so objects other than players can be tracked through
    /// RevealHurt(Component).
    /// </summary>
    private static readonly Dictionary<Component, Spot> Spots = new();

    // Seconds until the next evaluation; in between, visibility is only reapplied.
    private static float _checkTimer;

    /// <summary>
    /// Renderers are switched back on before the entries are dropped; without this, cleared hiders
    /// would stay invisible.
    /// </summary>
    internal static void Reset()
    {
        foreach (var spot in Spots.Values)
            foreach (var mesh in spot.Renderers)
                if (mesh != null) mesh.forceRenderingOff = false;
        Spots.Clear();
    }

    /// <summary>
    /// Requires range unless the hider was recently hit. IsSeen below ignores range.
    /// </summary>
    internal static bool IsRevealed(PlayerAvatar player) =>
        player != null && Spots.TryGetValue(player, out var spot) &&
        (Time.time < spot.HurtUntil || (spot.Shown && spot.InRange));

    /// <summary>Shown or recently hit, whether or not they are in range.</summary>
    internal static bool IsSeen(PlayerAvatar player) =>
        player != null && Spots.TryGetValue(player, out var spot) && (spot.Shown || Time.time < spot.HurtUntil);

    /// <summary>On the killer's client, a hit hider is shown outright for a while.</summary>
    internal static void RevealHurt(PlayerAvatar player)
    {
        if (!KillerRole.ModeActive || !KillerRole.LocalIsKiller || player == null) return;
        // Never tracks the local player or the killer.
        if (player.isLocal || KillerRole.IsKiller(player)) return;

        if (!Spots.TryGetValue(player, out var spot)) Spots[player] = spot = new Spot();
        // Max keeps a longer reveal that is already running from being cut short.
        spot.HurtUntil = Mathf.Max(spot.HurtUntil, Time.time + Tuning.Vision.HitRevealSeconds);
    }

    /// <summary>
    /// Unlike the player overload, this one makes no mode or role checks.
    /// </summary>
    internal static void RevealHurt(Component key)
    {
        if (!Spots.TryGetValue(key, out var spot)) Spots[key] = spot = new Spot();
        spot.HurtUntil = Mathf.Max(spot.HurtUntil, Time.time + Tuning.Vision.HitRevealSeconds);
    }

    // ----- the killer's side: his own eyes -----

    internal static void Tick(float dt)
    {
        if (!KillerRole.ModeActive || !KillerRole.LocalIsKiller)
        {
            // Leaving the mode or the role restores every hidden renderer.
            if (Spots.Count > 0) Reset();
            return;
        }

        var camera = CameraUtils.Instance != null ? CameraUtils.Instance.MainCamera : null;
        if (camera == null) return;

        SteadyFog();

        _checkTimer -= dt;
        // Between evaluations, visibility is still reapplied every frame.
        if (_checkTimer > 0f) { ApplyVisibility(); return; }
        // Carrying the overshoot forward, so a long frame still counts its full time.
        var step = 0.1f + Mathf.Max(0f, -_checkTimer);
        _checkTimer = 0.1f;

        foreach (var player in SemiFunc.PlayerGetList())
        {
            if (player == null || player.isLocal || KillerRole.IsKiller(player)) continue;

            Evaluate(camera, new Subject(player, player.playerName, player.PlayerVisionTarget.VisionTransform.position, player.isDisabled,
                player.isCrouching, player.isCrawling, player.isTumbling, KillerRoomRules.CannotHide(player)), step);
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

        internal Subject(Component key, string name, Vector3 target, bool disabled,
            bool crouching, bool crawling, bool tumbling, bool exposed)
        { Key = key; Name = name; Target = target; Disabled = disabled; Crouching = crouching; Crawling = crawling; Tumbling = tumbling; Exposed = exposed; }
    }

    /// <summary>Updates one hider's score and whether the killer sees them.</summary>
    private static void Evaluate(Camera camera, Subject subject, float step)
    {
        if (!Spots.TryGetValue(subject.Key, out var spot)) Spots[subject.Key] = spot = new Spot();

        // Where they cannot hide, every stance counts as standing; tumbling counts as crouching.
        var exposed = subject.Exposed;
        var crawling = subject.Crawling && !subject.Tumbling && !exposed;
        var crouching = (subject.Crouching || subject.Tumbling) && !exposed;
        // Standing gives a threshold of 0. The score never drops below 0, so a standing hider who
        // is not disabled is always shown.
        var threshold = crawling ? CrawlThreshold : crouching ? CrouchThreshold : 0f;

        var toTarget = subject.Target - camera.transform.position;
        var distance = toTarget.magnitude;
        spot.InRange = distance <= ProximityRange;

        var charge = 0f;
        if (!subject.Disabled && spot.InRange && distance > 0.01f)
        {
            var directness = Mathf.Clamp01(Vector3.Dot(camera.transform.forward, toTarget / distance));
            // Both factors are squared. With a range of 10 m, 5 m away and a directness of 0.5,
            // charge is 0.25 × 0.25 = 0.0625 of ChargePerSecond. A target behind the camera clamps
            // to 0.
            charge = ChargePerSecond * Mathf.Pow(1f - distance / ProximityRange, 2f) * Mathf.Pow(directness, 2f);
        }

        // The score is capped a little above the stance's threshold, so it falls back quickly.
        var ceiling = threshold + RevealLingerSeconds * DecayPerSecond;

        // Weak sight decays at the faster rate.
        var rate = charge > DecayPerSecond ? charge - DecayPerSecond : charge - FastDecayPerSecond;
        spot.Score = Mathf.Clamp(spot.Score + rate * step, 0f, ceiling);

        // Stepping down into a harder stance while seen keeps the hider shown for a while.
        if (threshold > spot.Threshold && spot.Shown) spot.HoldUntil = Time.time + RevealLingerSeconds;

        spot.Threshold = threshold;
        // Disabled hiders are never shown by score, though a hit can still show them.
        spot.Shown = !subject.Disabled && (spot.Score >= threshold || Time.time < spot.HoldUntil);

        // Logs only when Shown changes.
        if (spot.Shown != spot.Logged)
        {
            spot.Logged = spot.Shown;
            var posture = exposed ? "in the killer room" :
                crawling ? "crawling" :
                crouching ? subject.Tumbling ? "tumbled" : "crouching" : "standing";
            Hunted.Logger.LogDebug($"Killer {(spot.Shown ? "spotted" : "lost")} {subject.Name} at {distance:0.#} m ({posture}, score {spot.Score:0.##} of {threshold:0.##}).");
        }
    }

    // ----- the killer's fog -----

    /// <summary>
    /// While a level is generated and a fog end is configured, holds the killer's fog and far clip
    /// plane at the configured distances.
    /// </summary>
    private static void SteadyFog()
    {
        var far = HuntedConfig.KillerFogEnd.Value;
        var director = EnvironmentDirector.Instance;

        // A fog end of 0 or less turns the override off.
        if (far <= 0f || director == null || LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated)
            return;

        // Fog start stays at least 1 m short of the end, and the far clip sits 1 m beyond it.
        var start = Mathf.Min(HuntedConfig.KillerFogStart.Value, far - 1f);
        director.OverrideFogDistance(new Vector2(start, far), 0.2f);
        director.FarClipPlaneOverride(far + 1f, 0.2f);
    }

    // ----- showing them -----

    /// <summary>Switches each hider's renderers on or off by whether the killer sees them.</summary>
    private static void ApplyVisibility()
    {
        foreach (var pair in Spots)
        {
            var key = pair.Key;
            var spot = pair.Value;
            if (key == null) continue;

            // Renderers are gathered again every 0.25 s, so renderers added later are picked up.
            if (Time.time >= spot.RendererRefresh)
            {
                spot.RendererRefresh = Time.time + 0.25f;

                var meshes = new List<Renderer>(key.GetComponentsInChildren<Renderer>(true));
                if (key is PlayerAvatar player)
                {
                    // The avatar's parent, model and tumble carry renderers of their own.
                    if (player.transform.parent != null)
                        meshes.AddRange(player.transform.parent.GetComponentsInChildren<Renderer>(true));
                    if (player.playerAvatarVisuals != null) meshes.AddRange(player.playerAvatarVisuals.GetComponentsInChildren<Renderer>(true));
                    if (player.tumble != null) meshes.AddRange(player.tumble.GetComponentsInChildren<Renderer>(true));
                }
                // The death head is never hidden.
                var head = key is PlayerAvatar avatar && avatar.playerDeathHead != null ? avatar.playerDeathHead.transform : null;
                if (head != null)
                {
                    foreach (var mesh in meshes) if (mesh != null && mesh.transform.IsChildOf(head)) mesh.forceRenderingOff = false;
                    meshes.RemoveAll(r => r != null && r.transform.IsChildOf(head));
                }
                // Particle renderers are excluded. Distinct removes duplicates, since the parent
                // scan overlaps the avatar's own children.
                spot.Renderers = meshes.Where(r => r != null && r is not ParticleSystemRenderer).Distinct().ToArray();

                if (!spot.RenderersLogged && key is PlayerAvatar caught && spot.Renderers.Length > 0)
                {
                    spot.RenderersLogged = true;
                    var visuals = caught.playerAvatarVisuals;
                    Hunted.Logger.LogDebug($"Hiding {spot.Renderers.Length} renderers of {caught.playerName} " +
                        $"(model is a child of the avatar: {visuals != null && visuals.transform.IsChildOf(caught.transform)}, " +
                        $"model renderers: {(visuals != null ? visuals.GetComponentsInChildren<Renderer>(true).Length : 0)}).");
                }
            }

            // A recent hit shows the hider even when out of range or disabled.
            var shown = spot.Shown || Time.time < spot.HurtUntil;
            foreach (var mesh in spot.Renderers)
                if (mesh != null) mesh.forceRenderingOff = !shown;
        }
    }
}
