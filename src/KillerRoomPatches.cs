using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace Hunted;

/// <summary>
/// Inside the killer room, crouching, crawling or tumbling does not help against the monsters' eyes.
/// </summary>
[HarmonyLib.HarmonyPatch]
internal static class EnemyVisionHidePatch
{
    /// <summary>
    /// The monsters' vision routine reads the player's crouching, crawling and tumbling flags;
    /// each of those reads is passed through Hook, which turns them off inside the killer room.
    /// </summary>
    private static MethodBase TargetMethod()
    {
        // Vision is an iterator, so the patch targets its enumerator's MoveNext.
        return HarmonyLib.AccessTools.EnumeratorMoveNext(HarmonyLib.AccessTools.Method(typeof(EnemyVision), "Vision"));
    }

    private static IEnumerable<HarmonyLib.CodeInstruction> Transpiler(IEnumerable<HarmonyLib.CodeInstruction> instructions)
    {
        var fields = new[] { "isCrouching", "isCrawling", "isTumbling" };
        var hook = HarmonyLib.AccessTools.Method(typeof(EnemyVisionHidePatch), nameof(Hook));
        var replaced = 0;
        foreach (var instruction in instructions)
        {
            // Only loads of these three fields declared on PlayerAvatar are wrapped.
            if (instruction.opcode == OpCodes.Ldfld && instruction.operand is FieldInfo field
                && field.DeclaringType == typeof(PlayerAvatar) && System.Array.IndexOf(fields, field.Name) >= 0)
            {
                // Keep the player for Hook, then pass it the value the game was about to use.
                var duplicate = new HarmonyLib.CodeInstruction(OpCodes.Dup);
                duplicate.labels.AddRange(instruction.labels);
                instruction.labels.Clear();
                yield return duplicate;
                yield return instruction;
                yield return new HarmonyLib.CodeInstruction(OpCodes.Call, hook);
                replaced++;
                continue;
            }
            yield return instruction;
        }
        // With no match the method runs unchanged; only a warning is logged.
        if (replaced == 0)
        {
            Hunted.Logger.LogWarning("Could not find the monsters' crouch checks; hiding in the killer room is still possible.");
        }
    }

    /// <summary>The game's own value, except inside the killer room.</summary>
    public static bool Hook(PlayerAvatar player, bool original)
    {
        // Hook can only turn a true flag false; it never makes a player count as hidden.
        return original && !KillerRoomRules.CannotHide(player);
    }
}

/// <summary>
/// While the local player stands in the killer room, the ambient light is tinted red.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(EnvironmentDirector))]
internal static class KillerRoomAmbience
{
    private static float _lerp;
    /// <summary>
    /// This starts at zero, so the first step is also capped at 0.1 seconds.
    /// </summary>
    private static float _lastTime;
    private static Color Red(Color color, float minimum) => KillerKinds.Tinted(color, 1.5f, minimum);

    [HarmonyLib.HarmonyPostfix]
    [HarmonyLib.HarmonyPatch("AmbientLightLogic")]
    private static void Ambient_Postfix()
    {
        var me = PlayerAvatar.instance;
        var inside = KillerRole.ModeActive && me && !me.isDisabled && KillerRoom.Contains(me.transform.position);
        // Eased in and out rather than switched.
        var now = Time.unscaledTime;
        // The cap keeps a long gap, such as a pause, from jumping the fade. At 1.5 per second, a
        // full fade takes about 0.67 seconds.
        var step = Mathf.Clamp(now - _lastTime, 0f, 0.1f);
        _lastTime = now;
        _lerp = Mathf.MoveTowards(_lerp, inside ? 1f : 0f, step * 1.5f);
        // At zero the game's ambient light is left as it is. Otherwise it is blended towards red
        // on top of this frame's value.
        if (_lerp > 0f)
        {
            RenderSettings.ambientLight = Color.Lerp(RenderSettings.ambientLight, Red(RenderSettings.ambientLight, 0.07f), _lerp);
        }
    }
}
