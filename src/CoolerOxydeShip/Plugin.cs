/*
 * Adds settings and Harmony patches that change how CodeRebirth's crashing Oxyde ship and a few
 * related features behave. ConfigHandler.Init must bind every entry before any patch runs, because
 * each patch reads those static entries. On the server, the spawn prefix may despawn the ship once
 * Oxyde counts as unlocked, stores its spawn point in TargetPositions and shares it through
 * OxydeShipNetwork. Every peer then hides the ship far away, and the server starts the crash after
 * a seeded delay. The impact postfix reads that point back to scatter scrap and Masked around it.
 * Other patches mute a nearby ship on tablet pickup, turn the guillotine's beheading into a kill,
 * override the teddy bear's spawn chance and add debt for deaths.
 */
using BepInEx;
using HarmonyLib;
using CodeRebirth.src.Content.Maps;
using Dawn;
using BepInEx.Logging;
using Object = UnityEngine.Object;
using LethalNetworkAPI;
using Unity.Netcode;
using GameNetcodeStuff;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;
using Dawn.Utils;
using CodeRebirth.src.Content.Enemies;
using CodeRebirth.src.Util;
using System.Linq;
using CodeRebirth;
using CodeRebirth.src.Content.Unlockables;
using System;


namespace CoolerOxydeShip;

/// <summary>
/// Holds the mod's settings as static entries so the patches can read them without an instance, and
/// nothing here uses the MonoBehaviour side. Each entry stays null until Init binds it.
/// </summary>
internal class ConfigHandler : MonoBehaviour
{
    /// <summary>
    /// A percentage from 0 to 100, compared in the spawn prefix with a draw of NextDouble times
    /// 100. It only applies when Oxyde counts as unlocked, and at the default 33 any draw below 33
    /// despawns the ship.
    /// </summary>
    public static BepInEx.Configuration.ConfigEntry<float> chanceToDespawn;

    /// <summary>
    /// This is the main scrap switch. Even when it is on, the impact postfix also needs Oxyde
    /// unlocked or the first-crash option before it spawns anything.
    /// </summary>
    public static BepInEx.Configuration.ConfigEntry<bool> shouldSpawnScrap;
    public static BepInEx.Configuration.ConfigEntry<bool> shouldSpawnScrapOnFirstCrash;
    
    /// <summary>
    /// Both count bounds are inclusive because the spawner draws Next(min, max + 1), so the
    /// defaults 3 and 6 give 3 to 6 items. A minimum more than one above the maximum makes that
    /// call throw.
    /// </summary>
    public static BepInEx.Configuration.ConfigEntry<int> scrapMin;
    public static BepInEx.Configuration.ConfigEntry<int> scrapMax;
    /// <summary>
    /// Applied on top of the level's own multiplier when the item value is computed, and the
    /// product is then truncated to an int.
    /// </summary>
    public static BepInEx.Configuration.ConfigEntry<float> scrapValueMultiplier;

    /// <summary>
    /// Bounds of the ring around the target, where the radius for each item is a lerp between them
    /// driven by one seeded draw.
    /// </summary>
    public static BepInEx.Configuration.ConfigEntry<float> scrapDistanceMin;
    public static BepInEx.Configuration.ConfigEntry<float> scrapDistanceMax;

    public static BepInEx.Configuration.ConfigEntry<bool> shouldSpawnMasked;
    /// <summary>
    /// Holds comma-separated item names. The spawner trims and lower-cases each entry and compares
    /// it with the lower-cased itemName, so case and spaces around commas don't matter.
    /// </summary>
    public static BepInEx.Configuration.ConfigEntry<string> scrapItemList;
    /// <summary>
    /// Flips the list's meaning so that only listed names pass. If none of the level's scrap then
    /// matches, the spawner logs a warning and spawns nothing.
    /// </summary>
    public static BepInEx.Configuration.ConfigEntry<bool> scrapUseWhitelist;
    public static BepInEx.Configuration.ConfigEntry<bool> shouldSpawnMaskedOnFirstCrash;
    
    /// <summary>
    /// Drawn the same inclusive way as the scrap count, so the defaults 1 and 3 give 1 to 3 Masked.
    /// </summary>
    public static BepInEx.Configuration.ConfigEntry<int> maskedMin;
    public static BepInEx.Configuration.ConfigEntry<int> maskedMax;
    
