using System;
using System.Collections.Generic;
using System.Globalization;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace Hunted;

/// <summary>
/// The survivor get-up kick: taking a hit that leaves a survivor at or below a share of their health
/// keeps their stamina full for a few seconds, stands them up, and refuses knockdowns they didn't
/// ask for themselves. The trigger hangs off the local avatar's Hurt and is armed again once their
/// health is back above the threshold; the boosted survivor gets a gold screen tint and every
/// boosted player a gold material pulse.
///
/// Sync without an RPC: each player's boost end time rides their own Photon player properties, in
/// PhotonNetwork.Time units, and the boost length is synced as a room property.
/// </summary>
[HarmonyPatch]
internal static class SurvivorBoost
{
    /// <summary>
    /// Holds the boost length as an invariant-culture string.
    /// </summary>
    private const string RoomKey = "Hunted.Boost";

    /// <summary>End time in PhotonNetwork.Time units on the owner's player, zero when there is no boost.</summary>
    private const string PlayerKey = "Hunted.BoostUntil";

    /// <summary>The gold the boosted players wear.</summary>
    internal static readonly Color Gold = new(1f, 0.85f, 0.15f);

    /// <summary>When each boosted player is next pulsed.</summary>
    private static readonly Dictionary<PlayerAvatar, float> Pulse = new();

    /// <summary>Players last seen boosted, for logging when that changes.</summary>
    private static readonly HashSet<PlayerAvatar> Seen = new();

    /// <summary>End of the local boost in Time.time units, zero when there is none.</summary>
    private static float _until;

    /// <summary>
    /// While boosted, the stand-up is retried every 0.2 s.
    /// </summary>
    private static float _standUpTimer;

    /// <summary>Whether the local player's current tumble was their own choice, which the boost leaves alone.</summary>
    private static bool _selfTumble;

    /// <summary>
    /// Armed from the start, so the first qualifying hit triggers the boost.
    /// </summary>
    private static bool _armed = true;

    internal static void Rearm()
    {
        _armed = true;
    }

    /// <summary>Nothing from the boost is on anyone any more: the local player's fields and its own synced state.</summary>
    internal static void Reset()
    {
        _armed = true;
        _until = 0;
        Pulse.Clear();
        Seen.Clear();
        // Clears only the local player's published end time. Other players clear their own.
        Publish(0);
    }

