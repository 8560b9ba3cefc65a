using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace Hunted;

/// <summary>
/// Makes enemy scripts treat the Killer as not being a player.
///
/// Every method of an Enemy* type that reads `GameDirector.PlayerList` or calls one of SemiFunc's player
/// helpers is transpiled: the list read is passed through <see cref="FilterList"/>, and the helper calls are
/// routed to the versions here, which leave the Killer out.
/// </summary>
internal static class EnemyIgnore
{
    /// <summary>
    /// Matched only as an instance-field load.
    /// </summary>
    private static readonly FieldInfo PlayerListField = AccessTools.Field(typeof(GameDirector), nameof(GameDirector.PlayerList));

    /// <summary>SemiFunc methods an Enemy* method is compiled to call, routed through here instead.</summary>
    private static readonly Dictionary<MethodBase, MethodInfo> Replacements = new()
    {
        { AccessTools.Method(typeof(SemiFunc), nameof(SemiFunc.PlayerGetList)), AccessTools.Method(typeof(EnemyIgnore), nameof(PlayerGetList)) },
        { AccessTools.Method(typeof(SemiFunc), nameof(SemiFunc.PlayerGetAllPlayerAvatarWithinRange)), AccessTools.Method(typeof(EnemyIgnore), nameof(AllWithinRange)) },
        { AccessTools.Method(typeof(SemiFunc), nameof(SemiFunc.PlayerGetAllPlayerAvatarWithinRangeAndVision)), AccessTools.Method(typeof(EnemyIgnore), nameof(AllWithinRangeAndVision)) },
        { AccessTools.Method(typeof(SemiFunc), nameof(SemiFunc.PlayerGetNearestPlayerAvatarWithinRange)), AccessTools.Method(typeof(EnemyIgnore), nameof(NearestWithinRange)) },
        { AccessTools.Method(typeof(SemiFunc), nameof(SemiFunc.PlayerNearestDistance)), AccessTools.Method(typeof(EnemyIgnore), nameof(NearestDistance)) },
    };

    internal static void Apply(Harmony harmony)
    {
        var transpiler = new HarmonyMethod(AccessTools.Method(typeof(EnemyIgnore), nameof(Transpiler)));
        var patched = 0;
        var failed = 0;
        foreach (var method in TargetMethods())
        {
            try
            {
                // Each method is patched on its own, so one failure does not stop the rest.
                harmony.Patch(method, transpiler: transpiler);
                patched++;
            }
            catch (Exception ex)
            {
                failed++;
                Hunted.Logger.LogWarning($"Could not patch {method.DeclaringType?.Name}.{method.Name}: {ex.Message}");
            }
        }
        Hunted.Logger.LogInfo($"Enemy scripts: {patched} methods now ignore the killer ({failed} failed).");
    }

    /// <summary>
    /// Every method and constructor of a type nested in an Enemy* type, or of the type itself, that consults
    /// the player list.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods()
    {
        foreach (var type in typeof(Enemy).Assembly.GetTypes())
        {
            // Nested types count under their outermost type.
            var declaring = type;
            // Nested types of an Enemy* type are included by their outermost type's name.
            while (declaring.DeclaringType != null)
            {
                declaring = declaring.DeclaringType;
            }
            // Ordinal prefix match on "Enemy", so Enemy itself and every type named Enemy… count.
            if (!declaring.Name.StartsWith(typeof(Enemy).Name, StringComparison.Ordinal))
            {
                continue;
            }

            foreach (var method in type.GetMethods(AccessTools.allDeclared).Cast<MethodBase>()
                .Concat(type.GetConstructors(AccessTools.allDeclared).Cast<MethodBase>()))
            {
                // Abstract methods have no body to read or patch.
                if (method.IsAbstract || !UsesPlayers(method))
                {
                    continue;
                }
                yield return method;
            }
        }
    }

