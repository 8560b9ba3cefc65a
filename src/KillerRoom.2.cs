/*
 * Chooses one tile at the level's centre, then serves positions and distances relative to it. On
 * the host, Ensure picks an active normal tile with the smallest grid distance to the middle,
 * breaking ties at random. It splits the path points outside the truck and start room into those
 * inside the tile's footprint and the rest, and publishes the centre's x and z through RoomSync.
 * Other clients parse only that centre, so their point lists stay empty. On those clients
 * RandomPoint, KillerSpawn and NextEnemyPoint return null, while Contains and TilesFromRoom still
 * work. Every accessor calls Ensure, which keeps returning false until the level is ready, and
 * Reset clears everything for the next level.
 */
using System.Linq;
using UnityEngine;

namespace Hunted
{

    /// <summary>
    /// One normal tile nearest the middle of the level.  Monsters come out of
    /// its level points, and the killer starts there.
    /// </summary>
    internal static class KillerRoom
    {
        /// <summary>
        /// Shuffled once when built, so the order used by KillerSpawn and NextEnemyPoint stays
        /// fixed for the level.
        /// </summary>
        private static readonly System.Collections.Generic.List<LevelPoint> InRoom = new System.Collections.Generic.List<LevelPoint>();
        /// <summary>
        /// Sorted nearest to the room's centre first.
        /// </summary>
        private static readonly System.Collections.Generic.List<LevelPoint> Nearby = new System.Collections.Generic.List<LevelPoint>();

        private const string RoomKey = "Hunted.KillerRoom";

        private static bool _built;
        private static LevelGenerator.Tile _tile;
        /// <summary>
        /// Round-robin index into InRoom followed by Nearby.
        /// </summary>
        private static int _nextEnemy;
        /// <summary>
        /// On clients y is always 0, because only x and z are published.
        /// </summary>
        private static System.Nullable<Vector3> _centre;
        private static Module _module;
        /// <summary>
        /// Unscaled time before which RoomModule will not search again.
        /// </summary>
        private static float _moduleSearch;

        internal static void Reset()
        {
            _built = false;
            _tile = null;
            InRoom.Clear();
            Nearby.Clear();
            _nextEnemy = 0;
            _centre = default(System.Nullable<Vector3>);
            _module = null;
            _moduleSearch = 0f;

            // Only the host clears the shared key, and only if it is set.
            if (SemiFunc.IsMasterClientOrSingleplayer() && Photon.Pun.PhotonNetwork.InRoom
                && Photon.Pun.PhotonNetwork.CurrentRoom.CustomProperties.ContainsKey(RoomKey))
            {
                RoomSync.Set(RoomKey, null);
            }
        }

        /// <summary>
        /// Returns true once built; a false result leaves nothing built, so a later call tries
        /// again.
        /// </summary>
        internal static bool Ensure()
        {
            if (_built)
            {
                return true;
            }

            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                return ReadFromRoom();
            }

            LevelGenerator generator = LevelGenerator.Instance;
            if (generator == null || generator.LevelGrid == null
                || generator.LevelPathPoints == null || generator.LevelPathPoints.Count == 0
                || (int)generator.State < 11)
            {
                return false;
            }

            // Example: a width of 5 gives 2, the middle column; a width of 4 gives 1.5, which lies
            // between two columns.
            float centreX = (generator.LevelWidth - 1) / 2f;
            float centreY = (generator.LevelHeight - 1) / 2f;
            System.Collections.Generic.List<LevelGenerator.Tile> tiles = generator.LevelGrid
                .Cast<LevelGenerator.Tile>()
                .Where(t => t != null && t.active && t.type == Module.Type.Normal)
                .ToList();

            if (tiles.Count == 0)
            {
                return false;
            }

            float DistanceToCentre(LevelGenerator.Tile tile) =>
                Mathf.Abs(tile.x - centreX) + Mathf.Abs(tile.y - centreY);
            // On a 4 by 4 grid, tiles (1,1), (1,2), (2,1) and (2,2) all lie 1 from (1.5, 1.5), and
            // one of them is picked at random; the 0.01 allows for float error.
            float closest = tiles.Min(DistanceToCentre);
            _tile = tiles.Where(tile => DistanceToCentre(tile) <= closest + 0.01f).OrderBy(_ => Random.value).First();

            Vector3 centre = generator.GridGetTilePosition(_tile.x, _tile.y);

            // Points within the tile's own footprint are in the room; the rest
            // are kept nearest first.
            float half = LevelGenerator.ModuleWidth * LevelGenerator.TileSize / 2f;
            var points = generator.LevelPathPoints
                .Where(p => SpawnPlanner.IsOutsideTruck(p) && !p.inStartRoom)
                .ToList();

            // A point counts as in the room when both its x and z lie within half a module of the
            // tile's centre.
            InRoom.AddRange(points
                .Where(p => Mathf.Abs(p.transform.position.x - centre.x) <= half
                    && Mathf.Abs(p.transform.position.z - centre.z) <= half)
                .OrderBy(_ => Random.value));
            Nearby.AddRange(points.Except(InRoom).OrderBy(p => (p.transform.position - centre).sqrMagnitude));

            // If the footprint holds no points, the nearest outside point is moved into the room.
            if (InRoom.Count == 0 && Nearby.Count > 0)
            {
                InRoom.Add(Nearby[0]);
                Nearby.RemoveAt(0);
            }

