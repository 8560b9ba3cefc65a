using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Hunted
{
    // What each side sees on their map: the killer has every room revealed and no valuables on it,
    // and each side has its own zoom.
    internal static class KillerMap
    {
        /// <summary>
        /// Found once and kept until Reset. _baseSize and _baseFov are read when it is found and
        /// count as zoom 1.
        /// </summary>
        private static Camera _camera;
        private static float _baseSize;
        private static float _baseFov;
        private static float _revealTimer;

        internal static void Reset()
        {
            _camera = null;
            _revealTimer = 0f;
        }

        internal static void Tick(float dt)
        {
            if (!KillerRole.ModeActive || LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated)
                return;

            bool killer = KillerRole.LocalIsKiller;

            // Revealing rooms, sweeping markers and looking for the camera happen once a second.
            // The zoom is applied on every call.
            _revealTimer -= dt;
            if (_revealTimer <= 0f)
            {
                _revealTimer = 1f;
                if (killer)
                {
                    RevealRooms();
                    KillerMapObjects.Sweep();
                }
                FindCamera();
            }

            ApplyZoom(killer ? Tuning.Map.KillerZoomOut : Tuning.Map.SurvivorZoomOut);
        }

        private static void RevealRooms()
        {
            // Every room with a map module is marked explored.
            foreach (RoomVolume room in UnityEngine.Object.FindObjectsByType<RoomVolume>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (room.MapModule != null)
                    room.SetExplored();
        }

        /// <summary>
        /// Nothing is done once a camera is held. Until one is found the search repeats each
        /// second.
        /// </summary>
        private static void FindCamera()
        {
            if (_camera != null)
                return;

            // The map camera is one other than the main camera that renders the map layer; one that renders
            // only that layer is preferred.
            int mask = LayerMask.GetMask("DirtFinderMap");
            Camera main = CameraUtils.Instance != null ? CameraUtils.Instance.MainCamera : null;
            // Skips the main camera. A camera whose mask is exactly the map layer is preferred
            // over one that merely includes it.
            _camera = UnityEngine.Object.FindObjectsByType<Camera>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                .Where(c => c != main && (c.cullingMask & mask) != 0)
                .OrderBy(c => c.cullingMask == mask ? 0 : 1)
                .FirstOrDefault();
            if (_camera == null)
                return;

            _baseSize = _camera.orthographicSize;
            _baseFov = _camera.fieldOfView;
            Hunted.Logger.LogDebug($"Map camera: {_camera.name}, orthographic={_camera.orthographic}, size={_baseSize}, fov={_baseFov}");
        }

        // zoomOut 1 is the vanilla reach; more shows more of the map (wider FOV, or a higher orthographic size).
        private static void ApplyZoom(float zoomOut)
        {
            if (_camera == null)
                return;

            // Floored at 0.1, so a zero or negative setting cannot collapse the view.
            zoomOut = Mathf.Max(0.1f, zoomOut);
            // In perspective the tangent of the half-angle is scaled so the visible width grows
            // linearly, capped at 170°. A 60° base at zoom 2 gives 2·atan(2·tan 30°) ≈ 98°.
            if (_camera.orthographic)
                _camera.orthographicSize = _baseSize * zoomOut;
            else
                _camera.fieldOfView = Mathf.Min(170f, Mathf.Atan(Mathf.Tan(_baseFov * 0.5f * Mathf.Deg2Rad) * zoomOut) * 2f * Mathf.Rad2Deg);
        }
    }

    // The killer's own map leaves out everything worth stealing.
    [HarmonyLib.HarmonyPatch]
    internal static class KillerMapObjects
    {
        // Custom markers that sit on a grabbable object.
        private static bool OnGrabbable(MapCustom custom)
        {
            return custom != null && custom.GetComponentInParent<PhysGrabObject>(true) != null;
        }

        [HarmonyLib.HarmonyPatch(typeof(Map), nameof(Map.AddValuable)), HarmonyLib.HarmonyPrefix]
        private static bool AddValuable_Prefix()
        {
            // Returning false skips the original, so markers are never added on the killer's
            // machine.
            return !KillerRole.LocalIsKiller;
        }

        [HarmonyLib.HarmonyPatch(typeof(Map), nameof(Map.AddCustom)), HarmonyLib.HarmonyPrefix]
        private static bool AddCustom_Prefix(MapCustom mapCustom)
        {
            // Other players' maps keep every custom marker; only the killer's map drops those on
            // grabbable objects.
            return !KillerRole.LocalIsKiller || !OnGrabbable(mapCustom);
        }

        // Clears valuable markers already on the map, and custom markers on grabbable objects.
        internal static void Sweep()
        {
            // Removes markers already on the map, which the prefixes cannot stop.
            foreach (MapValuable marker in UnityEngine.Object.FindObjectsByType<MapValuable>(FindObjectsSortMode.None))
                UnityEngine.Object.Destroy(marker.gameObject);
            foreach (MapCustomEntity entity in UnityEngine.Object.FindObjectsByType<MapCustomEntity>(FindObjectsSortMode.None))
                if (OnGrabbable(entity.mapCustom))
                    UnityEngine.Object.Destroy(entity.gameObject);
        }

        [HarmonyLib.HarmonyPatch(typeof(PhysGrabber), "DiscoverLogic"), HarmonyLib.HarmonyPrefix]
        private static bool DiscoverLogic_Prefix(PhysGrabber __instance)
        {
            // Only the local killer's discovery is stopped.
            return !(__instance.isLocal && KillerRole.LocalIsKiller);
        }

        [HarmonyLib.HarmonyPatch(typeof(ValuableDiscover), nameof(ValuableDiscover.New)), HarmonyLib.HarmonyPrefix]
        private static bool New_Prefix()
        {
            return !KillerRole.LocalIsKiller;
        }

        // For the killer, every fallen player's head counts as already seen.
        [HarmonyLib.HarmonyPatch(typeof(PlayerDeathHead), "Update"), HarmonyLib.HarmonyPrefix]
        private static void Head_Prefix(PlayerDeathHead __instance)
        {
            // Fallen heads that have triggered are marked seen on the killer's side.
            if (__instance.triggered && !__instance.localSeen && KillerRole.LocalIsKiller)
                __instance.localSeen = true;
        }
    }
}
