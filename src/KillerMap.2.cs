using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Hunted {
    /// <summary>
    /// The killer's minimap: once a second every room with a map module is marked explored.
    /// The map camera (the one rendering the "DirtFinderMap" layer) is zoomed out by
    /// Tuning.Map.KillerZoomOut for the killer and by Tuning.Map.SurvivorZoomOut for everyone else.
    /// </summary>
    internal static class KillerMap {
        private static Camera? _camera;
        private static float _baseSize;
        private static float _baseFov;
        private static float _revealTimer;

        internal static void Reset() {
            _camera = null;
            _revealTimer = 0f;
        }

        internal static void Tick(float dt) {
            // This runs every frame, so outside the mode it returns before touching the scene.
            if (!KillerRole.ModeActive || LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated) return;
            bool killer = KillerRole.LocalIsKiller;

            _revealTimer -= dt;
            if (_revealTimer <= 0f) {
                _revealTimer = 1f;
                // Only the killer's map is revealed.
                if (killer) RevealRooms();
                // The camera search repeats each second only until one is found; Reset clears it
                // for the next level.
                FindCamera();
            }
            ApplyZoom(killer ? Tuning.Map.KillerZoomOut : Tuning.Map.SurvivorZoomOut);
        }

        private static void RevealRooms() {
            foreach (var room in Object.FindObjectsByType<RoomVolume>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (room.MapModule != null) room.SetExplored();
        }

        private static void FindCamera() {
            if (_camera != null) return;
            int mask = LayerMask.GetMask("DirtFinderMap");
            var main = CameraUtils.Instance != null ? CameraUtils.Instance.MainCamera : null;
            _camera = Object.FindObjectsByType<Camera>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                .Where(c => c != main && (c.cullingMask & mask) != 0)
                .OrderBy(c => c.cullingMask != mask ? 1 : 0)
                .FirstOrDefault();
            if (_camera == null) return;
            // The base values are read once, so zoom always scales from the values the camera was
            // found with.
            _baseSize = _camera.orthographicSize;
            _baseFov = _camera.fieldOfView;
            Hunted.Logger.LogDebug(
                $"Map camera: {_camera.name}, orthographic={_camera.orthographic}, size={_baseSize}, fov={_baseFov}");
        }

        /// <summary>Scales the camera's size or field of view from the values it was found with, so repeated passes do not compound.</summary>
        private static void ApplyZoom(float zoomOut) {
            if (_camera == null) return;
            // Zoom is clamped to at least 0.1 so size and field of view cannot reach zero or flip
            // sign.
            zoomOut = Mathf.Max(0.1f, zoomOut);
            if (_camera.orthographic) {
                _camera.orthographicSize = _baseSize * zoomOut;
                return;
            }
            // Perspective zoom scales the tangent of half the angle, matching the orthographic
            // case; with a 60 degree base and zoom 2 the result is about 98 degrees, capped at
            // 170.
            _camera.fieldOfView = Mathf.Min(170f,
                Mathf.Atan(Mathf.Tan(_baseFov * 0.5f * Mathf.Deg2Rad) * zoomOut) * 2f * Mathf.Rad2Deg);
        }
    }
}
