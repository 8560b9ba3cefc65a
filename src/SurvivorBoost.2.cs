/*
 * Extra help for a wounded survivor is driven by damage on the local player. Hurt_Prefix captures
 * health before a hit, and Hurt_Postfix calls Start when an armed player drops to or below the
 * threshold. Start records the end time twice: locally in Time.time, and as a Photon player
 * property in PhotonNetwork.Time. Tick advances by Time.deltaTime. It rearms the boost, keeps
 * energy full, repeats stand-ups, clears an expired boost, and pulses gold on every avatar that
 * IsBoosted reports. The tumble prefixes read the same IsBoosted answer, and Sync shares the
 * host's duration through the room.
 */
using System.Collections.Generic;
using System.Globalization;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace Hunted;

// A survivor at or below half health gets a short boost: no energy drain, instant stand-up, and a gold
// pulse on their body that other players see too. It rearms once health climbs back above the threshold.
// Forced tumbles are blocked while the boost lasts; tumbles the player chooses still go through.
[HarmonyPatch]
internal static class SurvivorBoost
{
    /// <summary>
    /// Room key holding the host's boost length as an invariant-culture string.
    /// </summary>
    private const string RoomKey = "Hunted.Boost";
    /// <summary>
    /// Player property key holding the boost end as a double on the shared PhotonNetwork.Time
    /// clock.
    /// </summary>
    private const string PlayerKey = "Hunted.BoostUntil";
    private static readonly Color Gold = new Color(1f, 0.85f, 0.15f);

    /// <summary>
    /// Next Time.time at which each avatar's gold material may be set again; only Reset removes
    /// entries.
    /// </summary>
    private static readonly Dictionary<PlayerAvatar, float> Pulse = new();
    /// <summary>
    /// Avatars last seen boosted, so the debug log fires only when that state changes.
    /// </summary>
    private static readonly HashSet<PlayerAvatar> Seen = new();
    /// <summary>
    /// Cleared when a boost fires, so further hits below the threshold can't chain new boosts until
    /// Tick sees health above it.
    /// </summary>
    private static bool _armed = true;
    /// <summary>
    /// Local end time in Time.time; a value above zero means a boost still needs its end-of-boost
    /// cleanup in Tick.
    /// </summary>
    private static float _until;
    private static float _standUpTimer;

    private static bool _selfTumble;

    internal static void Rearm() => _armed = true;

    internal static void Reset()
    {
        _armed = true;
        _until = 0f;
        Pulse.Clear();
        Seen.Clear();
        Publish(0);
    }

