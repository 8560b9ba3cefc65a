namespace Hunted;

/// <summary>
/// How many bots this round has. Read by every client, set by the host
/// once per level: the lobby numbers only move between rounds.
/// </summary>
internal static class BotRoster
{
    private const string CountKey = "Hunted.Bots";

    /// <summary>
    /// The host uses the lobby value until its first level, then the value frozen for that level.
    /// Clients read the room property.
    /// </summary>
    internal static int Count => SemiFunc.IsMasterClientOrSingleplayer() ? _hostCount < 0 ? LobbyOptions.BotCount : _hostCount : RoomSync.Get<int>(CountKey);

    internal static void HostNewLevel()
    {
        _hostCount = LobbyOptions.BotCount;
        // Publishing lets every client read the same count for the whole level.
        RoomSync.Set(CountKey, _hostCount);
    }

    /// <summary>-1 until the host's first level.</summary>
    private static int _hostCount = -1;
}
