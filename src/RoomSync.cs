using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

namespace Hunted;

/// <summary>
/// Room state that has to reach players who join after it was set: custom room properties arrive
/// with the join itself.
/// </summary>
internal static class RoomSync
{
    /// <summary>Sets a room property, but only when it changes, since every call is sent to the room even for an equal value.</summary>
    internal static void Set(string key, object value)
    {
        // Nothing is set outside a room.
        if (!PhotonNetwork.InRoom)
        {
            return;
        }
        // Equals compares boxed values, so an equal string or number is not sent again.
        if (PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(key, out object current) && Equals(current, value))
        {
            return;
        }
        PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { key, value } });
    }

    /// <summary>
    /// Returns default(T) outside a room, when the key is missing, or when the stored value is of
    /// another type.
    /// </summary>
    internal static T Get<T>(string key) =>
        PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(key, out object value) && value is T typed ? typed : default;
}
