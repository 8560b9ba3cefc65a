using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Photon.Pun;
using UnityEngine;

namespace Hunted;

// The host writes its resolved config values to the room as plain properties, and clients apply
// the ones that differ from their own. The host carries on with its own config. A client leaving
// restores its own config.
internal static class ConfigSync
{
    private const string RoomKey = "Hunted.Config";

    /// <summary>
    /// Keyed "Section.Key"; the same form is what goes over the wire.
    /// </summary>
    private static readonly Dictionary<string, ConfigEntryBase> Entries = new();
    /// <summary>
    /// This game's own serialized values, taken in Init and again before a host's values are
    /// applied, and used by Restore.
    /// </summary>
    private static readonly Dictionary<string, string> Own = new();
    private static ConfigFile? _file = null;
    private static bool _overridden;
    private static float _timer;
    private static string? _lastApplied;

    internal static void Init(ConfigFile file)
    {
        _file = file;

        foreach (var definition in file.Keys.ToList())
        {
            var entry = file[definition];
            var path = definition.Section + "." + definition.Key;
            Entries[path] = entry;
            // Captured before any host value is applied, so Restore can always return to them.
            Own[path] = entry.GetSerializedValue();
        }

        // Save once now, then stop saving on every set
        file.Save();
        // Host values applied to a client then stay in memory and are never written over the
        // client's file.
        file.SaveOnConfigSet = false;
    }

    internal static void Tick()
    {
        _timer -= Time.unscaledDeltaTime;
        if (_timer > 0f)
            return;
        // Runs at most every half second of real time, unaffected by time scale or pause.
        _timer = 0.5f;

        // The host and offline games always use their own values; only the host publishes.
        if (!PhotonNetwork.InRoom || SemiFunc.IsMasterClientOrSingleplayer())
        {
            Restore();
            if (PhotonNetwork.InRoom)
                Publish();
            return;
        }

        var text = RoomSync.Get<string>(RoomKey);
        // A room with no published settings leaves a client on its own settings.
        if (text == null)
        {
            Restore();
            return;
        }

        // A room value that has not changed is not applied again.
        if (text == _lastApplied && _overridden)
            return;

        Apply(text);
    }

    private static string Escape(string value)
    {
        // Escaping keeps '|' and '=' inside keys or values from breaking the format.
        return Uri.EscapeDataString(value);
    }

    private static void Publish()
    {
        var text = new System.Text.StringBuilder();
        foreach (var pair in Entries)
        {
            if (text.Length > 0)
                text.Append('|');
            // Example: "General.Speed=1.5|General.Name=a%7Cb".
            text.Append(Escape(pair.Key)).Append('=').Append(Escape(pair.Value.GetSerializedValue()));
        }
        RoomSync.Set(RoomKey, text.ToString());
    }

    private static void Apply(string text)
    {
        // The player's own values as they are now, edits made since Init included, are kept and
        // written out before the host's replace them.
        if (!_overridden)
        {
            foreach (var pair in Entries)
                Own[pair.Key] = pair.Value.GetSerializedValue();
            _file?.Save();
        }

        var changed = 0;
        foreach (var line in text.Split('|'))
        {
            var split = line.IndexOf('=');
            // Lines with no '=' or an empty key are skipped.
            if (split <= 0)
                continue;

            var path = Uri.UnescapeDataString(line.Substring(0, split));
            var value = Uri.UnescapeDataString(line.Substring(split + 1));

            // Keys this client does not have are ignored.
            if (!Entries.TryGetValue(path, out var entry))
                continue;

            if (entry.GetSerializedValue() == value)
                continue;

            try
            {
                // A value that fails to parse is logged and left as it is; the rest still apply.
                entry.SetSerializedValue(value);
                changed++;
            }
            catch (Exception e)
            {
                Hunted.Logger.LogWarning("Could not take the host's value for " + path + ": " + e.Message);
            }
        }

        _overridden = true;
        _lastApplied = text;
        Hunted.Logger.LogInfo($"Using the host's settings ({changed} differ from this game's own).");
    }

    private static void Restore()
    {
        // Nothing to do unless host values were applied.
        if (!_overridden)
            return;

        foreach (var pair in Own)
        {
            if (Entries.TryGetValue(pair.Key, out var entry) && entry.GetSerializedValue() != pair.Value)
                entry.SetSerializedValue(pair.Value);
        }

        _overridden = false;
        _lastApplied = null;
        Hunted.Logger.LogInfo("Back to this game's own settings.");
    }
}