            // Nearby is cleared so the next attempt does not append a second copy of the points.
            if (InRoom.Count == 0)
            {
                Nearby.Clear();
                Hunted.Logger.LogWarning("The killer room has no level points; trying again.");
                return false;
            }

            _built = true;
            _centre = centre;
            // Invariant "R" formatting keeps the decimal point fixed and the value exact, so the
            // '|' split and the parse in ReadFromRoom match across machines.
            RoomSync.Set(RoomKey,
                $"{centre.x.ToString("R", System.Globalization.CultureInfo.InvariantCulture)}" +
                $"|{centre.z.ToString("R", System.Globalization.CultureInfo.InvariantCulture)}");
            Hunted.Logger.LogInfo($"Killer room: tile ({_tile.x},{_tile.y}) with {InRoom.Count} level points.");
            return true;
        }

        /// <summary>The killer room's centre as the host announced it.</summary>
        private static bool ReadFromRoom()
        {
            string value = RoomSync.Get<string>(RoomKey);
            if (value == null)
            {
                // Null until the host has published, so the caller retries on a later call.
                return false;
            }
            string[] parts = value.Split('|');
            if (parts.Length == 2
                && float.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float x)
                && float.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float z))
            {
                _centre = new Vector3(x, 0f, z);
                _built = true;
                Hunted.Logger.LogInfo($"Killer room at ({x:0.#}, {z:0.#}) (from the host).");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Always null on clients, because only the host sets the tile.
        /// </summary>
        internal static LevelGenerator.Tile Tile => Ensure() ? _tile : null;

        /// <summary>
        /// The module of the killer-room tile: the tile's own module when it has
        /// one, otherwise the non-start module nearest the room's centre,
        /// searched for at most once a second.
        /// </summary>
        internal static Module RoomModule()
        {
            if (!Ensure())
            {
                return null;
            }
            // The tile's own module is used when present; on clients this check never succeeds.
            if (_tile?.module != null)
            {
                return _tile.module;
            }
            if (_module != null)
            {
                return _module;
            }
            // Skips the search until a second has passed since the last one.
            if (!_centre.HasValue || Time.unscaledTime < _moduleSearch)
            {
                return null;
            }

            // The next search time is set first, so a failed search waits a second; a found module
            // is cached until Reset.
            _moduleSearch = Time.unscaledTime + 1f;
            Vector3 centre = _centre.Value;
            float half = LevelGenerator.ModuleWidth * LevelGenerator.TileSize / 2f;
            _module = Object.FindObjectsByType<Module>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                .Where(m => m != null
                    && !m.StartRoom
                    && Mathf.Abs(m.transform.position.x - centre.x) <= half
                    && Mathf.Abs(m.transform.position.z - centre.z) <= half)
                .OrderBy(m => (m.transform.position - centre).sqrMagnitude)
                .FirstOrDefault();
            return _module;
        }

        /// <summary>Whether a position is inside the killer-room tile.</summary>
        internal static bool Contains(Vector3 position)
        {
            var tilesAway = TilesFromRoom(position);
            return tilesAway.HasValue && tilesAway.Value == 0;
        }

        /// <summary>How many tiles a position is from the killer room, along either axis;
        /// null until the tile is known.</summary>
        internal static System.Nullable<int> TilesFromRoom(Vector3 position)
        {
            if (!Ensure() || !_centre.HasValue)
            {
                return default(System.Nullable<int>);
            }
            // Example: if a tile spans 15 units, a point 20 away in x and 5 in z gives dx =
            // round(1.33) = 1 and dz = 0, so the result is 1.
            float tile = LevelGenerator.ModuleWidth * LevelGenerator.TileSize;
            int dx = Mathf.RoundToInt((position.x - _centre.Value.x) / tile);
            int dz = Mathf.RoundToInt((position.z - _centre.Value.z) / tile);
            // Takes the larger of the two axis offsets, so a diagonal neighbour also counts as one
            // tile away.
            return Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dz));
        }

        internal static LevelPoint RandomPoint(System.Nullable<Vector3> awayFrom = default, float minDistance = 0f)
        {
            if (!Ensure() || InRoom.Count == 0)
            {
                return null;
            }

            // The list is copied so filtering never changes InRoom.
            var points = InRoom.ToList();
            if (awayFrom.HasValue && minDistance > 0f)
            {
                var spread = points.Where(p => Vector3.Distance(p.transform.position, awayFrom.Value) >= minDistance).ToList();
                // If no point is far enough away, every room point stays eligible.
                if (spread.Count > 0)
                {
                    points = spread;
                }
            }
            return points[Random.Range(0, points.Count)];
        }

        /// <summary>
        /// Uses the second room point when there is one, while NextEnemyPoint starts from the
        /// first, so the killer and the first monster start at different points.
        /// </summary>
        internal static System.Nullable<Vector3> KillerSpawn =>
            !Ensure() || InRoom.Count <= 0 ? default(System.Nullable<Vector3>) : InRoom[InRoom.Count > 1 ? 1 : 0].transform.position;

        internal static LevelPoint NextEnemyPoint()
        {
            if (!Ensure() || InRoom.Count == 0)
            {
                return null;
            }

            var points = InRoom.Concat(Nearby).ToList();
            // The list is rebuilt on every call and cycled; with 3 room points and 5 nearby, the
            // ninth call returns the first room point again.
            return points[_nextEnemy++ % points.Count];
        }
    }
}
