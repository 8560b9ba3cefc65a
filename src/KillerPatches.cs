/*
 * Harmony patches that bend the game's rules around the killer. Crouch and sprint input reads as
 * false for a local killer. A prefix and postfix pair on the controller's physics update scales
 * his move speed for that step only. Prefixes skip hurt, death and entering a tumble for the
 * killer's avatar. Grabber patches keep him from grabbing, or aiming at, valuables, carts, death
 * heads, and enemy bodies that Banger.IsHeldBody does not report.
 */
using HarmonyLib;
using UnityEngine;

namespace Hunted
{
    // The killer is a playable boss: no sprint, no crouch, no tumbling, and no hurting or killing them.
    [HarmonyPatch]
    internal static class KillerPatches
    {
        /// <summary>
        /// All three input queries share one gate, so crouch and sprint read as neither held,
        /// pressed nor released.
        /// </summary>
        [HarmonyPatch(typeof(SemiFunc), nameof(SemiFunc.InputHold)), HarmonyPrefix]
        private static bool InputHold_Prefix(InputKey key, ref bool __result) => AllowInput(key, ref __result);

        [HarmonyPatch(typeof(SemiFunc), nameof(SemiFunc.InputDown)), HarmonyPrefix]
        private static bool InputDown_Prefix(InputKey key, ref bool __result) => AllowInput(key, ref __result);

        [HarmonyPatch(typeof(SemiFunc), nameof(SemiFunc.InputUp)), HarmonyPrefix]
        private static bool InputUp_Prefix(InputKey key, ref bool __result) => AllowInput(key, ref __result);

        /// <summary>
        /// Returning false skips the game's method and leaves the result false; returning true lets
        /// it run. Only the local killer is affected, and only while a killer is set.
        /// </summary>
        private static bool AllowInput(InputKey key, ref bool result)
        {
            if (KillerRole.KillerSteamId == null || !KillerRole.LocalIsKiller)
                return true;
            if (key != InputKey.Crouch && key != InputKey.Sprint)
                return true;
            result = false;
            return false;
        }

        // The killer's walk pace: set by the held weapon or the Everseer's mask, otherwise the configured pace,
        // and scaled inside his room. The postfix puts the speed back unless something else changed it.
        private static float _speedFactor = 1f;

        /// <summary>
        /// __state carries the unscaled speed to the postfix, or -1 when nothing changed. Example:
        /// a pace of 0.8 inside his room with an empowerment of 1.5 gives a factor of 1.2, so a
        /// speed of 5 becomes 6 for this step.
        /// </summary>
        [HarmonyPatch(typeof(PlayerController), "FixedUpdate"), HarmonyPrefix]
        private static void FixedUpdate_Prefix(PlayerController __instance, out float __state)
        {
            __state = -1f;
            // Skipped for anyone but the local killer, and when the original move speed is zero or
            // less.
            if (!KillerRole.LocalIsKiller || __instance.playerOriginalMoveSpeed <= 0f)
                return;

            // A held weapon takes priority over the mask, and the mask over the configured walk
            // speed.
            float pace = KillerWeapon.Held
                ? Tuning.Sword.HeldSpeedMultiplier
                : Everseer.MaskOn ? Tuning.Everseer.MaskSpeedMultiplier : HuntedConfig.KillerWalkSpeed;
            // Inside his room his pace is scaled.
            float roomScale = KillerRoom.Contains(__instance.transform.position) ? Tuning.Killer.KillerRoomEmpowerment : 1f;
            __state = __instance.MoveSpeed;
            // Stored in a static field because the postfix receives only __state.
            _speedFactor = pace * roomScale;
            __instance.MoveSpeed = __state * _speedFactor;
        }

        [HarmonyPatch(typeof(PlayerController), "FixedUpdate"), HarmonyPostfix]
        private static void FixedUpdate_Postfix(PlayerController __instance, float __state)
        {
            if (__state < 0f)
                return;
            // The speed is restored only if it is still what the prefix set; if the update changed
            // it, that new value stays.
            if (Mathf.Approximately(__instance.MoveSpeed, __state * _speedFactor))
                __instance.MoveSpeed = __state;
        }

