// Stand-in for CodeRebirth (the content mod is not served): the crashing ship, merchant, enemies,
// compactor, money counter and other classes the plug-in patches or calls, each with a plain body
// that does the small piece of work its name says, so a patch can run around it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CodeRebirth.src.Content.Unlockables;
using CodeRebirth.src.Util;
using Dawn;
using Dawn.Utils;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace CodeRebirth
{
    public static class CodeRebirthMoonKeys
    {
        public static readonly NamespacedKey Oxyde = NamespacedKey.From("code_rebirth", "oxyde");
    }
}

namespace CodeRebirth.src.Util
{
    public class CodeRebirthUtils : NetworkBehaviour
    {
        public static CodeRebirthUtils Instance { get; private set; }

        void Awake() => Instance = this;

        /// <summary>Stand-in: places the item where it fell, turned and valued as sent.</summary>
        public void SyncScanNodeParentRotationsAndFallRpc(NetworkBehaviourReference reference, Vector3 startPosition, Vector3 endPosition, Quaternion rotation, int value)
        {
            if (!reference.TryGet(out GrabbableObject grabbable)) return;
            grabbable.transform.position = endPosition;
            grabbable.transform.rotation = rotation;
            grabbable.scrapValue = value;
        }
    }

    /// <summary>Carries a player across an RPC; converts to and from the player it names.</summary>
    public class PlayerControllerReference
    {
        readonly PlayerControllerB player;

        PlayerControllerReference(PlayerControllerB player) => this.player = player;

        public static implicit operator PlayerControllerReference(PlayerControllerB player) => player == null ? null : new(player);
        public static implicit operator PlayerControllerB(PlayerControllerReference reference) => reference?.player;
    }

    public static class RandomExtensions
    {
        /// <summary>Draws one entry, each weighted by its rarity.</summary>
        public static SpawnableItemWithRarity NextItem(this System.Random random, List<SpawnableItemWithRarity> items)
        {
            int total = 0;
            foreach (SpawnableItemWithRarity item in items) total += item.rarity;
            int roll = random.Next(total);
            foreach (SpawnableItemWithRarity item in items)
            {
                if (roll < item.rarity) return item;
                roll -= item.rarity;
            }
            return items[items.Count - 1];
        }
    }
}

namespace CodeRebirth.src.Content.Maps
{
    public class OxydeCrashingShip : NetworkBehaviour
    {
        /// <summary>Stand-in: on the server the ship crashes where it spawned, at once.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnNetworkSpawn()
        {
            if (IsServer) StartCoroutine(WaitToDoYourThing(transform.position, 0f));
        }

        public IEnumerator WaitToDoYourThing(Vector3 destination, float delay)
        {
            yield return new WaitForSeconds(delay);
            transform.position = destination;
            OnImpact();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnImpact() { }
    }

    public class MerchantBarrel : NetworkBehaviour
    {
        public GrabbableObject currentlySpawnedGrabbableObject;
    }
}

namespace CodeRebirth.src.Content.Enemies
{
    public class Guillotine : NetworkBehaviour
    {
        public int pseudoKills;

        /// <summary>Stand-in for the beheading act: the player lives on.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PseudoKillPlayerServerRpc(PlayerControllerReference playerControllerReference) => pseudoKills++;
    }

    public class DebtCollector : EnemyAI
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillTargetPlayer() => targetPlayer?.KillPlayer(Vector3.zero);

        /// <summary>Stand-in: kills every living player within 3 units.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoSlashAttack()
        {
            foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
            {
                if (!player.isPlayerDead && Vector3.Distance(player.transform.position, transform.position) <= 3f)
                    player.KillPlayer(Vector3.zero);
            }
        }
    }

    public class RabbitMagician : EnemyAI
    {
        public enum RabbitMagicianState { Idle, Attacking, EnteringHole }

        /// <summary>Stand-in: kills the current target and turns to the given player.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillAndSwitchTargetServerRpc(PlayerControllerReference player)
        {
            targetPlayer?.KillPlayer(Vector3.zero);
            targetPlayer = player;
        }
    }

    public class Merchant : NetworkBehaviour
    {
        public Animator merchantAnimator;
        public AnimationClip PurchaseAnimation;
        public BugleBoy bugleBoy;
        public MerchantTipPad tipPad;
        public Dictionary<GrabbableObject, int> itemsOnSale = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start() { }

        public void SetupGrabbableTooltip(GrabbableObject grabbable, int price) { }

        /// <summary>Stand-in purchase: charges the cost on the server.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerator PayUpBoy(int itemCost)
        {
            if (IsServer) NetworkSingleton<MoneyCounter>.Instance.RemoveMoney(itemCost);
            yield break;
        }

        /// <summary>Stand-in shoplifting: charges the plain price on the server.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Steal(int priceOfStolenItem)
        {
            if (IsServer) NetworkSingleton<MoneyCounter>.Instance.RemoveMoney(priceOfStolenItem);
        }
    }

    public class BugleBoy : MonoBehaviour
    {
        public void DisableSelf() => enabled = false;
    }

    public class MerchantTipPad : MonoBehaviour
    {
        public int tippedCoins;
        public bool acceptingDonations = true;

        public void CloseDonations() => acceptingDonations = false;

        /// <summary>Stand-in: 100 tipped coins give the full 0.3 quota reduction.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetTippedAmount() => Mathf.Clamp01(tippedCoins / 100f) * 0.3f;
    }
}

namespace CodeRebirth.src.Content.Unlockables
{
    public class MoneyCounter : NetworkSingleton<MoneyCounter>
    {
        public int money;

        public void AddMoney(int amount) => money += amount;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveMoney(int amount) => money -= amount;

        /// <summary>Stand-in: the mod's own wipe punishment is left out.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CalculateCoinPenalty(int playersDead) { }
    }

    public class HauntedTeddyBear : NetworkBehaviour
    {
        public static float baseSpawnChance = 5f;

        public float SpawnChance
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => baseSpawnChance;
        }
    }

    public class CompactorToby : NetworkBehaviour
    {
        public bool compacting;
        public int errorSounds;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CompactorInteract(PlayerControllerB player)
        {
            if (compacting) return;
            TryCompactItemServerRpc(transform.position, 0, null, false);
        }

        public void ErrorSoundServerRpc() => errorSounds++;

        public void TryCompactItemServerRpc(Vector3 randomPosition, int value, PlayerControllerReference deadPlayer, bool fast) =>
            StartCoroutine(CompactProcess(randomPosition, value, deadPlayer, fast));

        public void StartOrStopCompactingClientRpc(bool start, bool fast) => compacting = start;

        /// <summary>Stand-in: after the press time, one cube worth the value is spawned.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerator CompactProcess(Vector3 randomPosition, int value, PlayerControllerReference deadPlayer, bool fast)
        {
            compacting = true;
            yield return new WaitForSeconds(fast ? 1f : 4f);
            GameObject cube = new("Compacted Cube");
            cube.transform.position = randomPosition;
            NetworkObject networkObject = cube.AddComponent<NetworkObject>();
            cube.AddComponent<GrabbableObject>().scrapValue = value;
            networkObject.Spawn();
            compacting = false;
        }
    }
}

namespace CodeRebirth.src.Content.Items
{
    public class MarrowSplitter : GrabbableObject
    {
        public int _increaseAmount = 5;
        public int storedBlood;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoHitStuff() => storedBlood += _increaseAmount;
    }
}
