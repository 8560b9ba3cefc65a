using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Hunted;

/// <summary>
/// Draws an ability's icon in an inventory slot, with its charges shown on the slot's battery frame.
/// </summary>
internal static class PseudoSlot
{
    internal static void Draw(InventorySpot spot, Sprite icon, int bars, int ready, bool filling, bool active)
    {
        if (!spot.IsOccupied())
            spot.currentState = InventorySpot.SpotState.Occupied;

        // The icon is set only when it differs or is hidden, not on every draw.
        if (icon != null && spot.inventoryIcon != null
                         && (spot.inventoryIcon.sprite != icon || !spot.inventoryIcon.enabled))
            spot.SetEmoji(icon);

        var frame = spot.batteryVisualLogic;
        if (frame == null) return;

        // Ready is kept within 0 to bars, so extra charges do not overflow the frame.
        ready = Mathf.Clamp(ready, 0, bars);
        if (!frame.gameObject.activeSelf) frame.gameObject.SetActive(true);
        // A frame that is playing its outro or has shrunk to nothing is brought back first.
        if (frame.doOutro || frame.targetScale == 0f) frame.ResetOutro();

        // With no battery behind the frame its bar count is set to match; otherwise only the
        // number of filled bars is updated.
        if (frame.itemBattery == null && frame.bars.Count != bars)
        {
            frame.batteryBars = bars;
            frame.BatteryBarsSet();
            frame.BatteryBarsUpdate(ready, true);
        }
        else if (frame.currentBars != ready)
        {
            frame.BatteryBarsUpdate(ready, true);
        }

        // Show the frame charging.
        if (filling)
            frame.OverrideBatteryCharge(0.2f);
    }

    /// <summary>
    /// Loads an icon from a PNG embedded in the mod; each resource is loaded once and shared.
    /// </summary>
    internal static Sprite Icon(string resource)
    {
        // A cached null from a failed load is not trusted, so that resource is loaded again on the
        // next call.
        if (Icons.TryGetValue(resource, out var cached) && cached != null) return cached;

        Sprite sprite = null;
        try
        {
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource);
            if (stream != null)
            {
                var bytes = new byte[stream.Length];
                stream.Read(bytes, 0, bytes.Length);

                // The 2x2 size is a placeholder: LoadImage resizes the texture to the PNG's own
                // size.
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
                if (ImageConversion.LoadImage(texture, bytes))
                    sprite = Sprite.Create(
                        texture,
                        new Rect(0, 0, texture.width, texture.height),
                        new Vector2(0.5f, 0.5f),
                        100f);
            }
        }
        catch (Exception exception)
        {
            Hunted.Logger.LogWarning($"Could not load {resource}: {exception.Message}");
        }

        Icons[resource] = sprite;
        return sprite;
    }

    private static readonly Dictionary<string, Sprite> Icons = [];
}
