/*
 * Carries the crashing-ship feature's traffic between host and clients over four LethalNetworkAPI
 * message types: alarm mutes, ship positions and two player-kill signals. Init must run before any
 * Send method or handler, since they use the message fields with the null-forgiving operator. Mute
 * and debt-collector requests go from a client to the server, and the server relays mutes to the
 * other clients. Positions and mistress kills are sent only by the server. ShipPositions is a
 * static map keyed by ship network id, written by the server when it sends and by each client that
 * receives.
 */
using System.Collections.Generic;
using System.Linq;
using CodeRebirth.src.Content.Maps;
using Dawn.Utils;
using LethalNetworkAPI;
using Unity.Netcode;
using UnityEngine;

namespace CoolerOxydeShip;

public static class OxydeShipNetwork
{
    /// <summary>
    /// A client sends this request to the server, and the server's handler forwards the mute as
    /// MuteShipBroadcast.
    /// </summary>
    public static LNetworkMessage<MuteShipMessage>? MuteShipRequest;
    public static LNetworkMessage<MuteShipMessage>? MuteShipBroadcast;

    public static LNetworkMessage<ShipPositionMessage>? ShipPositionBroadcast;
    /// <summary>
    /// Last known position for each ship network id; this class only adds or overwrites entries and
    /// never removes them.
    /// </summary>
    public static readonly Dictionary<ulong, Vector3> ShipPositions = new();

    public static LNetworkMessage<MistressKillMessage>? MistressKillBroadcast;

    public static LNetworkMessage<DebtCollectorKillMessage>? DebtCollectorKillRequest;

    /// <summary>
    /// Creates each message under a fixed name, with a handler on the server side or the client
    /// side; call once before anything else here.
    /// </summary>
    public static void Init()
    {
        MuteShipRequest = LNetworkMessage<MuteShipMessage>.Create(
            "OxydeMuteShipRequest",
            onServerReceived: OnMuteShipRequest
        );
        MuteShipBroadcast = LNetworkMessage<MuteShipMessage>.Create(
            "OxydeMuteShipBroadcast",
            onClientReceived: OnMuteShipReceived
        );

        ShipPositionBroadcast = LNetworkMessage<ShipPositionMessage>.Create(
            "OxydeShipPosition",
            onClientReceived: OnShipPositionReceived
        );

        MistressKillBroadcast = LNetworkMessage<MistressKillMessage>.Create(
            "MistressRealKill",
            onClientReceived: OnMistressKillReceived
        );

        DebtCollectorKillRequest = LNetworkMessage<DebtCollectorKillMessage>.Create(
            "OxydeDebtCollectorKill",
            onServerReceived: OnDebtCollectorKillRequest
        );
    }

    /// <summary>
    /// Does nothing until a round exists or on a non-server peer; the sender's id is not used.
    /// </summary>
    static void OnMuteShipRequest(MuteShipMessage message, ulong senderClientId)
    {
        if (StartOfRound.Instance == null)
            return;

        if (!NetworkManager.Singleton.IsServer)
            return;

        MuteShipBroadcast!.SendClients(
            message,
            NetworkManager.Singleton.ConnectedClientsIds
                .Where(id => id != NetworkManager.Singleton.LocalClientId)
                .ToArray()
        );
        // The host applies the mute itself right away, after relaying it to every other connected
        // client.
        OnMuteShipReceived(message);
    }

    /// <summary>
    /// Finds the ship among spawned network objects by id; an unknown id, or an object without
    /// OxydeCrashingShip, is silently ignored.
    /// </summary>
    static void OnMuteShipReceived(MuteShipMessage message)
    {
        if (
            !NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(
                message.shipNetworkId,
                out NetworkObject? networkObject
            )
        )
            return;

        OxydeCrashingShip? ship = networkObject.GetComponent<OxydeCrashingShip>();
        if (ship == null)
            return;

        CoolerOxydeShipPatch.OxydeCrashingShipImpactPatch.StopAlarm(ship);
    }

