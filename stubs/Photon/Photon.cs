// Stand-in for Photon PUN 2 (Photon.Pun), Photon Realtime's Player and Room, and ExitGames'
// Hashtable: one client, offline until the host joins a room (HostDriver.JoinRoom); RPCs to
// others reach no one.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    /// <summary>
    /// Reading a missing key throws here, because the indexer is Dictionary's; the ExitGames
    /// Hashtable returns null for a missing key.
    /// </summary>
    public class Hashtable : Dictionary<object, object>
    {
    }
}

namespace Photon.Realtime
{
    public class Player
    {
        internal Player(int actorNumber, string nickName)
        {
            ActorNumber = actorNumber;
            NickName = nickName;
        }

        public int ActorNumber { get; }
        public string NickName { get; set; }
    }

    public class Room
    {
        public Hashtable CustomProperties { get; } = new Hashtable();

        // Merges the properties in (a null value removes its key), unless a property named in
        // expectedProperties has another value.
        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedProperties = null)
        {
            if (expectedProperties != null && expectedProperties.Any(p => !Equals(CustomProperties.GetValueOrDefault(p.Key), p.Value))) return false;
            foreach (var p in propertiesToSet)
            {
                if (p.Value == null) CustomProperties.Remove(p.Key);
                else CustomProperties[p.Key] = p.Value;
            }
            return true;
        }
    }
}

namespace Photon.Pun
{
    public enum RpcTarget
    {
        All,
        Others
    }

    public enum OwnershipOption
    {
        Fixed,
        Takeover
    }

    public interface IPunPrefabPool
    {
        GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation);
        void Destroy(GameObject gameObject);
    }

    public class DefaultPool : IPunPrefabPool
    {
        public readonly Dictionary<string, GameObject> ResourceCache = new Dictionary<string, GameObject>();

        // Returns an inactive instance; PhotonNetwork.Instantiate activates it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation)
        {
            // Only the cache is searched here; PUN's DefaultPool loads an id it has not cached
            // with Resources.Load.
            if (!ResourceCache.TryGetValue(prefabId, out GameObject res) || res == null)
            {
                Debug.LogError("DefaultPool failed to load \"" + prefabId + "\".");
                return null;
            }
            bool wasActive = res.activeSelf;
            if (wasActive) res.SetActive(false);
            GameObject instance = UnityEngine.Object.Instantiate(res, position, rotation);
            if (wasActive) res.SetActive(true);
            return instance;
        }

        public void Destroy(GameObject gameObject)
        {
            UnityEngine.Object.Destroy(gameObject);
        }
    }

    public static class PhotonNetwork
    {
        private static IPunPrefabPool _prefabPool;
        private static int _lastViewNumber;

        public static Room CurrentRoom { get; private set; }
        public static bool InRoom => CurrentRoom != null;
        public static Player LocalPlayer { get; private set; } = new Player(-1, string.Empty);
        public static string NickName => LocalPlayer.NickName;
        public static bool IsMasterClient { get; private set; }

        public static IPunPrefabPool PrefabPool
        {
            get => _prefabPool ??= new DefaultPool();
            set => _prefabPool = value;
        }

        internal static void JoinRoom(string nickName, bool master)
        {
            CurrentRoom = new Room();
            LocalPlayer = new Player(master ? 1 : 2, nickName);
            IsMasterClient = master;
        }

        internal static void LeaveRoom()
        {
            CurrentRoom = null;
            LocalPlayer = new Player(-1, LocalPlayer.NickName);
            IsMasterClient = false;
        }

        // Its views get fresh ids owned by the local player before the object is activated.
        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation)
        {
            if (!InRoom)
            {
                Debug.LogError("Failed to Instantiate prefab: " + prefabName + ". Client should be in a room.");
                return null;
            }
            GameObject go = PrefabPool.Instantiate(prefabName, position, rotation);
            if (go == null) return null;
            foreach (PhotonView view in go.GetComponentsInChildren<PhotonView>(true))
            {
                view.Owner = LocalPlayer;
                view.ViewID = LocalPlayer.ActorNumber * 1000 + ++_lastViewNumber;
            }
            go.SetActive(true);
            return go;
        }

        public static void Destroy(GameObject targetGo)
        {
            PrefabPool.Destroy(targetGo);
        }
    }

    public class PhotonView : MonoBehaviour
    {
        private static readonly Dictionary<int, PhotonView> Views = new Dictionary<int, PhotonView>();
        private int _viewId;

        public OwnershipOption OwnershipTransfer = OwnershipOption.Fixed;

        public int ViewID
        {
            get => _viewId;
            set
            {
                _viewId = value;
                Views[value] = this;
            }
        }

        // Null for a scene view, which the master client controls.
        public Player Owner { get; internal set; }

        public bool IsMine => Owner != null ? Owner.ActorNumber == PhotonNetwork.LocalPlayer.ActorNumber : PhotonNetwork.IsMasterClient;

        public static PhotonView Find(int viewID) => Views.TryGetValue(viewID, out PhotonView view) && view != null ? view : null;

        public void TransferOwnership(Player newOwner)
        {
            if (OwnershipTransfer == OwnershipOption.Takeover || IsMine) Owner = newOwner;
        }

        // All: runs the method of that name whose parameters fit, on this object's behaviours.
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            if (target != RpcTarget.All) return;
            foreach (MonoBehaviour mb in GetComponents<MonoBehaviour>())
            {
                // Any method with a fitting name and parameters is taken here, while PUN invokes
                // only methods marked with the PunRPC attribute.
                MethodInfo method = mb.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(m => m.Name == methodName && Fits(m.GetParameters(), parameters));
                if (method != null)
                {
                    method.Invoke(mb, parameters);
                    return;
                }
            }
            Debug.LogError($"PhotonView with ID {ViewID} has no method \"{methodName}\" that takes {parameters.Length} argument(s).");
        }

        private static bool Fits(ParameterInfo[] ps, object[] args)
        {
            if (ps.Length != args.Length) return false;
            for (int i = 0; i < ps.Length; i++)
            {
                if (args[i] == null ? ps[i].ParameterType.IsValueType : !ps[i].ParameterType.IsInstanceOfType(args[i])) return false;
            }
            return true;
        }
    }
}
