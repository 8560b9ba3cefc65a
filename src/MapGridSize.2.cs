using UnityEngine;

namespace Hunted;

/// <summary>The shared sizing of the generated grid.</summary>
internal static class MapGridSize
{
    /// <summary>
    /// The fill is kept between 40 and 100 percent, so 150 gives 1 and 10 gives 0.4.
    /// </summary>
    internal static float Fill => Mathf.Clamp(Tuning.Level.GridFillPercent, 40, 100) / 100f;

    /// <summary>The number of inner cells the grid is filled to, at least two.</summary>
    internal static int Rooms => Mathf.Max(2, Mathf.CeilToInt(HuntedConfig.GridColumns.Value * HuntedConfig.GridRows.Value * Fill));
}
