// Stand-in for Photon.Pun's PhotonNetwork (the networking library is not available here): one process, one local
// client. Before HostJoinRoom (or OfflineMode = true) the client is in no room. In a room, RaiseEvent reaches the local
// callback targets when its receivers include the local client and every raised event and RPC is recorded; the host
// adds and removes remote players and delivers events and RPCs as one of them.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using UnityEngine;

namespace Photon.Pun
{
    using Photon.Realtime;

    public static class PhotonNetwork
    {
        // One event the local client raised.
        public sealed class SentEvent
        {
            public SentEvent(byte code, object content, RaiseEventOptions options, SendOptions sendOptions)
            {
                Code = code;
                Content = content;
                Options = options;
                SendOptions = sendOptions;
            }

            public byte Code { get; }
            public object Content { get; }
            public RaiseEventOptions Options { get; }
            public SendOptions SendOptions { get; }
        }

        // One RPC the local client sent; Target is null when it went to one player (TargetPlayer).
        public sealed class SentRpc
        {
            public SentRpc(PhotonView view, string methodName, RpcTarget? target, Player targetPlayer, object[] parameters)
            {
                View = view;
                ViewID = view != null ? view.ViewID : 0;
                MethodName = methodName;
                Target = target;
                TargetPlayer = targetPlayer;
                Parameters = parameters ?? Array.Empty<object>();
            }

            public PhotonView View { get; }
            public int ViewID { get; }
            public string MethodName { get; }
            public RpcTarget? Target { get; }
            public Player TargetPlayer { get; }
            public object[] Parameters { get; }
        }

        private static readonly List<object> s_CallbackTargets = new List<object>();
        private static bool s_OfflineMode;
        private static int s_NextActorNumber = 1;

        public static readonly List<SentEvent> SentEvents = new List<SentEvent>();

        public static readonly List<SentRpc> SentRpcs = new List<SentRpc>();

        private static string s_NickName = "";

        public static Room CurrentRoom { get; private set; }

        public static Player LocalPlayer { get; private set; }

        public static bool InRoom => CurrentRoom != null;

        /// <summary>
        /// Here IsConnected is true only while in a room, unlike Photon, where it is true once the
        /// client is connected to the server, even before it joins a room.
        /// </summary>
        public static bool IsConnected => CurrentRoom != null;

        // Offline mode makes a room of the local client alone.
        public static bool OfflineMode
        {
            get => s_OfflineMode;
            set
            {
                if (value == s_OfflineMode)
                {
                    return;
                }
                s_OfflineMode = value;
                if (value)
                {
                    // Setting offline mode to true puts the client straight into a room here,
                    // unlike Photon, where offline mode only connects and a room still has to be
                    // created or joined.
                    EnterRoom("OfflineRoom", s_NickName);
                }
                else
                {
                    CurrentRoom = null;
                    LocalPlayer = null;
                }
            }
        }

        public static Player MasterClient
        {
            get
            {
                if (CurrentRoom == null)
                {
                    return null;
                }
                return CurrentRoom.Players.TryGetValue(CurrentRoom.MasterClientId, out Player p) ? p : null;
            }
        }

        public static bool IsMasterClient => LocalPlayer != null && MasterClient == LocalPlayer;

        public static Player[] PlayerList
        {
            get
            {
                List<Player> list = new List<Player>();
                if (CurrentRoom != null)
                {
                    list.AddRange(CurrentRoom.Players.Values);
                    list.Sort((a, b) => a.ActorNumber.CompareTo(b.ActorNumber));
                }
                return list.ToArray();
            }
        }

        public static void AddCallbackTarget(object target)
        {
            if (target != null && !s_CallbackTargets.Contains(target))
            {
                s_CallbackTargets.Add(target);
            }
        }

