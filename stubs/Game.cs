// Stand-in for the game's own assembly (Assembly-CSharp, not served): the round, level, item,
// enemy and player classes and the members that the plug-in and the other stand-ins call. Each
// method a patch runs around has a plain body.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public enum CauseOfDeath { Unknown, Snipped }

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }

    public int randomMapSeed;
    public int collidersAndRoomMaskAndDefault = 1;
    public bool inShipPhase = true;
    public PlayerControllerB[] allPlayerScripts = Array.Empty<PlayerControllerB>();
    public PlayerControllerB localPlayerController;

    void Awake() => Instance = this;

    /// <summary>
    /// Only clears inShipPhase here; the game's StartGame runs on the server and goes on to load
    /// the level.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartGame() => inShipPhase = false;
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }

    public SelectableLevel currentLevel;
    public float scrapValueMultiplier = 1f;

    void Awake() => Instance = this;
}

public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance { get; private set; }

    public int daysUntilDeadline = 3;

    void Awake() => Instance = this;
}

public class SelectableLevel : ScriptableObject
{
    public string PlanetName = "";
    public List<SpawnableItemWithRarity> spawnableScrap = new();
    public List<SpawnableEnemyWithRarity> Enemies = new();
}

public class SpawnableItemWithRarity
{
    public Item spawnableItem;
    public int rarity;
}

public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
    public int rarity;
}

public class Item : ScriptableObject
{
    public string itemName = "";
    public GameObject spawnPrefab;
    public int minValue;
    public int maxValue;
    public float verticalOffset;
    public Vector3 restingRotation;
}

public class EnemyType : ScriptableObject
{
    public string enemyName = "";
    public GameObject enemyPrefab;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public PlayerControllerB playerHeldBy;
    public bool isHeld;
    public bool grabbable = true;
    public int scrapValue;
    public bool isInShipRoom;
    public bool isInElevator;

    /// <summary>Called once the holder has the item in hand.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void GrabItem() => isHeld = true;
}

public class EnemyAI : NetworkBehaviour
{
    public PlayerControllerB targetPlayer;
    public int currentBehaviourStateIndex;

    public void SwitchToBehaviourStateOnLocalClient(int stateIndex) => currentBehaviourStateIndex = stateIndex;
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong playerClientId;
        public bool isPlayerControlled = true;
        public bool isPlayerDead;
        public CauseOfDeath causeOfDeath;

        /// <summary>
        /// Only an already-dead player is skipped here, and the body arguments are ignored; the
        /// game's KillPlayer also returns for a player this client does not own.
        /// </summary>
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0)
        {
            if (isPlayerDead) return;
            isPlayerDead = true;
            isPlayerControlled = false;
            this.causeOfDeath = causeOfDeath;
        }
    }
}
