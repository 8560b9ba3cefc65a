using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

namespace Hunted;

/// <summary>
/// Picks the tile the killer is trapped in and which level points count as inside it.
/// Monsters are first placed on these points.
/// </summary>
internal static class KillerRoom
{
    /// <summary>
    /// InRoom is shuffled per level. Nearby is ordered from the room centre outwards.
    /// </summary>
    private static readonly List<LevelPoint> InRoom = new();
    private static readonly List<LevelPoint> Nearby = new();

    private const string RoomKey = "Hunted.KillerRoom";
    private static bool _built;

    private static LevelGenerator.Tile _tile;
    private static int _nextEnemy;

    /// <summary>World position of the room, kept so clients can find the room module too.</summary>
    private static Vector3? _centre;
    private static Module _module;
    /// <summary>
    /// Unscaled time before which the scene search for the module is not retried.
    /// </summary>
    private static float _moduleSearch;

    internal static void Reset()
    {
        _built = false;
        _tile = null;
        InRoom.Clear();
        Nearby.Clear();
        _nextEnemy = 0;
        _centre = null;
        _module = null;
        _moduleSearch = 0f;

        // A synced copy would survive into the next round, where the host builds its own.
        if (SemiFunc.IsMasterClientOrSingleplayer() && PhotonNetwork.InRoom
            && PhotonNetwork.CurrentRoom.CustomProperties.ContainsKey(RoomKey))
        {
            // Only the host clears the synced room, and only when the property exists.
            RoomSync.Set(RoomKey, null);
        }
    }

    /// <summary>
    /// Chooses the killer room, on the host. Returns false while the level has not finished
    /// generating. Clients adopt the host's choice by position.
    /// </summary>
    internal static bool Ensure()
    {
        if (_built)
        {
            return true;
        }

        if (!SemiFunc.IsMasterClientOrSingleplayer())
        {
            // Clients never choose a room. They wait until the host's centre appears in the room
            // properties.
            return ReadFromRoom();
        }

        var generator = LevelGenerator.Instance;
        if (generator == null || generator.LevelGrid == null || generator.LevelPathPoints == null
            || generator.LevelPathPoints.Count == 0 || generator.State < LevelGenerator.LevelState.Finish)
        {
            return false;
        }

        // Grid centre in tile coordinates. A width of 5 gives 2, and a width of 4 gives 1.5, where
        // two columns tie.
        var centreX = (generator.LevelWidth - 1) / 2f;
        var centreY = (generator.LevelHeight - 1) / 2f;

        var openTiles = generator.LevelGrid.Cast<LevelGenerator.Tile>()
            .Where(t => t != null && t.active && t.type == Module.Type.Basic)
            .ToList();
        if (openTiles.Count == 0)
        {
            return false;
        }

        // The planned cell when there is one; otherwise a random tile among those nearest
        // the grid centre.
        _tile = GridPatch.KillerCell is { } planned
            ? openTiles.FirstOrDefault(t => t.x == planned.x && t.y == planned.y)
            : null;
        if (_tile == null)
        {
            // Manhattan distance from the centre. On a 4×4 grid the centre is (1.5, 1.5), and four
            // tiles tie at 1. The 0.01 tolerance keeps float rounding from splitting such ties.
            var closest = openTiles.Min(t =>
                Mathf.Abs(t.x - centreX) + Mathf.Abs(t.y - centreY));
            _tile = openTiles.Where(t => Mathf.Abs(t.x - centreX) + Mathf.Abs(t.y - centreY) <= closest + 0.01f)
                .OrderBy(_ => UnityEngine.Random.value)
                .First();
        }

        var centre = generator.GridGetTilePosition(_tile.x, _tile.y);
        // Half a module's width. Points within this square around the tile centre belong to the
        // room.
        var half = LevelGenerator.ModuleWidth * LevelGenerator.TileSize / 2f;

        // Level points outside the truck and the start room; those within the tile are the room's.
        var outPoints = generator.LevelPathPoints.Where(p => SpawnPlanner.IsOutsideTruck(p) && !p.inStartRoom).ToList();
        var areaPoints = outPoints.Where(p =>
                Mathf.Abs(p.transform.position.x - centre.x) <= half &&
                Mathf.Abs(p.transform.position.z - centre.z) <= half).ToList();

        // The shuffle varies the killer's start, index 1, and the first monster's point, index 0,
        // from level to level.
        InRoom.AddRange(areaPoints.OrderBy(_ => UnityEngine.Random.value));
        Nearby.AddRange(outPoints.Except(InRoom).OrderBy(p => (p.transform.position - centre).sqrMagnitude));

        // A room with no points of its own takes the nearest outside point.
        if (InRoom.Count == 0 && Nearby.Count > 0)
        {
            InRoom.Add(Nearby[0]);
            Nearby.RemoveAt(0);
        }

        // Returns false so a later call tries again. Nearby is cleared so the retry does not add
        // duplicates.
        if (InRoom.Count == 0)
        {
            Nearby.Clear();
            Hunted.Logger.LogWarning("The killer room has no level points; trying again.");
            return false;
        }

        _built = true;
        _centre = centre;
        RoomSync.Set(RoomKey,
            $"{centre.x.ToString("R", System.Globalization.CultureInfo.InvariantCulture)}|{centre.z.ToString("R", System.Globalization.CultureInfo.InvariantCulture)}");
        Hunted.Logger.LogInfo($"Killer room: tile ({_tile.x},{_tile.y}) with {InRoom.Count} level points.");
        return true;
    }