        public static void RemoveCallbackTarget(object target)
        {
            s_CallbackTargets.Remove(target);
        }

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom)
            {
                Debug.LogWarning("PhotonNetwork.RaiseEvent(" + eventCode + ") needs a room.");
                return false;
            }
            RaiseEventOptions options = raiseEventOptions ?? new RaiseEventOptions();
            SentEvents.Add(new SentEvent(eventCode, eventContent, options, sendOptions));
            bool toLocal;
            if (options.TargetActors != null)
            {
                toLocal = Array.IndexOf(options.TargetActors, LocalPlayer.ActorNumber) >= 0;
            }
            else
            {
                toLocal = options.Receivers == ReceiverGroup.All || (options.Receivers == ReceiverGroup.MasterClient && IsMasterClient);
            }
            if (toLocal)
            {
                // The local client gets its own event at once, inside this call, unlike Photon,
                // where an event sent to all comes back to the sender from the server later.
                DispatchEvent(LocalPlayer.ActorNumber, eventCode, eventContent);
            }
            return true;
        }

        public static PhotonView GetPhotonView(int viewID) => PhotonView.Find(viewID);

        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            // The group and data arguments are ignored here, unlike Photon, which hands the data
            // to the spawned views as their instantiation data. Outside a room this still spawns
            // an object with no owner, where Photon refuses and returns null.
            return Spawn(prefabName, position, rotation, LocalPlayer);
        }

        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            return Spawn(prefabName, position, rotation, null);
        }

        // The game's way to place an item (a prefab under "0_Items/") as a room object.
        public static GameObject InstantiateItemRoom(string itemName, Vector3 position, Quaternion rotation, bool option)
        {
            return Spawn("0_Items/" + itemName, position, rotation, null);
        }

        public static void Destroy(GameObject targetGo)
        {
            if (targetGo != null)
            {
                // The object is destroyed only on this client here, unlike Photon, which also
                // destroys it on the other clients and needs it to carry a PhotonView the caller
                // may destroy.
                UnityEngine.Object.Destroy(targetGo);
            }
        }

        // --- Host API ---

        // The local client creates a room under its nickname and is its master client.
        public static void HostJoinRoom(string localNickName)
        {
            s_NickName = localNickName ?? "";
            EnterRoom("Room-" + s_NickName, s_NickName);
        }

        public static Player HostAddRemotePlayer(string nickName)
        {
            if (CurrentRoom == null)
            {
                throw new InvalidOperationException("HostAddRemotePlayer: the local client is in no room (call HostJoinRoom first).");
            }
            Player player = new Player(s_NextActorNumber++, nickName, false);
            CurrentRoom.Players[player.ActorNumber] = player;
            foreach (IInRoomCallbacks target in TargetsOf<IInRoomCallbacks>())
            {
                target.OnPlayerEnteredRoom(player);
            }
            return player;
        }

        public static void HostRemovePlayer(Player player)
        {
            if (CurrentRoom == null || player == null || player.IsLocal || !CurrentRoom.Players.Remove(player.ActorNumber))
            {
                return;
            }
            foreach (IInRoomCallbacks target in TargetsOf<IInRoomCallbacks>())
            {
                target.OnPlayerLeftRoom(player);
            }
            if (CurrentRoom.MasterClientId == player.ActorNumber)
            {
                HostSetMasterClient(LocalPlayer);
            }
        }

        public static void HostSetMasterClient(Player player)
        {
            if (CurrentRoom == null || player == null || !CurrentRoom.Players.ContainsKey(player.ActorNumber))
            {
                return;
            }
            CurrentRoom.MasterClientId = player.ActorNumber;
            foreach (IInRoomCallbacks target in TargetsOf<IInRoomCallbacks>())
            {
                target.OnMasterClientSwitched(player);
            }
        }

        // An event that the player sent reaches the local callback targets.
        public static void HostDeliverEvent(Player sender, byte code, object content)
        {
            DispatchEvent(sender != null ? sender.ActorNumber : 0, code, content);
        }

        // An RPC that the player sent runs on the view's [PunRPC] methods; false when none fits.
        public static bool HostDeliverRpc(Player sender, PhotonView view, string methodName, params object[] parameters)
        {
            return view != null && view.ExecuteRpc(methodName, parameters);
        }

        private static void EnterRoom(string roomName, string localNickName)
        {
            s_NextActorNumber = 1;
            CurrentRoom = new Room(roomName);
            LocalPlayer = new Player(s_NextActorNumber++, localNickName, true);
            CurrentRoom.Players[LocalPlayer.ActorNumber] = LocalPlayer;
            CurrentRoom.MasterClientId = LocalPlayer.ActorNumber;
        }

        private static void DispatchEvent(int senderActorNumber, byte code, object content)
        {
            EventData data = new EventData { Code = code, Sender = senderActorNumber, CustomData = content };
            foreach (IOnEventCallback target in TargetsOf<IOnEventCallback>())
            {
                target.OnEvent(data);
            }
        }

        private static List<T> TargetsOf<T>()
        {
            List<T> list = new List<T>();
            foreach (object target in s_CallbackTargets.ToArray())
            {
                if (target is T t)
                {
                    list.Add(t);
                }
            }
            return list;
        }

        private static GameObject Spawn(string prefabName, Vector3 position, Quaternion rotation, Player owner)
        {
            GameObject prefab = Resources.Load<GameObject>(prefabName);
            if (prefab == null)
            {
                Debug.LogError("PhotonNetwork: no prefab at Resources/" + prefabName);
                return null;
            }
            GameObject go = UnityEngine.Object.Instantiate(prefab, position, rotation);
            foreach (PhotonView view in go.GetComponentsInChildren<PhotonView>(true))
            {
                view.TransferOwnership(owner);
            }
            return go;
        }
    }
}
