/*
 * World builds the fake game both test classes run in. A static constructor runs once: it points
 * BepInEx's config path at a temporary folder, creates the NetworkManager and adds the plugin
 * component while capturing console output. Each World constructor then rebuilds per-test state: a
 * new config file, host network settings, a StartOfRound with four players, the managers, 100
 * money, the Oxyde moon entry, and emptied static plugin collections. The remaining helpers build
 * unspawned networked objects carrying only the fields the tests read, so each test decides when
 * to spawn.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using CodeRebirth;
using CodeRebirth.src.Content.Enemies;
using CodeRebirth.src.Content.Maps;
using CodeRebirth.src.Content.Unlockables;
using CodeRebirth.src.Util;
using CoolerOxydeShip;
using Dawn;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CoolerOxydeShip.Tests;

/// <summary>Does the loader's part once: a config folder, the flare mod listed, then Awake.</summary>
static class Loader
{
    /// <summary>
    /// A new GUID per run keeps this run's config files apart from earlier runs in the temp
    /// directory.
    /// </summary>
    public static readonly string Folder = Path.Combine(Path.GetTempPath(), "CoolerOxydeShip.Tests." + Guid.NewGuid().ToString("N"));
    public static readonly string Log;

    static Loader()
    {
        // The config path is set before the plugin component is added, so Awake's config file is
        // expected in Folder, as Job00 checks.
        Paths.ConfigPath = Folder;
        // An empty PluginInfo under the LethalThings GUID is enough for Awake to log that mod as
        // detected.
        BepInEx.Bootstrap.Chainloader.PluginInfos["HQ_Team.LethalThingsReloaded.Internals"] = new BepInEx.PluginInfo();
        new GameObject("NetworkManager").AddComponent<NetworkManager>();
        TextWriter console = Console.Out;
        StringWriter log = new();
        // Console output written during Awake is captured into Log; the finally block restores the
        // real console even if Awake throws.
        Console.SetOut(log);
        try
        {
            new GameObject("BepInEx_Manager").AddComponent<CoolerOxydeShipPatch>();
        }
        finally
        {
            Console.SetOut(console);
        }
        Log = log.ToString();
    }

    /// <summary>
    /// Calling this empty method forces the static constructor to run, so Awake happens once,
    /// before the first World is built.
    /// </summary>
    public static void Start() { }
}

/// <summary>
/// A fresh round for each test: host with four players (the first is this peer's), Oxyde
/// unlocked, default config. Leftover coroutines are run out when the test ends.
/// </summary>
public abstract class World : IDisposable
{
    protected readonly StartOfRound Round;
    /// <summary>
    /// The planet name is Oxyde unless a test changes it to check behaviour on other planets.
    /// </summary>
    protected readonly SelectableLevel Level = new() { PlanetName = "Oxyde" };
    protected readonly MoneyCounter Money;
    protected readonly PlayerControllerB[] Players;
    /// <summary>
    /// This entry is registered under the Oxyde moon key in each constructor; LockOxyde changes its
    /// purchase predicate.
    /// </summary>
    protected readonly DawnMoonInfo Oxyde = new();

    protected World()
    {
        Loader.Start();
        // A randomly named new config file gives each test default values, because ConfigHandler's
        // entries are static and would otherwise keep another test's changes.
        ConfigHandler.Init(new ConfigFile(Path.Combine(Loader.Folder, Guid.NewGuid() + ".cfg"), true));
        NetworkManager network = NetworkManager.Singleton;
        // Host state means server, listening, local client 0, and client 0 as the only connected
        // client; RuleTests turns IsServer off to test a client.
        network.IsServer = true;
        network.IsListening = true;
        network.LocalClientId = 0;
        network.ConnectedClientsIds.Clear();
        network.ConnectedClientsIds.Add(0);
        // The ground at height 0 is the base for the scrap and masked y checks.
        Physics.groundHeight = 0f;

        Round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        // A fixed map seed makes every seeded roll repeatable, so tests can redraw the same
        // values.
        Round.randomMapSeed = 424242;
        Players = Enumerable.Range(0, 4).Select(i =>
        {
            PlayerControllerB player = new GameObject("Player " + i).AddComponent<PlayerControllerB>();
            // Client ids match array indexes, so Players[0] is client 0, the local peer.
            player.playerClientId = (ulong)i;
            return player;
        }).ToArray();
        Round.allPlayerScripts = Players;
        Round.localPlayerController = Players[0];
        new GameObject("RoundManager").AddComponent<RoundManager>().currentLevel = Level;
        new GameObject("TimeOfDay").AddComponent<TimeOfDay>();
        new GameObject("Utils").AddComponent<CodeRebirthUtils>();
        Money = new GameObject("MoneyCounter").AddComponent<MoneyCounter>();
        // Every money assertion counts from this 100.
        Money.money = 100;

        // These collections are static and outlive a World, so each one is emptied before the test
        // runs.
        LethalContent.Moons.Clear();
        LethalContent.Moons[CodeRebirthMoonKeys.Oxyde] = Oxyde;
        DawnLib.currentSave = new PersistentDataContainer();
        CoolerOxydeShipPatch.DebtCollectorVictims.Clear();
        CoolerOxydeShipPatch.TargetPositions.Clear();
        OxydeShipNetwork.ShipPositions.Clear();
    }

    public void Dispose()
    {
        // Three frames of a million seconds each run out any coroutine still waiting, so nothing
        // carries into the next test.
        for (int i = 0; i < 3; i++) MonoBehaviour.RunFrame(1e6f);
    }

    /// <summary>
    /// A purchase result named Locked makes Oxyde count as not unlocked.
    /// </summary>
    protected void LockOxyde() => Oxyde.DawnPurchaseInfo.PurchasePredicate.result = new TerminalPurchaseResult("Locked");

    protected static T Networked<T>(string name, Vector3 position = default) where T : NetworkBehaviour, new()
    {
        // The NetworkObject is added before the behaviour, and nothing is spawned here; tests call
        // Spawn themselves when they need to.
        GameObject gameObject = new(name);
        gameObject.transform.position = position;
        gameObject.AddComponent<NetworkObject>();
        return gameObject.AddComponent<T>();
    }

    protected static GrabbableObject Item(string itemName, int value = 0, Vector3 position = default)
    {
        GrabbableObject item = Networked<GrabbableObject>(itemName, position);
        // Both itemName and the object's name get the given name.
        item.itemProperties = new Item { itemName = itemName, name = itemName };
        item.scrapValue = value;
        return item;
    }

    protected static OxydeCrashingShip Ship(Vector3 position) => Networked<OxydeCrashingShip>("Crashing Ship", position);

    /// <summary>Runs body and returns the network objects it spawned that are still spawned.</summary>
    protected static List<NetworkObject> SpawnedBy(Action body)
    {
        // The keys present before body runs are recorded, so objects both spawned and despawned
        // inside body are not returned.
        Dictionary<ulong, NetworkObject> spawned = NetworkManager.Singleton.SpawnManager.SpawnedObjects;
        HashSet<ulong> before = spawned.Keys.ToHashSet();
        body();
        return spawned.Where(pair => !before.Contains(pair.Key)).Select(pair => pair.Value).ToList();
    }

    protected static Item ScrapType(string name, int minValue, int maxValue)
    {
        GrabbableObject prefab = Item(name);
        prefab.itemProperties.minValue = minValue;
        prefab.itemProperties.maxValue = maxValue;
        prefab.itemProperties.verticalOffset = 0.25f;
        // The prefab is its own spawn prefab, and its 0.25 vertical offset is the y that the
        // impact tests expect.
        prefab.itemProperties.spawnPrefab = prefab.gameObject;
        return prefab.itemProperties;
    }

    /// <summary>
    /// This is a rarity-1 entry whose prefab is a bare networked EnemyAI named Masked.
    /// </summary>
    protected static SpawnableEnemyWithRarity MaskedType() => new()
    {
        enemyType = new EnemyType { enemyName = "Masked", enemyPrefab = Networked<EnemyAI>("Masked").gameObject },
        rarity = 1,
    };

    protected static AudioSource AlarmedShip(Vector3 position)
    {
        OxydeCrashingShip ship = Ship(position);
        AudioSource alarm = new GameObject("ShipAlarm").AddComponent<AudioSource>();
        alarm.transform.SetParent(ship.transform);
        // The alarm is already playing and parented under the ship before the ship spawns.
        alarm.Play();
        ship.NetworkObject.Spawn();
        return alarm;
    }

    protected GrabbableObject Tablet(Vector3 position)
    {
        GrabbableObject tablet = Item("Oxyde Tablet", position: position);
        // The tablet is held by Players[0], the local player.
        tablet.playerHeldBy = Players[0];
        return tablet;
    }

    protected static Merchant Merchant(out GrabbableObject onSale)
    {
        Merchant merchant = Networked<Merchant>("Merchant");
        merchant.merchantAnimator = merchant.gameObject.AddComponent<Animator>();
        merchant.bugleBoy = merchant.gameObject.AddComponent<BugleBoy>();
        merchant.tipPad = merchant.gameObject.AddComponent<MerchantTipPad>();
        // The 3-second clip sets the purchase wait in Job13, and the item's price of 120 matches
        // the amount passed to Steal in Job11.
        merchant.PurchaseAnimation = new AnimationClip { length = 3f };
        onSale = Item("Gold bar");
        merchant.itemsOnSale[onSale] = 120;
        return merchant;
    }

    protected RabbitMagician Rabbit(float nextTargetX)
    {
        RabbitMagician rabbit = Networked<RabbitMagician>("Rabbit Magician");
        rabbit.targetPlayer = Players[1];
        // The rabbit stands at the origin, so the next target's distance equals nextTargetX.
        Players[2].transform.position = new Vector3(nextTargetX, 0f, 0f);
        return rabbit;
    }

    protected static CompactorToby Compactor(params int[] values)
    {
        CompactorToby compactor = Networked<CompactorToby>("Compactor");
        foreach (int value in values)
        {
            GrabbableObject item = Item("Gold bar", value);
            // Each item is parented under the compactor and spawned, so its value counts toward
            // the cube.
            item.transform.SetParent(compactor.transform);
            item.NetworkObject.Spawn();
        }
        return compactor;
    }

    /// <summary>
    /// Height is ignored so that ring distances do not depend on vertical offsets.
    /// </summary>
    protected static float FlatDistance(Vector3 a, Vector3 b) => Vector3.Distance(new Vector3(a.x, 0f, a.z), new Vector3(b.x, 0f, b.z));
}
