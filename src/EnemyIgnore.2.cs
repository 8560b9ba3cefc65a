using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace Hunted;

/// <summary>
/// Makes every enemy script leave the killer out of the player lists it works with.
/// </summary>
internal static class EnemyIgnore
{
    internal static void Apply(Harmony harmony)
    {
        // One HarmonyMethod serves every target; a failure on one method is logged and counted
        // without stopping the others.
        var transpiler = new HarmonyMethod(AccessTools.Method(typeof(EnemyIgnore), nameof(Transpiler)));

        var patched = 0;
        var failed = 0;

        foreach (var method in TargetMethods())
        {
            try
            {
                harmony.Patch(method, transpiler: transpiler);
                patched++;
            }
            catch (Exception ex)
            {
                failed++;
                Hunted.Logger.LogWarning(
                    $"Could not patch {method.DeclaringType?.Name}.{method.Name}: {ex.Message}");
            }
        }

        Hunted.Logger.LogInfo(
            $"Enemy scripts: {patched} methods now ignore the killer ({failed} failed).");
    }

    // Every Enemy* class (nested ones included) plus its compiler-generated state machines.
    private static IEnumerable<MethodBase> TargetMethods()
    {
        foreach (var type in typeof(Enemy).Assembly.GetTypes())
        {
            // Walking up to the outermost declaring type catches nested types and
            // compiler-generated iterator or async classes, whose own names do not start with
            // Enemy.
            var owner = type;
            while (owner.DeclaringType != null) owner = owner.DeclaringType;
            if (!owner.Name.StartsWith("Enemy", StringComparison.Ordinal)) continue;

            foreach (var method in type.GetMethods(AccessTools.allDeclared)
                                         .Cast<MethodBase>()
                                         .Concat(type.GetConstructors(AccessTools.allDeclared)))
            {
                if (method.IsAbstract) continue;
                if (UsesPlayers(method)) yield return method;
            }
        }
    }

    private static readonly FieldInfo PlayerListField =
        AccessTools.Field(typeof(GameDirector), nameof(GameDirector.PlayerList))!;

    /// <summary>
    /// Scans the raw IL and answers true at the first load of PlayerList or call to a key of
    /// Replacements; a body that cannot be read counts as not using players, so it is skipped
    /// rather than breaking Apply.
    /// </summary>
    private static bool UsesPlayers(MethodBase method)
    {
        try
        {
            foreach (var (opcode, operand) in PatchProcessor.ReadMethodBody(method))
            {
                if (opcode == OpCodes.Ldfld && operand as FieldInfo == PlayerListField) return true;
                if ((opcode == OpCodes.Call || opcode == OpCodes.Callvirt) &&
                    operand is MethodBase called && Replacements.ContainsKey(called)) return true;
            }
        }
        catch (Exception)
        {
        }
        return false;
    }

    private static readonly Dictionary<MethodBase, MethodInfo> Replacements = new()
    {
        [AccessTools.Method(typeof(SemiFunc), nameof(SemiFunc.PlayerGetList))!]
            = AccessTools.Method(typeof(EnemyIgnore), nameof(PlayerGetList))!,

        [AccessTools.Method(typeof(SemiFunc), nameof(SemiFunc.PlayerGetAllPlayerAvatarWithinRange))!]
            = AccessTools.Method(typeof(EnemyIgnore), nameof(AllWithinRange))!,

        [AccessTools.Method(typeof(SemiFunc), nameof(SemiFunc.PlayerGetAllPlayerAvatarWithinRangeAndVision))!]
            = AccessTools.Method(typeof(EnemyIgnore), nameof(AllWithinRangeAndVision))!,

        [AccessTools.Method(typeof(SemiFunc), nameof(SemiFunc.PlayerGetNearestPlayerAvatarWithinRange))!]
            = AccessTools.Method(typeof(EnemyIgnore), nameof(NearestWithinRange))!,

        [AccessTools.Method(typeof(SemiFunc), nameof(SemiFunc.PlayerNearestDistance))!]
            = AccessTools.Method(typeof(EnemyIgnore), nameof(NearestDistance))!,
    };

    /// <summary>
    /// Single buffer shared by every patched method through FilterList; its contents are replaced
    /// whenever the roster differs from the last call.
    /// </summary>
    private static readonly List<PlayerAvatar> Filtered = new();

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var filter = AccessTools.Method(typeof(EnemyIgnore), nameof(FilterList))!;

