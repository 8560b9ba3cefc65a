/*
 * For a local killer, every 0.2 s each other active, non-killer player with visuals is tested
 * against the registered predicates, and a player who matches, or whose linger window has not run
 * out, gets an x-ray, a hum and a map dot, plus an alert sound when the reveal begins and the
 * cooldown allows. Tick drives each pass, Update handles one player, and Hide removes one player's
 * effects, including for players no longer seen in a pass. All state sits in static collections
 * keyed by the player component. Reset clears it when the mode is off or the local player is not
 * the killer. The built-in room predicate is added on the first active tick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Hunted;

/// <summary>
///     The killer sees survivors who are in his room: each one gets a marker on the map, an x-ray and a sound.
/// </summary>
static class SurvivorReveal
{
    /// <summary>
    /// Yellow tint applied to each map dot in AddMarker.
    /// </summary>
    internal static readonly Color Color = new(1f, 1f, 0f);
    /// <summary>
    /// A subject counts as matched when any predicate here returns true. Reset does not clear this
    /// list, so added sources stay registered across rounds.
    /// </summary>
    private static readonly List<Func<Subject, bool>> Sources = [];
    /// <summary>
    /// Holds the keys shown right now. Tick hides any of them that are missing from the current
    /// pass.
    /// </summary>
    private static readonly HashSet<Component> Revealed = [];
    /// <summary>
    /// Time.time of each key's last alert. Hide keeps it, so a player hidden and shown again within
    /// AlertCooldownSeconds gets no second alert.
    /// </summary>
    private static readonly Dictionary<Component, float> LastChime = [];
    private static readonly Dictionary<Component, MapCustom> Markers = [];
    private static readonly Dictionary<Component, AudioSource> Hums = [];
    /// <summary>
    /// A matching pass moves each key's deadline forward. The reveal lasts until Time.time reaches
    /// it.
    /// </summary>
    private static readonly Dictionary<Component, float> RevealedUntil = [];
    private static Sprite _dot;
    private static float _timer;
    /// <summary>
    /// Set by RegisterBuiltIn and never cleared by Reset, so the built-in source is added only
    /// once.
    /// </summary>
    private static bool _registered;

    internal static void AddSource(Func<Subject, bool> source)
    {
        Sources.Add(source);
    }

    private static void RegisterBuiltIn()
    {
        _registered = true;
        // Because of short-circuiting, the tile check runs only after KillerRoom.Ensure() returns
        // true. A distance of 0 tiles means the subject is inside the room.
        AddSource(subject => KillerRoom.Ensure() && KillerRoom.TilesFromRoom(subject.Position) == 0);
    }

    internal static void Reset()
    {
        Revealed.Clear();
        LastChime.Clear();
        RevealedUntil.Clear();
        // RemoveMarker returns early on null, so destroyed markers are skipped.
        foreach (var marker in Markers.Values) RemoveMarker(marker);
        Markers.Clear();
        foreach (var hum in Hums.Values)
            if (hum != null)
                Object.Destroy(hum.gameObject);
        Hums.Clear();
        KillerXray.Reset();
        _timer = 0;
    }

    internal static void Tick(float dt)
    {
        // When the mode is off or the local player is not the killer, leftover effects are torn
        // down once and nothing else runs.
        if (!KillerRole.ModeActive || !KillerRole.LocalIsKiller)
        {
            if (Revealed.Count > 0 || Markers.Count > 0) Reset();
            return;
        }

        if (!_registered) RegisterBuiltIn();
        _timer -= dt;
        if (_timer > 0) return;
        // Throttles passes. At 0.05 s per frame the timer reaches zero every fourth frame.
        _timer = 0.2f;

        var seen = new HashSet<Component>();
        foreach (var player in SemiFunc.PlayerGetList())
        {
            if (player == null || player.isLocal || KillerRole.IsKiller(player) || player.isDisabled ||
                !player.gameObject.activeInHierarchy || player.playerAvatarVisuals == null) continue;
            // The player component is both the key and the Player. The visuals transform is the
            // Root that the x-ray and hum attach to.
            Update(new Subject(player, player.transform.position, player.playerAvatarVisuals.transform, player), seen);
        }

        // ToList copies the keys first, because Hide removes entries from Revealed during the
        // loop. Destroyed players compare equal to null and are hidden too.
        foreach (var gone in Revealed.Where(k => k == null || !seen.Contains(k)).ToList())
        {
            Hide(gone);
            if (gone != null) RevealedUntil.Remove(gone);
        }
    }

    private static void Update(Subject subject, HashSet<Component> seen)
    {
        seen.Add(subject.Key);
        var matched = Sources.Any(source => source(subject));
        // Worked example with a linger of 3: a match at t=10 reveals until 13. At t=12.8, with no
        // match, the player is still shown, and at t=13 they are hidden.
        if (matched) RevealedUntil[subject.Key] = Time.time + Tuning.KillerRoom.RevealLingerSeconds;
        var lingering = RevealedUntil.TryGetValue(subject.Key, out var until) && Time.time < until;
        if (!lingering)
        {
            if (Revealed.Contains(subject.Key)) Hide(subject.Key);
            return;
        }

        var justRevealed = false;
        // Add returns true only on the change from hidden to shown, so the alert never repeats
        // while a reveal continues. With a cooldown of 3, a reveal at t=10 chimes, a re-reveal at
        // t=12 is silent, and one at t=13 chimes.
        if (Revealed.Add(subject.Key))
            if (!LastChime.TryGetValue(subject.Key, out var when) ||
                Time.time - when >= Tuning.KillerRoom.AlertCooldownSeconds)
            {
                LastChime[subject.Key] = Time.time;
                RoomAlert.Play(subject.Position);
                justRevealed = true;
            }

        KillerXray.Show(subject.Key, subject.Root);
        // Recreates the hum when none is stored or it was destroyed. justRevealed is true only
        // when an alert played on this pass.
        if (!Hums.TryGetValue(subject.Key, out var hum) || hum == null)
        {
            hum = RoomAlert.StartHum(subject.Root, justRevealed);
            if (hum != null) Hums[subject.Key] = hum;
        }

        // A new dot is built when the marker or its map entity no longer exists.
        if (!Markers.TryGetValue(subject.Key, out var marker) || marker == null ||
            marker.mapCustomEntity == null) AddMarker(subject);
    }

    private static void Hide(Component key)
    {
        Revealed.Remove(key);
        KillerXray.Hide(key);
        if (Hums.TryGetValue(key, out var hum))
        {
            RoomAlert.StopHum(hum);
            Hums.Remove(key);
        }

        if (Markers.TryGetValue(key, out var marker))
        {
            RemoveMarker(marker);
            Markers.Remove(key);
        }
    }

    private static void AddMarker(Subject subject)
    {
        if (Map.Instance == null || Map.Instance.CustomObject == null) return;
        // Removes the old marker first, so a key never carries two MapCustom components.
        if (Markers.TryGetValue(subject.Key, out var old)) RemoveMarker(old);
        var marker = subject.Key.gameObject.AddComponent<MapCustom>();
        marker.autoAdd = false;
        marker.sprite = Dot();
        marker.color = Color;
        marker.fadeAlpha = 1f;
        marker.Add();
        // The scale is applied after Add, only when Add produced an entity.
        if (marker.mapCustomEntity != null) marker.mapCustomEntity.transform.localScale *= Tuning.KillerRoom.DotScale;
        Markers[subject.Key] = marker;
    }

    private static void RemoveMarker(MapCustom marker)
    {
        if (marker == null) return;
        if (marker.mapCustomEntity != null) Object.Destroy(marker.mapCustomEntity.gameObject);
        Object.Destroy(marker);
    }

    private static Sprite Dot()
    {
        if (_dot != null) return _dot;
        var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
        for (var x = 0; x < 64; x++)
        for (var y = 0; y < 64; y++)
        {
            // The distance is scaled so the edge radius of 32 px equals 1. Alpha is
            // clamp((1−d)·8): fully opaque up to d=0.875 (28 px), and at d=0.95 it is 0.4.
            var distance = Vector2.Distance(new Vector2(x, y), new Vector2(31.5f, 31.5f)) / 32f;
            texture.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01((1f - distance) * 8f)));
        }

        texture.Apply();
        // Built once and cached. At 64 pixels per unit the sprite spans one world unit, with its
        // pivot at the centre.
        return _dot = Sprite.Create(texture, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 64f);
    }

    internal readonly struct Subject
    {
        internal readonly Component Key;
        internal readonly Vector3 Position;
        internal readonly Transform Root;
        internal readonly PlayerAvatar Player;

        internal Subject(Component key, Vector3 position, Transform root, PlayerAvatar player)
        {
            Key = key;
            Position = position;
            Root = root;
            Player = player;
        }
    }
}