    /// <summary>
    /// Masked are placed 2 units above the ring and then dropped by raycast, so this radius sets
    /// how far from the target they land.
    /// </summary>
    public static BepInEx.Configuration.ConfigEntry<float> maskedDistanceMin;
    public static BepInEx.Configuration.ConfigEntry<float> maskedDistanceMax;

    public static BepInEx.Configuration.ConfigEntry<bool> muteShipOnTabletCollection;

    /// <summary>
    /// Bounds of the crash delay in seconds, lerped by one draw from the map-seeded generator in
    /// the spawn prefix.
    /// </summary>
    public static BepInEx.Configuration.ConfigEntry<float> shipWaitTimeMin;
    public static BepInEx.Configuration.ConfigEntry<float> shipWaitTimeMax;

    /// <summary>
    /// Turns on the money counter postfix, which charges debt for any deaths and not only for
    /// wipes.
    /// </summary>
    public static BepInEx.Configuration.ConfigEntry<bool> debtOnAnyPenalty;
    /// <summary>
    /// The debt for each dead player: 3 deaths at the default 2 remove 6.
    /// </summary>
    public static BepInEx.Configuration.ConfigEntry<int> penaltyPerPlayer;
    /// <summary>
    /// When true, the postfix skips rounds where every counted player died, leaving those to the
    /// base penalty alone.
    /// </summary>
    public static BepInEx.Configuration.ConfigEntry<bool> noExtraDebtOnWipe;

    /// <summary>
    /// When true, the teddy bear's SpawnChance getter result is replaced with -1.
    /// </summary>
    public static BepInEx.Configuration.ConfigEntry<bool> killEugene;

    /// <summary>
    /// When true, the server swaps the guillotine's beheading RPC for a kill sent through
    /// OxydeShipNetwork.
    /// </summary>
    public static BepInEx.Configuration.ConfigEntry<bool> mistressAlwaysKill;

