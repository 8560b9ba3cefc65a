using System.Reflection.Emit;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace Hunted;

/// <summary>
/// The host-side behaviour of a bot avatar.
///
/// These cover what patching <c>PlayerAvatar.PlayerAvatarRPC</c>, <c>PlayerHealth.HealRPC</c>, and
/// <c>SemiFunc.PlayerAvatarGetFromPhotonPlayer</c> within a few lines couldn't reach:
/// hurt, heal, death, revival, tumble damage, knock-back, and the game's own lists enumerating every player.
/// </summary>
[HarmonyPatch]
internal static class BotAvatarPatches
{
    /// <summary>
    /// Numbering of a photon view, new or received — bot views included.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(PhotonView), nameof(PhotonView.ViewID), MethodType.Setter)]
    private static void ViewID_Postfix(PhotonView __instance, int value)
    {
        BotAvatar.ViewAssigned(__instance, value);
    }

    /// <summary>
    /// A bot avatar is controlled by no photon player; keep its view as the bot side expects when the controller changes.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(PhotonView), nameof(PhotonView.ControllerActorNr), MethodType.Setter)]
    private static void Controller_Postfix(PhotonView __instance)
    {
        BotAvatar.KeepRemote(__instance);
    }

    /// <summary>
    /// Every player spawns here. The host spawns the bot avatars along with them.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(LevelGenerator), nameof(LevelGenerator.PlayerSpawn))]
    private static void PlayerSpawn_Prefix(LevelGenerator __instance)
    {
        BotAvatar.HostSpawnAll(__instance);
    }

    /// <summary>
    /// A bot's avatar is built by hand: calling <c>Awake</c> on a photon player the host doesn't control would send
    /// the whole sync chain for it. Everything else goes through untouched.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(PlayerAvatar), "Awake")]
    private static bool Awake_Prefix(PlayerAvatar __instance)
    {
        return BotAvatar.Wake(__instance);
    }

    /// <summary>
    /// <c>PlayerHealth.Hurt</c> keys off <c>photonView.IsMine</c> to decide what to do. A bot's avatar is never
    /// IsMine, so it would do none of it. Run the bot's own version regardless of ownership.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(PlayerHealth), "Hurt")]
    private static bool Hurt_Prefix(PlayerHealth __instance, int damage, bool savingGrace, int enemyIndex, bool hurtByHeal)
    {
        // Returning true lets the game's own Hurt run for real players; false skips it for bots,
        // which are never IsMine and would get none of its effects.
        if (!BotAvatar.Is(__instance.playerAvatar)) return true;

        BotAvatar.Hurt(__instance, damage, savingGrace, enemyIndex, hurtByHeal);
        return false;
    }

    /// <summary>
    /// Run the master-owner + proximity check here and forward to the bot's <c>Hurt</c>.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(PlayerHealth), "HurtOtherRPC")]
    private static bool HurtOtherRPC_Prefix(
        PlayerHealth __instance, int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex, bool hurtByHeal,
        PhotonMessageInfo _info)
    {
        if (!BotAvatar.Is(__instance.playerAvatar)) return true;

        // Only a call that passes the game's master-and-owner check is applied. Any other call is
        // dropped, and false still keeps the game's handler from running for a bot.
        if (SemiFunc.MasterAndOwnerOnlyRPC(_info, __instance.photonView))
        {
            // A zero position means the hit came with no location and is always applied. Otherwise
            // the bot must be within 2 m, so a hit reported 2.5 m away is ignored.
            if (hurtPosition == Vector3.zero
                || Vector3.Distance(__instance.playerAvatar.transform.position, hurtPosition) < 2f)
            {
                BotAvatar.Hurt(__instance, damage, savingGrace, enemyIndex, hurtByHeal);
            }
        }

        return false;
    }

    /// <summary>
    /// A bot's heal goes through the bot's own handling instead of the game's.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(PlayerHealth), nameof(PlayerHealth.Heal))]
    private static bool Heal_Prefix(PlayerHealth __instance, int healAmount, bool effect)
    {
        if (!BotAvatar.Is(__instance.playerAvatar)) return true;

        BotAvatar.Heal(__instance, healAmount, effect);
        return false;
    }

    /// <summary>
    /// Same gate as HurtOtherRPC, without the distance check: a heal passing the master-and-owner
    /// check goes to the bot's own Heal.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(PlayerHealth), nameof(PlayerHealth.HealOtherRPC))]
    private static bool HealOtherRPC_Prefix(PlayerHealth __instance, int healAmount, bool effect, PhotonMessageInfo _info)
    {
        if (!BotAvatar.Is(__instance.playerAvatar)) return true;

        if (SemiFunc.MasterAndOwnerOnlyRPC(_info, __instance.photonView))
        {
            BotAvatar.Heal(__instance, healAmount, effect);
        }
        return false;
    }

    /// <summary>
    /// A bot's death is handled by the bot side instead of the game's <c>Death</c>.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(PlayerHealth), nameof(PlayerHealth.Death))]
    private static bool Death_Prefix(PlayerHealth __instance)
    {
        if (!BotAvatar.Is(__instance.playerAvatar)) return true;

        BotAvatar.Died(__instance);
        return false;
    }

