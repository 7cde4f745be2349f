// Stand-in for Photon.Pun's PhotonView, RpcTarget, PunRPC and MonoBehaviourPun (the networking library is not
// available here). A view has an id and an owner; an RPC whose targets include the local client runs at once on the
// [PunRPC] methods of the view's GameObject, found by reflection; every RPC is recorded in PhotonNetwork.SentRpcs.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Photon.Pun
{
    using Photon.Realtime;

    public enum RpcTarget
    {
        All = 0,
        Others = 1,
        /// <summary>
        /// Only three targets exist here, with Photon's values for them. Photon also has
        /// MasterClient, the buffered Others target and the ViaServer targets.
        /// </summary>
        AllBuffered = 3
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute
    {
    }

    public class PhotonView : MonoBehaviour
    {
        private static readonly Dictionary<int, PhotonView> s_Views = new Dictionary<int, PhotonView>();
        private static int s_NextViewId = 1;

        private int viewIdField;

        // 0: a room object (the master client's); else the ActorNumber of the owning player.
        private int ownerActorNr;

        public int ViewID
        {
            get => viewIdField;
            set
            {
                if (viewIdField != 0 && s_Views.TryGetValue(viewIdField, out PhotonView old) && ReferenceEquals(old, this))
                {
                    s_Views.Remove(viewIdField);
                }
                viewIdField = value;
                if (value != 0)
                {
                    s_Views[value] = this;
                    s_NextViewId = Math.Max(s_NextViewId, value + 1);
                }
            }
        }

        public int OwnerActorNr => ownerActorNr != 0 ? ownerActorNr : (PhotonNetwork.MasterClient != null ? PhotonNetwork.MasterClient.ActorNumber : 0);

        public Player Owner
        {
            get
            {
                if (ownerActorNr == 0)
                {
                    return PhotonNetwork.MasterClient;
                }
                return PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.Players.TryGetValue(ownerActorNr, out Player p) ? p : null;
            }
        }

        // Outside a room every view is the local client's.
        public bool IsMine
        {
            get
            {
                if (!PhotonNetwork.InRoom || PhotonNetwork.LocalPlayer == null)
                {
                    return true;
                }
                return OwnerActorNr == PhotonNetwork.LocalPlayer.ActorNumber;
            }
        }

        private void Awake()
        {
            // A view keeps its id unless another live view holds it (a clone of a prefab or of a scene object).
            if (viewIdField == 0 || (s_Views.TryGetValue(viewIdField, out PhotonView other) && other != null && !ReferenceEquals(other, this)))
            {
                viewIdField = 0;
                ViewID = s_NextViewId++;
            }
            else
            {
                s_Views[viewIdField] = this;
            }
        }

        private void OnDestroy()
        {
            if (s_Views.TryGetValue(viewIdField, out PhotonView v) && ReferenceEquals(v, this))
            {
                s_Views.Remove(viewIdField);
            }
        }

        public static PhotonView Find(int viewID)
        {
            return s_Views.TryGetValue(viewID, out PhotonView view) && view != null ? view : null;
        }

        public void TransferOwnership(Player newOwner)
        {
            ownerActorNr = newOwner != null ? newOwner.ActorNumber : 0;
        }

        // The local client asks for the view and is given it.
        public void RequestOwnership()
        {
            if (PhotonNetwork.LocalPlayer != null)
            {
                // The request is granted at once here, unlike Photon, where the view's ownership
                // option decides, and a view with the default fixed ownership stays with its
                // owner.
                ownerActorNr = PhotonNetwork.LocalPlayer.ActorNumber;
            }
        }

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            PhotonNetwork.SentRpcs.Add(new PhotonNetwork.SentRpc(this, methodName, target, null, parameters));
            if (!PhotonNetwork.IsConnected)
            {
                Debug.LogWarning("PhotonView.RPC(" + methodName + ") needs a room or offline mode; not run.");
                return;
            }
            if (target == RpcTarget.All || target == RpcTarget.AllBuffered)
            {
                ExecuteRpc(methodName, parameters);
            }
        }

        public void RPC(string methodName, Player targetPlayer, params object[] parameters)
        {
            PhotonNetwork.SentRpcs.Add(new PhotonNetwork.SentRpc(this, methodName, null, targetPlayer, parameters));
            if (!PhotonNetwork.IsConnected)
            {
                Debug.LogWarning("PhotonView.RPC(" + methodName + ") needs a room or offline mode; not run.");
                return;
            }
            if (targetPlayer != null && targetPlayer.IsLocal)
            {
                ExecuteRpc(methodName, parameters);
            }
        }

        // Runs the named [PunRPC] method on the components of this view's GameObject whose parameters fit.
        internal bool ExecuteRpc(string methodName, object[] parameters)
        {
            parameters ??= Array.Empty<object>();
            bool found = false;
            foreach (MonoBehaviour behaviour in GetComponents<MonoBehaviour>())
            {
                if (behaviour == null)
                {
                    continue;
                }
                for (Type t = behaviour.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    MethodInfo method = FindRpcMethod(t, methodName, parameters);
                    if (method == null)
                    {
                        continue;
                    }
                    found = true;
                    try
                    {
                        method.Invoke(behaviour, parameters);
                    }
                    catch (TargetInvocationException e)
                    {
                        Debug.LogError("Exception in RPC " + methodName + " on " + behaviour.name + ": " + e.InnerException);
                    }
                    break;
                }
            }
            if (!found)
            {
                Debug.LogError("PhotonView with ID " + ViewID + " has no [PunRPC] method '" + methodName + "' that takes these parameters.");
            }
            return found;
        }

        private static MethodInfo FindRpcMethod(Type type, string methodName, object[] parameters)
        {
            foreach (MethodInfo method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (method.Name != methodName || method.GetCustomAttribute<PunRPC>() == null)
                {
                    continue;
                }
                ParameterInfo[] infos = method.GetParameters();
                // The parameters must match the sent ones exactly in number, so an RPC method
                // whose last parameter is a PhotonMessageInfo never fits here, unlike Photon,
                // which fills that parameter in.
                if (infos.Length != parameters.Length)
                {
                    continue;
                }
                bool fits = true;
                for (int i = 0; i < infos.Length && fits; i++)
                {
                    object arg = parameters[i];
                    Type pt = infos[i].ParameterType;
                    fits = arg == null ? !pt.IsValueType || Nullable.GetUnderlyingType(pt) != null : pt.IsInstanceOfType(arg);
                }
                if (fits)
                {
                    return method;
                }
            }
            return null;
        }
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        private PhotonView pvCache;

        public PhotonView photonView
        {
            get
            {
                if (pvCache == null)
                {
                    // A view on a parent object is also found here, unlike Photon, where
                    // photonView looks only on this GameObject.
                    pvCache = GetComponentInParent<PhotonView>();
                }
                return pvCache;
            }
        }
    }
}