    /// <summary>
    /// When the network manager is not listening, the request is dropped and the alarm is not
    /// stopped, even locally.
    /// </summary>
    public static void SendMuteShip(ulong shipNetworkId)
    {
        if (!NetworkManager.Singleton.IsListening)
            return;

        var msg = new MuteShipMessage { shipNetworkId = shipNetworkId };
        MuteShipRequest!.SendServer(msg);
    }

    /// <summary>
    /// Server only: stores the position first, then sends it to every connected client id without
    /// filtering out the local one.
    /// </summary>
    public static void SendShipPosition(ulong shipNetworkId, Vector3 position)
    {
        if (!NetworkManager.Singleton.IsServer)
            return;
        ShipPositions[shipNetworkId] = position;
        ShipPositionBroadcast!.SendClients(
            new ShipPositionMessage
            {
                shipNetworkId = shipNetworkId,
                x = position.x,
                y = position.y,
                z = position.z,
            },
            NetworkManager.Singleton.ConnectedClientsIds.ToArray()
        );
    }

    static void OnShipPositionReceived(ShipPositionMessage message)
    {
        // Overwrites any earlier entry, rebuilding the Vector3 that SendShipPosition split into
        // three floats.
        ShipPositions[message.shipNetworkId] = new Vector3(message.x, message.y, message.z);
        CoolerOxydeShipPatch.Logger.LogDebug($"Received ship position: {ShipPositions[message.shipNetworkId]}");
    }

    /// <summary>
    /// Does nothing on clients, so only the server can trigger this kill.
    /// </summary>
    public static void SendMistressKill(ulong playerId)
    {
        if (!NetworkManager.Singleton.IsServer)
            return;
        MistressKillBroadcast!.SendClients(
            new MistressKillMessage { playerId = playerId },
            NetworkManager.Singleton.ConnectedClientsIds
                .Where(id => id != NetworkManager.Singleton.LocalClientId)
                .ToArray()
        );
        // The host, left out of the broadcast, runs the handler locally, so it can act when it is
        // the target itself.
        OnMistressKillReceived(new MistressKillMessage { playerId = playerId });
    }

    /// <summary>
    /// Scans every player script for the client id; only the peer that owns that player kills it,
    /// with no body spawned, and other peers stop at the match.
    /// </summary>
    static void OnMistressKillReceived(MistressKillMessage message)
    {
        foreach (var playerController in StartOfRound.Instance!.allPlayerScripts)
        {
            if (playerController.playerClientId == message.playerId)
            {
                if (!playerController.IsLocalPlayer())
                    return;
                CoolerOxydeShipPatch.Logger.LogDebug("Mistress killing local player!");
                playerController.KillPlayer(
                    Vector3.zero,
                    spawnBody: false,
                    causeOfDeath: CauseOfDeath.Snipped,
                    deathAnimation: 0
                );
                break;
            }
        }
    }

    /// <summary>
    /// Has no listening or server check, so any peer can send it once Init has run.
    /// </summary>
    public static void SendDebtCollectorKill(ulong playerId)
    {
        DebtCollectorKillRequest!.SendServer(new DebtCollectorKillMessage { playerId = playerId });
    }

    /// <summary>
    /// Passes the matching controller on for registration; an id with no matching player does
    /// nothing, and the sender is not checked.
    /// </summary>
    static void OnDebtCollectorKillRequest(DebtCollectorKillMessage message, ulong senderClientId)
    {
        foreach (var playerController in StartOfRound.Instance!.allPlayerScripts)
        {
            if (playerController.playerClientId == message.playerId)
            {
                CoolerOxydeShipPatch.RegisterDebtCollectorKill(playerController);
                break;
            }
        }
    }
}

public class MuteShipMessage
{
    public ulong shipNetworkId;
}

/// <summary>
/// The position is sent as three separate floats, not as a Vector3.
/// </summary>
public class ShipPositionMessage
{
    public ulong shipNetworkId;
    public float x,
        y,
        z;
}

/// <summary>
/// Compared against each player's playerClientId on the receiving side.
/// </summary>
public class MistressKillMessage
{
    public ulong playerId;
}

public class DebtCollectorKillMessage
{
    public ulong playerId;
}
