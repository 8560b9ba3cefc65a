using HarmonyLib;
using Photon.Pun;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Hunted
{
	/// <summary>
	/// The second truck of the killer mode, standing beyond the far row of the room grid.
	/// </summary>
	internal static class SecondTruck
	{
		internal const int StartRoomCount = 2;          // total truck doorways in the level
		internal const int ExtractionPointsPerStartRoom = 0;
		// The room in the far wall: the tile holding the truck and where its room stands.
		internal static LevelGenerator.Tile Tile;
		internal static Vector3 RoomPosition;
		/// <summary>
		/// Heading of the second truck's room.
		/// </summary>
		internal static Quaternion RoomRotation = Quaternion.identity;

		/// <summary>
		/// Only the tile is cleared. RoomPosition and RoomRotation keep the last level's values, so
		/// IsEdgeBlock and the dump check Tile before reading them.
		/// </summary>
		internal static void Reset()
		{
			Tile = null;
		}

		internal static bool IsEdgeBlock(Vector3 position)
		{
			// Matches nothing while no second truck is planned, and otherwise only a block within
			// 1 m of its room position.
			return Tile != null && Vector3.Distance(position, RoomPosition) < 1f;
		}
	}

	[HarmonyPatch]
	internal static class GridPatch
	{
		/// <summary>
		/// TileGeneration is a coroutine, so its code runs inside the enumerator's MoveNext.
		/// </summary>
		static MethodBase TargetMethod() => AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(LevelGenerator), "TileGeneration"));

		static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
		{
			var listConstructor = AccessTools.Constructor(typeof(List<LevelGenerator.Tile>));
			var hook = AccessTools.Method(typeof(GridPatch), nameof(NewTileList));
			var add = AccessTools.Method(typeof(List<LevelGenerator.Tile>), nameof(List<LevelGenerator.Tile>.Add));
			var addHook = AccessTools.Method(typeof(GridPatch), nameof(AddPossibleTile));
			var replaced = false;
			var addReplaced = false;

			foreach (CodeInstruction instruction in instructions)
			{
				// The first Add to a tile list after the grid is built collects the candidate
				// cells; in the killer mode only the planned side slots may be collected.
				if (replaced && !addReplaced && instruction.opcode == OpCodes.Callvirt && instruction.operand as MethodInfo == add)
				{
					addReplaced = true;
					// The instance Add takes the list and then the tile on the stack, which
					// matches the static hook's two parameters, so only the opcode and target
					// change.
					instruction.opcode = OpCodes.Call;
					instruction.operand = addHook;
				}

				if (!replaced && instruction.opcode == OpCodes.Newobj && instruction.operand as ConstructorInfo == listConstructor)
				{
					replaced = true;
					// NewTileList takes no arguments and leaves a list on the stack, the same
					// stack effect as the parameterless constructor. Only the first such
					// constructor is replaced.
					instruction.opcode = OpCodes.Call;
					instruction.operand = hook;
				}
				yield return instruction;
			}

			if (!replaced) Hunted.Logger.LogWarning("Could not find the place to replace the level grid.");
			if (replaced && !addReplaced) Hunted.Logger.LogWarning("Could not find the place to keep extraction rooms away from the trucks.");
		}

		static readonly HashSet<Vector2Int> Slots = new HashSet<Vector2Int>();
		internal static Vector2Int? KillerCell { get; private set; }

		public static void AddPossibleTile(List<LevelGenerator.Tile> list, LevelGenerator.Tile tile)
		{
			// Outside the killer mode this is a plain Add.
			if (!KillerRole.ModeActive || Slots.Contains(new Vector2Int(tile.x, tile.y))) list.Add(tile);
		}

		/// <summary>
		/// Called in place of the List constructor. Builds the whole grid with the killer
		/// mode's own generator: rows of rooms, a truck at each of the two ends, the rooms
		/// thinned out between them and the killer room near the centre.
		/// </summary>
		public static List<LevelGenerator.Tile> NewTileList()
		{
			if (KillerRole.ModeActive) BuildGrid(LevelGenerator.Instance);
			// The grid is built as a side effect. The caller always gets a fresh empty list, just
			// as the constructor would give.
			return new List<LevelGenerator.Tile>();
		}

		static void BuildGrid(LevelGenerator generator)
		{
			SecondTruck.Reset();

			var requestedExtractionPoints = LevelPatches.ExtractionAmountPatch.Desired(generator.ExtractionAmount);
			var fill = MapGridSize.Fill;

			var columns = Tuning.Level.Columns;
			// The rows follow the number of extraction and special rooms.
			var rooms = requestedExtractionPoints + generator.SpecialAmount;
			var rows = MapGridSize.RowsFor(rooms);
			// One column either side of the playfield for the side slots.
			var width = columns + 2;
			var height = rows;

			// The second truck goes to the end column farther from the first truck, which
			// stands at the middle; a tie is a coin flip so the layout varies between games.
			var firstColumn = 1;
			var secondColumn = columns;
			// 5 columns give width 7 and middle 3, so columns 1 and 5 tie and the coin decides. 4
			// columns give width 6 and middle 3, so column 1, two away, always wins over column 4,
			// one away.
			var secondTruckColumn = Mathf.Abs(firstColumn - width / 2) > Mathf.Abs(secondColumn - width / 2)
				? firstColumn
				: Mathf.Abs(firstColumn - width / 2) < Mathf.Abs(secondColumn - width / 2)
					? secondColumn
					: Random.value < 0.5f ? firstColumn : secondColumn;

			var plan = MapPlan.Make(columns, rows, secondTruckColumn, fill);
			Slots.Clear();
			Slots.UnionWith(plan.Slots);
			KillerCell = plan.Killer;
			Hunted.Logger.LogInfo($"{rooms} extraction and special rooms: the map has {rows} rows.");

			// Dead ends only fit in the side slots left over after the extraction and special rooms.
			var deadEnds = Mathf.Min(generator.DeadEndAmount, Mathf.Max(0, plan.Slots.Count - rooms));
			if (deadEnds < generator.DeadEndAmount) Hunted.Logger.LogInfo($"Dead ends reduced from {generator.DeadEndAmount} to {deadEnds} to fit beside {rows} rows.");
			generator.DeadEndAmount = deadEnds;

			// Columns run along the generator's X axis and rows along its Z axis; the first
			// row is in front of the first truck.
			var grid = new LevelGenerator.Tile[width, height];
			bool Active(int x, int y) => x >= 0 && x < width && y >= 0 && y < height && grid[x, y].active;
			for (var x = 0; x < width; x++)
				for (var y = 0; y < height; y++)
					grid[x, y] = new LevelGenerator.Tile { x = x, y = y, active = plan.Rooms.Contains(new Vector2Int(x, y)) };
			// The first truck's tile: the middle column of row 0, the same cell the plan keeps for
			// the first truck.
			grid[width / 2, 0].first = true;
			SecondTruck.Tile = grid[secondTruckColumn, height - 1];
			var filled = plan.Rooms.Count;
			if (plan.Short > 0) Hunted.Logger.LogInfo($"The map keeps {plan.Short} more rooms than its fill asks for: taking them out would make corridors.");
			generator.LevelWidth = width;
			generator.LevelHeight = height;
			generator.LevelGrid = grid;

			var roomSize = LevelGenerator.ModuleWidth * LevelGenerator.TileSize;
			// The second truck's room stands beyond the far row, in line with its column.
			SecondTruck.RoomPosition = new Vector3(secondTruckColumn * roomSize - width / 2 * roomSize, 0f, height * roomSize);
			// Turned round so its doorway faces the map.
			SecondTruck.RoomRotation = Quaternion.Euler(0f, 180f, 0f);

			// Count each neighbouring pair once: towards (+1, 0) and towards (0, +1).
			var connections = 0;
			var cells = 0;
			foreach (LevelGenerator.Tile cell in grid)
			{
				if (!cell.active) continue;
				cells++;
				if (Active(cell.x + 1, cell.y)) connections++;
				if (Active(cell.x, cell.y + 1)) connections++;
			}
			// Loops are connections - (cells - 1), meaningful only when the tiles are all
			// connected.
			Hunted.Logger.LogInfo($"Map grid {width}x{height}: {cells} tiles, {connections} connections ({connections - (cells - 1)} loops), " +
				$"{filled} of {columns * rows} inner cells ({columns}x{rows}) filled, {requestedExtractionPoints} extraction rooms wanted, second truck above column {secondTruckColumn}.");
		}
	}
}
