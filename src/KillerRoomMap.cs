using System.Collections.Generic;
using UnityEngine;

namespace Hunted;

/// <summary>
/// Paints the killer room red: its lights and glowing materials for everyone,
/// and its map floor for the killer.
/// </summary>
internal static class KillerRoomMap
{
    /// <summary>
    /// Done holds map objects and LightsDone holds lights and glowing props, both by instance ID.
    /// They are separate because only the killer's map is painted. Reset clears the IDs but
    /// restores no colours.
    /// </summary>
    private static readonly HashSet<int> Done = new();
    private static readonly HashSet<int> LightsDone = new();

    private static Color Tint => KillerKinds.Tinted(Color.white, 0.35f, 0f);

    internal static void Reset()
    {
        Done.Clear();
        LightsDone.Clear();
    }

    /// <summary>
    /// Each object is painted once; later calls only pick up what has been added since.
    /// </summary>
    internal static void Tick()
    {
        if (!KillerRole.ModeActive || !KillerRoom.Ensure())
        {
            return;
        }
        var module = KillerRoom.RoomModule();
        if (!module)
        {
            return;
        }
        // The map floor is painted only for the killer; the lights are painted for everyone.
        if (KillerRole.LocalIsKiller)
        {
            TintRoom(module);
        }
        TintLights(module);
    }

    // The room's own lights are tinted red, dimmed and shortened, each only once.
    private static Color Red(Color color) => KillerKinds.Tinted(color, 1f, 0f);

    private static void TintLights(Module module)
    {
        foreach (var light in module.GetComponentsInChildren<Light>(true))
        {
            // Without this once-only check, intensity and range would shrink again on every tick.
            if (!light || !LightsDone.Add(light.GetInstanceID()))
            {
                continue;
            }
            light.color = Red(light.color);
            light.intensity *= Tuning.KillerRoom.LightIntensityMultiplier;
            light.range *= Tuning.KillerRoom.LightRangeMultiplier;
            var propLight = light.GetComponent<PropLight>();
            if (propLight && propLight.lightComponent)
            {
                // The recorded original intensity is scaled too, so it matches the dimmed light.
                propLight.originalIntensity *= Tuning.KillerRoom.LightIntensityMultiplier;
            }
        }

        // Glowing props: both the recorded emission colour and the live material are tinted.
        foreach (var glow in module.GetComponentsInChildren<PropLightEmission>(true))
        {
            if (!glow || !glow.material || !LightsDone.Add(glow.GetInstanceID()))
            {
                continue;
            }
            glow.originalEmission = Red(glow.originalEmission);
            glow.material.SetColor("_EmissionColor", Red(glow.material.GetColor("_EmissionColor")));
        }
    }

    private static void TintRoom(Module module)
    {
        foreach (var floor in module.GetComponentsInChildren<DirtFinderMapFloor>(true))
        {
            var mapObject = floor.MapObject;
            if (!mapObject || !Done.Add(mapObject.GetInstanceID()))
            {
                continue;
            }
            foreach (var sprite in mapObject.GetComponentsInChildren<SpriteRenderer>(true))
            {
                sprite.color = Tint;
            }
            foreach (var renderer in mapObject.GetComponentsInChildren<Renderer>(true))
            {
                // Sprites were already coloured above; only the materials of other renderers are
                // set here.
                if (renderer is SpriteRenderer)
                {
                    continue;
                }
                var material = renderer.material; // per-instance copy, so nothing else is touched
                foreach (var colourProperty in new[] { "_BaseColor", "_Color", "_EmissionColor" })
                {
                    if (material.HasProperty(colourProperty))
                    {
                        material.SetColor(colourProperty, Tint);
                    }
                }
            }
        }
    }
}
