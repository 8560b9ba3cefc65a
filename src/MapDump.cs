/*
 * Once per level, on the master client or in single player while killer mode is active, this waits
 * eight seconds after the level generator reports the level built, then writes one debug log of
 * the layout. Tick adds up frame time and calls Dump once; Reset clears the flag and timer so the
 * next level is dumped again. Dump draws the grid with truck markers above and below it, counts
 * rooms, neighbouring pairs and straight pieces, and appends TruckReport. TruckReport lists the
 * start rooms, probes the truck doorways with raycasts, and counts truck path points that cannot
 * be reached through the level point graph.
 */
using HarmonyLib;
using Photon.Pun;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using UnityEngine;

namespace Hunted
{
	/// <summary>
	/// Diagnostics: prints the generated room grid as ASCII and the truck-point graph.
	/// </summary>
	internal static class MapDump
	{
		/// <summary>
		/// Stays true after the single dump until Reset clears it, so Tick does nothing more for
		/// the rest of the level.
		/// </summary>
		static bool _done;
		static float _timer;

		internal static void Reset()
		{
			_done = false;
			_timer = 0f;
		}

		internal static void Tick(float dt)
		{
			if (_done || !SemiFunc.IsMasterClientOrSingleplayer() || !KillerRole.ModeActive ||
				LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated) return;

			_timer += dt;
			// Time is only counted while every check above passes; the dump runs on the first tick
			// at which the total reaches 8 seconds.
			if (_timer < 8f) return;

			_done = true;
			Dump(LevelGenerator.Instance);
		}

		/// <summary>
		/// Inactive tiles print '.', and any active type not listed prints '#'.
		/// </summary>
		static char Letter(LevelGenerator.Tile tile) =>
			!tile.active ? '.' : tile.type switch
			{
				Module.Type.Passage => 'P',
				Module.Type.DeadEnd => 'd',
				Module.Type.Extraction => 'E',
				Module.Type.Special => 'X',
				Module.Type.Mega => 'M',
				_ => '#'
			};

		static void Dump(LevelGenerator generator)
		{
			var grid = generator.LevelGrid;
			var width = generator.LevelWidth;
			var height = generator.LevelHeight;
			// Returns false outside the grid, so edge tiles count no neighbour beyond the border.
			bool Active(int x, int y) => x >= 0 && x < width && y >= 0 && y < height && grid[x, y].active;

			if (grid == null) return;

			var builder = new StringBuilder();
			builder.AppendLine($"Level layout {width}x{height}  (# room, P passage corridor, E extraction, d dead end, X special, M mega, T truck, K killer room, . empty)");
			var northRow = new StringBuilder("  trucks N  ");
			// The north marker is drawn only when the second truck's door has z above 1; otherwise
			// -1 matches no column. The south row below always marks column width / 2.
			var truckColumn = SecondTruck.Tile != null && SecondTruck.RoomPosition.z > 1f ? SecondTruck.Tile.x : -1;
			for (var x = 0; x < width; x++) northRow.Append(x == truckColumn ? " T" : " .");
			builder.AppendLine(northRow.ToString());
			// Rows print from the highest y down, so north is at the top of the log.
			for (var y = height - 1; y >= 0; y--)
			{
				builder.Append($"  y={y,-2}      ");
				// The killer room's tile prints 'K' in place of its type letter.
				for (var x = 0; x < width; x++) builder.Append(' ').Append(grid[x, y] == KillerRoom.Tile ? 'K' : Letter(grid[x, y]));
				builder.AppendLine();
			}
			var southRow = new StringBuilder("  trucks S  ");
			for (var x = 0; x < width; x++) southRow.Append(x == width / 2 ? " T" : " .");
			builder.AppendLine(southRow.ToString());

			var rooms = 0;
			var connections = 0;
			var straight = 0;
			foreach (LevelGenerator.Tile tile in grid)
			{
				if (!tile.active) continue;
				rooms++;
				// Count each neighbouring pair once: towards (+1, 0) and towards (0, +1).
				if (Active(tile.x + 1, tile.y)) connections++;
				if (Active(tile.x, tile.y + 1)) connections++;
				// Count straight pieces: rooms open on exactly two opposite sides.
				var left = Active(tile.x - 1, tile.y);
				var right = Active(tile.x + 1, tile.y);
				var down = Active(tile.x, tile.y - 1);
				var up = Active(tile.x, tile.y + 1);
				if ((up && down && !left && !right) || (left && right && !up && !down)) straight++;
			}
			var counts = grid.Cast<LevelGenerator.Tile>().Where(t => t.active)
				.GroupBy(t => Letter(t)).OrderBy(g => g.Key).Select(g => $"{g.Key}={g.Count()}");
			// Loops assume the rooms form one connected group, which needs rooms - 1 doors; each
			// extra door closes a loop. A 2x2 block has 4 rooms and 4 doors, so 1 loop.
			builder.AppendLine($"  {rooms} rooms, {connections} doors, {connections - (rooms - 1)} loops, {straight} straight 1-wide stretches; {string.Join(" ", counts)}");

			builder.AppendLine(TruckReport(generator));

			Hunted.Logger.LogDebug("\n" + builder.ToString().TrimEnd());
		}