    internal static void Sync()
    {
        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            // Invariant culture keeps the decimal point, so clients with other locales can parse
            // it in Seconds.
            RoomSync.Set(RoomKey, HuntedConfig.BoostSeconds.Value.ToString(CultureInfo.InvariantCulture));
        }
    }

    private static float Seconds()
    {
        string raw = RoomSync.Get<string>(RoomKey);
        // The local config is used when the room value is missing or unparsable, for example
        // before the host has synced.
        return (raw != null && float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
            ? value
            : HuntedConfig.BoostSeconds.Value;
    }

    /// <summary>
    /// Inclusive: with maxHealth 100 and a fraction of 0.5, health 50 counts and 51 does not.
    /// </summary>
    private static bool AtOrBelowThreshold(PlayerHealth health) =>
        health.health <= health.maxHealth * Tuning.Boost.HealthFraction;

    // The end time is published as a player property, so other clients can tell who is boosted.
    private static void Publish(double until)
    {
        if (!GameManager.Multiplayer() || !PhotonNetwork.InRoom) return;
        double current = PhotonNetwork.LocalPlayer.CustomProperties.TryGetValue(PlayerKey, out object stored) && stored is double d
            ? d
            : 0;
        // No network update when the stored value already matches, such as Reset with no boost
        // running.
        if (current == until) return;
        var properties = new Hashtable();
        properties.Add(PlayerKey, until);
        PhotonNetwork.LocalPlayer.SetCustomProperties(properties);
    }

    internal static bool IsBoosted(PlayerAvatar avatar)
    {
        if (avatar == null || !KillerRole.ModeActive) return false;
        // The local player uses its own clock; remote players are judged by their published end
        // against PhotonNetwork.Time, which all clients share.
        if (avatar.isLocal) return _until > Time.time;
        Player owner = avatar.photonView != null ? avatar.photonView.Owner : null;
        return owner != null && owner.CustomProperties.TryGetValue(PlayerKey, out object stored)
            && stored is double end && end > PhotonNetwork.Time;
    }

    internal static bool Start(PlayerAvatar avatar)
    {
        float seconds = Seconds();
        // A running boost blocks another, so a hit during a boost never extends it; zero or
        // negative seconds disables the feature.
        if (!KillerRole.ModeActive || !avatar.isLocal || seconds <= 0f || KillerRole.IsKiller(avatar) || _until > Time.time)
        {
            return false;
        }
        _until = Time.time + seconds;
        Publish(PhotonNetwork.Time + seconds);
        Hunted.Logger.LogDebug($"Boost for {seconds:0.#} s.");
        // Stands up at once rather than waiting for Tick's stand-up timer.
        StandUp(avatar);
        return true;
    }

    // Remembers whether the local player tumbled on purpose, so the stand-up below leaves a chosen
    // tumble alone.
    [HarmonyPatch(typeof(PlayerTumble), nameof(PlayerTumble.TumbleSetRPC))]
    [HarmonyPostfix]
    private static void TumbleSetRPC_Postfix(PlayerTumble __instance, bool _isTumbling, bool _playerInput)
    {
        if (__instance.playerAvatar != null && __instance.playerAvatar.isLocal)
        {
            // Rewritten on every local tumble change, so ending a tumble also clears the flag.
            _selfTumble = _isTumbling && _playerInput;
        }
    }

    private static void StandUp(PlayerAvatar avatar)
    {
        if (avatar.tumble != null && avatar.isTumbling && !_selfTumble)
        {
            // A stop request (_isTumbling false) always passes TumbleRequest_Prefix.
            avatar.tumble.TumbleRequest(false, false);
        }
    }

    internal static void Tick()
    {
        if (!KillerRole.ModeActive)
        {
            return;
        }
        PlayerAvatar local = PlayerAvatar.instance;

        if (!_armed && local != null && local.playerHealth != null && !AtOrBelowThreshold(local.playerHealth))
        {
            _armed = true;
        }

        if (_until > 0f)
        {
            PlayerController controller = PlayerController.instance;
            if (local != null && _until > Time.time && !local.isDisabled)
            {
                _standUpTimer -= Time.deltaTime;
                if (_standUpTimer <= 0f)
                {
                    // Retries the stand-up every 0.2 s, catching tumbles that began after the
                    // boost started.
                    _standUpTimer = 0.2f;
                    StandUp(local);
                }
                if (controller != null)
                {
                    controller.EnergyCurrent = controller.EnergyStart;
                }
                if (PostProcessing.Instance != null)
                {
                    PostProcessing.Instance.VignetteOverride(Gold, 0.4f, 0.9f, 4f, 3f, 0.15f, local.gameObject, 900);
                }
            }
            else
            {
                // Zeroing _until makes this cleanup, and the cleared player property, happen only
                // once per boost.
                _until = 0f;
                Publish(0);
                if (controller != null)
                {
                    controller.EnergyCurrent = controller.EnergyStart;
                }
            }
        }

        foreach (var avatar in SemiFunc.PlayerGetList())
        {
            bool isBoosted = avatar != null && !avatar.isDisabled && IsBoosted(avatar);
            // Only transitions are logged and tracked; avatars that stay in the same state are
            // left alone.
            if (avatar != null && isBoosted != Seen.Contains(avatar))
            {
                if (isBoosted)
                {
                    Seen.Add(avatar);
                }
                else
                {
                    Seen.Remove(avatar);
                }
                Hunted.Logger.LogDebug($"Boost {(isBoosted ? "seen on" : "ended on")} {avatar.playerName} (local: {avatar.isLocal}).");
            }
            if (!isBoosted)
            {
                continue;
            }
            // A missing entry gives a next time of 0, so a newly boosted avatar pulses at once.
            Pulse.TryGetValue(avatar, out float next);
            if (Time.time >= next)
            {
                Pulse[avatar] = Time.time + 0.6f;
                avatar.playerHealth.SetMaterialSpecial(Gold);
            }
        }
    }

    [HarmonyPatch(typeof(PlayerHealth), nameof(PlayerHealth.Hurt))]
    [HarmonyPrefix]
    private static void Hurt_Prefix(PlayerHealth __instance, out int __state) => __state = __instance.health;

    [HarmonyPatch(typeof(PlayerHealth), nameof(PlayerHealth.Hurt))]
    [HarmonyPostfix]
    private static void Hurt_Postfix(PlayerHealth __instance, int __state)
    {
        if (!KillerRole.ModeActive || __instance.playerAvatar == null || !__instance.playerAvatar.isLocal)
        {
            return;
        }
        int now = __instance.health;
        // Needs real damage that leaves the player alive. Example with maxHealth 100: a hit from
        // 60 to 45 starts a boost; a later hit from 45 to 30 does not, because _armed stays false
        // until health rises above 50.
        if (_armed && now > 0 && now < __state && AtOrBelowThreshold(__instance) && Start(__instance.playerAvatar))
        {
            _armed = false;
        }
    }

    [HarmonyPatch(typeof(PlayerTumble), nameof(PlayerTumble.TumbleRequest))]
    [HarmonyPrefix]
    private static bool TumbleRequest_Prefix(PlayerTumble __instance, bool _isTumbling, bool _playerInput) =>
        !_isTumbling || _playerInput || !IsBoosted(__instance.playerAvatar);

    [HarmonyPatch(typeof(PlayerTumble), nameof(PlayerTumble.TumbleSet))]
    [HarmonyPrefix]
    private static bool TumbleSet_Prefix(PlayerTumble __instance, bool _isTumbling, bool _playerInput, bool _reset) =>
        !_isTumbling || _playerInput || _reset || !IsBoosted(__instance.playerAvatar);
}
