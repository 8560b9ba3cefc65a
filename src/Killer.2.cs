using HarmonyLib;
using UnityEngine;

namespace Hunted {
    /// <summary>The killer's patches: two withheld keys, walk speed (boosted inside their room), no damage or death, no tumbling, and no grabbing of blocked objects.</summary>
    [HarmonyPatch]
    internal static class KillerPatches {
        private static float _speedFactor = 1f;

        // Two keys are withheld from the local killer.
        [HarmonyPrefix, HarmonyPatch(typeof(SemiFunc), nameof(SemiFunc.InputHold))]
        private static bool InputHold_Prefix(InputKey key, ref bool __result) => AllowInput(key, ref __result);
        [HarmonyPrefix, HarmonyPatch(typeof(SemiFunc), nameof(SemiFunc.InputDown))]
        private static bool InputDown_Prefix(InputKey key, ref bool __result) => AllowInput(key, ref __result);
        [HarmonyPrefix, HarmonyPatch(typeof(SemiFunc), nameof(SemiFunc.InputUp))]
        private static bool InputUp_Prefix(InputKey key, ref bool __result) => AllowInput(key, ref __result);

        private static bool AllowInput(InputKey key, ref bool result) {
            // Any other key, or any other player, goes through untouched.
            if (KillerRole.KillerSteamId == null || !KillerRole.LocalIsKiller) return true;
            if (key != InputKey.Build /* 14 */ && key != InputKey.DismissRun /* 15 */) return true;
            // The patched method is skipped and reports the key as not pressed.
            result = false;
            return false;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(PlayerController), nameof(PlayerController.FixedUpdate))]
        private static void FixedUpdate_Prefix(PlayerController __instance, out float __state) {
            // A negative state tells the postfix that nothing was changed.
            __state = -1f;  // nothing to restore
            // Before the original speed is known the boost is skipped, so an unset speed is never
            // scaled.
            if (!KillerRole.LocalIsKiller || __instance.playerOriginalMoveSpeed <= 0f) return;
            __state = __instance.MoveSpeed;
            // Inside the killer room the configured multiplier is also scaled by the room
            // empowerment factor.
            _speedFactor = HuntedConfig.KillerWalkSpeedMultiplier.Value *
                           (KillerRoom.Contains(__instance.transform.position) ? Tuning.Killer.KillerRoomEmpowerment : 1f);
            __instance.MoveSpeed = __state * _speedFactor;
        }

        // Restore the original speed unless something else wrote MoveSpeed this frame.
        [HarmonyPostfix, HarmonyPatch(typeof(PlayerController), nameof(PlayerController.FixedUpdate))]
        private static void FixedUpdate_Postfix(PlayerController __instance, float __state) {
            if (__state < 0f) return;
            // If other code set MoveSpeed during FixedUpdate, that value is kept instead of being
            // reverted.
            if (Mathf.Approximately(__instance.MoveSpeed, __state * _speedFactor)) __instance.MoveSpeed = __state;
        }

        // No HP loss, no death for the killer.
        [HarmonyPrefix, HarmonyPatch(typeof(PlayerHealth), nameof(PlayerHealth.Hurt))]
        private static bool Hurt_Prefix(PlayerHealth __instance) => !KillerRole.IsKiller(__instance.playerAvatar);
        [HarmonyPrefix, HarmonyPatch(typeof(PlayerHealth), nameof(PlayerHealth.Death))]
        private static bool Death_Prefix(PlayerHealth __instance) => !KillerRole.IsKiller(__instance.playerAvatar);

        // Nor the avatar's own death path.
        [HarmonyPrefix, HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.PlayerDeath))]
        private static bool PlayerDeath_Prefix(PlayerAvatar __instance) => !KillerRole.IsKiller(__instance);

        // The killer never starts tumbling; ending a tumble is always allowed.
        [HarmonyPrefix, HarmonyPatch(typeof(PlayerTumble), nameof(PlayerTumble.TumbleSet))]
        private static bool TumbleSet_Prefix(PlayerTumble __instance, bool _isTumbling)
            => !_isTumbling || !KillerRole.IsKiller(__instance.playerAvatar);

        [HarmonyPrefix, HarmonyPatch(typeof(PhysGrabber), nameof(PhysGrabber.StartGrabbingPhysObject))]
        private static bool StartGrabbing_Prefix(PhysGrabber __instance, PhysGrabObject _physGrabObject) {
            // Other players and null targets go through to the game's normal grab.
            if (!KillerRole.IsKiller(__instance.playerAvatar) || _physGrabObject == null) return true;
            return !KillerGrab.Blocked(_physGrabObject);
        }

        // The killer's grabber never runs its discover pass.
        [HarmonyPrefix, HarmonyPatch(typeof(PhysGrabber), nameof(PhysGrabber.DiscoverLogic))]
        private static bool DiscoverLogic_Prefix(PhysGrabber __instance) => !KillerRole.IsKiller(__instance.playerAvatar);

        // The local killer starts every ray check looking at nothing.
        [HarmonyPrefix, HarmonyPatch(typeof(PhysGrabber), nameof(PhysGrabber.RayCheck))]
        private static void RayCheck_Prefix(PhysGrabber __instance) {
            if (__instance.isLocal && KillerRole.IsKiller(__instance.playerAvatar))
                __instance.currentlyLookingAtPhysGrabObject = null;
        }

        // A blocked object found by the ray is dropped again and the aim goes back to nothing.
        [HarmonyPostfix, HarmonyPatch(typeof(PhysGrabber), nameof(PhysGrabber.RayCheck))]
        private static void RayCheck_Postfix(PhysGrabber __instance) {
            // While already holding something the look target is left alone.
            if (!__instance.isLocal || !KillerRole.IsKiller(__instance.playerAvatar) || __instance.grabbed) return;
            var sighted = __instance.currentlyLookingAtPhysGrabObject;
            if (sighted == null || !KillerGrab.Blocked(sighted) || Aim.instance == null) return;
            __instance.currentlyLookingAtPhysGrabObject = null;
            Aim.instance.SetState(Aim.State.Nothing);
        }
    }

    /// <summary>What the killer may not grab.</summary>
    internal static class KillerGrab {
        /// <summary>Valuables, carts, enemies and death heads are off limits to the killer.</summary>
        internal static bool Blocked(PhysGrabObject grab) => grab != null &&
            (grab.GetComponent<ValuableObject>() != null || grab.GetComponentInParent<PhysGrabCart>() != null ||
             grab.GetComponentInParent<EnemyRigidbody>() != null || grab.GetComponentInParent<PlayerDeathHead>() != null);
    }
}
