/*
 * Harmony patches that rework the crashing-ship event and several balance rules, loaded by the
 * plugin class whose Awake reads config, sets up the network helper and applies the attributed
 * patches. On spawn the ship is moved far away while the server remembers its real spot, shares it
 * over the network and starts the crash coroutine after a seeded delay. At impact, that remembered
 * spot anchors seeded rings of scrap and Masked enemies. Picking up the tablet near a shared ship
 * position asks the network layer to mute that ship. Debt Collector deaths are reported by the
 * victim's own client and kept per client id so the extra death penalty can leave them out.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using CodeRebirth;
using CodeRebirth.src.Content.Enemies;
using CodeRebirth.src.Content.Items;
using CodeRebirth.src.Content.Maps;
using CodeRebirth.src.Content.Unlockables;
using CodeRebirth.src.Util;
using Dawn;
using Dawn.Utils;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace CoolerOxydeShip;

[BepInPlugin("VelneVex.CoolerOxydeShip", "CoolerOxydeShip", "0.0.10")]
[BepInDependency("LethalNetworkAPI", DependencyFlags.HardDependency)]
[BepInDependency("CodeRebirth", DependencyFlags.HardDependency)]
public class CoolerOxydeShipPatch : BaseUnityPlugin
{
    public static BepInEx.Logging.ManualLogSource Logger;
    Harmony harmony = new("VelneVex.CoolerOxydeShip");
    /// <summary>
    /// Server-side map from each crashing ship to the position it was spawned at. The spawn prefix
    /// fills it before moving the ship away, and the impact postfix reads it so loot and enemies
    /// appear at the intended spot rather than wherever the ship came to rest.
    /// </summary>
    internal static readonly Dictionary<OxydeCrashingShip, Vector3> TargetPositions = new();
    /// <summary>
    /// Client ids of players killed by a Debt Collector in the current game. StartGame clears it,
    /// RegisterDebtCollectorKill adds to it, and the penalty postfix subtracts its count from the
    /// dead players it charges for.
    /// </summary>
    internal static readonly HashSet<ulong> DebtCollectorVictims = new();
    
    public static CoolerOxydeShipPatch Instance;
    
    private void Awake()
    {
        // Only the first loaded instance is kept, because the item-removal patch uses it to run
        // coroutines.
        if (Instance == null) Instance = this;
        Logger = base.Logger;

        ConfigHandler.Init(Config);
        OxydeShipNetwork.Init();
        harmony.PatchAll();

        // The flare patch is applied by hand only when that plugin is loaded, because its target
        // method is found by name at runtime. FlaregunOxydeNerfPatch has no HarmonyPatch
        // attribute, so PatchAll above leaves it out.
        if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("HQ_Team.LethalThingsReloaded.Internals"))
        {
            harmony.Patch(
                original:AccessTools.Method("LethalThings.MonoBehaviours.FlareController:OnNetworkSpawn"),
                prefix:new HarmonyMethod(typeof(FlaregunOxydeNerfPatch), nameof(FlaregunOxydeNerfPatch.Prefix))
            );
            Logger.LogInfo("LethalThings detected! Flare duration patch enabled.");
        }

        Logger.LogInfo("Plugin is loaded!");
    }

    /// <summary>
    /// Pays out coinsPerKill once per victim per game. HashSet.Add returns false for a client id
    /// that is already recorded, so a repeated report for the same player adds no more money. It
    /// returns early on non-servers, and nothing is paid when the setting is zero or negative.
    /// </summary>
    internal static void RegisterDebtCollectorKill(PlayerControllerB player)
    {
        if (!NetworkManager.Singleton.IsServer) return;

        if (!DebtCollectorVictims.Add(player.playerClientId)) return;

        MoneyCounter counter = NetworkSingleton<MoneyCounter>.Instance;
        if (counter != null && ConfigHandler.coinsPerKill.Value > 0)
        {
            counter.AddMoney(ConfigHandler.coinsPerKill.Value);
        }
    }
    
    /// <summary>
    /// Replaces the crashing ship's OnNetworkSpawn on every peer, so the original method never
    /// runs.
    /// </summary>
    [HarmonyPatch(typeof(OxydeCrashingShip), nameof(OxydeCrashingShip.OnNetworkSpawn))]
    internal static class OxydeCrashingShipSpawnPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(OxydeCrashingShip __instance)
        {
            bool oxydeUnlocked = false;
            
            // The flag is set when the moon entry is missing, when its purchase check returns
            // Success, or when it returns Hidden. If TryGetValue fails, the left operand is
            // already true, so the right side that reads info is never evaluated.
            if (
                !(LethalContent.Moons.TryGetValue(CodeRebirthMoonKeys.Oxyde, out DawnMoonInfo info)
                && info.DawnPurchaseInfo.PurchasePredicate.CanPurchase() != TerminalPurchaseResult.Success())
                ||
                info.DawnPurchaseInfo.PurchasePredicate.CanPurchase() == TerminalPurchaseResult.Hidden()
            )
            {
                oxydeUnlocked = true;
            }
            
            System.Random random = new System.Random(StartOfRound.Instance.randomMapSeed);
            if (__instance.IsServer)
            {
                // Seeded with the map seed, so every round on the same seed gives the same roll.
                // For example, with chanceToDespawn at 25 the ship is removed only if the first
                // draw times 100 is below 25. Only the server rolls, and Despawn(true) also
                // destroys the object.
                if (oxydeUnlocked && random.NextDouble() * 100 < ConfigHandler.chanceToDespawn.Value)
                {
                    __instance.NetworkObject.Despawn(true);
                    return false;
                }
            }
            
            Vector3 original = __instance.transform.position;
            
            if (__instance.IsServer)
            {
                // The real position is stored and broadcast before the ship is moved, so both the
                // impact postfix and the clients' tablet checks can use it.
                TargetPositions[__instance] = original;
                OxydeShipNetwork.SendShipPosition(__instance.NetworkObjectId, original);
            }
            
            // Every peer parks the ship far out of sight. Clients stop here, and only the server
            // drives the delayed crash.
            __instance.transform.position = new Vector3(9999f, 9999f, 9999f);
            if (!__instance.IsServer) return false;
            
            // The delay is lerped between the min and max wait times. The lerp factor is the next
            // draw of the generator seeded with the map seed, after the despawn roll above when
            // that ran. For example, with min 10, max 30 and a draw of 0.25, the crash coroutine
            // starts after 15 seconds, aimed at the original position.
            __instance.StartCoroutine(__instance.WaitToDoYourThing(original, Mathf.Lerp(ConfigHandler.shipWaitTimeMin.Value, ConfigHandler.shipWaitTimeMax.Value, (float) random.NextDouble())));
            Logger.LogDebug($"Ship spawned at {original}");
            return false;
        }
    }

    [HarmonyPatch(typeof(OxydeCrashingShip), nameof(OxydeCrashingShip.OnImpact))]
    internal static class OxydeCrashingShipImpactPatch
    {
        [HarmonyPostfix]
        private static void Postfix(OxydeCrashingShip __instance)
        {
            if (!__instance.IsServer) return;
            Vector3 crashedPos = __instance.transform.position;
            Vector3 targetPos;
            
            if (TargetPositions.Remove(__instance, out Vector3 target))
            {
                targetPos = target;
            }
            else
            {
                targetPos = crashedPos;
            }
            Logger.LogDebug($"Ship crashed at {crashedPos}");
            Logger.LogDebug($"Ship target was {targetPos}");
            
            bool oxydeUnlocked = false;

            // Same condition as in the spawn prefix: true when the moon entry is missing, or when
            // its purchase check returns Success or Hidden.
            if (
                !(LethalContent.Moons.TryGetValue(CodeRebirthMoonKeys.Oxyde, out DawnMoonInfo info)
                && info.DawnPurchaseInfo.PurchasePredicate.CanPurchase() != TerminalPurchaseResult.Success())
                ||
                info.DawnPurchaseInfo.PurchasePredicate.CanPurchase() == TerminalPurchaseResult.Hidden()
            )
            {
                oxydeUnlocked = true;
            }
            
            // Scrap spawns when scrap is enabled and either the flag above is set or the
            // first-crash option allows it.
            if (ConfigHandler.shouldSpawnScrap.Value)
            {
                if (oxydeUnlocked || ConfigHandler.shouldSpawnScrapOnFirstCrash.Value)
                {
                    SpawnLevelScrap(targetPos);
                }
            }
            
            if (ConfigHandler.shouldSpawnMasked.Value)
            {
                // Masked use the same gate as scrap, with their own on/off and first-crash
                // options.
                if (!oxydeUnlocked && !ConfigHandler.shouldSpawnMaskedOnFirstCrash.Value)
                    return;

                SpawnMasked(targetPos);
            }
        }
        
        /// <summary>
        /// Searches all child audio sources, including inactive ones, and silences each one named
        /// ShipAlarm in three ways: it stops playback, mutes it and disables the component. A ship
        /// with several matching sources has all of them silenced.
        /// </summary>
        public static void StopAlarm(OxydeCrashingShip shipRef)
        {
            foreach (AudioSource source in shipRef.GetComponentsInChildren<AudioSource>(true))
            {
                if (source.name != "ShipAlarm") continue;
                
                source.Stop();
                source.mute = true;
                source.enabled = false;
                Logger.LogInfo("Ship alarm muted!");
            }
        }

        /// <summary>
        /// Builds a filtered pool from the current level's scrap and spawns a seeded number of
        /// items in a ring around the given position. Config names are trimmed and lowercased and
        /// compared with lowercased item names. For example, "Gold bar, Clock" becomes "gold bar"
        /// and "clock". Entries with rarity 0 or less, or with no item, are skipped in both modes.
        /// </summary>
        private static void SpawnLevelScrap(Vector3 spawnPosition)
        {
            string[] scrapItemList = ConfigHandler.scrapItemList.Value.Split(',')
                .Select(s => s.Trim().ToLowerInvariant())
                .ToArray();
            bool scrapUseWhitelist = ConfigHandler.scrapUseWhitelist.Value;
            List<SpawnableItemWithRarity> finalScrapPlanetList = new List<SpawnableItemWithRarity>();
            
            foreach (SpawnableItemWithRarity item in RoundManager.Instance.currentLevel.spawnableScrap)
            {
                if (item.rarity <= 0 || item.spawnableItem == null)
                    continue;

                string name = item.spawnableItem.itemName.ToLowerInvariant();

                // In blacklist mode, an item is kept when its name is not listed. In whitelist
                // mode, it is kept only when listed. The continue stops a blacklist-kept item from
                // reaching the whitelist check.
                if (!scrapUseWhitelist && !scrapItemList.Contains(name))
                {
                    finalScrapPlanetList.Add(item);
                    continue;
                }

                if (scrapUseWhitelist && scrapItemList.Contains(name))
                {
                    finalScrapPlanetList.Add(item);
                }
            }

            if (finalScrapPlanetList.Count == 0)
            {
                Logger.LogWarning("WARNING: No scrap available after applying blacklist/whitelist filters :c or the level has no scrap???");
                return;
            }
            
            System.Random random = new System.Random(StartOfRound.Instance.randomMapSeed);
            // The upper bound of Next is exclusive, so the +1 makes scrapMax reachable. For
            // example, min 3 and max 5 gives 3, 4 or 5 items.
            int amount = random.Next(ConfigHandler.scrapMin.Value, ConfigHandler.scrapMax.Value + 1);
            Logger.LogDebug($"Ship spawning {amount} scrap.");
            
            for (int i = 0; i < amount; i++)
            {
                SpawnableItemWithRarity chosen = random.NextItem(finalScrapPlanetList);
                Item scrapItem = chosen.spawnableItem;
                
                if (scrapItem == null || scrapItem.spawnPrefab == null)
                    continue;

                // A uniform angle and a lerped radius place each item on a ring between the
                // minimum and maximum distances, lifted 1 unit above the target.
                float angle = (float)(random.NextDouble() * Mathf.PI * 2d);
                float distance = Mathf.Lerp(ConfigHandler.scrapDistanceMin.Value, ConfigHandler.scrapDistanceMax.Value, (float)random.NextDouble());

                Vector3 offset = new Vector3(
                    Mathf.Cos(angle) * distance,
                    1,
                    Mathf.Sin(angle) * distance
                );

                Vector3 spawnPos = spawnPosition + offset;
                Vector3 finalPos = spawnPos;

                // The ray starts 1 unit higher still and looks down 100 units for ground, ignoring
                // triggers. On a hit, the item rests on the surface, raised by its own vertical
                // offset. On a miss, it keeps the unsnapped position.
                if (Physics.Raycast(spawnPos + Vector3.up * 1f, Vector3.down, out RaycastHit hit, 100f, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                {
                    finalPos = hit.point + Vector3.up * scrapItem.verticalOffset;
                }

                GameObject spawned = UnityEngine.Object.Instantiate(scrapItem.spawnPrefab, finalPos, Quaternion.identity);
                GrabbableObject grabbable = spawned.GetComponent<GrabbableObject>();
                
                // Prefabs without a GrabbableObject or NetworkObject cannot be networked scrap, so
                // they are destroyed locally and the loop moves on. That slot is simply lost, not
                // retried.
                if (grabbable == null)
                {
                    Logger.LogWarning($"Ship spawned {scrapItem.name}, but it has no GrabbableObject component so its being killed");
                    UnityEngine.Object.Destroy(spawned);
                    continue;
                }

                NetworkObject netObj = grabbable.NetworkObject;
                if (netObj == null)
                {
                    Logger.LogWarning($"Ship spawned {scrapItem.name}, but it has no NetworkObject so its being killed");
                    UnityEngine.Object.Destroy(spawned);
                    continue;
                }
                // Spawn(false) means the object is not destroyed with the scene.
                netObj.Spawn(false);

                // The value is lerped between the item's min and max values, scaled by the round
                // multiplier and the config multiplier, then truncated. For example, min 40, max
                // 80, draw 0.5, round multiplier 0.4 and config 1.5 give 60 × 0.4 × 1.5 = 36.
                int scrapValue = (int)(Mathf.Lerp(scrapItem.minValue, scrapItem.maxValue, (float)random.NextDouble())
                                  * RoundManager.Instance.scrapValueMultiplier
                                  * ConfigHandler.scrapValueMultiplier.Value);
                
                // Sends the raw ring position and the ground position together with the resting
                // rotation and value through the CodeRebirth RPC.
                CodeRebirthUtils.Instance.SyncScanNodeParentRotationsAndFallRpc(
                    new NetworkBehaviourReference(grabbable),
                    spawnPos,
                    finalPos,
                    Quaternion.Euler(scrapItem.restingRotation),
                    scrapValue
                );
            }
        }
        
        private static void SpawnMasked(Vector3 spawnPosition)
        {
            if (!StartOfRound.Instance.IsServer) return; //Host Exclusive

            EnemyType maskedEnemy = null;
            // Looks up the Masked type by exact name in the current level's enemy list. If the
            // level does not list it, nothing spawns.
            foreach (SpawnableEnemyWithRarity enemy in RoundManager.Instance.currentLevel.Enemies)
            {
                if (enemy.enemyType.enemyName == "Masked")
                {
                    maskedEnemy = enemy.enemyType;
                    break;
                }
            }

            if (maskedEnemy == null)
            {
                Logger.LogWarning("Could not find Masked EnemyType??");
                return;
            }
            
            System.Random random = new System.Random(StartOfRound.Instance.randomMapSeed);
            // The count scales with every living or dead player after the first. For example,
            // maskedMin 2, minMaskedPerPlayer 1 and four players give minCount 2 + 1 × 3 = 5. The
            // max is clamped between minCount and maskedCap, and Next's exclusive bound gets +1 so
            // that max is reachable. The min is capped by maskedCap first, so a min above the cap
            // cannot make the clamp throw.
            int joinedPlayers = StartOfRound.Instance.allPlayerScripts.Count(p => p.isPlayerControlled || p.isPlayerDead) - 1;
            int extraMaskedMin = ConfigHandler.minMaskedPerPlayer.Value * joinedPlayers;
            int extraMaskedMax = ConfigHandler.maxMaskedPerPlayer.Value * joinedPlayers;
            int minCount = Math.Min(ConfigHandler.maskedMin.Value + extraMaskedMin, ConfigHandler.maskedCap.Value);
            int maxCount = Math.Clamp(ConfigHandler.maskedMax.Value + extraMaskedMax, minCount, ConfigHandler.maskedCap.Value);
            int count = random.Next(minCount, maxCount + 1);
            Logger.LogDebug($"Ship spawning {count} Masked.");

            for (int i = 0; i < count; i++)
            {
                // Same ring placement as scrap, but 2 units up. The ray starts from that point,
                // and the enemy is placed directly on the hit point.
                float angle = (float)(random.NextDouble() * Mathf.PI * 2d);
                float distance = Mathf.Lerp(ConfigHandler.maskedDistanceMin.Value, ConfigHandler.maskedDistanceMax.Value, (float)random.NextDouble());

                Vector3 offset = new Vector3(
                    Mathf.Cos(angle) * distance,
                    2f,
                    Mathf.Sin(angle) * distance
                );

                Vector3 spawnPos = spawnPosition + offset;

                if (Physics.Raycast(spawnPos, Vector3.down, out RaycastHit hit, 100f, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                {
                    spawnPos = hit.point;
                }

                GameObject maskedObject = UnityEngine.Object.Instantiate(maskedEnemy.enemyPrefab, spawnPos, Quaternion.identity);

                NetworkObject netObject = maskedObject.GetComponent<NetworkObject>();
                if (netObject == null)
                {
                    Logger.LogWarning("Masked prefab has no NetworkObject??");
                    UnityEngine.Object.Destroy(maskedObject);
                    continue;
                }
                // Spawn(true) ties the enemy to the scene, so it is destroyed when the scene
                // unloads.
                netObject.Spawn(true);
            }
        }
    }
    
    [HarmonyPatch(typeof(GrabbableObject), "GrabItem")]
    public static class OxydeTabletGrabPatch
    {
        /// <summary>
        /// Ships whose shared position lies farther than this from the tablet are ignored.
        /// </summary>
        const float ShipSearchRange = 30f;

        /// <summary>
        /// Runs after an item is grabbed. Only the client of the player now holding an item named
        /// Oxyde Tablet goes on. It picks the nearest shared ship position within range and asks
        /// the network layer to mute it. Because the comparison is &lt;=, a later ship at exactly
        /// the same distance replaces an earlier one.
        /// </summary>
        public static void Postfix(GrabbableObject __instance)
        {
            if (!ConfigHandler.muteShipOnTabletCollection.Value) return;
            if (__instance.itemProperties == null) return;
            if (__instance.itemProperties.itemName != "Oxyde Tablet") return;
            if (__instance.playerHeldBy == null) return;
            if (!__instance.playerHeldBy.IsLocalPlayer()) return;
            
            Logger.LogDebug("Oxyde Tablet detected!");

            Vector3 tabletPos = __instance.transform.position;

            ulong closestShipId = 0;
            bool found = false;
            float closestShipDistance = ShipSearchRange;

            foreach (KeyValuePair<ulong, Vector3> ship in OxydeShipNetwork.ShipPositions)
            {
                float distance = Vector3.Distance(tabletPos, ship.Value);
                if (distance <= closestShipDistance)
                {
                    closestShipDistance = distance;
                    closestShipId = ship.Key;
                    found = true;
                }
            }
            
            if (found)
            {
                OxydeShipNetwork.SendMuteShip(closestShipId);
                Logger.LogInfo($"Oxyde Tablet picked up near ship. Distance from ship: {closestShipDistance}");
            }
            else
            {
                Logger.LogDebug("Oxyde Tablet was picked up, but no ship was found nearby :c");
            }
        }
    }
    
    [HarmonyPatch(typeof(Guillotine), nameof(Guillotine.PseudoKillPlayerServerRpc))]
    public static class GuillotineKillPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(PlayerControllerReference playerControllerReference)
        {
            if (!ConfigHandler.mistressAlwaysKill.Value) return true;
            if (!NetworkManager.Singleton.IsServer) return true;

            PlayerControllerB player = playerControllerReference;
            if (player == null) return false;

            OxydeShipNetwork.SendMistressKill(player.playerClientId);

            return false;
        }
    }

    [HarmonyPatch(typeof(HauntedTeddyBear), "get_SpawnChance")]
    public static class HauntedTeddyBearPatch
    {
        [HarmonyPostfix]
        private static void Postfix(ref float __result)
        {
            // When killEugene is set, the spawn-chance getter reports -1 whatever it computed.
            if (ConfigHandler.killEugene.Value)
            {
                __result = -1f;
            }
        }
    }
    
    [HarmonyPatch(typeof(MoneyCounter), "CalculateCoinPenalty")]
    public static class MoneyCounterPenaltyPatch
    {
        [HarmonyPostfix]
        private static void Postfix(MoneyCounter __instance, int playersDead)
        {
            if (!ConfigHandler.debtOnAnyPenalty.Value) return;
            if (!NetworkManager.Singleton.IsServer) return;
            if (playersDead <= 0) return;

            int totalPlayers = StartOfRound.Instance.allPlayerScripts.Count(x => x.isPlayerControlled || x.isPlayerDead);

            if (playersDead >= totalPlayers && ConfigHandler.noExtraDebtOnWipe.Value)
                return;

            int dead = playersDead - DebtCollectorVictims.Count;

            if (dead <= 0) return;

            __instance.RemoveMoney(dead * ConfigHandler.penaltyPerPlayer.Value);
        }
    }
    
    [HarmonyPatch(typeof(MoneyCounter), "RemoveMoney")]
    internal static class MoneyCounterRemoveShieldPatch
    {
        [HarmonyPrefix]
        private static void Prefix()
        {
            if (!NetworkManager.Singleton.IsServer) return;
            if (!ConfigHandler.noDebtShield.Value) return;

            NamespacedKey key = NamespacedKey.From("code_rebirth", "went_to_debt_once");
            DawnLib.GetCurrentSave()?.Set(key, true);
        }
    }
    
    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.StartGame))]
    internal static class ResetDebtCollectorVictimsPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            // Runs after StartGame so that kills from the last game do not lower the next game's
            // penalty.
            DebtCollectorVictims.Clear();
        }
    }

    [HarmonyPatch(typeof(DebtCollector), nameof(DebtCollector.KillTargetPlayer))]
    internal static class DebtCollectorKillPatch
    {
        [HarmonyPrefix]
        private static void Prefix(DebtCollector __instance, out PlayerControllerB __state)
        {
            // The target is captured before the original runs, because the original may change
            // targetPlayer. Harmony passes it to the postfix through __state.
            __state = __instance.targetPlayer;
        }

        [HarmonyPostfix]
        private static void Postfix(PlayerControllerB __state)
        {
            // Only the client that owns the target reports the death, and only if the kill
            // actually left the player dead.
            if (__state == null || !__state.IsLocalPlayer()) return;
            if (!__state.isPlayerDead) return;
            
            OxydeShipNetwork.SendDebtCollectorKill(__state.playerClientId);
        }
    }
    
    [HarmonyPatch(typeof(DebtCollector), "DoSlashAttack")]
    internal static class DebtCollectorSlashPatch
    {
        /// <summary>
        /// Records the local player only if alive before the slash. After the slash, any recorded
        /// player now dead is reported. This way a slash kill is reported once, by the victim's own
        /// client, and players who were already dead are left out.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(out HashSet<ulong> __state)
        {
            __state = new HashSet<ulong>();

            foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
            {
                if (p == null || !p.IsLocalPlayer()) continue;
                if (p.isPlayerDead) continue;

                __state.Add(p.playerClientId);
            }
        }

        [HarmonyPostfix]
        private static void Postfix(HashSet<ulong> __state)
        {
            foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
            {
                if (p == null || !p.IsLocalPlayer()) continue;
                if (!__state.Contains(p.playerClientId)) continue;
                if (!p.isPlayerDead) continue;
                OxydeShipNetwork.SendDebtCollectorKill(p.playerClientId);
            }
        }
    }
    
    [HarmonyPatch(typeof(Merchant), nameof(Merchant.Steal))]
    internal static class MerchantStealPatch
    {
        /// <summary>
        /// Fully replaces Steal: it locks every item on sale, disables the bugle boy, closes the
        /// tip pad and plays the steal animation on every peer. Only the server charges the scaled
        /// price. RoundToInt rounds .5 to even, so for example 75 × 0.5 = 37.5 charges 38, and 120
        /// × 1.5 charges 180.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(Merchant __instance, int priceOfStolenItem, Dictionary<GrabbableObject, int> ___itemsOnSale)
        {
            foreach (GrabbableObject grabbableObject in ___itemsOnSale.Keys)
            {
                grabbableObject.grabbable = false;
            }
            __instance.bugleBoy.DisableSelf();
            __instance.tipPad.CloseDonations();
            __instance.merchantAnimator.SetTrigger("steal");

            if (__instance.IsServer)
            {
                int adjusted = Mathf.RoundToInt(priceOfStolenItem * ConfigHandler.merchantStealMultiplier.Value);
                NetworkSingleton<MoneyCounter>.Instance.RemoveMoney(adjusted);
            }
                
            return false;
        }
    }
    
    [HarmonyPatch(typeof(MerchantTipPad), nameof(MerchantTipPad.GetTippedAmount))]
    internal static class MerchantTippingPatch
    {
        [HarmonyPostfix]
        private static void Postfix(ref float __result)
        {
            // The tip result is scaled by (divisor − 1) / 0.3. For example, a divisor of 4
            // multiplies the tip by 10, and a divisor of 1 makes it 0.
            float divisor = ConfigHandler.maxTipDivisor.Value;
            
            __result *= (divisor - 1f) / 0.3f;
        }
    }

    [HarmonyPatch(typeof(RabbitMagician), nameof(RabbitMagician.KillAndSwitchTargetServerRpc))]
    internal static class RabbitDistancePatch
    {
        [HarmonyPrefix]
        private static bool Prefix(RabbitMagician __instance, PlayerControllerReference player)
        {
            if (ConfigHandler.rabbitDistanceLimit.Value <= 0f)
                return true;

            PlayerControllerB target = player;
            if (target == null || __instance.targetPlayer == null) return true;

            float dist = Vector3.Distance(target.transform.position, __instance.targetPlayer.transform.position);

            if (dist <= ConfigHandler.rabbitDistanceLimit.Value)
                return true;

            __instance.SwitchToBehaviourStateOnLocalClient((int)RabbitMagician.RabbitMagicianState.EnteringHole);
            return false;
        }
    }

    internal static class FlaregunOxydeNerfPatch
    {
        /// <summary>
        /// Applied only through the manual patch in Awake. When the option is above 0, on the
        /// server, on a level whose name contains Oxyde, it overwrites the flare's private
        /// flareDuration field before OnNetworkSpawn reads it. The field is found by reflection, so
        /// if the type has no such field, nothing happens.
        /// </summary>
        internal static void Prefix(object __instance)
        {
            if (ConfigHandler.oxydeFlareDuration.Value <= 0f) return;
            if (!NetworkManager.Singleton.IsServer) return;
            if (RoundManager.Instance?.currentLevel?.PlanetName?.Contains("Oxyde") != true) return;

            FieldInfo fieldInfo = AccessTools.Field(__instance.GetType(), "flareDuration");
            fieldInfo?.SetValue(__instance, ConfigHandler.oxydeFlareDuration.Value);
        }
    }
    
    [HarmonyPatch(typeof(NetworkObject), nameof(NetworkObject.Spawn))]
    internal static class OxydeNukeItemSpawnsPatch
    {
        /// <summary>
        /// Item names removed when they spawn outside the ship on Oxyde during the ship phase. The
        /// set uses ordinal case-insensitive matching, so "clock" and "Clock" both match.
        /// </summary>
        private static readonly HashSet<string> BlockedItems = new(StringComparer.OrdinalIgnoreCase)
        {
            "Jetpack",
            "Spray paint",
            "Skull",
            "Clock",
            "Remote Detonator",
            "Yield sign",
            "Nitroglycerin Crate",
            "Lockpicker",
            "Flashlight",
            "Zap gun",
            "Pro-flashlight",
            "Extension ladder",
            "Ammo",
            "Mole Digger",
            "Clown horn",
            "Magic 7 ball",
            "Key",
            "Stun grenade"
        };

        /// <summary>
        /// Merchant barrels seen spawning in the same conditions. Items a barrel currently holds
        /// are spared from removal.
        /// </summary>
        private static readonly HashSet<MerchantBarrel> BarrelRefs = new();

        [HarmonyPostfix]
        private static void Postfix(NetworkObject __instance)
        {
            if (!ConfigHandler.oxydeDeleteSpawnedGear.Value) return;
            if (!NetworkManager.Singleton.IsServer) return;
            if (StartOfRound.Instance == null) return;
            if (!StartOfRound.Instance.inShipPhase) return;
            if (RoundManager.Instance?.currentLevel?.PlanetName?.Contains("Oxyde") != true) return;

            if (__instance.TryGetComponent(out MerchantBarrel barrel))
            {
                BarrelRefs.Add(barrel);
                return;
            }

            if (ConfigHandler.oxydeDontDeleteOnDeadline.Value)
            {
                if (TimeOfDay.Instance == null) return;
                if (TimeOfDay.Instance.daysUntilDeadline == 0) return;
            }

            GrabbableObject item = __instance.GetComponent<GrabbableObject>();
            if (item?.itemProperties == null) return;
            // Items already inside the ship room or elevator are kept. Only blocked names are
            // queued for removal.
            if (item.isInShipRoom || item.isInElevator) return;
            if (!BlockedItems.Contains(item.itemProperties.itemName)) return;

            // The removal is deferred to a coroutine on the plugin instance, so the decision is
            // made a frame after the spawn.
            Instance.StartCoroutine(RemoveItem(__instance, item));
        }

        private static IEnumerator RemoveItem(NetworkObject networkObject, GrabbableObject item)
        {
            // Waits one frame, so a barrel's currentlySpawnedGrabbableObject, if it is set after
            // the Spawn call, is visible to the check below. It then re-checks that the object
            // still exists and is spawned, and that this is still the server.
            yield return null;

            if (networkObject == null || !networkObject.IsSpawned) yield break;
            if (!NetworkManager.Singleton.IsServer) yield break;
            if (item == null) yield break;

            // Destroyed or despawned barrels are pruned first, so the loop only compares against
            // live ones.
            BarrelRefs.RemoveWhere(barrel => barrel == null || !barrel.IsSpawned);

            foreach (MerchantBarrel barrel in BarrelRefs)
            {
                if (barrel.currentlySpawnedGrabbableObject == item)
                    yield break;
            }

            Logger.LogInfo("Removing item that spawned on Oxyde: " + networkObject.name);
            networkObject.Despawn(true);
        }
    }
    
    [HarmonyPatch(typeof(Merchant), "Start")]
    internal static class MerchantAnimationSpeedPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Merchant __instance)
        {
            if (__instance.merchantAnimator == null) return;

            // Sets the merchant's whole animator speed once at Start. The purchase patch below
            // divides its wait by this same speed.
            __instance.merchantAnimator.speed = ConfigHandler.merchantSpeedMultiplier.Value;
        }
    }

    [HarmonyPatch(typeof(Merchant), nameof(Merchant.PayUpBoy))]
    internal static class MerchantPurchaseSpeedPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(Merchant __instance, int itemCost, Dictionary<GrabbableObject, int> ___itemsOnSale, ref IEnumerator __result)
        {
            __result = FasterBuy(__instance, itemCost, ___itemsOnSale);
            return false;
        }

        /// <summary>
        /// The server charges the cost, and every peer refreshes the tooltips on items for sale and
        /// locks them. The items unlock once the purchase clip has played at the animator's speed.
        /// For example, a 3-second clip at speed 2 waits 1.5 seconds.
        /// </summary>
        private static IEnumerator FasterBuy(Merchant merchant, int itemCost, Dictionary<GrabbableObject, int> itemsOnSale)
        {
            if (merchant.IsServer)
            {
                NetworkSingleton<MoneyCounter>.Instance.RemoveMoney(itemCost);
            }

            foreach (KeyValuePair<GrabbableObject, int> item in itemsOnSale)
            {
                if (item.Key != null)
                {
                    merchant.SetupGrabbableTooltip(item.Key, item.Value);
                }
            }

            foreach (GrabbableObject grabbable in itemsOnSale.Keys)
            {
                if (grabbable != null)
                {
                    grabbable.grabbable = false;
                }
            }

            merchant.merchantAnimator.SetTrigger("purchase");

            float animSpeed = merchant.merchantAnimator.speed;
            yield return new WaitForSeconds(merchant.PurchaseAnimation.length / animSpeed);

            foreach (GrabbableObject grabbable in itemsOnSale.Keys)
            {
                if (grabbable != null)
                {
                    grabbable.grabbable = true;
                }
            }
        }
    }

    [HarmonyPatch(typeof(CompactorToby), nameof(CompactorToby.CompactorInteract))]
    internal static class CompactorInteractionPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(CompactorToby __instance, PlayerControllerB player)
        {
            if (!ConfigHandler.preventDuplicateCubes.Value) return true;
            if (__instance.compacting) return false;
            if (!player.IsLocalPlayer()) return false;
            
            int totalValue = 0;
            bool fast = true;
            // Adds up the scrap value of every non-held child item. Fast stays true only if every
            // counted item's name contains Shredded Scraps, so a single other item turns it off.
            // An empty compactor leaves fast true, but its total of 0 hits the error path.
            foreach (GrabbableObject item in __instance.transform.GetComponentsInChildren<GrabbableObject>())
            {
                if (item == null || item.isHeld) continue;
                if (item.itemProperties == null) continue;

                totalValue += item.scrapValue;
                if (!item.itemProperties.itemName.Contains("Shredded Scraps"))
                {
                    fast = false;
                }
            }

            if (totalValue <= 0)
            {
                __instance.ErrorSoundServerRpc();
                return false;
            }

            // A zero position, value 0 and a null player are sent. The server prefix below
            // replaces them with values it computes itself.
            __instance.TryCompactItemServerRpc(Vector3.zero, 0, null, fast);
            return false;
        }
    }
    
    [HarmonyPatch(typeof(CompactorToby), nameof(CompactorToby.CompactProcess))]
    internal static class AntiDuplicateCubePatch
    {
        /// <summary>
        /// Compactors whose compaction coroutine is currently running on the server. A second
        /// CompactProcess for the same compactor while it is in here gets an empty coroutine
        /// instead.
        /// </summary>
        private static readonly HashSet<CompactorToby> ActiveCompactors = new HashSet<CompactorToby>();
        
        [HarmonyPrefix]
        private static bool Prefix(
            CompactorToby __instance,
            ref Vector3 randomPosition,
            ref int value,
            PlayerControllerReference deadPlayer,
            ref bool fast,
            ref IEnumerator __result,
            out bool __state)
        {
            __state = false;
            if (!ConfigHandler.preventDuplicateCubes.Value) return true;
            if (!__instance.IsServer) return true;

            // Destroyed compactors compare equal to null through Unity's equality, so they are
            // dropped before the duplicate check.
            ActiveCompactors.RemoveWhere(x => x == null);

            if (ActiveCompactors.Contains(__instance))
            {
                Logger.LogWarning("Blocked a duplicate compactor attempt");
                __result = Break();
                return false;
            }

            // Without a dead player, the item-based arguments are rebuilt from the children that
            // are actually spawned. The recomputed value, fast flag and a random item's position
            // overwrite what the caller sent.
            if (deadPlayer == null)
            {
                List<GrabbableObject> validItems = new List<GrabbableObject>();

                value = 0;
                fast = true;
                foreach (GrabbableObject item in __instance.transform.GetComponentsInChildren<GrabbableObject>())
                {
                    if (item == null || item.isHeld) continue;
                    if (item.itemProperties == null) continue;
                    if (item.NetworkObject == null || !item.NetworkObject.IsSpawned) continue;

                    validItems.Add(item);
                    value += item.scrapValue;
                    if (!item.itemProperties.itemName.Contains("Shredded Scraps"))
                    {
                        fast = false;
                    }
                }

                // With nothing valuable to compact, the clients are told compacting stopped, the
                // error sound plays and an empty coroutine is returned.
                if (value <= 0 || validItems.Count == 0)
                {
                    __instance.StartOrStopCompactingClientRpc(false, false);
                    __instance.ErrorSoundServerRpc();
                    __result = Break();
                    return false;
                }

                randomPosition = validItems[UnityEngine.Random.Range(0, validItems.Count)].transform.position;
                
                // The compactor is marked active and the counted items are despawned before the
                // original coroutine starts. A second request arriving during the compaction
                // therefore finds both the compactor blocked and the items already gone.
                ActiveCompactors.Add(__instance);
                
                foreach (GrabbableObject item in validItems)
                {
                    item.NetworkObject.Despawn(true);
                }

                Logger.LogInfo($"Compacting {validItems.Count} items worth {value}.");
            }
            else
            {
                // A compaction for a dead player keeps the caller's arguments but is still
                // tracked, so it blocks duplicates too.
                ActiveCompactors.Add(__instance);
            }

            __state = true;
            return true;
        }

        [HarmonyPostfix]
        private static void Postfix(CompactorToby __instance, bool __state, ref IEnumerator __result)
        {
            // Only calls the prefix marked for tracking are wrapped. The others keep the coroutine
            // they returned, including the empty Break one.
            if (!__state) return;
            
            __result = HandleCompaction(__instance, __result);
        }
        
        /// <summary>
        /// Replays the original coroutine step by step. The finally block frees the compactor when
        /// the coroutine finishes, throws, or is disposed.
        /// </summary>
        private static IEnumerator HandleCompaction(CompactorToby compactor, IEnumerator original)
        {
            try
            {
                while (original.MoveNext())
                {
                    yield return original.Current;
                }
            }
            finally
            {
                ActiveCompactors.Remove(compactor);
            }
        }

        private static IEnumerator Break()
        {
            yield break;
        }
    }
    
    [HarmonyPatch(typeof(MarrowSplitter), "DoHitStuff")]
    internal static class MarrowSplitterExploitPatch
    {
        [HarmonyPrefix]
        private static void Prefix(ref int ____increaseAmount, out int __state)
        {
            __state = ____increaseAmount;

            if (
                (ConfigHandler.preventBloodInOrbit.Value && StartOfRound.Instance.inShipPhase)
                || (ConfigHandler.preventBloodInCompanyMoons.Value && (
                    RoundManager.Instance?.currentLevel?.PlanetName?.Contains("Gordion") == true
                    || RoundManager.Instance?.currentLevel?.PlanetName?.Contains("Galetry") == true
                    || RoundManager.Instance?.currentLevel?.PlanetName?.Contains("Oxyde") == true))
            )
            {
                ____increaseAmount = 0;
            }
        }

        [HarmonyPostfix]
        private static void Postfix(ref int ____increaseAmount, int __state)
        {
            ____increaseAmount = __state;
        }
    }
}
