// Stand-in for FishNet (the networking library): SyncVar, NetworkBehaviour, InstanceFinder and ServerManager's Spawn/Despawn.
// No real network: one process plays either the host (server and client) or a joiner (client only).
using System;
using UnityEngine;
using FishNet.Connection;
using FishNet.Managing.Server;
using FishNet.Object;

namespace FishNet
{
    public static class InstanceFinder
    {
        public static bool IsServerStarted { get; private set; }
        public static bool IsClientStarted { get; private set; }
        public static ServerManager ServerManager { get; } = new ServerManager();

        /// <summary>Stand-in only: this process is the host.</summary>
        public static void StartServer() { IsServerStarted = true; IsClientStarted = true; }
        /// <summary>Stand-in only: this process is a joiner; the server is elsewhere.</summary>
        public static void StartClient() { IsServerStarted = false; IsClientStarted = true; }
        public static void Stop() { IsServerStarted = false; IsClientStarted = false; }
    }
}

namespace FishNet.Connection
{
    public class NetworkConnection
    {
    }
}

namespace FishNet.Object
{
    public class NetworkBehaviour : MonoBehaviour
    {
        // Not copied by Instantiate: a copy starts unspawned, as in the real library.
        [NonSerialized] internal bool _spawned, _server;

        public bool IsSpawned => _spawned;
        public bool IsServerInitialized => _server;

        public virtual void OnStartServer() { }
        public virtual void OnStartClient() { }
    }
}

namespace FishNet.Object.Synchronizing
{
    /// <summary>A value the server owns and every client sees.</summary>
    [Serializable]
    public class SyncVar<T>
    {
        public T Value { get; set; }
        public SyncVar(T initial) { Value = initial; }
    }
}

namespace FishNet.Managing.Server
{
    public class ServerManager
    {
        /// <summary>Takes the object into the network world: OnStartServer (when this process is
        /// the server), then OnStartClient, on each NetworkBehaviour of it and its children, once.</summary>
        public void Spawn(GameObject go, NetworkConnection ownerConnection = null)
        {
            foreach (NetworkBehaviour nb in go.GetComponentsInChildren<NetworkBehaviour>(true))
            {
                if (nb._spawned) continue;
                nb._spawned = true;
                if (InstanceFinder.IsServerStarted) { nb._server = true; nb.OnStartServer(); }
                if (InstanceFinder.IsClientStarted) { nb.OnStartClient(); }
            }
        }

        public void Despawn(GameObject go)
        {
            foreach (NetworkBehaviour nb in go.GetComponentsInChildren<NetworkBehaviour>(true)) nb._spawned = nb._server = false;
            UnityEngine.Object.Destroy(go);
        }
    }
}

// Namespaces the plug-in names in using directives; each needs a type to exist.
namespace FishNet.Managing.Object { public class ObjectManager { } }
namespace FishNet.Serializing { public class Reader { } }
namespace FishNet.Transporting { public enum Channel { Reliable } }
namespace FishNet.Transporting.Multipass { public class Multipass { } }
namespace FishNet.Transporting.Tugboat { public class Tugboat { } }