        /// <summary>
        /// Each of these prefixes returns false for the killer, which skips the original, so damage
        /// and death never reach him.
        /// </summary>
        [HarmonyPatch(typeof(PlayerHealth), "Hurt"), HarmonyPrefix]
        private static bool Hurt_Prefix(PlayerHealth __instance)
        {
            return !KillerRole.IsKiller(__instance.playerAvatar);
        }

        [HarmonyPatch(typeof(PlayerHealth), "Death"), HarmonyPrefix]
        private static bool Death_Prefix(PlayerHealth __instance)
        {
            return !KillerRole.IsKiller(__instance.playerAvatar);
        }

        [HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.PlayerDeath)), HarmonyPrefix]
        private static bool PlayerDeath_Prefix(PlayerAvatar __instance)
        {
            return !KillerRole.IsKiller(__instance);
        }

        /// <summary>
        /// Only entering a tumble is blocked; the killer can still leave one.
        /// </summary>
        [HarmonyPatch(typeof(PlayerTumble), nameof(PlayerTumble.TumbleSet)), HarmonyPrefix]
        private static bool TumbleSet_Prefix(PlayerTumble __instance, bool _isTumbling)
        {
            return !_isTumbling || !KillerRole.IsKiller(__instance.playerAvatar);
        }

        // Living creatures and valuables are his to take down, not his to steal.
        [HarmonyPatch(typeof(PhysGrabber), nameof(PhysGrabber.StartGrabbingPhysObject)), HarmonyPrefix]
        private static bool StartGrabbing_Prefix(PhysGrabber __instance, PhysGrabObject _physGrabObject)
        {
            // Other players, and null targets, grab as normal.
            if (!KillerRole.IsKiller(__instance.playerAvatar) || _physGrabObject == null)
                return true;
            return !KillerGrab.Blocked(_physGrabObject);
        }

        /// <summary>
        /// Discovery by the killer's grabber is skipped on every client, not only on his own.
        /// </summary>
        [HarmonyPatch(typeof(PhysGrabber), "DiscoverLogic"), HarmonyPrefix]
        private static bool DiscoverLogic_Prefix(PhysGrabber __instance)
        {
            return !KillerRole.IsKiller(__instance.playerAvatar);
        }

        // The aim reticle must follow the same line: empty while he is not facing something he can take.
        [HarmonyPatch(typeof(PhysGrabber), "RayCheck"), HarmonyPrefix]
        private static void RayCheck_Prefix(PhysGrabber __instance)
        {
            // Clearing the target before the ray check makes the game pick it afresh this update.
            if (__instance.isLocal && KillerRole.IsKiller(__instance.playerAvatar))
                __instance.currentlyLookingAtPhysGrabObject = null;
        }

        [HarmonyPatch(typeof(PhysGrabber), "RayCheck"), HarmonyPostfix]
        private static void RayCheck_Postfix(PhysGrabber __instance)
        {
            // While he holds something, the target is left alone.
            if (!__instance.isLocal || !KillerRole.IsKiller(__instance.playerAvatar) || __instance.grabbed)
                return;
            PhysGrabObject sighted = __instance.currentlyLookingAtPhysGrabObject;
            if (sighted == null || !KillerGrab.Blocked(sighted) || Aim.instance == null)
                return;
            // A blocked target is dropped and the reticle reset, so the aim never shows it as
            // grabbable.
            __instance.currentlyLookingAtPhysGrabObject = null;
            Aim.instance.SetState(Aim.State.Normal);
        }
    }

    internal static class KillerGrab
    {
        /// <summary>
        /// Valuables are matched on the object itself, while carts, enemy bodies and death heads
        /// are matched anywhere up the hierarchy. An enemy body stays grabbable when
        /// Banger.IsHeldBody reports it, and null is never blocked.
        /// </summary>
        internal static bool Blocked(PhysGrabObject grab)
        {
            return grab != null
                && (grab.GetComponent<ValuableObject>() != null
                    || grab.GetComponentInParent<PhysGrabCart>() != null
                    || (grab.GetComponentInParent<EnemyRigidbody>() != null && !Banger.IsHeldBody(grab))
                    || grab.GetComponentInParent<PlayerDeathHead>() != null);
        }
    }
}
