using System.Collections.Generic;
using UnityEngine;

namespace Hunted;

/// <summary>
/// What the killer room is for: nobody can hide in it, and the monsters are called
/// from time to time to any survivor standing in it.
/// </summary>
internal static class KillerRoomRules
{
    /// <summary>
    /// Seconds left before the next call, for each survivor inside the room.
    /// </summary>
    private static readonly Dictionary<PlayerAvatar, float> AlertTimers = new();

    internal static void Reset()
    {
        AlertTimers.Clear();
    }

    internal static bool CannotHide(PlayerAvatar player)
    {
        return KillerRole.ModeActive && player && KillerRoom.Contains(player.transform.position);
    }

    internal static bool CannotHideAt(Vector3 position)
    {
        return KillerRole.ModeActive && KillerRoom.Contains(position);
    }

    internal static void Tick(float dt)
    {
        var interval = Tuning.KillerRoom.MonsterCallIntervalSeconds;
        // Only the master client or a singleplayer game calls the monsters.
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !KillerRole.ModeActive || !EnemyDirector.instance || !LevelGenerator.Instance || !LevelGenerator.Instance.Generated)
        {
            return; // the room only exists once the level does
        }
        foreach (var player in SemiFunc.PlayerGetList())
        {
            if (!player || player.isDisabled || KillerRole.IsKiller(player) || !KillerRoom.Contains(player.transform.position))
            {
                if (player)
                {
                    // The entry is removed on leaving the room, dying or being the killer.
                    AlertTimers.Remove(player); // the timer starts afresh on the next entry
                }
                continue;
            }
            if (!AlertTimers.TryGetValue(player, out var timer))
            {
                // The first call comes after 0.7 to 1.3 intervals. For example, an interval of 20
                // gives 14 to 26 seconds.
                timer = interval * Random.Range(0.7f, 1.3f); // not all together
            }
            timer -= dt;
            if (timer <= 0f)
            {
                EnemyDirector.instance.SetInvestigate(player.transform.position, 20f, false);
                timer = interval * Random.Range(0.7f, 1.3f);
            }
            AlertTimers[player] = timer;
        }
    }
}
