/*
 * Keeps a point light on the killer's camera, visible only in other players' games. Each Tick
 * looks for the killer among the players and builds the light once per killer. It then reapplies
 * the light's settings every frame and destroys the light when there is no usable killer.
 */
using UnityEngine;

namespace Hunted {
    internal static class KillerAura {
        private static GameObject? _object;
        /// <summary>
        /// The avatar the light was built for; a different killer causes a rebuild.
        /// </summary>
        private static PlayerAvatar? _owner;

        internal static void Reset() {
            if (_object != null) {
                Object.Destroy(_object);
            }

            _object = null;
            _owner = null;
        }

        internal static void Tick() {
            PlayerAvatar? killer = null;

            // Without an active mode or a known killer id, no search is made and any existing
            // light is removed below.
            if (KillerRole.ModeActive && KillerRole.KillerSteamId != null) {
                foreach (PlayerAvatar player in SemiFunc.PlayerGetList()) {
                    if (player != null && KillerRole.IsKiller(player)) {
                        killer = player;
                        break;
                    }
                }
            }

            // The light is torn down when there is no killer, no camera or a disabled killer, and
            // it is rebuilt on the next frame that passes these checks.
            if (killer == null || killer.localCamera == null || killer.isDisabled) {
                if (_object != null) {
                    Reset();
                }
                return;
            }

            // Settings are reapplied every frame so that changes to the colour or Tuning values
            // take effect without a rebuild.
            if (_object != null && _owner == killer) {
                Apply(_object.GetComponent<Light>());
                return;
            }

            Reset();
            _owner = killer;

            _object = new GameObject("Hunted Killer Light");
            // With worldPositionStays false, the zero local position and rotation place the light
            // exactly at the camera and make it follow the camera.
            _object.transform.SetParent(killer.localCamera.transform, false);
            _object.transform.localPosition = Vector3.zero;
            _object.transform.localRotation = Quaternion.identity;

            Light light = _object.AddComponent<Light>();
            light.type = LightType.Point;
            Apply(light);

            Hunted.Logger.LogDebug($"Killer light built on the camera of {killer.playerName} (this game is {(killer.isLocal ? "the killer" : "a survivor")}): enabled={light.enabled}, range={light.range}, intensity={light.intensity}, shadows={light.shadows}.");
        }

        private static void Apply(Light light) {
            // _owner is set before either call to Apply, so it is never null here.
            bool shine = !_owner!.isLocal;

            if (light.enabled != shine) {
                light.enabled = shine;
            }

            // Only the other players see the killer's light; in the killer's own game it is off.
            LightShadows shadows = shine ? LightShadows.Hard : LightShadows.None;
            if (light.shadows != shadows) {
                light.shadows = shadows;
            }

            // Colour, range and intensity are written every call without a change check.
            light.color     = KillerKinds.Colour;
            light.range     = Tuning.Killer.RedLightRange;
            light.intensity = Tuning.Killer.RedLightIntensity;
        }
    }
}