    /// <summary>
    /// Binds every entry to the plugin's config file, where Bind returns the saved value if one
    /// exists and otherwise the default given here. Only the entries built with an
    /// AcceptableValueRange are limited to one.
    /// </summary>
    public static void Init(BepInEx.Configuration.ConfigFile config)
    {
        chanceToDespawn = config.Bind("Ship", "Chance to Despawn", 33f, new BepInEx.Configuration.ConfigDescription("An additional chance that if the ship 'spawns' (See the CodeRebirth spawn curve config for it), it will despawn anyways. Only applies once Oxyde is unlocked. This can be used to make the Crashing Ship less common once Oxyde is unlocked. A higher value increases the chance it will despawn, making it rarer once Oxyde is unlocked. At 0, the chance will never decrease. At 100, the ship will never spawn once Oxyde is unlocked like in Base CodeRebirth.", new BepInEx.Configuration.AcceptableValueRange<float>(0f, 100f)));
        shipWaitTimeMin = config.Bind("Ship", "Minimum Wait Time", 180f, new BepInEx.Configuration.ConfigDescription("The minimum time (in seconds) the ship will wait before crashing."));
        shipWaitTimeMax = config.Bind("Ship", "Maximum Wait Time", 360f, new BepInEx.Configuration.ConfigDescription("The maximum time (in seconds) the ship will wait before crashing."));
        muteShipOnTabletCollection = config.Bind("Ship", "Mute Ship on Tablet Collection", true, new BepInEx.Configuration.ConfigDescription("If true, the alarm noise from the ship will be muted when the tablet is collected."));

        shouldSpawnScrap = config.Bind("Scrap Spawning", "Should Scrap Spawn", true, new BepInEx.Configuration.ConfigDescription("If true, extra scrap will spawn when a ship crashes. If false, no extra scraps will spawn."));
        shouldSpawnScrapOnFirstCrash = config.Bind("Scrap Spawning", "Should Scrap Spawn on First Crash", false, new BepInEx.Configuration.ConfigDescription("If true, extra scrap will always spawn at a crashed ship. If false, then only crashed ships encountered after Oxyde has been unlocked will spawn scrap."));
        scrapMin = config.Bind("Scrap Spawning", "Minimum Scrap to Spawn", 3, new BepInEx.Configuration.ConfigDescription("The minimum number of scrap items (inclusive) to spawn when a ship crashes. Shouldn't be higher than the maximum.", new BepInEx.Configuration.AcceptableValueRange<int>(0, 20)));
        scrapMax = config.Bind("Scrap Spawning", "Maximum Scrap to Spawn", 6, new BepInEx.Configuration.ConfigDescription("The maximum number of scrap items (inclusive) to spawn when a ship crashes. Shouldn't be lower than the minimum.", new BepInEx.Configuration.AcceptableValueRange<int>(1, 20)));
        scrapValueMultiplier = config.Bind("Scrap Spawning", "Scrap Value Multiplier",1f, new BepInEx.Configuration.ConfigDescription("A multiplier for the value of scrap spawned when a ship crashes. This should stack with existing multipliers, such as moon scrap value multipliers or weather multipliers with WeatherRegistry.", new BepInEx.Configuration.AcceptableValueRange<float>(0f, 10f)));
        scrapDistanceMin = config.Bind("Scrap Spawning", "Minimum Scrap Distance", 7f, new BepInEx.Configuration.ConfigDescription("The minimum distance from the ship's crash site that scrap can spawn. A higher value will make scrap spawn further away from the crash site. Shouldn't be higher than the maximum.", new BepInEx.Configuration.AcceptableValueRange<float>(0f, 30f)));
        scrapDistanceMax = config.Bind("Scrap Spawning", "Maximum Scrap Distance", 12f, new BepInEx.Configuration.ConfigDescription("The maximum distance from the ship's crash site that scrap can spawn. A higher value will make scrap spawn further away from the crash site. Shouldn't be lower than the minimum.", new BepInEx.Configuration.AcceptableValueRange<float>(0f, 30f)));
        scrapItemList = config.Bind("Scrap Spawning", "Scrap Item Blacklist", "", new BepInEx.Configuration.ConfigDescription("A comma-separated list of scrap items that can't spawn when a ship crashes."));
        scrapUseWhitelist = config.Bind("Scrap Spawning", "Blacklist is Whitelist", false, new BepInEx.Configuration.ConfigDescription("If true, only the scrap items in the 'Scrap Item Blacklist' can spawn. If false, all scrap items EXCEPT those in the list will spawn."));
        
        shouldSpawnMasked = config.Bind("Masked Spawning", "Should Masked Spawn", true, new BepInEx.Configuration.ConfigDescription("If true, Masked enemies will spawn when a ship crashes."));
        shouldSpawnMaskedOnFirstCrash = config.Bind("Masked Spawning", "Should Masked Spawn on First Crash", false, new BepInEx.Configuration.ConfigDescription("If true, Masked enemies will always spawn at a crashed ship. If false, then only crashed ships encountered after Oxyde has been unlocked will spawn Masked enemies."));
        maskedMin = config.Bind("Masked Spawning", "Minimum Masked to Spawn", 1, new BepInEx.Configuration.ConfigDescription("The minimum number of Masked enemies (inclusive) to spawn when a ship crashes. Shouldn't be higher than the maximum.", new BepInEx.Configuration.AcceptableValueRange<int>(0, 20)));
        maskedMax = config.Bind("Masked Spawning", "Maximum Masked to Spawn", 3, new BepInEx.Configuration.ConfigDescription("The maximum number of Masked enemies (inclusive) to spawn when a ship crashes. Shouldn't be lower than the minimum.", new BepInEx.Configuration.AcceptableValueRange<int>(1, 20)));
        maskedDistanceMin = config.Bind("Masked Spawning", "Minimum Masked Distance", 7f, new BepInEx.Configuration.ConfigDescription("The minimum distance from the ship's crash site that Masked enemies can spawn. A higher value will make Masked enemies spawn further away from the crash site. Shouldn't be higher than the maximum. Be careful to not make it too low, or they might be killed by the initial explosion.", new BepInEx.Configuration.AcceptableValueRange<float>(0f, 30f)));
        maskedDistanceMax = config.Bind("Masked Spawning", "Maximum Masked Distance", 12f, new BepInEx.Configuration.ConfigDescription("The maximum distance from the ship's crash site that Masked enemies can spawn. A higher value will make Masked enemies spawn further away from the crash site. Shouldn't be lower than the minimum. Be carefful to not make it too low, or they might be killed by the initial explosion.", new BepInEx.Configuration.AcceptableValueRange<float>(0f, 30f)));
        
        debtOnAnyPenalty = config.Bind("Debt", "Debt on Any Penalty", true, new BepInEx.Configuration.ConfigDescription("If true, Debt will also be added to the Denomination Analyser for any dead crew, not just during a wipe."));
        penaltyPerPlayer = config.Bind("Debt", "Penalty per Player", 2, new BepInEx.Configuration.ConfigDescription("If 'Debt on Any Penalty' is true, this is the amount of debt added for each dead player.", new BepInEx.Configuration.AcceptableValueRange<int>(0, 999)));
        noExtraDebtOnWipe = config.Bind("Debt", "No Extra Debt on Wipe", true, new BepInEx.Configuration.ConfigDescription("If true, the above extra debt will not be added to the Denomination Analyser when a wipe occurs. If false, you'll be getting 2 punishments!! (1 from this mod, the other from base CodeRebirth)"));

        killEugene = config.Bind("Misc", "Kill Eugene", true, new BepInEx.Configuration.ConfigDescription("If true, Eugene will no longer randomly be forcibly-unlocked when landing the ship by setting the chance to 0%."));
    
        mistressAlwaysKill = config.Bind("Misc", "Mistress Always Kills", true, new BepInEx.Configuration.ConfigDescription("If true, the Mistress will always kill a player when they catch them, instead of doing the whole beheading thing."));
        
    }
}

