using HarmonyLib;
using UnityEngine;

namespace Hunted;

// The killer's weapon hits harder and drains energy; everything here keys off
// the weapon's identity or the killer's role, so it is a no-op for other items.
[HarmonyPatch]
internal static class KillerWeaponPatches
{
    // The weapon's original tumble values, captured on the first swing so the
    // multiplier is never applied on top of itself.
    private static (float tumbleTime, float tumbleForce, float tumbleTorque)? _baseTumble;

    // Re-applied on every swing so nothing can revert the values.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(ItemMelee), "StateSwinging")]
    private static void StateSwinging_Postfix(ItemMelee __instance)
    {
        // The patch only ever changes the weapon, so other melee items keep their stock behaviour.
        if (!KillerWeapon.IsWeapon(__instance) || __instance.hurtCollider == null)
        {
            return;
        }
        // Example: a damage of 30 with an empowerment of 1.5 inside the killer room gives 45; the
        // result is rounded to a whole number because playerDamage is an int.
        var damage = HuntedConfig.WeaponDamage.Value
            * (KillerRoom.Contains(__instance.transform.position)
                ? Tuning.Killer.KillerRoomEmpowerment
                : 1f);
        __instance.hurtCollider.playerDamage = Mathf.RoundToInt(damage);
        // Down, not dead.
        __instance.hurtCollider.playerKill = false;
        // Captured once for the whole session and never cleared, so these base values also carry
        // over to later weapon instances.
        _baseTumble ??= (__instance.hurtCollider.playerTumbleTime,
            __instance.hurtCollider.playerTumbleForce, __instance.hurtCollider.playerTumbleTorque);
        __instance.hurtCollider.playerTumbleTime = _baseTumble.Value.tumbleTime * Tuning.Sword.TumbleMultiplier;
        __instance.hurtCollider.playerTumbleForce = _baseTumble.Value.tumbleForce * Tuning.Sword.TumbleMultiplier;
        __instance.hurtCollider.playerTumbleTorque = _baseTumble.Value.tumbleTorque * Tuning.Sword.TumbleMultiplier;
        // Players only: enemies and physics objects are left alone.
        __instance.hurtCollider.enemyLogic = false;
        __instance.hurtCollider.physLogic = false;
    }

    // The weapon never hurts the killer.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(HurtCollider), "PlayerHurt")]
    private static bool PlayerHurt_Prefix(HurtCollider __instance, PlayerAvatar _player)
    {
        var weapon = KillerWeapon.Weapon;
        if (weapon == null || _player == null || !KillerRole.IsKiller(_player))
        {
            return true;
        }
        // Only this weapon's own hurt collider is blocked for the killer; other sources still hurt
        // the killer.
        return weapon.hurtCollider != __instance;
    }

    // A landed hit on a player costs the configured energy.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(ItemMelee), "EnemyOrPVPSwingHitRPC")]
    private static void EnemyOrPVPSwingHit_Postfix(ItemMelee __instance, bool _playerHit)
    {
        if (!_playerHit || !KillerWeapon.IsWeapon(__instance) || !__instance.usesBatteryLogic)
        {
            return;
        }
        // Arena and shop runs spend no energy on hits.
        if (SemiFunc.RunIsArena() || SemiFunc.RunIsShop())
        {
            return;
        }
        var battery = __instance.GetComponent<ItemBattery>();
        if (battery == null)
        {
            return;
        }
        // The cost is durabilityDrainOnEnemiesAndPVP, which HostTick sets from
        // EnergyPerSurvivorHit. The amount is subtracted with no floor here.
        battery.batteryLife -= __instance.durabilityDrainOnEnemiesAndPVP;
        battery.TriggerSmallBatteryDeduction(0.4f);
    }

    // While the weapon is in the killer's hand it cannot be let go of.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(PhysGrabber), "ReleaseObject")]
    private static bool ReleaseObject_Prefix(PhysGrabber __instance)
    {
        // Only the local killer's grabber is affected; other players and remote copies release
        // normally.
        if (!KillerRole.IsKiller(__instance.playerAvatar) || !__instance.isLocal)
        {
            return true;
        }
        var weapon = KillerWeapon.Weapon;
        if (weapon == null || !KillerWeapon.WeaponInHand())
        {
            return true;
        }
        // Blocks only the release of the weapon itself; anything else the killer holds can still
        // be let go.
        return __instance.grabbedPhysGrabObject != weapon.GetComponent<PhysGrabObject>();
    }

    // ...and the killer grabs nothing else while holding it.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(PhysGrabber), "StartGrabbingPhysObject")]
    private static bool StartGrabbing_Prefix(PhysGrabber __instance, PhysGrabObject _physGrabObject)
    {
        if (!KillerRole.IsKiller(__instance.playerAvatar) || !__instance.isLocal)
        {
            return true;
        }
        var weapon = KillerWeapon.Weapon;
        if (weapon == null || !KillerWeapon.WeaponInHand())
        {
            return true;
        }
        // Returning false skips the grab, so while the weapon is out only the weapon itself can be
        // grabbed.
        return _physGrabObject != null && _physGrabObject == weapon.GetComponent<PhysGrabObject>();
    }
}
