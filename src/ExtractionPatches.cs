using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Hunted
{
    /// <summary>
    /// Extraction points in the mode: start-room points are switched off, clicking does nothing,
    /// and each point's <c>Update</c> only sees the valuables inside its own zone.
    /// </summary>
    [HarmonyPatch(typeof(ExtractionPoint))]
    internal static class ExtractionPatches
    {
        /// <summary>Set while a point's <c>Update</c> runs its success state, so enemies are not sent to investigate.</summary>
        internal static bool SuppressInvestigate;

        /// <summary>Extraction points inside a start room are switched off.</summary>
        [HarmonyPatch("Start")]
        [HarmonyPrefix]
        private static bool Start_Prefix(ExtractionPoint __instance)
        {
            // Outside the mode, or for points not under a StartRoom, the game's Start runs as
            // usual.
            if (!KillerRole.ModeActive || __instance.GetComponentInParent<StartRoom>() == null)
                return true;

            __instance.gameObject.SetActive(false);
            // Returning false skips the game's Start for the deactivated point.
            return false;
        }

        /// <summary>
        /// In the mode, returning false skips the game's click handler entirely.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch("OnClick")]
        private static bool OnClick_Prefix() => !KillerRole.ModeActive;

        /// <summary>
        /// The round's haul is narrowed to the valuables inside this point's zone, and this point is
        /// made the current one, while its <c>Update</c> runs. The finalizer puts the round back.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch("Update")]
        private static void Update_Prefix(ExtractionPoint __instance, out Swap __state)
        {
            __state = null;
            var round = RoundDirector.instance;
            if (round == null || !KillerRole.ModeActive ||
                !ExtractionPoints.Get().Contains(__instance)) return;

            // This is a copy, because the list is cleared and refilled in place below.
            var saved = round.dollarHaulList.ToList();
            var swap = new Swap { Saved = saved, CurrentHaul = round.currentHaul, CurrentHaulMax = round.currentHaulMax, Current = round.extractionPointCurrent };

            // With no usable zone collider, Zone stays empty and this point sees no haul.
            if (ZoneColliderOf(__instance) is { } zone && zone.enabled && zone.gameObject.activeInHierarchy)
                swap.Zone = saved.Where(go => go != null && Inside(zone, go.transform.position)).ToList();
            round.dollarHaulList.Clear();
            round.dollarHaulList.AddRange(swap.Zone);
            // The totals are rebuilt from the zone alone, and each value is truncated: 99.7 and
            // 50.5 sum to 149.
            round.currentHaul = 0;
            round.currentHaulMax = 0;
            foreach (var go in swap.Zone)
            {
                var valuable = go.GetComponent<ValuableObject>();
                if (valuable == null) continue;
                round.currentHaul += (int)valuable.dollarValueCurrent;
                round.currentHaulMax += (int)valuable.dollarValueOriginal;
            }

            // The game treats this point as the current one for the length of its Update.
            round.extractionPointCurrent = __instance;
            SuppressInvestigate = __instance.stateStart &&
                                  __instance.currentState == ExtractionPoint.State.Success;

            // When __state is null, the finalizer leaves the round as it is.
            __state = swap;
        }

        /// <summary>The round always gets its haul back, even when <c>Update</c> throws.</summary>
        [HarmonyFinalizer]
        [HarmonyPatch("Update")]
        private static System.Exception Update_Finalizer(System.Exception __exception, Swap __state)
        {
            // This is cleared before anything else, so a throwing Update never leaves enemy
            // investigation switched off.
            SuppressInvestigate = false;
            var round = RoundDirector.instance;
            if (__state == null || round == null) return __exception;

            // Zone valuables that were destroyed or that Update took off the list stay off; the
            // rest come back in their saved order.
            var removed = new HashSet<GameObject>(__state.Zone.Where(go => go == null || !round.dollarHaulList.Contains(go)));
            round.dollarHaulList.Clear();
            round.dollarHaulList.AddRange(__state.Saved.Where(go => go != null && !removed.Contains(go)));
            round.currentHaul = __state.CurrentHaul;
            round.currentHaulMax = __state.CurrentHaulMax;
            round.extractionPointCurrent = __state.Current;
            // Any exception is passed on unchanged.
            return __exception;
        }

        internal sealed class Swap
        {
            internal List<GameObject> Saved = new List<GameObject>();
            internal List<GameObject> Zone = new List<GameObject>();
            internal int CurrentHaul, CurrentHaulMax;
            internal ExtractionPoint Current;
        }

        private static readonly Dictionary<ExtractionPoint, Collider> ZoneColliders = new Dictionary<ExtractionPoint, Collider>();

        /// <summary>The first collider in the point's room volume, cached per point.</summary>
        private static Collider ZoneColliderOf(ExtractionPoint point)
        {
            // A destroyed or missing cached collider is looked up again on the next call.
            if (!ZoneColliders.TryGetValue(point, out var zone) || zone == null)
            {
                zone = point.roomVolume != null
                    ? point.roomVolume.GetComponentInChildren<Collider>(true)
                    : null;
                ZoneColliders[point] = zone;
            }
            return zone;
        }

        private static bool Inside(Collider zone, Vector3 position) =>
            Vector3.Distance(zone.ClosestPoint(position), position) < 0.05f;

        internal static bool InZone(ExtractionPoint point, Vector3 position)
        {
            var zone = ZoneColliderOf(point);
            return zone != null && zone.enabled && zone.gameObject.activeInHierarchy && Inside(zone, position);
        }

        /// <summary>A spot just above the extraction area, or the zone's centre when that spot is outside the zone.</summary>
        internal static Vector3 DropSpotOf(ExtractionPoint point)
        {
            Vector3 spot = point.extractionArea != null ? point.extractionArea.transform.position
                : point.transform.position;
            var above = spot + Vector3.up * 0.6f;
            var zone = ZoneColliderOf(point);
            if (zone != null && zone.enabled && zone.gameObject.activeInHierarchy && !Inside(zone, above))
                return zone.bounds.center;
            return above;
        }

        internal static int HaulAt(ExtractionPoint point)
        {
            RoundDirector round = RoundDirector.instance;
            var zone = ZoneColliderOf(point);
            if (round == null || zone == null || !zone.enabled || !zone.gameObject.activeInHierarchy) return 0;
            float value = 0f;
            foreach (var go in round.dollarHaulList)
                if (go != null && Inside(zone, go.transform.position))
                    if (go.GetComponent<ValuableObject>() is { } valuable)
                        value += valuable.dollarValueCurrent;
            // The sum is truncated once here, unlike Update_Prefix, which truncates each valuable:
            // 99.7 and 50.5 give 150 here but 149 there.
            return (int)value;
        }

        /// <summary>
        /// While the flag is set, the game's EnemyInvestigate is skipped altogether.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(SemiFunc), nameof(SemiFunc.EnemyInvestigate))]
        private static bool EnemyInvestigate_Prefix() => !SuppressInvestigate;
    }
}
