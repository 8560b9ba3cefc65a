using UnityEngine;

namespace Hunted;

/// <summary>
/// The tile, position and rotation the grid builder picks for the second truck.
/// </summary>
internal static class SecondTruck
{
    /// <summary>
    /// Two start rooms, one for each truck.
    /// </summary>
    internal const int StartRoomCount = 2;

    internal const int ExtractionPointsPerStartRoom = 0;

    internal static LevelGenerator.Tile Tile;

    /// <summary>Where the door of the second truck stands.</summary>
    internal static Vector3 RoomPosition;

    /// <summary>The rotation of the second truck, which faces the other way.</summary>
    internal static Quaternion RoomRotation = Quaternion.identity;

    internal static void Reset()
    {
        // Only the tile is cleared; position and rotation keep old values but are only read while
        // a tile is set.
        Tile = null;
    }

    /// <summary>Whether a position lies within a meter of the second truck's door.</summary>
    internal static bool IsEdgeBlock(Vector3 position)
    {
        // With no second truck, no position ever counts as its edge block.
        return Tile != null && Vector3.Distance(position, RoomPosition) < 1f;
    }
}
