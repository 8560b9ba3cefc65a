/*
 * Publishes this client's Hunted build as a Photon player property. On the master client, it also
 * logs which players in the room have it. Tick sets the property when it is missing or different.
 * With at least two players, it then builds a name-to-build report and logs it only when the
 * report has changed. A player without the property gets a warning, and so does a room with more
 * than one distinct build.
 */
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;

namespace Hunted;

internal static class ModPresence
{
    private const string PlayerKey = "Hunted.Build";

    private static string _lastReport;

    /// <summary>
    /// The build is the plugin version, a plus sign, and the first eight characters of the module's
    /// version id. That way two builds with the same version still differ.
    /// </summary>
    private static readonly string Build = string.Concat(
        Hunted.Instance.Info.Metadata.Version?.ToString(),
        "+",
        typeof(Hunted).Assembly.ManifestModule.ModuleVersionId.ToString().Substring(0, 8));

    internal static void Tick()
    {
        if (!PhotonNetwork.InRoom)
        {
            // Cleared when not in a room, so the first report in the next room is always logged.
            _lastReport = null;
            return;
        }

        if (!PhotonNetwork.LocalPlayer.CustomProperties.TryGetValue(PlayerKey, out object current) || !Equals(current, Build))
        {
            // Set only when needed, because each call sends a property update to the room.
            PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { { PlayerKey, Build } });
        }

        if (!PhotonNetwork.IsMasterClient || PhotonNetwork.PlayerList.Length < 2)
            return;

        string report = string.Join(", ", PhotonNetwork.PlayerList.Select(player =>
            string.Format("{0}: {1}", player.NickName,
                player.CustomProperties.TryGetValue(PlayerKey, out object build) ? build : "NO HUNTED")));
        if (report == _lastReport)
            return;
        _lastReport = report;

        bool missing = PhotonNetwork.PlayerList.Any(player => !player.CustomProperties.ContainsKey(PlayerKey));
        // A player without the key counts as a null entry here, but the missing check above
        // returns before the build count is used.
        int builds = PhotonNetwork.PlayerList
            .Select(player => player.CustomProperties.TryGetValue(PlayerKey, out object build) ? build as string : null)
            .Distinct()
            .Count();

        string line = "Players in the room: " + report;
        if (missing)
        {
            Hunted.Logger.LogWarning(line + " (somebody has no Hunted: they miss the red light, the boost and every other effect that runs on their own game)");
            return;
        }
        if (builds > 1)
        {
            Hunted.Logger.LogWarning(line + " (not everybody runs the same build)");
            return;
        }
        Hunted.Logger.LogInfo(line);
    }
}
