using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Hunted;

// While the mode is active each extraction point counts only the valuables
// inside its own room; the director's haul state is swapped for the duration
// of the point's Update and restored afterwards.
[HarmonyPatch(typeof(ExtractionPoint))]
internal static class ExtractionPatches
{
    // Extraction points in the start room stay hidden while the mode is active.
    [HarmonyPatch("Start")]
    [HarmonyPrefix]
    private static bool Start_Prefix(ExtractionPoint __instance)
    {
        // Start is skipped entirely for hidden points, so they never initialise.
        if (!KillerRole.ModeActive || __instance.GetComponentInParent<StartRoom>() == null)
        {
            return true;
        }
        __instance.gameObject.SetActive(false);
        return false;
    }

    [HarmonyPrefix]
    [HarmonyPatch("OnClick")]
    private static bool OnClick_Prefix() => !KillerRole.ModeActive;

    // The director's haul state as it was before the swap.
    internal class Swap
    {
        internal List<GameObject> Saved = new List<GameObject>();
        internal List<GameObject> Zone = new List<GameObject>();
        internal int CurrentHaul;
        internal int CurrentHaulMax;
        internal ExtractionPoint Current;
    }

    [HarmonyPrefix]
    [HarmonyPatch("Update")]
    private static void Update_Prefix(ExtractionPoint __instance, out Swap __state)
    {
        __state = null;
        var round = RoundDirector.instance;
        // Only registered extraction points are handled; everything else runs Update against the
        // real director state.
        if (round == null || !KillerRole.ModeActive || !ExtractionPoints.Get().Contains(__instance))
        {
            return;
        }
        var swap = new Swap
        {
            // A copy of the director's list, restored after Update.
            Saved = round.dollarHaulList.ToList(),
            CurrentHaul = round.currentHaul,
            CurrentHaulMax = round.currentHaulMax,
            Current = round.extractionPointCurrent
        };
        // Cached per point; a destroyed or missing collider is looked up again.
        var zone = ZoneColliderOf(__instance);
        // With no usable zone the swap still runs with an empty list, so the point sees no
        // valuables at all.
        if (zone != null && zone.enabled && zone.gameObject.activeInHierarchy)
        {
            swap.Zone = swap.Saved.Where(go => go != null && Inside(zone, go.transform.position)).ToList();
        }
        round.dollarHaulList.Clear();
        round.dollarHaulList.AddRange(swap.Zone);
        round.currentHaul = 0;
        round.currentHaulMax = 0;
        foreach (var go in swap.Zone)
        {
            var valuable = go.GetComponent<ValuableObject>();
            if (valuable == null)
            {
                continue;
            }
            // Dollar values are truncated to int before they are summed.
            round.currentHaul += (int)valuable.dollarValueCurrent;
            round.currentHaulMax += (int)valuable.dollarValueOriginal;
        }
        round.extractionPointCurrent = __instance;
        // Set for this Update only; the finalizer clears it even when Update throws.
        SuppressInvestigate = __instance.stateStart && __instance.currentState == ExtractionPoint.State.Success;
        __state = swap;
    }

    internal static bool SuppressInvestigate;

    // Restores the director's state; valuables the point took out of its room
    // list during Update stay out of the full list too.
    [HarmonyFinalizer]
    [HarmonyPatch("Update")]
    private static System.Exception Update_Finalizer(System.Exception __exception, Swap __state)
    {
        SuppressInvestigate = false;
        var round = RoundDirector.instance;
        if (__state == null || round == null)
        {
            return __exception;
        }
        // Anything in the zone list that Update removed, or that was destroyed, counts as taken
        // away and is left out of the restored full list.
        var removed = new HashSet<GameObject>(
            __state.Zone.Where(go => go == null || !round.dollarHaulList.Contains(go)));
        round.dollarHaulList.Clear();
        // Saved and zone valuables keep their original order; destroyed entries are dropped.
        round.dollarHaulList.AddRange(__state.Saved.Where(go => go != null && !removed.Contains(go)));
        round.currentHaul = __state.CurrentHaul;
        round.currentHaulMax = __state.CurrentHaulMax;
        round.extractionPointCurrent = __state.Current;
        // Returning the exception unchanged rethrows it after the state has been restored.
        return __exception;
    }

    private static readonly Dictionary<ExtractionPoint, Collider> ZoneColliders = new Dictionary<ExtractionPoint, Collider>();

    private static Collider ZoneColliderOf(ExtractionPoint point)
    {
        if (!ZoneColliders.TryGetValue(point, out var zone) || zone == null)
        {
            zone = point.roomVolume != null ? point.roomVolume.GetComponentInChildren<Collider>(true) : null;
            ZoneColliders[point] = zone;
        }
        return zone;
    }

    private static bool Inside(Collider zone, Vector3 position) =>
        Vector3.Distance(zone.ClosestPoint(position), position) < 0.05f;

    // A point entering its success state does not call enemies over.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(SemiFunc), "EnemyInvestigate")]
    private static bool EnemyInvestigate_Prefix() => !SuppressInvestigate;
}
