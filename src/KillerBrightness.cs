/*
 * Each call decides whether the local killer should see a brightened picture once the level is
 * generated. When it should, it records the current post-exposure and brightness values and their
 * override flags, then overrides both with boosted values. When it should not, it writes those
 * recorded values back. A non-null _grading means a boost is applied and a restore is pending.
 */
using UnityEngine.Rendering.PostProcessing;

namespace Hunted;

internal static class KillerBrightness
{
    private static ColorGrading _grading;
    private static bool _exposureWasOn;
    private static float _exposure;
    private static bool _brightnessWasOn;
    private static float _brightness;

    /// <summary>Brightens the killer's picture and restores it when the round is over.</summary>
    internal static void Tick()
    {
        var brighten = KillerRole.ModeActive && KillerRole.LocalIsKiller &&
                       (LevelGenerator.Instance != null && LevelGenerator.Instance.Generated);
        var grading = PostProcessing.Instance != null ? PostProcessing.Instance.colorGrading : null;
        // Capturing only when the grading differs from the one already boosted keeps the boost
        // from stacking every frame. The originals are read before the override, so the restore
        // returns the pre-boost values.
        if (brighten && grading != null && !ReferenceEquals(_grading, grading))
        {
            _grading = grading;
            _exposureWasOn = grading.postExposure.overrideState;
            _exposure = grading.postExposure.value;
            _brightnessWasOn = grading.brightness.overrideState;
            _brightness = grading.brightness.value;
            grading.postExposure.Override(_exposure + Tuning.Killer.ExposureBoost);
            grading.brightness.Override(_brightness + Tuning.Killer.BrightnessBoost);
            Hunted.Logger.LogDebug($"Killer's picture brightened (grading mode {grading.gradingMode.value}).");
        }
        else if (!brighten && _grading != null)
        {
            // Both the values and the override flags are restored, so a setting that was not
            // overridden before goes back to being not overridden.
            _grading.postExposure.value = _exposure;
            _grading.postExposure.overrideState = _exposureWasOn;
            _grading.brightness.value = _brightness;
            _grading.brightness.overrideState = _brightnessWasOn;
            _grading = null;
        }
    }
}
