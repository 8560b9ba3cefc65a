using System.Collections.Generic;
using BepInEx.Configuration;
using Photon.Pun;
using UnityEngine;

namespace Hunted;

/// <summary>
/// Every Hunted setting, taken from the host rather than from each player's own file while in a room.
///
/// The host publishes all settings as a room property of escaped key=value pairs; guests apply them and
/// go back to their own values when no host settings are available or they leave the room.
/// </summary>
internal static class ConfigSync
{
    private const string RoomKey = "Hunted.Config";

    private static ConfigFile _file;
    private static readonly Dictionary<string, ConfigEntryBase> Entries = new();
    private static readonly Dictionary<string, string> Own = new();

    private static bool _overridden;
    private static float _timer;
    private static string _lastApplied;

    internal static void Init(ConfigFile file)
    {
        _file = file;
        foreach (var definition in new List<ConfigDefinition>(file.Keys))
        {
            var entry = file[definition];
            var key = definition.Section + "." + definition.Key;
            Entries[key] = entry;
            // Restore goes back to these values, taken again before a host's values are applied.
            Own[key] = entry.GetSerializedValue();
        }

        // Writes every setting out to the file.
        file.Save();

        // Stops each write putting the host's value into this game's own file.
        file.SaveOnConfigSet = false;
    }

    internal static void Tick()
    {
        // Unscaled, so a changed time scale does not slow the check. It runs every 0.5 s.
        _timer -= Time.unscaledDeltaTime;
        if (_timer > 0f)
        {
            return;
        }
        _timer = 0.5f;

        if (!PhotonNetwork.InRoom || SemiFunc.IsMasterClientOrSingleplayer())
        {
            // The host, or anyone outside a room, uses its own settings.
            Restore();
            // Restoring first makes the host publish its own values, not ones taken from an
            // earlier host.
            if (PhotonNetwork.InRoom)
            {
                Publish();
            }
            return;
        }

        var text = RoomSync.Get<string>(RoomKey);
        if (text == null)
        {
            // The host has published nothing: keep this game's own values.
            Restore();
            return;
        }

        // After Restore, _lastApplied is null, so the same text is applied again.
        if (text == _lastApplied && _overridden)
        {
            return;
        }
        Apply(text);
    }

    private static string Escape(string value)
    {
        // This escapes '|' and '=', so they can serve as separators. For example, "a=b" becomes
        // "a%3Db".
        return System.Uri.EscapeDataString(value);
    }

    private static void Publish()
    {
        // Every setting in the file.
        var text = new System.Text.StringBuilder();
        foreach (var pair in Entries)
        {
            if (text.Length > 0)
            {
                text.Append('|');
            }
            // Keys are Section.Key, matching Entries.
            text.Append(Escape(pair.Key)).Append('=').Append(Escape(pair.Value.GetSerializedValue()));
        }

        RoomSync.Set(RoomKey, text.ToString());
    }

    private static void Apply(string text)
    {
        if (!_overridden)
        {
            // The player's own values as they are now, edits made since Init included, are kept
            // and written out before the host's replace them.
            foreach (var pair in Entries)
            {
                Own[pair.Key] = pair.Value.GetSerializedValue();
            }
            _file.Save();
        }

        var changed = 0;
        foreach (var part in text.Split('|'))
        {
            var cut = part.IndexOf('=');
            // Parts with no '=' or an empty key are skipped. Empty text splits into one empty
            // part.
            if (cut <= 0)
            {
                continue;
            }

            var key = System.Uri.UnescapeDataString(part[..cut]);
            var value = System.Uri.UnescapeDataString(part[(cut + 1)..]);

            // Keys this game does not have are ignored, and equal values are not rewritten.
            if (Entries.TryGetValue(key, out var entry) && entry.GetSerializedValue() != value)
            {
                try
                {
                    entry.SetSerializedValue(value);
                    changed++;
                }
                catch (System.Exception ex)
                {
                    // A value that does not fit this setting is left out.
                    Hunted.Logger.LogWarning($"Could not take the host's value for {key}: {ex.Message}");
                }
            }
        }

        // Set even when nothing changed, so a later Restore still runs.
        _overridden = true;
        _lastApplied = text;
        Hunted.Logger.LogInfo($"Using the host's settings ({changed} differ from this game's own).");
    }

    private static void Restore()
    {
        if (!_overridden)
        {
            return;
        }

        foreach (var pair in Own)
        {
            if (Entries.TryGetValue(pair.Key, out var entry) && entry.GetSerializedValue() != pair.Value)
            {
                entry.SetSerializedValue(pair.Value);
            }
        }

        _overridden = false;
        _lastApplied = null;
        Hunted.Logger.LogInfo("Back to this game's own settings.");
    }
}