		static string Path(Transform transform)
		{
			var parts = new List<string>();
			// Collects at most four names, from the hit object upward through its parents.
			for (var current = transform; current != null && parts.Count < 4; current = current.parent)
			{
				if (current.name != "Level Generator") parts.Add(current.name);
			}
			parts.Reverse();
			return string.Join("/", parts);
		}

		static string DoorwayReport(string label, Vector3 door, Vector3 intoTruck)
		{
			// Counts wall plugs within 2 m of the door, including inactive ones.
			var plugs = Object.FindObjectsByType<ModuleBlockObject>(FindObjectsInactive.Include, FindObjectsSortMode.None).Count(b => Vector3.Distance(b.transform.position, door) < 2f);
			// The ray starts 4 m before the door on the map side and 1.2 m up, and runs 10 m, so
			// it ends 6 m past the door. Subtracting 4 from each hit distance gives its offset
			// from the door.
			var start = door - intoTruck * 4f + Vector3.up * 1.2f;
			var hits = Physics.RaycastAll(start, intoTruck, 10f, ~0, QueryTriggerInteraction.Ignore)
				.OrderBy(h => h.distance)
				.Select(h => $"{Path(h.collider.transform)} [{LayerMask.LayerToName(h.collider.gameObject.layer)}] {h.distance - 4f:0.0} m");
			return $"  doorway of the {label} at {door}: {plugs} wall plugs; solid things on a line through it (distance from the door, negative = on the map side):\n      " + string.Join("\n      ", hits);
		}

		static string TruckReport(LevelGenerator generator)
		{
			var builder = new StringBuilder();

			var trucks = Object.FindObjectsByType<StartRoom>(FindObjectsInactive.Include, FindObjectsSortMode.None);
			foreach (StartRoom room in trucks.OrderBy(r => r.transform.position.sqrMagnitude))
				builder.AppendLine($"  start room '{room.name}' at {room.transform.position} rotation {room.transform.rotation.eulerAngles}");

			if (SecondTruck.Tile != null)
			{
				var door = SecondTruck.RoomPosition;
				var connectObjects = Object.FindObjectsByType<ModuleConnectObject>(FindObjectsInactive.Include, FindObjectsSortMode.None)
					.Count(c => Vector3.Distance(c.transform.position, door) < 3f);
				var blockName = generator.Level.BlockObject != null ? generator.Level.BlockObject.PrefabName : "";
				// -1 means the level has no block object, so no plug count is possible.
				var blockObjects = blockName.Length == 0 ? -1 :
					Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None)
						.Count(t => t.name.StartsWith(blockName) && Vector3.Distance(t.position, door) < 3f);
				// Probes 4 m from the door back toward the map and 1 m up: z is reduced by 4 when
				// the door is on the far side (z above 1), otherwise increased by 4.
				var tileAtDoor = door + new Vector3(0f, 1f, door.z > 1f ? -4f : 4f);
				string tileModule = generator.TryGetModuleAtPosition(tileAtDoor, out Module module) ? $"{module.name} ({module.type})" : "none found";
				// The first truck's doorway is taken as the world origin, with the ray looking
				// along -z.
				builder.AppendLine(DoorwayReport("first truck", Vector3.zero, Vector3.back));
				// The room stands in the far wall: its doorway is inside, the rest is wall.
				builder.AppendLine(DoorwayReport("second truck", door, door.z > 1f ? Vector3.forward : Vector3.back));
				builder.AppendLine($"  second truck door at {door}: {connectObjects} connect objects and {blockObjects} wall plugs within 3 m, tile module: {tileModule}");
			}

			var points = generator.LevelPathPoints.Where(p => p != null).ToList();
			var truckPoints = points.Where(p => p.Truck).ToList();
			if (truckPoints.Count > 0)
			{
				// Flood through the level graph from the truck point closest to the first truck.
				var start = truckPoints.OrderBy(p => p.transform.position.sqrMagnitude).First();
				var reached = new HashSet<LevelPoint> { start };
				var queue = new Queue<LevelPoint>();
				queue.Enqueue(start);
				// Each point gets its own list, so the reverse links added below do not change the
				// points' own ConnectedPoints.
				var links = points.ToDictionary(p => p, p => new List<LevelPoint>(p.ConnectedPoints.Where(c => c != null)));
				// Connections are one-way on the grids' own data, so also walk them backwards.
				foreach (var p in points)
					foreach (var child in p.ConnectedPoints.Where(c => c != null && links.ContainsKey(c)))
						links[child].Add(p);
				// Breadth-first walk: HashSet.Add returns false for points already reached, so
				// each point is queued once.
				while (queue.Count > 0)
				{
					var current = queue.Dequeue();
					foreach (var next in links[current])
						if (reached.Add(next)) queue.Enqueue(next);
				}
				// Truck points the walk did not reach are reported as not reachable.
				var stranded = truckPoints.Where(t => !reached.Contains(t)).ToList();
				builder.AppendLine($"  level points: {points.Count} total, {reached.Count} reachable from the first truck; {truckPoints.Count} truck points, {stranded.Count} of them not reachable");
			}

			return builder.ToString().TrimEnd();
		}
	}
}
