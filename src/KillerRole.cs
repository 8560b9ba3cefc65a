using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;

namespace Hunted;

/// <summary>
/// The host picks the killer once the level has generated and shares the choice in the
/// room properties; clients apply what the host published. Outside a playable level the
/// killer is cleared.
/// </summary>
internal static class KillerRole
{
    /// <summary>
    /// The host writes the killer's Steam id under this room property, and clients read it in Sync.
    /// </summary>
    private const string RoomKey = "Hunted.Killer";
    /// <summary>
    /// Instance id of the level generator last seen. It is 0 when there is none.
    /// </summary>
    private static int _session;

    internal static string KillerSteamId { get; private set; }

    /// <summary>Survivors including bots, at least one.</summary>
    internal static int SurvivorCount => Mathf.Max(1, PlayerSurvivorCount + BotRoster.Count);

    /// <summary>
    /// Players other than the killer: the player count minus one.
    /// </summary>
    internal static int PlayerSurvivorCount => Mathf.Max(0, PlayerCountForMode - 1);

    /// <summary>
    /// Outside a Photon room, as in single player, this counts one player.
    /// </summary>
    internal static int PlayerCountForMode => PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom.PlayerCount : 1;

    internal static bool ModeActive => InPlayableLevel;

    /// <summary>
    /// A menu scene with an old level still counts, so look for the level object itself.
    /// </summary>
    internal static bool InPlayableLevel
    {
        get
        {
            var runManager = RunManager.instance;
            var generator = LevelGenerator.Instance;
            return runManager != null
                && runManager.levelCurrent != null
                && runManager.levels != null
                && runManager.levels.Contains(runManager.levelCurrent)
                && generator != null
                && generator.Level == runManager.levelCurrent
                && SemiFunc.RunIsLevel();
        }
    }

    internal static bool IsKiller(PlayerAvatar player) =>
        KillerSteamId != null && player != null && player.steamID == KillerSteamId;

    internal static bool LocalIsKiller => KillerSteamId != null && IsKiller(SemiFunc.PlayerAvatarLocal());

    /// <summary>
    /// A new level generator means a new level, so the previous level's state is cleared.
    /// </summary>
    internal static void SessionCheck()
    {
        var generator = LevelGenerator.Instance;
        // With no generator the session is 0, the starting value, so nothing is reset before the
        // first level.
        var session = generator != null ? generator.GetInstanceID() : 0;
        if (session == _session)
        {
            return;
        }

        _session = session;
        ResetLevelState();
    }

    /// <summary>
    /// Everything that holds references into the previous level. Kept out of
    /// <see cref="SessionCheck"/> so it can also run when the level ends.
    /// </summary>
    private static void ResetLevelState()
    {
        // Only the host rebuilds the bot roster.
        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            BotRoster.HostNewLevel();
        }

        SpawnPlanner.Reset();
        KillerRoom.Reset();
        EndgameEnemies.Reset();
        ExtractionState.Reset();
        ExtractionPoints.Reset();
        ValuableSpawner.Reset();
        KillerWeapon.Reset();
        Banger.Reset();
        Everseer.Reset();
        KillerVision.Reset();
        KillerLook.Reset();
        SurvivorReveal.Reset();
        KillerMap.Reset();
        SecondTruck.Reset();
        KillerRescue.Reset();
        TruckSingletons.Reset();
        EscapeRule.Reset();
        CartSpawner.Reset();
        MapMarkers.Reset();
        KillerRoomMap.Reset();
        KillerRoomOutline.Reset();
        TruckMapCover.Reset();
        MapDump.Reset();
        KillerEnemyContacts.Reset();
        PlayerHealthRules.Reset();
        SurvivorBoost.Reset();
        KillerRoomRules.Reset();
        KillerAura.Reset();
        KillerBody.Reset();
        Bot.Reset();
        BotAvatar.Reset();
    }

    /// <summary>
    /// Keeps the killer in step: the host picks and publishes it, clients apply the host's
    /// choice. Outside a playable level the killer and the level state are cleared.
    /// </summary>
    internal static void Sync()
    {
        var playable = InPlayableLevel;
        var host = SemiFunc.IsMasterClientOrSingleplayer();

        // This runs on every Sync outside a level, so the published killer, the local killer and
        // all level state are cleared again each time.
        if (!playable)
        {
            if (host)
            {
                Publish(null);
            }
            Apply(null);
            ResetLevelState();
            return;
        }

        if (host)
        {
            // The host picks only once generation has finished, so the player list is complete.
            if (LevelGenerator.Instance != null && LevelGenerator.Instance.Generated)
            {
                HostEnsurePicked();
            }
        }
        else
        {
            string snapshot = null;
            if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(RoomKey, out var value))
            {
                // A missing or non-string value counts as null and clears the killer here.
                snapshot = value as string;
            }
            Apply(snapshot);
            ExtractionState.ReadFromRoom();
        }
    }

    internal static void HostEnsurePicked()
    {
        var players = BotAvatar.WithoutBots(SemiFunc.PlayerGetList()).ToList();

        // The current killer is kept while still among the players. A new one is picked only when
        // there is none or the killer has left.
        if (KillerSteamId != null && players.Any(p => p.steamID == KillerSteamId))
        {
            return;
        }

        KillerKinds.HostPublish();
        var picked = Pick(players);
        Publish(picked);
        Apply(picked);

        if (picked != null)
        {
            // First cannot fail, because picked came from this list.
            Hunted.Logger.LogInfo($"Killer is {players.First(p => p.steamID == picked).playerName}");
        }
    }

    private static string Pick(List<PlayerAvatar> players)
    {
        // The host's own player is the killer when present; otherwise a random player.
        var host = players.FirstOrDefault(p => p.isLocal);
        if (host != null)
        {
            return host.steamID;
        }

        // Null when the list is empty. Random.Range excludes its upper bound.
        return players.Count > 0 ? players[UnityEngine.Random.Range(0, players.Count)].steamID : null;
    }

    private static void Publish(string steamId)
    {
        if (!PhotonNetwork.InRoom)
        {
            return;
        }
        // An unchanged value is not written again, so no property update is sent.
        var current = PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(RoomKey, out var value)
            ? value as string
            : null;
        if (current == steamId)
        {
            return;
        }

        PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { RoomKey, steamId } });
    }

    private static void Apply(string steamId)
    {
        // Same killer: the no-vision list is left as it is.
        if (steamId == KillerSteamId)
        {
            return;
        }

        var noVision = EnemyDirector.instance != null ? EnemyDirector.instance.debugNoVision : null;
        // The previous killer is taken off the director's debugNoVision list before the new one is
        // added.
        if (KillerSteamId != null)
        {
            noVision?.Remove(KillerSteamId);
        }

        KillerSteamId = steamId;
        // The Contains check keeps the id from being listed twice.
        if (steamId != null && noVision != null && !noVision.Contains(steamId))
        {
            noVision.Add(steamId);
        }
    }
}
