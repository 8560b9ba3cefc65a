using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;

namespace Hunted;

/// <summary>
/// How the round ends:
/// - clock out -> the murderer wins without lifting a finger;
/// - everybody wiped out -> the murderer wins;
/// - every survivor sitting in the truck once extraction has opened -> they escaped.
/// The level is then changed.
/// </summary>
internal static class EscapeRule
{
    internal const string DeadlineKey = "Hunted.Deadline";
    internal const string ResultKey = "Hunted.Result";

    /// <summary>
    /// All host-side round state; cleared by Reset for each generated level.
    /// </summary>
    private static float _sinceStart;
    private static float _holdTimer;
    private static bool _ended;
    private static bool _survivorsWon;
    private static float _endedFor;
    private static bool _changed;

    // Photon custom properties outlive the scenes, so this has to be called every time the level is finished generating.
    internal static void Reset()
    {
        _sinceStart = 0;
        _holdTimer = 0;
        _ended = false;
        _changed = false;
        _endedFor = 0;

        // Only the host clears the shared keys, so a leftover deadline or result from the previous
        // level is not shown again.
        if (SemiFunc.IsMasterClientOrSingleplayer() && PhotonNetwork.InRoom)
        {
            var properties = PhotonNetwork.CurrentRoom.CustomProperties;
            if (properties.ContainsKey(DeadlineKey)) RoomSync.Set(DeadlineKey, null);
            if (properties.ContainsKey(ResultKey)) RoomSync.Set(ResultKey, null);
        }
    }

    /// <summary>Null until the round runs on a clock.</summary>
    internal static double? SecondsLeft
    {
        get
        {
            if (!PhotonNetwork.InRoom) return null;
            var deadline = RoomSync.Get<double>(DeadlineKey);
            // A deadline of 0 or less means no clock is running; otherwise this can go negative
            // once time has passed.
            return deadline > 0 ? deadline - PhotonNetwork.Time : null;
        }
    }

    internal static string Result => PhotonNetwork.InRoom ? RoomSync.Get<string>(ResultKey) : null;

    internal static void Tick(float dt)
    {
        // Only the host decides how the round ends; clients read the result through the room.
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !KillerRole.ModeActive) return;
        // Nothing generated -> the truck singletons do not exist -> never settle as "survivors escaped".
        if (LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated) return;

        if (_ended)
        {
            // Let everybody see the card, then throw them all out at the same time.
            _endedFor += dt;
            // _changed makes the level change fire once even though Tick keeps running.
            if (_endedFor >= Tuning.Round.ResultSeconds && !_changed)
            {
                _changed = true;

                // Point the current level at the arena before changing level.
                var runManager = RunManager.instance;
                if (runManager.levelArena is { Count: > 0 } && runManager.levelArena[0] != null)
                    runManager.levelCurrent = runManager.levelArena[0];

                runManager.ChangeLevel(false, true);
            }
            return;
        }

        _sinceStart += dt;
        // Nothing is judged or timed during the first StartDelaySeconds of a level.
        if (_sinceStart < Tuning.Round.StartDelaySeconds) return;

        var minutes = HuntedConfig.TimeLimitMinutes.Value;
        // The deadline is set once, using network time so every client counts down to the same
        // moment.
        if (minutes > 0 && PhotonNetwork.InRoom && RoomSync.Get<double>(DeadlineKey) <= 0)
        {
            RoomSync.Set(DeadlineKey, PhotonNetwork.Time + minutes * 60.0);
            Hunted.Logger.LogInfo($"Time limit: {minutes} minutes.");
        }

        var survivors = SemiFunc.PlayerGetList().Where(p => p != null && !KillerRole.IsKiller(p)).ToList();
        // With no survivors in the list at all, no outcome is decided.
        if (survivors.Count == 0) return;

        var alive = survivors.Where(p => !p.isDisabled && !p.deadSet).ToList();

        // Death takes priority over escape when both could apply.
        if (alive.Count == 0)
        {
            // Give the teleport and the death animations a moment.
            Hold(dt, Tuning.Round.KillerWinHoldSeconds, false, "ALL SURVIVORS ARE DEAD - THE KILLER WINS");
            return;
        }

        if (ExtractionState.TrucksOpen && alive.All(p => p.RoomVolumeCheck.inTruck))
        {
            Hold(dt, Tuning.Round.SurvivorEscapeHoldSeconds, true, "THE SURVIVORS ESCAPED");
            return;
        }

        // Any tick that is neither all-dead nor all-in-truck resets the hold, so the condition has
        // to stay true for the whole hold.
        _holdTimer = 0;

        var left = SecondsLeft;
        // Null (no clock) does not match, so without a time limit the round never ends on time.
        if (left is <= 0)
        {
            foreach (var player in alive) player.PlayerDeath(-1);
            End(false, "TIME IS UP - THE KILLER WINS");
        }
    }

    private static void Hold(float dt, float seconds, bool survivorsWin, string text)
    {
        _holdTimer += dt;
        if (_holdTimer >= seconds) End(survivorsWin, text);
    }

    private static void End(bool survivorsWin, string text)
    {
        _ended = true;
        _survivorsWon = survivorsWin;
        Hunted.Logger.LogInfo($"Round over: {text}");
        RoomSync.Set(ResultKey, text);
    }
}
