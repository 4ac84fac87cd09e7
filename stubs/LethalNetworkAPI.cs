// Stand-in for LethalNetworkAPI (not served): an in-process relay. One process is one peer, so a
// message sent to the server runs the server handler here, and a message sent to clients runs
// the client handler here when this peer's client id is among the targets.
using System;
using Unity.Netcode;

namespace LethalNetworkAPI;

public sealed class LNetworkMessage<TData>
{
    Action<TData, ulong> onServerReceived;
    Action<TData> onClientReceived;

    public static LNetworkMessage<TData> Create(string identifier, Action<TData, ulong> onServerReceived = null, Action<TData> onClientReceived = null) =>
        new() { onServerReceived = onServerReceived, onClientReceived = onClientReceived };

    public void SendServer(TData data) => onServerReceived?.Invoke(data, NetworkManager.Singleton.LocalClientId);

    public void SendClients(TData data, ulong[] clientGuidArray)
    {
        if (Array.IndexOf(clientGuidArray, NetworkManager.Singleton.LocalClientId) >= 0)
            onClientReceived?.Invoke(data);
    }
}
