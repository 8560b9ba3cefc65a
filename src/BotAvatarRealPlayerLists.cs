using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace Hunted;

/// <summary>
/// Some iterations over <c>GameDirector.instance.PlayerList</c> should only see real players, so filter the list
/// where those methods load it.
/// </summary>
[HarmonyPatch]
internal static class BotAvatarRealPlayerLists
{
    /// <summary>
    /// The methods whose reads of <c>GameDirector.instance.PlayerList</c> skip the bots.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(SemiFunc), nameof(SemiFunc.PlayerCameraRemoteRefresh));
        yield return AccessTools.Method(typeof(SemiFunc), nameof(SemiFunc.NetworkThrottleViewpointsTick));
        yield return AccessTools.Method(typeof(PlayerVoiceChat), nameof(PlayerVoiceChat.VoiceTargetPlayersTick));
    }

    /// <summary>
    /// After each load of <c>GameDirector.PlayerList</c>, passes the list through <c>BotAvatar.WithoutBots</c>.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var list = AccessTools.Field(typeof(GameDirector), nameof(GameDirector.PlayerList));
        var filter = AccessTools.Method(typeof(BotAvatar), nameof(BotAvatar.WithoutBots));

        foreach (var instruction in instructions)
        {
            yield return instruction;
            // Only a load of exactly GameDirector.PlayerList is followed by the filter call. Every
            // other instruction, other ldfld loads included, passes through unchanged.
            if (instruction.opcode != OpCodes.Ldfld || instruction.operand is not FieldInfo field || field != list) continue;

            // The list is on the stack and WithoutBots takes it, leaving its result there in place
            // of the list. The code that follows iterates that result, so WithoutBots must return
            // something assignable where the list was.
            yield return new CodeInstruction(OpCodes.Call, filter);
        }
    }
}
