using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace Hunted;

/// <summary>
/// Replaces the level grid the map generates. The rooms grow out from where
/// the first truck sits, so the layout always forms one connected level of a
/// chosen size, with a second truck at the far row.
///
/// Candidate tiles next to either truck are also left out of the tile list.
/// </summary>
[HarmonyPatch]
internal static class GridPatch
{
    /// <summary>
    /// The tile generation is an iterator, so the patch goes into its compiled MoveNext.
    /// </summary>
    static MethodBase TargetMethod() => AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(LevelGenerator), "TileGeneration"));

    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        ConstructorInfo listConstructor = AccessTools.Constructor(typeof(List<LevelGenerator.Tile>));
        MethodInfo hook = AccessTools.Method(typeof(GridPatch), nameof(NewTileList));
        MethodInfo add = AccessTools.Method(typeof(List<LevelGenerator.Tile>), "Add");
        MethodInfo addHook = AccessTools.Method(typeof(GridPatch), nameof(AddPossibleTile));
        bool replaced = false;
        bool addReplaced = false;
        foreach (CodeInstruction instruction in instructions)
        {
            // The first Add after the list was replaced goes through the hook.
            if (replaced && !addReplaced && instruction.opcode == OpCodes.Callvirt && instruction.operand as MethodInfo == add)
            {
                addReplaced = true;
                // A static call takes the list and the tile off the stack in the same order the
                // instance call did.
                instruction.opcode = OpCodes.Call;
                instruction.operand = addHook;
            }
            // The first tile list the state machine creates is where the grid
            // gets built.
            if (!replaced && instruction.opcode == OpCodes.Newobj && instruction.operand as ConstructorInfo == listConstructor)
            {
                replaced = true;
                instruction.opcode = OpCodes.Call;
                instruction.operand = hook;
            }
            yield return instruction;
        }
        if (!replaced)
        {
            Hunted.Logger.LogWarning("Could not find the place to replace the level grid.");
        }
        if (replaced && !addReplaced)
        {
            Hunted.Logger.LogWarning("Could not find the place to keep extraction rooms away from the trucks.");
        }
    }

    /// <summary>
    /// Adds a candidate tile unless it lies next to the first truck, below the
    /// grid, or next to the second one, above it.
    /// </summary>
    public static void AddPossibleTile(List<LevelGenerator.Tile> list, LevelGenerator.Tile tile)
    {
        LevelGenerator generator = LevelGenerator.Instance;

        // Chebyshev distance below 2, so the eight tiles around a truck and the truck's own spot
        // count as near.
        bool Near(int truckX, int truckY) =>
            Mathf.Max(Mathf.Abs(tile.x - truckX), Mathf.Abs(tile.y - truckY)) < 2;

        if (KillerRole.ModeActive && SecondTruck.Tile != null && generator != null &&
            (Near(generator.LevelWidth / 2, -1) || Near(SecondTruck.Tile.x, generator.LevelHeight)))
        {
            return;
        }
        list.Add(tile);
    }

    /// <summary>
    /// Builds the grid while the mode is on and hands the state machine an
    /// empty list in place of the one it created.
    /// </summary>
    public static List<LevelGenerator.Tile> NewTileList()
    {
        LevelGenerator generator = LevelGenerator.Instance;
        if (KillerRole.ModeActive)
        {
            BuildGrid(generator);
        }
        // An empty list is returned even when the mode is off, so the game fills it itself.
        return new List<LevelGenerator.Tile>();
    }

    static bool Active(LevelGenerator.Tile[,] grid, int x, int y, int width, int height) =>
        x >= 0 && x < width && y >= 0 && y < height && grid[x, y].active;

    static int ActiveNeighbours(LevelGenerator.Tile[,] grid, int x, int y, int width, int height) =>
        (Active(grid, x, y + 1, width, height) ? 1 : 0) + (Active(grid, x, y - 1, width, height) ? 1 : 0) +
        (Active(grid, x + 1, y, width, height) ? 1 : 0) + (Active(grid, x - 1, y, width, height) ? 1 : 0);

    static void BuildGrid(LevelGenerator generator)
    {
        SecondTruck.Reset();
        int extraction = LevelPatches.ExtractionAmountPatch.Desired(generator.ExtractionAmount);
        float fill = MapGridSize.Fill;
        int columns = HuntedConfig.GridColumns.Value;
        int rows = HuntedConfig.GridRows.Value;

        // Extraction and special rooms need room in the inner 2 * rows cells,
        // and the dead ends are cut down to fit beside them.
        int fixedRooms = extraction + generator.SpecialAmount;
        // Every extra pair of fixed rooms needs one more row; 7 rooms need 4 rows.
        if (fixedRooms > rows * 2)
        {
            rows = Mathf.CeilToInt(fixedRooms / 2f);
            Hunted.Logger.LogWarning(fixedRooms + " extraction and special rooms do not fit beside " + HuntedConfig.GridRows.Value + " rows; using " + rows + " rows.");
        }
        int deadEnds = Mathf.Min(generator.DeadEndAmount, Mathf.Max(0, rows * 2 - fixedRooms));
        if (deadEnds < generator.DeadEndAmount)
        {
            Hunted.Logger.LogInfo("Dead ends reduced from " + generator.DeadEndAmount + " to " + deadEnds + " to fit beside " + rows + " rows.");
        }
        // The generator's dead-end count is lowered in place, so the game never places more than
        // fit.
        generator.DeadEndAmount = deadEnds;

        // One empty column on each side of the inner columns; those outer columns are never
        // filled.
        int width = columns + 2;
        int height = rows;
        var grid = new LevelGenerator.Tile[width, height];
        for (int x = 0; x < width; x++)
        {
            for (int y = 0; y < height; y++)
            {
                grid[x, y] = new LevelGenerator.Tile { x = x, y = y, active = false };
            }
        }

        // The first tile sits in the middle column of row 0, where the first truck stands.
        LevelGenerator.Tile first = grid[width / 2, 0];
        first.active = true;
        first.first = true;

        // Grow the layout by adding a tile next to an active one, preferring
        // tiles with several active neighbours so the level doubles back on
        // itself with loops instead of one long corridor. Adding a tile only
        // ever connects it to the layout, so the layout stays one piece.
        int fillTarget = Mathf.Min(columns * rows, Mathf.CeilToInt(columns * rows * fill));
        int filled = 0;
        for (int x = 1; x <= columns; x++)
        {
            for (int y = 0; y < rows; y++)
            {
                if (grid[x, y].active)
                {
                    filled++;
                }
            }
        }

        // Opens a tile and a corridor to it from the nearest active tile.
        void KeepOpen(int tx, int ty)
        {
            if (grid[tx, ty].active)
            {
                return;
            }

            LevelGenerator.Tile anchor = null;
            int best = int.MaxValue;
            foreach (LevelGenerator.Tile tile in grid)
            {
                if (tile.active)
                {
                    int d = Mathf.Abs(tile.x - tx) + Mathf.Abs(tile.y - ty);
                    if (d < best)
                    {
                        best = d;
                        anchor = tile;
                    }
                }
            }

            // The first tile is always active, so an anchor is always found.
            int x = anchor.x;
            int y = anchor.y;
            // Steps one cell at a time toward the target, so every opened tile touches the
            // previous one and the corridor stays connected.
            while (x != tx || y != ty)
            {
                if (x != tx && (y == ty || Random.value < 0.5f))
                {
                    x += tx > x ? 1 : -1;
                }
                else
                {
                    y += ty > y ? 1 : -1;
                }
                grid[x, y].active = true;

                // The corridor is doubled in the column next to it, towards
                // the middle of the grid.
                int mirror = width / 2 < x ? x - 1 : x + 1;
                // The mirrored column is kept within the inner columns and never opens the outer
                // ones.
                if (mirror >= 1 && mirror <= columns && y < rows)
                {
                    grid[mirror, y].active = true;
                }

                // The tile below the corridor is opened too.
                if (y - 1 >= 0 && x >= 1 && x <= columns)
                {
                    grid[x, y - 1].active = true;
                }
            }
        }

        while (filled < fillTarget)
        {
            var candidates = new List<LevelGenerator.Tile>();
            for (int x = 1; x <= columns; x++)
            {
                for (int y = 0; y < rows; y++)
                {
                    if (!grid[x, y].active && ActiveNeighbours(grid, x, y, width, height) > 0)
                    {
                        candidates.Add(grid[x, y]);
                    }
                }
            }
            if (candidates.Count == 0)
            {
                // No closed inner tile touches the layout, so the fill cannot grow further.
                break;
            }

            // Weighted by the square of the active neighbours.
            int total = candidates.Sum(t => { int n = ActiveNeighbours(grid, t.x, t.y, width, height); return n * n; });
            // A candidate with two active neighbours counts four times as much as one with one.
            int pick = UnityEngine.Random.Range(0, total);
            foreach (LevelGenerator.Tile candidate in candidates)
            {
                pick -= ActiveNeighbours(grid, candidate.x, candidate.y, width, height) * ActiveNeighbours(grid, candidate.x, candidate.y, width, height);
                if (pick < 0)
                {
                    candidate.active = true;
                    filled++;
                    break;
                }
            }
        }

        // The second truck gets the outer column furthest from the middle, in
        // the last row, with a corridor kept open to it.
        int furthest = Mathf.Abs(1 - width / 2) > Mathf.Abs(columns - width / 2) ? 1 :
            Mathf.Abs(1 - width / 2) < Mathf.Abs(columns - width / 2) ? columns : Random.value < 0.5f ? 1 : columns;
        KeepOpen(furthest, rows - 1);
        SecondTruck.Tile = grid[furthest, rows - 1];

        generator.LevelWidth = width;
        generator.LevelHeight = height;
        generator.LevelGrid = grid;

        // The second truck's door stands just beyond the last row, above the
        // picked column, and the truck faces back towards the level.
        float roomSize = LevelGenerator.ModuleWidth * LevelGenerator.TileSize;
        // Columns are placed relative to the middle column; a width of 7 with the truck in column
        // 1 puts it 2 rooms left of the first truck.
        SecondTruck.RoomPosition = new Vector3(furthest * roomSize - width / 2 * roomSize, 0f, rows * roomSize);
        SecondTruck.RoomRotation = Quaternion.Euler(0f, 180f, 0f);

        // How the grid comes out is written out for every generated level.
        int tiles = 0, connections = 0;
        foreach (LevelGenerator.Tile tile in grid)
        {
            if (tile.active == false)
            {
                continue;
            }
            tiles++;
            if (Active(grid, tile.x + 1, tile.y, width, height)) { connections++; }
            if (Active(grid, tile.x, tile.y + 1, width, height)) { connections++; }
        }
        Hunted.Logger.LogInfo($"Map grid {width}x{height}: {tiles} tiles, {connections} connections ({connections - (tiles - 1)} loops), " +
            $"{fillTarget} of {columns * rows} inner cells ({columns}x{rows}) filled, {extraction} extraction rooms wanted, second truck above column {furthest}.");
    }
}
