using System.Collections.Generic;
using HarmonyLib;
using System.Collections;
using System.Reflection.Emit;
using System.Reflection;
using UnityEngine;

namespace Hunted;

// Hiding in the killer's room is impossible, and the monsters are called to any survivor
// standing there, on a per-survivor timer.
internal static class KillerRoomRules
{
    private static readonly Dictionary<PlayerAvatar, float> AlertTimers = new Dictionary<PlayerAvatar, float>();

    internal static void Reset()
    {
        AlertTimers.Clear();
    }

    internal static bool CannotHide(PlayerAvatar player)
    {
        return KillerRole.ModeActive && player != null && KillerRoom.Contains(player.transform.position);
    }

    // The same check for a bare position.
    internal static bool CannotHideAt(Vector3 position)
    {
        return KillerRole.ModeActive && KillerRoom.Contains(position);
    }

    // Every survivor inside the killer room calls the monsters to their position on their own randomized timer.
    internal static void Tick(float dt)
    {
        var interval = Tuning.KillerRoom.MonsterCallIntervalSeconds;
        // Timers run only on the host or in single player; clients never call SetInvestigate.
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !KillerRole.ModeActive || EnemyDirector.instance == null || LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated) return;
        foreach (var player in SemiFunc.PlayerGetList())
        {
            // The killer isn't called back to their own room.
            if (player == null || player.isDisabled || KillerRole.IsKiller(player) || !KillerRoom.Contains(player.transform.position)) { if (player != null) AlertTimers.Remove(player); continue; }
            // The first call comes after 0.7 to 1.3 intervals, so survivors entering together
            // aren't all called at once.
            if (!AlertTimers.TryGetValue(player, out var remaining)) remaining = interval * Random.Range(0.7f, 1.3f);
            remaining -= dt;
            if (remaining <= 0f)
            {
                // A 20-unit radius is wide enough to hit the redirect in EndgameEnemyPatches,
                // which shortens the wait of enemies not yet spawned (15 or more).
                EnemyDirector.instance.SetInvestigate(player.transform.position, 20f);
                remaining = interval * Random.Range(0.7f, 1.3f);
            }
            AlertTimers[player] = remaining;
        }
    }
}

// Crouching, crawling or tumbling doesn't hide a survivor from the monsters' vision
// while they stand in the killer's room.
[HarmonyPatch]
internal static class EnemyVisionHidePatch
{
    static MethodBase TargetMethod()
    {
        // Vision is a coroutine, so its body is in the compiler-generated MoveNext.
        return AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(EnemyVision), nameof(EnemyVision.Vision)));
    }

    // Every read of the crouch, crawl or tumble field is passed through the hide test,
    // with the player instance duplicated underneath it.
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var fields = new[] { nameof(PlayerAvatar.isCrouching), nameof(PlayerAvatar.isCrawling), nameof(PlayerAvatar.isTumbling) };
        var hook = AccessTools.Method(typeof(EnemyVisionHidePatch), nameof(Hook));
        var replaced = 0;
        foreach (var instruction in instructions)
        {
            if (instruction.opcode == OpCodes.Ldfld && instruction.operand is FieldInfo field && field.DeclaringType == typeof(PlayerAvatar) && System.Array.IndexOf(fields, field.Name) >= 0)
            {
                // The fields are read on the player instance, which stays on the stack underneath.
                var dup = new CodeInstruction(OpCodes.Dup);
                // Labels move to the dup so jumps into the original read still land before the
                // duplicated instance.
                dup.labels.AddRange(instruction.labels);
                instruction.labels.Clear();
                yield return dup;
                yield return instruction;
                yield return new CodeInstruction(OpCodes.Call, hook);
                replaced++;
                continue;
            }
            yield return instruction;
        }
        // The patch still loads when nothing matches; the log is the only sign it did nothing.
        if (replaced == 0) Logger.LogWarning("Could not find the monsters' crouch checks; hiding in the killer room is still possible.");
    }

    /// <summary>
    /// Stack order is the instance, then the field value, so the parameters follow that order.
    /// </summary>
    public static bool Hook(PlayerAvatar player, bool original)
    {
        // A crouch, crawl or tumble counts as false while the player stands in the killer room.
        return original && !KillerRoomRules.CannotHide(player);
    }
}
