using System;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace Hunted;

/// <summary>
/// In-round health, which the game does not have.
///
/// Everyone starts the round at the host's maximum health and regenerates at the host's rate.
/// </summary>
[HarmonyPatch]
internal static class PlayerHealthRules
{
    private const string RoomKey = "Hunted.Health";

    private static bool _applied;
    private static float _regenTimer;

    /// <summary>A new round starts at full health, however the last one ended.</summary>
    internal static void Reset() { _applied = false; _regenTimer = 0f; }

    /// <summary>
    /// The host publishes the health settings, so yours match his and an admin command changes
    /// everyone's. Each client applies it to itself, which is what the game expects.
    /// </summary>
    internal static void Sync()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        // The regen rate is written with the invariant culture so "2.5" parses the same on every
        // client, whatever their locale.
        RoomSync.Set(
            RoomKey,
            HuntedConfig.MaxHealth.Value + "|" + HuntedConfig.HealthRegenPerSecond.Value.ToString(CultureInfo.InvariantCulture));
    }

    internal static (int max, float regenPerSecond) Values()
    {
        var raw = RoomSync.Get<string>(RoomKey);
        // A missing or malformed room value falls back to this client's own config.
        if (raw != null)
        {
            var parts = raw.Split('|');
            if (parts.Length == 2 && int.TryParse(parts[0], out var max)
                && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var regen))
                return (max, regen);
        }

        return (HuntedConfig.MaxHealth.Value, HuntedConfig.HealthRegenPerSecond.Value);
    }

    private static PlayerHealth Local()
    {
        var avatar = PlayerAvatar.instance;
        return avatar != null ? avatar.playerHealth : null;
    }

    internal static void SetHealth(PlayerHealth health, int value, int max)
    {
        health.maxHealth = max;
        health.health = Mathf.Clamp(value, 0, max);
        StatsManager.instance.SetPlayerHealth(SemiFunc.PlayerGetSteamID(health.playerAvatar), health.health, false);
        if (GameManager.Multiplayer())
            health.photonView.RPC(
                "UpdateHealthRPC",
                Photon.Pun.RpcTarget.Others,
                health.health,
                health.maxHealth,
                false,
                false);
    }

    /// <summary>Gives the round's health to the local player once their stats are loaded, then regenerates it.</summary>
    internal static void Tick(float dt)
    {
        if (!KillerRole.ModeActive || LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated)
            return;

        var health = Local();
        // The health is not touched until the game has set the player's own health, which would
        // otherwise overwrite it.
        if (health == null || !health.healthSet) return;

        var (max, regen) = Values();

        // Full health is given only once per round, until Reset clears the flag.
        if (!_applied)
        {
            _applied = true;
            SetHealth(health, max, max);
            Hunted.Logger.LogDebug($"Health set to {max}/{max}.");
            return;
        }

        // The timer is zeroed while dead, disabled or full, so no partial point is banked for
        // later.
        if (regen <= 0f || health.playerAvatar.isDisabled || health.health <= 0 || health.health >= health.maxHealth)
        {
            _regenTimer = 0f;
            return;
        }

        // Fractions carry over between frames: at 0.5 per second, one point is added about every
        // two seconds.
        _regenTimer += regen * dt;
        var whole = Mathf.FloorToInt(_regenTimer);
        if (whole < 1) return;

        _regenTimer -= whole;
        SetHealth(health, health.health + whole, health.maxHealth);
    }

    /// <summary>
    /// A revived player comes back at half health.
    /// </summary>
    [HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.ReviveRPC))]
    [HarmonyPostfix]
    private static void ReviveRPC_Postfix(PlayerAvatar __instance)
    {
        if (!KillerRole.ModeActive || !__instance.isLocal) return;

        var (max, _) = Values();
        // Integer halving with a floor of 1: a max of 5 gives 2, and a max of 1 gives 1.
        SetHealth(__instance.playerHealth, Mathf.Max(1, max / 2), max);
        _regenTimer = 0f;

        // A revived survivor gets their boost again.
        SurvivorBoost.Rearm();
        SurvivorBoost.Start(__instance);
    }
}
