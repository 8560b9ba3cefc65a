using System.Linq;
using System.Reflection.Emit;
using UnityEngine;

namespace Hunted
{
	/// <summary>
	/// Size of the killer mode's room grid, from the tuning settings.
	/// </summary>
	internal static class MapGridSize
	{
		// The share of inner cells kept as rooms, between 40 and 100 percent.
		internal static float Fill => Mathf.Clamp(Tuning.Level.GridFillPercent, 40, 100) / 100f;

		// One row per extraction and special room, at least the tuned minimum.
		internal static int RowsFor(int rooms) => Mathf.Max(Tuning.Level.MinRows, rooms);

		// Rooms in a filled grid for the desired extraction count, at least two.
		internal static int Rooms => Mathf.Max(2, Mathf.CeilToInt(Tuning.Level.Columns * RowsFor(LevelPatches.ExtractionAmountPatch.Desired(0)) * Fill));
	}
}
