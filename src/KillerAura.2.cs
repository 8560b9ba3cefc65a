using Hunted.Game;
using UnityEngine;

namespace Hunted
{
    /// <summary>
    /// A red light on the killer of the current game, built onto that player's own camera so that
    /// every player sees it, the killer included.
    ///
    /// <para>
    /// Shadows are off on the killer's own client and on for everyone else.
    /// </para>
    /// </summary>
    internal static class KillerAura
    {
        // The light, and the player whose camera it is parented to (kept so a different killer
        // makes the light be rebuilt rather than left behind).
        private static GameObject _object;
        /// <summary>
        /// Compared by reference to the found killer each tick, so a change of killer forces a
        /// rebuild.
        /// </summary>
        private static PlayerAvatar _owner;


        /// <summary>Removes the light — round end, or the player it was attached to leaving.</summary>
        internal static void Reset()
        {
            // Unity's overloaded null check, so an object already destroyed elsewhere is treated
            // as gone.
            if (_object != null)
                Object.Destroy(_object);
            _object = null;
            _owner = null;
        }


        /// <summary>Finds the killer's player, keeps the light on that player's camera, and removes it otherwise.</summary>
        internal static void Tick()
        {
            // The player of the chosen steam id, whether or not they are local. Which player that
            // is belongs to KillerRole.
            PlayerAvatar killer = null;
            // Without a steam id no player can match, so the search is skipped.
            if (KillerRole.ModeActive && KillerRole.KillerSteamId != null)
            {
                foreach (var player in SemiFunc.PlayerGetList())
                {
                    if (player != null && KillerRole.IsKiller(player))
                    {
                        killer = player;
                        break;
                    }
                }
            }

            // Nothing to light while the killer hasn't spawned, is disabled, or has left.
            if (killer == null || killer.localCamera == null || killer.isDisabled)
            {
                if (_object != null)
                    Reset();

                return;
            }

            // Already attached to this killer — only keep its settings in step.
            if (_object != null && _owner == killer)
            {
                // Range and intensity are reapplied each frame so changes to the tuning values
                // take effect live.
                Apply(_object.GetComponent<Light>());

                return;
            }

            // Clears any light left on a previous killer before the new one is built.
            Reset();
            _owner = killer;

            _object = new GameObject("Hunted Red Light");
            // The second argument false keeps local values, so the light sits exactly at the
            // camera.
            _object.transform.SetParent(killer.localCamera.transform, false);
            _object.transform.localPosition = Vector3.zero;
            _object.transform.localRotation = Quaternion.identity;

            var light = _object.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0f, 0f);
            Apply(light);

            Hunted.Logger.LogDebug(
                $"Red light built on the camera of {killer.playerName} " +
                $"(this game is {(killer.isLocal ? "the killer" : "a survivor")}): " +
                $"enabled={light.enabled}, range={light.range}, intensity={light.intensity}, " +
                $"shadows={light.shadows}.");
        }


        private static void Apply(Light light)
        {
            // Re-checked every frame, in case something else switched the light off.
            if (!light.enabled)
                light.enabled = true;

            // No shadows on the killer's own client, hard shadows for everyone else.
            var shadows = _owner.isLocal ? LightShadows.None : LightShadows.Hard;
            if (light.shadows != shadows)
                light.shadows = shadows;

            light.range = Tuning.Killer.RedLightRange;
            light.intensity = Tuning.Killer.RedLightIntensity;
        }
    }
}