        foreach (var instruction in instructions)
        {
            // Every loop over the roster starts by loading it out of GameDirector - pass that through the filter.
            if (instruction.opcode == OpCodes.Ldfld && instruction.operand as FieldInfo == PlayerListField)
            {
                yield return instruction;
                // FilterList takes the list on the stack and leaves its filtered version there, so
                // the IL that follows works on it unchanged.
                yield return new CodeInstruction(OpCodes.Call, filter);
                continue;
            }

            if (instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt)
            {
                if (instruction.operand is MethodBase called &&
                    Replacements.TryGetValue(called, out var replacement))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = replacement;
                }
            }

            yield return instruction;
        }
    }

    /// <summary>
    /// The player list without the killer, so enemies never see, hear or aggro on them.
    /// The same list is handed back as long as its content stays unchanged.
    /// </summary>
    public static List<PlayerAvatar> FilterList(List<PlayerAvatar> source)
    {
        var killerSteamId = KillerRole.KillerSteamId;
        if (killerSteamId == null) return source;

        // The first pass compares the non-killer entries of source with Filtered in order: source
        // [A, K, B] with killer K against Filtered [A, B] ends matching with count 2 and returns
        // Filtered untouched, while source [A, B, C] breaks at C and source [A] stops one short,
        // so both rebuild.
        var matching = true;
        var count = 0;
        foreach (var player in source)
        {
            if (player != null && player.steamID == killerSteamId) continue;

            if (count >= Filtered.Count || Filtered[count] != player)
            {
                matching = false;
                break;
            }
            count++;
        }
        if (matching && count == Filtered.Count) return Filtered;

        Filtered.Clear();
        foreach (var player in source)
        {
            // Null entries are kept, as in the comparison above, so positions still line up.
            if (player == null || player.steamID != killerSteamId) Filtered.Add(player);
        }
        return Filtered;
    }

    // Stand-ins for the game's player queries, with the killer left out.

    public static List<PlayerAvatar> PlayerGetList()
    {
        var all = SemiFunc.PlayerGetList();
        var filtered = FilterList(all);
        // If dropping the killer leaves nothing, for example when the killer is the only player,
        // enemies get the unfiltered list instead of an empty one.
        return filtered.Count > 0 ? filtered : all;
    }

    public static List<PlayerAvatar> AllWithinRange(
        float range, Vector3 position, bool doRaycastCheck = false, LayerMask layerMask = default)
    {
        var players = SemiFunc.PlayerGetAllPlayerAvatarWithinRange(range, position, doRaycastCheck, layerMask);
        // The list from the game query is trimmed in place before being returned.
        players.RemoveAll(KillerRole.IsKiller);
        return players;
    }

    public static List<PlayerAvatar> AllWithinRangeAndVision(
        float range, Vector3 position, PhysGrabObject thisPhysGrabObject = null)
    {
        var players = SemiFunc.PlayerGetAllPlayerAvatarWithinRangeAndVision(range, position, thisPhysGrabObject);
        players.RemoveAll(KillerRole.IsKiller);
        return players;
    }

    public static PlayerAvatar NearestWithinRange(
        float range, Vector3 position, bool doRaycastCheck = false, LayerMask layerMask = default)
    {
        // Starting at range means only players strictly closer than range can be picked; with
        // none, null is returned, and on a tie the first player found is kept.
        var nearestDistance = range;
        PlayerAvatar nearest = null;

        foreach (var player in AllWithinRange(range, position, doRaycastCheck, layerMask))
        {
            var distance = Vector3.Distance(position, player.PlayerVisionTarget.VisionTransform.position);
            if (distance < nearestDistance)
            {
                nearestDistance = distance;
                nearest = player;
            }
        }
        return nearest;
    }

    public static float NearestDistance(Vector3 position)
    {
        // Distance is measured to each player's vision transform, null and disabled players are
        // skipped, and with no player left 9 is returned; players at 3 and 12 units give 3.
        var nearest = 999f;
        var distance = 9f;
        foreach (var player in FilterList(GameDirector.instance.PlayerList))
        {
            if (player == null || player.isDisabled) continue;

            var d = Vector3.Distance(position, player.PlayerVisionTarget.VisionTransform.position);
            if (d < nearest)
            {
                nearest = d;
                distance = d;
            }
        }
        return distance;
    }
}
