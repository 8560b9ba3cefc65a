/*
 * Harmony hooks that adapt the game's item and grab code to the killer's weapon. They cover the
 * battery indicator, the damage and tumble of each swing, the killer's immunity to the weapon, the
 * energy cost per survivor hit, and locks on releasing and grabbing. Each hook first checks that
 * it concerns the weapon or the local killer, and otherwise leaves the game's behaviour unchanged.
 * A prefix that returns false skips the original method.
 */
using HarmonyLib;
using UnityEngine;

namespace Hunted;

[HarmonyPatch]
internal static class KillerWeaponPatches
{
    /// <summary>
    /// The tumble values are captured on the first swing and reused, so the multiplier always
    /// applies to those values and does not compound on each swing.
    /// </summary>
    private static (float time, float force, float torque)? _baseTumble;

    /// <summary>The battery indicator: hidden from the killer, and kept at normal size on the shrunken weapon for everyone else.</summary>
    [HarmonyPatch(typeof(ItemBattery), nameof(ItemBattery.BatteryLookAt))]
    [HarmonyPostfix]
    private static void BatteryLookAt_Postfix(ItemBattery __instance)
    {
        var weapon = KillerWeapon.Weapon;
        var batteryTransform = __instance.batteryTransform;
        // Batteries on any other item keep their normal behaviour.
        if (weapon == null || batteryTransform == null || __instance.gameObject != weapon.gameObject) return;
        // Dividing by the weapon's scale offsets the shrink. With a scale of 0.5, the indicator's
        // local scale is doubled after the original method has run. Mathf.Max keeps a scale near
        // zero from dividing by zero.
        batteryTransform.localScale = KillerRole.LocalIsKiller ? Vector3.zero :
            batteryTransform.localScale / Mathf.Max(Tuning.Sword.Scale, 0.01f);
    }

    /// <summary>Sets the weapon's damage and hit effect each swing.</summary>
    [HarmonyPatch(typeof(ItemMelee), nameof(ItemMelee.StateSwinging))]
    [HarmonyPostfix]
    private static void StateSwinging_Postfix(ItemMelee __instance)
    {
        if (!KillerWeapon.IsWeapon(__instance) || __instance.hurtCollider == null) return;
        // Damage is multiplied inside the killer room and rounded. For example, a damage of 20
        // with an empowerment of 1.5 gives 30.
        var damage = HuntedConfig.WeaponDamage.Value *
                     (KillerRoom.Contains(__instance.transform.position) ? Tuning.Killer.KillerRoomEmpowerment : 1f);
        __instance.hurtCollider.playerDamage = Mathf.RoundToInt(damage);
        // A hit never kills outright.
        __instance.hurtCollider.playerKill = false;
        _baseTumble ??= (__instance.hurtCollider.playerTumbleTime, __instance.hurtCollider.playerTumbleForce,
            __instance.hurtCollider.playerTumbleTorque);
        var multiplier = Tuning.Sword.TumbleMultiplier;
        __instance.hurtCollider.playerTumbleTime = _baseTumble.Value.time * multiplier;
        __instance.hurtCollider.playerTumbleForce = _baseTumble.Value.force * multiplier;
        __instance.hurtCollider.playerTumbleTorque = _baseTumble.Value.torque * multiplier;
        __instance.hurtCollider.playerHitForce = Tuning.Sword.PushForce;
        // Turning off enemy and physics-object logic limits the weapon's hits to players.
        __instance.hurtCollider.enemyLogic = false;
        __instance.hurtCollider.physLogic = false;
    }

    /// <summary>The killer's own weapon never hurts the killer.</summary>
    [HarmonyPatch(typeof(HurtCollider), nameof(HurtCollider.PlayerHurt))]
    [HarmonyPrefix]
    private static bool PlayerHurt_Prefix(HurtCollider __instance, PlayerAvatar _player)
    {
        var weapon = KillerWeapon.Weapon;
        // For any other player, or when there is no weapon, the original hurt runs.
        if (weapon == null || _player == null || !KillerRole.IsKiller(_player)) return true;
        // The hurt is skipped only when it comes from the weapon's own hurt collider.
        return weapon.hurtCollider != __instance;
    }

    /// <summary>Takes the hit cost off the weapon's energy when it strikes a survivor, outside the arena and the shop.</summary>
    [HarmonyPatch(typeof(ItemMelee), nameof(ItemMelee.EnemyOrPVPSwingHitRPC))]
    [HarmonyPostfix]
    private static void EnemyOrPVPSwingHit_Postfix(ItemMelee __instance, bool _playerHit)
    {
        if (!_playerHit || !KillerWeapon.IsWeapon(__instance) || !__instance.usesBatteryLogic) return;
        // Hits in the arena or the shop cost no energy.
        if (SemiFunc.RunIsArena() || SemiFunc.RunIsShop()) return;
        var battery = __instance.GetComponent<ItemBattery>();
        if (battery == null) return;
        // Energy is clamped at 0 rather than going negative.
        battery.batteryLife = Mathf.Max(0f, battery.batteryLife - __instance.durabilityDrainOnEnemiesAndPVP);
        battery.TriggerSmallBatteryDeduction(0.4f);
        Hunted.Logger.LogDebug($"The sword hit a survivor: -{__instance.durabilityDrainOnEnemiesAndPVP:0.#} energy, {battery.batteryLife:0.0}% left.");
    }

    /// <summary>The killer cannot let go of the weapon while it is out of the pack, and grabs nothing else meanwhile.</summary>
    [HarmonyPatch(typeof(PhysGrabber), nameof(PhysGrabber.ReleaseObject))]
    [HarmonyPrefix]
    private static bool ReleaseObject_Prefix(PhysGrabber __instance)
    {
        // Only the local killer's grabber is restricted.
        if (!KillerRole.IsKiller(__instance.playerAvatar) || !__instance.isLocal) return true;
        var weapon = KillerWeapon.Weapon;
        // Release is blocked only while the grabbed object is the weapon and the weapon is out of
        // the pack.
        return __instance.grabbedPhysGrabObject != (weapon != null ? weapon.GetComponent<PhysGrabObject>() : null) ||
               !KillerWeapon.WeaponInHand();
    }

    [HarmonyPatch(typeof(PhysGrabber), nameof(PhysGrabber.StartGrabbingPhysObject))]
    [HarmonyPrefix]
    private static bool StartGrabbing_Prefix(PhysGrabber __instance, PhysGrabObject _physGrabObject)
    {
        if (!KillerRole.IsKiller(__instance.playerAvatar) || !__instance.isLocal) return true;
        var weapon = KillerWeapon.Weapon;
        // With the weapon stowed or moving in or out of the pack, the killer may grab anything.
        if (weapon == null || !KillerWeapon.WeaponInHand()) return true;
        // While the weapon is in hand, only the weapon itself may be grabbed, and a null target is
        // refused.
        return _physGrabObject != null && _physGrabObject == (weapon != null ? weapon.GetComponent<PhysGrabObject>() : null);
    }
}
