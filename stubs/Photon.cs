// Stand-in for Photon (PUN, Realtime and the client library): one process, no network.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public class PhotonView : MonoBehaviour
    {
        // Every numbered view, by ViewID, for Find.
        public static readonly Dictionary<int, PhotonView> Registry = new Dictionary<int, PhotonView>();

        private int _viewId;
        public int ViewID
        {
            get { return _viewId; }
            set
            {
                if (_viewId != 0 && Registry.TryGetValue(_viewId, out var old) && old == this)
                    Registry.Remove(_viewId);
                _viewId = value;
                if (value != 0)
                    Registry[value] = this;
            }
        }

        public int ControllerActorNr { get; set; }
        public bool IsMine { get; set; }
        // null for a room object.
        public Player Owner { get; set; }
        public object[] InstantiationData { get; set; }

        public static PhotonView Find(int viewID)
        {
            return Registry.TryGetValue(viewID, out var view) && view != null ? view : null;
        }

        // Calls the [PunRPC] method of that name on this GameObject's components, here and now. One process:
        // only the local client exists, so Others reach nobody.
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            if (target == RpcTarget.Others)
                return;
            parameters = parameters ?? new object[0];
            var info = new PhotonMessageInfo { Sender = PhotonNetwork.LocalPlayer };
            foreach (var component in gameObject.GetComponents<MonoBehaviour>())
            {
                if (component == null) continue;
                foreach (var method in component.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (method.Name != methodName || !method.IsDefined(typeof(PunRPC), true)) continue;
                    var declared = method.GetParameters();
                    var withInfo = declared.Length > 0 && declared[declared.Length - 1].ParameterType == typeof(PhotonMessageInfo);
                    if (declared.Length != parameters.Length + (withInfo ? 1 : 0)) continue;
                    var args = withInfo ? parameters.Concat(new object[] { info }).ToArray() : parameters;
                    method.Invoke(component, args);
                    return;
                }
            }
            Debug.LogError("PhotonView.RPC: no [PunRPC] method " + methodName + " taking " + parameters.Length + " argument(s) on " + gameObject.name);
        }
    }

    public struct PhotonMessageInfo
    {
        public Player Sender;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute { }

    public enum RpcTarget { All, Others }

    public static class PhotonNetwork
    {
        public static bool IsMasterClient;
        public static bool InRoom;
        public static Player LocalPlayer = new Player { ActorNumber = 1, NickName = "Player" };
        // Holds LocalPlayer from the start; hosts add other players to CurrentRoom.Players.
        public static Room CurrentRoom = new Room(LocalPlayer);
        public static readonly LoadBalancingClient NetworkingClient = new LoadBalancingClient();
        // The prefabs InstantiateRoomObject can make, by the name (resource path) it is given.
        public static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();

        // The room's clock: in one process, Unity's clock.
        public static double Time => UnityEngine.Time.time;

        public static Player[] PlayerList =>
            CurrentRoom == null ? new Player[0] : CurrentRoom.Players.Values.OrderBy(p => p.ActorNumber).ToArray();

        // One process: every receiver group but Others includes this client, so the event reaches the
        // EventReceived handlers at once unless Receivers is Others. A test simulates an incoming event
        // with NetworkingClient.OnEvent.
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            var photonEvent = new EventData { Code = eventCode, CustomData = eventContent, Sender = LocalPlayer.ActorNumber };
            Sent.Add(photonEvent);
            if (raiseEventOptions != null && raiseEventOptions.Receivers == ReceiverGroup.Others)
                return true;
            NetworkingClient.OnEvent(photonEvent);
            return true;
        }

        // Every event this client raised, in order (what went out to the room).
        public static readonly List<EventData> Sent = new List<EventData>();

        // Makes the registered prefab (inactive while its views are numbered, as a pooled instance would be),
        // then activates it. Only the master client may do this.
        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            if (!IsMasterClient)
            {
                Debug.LogError("PhotonNetwork.InstantiateRoomObject: this client is not the master client.");
                return null;
            }
            if (prefabName == null || !Prefabs.TryGetValue(prefabName, out var prefab) || prefab == null)
            {
                Debug.LogError("PhotonNetwork.InstantiateRoomObject: no prefab registered as " + prefabName);
                return null;
            }

            var wasActive = prefab.activeSelf;
            prefab.SetActive(false);
            GameObject instance;
            try
            {
                instance = UnityEngine.Object.Instantiate(prefab, position, rotation);
            }
            finally
            {
                prefab.SetActive(wasActive);
            }

            foreach (var view in instance.GetComponentsInChildren<PhotonView>(true))
            {
                view.InstantiationData = data;
                view.Owner = null;
                view.IsMine = true;
                view.ControllerActorNr = LocalPlayer.ActorNumber;
                view.ViewID = NextViewId();
            }
            instance.SetActive(wasActive);
            return instance;
        }

        public static void Destroy(GameObject targetGo)
        {
            UnityEngine.Object.Destroy(targetGo);
        }

        private static int _lastViewId;

        private static int NextViewId()
        {
            do _lastViewId++; while (PhotonView.Registry.ContainsKey(_lastViewId));
            return _lastViewId;
        }
    }

    public class ServerSettings
    {
        // The region the client remembered as best; reset clears it.
        public static string BestRegionCodeInPreferences;

        public static void ResetBestRegionCodeInPreferences()
        {
            BestRegionCodeInPreferences = null;
        }
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup { Others, All, MasterClient }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;

        // An incoming event: every EventReceived handler gets it.
        public void OnEvent(EventData photonEvent)
        {
            EventReceived?.Invoke(photonEvent);
        }
    }

    public class Player
    {
        public int ActorNumber;
        public string NickName;
        public Hashtable CustomProperties = new Hashtable();

        // Merges: a null value removes the key.
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            CustomProperties.Merge(propertiesToSet);
            return true;
        }
    }

    public class Room
    {
        public Hashtable CustomProperties = new Hashtable();
        public readonly Dictionary<int, Player> Players = new Dictionary<int, Player>();

        public Room(params Player[] players)
        {
            foreach (var player in players)
                AddPlayer(player);
        }

        public int PlayerCount => Players.Count;

        public void AddPlayer(Player player)
        {
            Players[player.ActorNumber] = player;
        }

        // Merges: a null value removes the key.
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            CustomProperties.Merge(propertiesToSet);
            return true;
        }
    }
}

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code;
        public object CustomData;
        // The sender's actor number.
        public int Sender;
    }

    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
        public static readonly SendOptions SendUnreliable = new SendOptions { Reliability = false };
    }

    public class Hashtable : Dictionary<object, object>
    {
        public void Merge(Hashtable changes)
        {
            if (changes == null) return;
            foreach (var pair in changes)
            {
                if (pair.Value == null) Remove(pair.Key);
                else this[pair.Key] = pair.Value;
            }
        }
    }
}