    /// <summary>True when the compiled body reads `GameDirector.PlayerList` or calls one of <see cref="Replacements"/>.</summary>
    private static bool UsesPlayers(MethodBase method)
    {
        try
        {
            // Any exception while reading the body means the method is not patched.
            foreach (var instruction in PatchProcessor.ReadMethodBody(method))
            {
                if (instruction.Key == OpCodes.Ldfld && instruction.Value as FieldInfo == PlayerListField)
                {
                    return true;
                }
                if ((instruction.Key == OpCodes.Call || instruction.Key == OpCodes.Callvirt)
                    && instruction.Value is MethodBase called && Replacements.ContainsKey(called))
                {
                    return true;
                }
            }
        }
        catch (Exception)
        {
            // Unreadable body: leave it alone.
        }
        return false;
    }

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var filter = AccessTools.Method(typeof(EnemyIgnore), nameof(FilterList));
        foreach (var instruction in instructions)
        {
            if (instruction.opcode == OpCodes.Ldfld && instruction.operand as FieldInfo == PlayerListField)
            {
                yield return instruction;
                // The loaded list stays on the stack and FilterList replaces it, so the stack
                // shape is unchanged.
                yield return new CodeInstruction(OpCodes.Call, filter);
                continue;
            }

            if ((instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt)
                && instruction.operand is MethodBase called && Replacements.TryGetValue(called, out var replacement))
            {
                // The same instruction object is changed, so its labels and exception blocks stay.
                // Each replacement is static and must take the same parameters as its original.
                instruction.opcode = OpCodes.Call;
                instruction.operand = replacement;
            }
            yield return instruction;
        }
    }

    /// <summary>The player list without the Killer, reused between calls.</summary>
    private static readonly List<PlayerAvatar> Filtered = new();

    /// <summary>
    /// Returns `source` itself while there is no Killer. Otherwise returns the list without the Killer,
    /// rebuilding it only when the players have changed.
    /// </summary>
    public static List<PlayerAvatar> FilterList(List<PlayerAvatar> source)
    {
        // The Killer is identified by Steam ID. Null players are kept in the filtered list.
        var killerSteamId = KillerRole.KillerSteamId;
        if (killerSteamId == null)
        {
            return source;
        }

        // The list is compared in order against the cached one. For example, source [A, Killer, B]
        // against cached [A, B] matches 2 and reuses the cache.
        var unchanged = true;
        var matched = 0;
        foreach (var player in source)
        {
            if (player != null && player.steamID == killerSteamId)
            {
                continue;
            }
            if (matched >= Filtered.Count || Filtered[matched] != player)
            {
                unchanged = false;
                break;
            }
            matched++;
        }
        // The count check catches a source that has lost players at its end.
        if (unchanged && matched == Filtered.Count)
        {
            // Every caller gets the same list instance. Changes a caller makes to it show up in
            // the next comparison and force a rebuild.
            return Filtered;
        }

        Filtered.Clear();
        foreach (var player in source)
        {
            if (player == null || player.steamID != killerSteamId)
            {
                Filtered.Add(player);
            }
        }
        return Filtered;
    }

    /// <summary>What the SemiFunc range helper returns, without the Killer.</summary>
    public static List<PlayerAvatar> AllWithinRange(float range, UnityEngine.Vector3 position, bool doRaycastCheck = false, UnityEngine.LayerMask layerMask = default)
    {
        var found = SemiFunc.PlayerGetAllPlayerAvatarWithinRange(range, position, doRaycastCheck, layerMask);
        // Removes the Killer from the list that SemiFunc returned, in place.
        found.RemoveAll(KillerRole.IsKiller);
        return found;
    }

    public static List<PlayerAvatar> AllWithinRangeAndVision(float range, UnityEngine.Vector3 position, PhysGrabObject thisPhysGrabObject = null)
    {
        var found = SemiFunc.PlayerGetAllPlayerAvatarWithinRangeAndVision(range, position, thisPhysGrabObject);
        found.RemoveAll(KillerRole.IsKiller);
        return found;
    }

    /// <summary>The nearest player within range, without the Killer.</summary>
    public static PlayerAvatar NearestWithinRange(float range, UnityEngine.Vector3 position, bool doRaycastCheck = false, UnityEngine.LayerMask layerMask = default)
    {
        // Only players strictly closer than range count. Distance is measured to the vision
        // transform, and the result is null when no player is closer.
        var closest = range;
        PlayerAvatar result = null;
        foreach (var player in AllWithinRange(range, position, doRaycastCheck, layerMask))
        {
            var distance = UnityEngine.Vector3.Distance(position, player.PlayerVisionTarget.VisionTransform.position);
            if (distance < closest)
            {
                closest = distance;
                result = player;
            }
        }
        return result;
    }

    /// <summary>The distance to the nearest player, over the filtered player list.</summary>
    public static float NearestDistance(UnityEngine.Vector3 position)
    {
        // With no enabled players in the list, this returns 9.
        var nearest = 999f;
        var result = 9f;
        foreach (var player in FilterList(GameDirector.instance.PlayerList))
        {
            if (player == null || player.isDisabled)
            {
                continue;
            }
            var distance = UnityEngine.Vector3.Distance(position, player.PlayerVisionTarget.VisionTransform.position);
            if (distance < nearest)
            {
                nearest = distance;
                result = distance;
            }
        }
        return result;
    }

    /// <summary>The player list without the Killer, or the whole list when that would be empty.</summary>
    public static List<PlayerAvatar> PlayerGetList()
    {
        var all = SemiFunc.PlayerGetList();
        var filtered = FilterList(all);
        // Falls back to the whole list when the Killer is the only player, or when there are none.
        return filtered.Count > 0 ? filtered : all;
    }
}