    /// <summary>
    /// Takes the room's centre position from the host. Client-side, without calling any of
    /// the host-only helpers.
    /// </summary>
    private static bool ReadFromRoom()
    {
        var serialised = RoomSync.Get<string>(RoomKey);
        if (serialised == null)
        {
            return false;
        }

        // A malformed value returns false, and the next call reads it again.
        var parts = serialised.Split('|');
        if (parts.Length != 2
            || !float.TryParse(parts[0], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var x)
            || !float.TryParse(parts[1], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var z))
        {
            return false;
        }

        // Height is set to 0 because only x and z are compared.
        _centre = new Vector3(x, 0f, z);
        _built = true;
        Hunted.Logger.LogInfo($"Killer room at ({x:0.#}, {z:0.#}) (from the host).");
        return true;
    }

    /// <summary>
    /// On clients _tile stays null even once the room is known.
    /// </summary>
    internal static LevelGenerator.Tile Tile => Ensure() ? _tile : null;

    /// <summary>
    /// The level module over the room. Falls back to a scene search near the room centre
    /// where the tile's module is not known, as on clients.
    /// </summary>
    internal static Module RoomModule()
    {
        if (!Ensure())
        {
            return null;
        }
        // Only the host has a tile. Clients fall through to the search.
        if (_tile?.module != null)
        {
            return _tile.module;
        }
        if (_module != null)
        {
            return _module;
        }
        if (_centre is not { } centre || Time.unscaledTime < _moduleSearch)
        {
            return null;
        }

        // While nothing is found, the scene search runs at most once per second.
        _moduleSearch = Time.unscaledTime + 1f;
        var half = LevelGenerator.ModuleWidth * LevelGenerator.TileSize / 2f;
        _module = UnityEngine.Object.FindObjectsByType<Module>(FindObjectsInactive.Include, FindObjectsSortMode.None)
            .Where(m => m != null && !m.StartRoom
                && Mathf.Abs(m.transform.position.x - centre.x) <= half
                && Mathf.Abs(m.transform.position.z - centre.z) <= half)
            .OrderBy(m => (m.transform.position - centre).sqrMagnitude)
            .FirstOrDefault();
        return _module;
    }

    /// <summary>
    /// With no room, TilesFromRoom is null, and null &lt;= 0 is false, so nothing counts as inside.
    /// </summary>
    internal static bool Contains(Vector3 position) => TilesFromRoom(position) <= 0;

    /// <summary>
    /// How far a position is from the room in tiles, measured by tile rather than by raw
    /// distance. Null when there is no room to measure against.
    /// </summary>
    internal static int? TilesFromRoom(Vector3 position)
    {
        if (!Ensure() || _centre is not { } centre)
        {
            return null;
        }

        var tile = LevelGenerator.ModuleWidth * LevelGenerator.TileSize;
        // Positions are counted in whole tiles and the larger axis is taken. Take an offset of 1.4
        // tiles in x and 0.3 in z: x rounds to 1 and z to 0, giving 1.
        var x = Mathf.RoundToInt((position.x - centre.x) / tile);
        var z = Mathf.RoundToInt((position.z - centre.z) / tile);
        return Mathf.Max(Mathf.Abs(x), Mathf.Abs(z));
    }

    /// <summary>A random level point inside the room, optionally kept away from a position.</summary>
    internal static LevelPoint RandomPoint(Vector3? awayFrom = null, float minDistance = 0f)
    {
        if (!Ensure() || InRoom.Count == 0)
        {
            return null;
        }

        var pool = InRoom.ToList();
        if (awayFrom is { } away && minDistance > 0f)
        {
            // If no point is far enough, the whole room is used rather than returning nothing.
            var filtered = pool.Where(p => Vector3.Distance(p.transform.position, away) >= minDistance).ToList();
            if (filtered.Count > 0)
            {
                pool = filtered;
            }
        }
        return pool[UnityEngine.Random.Range(0, pool.Count)];
    }

    /// <summary>
    /// Where the killer starts: the room's second level point when there is one, else its first.
    /// </summary>
    internal static Vector3? KillerSpawn => Ensure() && InRoom.Count > 0
        ? InRoom[InRoom.Count > 1 ? 1 : 0].transform.position
        : null;

    /// <summary>Where the next in-game enemy goes, cycling through the room's points and then those nearby.</summary>
    internal static LevelPoint NextEnemyPoint()
    {
        if (!Ensure() || InRoom.Count == 0)
        {
            return null;
        }

        var candidates = InRoom.Concat(Nearby).ToList();
        // Wraps around with modulo, so monsters beyond the point count reuse points from the
        // start.
        return candidates[_nextEnemy++ % candidates.Count];
    }
}