    /// <summary>
    /// After a revival, lets the bot side bring the bot back up.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.ReviveRPC))]
    private static void ReviveRPC_Postfix(PlayerAvatar __instance)
    {
        if (BotAvatar.Is(__instance)) BotAvatar.Revived(__instance);
    }

    /// <summary>
    /// Tumble impact damage for a bot, applied by the master client only.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(PlayerTumble), nameof(PlayerTumble.BreakImpact))]
    private static bool BreakImpact_Prefix(PlayerTumble __instance)
    {
        if (!BotAvatar.Is(__instance.playerAvatar)) return true;

        // Zeroing the timer afterwards makes one break impact hurt a bot once. Non-master clients
        // and held cocoons apply nothing, and the game's body is skipped either way.
        if (SemiFunc.IsMasterClient() && __instance.impactHurtTimer > 0f && !__instance.CocoonHeld())
        {
            BotAvatar.Hurt(__instance.playerAvatar.playerHealth, __instance.impactHurtDamage, true, -1, false);
            __instance.impactHurtTimer = 0f;
        }
        return false;
    }

    /// <summary>
    /// <c>PlayerHurt</c> drives its effects off <c>photonView.IsMine</c>. When the host hurts a bot, hold
    /// ownership across the call.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(HurtCollider), nameof(HurtCollider.PlayerHurt))]
    private static void PlayerHurt_Prefix(PlayerAvatar _player, out bool __state)
    {
        // __state carries to the finalizer whether this call took ownership. Only the master
        // hurting a bot does.
        __state = PhotonNetwork.IsMasterClient && BotAvatar.Is(_player);
        if (!__state) return;

        // Both flags are set before ownership is taken, so a ForceImpulse raised inside PlayerHurt
        // is already redirected to HurtTarget.
        BotAvatar.InHostHurt = true;
        BotAvatar.HurtTarget = _player;
        BotAvatar.SetIsMine(_player.photonView, true);
    }

    /// <summary>
    /// Gives the ownership back once <c>PlayerHurt</c> is done.
    /// </summary>
    [HarmonyFinalizer]
    [HarmonyPatch(typeof(HurtCollider), nameof(HurtCollider.PlayerHurt))]
    private static void PlayerHurt_Finalizer(PlayerAvatar _player, bool __state)
    {
        // A finalizer runs even when PlayerHurt throws, so IsMine and InHostHurt are always
        // restored. Otherwise every later shove meant for the host's own controller would go to
        // the bot.
        if (!__state) return;

        BotAvatar.SetIsMine(_player.photonView, false);
        BotAvatar.InHostHurt = false;
    }

    /// <summary>
    /// During a hurt the host runs for a bot, the shove goes to the bot instead of the host's own controller.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(PlayerController), nameof(PlayerController.ForceImpulse))]
    private static bool ForceImpulse_Prefix(Vector3 force)
    {
        // InHostHurt is true only between the PlayerHurt prefix and finalizer, which also set
        // HurtTarget. That is why it is dereferenced without a check.
        if (!BotAvatar.InHostHurt) return true;

        BotAvatar.Knock(BotAvatar.HurtTarget!, force);
        return false;
    }

    /// <summary>
    /// A shove sent to a bot is applied by the host through <c>Knock</c>.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.ForceImpulseRPC))]
    private static bool ForceImpulseRPC_Prefix(PlayerAvatar __instance, Vector3 _force)
    {
        if (!BotAvatar.Is(__instance)) return true;

        // On other clients a shove aimed at a bot is dropped, because only the host moves bots.
        if (PhotonNetwork.IsMasterClient) BotAvatar.Knock(__instance, _force);
        return false;
    }

    /// <summary>
    /// The shared lookup that resolves a photon player to its avatar must not resolve to a bot's avatar; it resolves
    /// to the real player's instead.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(SemiFunc), nameof(SemiFunc.PlayerAvatarGetFromPhotonPlayer))]
    private static void FromPhotonPlayer_Postfix(Photon.Realtime.Player photonPlayer, ref PlayerAvatar __result)
    {
        // Real players' avatars pass through unchanged. Only a bot result is swapped.
        if (BotAvatar.Is(__result))
        {
            __result = BotAvatar.RealPlayerOf(photonPlayer);
        }
    }

    /// <summary>
    /// <c>StatsManager.PlayersAddAll</c> adds every entry of <c>GameDirector.instance.PlayerList</c>, so a bot would
    /// end up in the run stats. Replace that method with the same body but only real players funnel in.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(StatsManager), nameof(StatsManager.PlayersAddAll))]
    private static bool PlayersAddAll_Prefix(StatsManager __instance)
    {
        // Non-hosts add nothing, and the game's body is skipped for them too.
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return false;

        foreach (var player in BotAvatar.WithoutBots(GameDirector.instance.PlayerList))
        {
            // Entries without a steam ID are left out of the stats.
            if (!string.IsNullOrEmpty(player.steamID))
                __instance.PlayerAdd(player.steamID, player.playerName);
        }
        return false;
    }
}
