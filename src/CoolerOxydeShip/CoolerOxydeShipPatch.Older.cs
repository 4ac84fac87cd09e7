/*
 * Extends CodeRebirth's Oxyde content with Harmony patches that are applied when the plugin wakes.
 * On spawn, the crashing ship is hidden. The server keeps its intended position in TargetPositions
 * and sends it to clients. After impact, the server spawns filtered level scrap and Masked around
 * that kept position. Debt collector kills are reported through OxydeShipNetwork, recorded once
 * per player in DebtCollectorVictims until the next game start, and subtracted from the death
 * penalty. Other patches retune the merchant, rabbit, guillotine, tipping, flares, compactor,
 * marrow splitter and item spawns on Oxyde, and many of them act only on the server or behind a
 * ConfigHandler switch.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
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
using Random = System.Random;

namespace CoolerOxydeShip
{
    /// <summary>
    /// Hard dependencies make BepInEx refuse to load this plugin unless both named plugins are
    /// present.
    /// </summary>
    [BepInDependency("LethalNetworkAPI", DependencyFlags.HardDependency)]
    [BepInDependency("CodeRebirth", DependencyFlags.HardDependency)]
    [BepInPlugin("VelneVex.CoolerOxydeShip", "CoolerOxydeShip", "0.0.9")]
    public class CoolerOxydeShipPatch : BaseUnityPlugin
    {
        public static ManualLogSource Logger;
        /// <summary>
        /// Set once in Awake and used by the static patch classes, which cannot start coroutines on
        /// their own.
        /// </summary>
        public static CoolerOxydeShipPatch Instance;
        private Harmony harmony = new("VelneVex.CoolerOxydeShip");
        /// <summary>
        /// Written only on the server when a ship spawns and removed when that ship impacts, so
        /// each entry lives for one crash.
        /// </summary>
        internal static readonly Dictionary<OxydeCrashingShip, Vector3> TargetPositions = new();
        /// <summary>
        /// Holds client ids credited for a debt collector death. A HashSet keeps duplicate reports
        /// from counting twice. StartGame clears it, and the penalty patch subtracts its size.
        /// </summary>
        internal static readonly HashSet<ulong> DebtCollectorVictims = new();

        private void Awake()
        {
            // Only the first instance is kept, so later copies still patch but never replace the
            // reference that coroutines run on.
            if (Instance == null) Instance = this;

            Logger = base.Logger;
            // Config must be bound before patching, because the patch bodies read ConfigHandler
            // values as soon as the game calls them.
            ConfigHandler.Init(Config);
            OxydeShipNetwork.Init();

            // PatchAll applies every nested class marked with HarmonyPatch. FlaregunOxydeNerfPatch
            // has no such attribute and is patched by hand below.
            harmony.PatchAll();

            // The flare patch targets a type from an optional plugin, so it is looked up by name
            // only when that plugin is loaded. This keeps a missing assembly from breaking
            // PatchAll.
            if (Chainloader.PluginInfos.ContainsKey("HQ_Team.LethalThingsReloaded.Internals"))
            {
                harmony.Patch(
                    AccessTools.Method("LethalThings.MonoBehaviours.FlareController:OnNetworkSpawn"),
                    prefix: new HarmonyMethod(typeof(FlaregunOxydeNerfPatch), "Prefix")
                );
                Logger.LogInfo("LethalThings detected! Flare duration patch enabled.");
            }

            Logger.LogInfo("Plugin is loaded!");
        }

        [HarmonyPatch(typeof(OxydeCrashingShip), "OnNetworkSpawn")]
        internal static class OxydeCrashingShipSpawnPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(OxydeCrashingShip __instance)
            {
                var oxydeUnlocked = false;
                // Seeded with the map seed, so the despawn roll and the wait time repeat for the
                // same seed.
                var random = new Random(StartOfRound.Instance.randomMapSeed);
                // Oxyde counts as unlocked when it has no moon entry, when its purchase check
                // returns Success, or when it returns Hidden. If the lookup fails, the ||
                // short-circuits, so the null moon info is never read.
                if (!(LethalContent.Moons.TryGetValue(CodeRebirthMoonKeys.Oxyde, out var dawnMoonInfo) &&
                      dawnMoonInfo.DawnPurchaseInfo.PurchasePredicate.CanPurchase() !=
                      TerminalPurchaseResult.Success()) ||
                    dawnMoonInfo.DawnPurchaseInfo.PurchasePredicate.CanPurchase() ==
                    TerminalPurchaseResult.Hidden())
                    oxydeUnlocked = true;

                // Only the server may despawn a network object. Returning false here stops the
                // rest of the setup for that ship.
                if (__instance.IsServer)
                {
                    if (oxydeUnlocked && random.NextDouble() * 100 <
                        ConfigHandler.chanceToDespawn.Value)
                    {
                        __instance.NetworkObject.Despawn();
                        return false;
                    }
                }


                var targetPos = __instance.transform.position;

                // The position is stored before the ship is moved away, so the impact patch can
                // still find where it was placed.
                if (__instance.IsServer) TargetPositions[__instance] = targetPos;

                // Clients get the true position by message because their own transform is about to
                // be moved off the map.
                if (__instance.IsServer)
                    OxydeShipNetwork.SendShipPosition(
                        __instance.NetworkObjectId,
                        targetPos);
                // Every peer parks the ship far off the map until the delayed sequence places it
                // again.
                __instance.transform.position = new Vector3(9999, 9999, 9999);

                // Clients stop here after hiding the ship. Only the server starts the timed
                // sequence.
                if (!__instance.IsServer) return false;
                // The wait is a point between shipWaitTimeMin and shipWaitTimeMax, from the draw
                // after the despawn roll when that ran. For example, min 30, max 90 and a draw of
                // 0.25 give 45.
                __instance.StartCoroutine(__instance.WaitToDoYourThing(targetPos,
                    Mathf.Lerp(
                        ConfigHandler.shipWaitTimeMin.Value,
                        ConfigHandler.shipWaitTimeMax.Value, (float)random.NextDouble())));

                Logger.LogDebug($"Ship spawned at {targetPos}");


                return false;
            }
        }

        [HarmonyPatch(typeof(OxydeCrashingShip), "OnImpact")]
        internal static class OxydeCrashingShipImpactPatch
        {
            [HarmonyPostfix]
            private static void Postfix(OxydeCrashingShip __instance)
            {
                // Scrap and Masked are network spawns, so only the server runs this postfix.
                if (!__instance.IsServer) return;
                var currentPos = __instance.transform.position;
                // Remove both reads and clears the entry, so the dictionary never keeps a crashed
                // ship. When no position was stored, the impact point is used instead.
                var targetPos = TargetPositions.Remove(__instance, out var stored) ? stored : currentPos;
                Logger.LogDebug($"Ship crashed at {currentPos}");

                Logger.LogDebug($"Ship target was {targetPos}");
                var oxydeUnlocked = false;
                if (!(LethalContent.Moons.TryGetValue(CodeRebirthMoonKeys.Oxyde, out var dawnMoonInfo) &&
                      dawnMoonInfo.DawnPurchaseInfo.PurchasePredicate.CanPurchase() !=
                      TerminalPurchaseResult.Success()) ||
                    dawnMoonInfo.DawnPurchaseInfo.PurchasePredicate.CanPurchase() ==
                    TerminalPurchaseResult.Hidden())
                    oxydeUnlocked = true;

                // Each spawn needs its own switch, and either an unlocked Oxyde or the matching
                // first-crash option.
                if (ConfigHandler.shouldSpawnScrap.Value &&
                    (oxydeUnlocked || ConfigHandler.shouldSpawnScrapOnFirstCrash.Value))
                    SpawnLevelScrap(targetPos);

                if (ConfigHandler.shouldSpawnMasked.Value &&
                    (oxydeUnlocked || ConfigHandler.shouldSpawnMaskedOnFirstCrash.Value))
                    SpawnMasked(targetPos);
            }

            /// <summary>
            /// Looks through all child audio sources, inactive ones included because of the true
            /// argument, and silences each one named ShipAlarm by stopping, muting and disabling
            /// it.
            /// </summary>
            public static void StopAlarm(OxydeCrashingShip shipRef)
            {
                var alarms = shipRef.GetComponentsInChildren<AudioSource>(true);

                foreach (var src in alarms)
                {
                    if (src.name != "ShipAlarm") continue;
                    src.Stop();
                    src.mute = true;
                    src.enabled = false;
                    Logger.LogInfo("Ship alarm muted!");
                }
            }

            private static void SpawnLevelScrap(Vector3 spawnPosition)
            {
                // The config value is a comma-separated name list. For example, " Bolt, Toy robot"
                // becomes "bolt" and "toy robot", which are matched against lowercased item names.
                var blacklistedNames = ConfigHandler.scrapItemList.Value
                    .Split(',')
                    .Select(s => s.Trim().ToLowerInvariant())
                    .ToArray();

                // In whitelist mode the list names the only items allowed. Otherwise it names the
                // items excluded.
                var whitelist = ConfigHandler.scrapUseWhitelist.Value;

                var filteredScrap = new List<SpawnableItemWithRarity>();

                foreach (var swr in RoundManager.Instance.currentLevel.spawnableScrap)
                {
                    // Entries with no weight or no item are dropped before filtering, so they can
                    // never be picked.
                    if (swr.rarity <= 0 || swr.spawnableItem == null)
                        continue;

                    var itemName = swr.spawnableItem.itemName.ToLowerInvariant();

                    if (!whitelist && !blacklistedNames.Contains(itemName))
                    {
                        filteredScrap.Add(swr);
                    }
                    else if (whitelist && blacklistedNames.Contains(itemName))
                    {
                        filteredScrap.Add(swr);
                    }
                }


                // An empty pool means no scrap spawns from this crash. Only a warning is logged.
                if (filteredScrap.Count == 0)
                {
                    Logger.LogWarning(
                        "WARNING: No scrap available after applying blacklist/whitelist filters :c or the level has no scrap???");
                    return;
                }

                var rng = new Random(StartOfRound.Instance.randomMapSeed);

                // The upper bound is exclusive in Random.Next, hence the +1. With scrapMin 2 and
                // scrapMax 5 the count is 2 to 5.
                var scrapAmount = rng.Next(ConfigHandler.scrapMin.Value, ConfigHandler.scrapMax.Value + 1);
                Logger.LogDebug($"Ship spawning {scrapAmount} scrap.");
                for (var i = 0; i < scrapAmount; i++)
                {
                    var chosenItem = rng.NextItem(filteredScrap);

                    var item = chosenItem.spawnableItem;
                    if (item == null || item.spawnPrefab == null) continue;

                    // Each item gets a random direction around the ship and a distance between
                    // scrapDistanceMin and scrapDistanceMax, so items land in a ring.
                    var angle = (float)(rng.NextDouble() * Mathf.PI * 2);
                    var distance =
                        Mathf.Lerp(ConfigHandler.scrapDistanceMin.Value, ConfigHandler.scrapDistanceMax.Value,
                            (float)rng.NextDouble());
                    var offset = new Vector3(
                        Mathf.Cos(angle) * distance,
                        1f,
                        Mathf.Sin(angle) * distance
                    );

                    var tryPos = spawnPosition + offset;
                    var finalPos = tryPos;

                    // The ray starts 2 units above the ship's height (1 from the offset plus 1
                    // here) and looks 100 units down, ignoring triggers. On a miss the item keeps
                    // the unadjusted position.
                    if (Physics.Raycast(tryPos + Vector3.up * 1f, Vector3.down, out var hit, 100f,
                            StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                    {
                        // verticalOffset lifts the item so it rests on the surface rather than
                        // inside it.
                        finalPos = hit.point + Vector3.up * item.verticalOffset;
                    }


                    var obj = Instantiate(item.spawnPrefab, finalPos,
                        Quaternion.identity);
                    var scrap = obj.GetComponent<GrabbableObject>();
                    // Prefabs without a GrabbableObject or a NetworkObject are destroyed locally
                    // before any network spawn.
                    if (scrap == null)
                    {
                        Logger.LogWarning("Ship spawned " + item.name +
                                          ", but it has no GrabbableObject component so its being killed");

                        Destroy(obj);
                        continue;
                    }

                    var networkObject = scrap.NetworkObject;
                    if (networkObject == null)
                    {
                        Logger.LogWarning("Ship spawned " + item.name +
                                          ", but it has no NetworkObject so its being killed");

                        Destroy(obj);
                        continue;
                    }

                    // The object must be spawned on the network before the RPC below can reference
                    // it for clients.
                    networkObject.Spawn();

                    // The value is truncated to an int. For example, minValue 40, maxValue 100 and
                    // a draw of 0.5 give 70, and with a round multiplier of 0.4 and a config
                    // multiplier of 1.5 the result is 42.
                    var value = (int)(Mathf.Lerp(item.minValue, item.maxValue, (float)rng.NextDouble()) *
                                      RoundManager.Instance.scrapValueMultiplier *
                                      ConfigHandler.scrapValueMultiplier.Value);
                    // Passes tryPos as the start and finalPos as the resting point, along with the
                    // rotation and value, so clients can sync the fall and scan value.
                    CodeRebirthUtils.Instance.SyncScanNodeParentRotationsAndFallRpc(scrap,
                        tryPos,
                        finalPos,
                        Quaternion.Euler(item.restingRotation),
                        value);
                }
            }

            private static void SpawnMasked(Vector3 spawnPosition)
            {
                if (!StartOfRound.Instance.IsServer) return;
                EnemyType? maskedType = null;

                // Masked is found by name in the current level's enemy list, so a level that does
                // not list it gets none.
                foreach (var enemy in RoundManager.Instance.currentLevel.Enemies)
                    if (enemy.enemyType.enemyName == "Masked")
                    {
                        maskedType = enemy.enemyType;
                        break;
                    }

                if (maskedType == null)
                {
                    Logger.LogWarning("Could not find Masked EnemyType??");
                    return;
                }


                var rng = new Random(StartOfRound.Instance.randomMapSeed);
                // Counts connected players, living or dead, minus one, so the per-player amounts
                // apply only to players beyond the first.
                var joinedPlayers =
                    StartOfRound.Instance.allPlayerScripts.Count(p => p.isPlayerControlled || p.isPlayerDead) - 1;
                var minMasked = ConfigHandler.minMaskedPerPlayer.Value * joinedPlayers;
                var maxMasked = ConfigHandler.maxMaskedPerPlayer.Value * joinedPlayers;
                var min = Math.Min(ConfigHandler.maskedMin.Value +
                          minMasked, ConfigHandler.maskedCap.Value);
                // Example: maskedMin 1 with 1 per player and 3 extra players gives min 4.
                // maskedMax 2 with 2 per player gives 8, which a cap of 6 cuts to 6, so 4 to 6
                // spawn. The min is capped by maskedCap first, so Math.Clamp cannot throw.
                var max = Math.Clamp(ConfigHandler.maskedMax.Value +
                                     maxMasked, min,
                    ConfigHandler.maskedCap.Value);
                // Random.Next excludes its upper bound, so max + 1 makes max itself possible.
                var count = rng.Next(min, max + 1);

                Logger.LogDebug($"Ship spawning {count} Masked.");

                for (var i = 0; i < count; i++)
                {
                    var angle = (float)(rng.NextDouble() * Mathf.PI * 2);
                    var distance =
                        Mathf.Lerp(ConfigHandler.maskedDistanceMin.Value, ConfigHandler.maskedDistanceMax.Value,
                            (float)rng.NextDouble());
                    // Masked start 2 units above the ship's height, and the ray below drops them
                    // onto the first surface within 100 units.
                    var offset = new Vector3(
                        Mathf.Cos(angle) * distance,
                        2f,
                        Mathf.Sin(angle) * distance
                    );

                    var spawnPos = spawnPosition + offset;

                    if (Physics.Raycast(spawnPos, Vector3.down, out var hit, 100f,
                            StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                        spawnPos = hit.point;

                    var obj = Instantiate(maskedType.enemyPrefab, spawnPos, Quaternion.identity);
                    var netObject = obj.GetComponent<NetworkObject>();
                    if (netObject == null)
                    {
                        Logger.LogWarning("Masked prefab has no NetworkObject??");

                        Destroy(obj);
                    }
                    else
                    {
                        // The true argument marks the enemy to be destroyed with its scene.
                        netObject.Spawn(true);
                    }
                }
            }
        }

        /// <summary>
        /// Gives coins once per player per game. HashSet.Add returns false for a player already
        /// credited, which ends the method before money is added.
        /// </summary>
        internal static void RegisterDebtCollectorKill(PlayerControllerB player)
        {
            if (!NetworkManager.Singleton.IsServer) return;
            if (!DebtCollectorVictims.Add(player.playerClientId)) return;
            var counter = NetworkSingleton<MoneyCounter>.Instance;
            // A zero or negative coinsPerKill turns the reward off.
            if (counter != null && ConfigHandler.coinsPerKill.Value > 0)
                counter.AddMoney(ConfigHandler.coinsPerKill.Value);
        }

        [HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.GrabItem))]
        public static class OxydeTabletGrabPatch
        {
            private const float ShipSearchRange = 30f;

            /// <summary>
            /// Runs on every peer after a grab, but the checks below narrow it to the client
            /// holding an Oxyde Tablet.
            /// </summary>
            public static void Postfix(GrabbableObject __instance)
            {
                if (__instance.itemProperties == null) return;
                if (__instance.itemProperties.itemName != "Oxyde Tablet") return;
                if (__instance.playerHeldBy == null) return;
                if (!__instance.playerHeldBy.IsLocalPlayer()) return;

                Logger.LogDebug("Oxyde Tablet detected!");

                var tabletPos = __instance.transform.position;

                var foundShip = false;
                var nearestKey = 0UL;
                // Starting at the search range means only ships within 30 units count. Because the
                // check uses <=, a later ship at an equal distance replaces an earlier one.
                var nearestDistance = ShipSearchRange;

                foreach (var kvp in OxydeShipNetwork.ShipPositions)
                {
                    var dist = Vector3.Distance(tabletPos, kvp.Value);
                    if (dist <= nearestDistance)
                    {
                        nearestDistance = dist;
                        nearestKey = kvp.Key;
                        foundShip = true;
                    }
                }

                if (foundShip)
                {
                    // The nearest ship's network id goes out in the mute message, because the
                    // client only knows positions from ShipPositions.
                    OxydeShipNetwork.SendMuteShip(nearestKey);
                    CoolerOxydeShipPatch.Logger.LogInfo($"Oxyde Tablet picked up near ship. Distance from ship: {nearestDistance}");
                }
                else
                {
                    CoolerOxydeShipPatch.Logger.LogDebug("Oxyde Tablet was picked up, but no ship was found nearby :c");
                }
            }
        }

        [HarmonyPatch(typeof(Guillotine), "PseudoKillPlayerServerRpc")]
        public static class GuillotineKillPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(PlayerControllerReference playerControllerReference)
            {
                // When the switch is off, or on clients, the original RPC runs unchanged.
                if (!ConfigHandler.mistressAlwaysKill.Value) return true;
                if (!NetworkManager.Singleton.IsServer) return true;

                var player = (PlayerControllerB)playerControllerReference;
                // Returns false even for an unresolved player, so the original kill is skipped
                // whenever the switch is on.
                if (player == null) return false;
                OxydeShipNetwork.SendMistressKill(player.playerClientId);
                return false;
            }
        }

        [HarmonyPatch(typeof(HauntedTeddyBear), nameof(HauntedTeddyBear.SpawnChance), MethodType.Getter)]
        public static class HauntedTeddyBearPatch
        {
            [HarmonyPostfix]
            private static void Postfix(ref float __result)
            {
                // With killEugene set, the getter always reports -1 instead of its computed
                // chance.
                if (ConfigHandler.killEugene.Value)
                    __result = -1f;
            }
        }

        [HarmonyPatch(typeof(MoneyCounter), "CalculateCoinPenalty")]
        public static class MoneyCounterPenaltyPatch
        {
            [HarmonyPostfix]
            private static void Postfix(MoneyCounter __instance, int playersDead)
            {
                // Runs after the game's own coin penalty, so the charge below is added on top of
                // it.
                if (!ConfigHandler.debtOnAnyPenalty.Value) return;
                if (!NetworkManager.Singleton.IsServer) return;
                if (playersDead <= 0) return;

                var totalPlayers =
                    StartOfRound.Instance.allPlayerScripts.Count(x => x.isPlayerControlled || x.isPlayerDead);
                // A full wipe, where the dead are at least the living and dead players, can skip
                // the extra charge.
                if (playersDead >= totalPlayers && ConfigHandler.noExtraDebtOnWipe.Value) return;

                // Players already credited to the debt collector are not charged again. For
                // example, 3 dead with 1 credited charges 2 times penaltyPerPlayer.
                var adjustedPenalty = playersDead - DebtCollectorVictims.Count;
                if (adjustedPenalty <= 0) return;

                __instance.RemoveMoney(adjustedPenalty * ConfigHandler.penaltyPerPlayer.Value);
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
                // This runs before every RemoveMoney on the server, including the ones this file
                // makes. Each removal marks the save under this key, and the ?. skips saves that
                // do not exist.
                var key = NamespacedKey.From("code_rebirth", "went_to_debt_once");
                DawnLib.GetCurrentSave()?.Set(key, true);
            }
        }

        [HarmonyPatch(typeof(StartOfRound), "StartGame")]
        internal static class ResetDebtCollectorVictimsPatch
        {
            [HarmonyPostfix]
            private static void Postfix()
            {
                // Clearing at each game start lets every player be credited again in the new game.
                DebtCollectorVictims.Clear();
            }
        }

        [HarmonyPatch(typeof(DebtCollector), "KillTargetPlayer")]
        internal static class DebtCollectorKillPatch
        {
            /// <summary>
            /// Harmony passes __state from prefix to postfix. The target is captured before the
            /// original runs, so the postfix can still see who was attacked.
            /// </summary>
            [HarmonyPrefix]
            private static void Prefix(DebtCollector __instance, out PlayerControllerB? __state)
            {
                __state = __instance.targetPlayer;
            }

            [HarmonyPostfix]
            private static void Postfix(PlayerControllerB? __state)
            {
                // Only the victim's own client reports the death, so each kill is sent once, and
                // only if the player actually died.
                if (__state == null || !__state.IsLocalPlayer()) return;
                if (!__state.isPlayerDead) return;
                OxydeShipNetwork.SendDebtCollectorKill(__state.playerClientId);
            }
        }

        [HarmonyPatch(typeof(DebtCollector), "DoSlashAttack")]
        internal static class DebtCollectorSlashPatch
        {
            /// <summary>
            /// Records the local player's id only if that player is alive before the slash. The
            /// postfix then reports the player only if they died during it.
            /// </summary>
            [HarmonyPrefix]
            private static void Prefix(out HashSet<ulong> __state)
            {
                __state = new HashSet<ulong>();
                foreach (var player in StartOfRound.Instance.allPlayerScripts)
                {
                    if (player == null || !player.IsLocalPlayer()) continue;
                    if (player.isPlayerDead) continue;
                    __state.Add(player.playerClientId);
                }
            }

            [HarmonyPostfix]
            private static void Postfix(HashSet<ulong> __state)
            {
                foreach (var player in StartOfRound.Instance.allPlayerScripts)
                {
                    if (player == null || !player.IsLocalPlayer()) continue;
                    if (!__state.Contains(player.playerClientId)) continue;
                    if (!player.isPlayerDead) continue;
                    OxydeShipNetwork.SendDebtCollectorKill(player.playerClientId);
                }
            }
        }
        
        [HarmonyPatch(typeof(Merchant), nameof(Merchant.Steal))]
        internal static class MerchantStealPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(
                Merchant __instance,
                int priceOfStolenItem,
                Dictionary<GrabbableObject, int> ___itemsOnSale)
            {
                // Every item on sale is locked from grabbing once a theft happens.
                foreach (var grabbable in ___itemsOnSale.Keys)
                    grabbable.grabbable = false;

                __instance.bugleBoy.DisableSelf();
                __instance.tipPad.CloseDonations();
                __instance.merchantAnimator.SetTrigger("steal");

                if (__instance.IsServer)
                {
                    // The stolen price is scaled and rounded. For example, 120 with a multiplier
                    // of 1.5 removes 180 coins, and only the server changes money.
                    var amount = Mathf.RoundToInt(
                        priceOfStolenItem * ConfigHandler.merchantStealMultiplier.Value);
                    NetworkSingleton<MoneyCounter>.Instance.RemoveMoney(amount);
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
                var currentDivisor = ConfigHandler.maxTipDivisor.Value;
                // A divisor of 1.3 leaves tips unchanged, 1.6 doubles them, and 1 makes every tip
                // 0.
                __result = __result * ((currentDivisor - 1) / 0.3f);
            }
        }
        
        [HarmonyPatch(typeof(RabbitMagician), "KillAndSwitchTargetServerRpc")]
        internal static class RabbitDistancePatch
        {
            [HarmonyPrefix]
            private static bool Prefix(
                RabbitMagician __instance,
                PlayerControllerReference player)
            {
                var limit = ConfigHandler.rabbitDistanceLimit.Value;
                // A limit of zero or less turns the check off, and the original RPC always runs.
                if (limit <= 0f) return true;

                var target = (PlayerControllerB)player;
                // If either player is missing, the original runs unchanged.
                if (target == null || __instance.targetPlayer == null) return true;

                var dist = Vector3.Distance(
                    target.transform.position,
                    __instance.targetPlayer.transform.position);

                // The distance is between the new target and the current target. When it is beyond
                // the limit, the kill RPC is skipped and this client switches to the EnteringHole
                // state.
                if (dist <= limit)
                    return true;

                __instance.SwitchToBehaviourStateOnLocalClient((int)RabbitMagician.RabbitMagicianState.EnteringHole);
                return false;
            }
        }

        internal static class FlaregunOxydeNerfPatch
        {
            /// <summary>
            /// Reached only through the manual patch in Awake. The parameter is object because the
            /// flare type is not referenced at compile time.
            /// </summary>
            internal static void Prefix(object __instance)
            {
                if (!NetworkManager.Singleton.IsServer) return;
                // Acts only on the server and only on levels whose planet name contains Oxyde. The
                // != true test also treats a missing level or name as no match.
                if (RoundManager.Instance?.currentLevel?.PlanetName?.Contains("Oxyde") != true) return;
                // The field is found by reflection on the runtime type. If it is absent, ?. skips
                // the write.
                var field = AccessTools.Field(__instance.GetType(), "flareDuration");
                field?.SetValue(__instance, ConfigHandler.oxydeFlareDuration.Value);
            }
        }

        [HarmonyPatch(typeof(NetworkObject), "Spawn")]
        internal static class OxydeNukeItemSpawnsPatch
        {
            /// <summary>
            /// Names are compared ignoring case. Only these spawned items are removed on Oxyde.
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
            /// Barrels seen spawning in this phase. Items they currently hold are spared from
            /// removal.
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

                // Barrels are recorded rather than removed, and nothing further is checked for
                // them.
                if (__instance.TryGetComponent(out MerchantBarrel barrel))
                {
                    BarrelRefs.Add(barrel);
                    return;
                }

                // With this option set, nothing is removed on the deadline day, or while TimeOfDay
                // is not available.
                if (ConfigHandler.oxydeDontDeleteOnDeadline.Value)
                {
                    if (TimeOfDay.Instance == null) return;
                    if (TimeOfDay.Instance.daysUntilDeadline == 0) return;
                }

                if (!__instance.TryGetComponent(out GrabbableObject component) ||
                    component.itemProperties == null)
                    return;

                // Items already in the ship room or elevator are kept.
                if (component.isInShipRoom || component.isInElevator)
                    return;

                if (!BlockedItems.Contains(component.itemProperties.itemName))
                    return;

                // The static class cannot run coroutines, so the plugin instance hosts the delayed
                // removal.
                CoolerOxydeShipPatch.Instance.StartCoroutine(RemoveItem(__instance, component));
            }

            private static IEnumerator RemoveItem(NetworkObject networkObject, GrabbableObject item)
            {
                // Removal waits one frame. The object, server role and item are checked again
                // after the wait, and despawning stops if any is gone.
                yield return null;

                if (networkObject == null || !networkObject.IsSpawned) yield break;
                if (!NetworkManager.Singleton.IsServer) yield break;
                if (item == null) yield break;


                // Destroyed or despawned barrels are pruned first so the loop below only reads
                // live ones.
                BarrelRefs.RemoveWhere(barrel => barrel == null || !barrel.IsSpawned);

                // An item held by any tracked barrel is left in place.
                foreach (var barrel in BarrelRefs)
                {
                    if (barrel.currentlySpawnedGrabbableObject == item)
                        yield break;
                }

                Logger.LogInfo($"Removing item that spawned on Oxyde: {networkObject.name}");
                networkObject.Despawn();
            }
        }
        
        [HarmonyPatch(typeof(Merchant), nameof(Merchant.Start))]
        internal static class MerchantAnimationSpeedPatch
        {
            [HarmonyPostfix]
            private static void Postfix(Merchant __instance)
            {
                if (__instance.merchantAnimator == null) return;
                // Scales every merchant animation, and the purchase wait below divides by the same
                // speed.
                __instance.merchantAnimator.speed = ConfigHandler.merchantSpeedMultiplier.Value;
            }
        }

        [HarmonyPatch(typeof(Merchant), "PayUpBoy")]
        internal static class MerchantPurchaseSpeedPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(Merchant __instance, int itemCost,
                Dictionary<GrabbableObject, int> ___itemsOnSale, ref IEnumerator __result)
            {
                // Setting __result and returning false swaps the game's coroutine for FasterBuy.
                __result = FasterBuy(__instance, itemCost, ___itemsOnSale);
                return false;
            }

            private static IEnumerator FasterBuy(Merchant merchant, int itemCost,
                Dictionary<GrabbableObject, int> itemsOnSale)
            {
                // Money moves only on the server. Tooltips and grab locks run on every peer.
                if (merchant.IsServer)
                    NetworkSingleton<MoneyCounter>.Instance.RemoveMoney(itemCost);

                foreach (var pair in itemsOnSale)
                {
                    if (pair.Key != null)
                        merchant.SetupGrabbableTooltip(pair.Key, pair.Value);
                }

                foreach (var key in itemsOnSale.Keys)
                {
                    if (key != null) key.grabbable = false;
                }

                merchant.merchantAnimator.SetTrigger("purchase");
                var animSpeed = merchant.merchantAnimator.speed;
                // The wait follows the animator speed. For example, a 3 second purchase animation
                // at speed 1.5 waits 2 seconds before items unlock.
                yield return new WaitForSeconds(merchant.PurchaseAnimation.length / animSpeed);
                foreach (var key in itemsOnSale.Keys)
                {
                    if (key != null) key.grabbable = true;
                }
            }
        }

        [HarmonyPatch(typeof(CompactorToby), nameof(CompactorToby.TryCompactItemServerRpc))]
        internal static class AntiDuplicateCubePatch
        {
            [HarmonyPrefix]
            private static bool Prefix(CompactorToby __instance)
            {
                if (!__instance.IsServer) return true;
                // On the server, a second compact request while one is running is dropped. The
                // flag is set before the original runs, so the very next request already sees it.
                if (__instance.compacting) return false;
                __instance.compacting = true;
                return true;
            }
        }

        [HarmonyPatch(typeof(MarrowSplitter), "DoHitStuff")]
        internal static class MarrowSplitterExploitPatch
        {
            /// <summary>
            /// The quadruple-underscore parameter is Harmony's access to the private
            /// _increaseAmount field. Its value goes into __state so the postfix can restore it.
            /// </summary>
            [HarmonyPrefix]
            private static void Prefix(ref int ____increaseAmount, out int __state)
            {
                __state = ____increaseAmount;

                // During the ship phase, and on planets whose names contain Gordion, Galetry or
                // Oxyde, the hit adds nothing.
                if (StartOfRound.Instance.inShipPhase
                    || RoundManager.Instance?.currentLevel?.PlanetName?.Contains("Gordion") == true
                    || RoundManager.Instance?.currentLevel?.PlanetName?.Contains("Galetry") == true
                    || RoundManager.Instance?.currentLevel?.PlanetName?.Contains("Oxyde") == true)
                {
                    ____increaseAmount = 0;
                }
            }

            [HarmonyPostfix]
            private static void Postfix(ref int ____increaseAmount, int __state)
            {
                // Putting the saved amount back means the zero applies only to this one call.
                ____increaseAmount = __state;
            }
        }
    }
}
