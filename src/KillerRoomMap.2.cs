/*
 * Recolours the killer room's minimap pieces and lights red and, for the local killer, tracks
 * survivors standing in the room with map markers. Tick drives both on each call: survivor
 * tracking runs first, then the room module, if one is found, is tinted. The Done and LightsDone
 * sets record instance IDs so each object is tinted or rescaled only once, until Reset clears them
 * for a new pass. Markers and Inside hold per-survivor state that TrackSurvivors updates and
 * ClearMarkers tears down.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Hunted;

// The killer room's map pieces and lights are tinted red. For the killer, every survivor
// standing in the room shows up as a live marker on the map, with a warning sound when one enters.
internal static class KillerRoomMap
{
    private static readonly Color Tint = new Color(0.85f, 0.02f, 0.02f);
    private static readonly HashSet<int> Done = new HashSet<int>();
    private static readonly HashSet<int> LightsDone = new HashSet<int>();
    private static readonly Dictionary<PlayerAvatar, MapCustom> Markers = new Dictionary<PlayerAvatar, MapCustom>();
    private static readonly HashSet<PlayerAvatar> Inside = new HashSet<PlayerAvatar>();
    private static Sprite _dot;
    /// <summary>
    /// Starting at -100 lets the first entry sound the alert at once for any cooldown up to 100
    /// seconds.
    /// </summary>
    private static float _lastAlert = -100f;

    internal static void Reset()
    {
        Done.Clear();
        LightsDone.Clear();
        ClearMarkers();
    }

    // Tracks the survivors, then tints each map piece and light of the room once.
    internal static void Tick()
    {
        if (!KillerRole.ModeActive || !KillerRoom.Ensure()) return;
        // Tracking runs before the module lookup, so markers still update when the room module
        // isn't found.
        TrackSurvivors();
        var module = KillerRoom.RoomModule();
        if (module == null) return;
        TintRoom(module);
        TintLights(module);
    }

    // Keeps a colour's brightness, but in red.
    private static Color Red(Color color)
    {
        // The strongest channel becomes red and the others drop to a tenth of it, so (0.2, 0.6,
        // 0.4) becomes (0.6, 0.06, 0.06).
        var max = Mathf.Max(color.r, color.g, color.b);
        return new Color(max, max * 0.1f, max * 0.1f, color.a);
    }

    // Every light in the room turns red, with its intensity and range rescaled.
    private static void TintLights(Module module)
    {
        foreach (var light in module.GetComponentsInChildren<Light>(true))
        {
            // HashSet.Add returns false for an ID seen before, so the multipliers apply once per
            // light; running them on every tick would compound them.
            if (light == null || !LightsDone.Add(light.GetInstanceID())) continue;
            light.color = Red(light.color);
            light.intensity *= Tuning.KillerRoom.LightIntensityMultiplier;
            light.range *= Tuning.KillerRoom.LightRangeMultiplier;
            // Prop lights restore their stored intensity, so that is scaled as well.
            var propLight = light.GetComponent<PropLight>();
            if (propLight != null && propLight.lightComponent != null)
                propLight.originalIntensity *= Tuning.KillerRoom.LightIntensityMultiplier;
        }
        // Emissive props get both their stored and their current emission colour tinted.
        foreach (var lightEmission in module.GetComponentsInChildren<PropLightEmission>(true))
        {
            // Lights and emission props share one set, since instance IDs don't repeat across
            // objects.
            if (lightEmission == null || lightEmission.material == null || !LightsDone.Add(lightEmission.GetInstanceID())) continue;
            lightEmission.originalEmission = Red(lightEmission.originalEmission);
            lightEmission.material.SetColor("_EmissionColor", Red(lightEmission.material.GetColor("_EmissionColor")));
        }
    }

    // Soft round dot used for the survivor markers.
    private static Sprite Dot()
    {
        if (_dot != null) return _dot;
        var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
        // The center sits between the middle pixels so the dot is symmetric. Alpha stays 1 out to
        // 28 pixels from it (distance 0.875) and falls to 0 at 32, so a pixel 30 out gets (1 -
        // 0.9375) * 8 = 0.5.
        var center = new Vector2(31.5f, 31.5f);
        for (var x = 0; x < 64; x++)
            for (var y = 0; y < 64; y++)
            {
                var distance = Vector2.Distance(new Vector2(x, y), center) / 32f;
                texture.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01((1f - distance) * 8f)));
            }
        texture.Apply();
        // At 64 pixels per unit the dot spans one world unit; the sprite is shared by every
        // marker, and Reset doesn't clear it.
        return _dot = Sprite.Create(texture, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 64f);
    }

    private static void ClearMarkers()
    {
        // Clearing Inside makes survivors already in the room count as entering again, so they can
        // re-trigger the alert.
        Inside.Clear();
        foreach (var marker in Markers.Values) RemoveMarker(marker);
        Markers.Clear();
    }

    private static void RemoveMarker(MapCustom marker)
    {
        if (marker == null) return;
        if (marker.mapCustomEntity != null) Object.Destroy(marker.mapCustomEntity.gameObject);
        Object.Destroy(marker);
    }

    private static void TrackSurvivors()
    {
        if (!KillerRole.LocalIsKiller || Map.Instance == null || Map.Instance.CustomObject == null)
        {
            // Losing the killer role or the map drops all markers.
            if (Markers.Count > 0) ClearMarkers();
            return;
        }
        foreach (var player in SemiFunc.PlayerGetList())
        {
            // Other killers aren't tracked.
            if (player == null || player.isLocal || KillerRole.IsKiller(player)) continue;
            var inside = !player.isDisabled && player.gameObject.activeInHierarchy
                         && KillerRoom.TilesFromRoom(player.transform.position) == 0;
            // Add succeeds only on the first tick a survivor is seen inside, which marks the
            // entry.
            var entering = inside && Inside.Add(player);
            if (!inside) Inside.Remove(player);
            if (entering && Time.time - _lastAlert >= Tuning.KillerRoom.AlertCooldownSeconds && AssetManager.instance != null
                && PlayerAvatar.instance != null)
            {
                _lastAlert = Time.time;
                // The warning plays at the local player's own position, so the killer hears it
                // wherever they are.
                AssetManager.instance.batteryLowWarning.Play(PlayerAvatar.instance.transform.position, 1.5f, 1f, 1f, 1f);
            }
            Markers.TryGetValue(player, out var marker);
            // A marker whose map entity has been destroyed counts as gone and is rebuilt.
            var alive = marker != null && marker.mapCustomEntity != null;
            if (inside && !alive)
            {
                RemoveMarker(marker);
                marker = player.gameObject.AddComponent<MapCustom>();
                // Automatic adding is off, so Add is called only once the sprite and colour are
                // set.
                marker.autoAdd = false;
                marker.sprite = Dot();
                marker.color = new Color(1f, 0.25f, 0.2f);
                // Fully opaque marker.
                marker.fadeAlpha = 1f;
                marker.Add();
                Markers[player] = marker;
            }
            else if (!inside && marker != null)
            {
                RemoveMarker(marker);
                Markers.Remove(player);
            }
        }
    }

    private static void TintRoom(Module module)
    {
        foreach (var floor in module.GetComponentsInChildren<DirtFinderMapFloor>(true))
        {
            var mapObject = floor.MapObject;
            // Each map object is tinted once, and its sprite renderers take Tint directly.
            if (mapObject == null || !Done.Add(mapObject.GetInstanceID())) continue;
            foreach (var renderer in mapObject.GetComponentsInChildren<SpriteRenderer>(true)) renderer.color = Tint;
            // Other renderers get their colour properties tinted.
            foreach (var renderer in mapObject.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer is SpriteRenderer) continue;
                // Renderer.material gives this renderer its own material instance, so the colour
                // change stays on this piece.
                var material = renderer.material;
                foreach (var property in new[] { "_BaseColor", "_Color", "_EmissionColor" })
                    if (material.HasProperty(property)) material.SetColor(property, Tint);
            }
        }
    }
}
