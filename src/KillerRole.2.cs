using Photon.Pun;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Hunted
{

    /// <summary>
    /// Who the killer is, and where it happens.
    ///
    /// The killer is kept here as a steam id, published in the room
    /// properties, and read by the patches that need to tell a killer from a
    /// survivor.
    /// </summary>
    internal static class KillerRole
    {
        // The players in the room; a single player outside a room.
        internal static int PlayerCountForMode => PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom.PlayerCount : 1;

        /// <summary>
        /// At least one, even when alone, so anything divided by or sized from this count never
        /// gets zero.
        /// </summary>
        internal static int SurvivorCount => Mathf.Max(1, PlayerCountForMode - 1);

        internal static string KillerSteamId { get; private set; }

        // Hunted plays every regular level of the run with the chosen killer.
        internal static bool ModeActive => InPlayableLevel;

        internal static bool InPlayableLevel
        {
            get
            {
                RunManager run = RunManager.instance;
                LevelGenerator generator = LevelGenerator.Instance;
                return run != null
                    && run.levelCurrent != null
                    && run.levels != null
                    && run.levels.Contains(run.levelCurrent)
                    && generator != null
                    && generator.Level == run.levelCurrent
                    && SemiFunc.RunIsLevel();
            }
        }

        /// <summary>
        /// With no killer chosen, nobody is the killer, including players whose steam id is null.
        /// </summary>
        internal static bool IsKiller(PlayerAvatar player) =>
            KillerSteamId != null && player != null && player.steamID == KillerSteamId;

        internal static bool LocalIsKiller =>
            KillerSteamId != null && IsKiller(SemiFunc.PlayerAvatarLocal());

        /// <summary>
        /// A new level is told apart from the old one by the level generator
        /// instance's identity.
        /// </summary>
        internal static void SessionCheck()
        {
            LevelGenerator gen = LevelGenerator.Instance;
            int id = gen != null ? gen.GetInstanceID() : 0;
            // The same generator instance means the same level, so nothing is reset; a missing
            // generator counts as id 0.
            if (id == _session)
            {
                return;
            }
            _session = id;
            ResetLevelState();
        }

        /// <summary>
        /// Every per-level system starts again from empty. This runs on each new level and whenever
        /// the game is outside a playable level.
        /// </summary>
        private static void ResetLevelState()
        {
            SpawnPlanner.Reset();
            KillerRoom.Reset();
            EndgameEnemies.Reset();
            ExtractionState.Reset();
            ExtractionPoints.Reset();
            ValuableSpawner.Reset();
            KillerWeapon.Reset();
            KillerVision.Reset();
            KillerLook.Reset();
            KillerMap.Reset();
            SecondTruck.Reset();
            KillerRescue.Reset();
            TruckSingletons.Reset();
            EscapeRule.Reset();
            CartSpawner.Reset();
            MapMarkers.Reset();
            KillerRoomMap.Reset();
            TruckMapCover.Reset();
            MapDump.Reset();
            KillerEnemyContacts.Reset();
            PlayerHealthRules.Reset();
            SurvivorBoost.Reset();
            KillerRoomRules.Reset();
            KillerAura.Reset();
            KillerBody.Reset();
            DummySurvivor.Reset();
        }

        private static int _session;

        private const string RoomKey = "Hunted.Killer";

        /// <summary>
        /// Keep KillerSteamId in step with the room.
        ///
        /// Outside a playable level there is no killer.  In one, the host makes
        /// sure someone is the killer once the level is generated; other
        /// clients read the killer from the room.
        /// </summary>
        internal static void Sync()
        {
            bool inLevel = InPlayableLevel;
            bool host = SemiFunc.IsMasterClientOrSingleplayer();

            // Leaving a level clears the killer for everyone; only the host writes the room
            // property.
            if (!inLevel)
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
                // The host picks only after generation, so the player list and level are complete.
                if (LevelGenerator.Instance != null && LevelGenerator.Instance.Generated)
                {
                    HostEnsurePicked();
                }
            }
            else
            {
                string fromRoom = null;
                if (PhotonNetwork.InRoom
                    && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(RoomKey, out object value))
                {
                    // A missing key or a value that is not a string both mean no killer.
                    fromRoom = value as string;
                }
                Apply(fromRoom);
                ExtractionState.ReadFromRoom();
            }
        }

        internal static void HostEnsurePicked()
        {
            List<PlayerAvatar> players = SemiFunc.PlayerGetList();
            // The current killer stays while still in the game; a new one is picked only when
            // there is none or they have left.
            if (KillerSteamId != null && players.Any(p => p.steamID == KillerSteamId))
            {
                return;
            }

            string pick = Pick(players);
            Publish(pick);
            Apply(pick);
            if (pick != null)
            {
                // This is only reached when the pick came from the players list, so First finds a
                // match.
                Hunted.Logger.LogInfo($"Killer is {players.First(p => p.steamID == pick).playerName}");
            }
        }

        /// <summary>
        /// Who plays the killer this round: the chosen player if there is one,
        /// otherwise a random player once there are at least two.
        /// </summary>
        private static string Pick(List<PlayerAvatar> players)
        {
            PlayerAvatar chosen = KillerChoice.Chosen(players);
            if (chosen != null)
            {
                return chosen.steamID;
            }

            // With a single player and no choice made, there is no killer.
            return players.Count >= 2 ? players[Random.Range(0, players.Count)].steamID : null;
        }

        private static void Publish(string steamId)
        {
            if (!PhotonNetwork.InRoom)
            {
                return;
            }
            string previous = PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(RoomKey, out object value)
                ? value as string : null;
            // Writing the same value again would send a needless room property update.
            if (previous == steamId)
            {
                return;
            }

            PhotonNetwork.CurrentRoom.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { { RoomKey, steamId } });
        }

        private static void Apply(string steamId)
        {
            // Returning early when nothing changed keeps the blind list from being edited every
            // tick.
            if (steamId == KillerSteamId)
            {
                return;
            }

            // EnemyDirector.debugNoVision keeps enemies from seeing the players
            // on it, so the killer is put on it and the previous killer taken off.
            List<string> blind = EnemyDirector.instance != null ? EnemyDirector.instance.debugNoVision : null;
            if (KillerSteamId != null)
            {
                blind?.Remove(KillerSteamId);
            }

            KillerSteamId = steamId;

            if (steamId != null && blind != null && !blind.Contains(steamId))
            {
                blind.Add(steamId);
            }
        }
    }
}
