using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Hunted
{
    // The killer's noise, keyed on which PlayerAvatar is being acted on, so it changes for exactly
    // one player in the world. The exceptions: KillerSoundPatch (the shared Sound.Play path, which
    // has no player to key on) and KillerColliderPatch (the local killer's collision scale).

    [HarmonyPatch]
    internal static class KillerBodyPatches
    {
        // ---- Noise: no investigating, heavier feet ---------------------------------------------

        // Footsteps, jumps and landings count as heavy; voice does not.

        [HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.Footstep))]
        [HarmonyPrefix] private static void Footstep_Prefix(PlayerAvatar __instance) => Enter(__instance, heavy: true);
        /// <summary>
        /// A finalizer runs even if the original throws, so Muted cannot stay raised after an
        /// exception.
        /// </summary>
        [HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.Footstep))]
        [HarmonyFinalizer] private static void Footstep_Finalizer(PlayerAvatar __instance) => Leave(__instance, heavy: true);

        [HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.JumpRPC))]
        [HarmonyPrefix] private static void Jump_Prefix(PlayerAvatar __instance) => Enter(__instance, heavy: true);
        [HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.JumpRPC))]
        [HarmonyFinalizer] private static void Jump_Finalizer(PlayerAvatar __instance) => Leave(__instance, heavy: true);

        [HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.LandRPC))]
        [HarmonyPrefix] private static void Land_Prefix(PlayerAvatar __instance) => Enter(__instance, heavy: true);
        [HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.LandRPC))]
        [HarmonyFinalizer] private static void Land_Finalizer(PlayerAvatar __instance) => Leave(__instance, heavy: true);

        [HarmonyPatch(typeof(PlayerVoiceChat), nameof(PlayerVoiceChat.Update))]
        [HarmonyPrefix] private static void Voice_Prefix(PlayerVoiceChat __instance) => Enter(__instance.playerAvatar, heavy: false);
        [HarmonyPatch(typeof(PlayerVoiceChat), nameof(PlayerVoiceChat.Update))]
        [HarmonyFinalizer] private static void Voice_Finalizer(PlayerVoiceChat __instance) => Leave(__instance.playerAvatar, heavy: false);


        // Anything the killer holds: its impacts are muted too. The finalizer undoes only what the
        // prefix did.

        [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), nameof(PhysGrabObjectImpactDetector.EnemyInvestigate), new[] { typeof(float), typeof(Vector3) })]
        [HarmonyPrefix]
        private static void Impact_Prefix(PhysGrabObjectImpactDetector __instance, out bool __state)
        {
            // Only impacts on objects the killer is holding are counted. The bool carries the
            // decision to the finalizer, so a grab released in between cannot unbalance the count.
            __state = KillerRole.ModeActive && __instance.physGrabObject != null
                && System.Linq.Enumerable.Any(__instance.physGrabObject.playerGrabbing, g => g != null && KillerRole.IsKiller(g.playerAvatar));
            if (__state)
                KillerBody.Muted++;
        }

        [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), nameof(PhysGrabObjectImpactDetector.EnemyInvestigate), new[] { typeof(float), typeof(Vector3) })]
        [HarmonyFinalizer]
        private static void Impact_Finalizer(bool __state)
        {
            if (__state)
                KillerBody.Muted--;
        }


        // No enemy is sent to investigate while any of the killer's sources is playing.
        [HarmonyPatch(typeof(EnemyDirector), nameof(EnemyDirector.SetInvestigate))]
        [HarmonyPrefix]
        private static bool SetInvestigate_Prefix() => KillerBody.Muted <= 0;


        private static void Enter(PlayerAvatar avatar, bool heavy)
        {
            if (!KillerRole.ModeActive || !KillerRole.IsKiller(avatar))
                return;

            KillerBody.Muted++;
            if (heavy)
                KillerBody.Heavy++;
        }

        private static void Leave(PlayerAvatar avatar, bool heavy)
        {
            // Must make the same test as Enter so each decrement pairs with an increment. Clamping
            // at zero covers a role change that falls between the two.
            if (!KillerRole.ModeActive || !KillerRole.IsKiller(avatar))
                return;

            KillerBody.Muted = Math.Max(0, KillerBody.Muted - 1);
            if (heavy)
                KillerBody.Heavy = Math.Max(0, KillerBody.Heavy - 1);
        }
    }


    /// <summary>
    /// Every noise the hunter makes that goes through <see cref="Sound.Play"/>: while one of the
    /// hunter's heavy sources is under way, or the sound is one of the hunter's own slots, its
    /// volume, pitch and range are scaled for this one call and put back afterwards.
    /// </summary>
    [HarmonyPatch]
    internal static class KillerSoundPatch
    {
        private static readonly MethodInfo PlayMethod = AccessTools.Method(typeof(Sound), nameof(Sound.Play),
            new[] { typeof(Vector3), typeof(float), typeof(float), typeof(float), typeof(float) });

        private static System.Reflection.MethodBase TargetMethod() => PlayMethod;


        // Runs for every Play() in the game, so the common case returns at once.
        [HarmonyPrefix]
        private static void Play_Prefix(Sound __instance, ref float falloffMultiplier, out (float Volume, float Pitch, bool Changed) __state)
        {
            // The original values are saved even when nothing is changed, so the postfix has
            // something to compare against.
            __state = (__instance.Volume, __instance.Pitch, false);

            // Heavy covers sounds played from footsteps, jumps and landings; IsKillerSound covers
            // the killer's own slots at any time.
            if (!KillerRole.ModeActive || (KillerBody.Heavy <= 0 && !KillerBody.IsKillerSound(__instance)))
                return;

            __instance.Volume *= Tuning.Killer.SoundVolumeMultiplier;
            __instance.Pitch *= Tuning.Killer.SoundPitchMultiplier;
            // The falloff change is made to an argument of this one call, so it needs no
            // restoring.
            falloffMultiplier *= Tuning.Killer.SoundRangeMultiplier;

            __state.Changed = true;
        }

        [HarmonyPostfix]
        private static void Play_Postfix(Sound __instance, (float Volume, float Pitch, bool Changed) __state)
        {
            // Only undo what the prefix actually did.
            if (!__state.Changed)
                return;

            // Restored after every scaled call, so repeated plays never compound the multipliers.
            __instance.Volume = __state.Volume;
            __instance.Pitch = __state.Pitch;
        }
    }



    /// <summary>
    /// On the killer's own client, scales the player's collision by the killer's scale after each
    /// <see cref="PlayerCollision"/> update.
    /// </summary>
    [HarmonyPatch(typeof(PlayerCollision), nameof(PlayerCollision.Update))]
    internal static class KillerColliderPatch
    {
        [HarmonyPostfix]
        private static void Update_Postfix(PlayerCollision __instance)
        {
            if (!KillerRole.ModeActive || !KillerRole.LocalIsKiller)
                return;

            // Multiplied after every update. This relies on the update resetting the scale first;
            // otherwise it would grow each frame.
            __instance.transform.localScale *= Tuning.Killer.Scale;
        }
    }
}
