using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Hunted
{
	/// <summary>
	/// Decides which cells of the room grid exist and where the killer room stands.
	/// </summary>
	internal static class MapPlan
	{
		internal sealed class Result
		{
			internal Vector2Int Killer;
			/// <summary>
			/// How many of the wanted removals could not be made.
			/// </summary>
			internal int Short;
			internal readonly HashSet<Vector2Int> Rooms = new HashSet<Vector2Int>();
			internal readonly List<Vector2Int> Slots = new List<Vector2Int>();
		}

		// Sides of a tile in the room grid.
		static readonly Vector2Int[] Sides = { Vector2Int.up, Vector2Int.down, Vector2Int.left, Vector2Int.right };

		/// <summary>
		/// Builds the plan: every inner cell a room, side slots on the two outer columns, the
		/// killer room near the centre, then rooms taken out down to the fill percentage as
		/// far as that leaves no corridors.
		/// </summary>
		internal static Result Make(int columns, int rows, int secondTruckColumn, float fill)
		{
			var result = new Result();

			// The first truck stands in front of the middle of the first row, the second
			// beyond the far row.
			var wideColumns = columns + 2;
			var firstTruck = new Vector2Int(wideColumns / 2, 0);
			var secondTruck = new Vector2Int(secondTruckColumn, rows - 1);
			// Every inner cell starts out as a room.
			result.Rooms.UnionWith(Enumerable.Range(1, columns).SelectMany(column => Enumerable.Range(0, rows).Select(row => new Vector2Int(column, row))));
			// The rooms in front of the trucks always stay.
			var kept = new HashSet<Vector2Int> { firstTruck, secondTruck };
			// A slot needs a Chebyshev distance of at least 2 from each truck, with the first
			// truck taken at row -1 and the second at row rows. With 5 rows and the second truck
			// in column 1, slot (0, 4) is only 1 away and is dropped.
			foreach (var end in new[] { 0, wideColumns - 1 })
				// Side slots on every other row of the outer columns, away from both trucks;
				// the room beside each slot stays so the slot keeps its way in.
				for (var row = 0; row < rows; row += 2)
					if (Mathf.Max(Mathf.Abs(end - firstTruck.x), Mathf.Abs(row + 1)) >= 2 &&
						Mathf.Max(Mathf.Abs(end - secondTruckColumn), Mathf.Abs(row - rows)) >= 2)
					{
						result.Slots.Add(new Vector2Int(end, row));
						kept.Add(new Vector2Int(end == 0 ? 1 : columns, row));
					}

			// The centre is in the wide coordinates, and cells within 0.01 of the closest distance
			// tie. 7 wide columns and 6 rows give (3, 2.5), so (3, 2) and (3, 3) tie and one is
			// picked at random.
			var centreX = (wideColumns - 1) / 2f;
			var centreY = (rows - 1) / 2f;
			var closest = result.Rooms.Min(cell => Mathf.Abs(cell.x - centreX) + Mathf.Abs(cell.y - centreY));
			var central = result.Rooms.Where(c => Mathf.Abs(c.x - centreX) + Mathf.Abs(c.y - centreY) <= closest + 0.01f).ToList();
			result.Killer = central[Random.Range(0, central.Count)];
			kept.Add(result.Killer);

			// Rooms are taken out one at a time in random order: a removal stays only if no
			// remaining room is the only link between others and the killer room is not a
			// straight piece. The best of twenty tries is kept.
			var full = new HashSet<Vector2Int>(result.Rooms);
			// Always keeps at least 2 rooms and never more than all of them. 30 cells at fill 0.7
			// keep 21 and aim to remove 9.
			var toRemove = full.Count - Mathf.Clamp(Mathf.CeilToInt(full.Count * fill), 2, full.Count);
			var shortBy = toRemove;
			var candidates = full.Where(c => !kept.Contains(c)).ToList();
			for (var pass = 0; pass < 20 && shortBy > 0; pass++)
			{
				// Every pass restarts from the full grid. A pass replaces the result only when it
				// leaves fewer removals undone, so if no pass removes anything, Rooms stays the
				// full grid.
				var map = new HashSet<Vector2Int>(full);
				var left = toRemove;
				foreach (var cell in candidates.OrderBy(_ => Random.value))
				{
					if (left <= 0) break;
					map.Remove(cell);
					// A rejected cell goes back and is not retried in this pass. Each test floods
					// the map once per room, so a pass costs roughly cubic time in the room count.
					if (NoCorridors(map) && !Straight(map, result.Killer))
						left--;
					else
						map.Add(cell);
				}
				if (left < shortBy)
				{
					shortBy = left;
					result.Rooms.Clear();
					result.Rooms.UnionWith(map);
				}
			}
			result.Short = shortBy;
			return result;
		}

		static bool NoCorridors(HashSet<Vector2Int> rooms)
		{
			// No room may be a cut point: removing any single room must leave the rest connected.
			foreach (var cell in rooms)
				if (!AllConnectedWithout(rooms, cell)) return false;
			return true;
		}

		/// <summary>
		/// A room with a connection in exactly two opposite directions is part of a
		/// corridor.
		/// </summary>
		static bool Straight(HashSet<Vector2Int> rooms, Vector2Int room)
		{
			bool Has(Vector2Int offset) => rooms.Contains(room + offset);
			var vertical = Has(Vector2Int.up) && Has(Vector2Int.down) && !Has(Vector2Int.left) && !Has(Vector2Int.right);
			var horizontal = Has(Vector2Int.left) && Has(Vector2Int.right) && !Has(Vector2Int.up) && !Has(Vector2Int.down);
			return vertical || horizontal;
		}

		static bool AllConnectedWithout(HashSet<Vector2Int> rooms, Vector2Int missing)
		{
			var start = rooms.FirstOrDefault(r => r != missing);
			var reached = new HashSet<Vector2Int> { start };
			var stack = new Stack<Vector2Int>();
			stack.Push(start);
			while (stack.Count > 0)
			{
				var current = stack.Pop();
				foreach (var offset in Sides)
				{
					var next = current + offset;
					if (next != missing && rooms.Contains(next) && reached.Add(next))
					{
						stack.Push(next);
					}
				}
			}
			// Assumes missing is one of the rooms, which NoCorridors always passes. With two rooms
			// the check still holds, since the one remaining room reaches itself.
			return reached.Count == rooms.Count - 1;
		}
	}
}
