// Stand-in for Unity.Netcode (Unity's networking package is not served). One process is one peer:
// NetworkManager.Singleton says whether it is the server, and spawning registers the object with
// this peer's spawn manager and calls OnNetworkSpawn on its network behaviours.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Unity.Netcode;

public class NetworkManager : MonoBehaviour
{
    public static NetworkManager Singleton { get; private set; }

    public bool IsServer { get; set; }
    public bool IsListening { get; set; }
    public ulong LocalClientId { get; set; }
    public List<ulong> ConnectedClientsIds { get; } = new();
    public NetworkSpawnManager SpawnManager { get; } = new();

    void Awake() => Singleton = this;
}

public class NetworkSpawnManager
{
    public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new();
    internal ulong lastId;
}

public class NetworkObject : MonoBehaviour
{
    public ulong NetworkObjectId { get; private set; }
    public bool IsSpawned { get; private set; }

    /// <summary>
    /// Spawns on any peer, listening or not; Netcode throws when the NetworkManager is not
    /// listening, or, in client-server mode, when this peer is not the server.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Spawn(bool destroyWithScene = false)
    {
        NetworkSpawnManager spawnManager = NetworkManager.Singleton.SpawnManager;
        NetworkObjectId = ++spawnManager.lastId;
        IsSpawned = true;
        spawnManager.SpawnedObjects[NetworkObjectId] = this;
        foreach (NetworkBehaviour behaviour in GetComponentsInChildren<NetworkBehaviour>())
            behaviour.OnNetworkSpawn();
    }

    public void Despawn(bool destroy = true)
    {
        IsSpawned = false;
        NetworkManager.Singleton.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
        if (destroy) Destroy(gameObject);
    }
}

public class NetworkBehaviour : MonoBehaviour
{
    public NetworkObject NetworkObject => GetComponent<NetworkObject>();
    public ulong NetworkObjectId => NetworkObject.NetworkObjectId;
    public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
    public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;

    public virtual void OnNetworkSpawn() { }
}

public struct NetworkBehaviourReference
{
    readonly NetworkBehaviour behaviour;

    public NetworkBehaviourReference(NetworkBehaviour networkBehaviour) => behaviour = networkBehaviour;

    public bool TryGet<T>(out T networkBehaviour) where T : NetworkBehaviour
    {
        networkBehaviour = behaviour as T;
        return networkBehaviour != null;
    }
}