/// <summary>
/// Hard dependencies make BepInEx load LethalNetworkAPI and CodeRebirth before this plugin, so
/// their types exist when Awake patches them.
/// </summary>
[BepInDependency("LethalNetworkAPI", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("CodeRebirth", BepInDependency.DependencyFlags.HardDependency)]
[BepInPlugin("VelneVex.CoolerOxydeShip", "CoolerOxydeShip", "0.0.2")]
public class CoolerOxydeShipPatch : BaseUnityPlugin
{
    /// <summary>
    /// Static so the nested patch classes can log through it; Awake fills it from the plugin's own
    /// logger.
    /// </summary>
    public static ManualLogSource Logger;
    /// <summary>
    /// Keeps the first instance that runs Awake, and a later Awake does not replace it.
    /// </summary>
    public static CoolerOxydeShipPatch Instance;
    
    /// <summary>
    /// The order matters. Config entries are bound before PatchAll so no patch can read a null
    /// entry, and the network helper is set up before any patch that sends through it can run.
    /// </summary>
    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
        }
        Logger = base.Logger;

        ConfigHandler.Init(Config);

        OxydeShipNetwork.Init();

        // PatchAll applies every HarmonyPatch-attributed class in this assembly, the nested ones
        // below included.
        harmony.PatchAll();
        Logger.LogInfo("Plugin is loaded!");
    }
    
    /// <summary>
    /// Built by the field initialiser, so it already exists when Awake calls PatchAll; the string
    /// is the id Harmony files these patches under.
    /// </summary>
    private Harmony harmony = new Harmony("VelneVex.CoolerOxydeShip");

    /// <summary>
    /// Keyed by the ship instance rather than its network id, and filled only in the spawn prefix.
    /// </summary>
    internal static readonly Dictionary<OxydeCrashingShip, Vector3> TargetPositions = new();
    
    /// <summary>
    /// Replaces the ship's OnNetworkSpawn on every peer, because every path through the prefix
    /// returns false and the original body never runs.
    /// </summary>
    [HarmonyPatch(typeof(OxydeCrashingShip), "OnNetworkSpawn")]
    internal static class OxydeCrashingShipSpawnPatch
    {
        [HarmonyPrefix]
        static bool Prefix(OxydeCrashingShip __instance)
        {
            // Oxyde counts as unlocked when the moon isn't registered, when its purchase predicate
            // reports Success, or when it reports Hidden, and any other result leaves it locked.
            // If the lookup fails, the short-circuit returns before the null moon info is read.
            bool oxydeUnlocked = false;

            if (!(LethalContent.Moons.TryGetValue(CodeRebirth.CodeRebirthMoonKeys.Oxyde, out var oxydeMoonInfo) &&
                oxydeMoonInfo.DawnPurchaseInfo.PurchasePredicate.CanPurchase() != TerminalPurchaseResult.Success()) ||
                oxydeMoonInfo.DawnPurchaseInfo.PurchasePredicate.CanPurchase() == TerminalPurchaseResult.Hidden())
            {
                oxydeUnlocked = true;
            }
            
            // Seeded with the map seed, so the same seed always gives the same despawn roll and
            // delay. The despawn roll, when it runs, takes the first draw.
            var random = new System.Random(StartOfRound.Instance.randomMapSeed);
            // Only the server rolls. Despawning a NetworkObject removes it on clients as well, and
            // the early return skips the rest of the setup.
            if (__instance.IsServer)
            {
                
                if (oxydeUnlocked)
                {
                    // For example, a draw of 0.25 gives 25, which is below the default 33, so the
                    // ship despawns; a draw of 0.5 gives 50 and the ship stays.
                    double chance = random.NextDouble() * 100.0;

                    if (chance < ConfigHandler.chanceToDespawn.Value)
                    {
                        __instance.NetworkObject.Despawn();
                        return false;
                    }
                }
            }
            
            // Read before the ship is moved away, so it holds the spawn point that becomes the
            // crash target.
            Vector3 targetPos = __instance.transform.position;

            if (__instance.IsServer)
            {
                // Server-side record keyed by ship instance, read back in the OnImpact postfix to
                // centre loot and Masked on the target. The postfix removes the entry as it reads
                // it.
                TargetPositions[__instance] = targetPos;

                // Shares the target through OxydeShipNetwork, tagged with the ship's network id.
                OxydeShipNetwork.SendShipPosition(__instance.NetworkObjectId, targetPos);
            }
            
            // Every peer parks the ship far outside the level so it isn't seen before the crash
            // sequence begins.
            __instance.transform.position = new Vector3(9999f, 9999f, 9999f);

            // Clients stop here, and only the server runs the delayed crash.
            if (!__instance.IsServer) return false;

            
            
            // The delay is a lerp between the min and max wait times using the generator's next
            // draw, after the despawn roll when that ran. With defaults 180 and 360 and a roll of
            // 0.5, it waits 270 s.
            __instance.StartCoroutine(__instance.WaitToDoYourThing(targetPos, Mathf.Lerp(ConfigHandler.shipWaitTimeMin.Value, ConfigHandler.shipWaitTimeMax.Value, (float)random.NextDouble())));
            Logger.LogDebug($"Ship spawned at {targetPos}");

            return false;
        }
    }
    
    /// <summary>
    /// Runs after the original OnImpact and acts only on the server, scattering extra scrap and
    /// Masked around the stored target.
    /// </summary>
    [HarmonyPatch(typeof(OxydeCrashingShip), "OnImpact")]
    internal static class OxydeCrashingShipImpactPatch
    {
        [HarmonyPostfix]
        static void Postfix(OxydeCrashingShip __instance)
        {
            // TargetPositions is only filled on the server, and the scrap and enemy spawns below
            // are network spawns made from it.
            if (!__instance.IsServer) return;

            // Used only for logging and as the fallback centre when no stored target exists.
            Vector3 crashedPos = __instance.transform.position;
            
            Vector3 targetPos;

            // Remove with an out value both reads and drops the entry, so each ship's target is
            // used only once.
            if (TargetPositions.Remove(__instance, out var storedTarget))
            {
                targetPos = storedTarget;
            }
            else
            {
                // fallback in case something weird happens
                targetPos = crashedPos;
            }
            

            Logger.LogDebug($"Ship crashed at {crashedPos}");
            Logger.LogDebug($"Ship target was {targetPos}");


            // Runs the same unlock test as the spawn prefix again, this time at impact.
            bool oxydeUnlocked = false;

            if (!(LethalContent.Moons.TryGetValue(CodeRebirth.CodeRebirthMoonKeys.Oxyde, out var oxydeMoonInfo) &&
                oxydeMoonInfo.DawnPurchaseInfo.PurchasePredicate.CanPurchase() != TerminalPurchaseResult.Success()) ||
                oxydeMoonInfo.DawnPurchaseInfo.PurchasePredicate.CanPurchase() == TerminalPurchaseResult.Hidden())
            {
                oxydeUnlocked = true;
            }

            // Scrap spawns when Oxyde is unlocked, or when it isn't and the first-crash option is
            // on. The main switch gates both cases.
            if (ConfigHandler.shouldSpawnScrap.Value)
            {
                if (!oxydeUnlocked && ConfigHandler.shouldSpawnScrapOnFirstCrash.Value)
                {
                    SpawnLevelScrap(targetPos);
                } else if (oxydeUnlocked)
                {
                    SpawnLevelScrap(targetPos);
                }
            }
            
            // Follows the same rule as scrap, using the Masked options instead.
            if (ConfigHandler.shouldSpawnMasked.Value)
            {
                if (!oxydeUnlocked && ConfigHandler.shouldSpawnMaskedOnFirstCrash.Value)
                {
                    SpawnMasked(targetPos);
                } else if (oxydeUnlocked)
                {
                    SpawnMasked(targetPos);
                }
            }
        }
        
        /// <summary>
        /// Searches every child AudioSource, inactive ones included. Each one named ShipAlarm is
        /// silenced three ways: playback stopped, muted and the component disabled.
        /// </summary>
        public static void StopAlarm(OxydeCrashingShip shipRef)
        {
            var audioSources = shipRef.GetComponentsInChildren<AudioSource>(true);

            foreach (var src in audioSources)
            {
                if (src.name != "ShipAlarm") continue;
                src.Stop();
                src.mute = true;
                src.enabled = false;
            
                Logger.LogInfo("Ship alarm muted!");
            }
        }


        /// <summary>
        /// Picks items from the current level's scrap table with a map-seeded generator and places
        /// each on a ring around the target. Each item is snapped to the ground, network-spawned
        /// and synced with a rolled value.
        /// </summary>
        private static void SpawnLevelScrap(Vector3 spawnPosition)
        {
            // Each entry is split, trimmed and lower-cased so it still matches when written with
            // surrounding spaces or different case.
            string[] blacklist = ConfigHandler.scrapItemList.Value
            .Split(',')
            .Select(s => s.Trim().ToLowerInvariant())
            .ToArray();

            bool useWhitelist = ConfigHandler.scrapUseWhitelist.Value;

            var validScrap = new List<SpawnableItemWithRarity>();
            foreach (var scrap in RoundManager.Instance.currentLevel.spawnableScrap)
            {
                // Entries with zero or negative rarity, or with no item, are dropped before the
                // name filter.
                if (scrap.rarity <= 0 || scrap.spawnableItem == null)
                    continue;

                var itemNameLower = scrap.spawnableItem.itemName.ToLowerInvariant();

                // Blacklist mode keeps names absent from the list, while whitelist mode keeps only
                // names in it.
                if (!useWhitelist && !blacklist.Contains(itemNameLower))
                {
                    validScrap.Add(scrap);
                }
                else if (useWhitelist && blacklist.Contains(itemNameLower))
                {
                    validScrap.Add(scrap);
                }
            }

            if (validScrap.Count == 0)
            {
                Logger.LogWarning("WARNING: No scrap available after applying blacklist/whitelist filters :c or the level has no scrap???");
                return;
            }

            // A fresh generator from the map seed, so these draws start the seeded sequence from
            // its beginning, the same as the spawn prefix and SpawnMasked do.
            var seeded = new System.Random(StartOfRound.Instance.randomMapSeed);
            int countToSpawn = seeded.Next(ConfigHandler.scrapMin.Value, ConfigHandler.scrapMax.Value + 1);
            Logger.LogDebug($"Ship spawning {countToSpawn} scrap.");

            for (int i = 0; i < countToSpawn; i++)
            {
                // Each loop takes the pick, then the angle, distance and value draws, in that
                // order from one generator. That order fixes which item lands where for a given
                // seed.
                var spawnableWithRarity = seeded.NextItem(validScrap); // i'm the greatest random selector
                Item scrapItem = spawnableWithRarity.spawnableItem;
                if (scrapItem == null || scrapItem.spawnPrefab == null) continue;

                // For example, an angle of 0 and a distance draw of 0.4 between 7 and 12 put the
                // item 9 units along +x and 1 unit above the target.
                float angle = (float)(seeded.NextDouble() * Mathf.PI * 2f);
                float distance = Mathf.Lerp(ConfigHandler.scrapDistanceMin.Value, ConfigHandler.scrapDistanceMax.Value, (float)seeded.NextDouble());
                Vector3 offset = new Vector3(Mathf.Cos(angle) * distance, 1f, Mathf.Sin(angle) * distance);
                Vector3 scrapSpawnPos = spawnPosition + offset;

                Vector3 finalScrapSpawnPos = scrapSpawnPos;
                // Casts down from 2 units above the target height through up to 100 units. On a
                // hit the item sits on the surface raised by its own verticalOffset, and otherwise
                // it keeps the ungrounded point.
                if (Physics.Raycast(scrapSpawnPos + Vector3.up * 1f, Vector3.down, out var hit, 100f, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                {
                    finalScrapSpawnPos = hit.point + Vector3.up * scrapItem.verticalOffset;
                }

                GameObject scrapObj = Object.Instantiate(scrapItem.spawnPrefab, finalScrapSpawnPos, Quaternion.identity);
                GrabbableObject grabbable = scrapObj.GetComponent<GrabbableObject>();
                // The prefab needs a GrabbableObject with a NetworkObject. Otherwise the local
                // copy is destroyed and the loop moves on, so fewer items than drawn can appear.
                if (grabbable == null)
                {
                    Logger.LogWarning("Ship spawned " + scrapItem.name + ", but it has no GrabbableObject component so its being killed");
                    UnityEngine.Object.Destroy(scrapObj);
                    continue;
                }

                NetworkObject netObj = grabbable.NetworkObject;
                if (netObj == null)
                {
                    Logger.LogWarning("Ship spawned " + scrapItem.name + ", but it has no NetworkObject so its being killed");
                    UnityEngine.Object.Destroy(scrapObj);
                    continue;
                }

                // Spawned before the RPC so the behaviour reference it carries points at an object
                // clients know.
                netObj.Spawn();

                // For example, an item worth 40 to 80 with a draw of 0.5 gives 60, and with a
                // level multiplier of 0.4 and the default config value of 1 that becomes 24. The
                // cast truncates, so 24.9 would also become 24.
                int value = (int)(Mathf.Lerp(scrapItem.minValue, scrapItem.maxValue, (float)seeded.NextDouble()) * RoundManager.Instance.scrapValueMultiplier * ConfigHandler.scrapValueMultiplier.Value);

                // Hands CodeRebirth's shared RPC the raw ring point, the grounded point, the
                // item's resting rotation and the rolled value.
                CodeRebirthUtils.Instance.SyncScanNodeParentRotationsAndFallRpc(new NetworkBehaviourReference(grabbable), scrapSpawnPos, finalScrapSpawnPos, Quaternion.Euler(scrapItem.restingRotation), value);
            }
        }

        /// <summary>
        /// Finds the Masked type by name in the current level's enemy list, then spawns a seeded
        /// number of them on a ring around the target.
        /// </summary>
        private static void SpawnMasked(Vector3 spawnPosition)
        {
            if (!StartOfRound.Instance.IsServer) return;

            EnemyType maskedEnemyType = null;
            // Only the level's own enemy list is searched and the first match wins. If the level
            // lists no enemy named Masked, nothing spawns and a warning is logged.
            foreach (var enemy in RoundManager.Instance.currentLevel.Enemies)
            {
                if (enemy.enemyType.enemyName == "Masked")
                {
                    maskedEnemyType = enemy.enemyType;
                    break;
                }
            }

            if (maskedEnemyType == null)
            {
                Logger.LogWarning("Could not find Masked EnemyType??");
                return;
            }

            // Uses the same seed as the scrap spawner, so the count draw here comes from that
            // sequence's first value.
            var random = new System.Random(StartOfRound.Instance.randomMapSeed);
            int maskedSpawnCount = random.Next(ConfigHandler.maskedMin.Value, ConfigHandler.maskedMax.Value + 1);

            Logger.LogDebug($"Ship spawning {maskedSpawnCount} Masked.");

            for (int i = 0; i < maskedSpawnCount; i++)
            {
                float angle = (float)(random.NextDouble() * Mathf.PI * 2f);
                float distance = Mathf.Lerp(ConfigHandler.maskedDistanceMin.Value, ConfigHandler.maskedDistanceMax.Value, (float)random.NextDouble());

                // The point is lifted 2 units and then dropped straight down by raycast. If
                // nothing is hit within 100 units, the Masked spawns at the lifted point.
                Vector3 offset = new Vector3(Mathf.Cos(angle) * distance, 2f, Mathf.Sin(angle) * distance);
                Vector3 candidatePos = spawnPosition + offset;

                if (Physics.Raycast(candidatePos, Vector3.down, out RaycastHit hit, 100f, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                {
                    candidatePos = hit.point;
                }

                GameObject maskedObj = Object.Instantiate(maskedEnemyType.enemyPrefab, candidatePos, Quaternion.identity);

                var netObject = maskedObj.GetComponent<NetworkObject>();
                if (netObject == null)
                {
                    Logger.LogWarning("Masked prefab has no NetworkObject??");
                    UnityEngine.Object.Destroy(maskedObj);
                    continue;
                }
                // Passing true destroys the enemy with its scene when that scene unloads.
                netObject.Spawn(true);
            }
        }
    }

    /// <summary>
    /// Runs after GrabItem but acts only for the local player holding the tablet, so only the
    /// picking peer sends the mute request.
    /// </summary>
    [HarmonyPatch(typeof(GrabbableObject), "GrabItem")]
    public static class OxydeTabletGrabPatch
    {
        /// <summary>
        /// Ships farther than this from the tablet are ignored.
        /// </summary>
        private const float ShipSearchRange = 30f;

        public static void Postfix(GrabbableObject __instance)
        {
            if (__instance.itemProperties == null) return;

            // Matches on the item's display name, so the text must equal itemName exactly.
            if (__instance.itemProperties.itemName != "Oxyde Tablet") return;

            if (__instance.playerHeldBy == null) return;
            if (!__instance.playerHeldBy.IsLocalPlayer()) return;
            
            Logger.LogDebug("Oxyde Tablet detected!");
            
            var tabletPos = __instance.transform.position;

            // Tracks the closest ship within range. Starting the best distance at the range limit
            // lets a ship exactly 30 units away still count. With equal distances, the later entry
            // wins because the test uses less-or-equal.
            ulong foundShipNetId = 0;
            bool found = false;
            float closestDistance = ShipSearchRange;

            foreach (var kvp in OxydeShipNetwork.ShipPositions)
            {
                var dist = Vector3.Distance(tabletPos, kvp.Value);
                if (dist <= closestDistance)
                {
                    closestDistance = dist;
                    foundShipNetId = kvp.Key;
                    found = true;
                }
            }

            if (found)
            {
                // Only the chosen ship's id is sent, and the mute itself is handled by
                // OxydeShipNetwork.
                OxydeShipNetwork.SendMuteShip(foundShipNetId);
                
                Logger.LogInfo($"Oxyde Tablet picked up near ship. Distance from ship: {closestDistance}");
            }
            else
            {
                Logger.LogDebug("Oxyde Tablet was picked up, but no ship was found nearby :c");
            }
        }
    }

    /// <summary>
    /// Intercepts the guillotine's kill RPC so that the server can order a full kill instead.
    /// </summary>
    [HarmonyPatch(typeof(Guillotine), "PseudoKillPlayerServerRpc")]
    public static class GuillotineKillPatch
    {
        [HarmonyPrefix]
        static bool Prefix(PlayerControllerReference playerControllerReference)
        {
            // i don't like how you pick the desired client and it decapitates and then that person's client picks it up and fixes the player
            // so this just makes it kill the player instead of behead
            if (!ConfigHandler.mistressAlwaysKill.Value) return true;

            // On clients the original runs unchanged, and only the server replaces it.
            if (!NetworkManager.Singleton.IsServer) return true;

            var targetController = (PlayerControllerB)playerControllerReference;

            // If the reference doesn't resolve to a player, the original is skipped as well and
            // nothing happens.
            if (targetController == null) return false;

            Logger.LogDebug($"Mistress executing player {targetController.playerClientId}");
            // Sends the kill by client id through OxydeShipNetwork, and returning false keeps the
            // beheading from running.
            OxydeShipNetwork.SendMistressKill(targetController.playerClientId);

            return false;
        }
    }

    
    /// <summary>
    /// Targets the getter method of the teddy bear's SpawnChance property.
    /// </summary>
    [HarmonyPatch(typeof(CodeRebirth.src.Content.Unlockables.HauntedTeddyBear), "get_SpawnChance")]
    public static class HauntedTeddyBearPatch
    {
        // too bad!!
        [HarmonyPostfix]
        static void Postfix(ref float __result)
        {
            if (ConfigHandler.killEugene.Value)
            {
                // Whatever the getter computed is replaced with -1 whenever the option is on.
                __result = -1;
            }
        }
    }

    /// <summary>
    /// Adds the configured per-player debt after the base penalty has been calculated, on the
    /// server only.
    /// </summary>
    [HarmonyPatch(typeof(MoneyCounter), "CalculateCoinPenalty")]
    public static class MoneyCounterPenaltyPatch
    {
        [HarmonyPostfix]
        static void Postfix(MoneyCounter __instance, int playersDead)
        {
            if (!ConfigHandler.debtOnAnyPenalty.Value) return;

            if (!NetworkManager.Singleton.IsServer) return;

            // With no deaths there is no debt to add.
            if (playersDead <= 0) return;

            // A wipe is counted when deaths reach the number of living and dead players. With the
            // option set, it is left to the base penalty so the debt is not applied twice.
            if (playersDead >= StartOfRound.Instance.allPlayerScripts.Count(x => x.isPlayerControlled || x.isPlayerDead) && ConfigHandler.noExtraDebtOnWipe.Value) return;

            // For example, 3 deaths at the default 2 per player remove 6. If all 4 counted players
            // died and the wipe option is on, the earlier return skips this.
            __instance.RemoveMoney(playersDead * ConfigHandler.penaltyPerPlayer.Value);
        }
    }
}