    /// <summary>The room's boost length, from Settings.</summary>
    internal static void Sync()
    {
        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            // Invariant culture keeps the decimal separator readable by Seconds on every client,
            // whatever its locale.
            RoomSync.Set(RoomKey, HuntedConfig.BoostSeconds.Value.ToString(CultureInfo.InvariantCulture));
        }
    }

    internal static float Seconds()
    {
        // Falls back to the local setting when the room has no value or it fails to parse.
        return RoomSync.Get<string>(RoomKey) is string value && float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds)
            ? seconds
            : HuntedConfig.BoostSeconds.Value;
    }

    private static bool AtOrBelowThreshold(PlayerHealth health)
    {
        // For example, with a fraction of 0.25 and a max health of 100, health of 25 or less
        // counts.
        return health.health <= health.maxHealth * Tuning.Boost.HealthFraction;
    }

    private static void Publish(double until)
    {
        // Single player has no one to publish to.
        if (!GameManager.Multiplayer() || !PhotonNetwork.InRoom)
        {
            return;
        }
        double current = PhotonNetwork.LocalPlayer.CustomProperties.TryGetValue(PlayerKey, out object value) && value is double published ? published : 0;
        // Every set is sent to the room, so an unchanged end time is skipped.
        if (current == until)
        {
            return;
        }
        PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { { PlayerKey, until } });
    }

    internal static bool IsBoosted(PlayerAvatar avatar)
    {
        if (avatar == null || !KillerRole.ModeActive)
        {
            return false;
        }
        // Bots take their boost state from BotAvatar, not from player properties.
        if (BotAvatar.Is(avatar))
        {
            return BotAvatar.IsBoosted(avatar);
        }
        if (avatar.isLocal)
        {
            // The local player checks Time.time. Others are checked against the shared
            // PhotonNetwork.Time clock, since each machine's Time.time differs.
            return _until > Time.time;
        }
        Player owner = avatar.photonView != null ? avatar.photonView.Owner : null;
        return owner != null && owner.CustomProperties.TryGetValue(PlayerKey, out object value) && value is double until && until > PhotonNetwork.Time;
    }

    internal static bool Start(PlayerAvatar avatar)
    {
        float seconds = Seconds();
        // No boost for the killer, for non-local avatars, for a zero or negative length, or while
        // a boost is already running (it is not extended).
        if (!KillerRole.ModeActive || !avatar.isLocal || seconds <= 0 || KillerRole.IsKiller(avatar) || _until > Time.time)
        {
            return false;
        }
        _until = Time.time + seconds;
        // Published on the shared clock, so other clients can compare it with their own
        // PhotonNetwork.Time.
        Publish(PhotonNetwork.Time + seconds);
        Hunted.Logger.LogDebug($"Boost for {seconds:0.#} s.");
        StandUp(avatar);
        return true;
    }

    [HarmonyPostfix, HarmonyPatch(typeof(PlayerTumble), "TumbleSetRPC")]
    private static void TumbleSetRPC_Postfix(PlayerTumble __instance, bool _isTumbling, bool _playerInput)
    {
        if (__instance.playerAvatar != null && __instance.playerAvatar.isLocal)
        {
            // A tumble ending, or one not started by input, clears the flag.
            _selfTumble = _isTumbling && _playerInput;
        }
    }

    private static void StandUp(PlayerAvatar avatar)
    {
        // Only tumbles the player didn't choose are ended.
        if (avatar.tumble != null && avatar.isTumbling && !_selfTumble)
        {
            avatar.tumble.TumbleRequest(false, false);
        }
    }

    /// <summary>Every frame: keeps the local boost going or ends it, and pulses every boosted player gold.</summary>
    internal static void Tick()
    {
        if (!KillerRole.ModeActive)
        {
            return;
        }
        PlayerAvatar avatar = PlayerAvatar.instance;
        // Re-armed once health is back above the threshold.
        if (!_armed && avatar != null && avatar.playerHealth != null && !AtOrBelowThreshold(avatar.playerHealth))
        {
            _armed = true;
        }
        // A non-zero _until means a boost is running or has just run out.
        if (_until > 0)
        {
            PlayerController controller = PlayerController.instance;
            // A disabled avatar ends the boost early.
            if (avatar != null && _until > Time.time && !avatar.isDisabled)
            {
                _standUpTimer -= Time.deltaTime;
                if (_standUpTimer <= 0)
                {
                    _standUpTimer = 0.2f;
                    StandUp(avatar);
                }
                if (controller != null)
                {
                    // Stamina is held at its start value for the whole boost.
                    controller.EnergyCurrent = controller.EnergyStart;
                }
                ScreenTint.Request(Gold, 0.12f, 0.45f);
            }
            else
            {
                // On ending, the local and published end times are cleared and stamina is refilled
                // once more.
                _until = 0;
                Publish(0);
                if (controller != null)
                {
                    controller.EnergyCurrent = controller.EnergyStart;
                }
            }
        }
        // Includes the local player, who gets the same gold pulse.
        foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
        {
            bool boosted = player != null && !player.isDisabled && IsBoosted(player);
            if (player != null && boosted != Seen.Contains(player))
            {
                if (boosted)
                {
                    Seen.Add(player);
                }
                else
                {
                    Seen.Remove(player);
                }
                Hunted.Logger.LogDebug($"Boost {(boosted ? "seen on" : "ended on")} {player.playerName} (local: {player.isLocal}).");
            }
            if (boosted)
            {
                float next;
                // A missing entry reads as 0, so a newly boosted player is pulsed at once.
                Pulse.TryGetValue(player, out next);
                if (Time.time >= next)
                {
                    // Pulsed every 0.6 s while boosted.
                    Pulse[player] = Time.time + 0.6f;
                    player.playerHealth.SetMaterialSpecial(Gold);
                }
            }
        }
    }

    [HarmonyPrefix, HarmonyPatch(typeof(PlayerHealth), "Hurt")]
    private static void Hurt_Prefix(PlayerHealth __instance, out int __state)
    {
        // Health before the hit, handed to the postfix to tell real damage from none.
        __state = __instance.health;
    }

    /// <summary>A hit that leaves the local survivor alive but at or below the threshold starts the boost, once per arming.</summary>
    [HarmonyPostfix, HarmonyPatch(typeof(PlayerHealth), "Hurt")]
    private static void Hurt_Postfix(PlayerHealth __instance, int __state)
    {
        if (!KillerRole.ModeActive || __instance.playerAvatar == null || !__instance.playerAvatar.isLocal)
        {
            return;
        }
        int health = __instance.health;
        // Requires real damage that didn't kill. Arming is only spent when Start succeeds, so a
        // refused start leaves the trigger armed.
        if (_armed && health > 0 && health < __state && AtOrBelowThreshold(__instance) && Start(__instance.playerAvatar))
        {
            _armed = false;
        }
    }

    /// <summary>A boosted player can't be knocked down, only tumble by their own input.</summary>
    [HarmonyPrefix, HarmonyPatch(typeof(PlayerTumble), "TumbleRequest")]
    private static bool TumbleRequest_Prefix(PlayerTumble __instance, bool _isTumbling, bool _playerInput)
    {
        // Returning false skips the original request. Stand-ups, player-chosen tumbles and
        // non-boosted players pass through.
        return !_isTumbling || _playerInput || !IsBoosted(__instance.playerAvatar);
    }

    [HarmonyPrefix, HarmonyPatch(typeof(PlayerTumble), "TumbleSet")]
    private static bool TumbleSet_Prefix(PlayerTumble __instance, bool _isTumbling, bool _playerInput, bool _reset)
    {
        // Resets also pass, alongside stand-ups and player-chosen tumbles.
        return !_isTumbling || _playerInput || _reset || !IsBoosted(__instance.playerAvatar);
    }
}
