using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace Hunted
{
    /// <summary>
    /// The hunter as a body rather than a label: a bigger <see cref="PlayerAvatar.playerAvatarVisuals"/>,
    /// the eyes raised to match on the hunter's own client, no shadows, and the list of the hunter's
    /// own <see cref="Sound"/> slots that <see cref="KillerSoundPatch"/> makes louder, re-pitched and
    /// carried further.
    /// </summary>
    internal static class KillerBody
    {
        // The avatar whose visuals are scaled, and their scale before.
        private static PlayerAvatar _scaled;
        /// <summary>
        /// Keeps the unscaled size so the visuals can be put back exactly, rather than divided by
        /// the scale.
        /// </summary>
        private static Vector3 _baseScale = Vector3.one;

        // The camera's eye offset before it was raised.
        private static float? _baseEyeOffset;

        // Which hunter the sound list below was collected for.
        private static PlayerAvatar _soundOwner;

        private static readonly HashSet<Sound> Sounds = new HashSet<Sound>();

        /// <summary>
        /// Collected once, by reflection over every Sound field, public or not, so new slots on the
        /// avatar are picked up without listing them.
        /// </summary>
        private static readonly FieldInfo[] SoundFields = typeof(PlayerAvatar)
            .GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(f => f.FieldType == typeof(Sound))
            .ToArray();

        /// <summary>Sources being played for a hunter, which must not send enemies to investigate.</summary>
        internal static int Muted;

        /// <summary>Of <see cref="Muted"/>, those that were footsteps, jumps or landings.</summary>
        internal static int Heavy;

        /// <summary>Time until the killer's shadows are next switched off.</summary>
        private static float _shadowTimer;

        /// <summary>Each renderer switched off, with the mode it had, so it can be put back.</summary>
        private static readonly Dictionary<Renderer, ShadowCastingMode> Shadowless = new Dictionary<Renderer, ShadowCastingMode>();

        /// <summary>True while <paramref name="sound"/> is one of the hunter's own playback slots.</summary>
        internal static bool IsKillerSound(Sound sound) => Sounds.Contains(sound);


        /// <summary>Restores the visuals, shadows and camera — round end, or the player leaving.</summary>
        internal static void Reset()
        {
            if (_scaled != null)
                _scaled.playerAvatarVisuals.transform.localScale = _baseScale;

            RestoreEyes();
            RestoreShadows();

            _scaled = null;
            _soundOwner = null;
            Sounds.Clear();
            Muted = Heavy = 0;
        }


        /// <summary>
        /// Raises the local camera by however much the avatar was grown, through
        /// <see cref="CameraPosition.playerOffset"/>. Only on the killer's own client.
        /// </summary>
        private static void RaiseEyes(PlayerAvatar killer)
        {
            var camera = CameraPosition.instance;

            // Only the killer's own camera is raised.
            if (camera == null || !killer.isLocal)
                return;

            // Captured only the first time, so repeated raises add the offset to the original
            // height rather than stacking. For example, with a scale of 1.5 the camera goes up
            // 0.85.
            _baseEyeOffset ??= camera.playerOffset.y;

            var offset = camera.playerOffset;
            offset.y = _baseEyeOffset.Value + (Tuning.Killer.Scale - 1f) * 1.7f;
            camera.playerOffset = offset;
        }


        private static void RestoreEyes()
        {
            var camera = CameraPosition.instance;
            if (camera != null && _baseEyeOffset != null)
            {
                var offset = camera.playerOffset;
                offset.y = _baseEyeOffset.Value;
                camera.playerOffset = offset;
            }

            // Cleared so the next killer captures a fresh base.
            _baseEyeOffset = null;
        }


        // Once a second rather than every frame.
        private static void NoShadows(PlayerAvatar killer)
        {
            var renderers = new List<Renderer>(killer.GetComponentsInChildren<Renderer>(true));

            // The tumble body and the weapon are searched as well.
            if (killer.tumble != null)
                renderers.AddRange(killer.tumble.GetComponentsInChildren<Renderer>(true));
            // The weapon belongs to whoever holds it and is not a child of the killer, so it is
            // searched on its own.
            if (KillerWeapon.Weapon != null)
                renderers.AddRange(KillerWeapon.Weapon.GetComponentsInChildren<Renderer>(true));

            foreach (var renderer in renderers)
                if (renderer != null && renderer.shadowCastingMode != ShadowCastingMode.Off
                    && renderer is not ParticleSystemRenderer)
                {
                    Shadowless.TryAdd(renderer, renderer.shadowCastingMode);
                    renderer.shadowCastingMode = ShadowCastingMode.Off;
                }
        }


        private static void RestoreShadows()
        {
            foreach (var pair in Shadowless)
                if (pair.Key != null)
                    pair.Key.shadowCastingMode = pair.Value;

            Shadowless.Clear();
        }


        internal static void Tick()
        {
            // One run, one killer — the player KillerRole names, the same on every peer.
            PlayerAvatar killer = null;
            if (KillerRole.ModeActive && KillerRole.KillerSteamId != null)
                killer = SemiFunc.PlayerGetList().FirstOrDefault(p => p != null && KillerRole.IsKiller(p));

            if (killer == null || killer.playerAvatarVisuals == null)
            {
                if (_scaled != null || _soundOwner != null)
                    Reset();

                return;
            }

            // A new killer: put the previous one back and remember this one's scale.
            if (_scaled != killer)
            {
                // The old killer's size, eyes and shadows are restored before the base scale is
                // overwritten; otherwise their original size would be lost.
                if (_scaled != null)
                {
                    _scaled.playerAvatarVisuals.transform.localScale = _baseScale;
                    RestoreEyes();
                    RestoreShadows();
                }

                _scaled = killer;
                _baseScale = killer.playerAvatarVisuals.transform.localScale;
                Hunted.Logger.LogInfo(
                    $"Killer {killer.playerName} scaled x{Tuning.Killer.Scale:0.##} (model {_baseScale} -> " +
                    $"{_baseScale * Tuning.Killer.Scale}, this game is " +
                    $"{(killer.isLocal ? "the killer" : "a survivor")}).");
            }

            // Set every frame.
            killer.playerAvatarVisuals.transform.localScale = _baseScale * Tuning.Killer.Scale;

            RaiseEyes(killer);

            // Unscaled time keeps the one-second interval even while game time is paused or
            // slowed.
            _shadowTimer -= Time.unscaledDeltaTime;
            if (_shadowTimer <= 0f)
            {
                _shadowTimer = 1f;
                NoShadows(killer);
            }

            // The killer's Sound fields, collected once per killer.
            if (_soundOwner != killer)
            {
                _soundOwner = killer;

                // Cleared first, so the previous killer's slots stop counting as killer sounds.
                Sounds.Clear();
                foreach (var field in SoundFields)
                    if (field.GetValue(killer) is Sound sound)
                        Sounds.Add(sound);
            }
        }
    }
}
