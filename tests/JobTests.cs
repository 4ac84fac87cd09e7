/*
 * Each test drives one behaviour of the CoolerOxydeShip plugin through the shared World round and
 * checks only its visible outcome: positions, counts, money, flags or log text. A test first
 * adjusts ConfigHandler values or the round, for example by locking Oxyde, disconnecting players
 * or changing the phase. It then calls the game method under test directly, as the game or its
 * network layer would. Spawns are collected with SpawnedBy, and timed steps are checked by
 * advancing MonoBehaviour.RunFrame to just before and just after the expected moment. The round is
 * rebuilt for every test and tests run one at a time, so settings changed here do not reach other
 * tests.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using CodeRebirth.src.Content.Enemies;
using CodeRebirth.src.Content.Items;
using CodeRebirth.src.Content.Maps;
using CodeRebirth.src.Content.Unlockables;
using Dawn;
using GameNetcodeStuff;
using HarmonyLib;
using LethalThings.MonoBehaviours;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace CoolerOxydeShip.Tests;

/// <summary>One test for each job of ../shared/jobs.md, numbered the same way.</summary>
public class JobTests : World
{
    /// <summary>
    /// The log, the config file and the network messages all come from the single plugin Awake run
    /// by Loader, so this test only reads what that run left behind.
    /// </summary>
    [Fact]
    public void Job00_AwakeBindsConfigCreatesMessagesAndAppliesEveryPatch()
    {
        Assert.Contains("LethalThings detected! Flare duration patch enabled.", Loader.Log);
        Assert.Contains("Plugin is loaded!", Loader.Log);
        Assert.True(File.Exists(Path.Combine(Loader.Folder, "VelneVex.CoolerOxydeShip.cfg")));
        Assert.NotNull(OxydeShipNetwork.DebtCollectorKillRequest);
        Assert.NotNull(OxydeShipNetwork.MuteShipBroadcast);

        // Only methods whose Harmony patch owners include the plugin's ID are counted, so patches
        // from other owners do not change the expected count of 20. Each method is named
        // Type.Method for the lookups below.
        List<string> patched = Harmony.GetAllPatchedMethods()
            .Where(method => Harmony.GetPatchInfo(method).Owners.Contains("VelneVex.CoolerOxydeShip"))
            .Select(method => method.DeclaringType.Name + "." + method.Name)
            .ToList();
        Assert.Equal(20, patched.Count);
        // Loader lists LethalThings before Awake, so the flare patch is expected here along with
        // its detection log line.
        Assert.Contains("FlareController.OnNetworkSpawn", patched);
        Assert.Contains("MarrowSplitter.DoHitStuff", patched);
        Assert.Contains("NetworkObject.Spawn", patched);
    }

    [Fact]
    public void Job01_EveryOptionIsWrittenAndASavedValueIsReadBackWithinItsRange()
    {
        string path = Path.Combine(Loader.Folder, "saved.cfg");
        // The saved file holds two values: a penalty of 5 that lies within range, and a masked cap
        // of 500 that the test expects to be clamped to 100 on read.
        File.WriteAllText(path, "[Debt]\nPenalty per Player = 5\n[Masked Spawning]\nMasked Cap = 500\n");

        // Init is expected to write every missing option into this same file, so the text read
        // back below holds both the saved entries and the default ones.
        ConfigHandler.Init(new ConfigFile(path, true));

        Assert.Equal(5, ConfigHandler.penaltyPerPlayer.Value);
        Assert.Equal(100, ConfigHandler.maskedCap.Value);
        Assert.True(ConfigHandler.preventDuplicateCubes.Value);
        string text = File.ReadAllText(path);
        // Option lines are those that hold " = " and are not comments; the test expects 39 of
        // them.
        Assert.Equal(39, text.Split('\n').Count(line => line.Contains(" = ") && !line.StartsWith("#")));
        Assert.Contains("[Items]", text);
        Assert.Contains("Prevent Duplicate Cubes = True", text);
        // The range comment must sit directly above its option line, joined by a single newline.
        Assert.Contains("# Acceptable value range: From 0 to 100\nChance to Despawn = 33", text);
    }

    [Theory]
    [InlineData(true, 1)]
    [InlineData(false, 2)]
    public void Job02_ServerParksTheShipSharesItsSpotAndCrashesAfterTheSeededWait(bool locked, int draw)
    {
        // When Oxyde is locked, the first seeded draw decides the wait; when it is unlocked, the
        // second draw does. In RuleTests the first draw is the one compared against
        // chanceToDespawn, so a chance of 0 here keeps the unlocked ship from despawning.
        if (locked) LockOxyde();
        ConfigHandler.chanceToDespawn.Value = 0f;
        OxydeCrashingShip ship = Ship(new Vector3(10f, 0f, 20f));
        // The expected wait is rebuilt from a Random seeded with the round's map seed: draw that
        // many values, keep the last, and map it onto 180–360 seconds. For example, a roll of 0.5
        // gives 270 seconds.
        System.Random random = new(Round.randomMapSeed);
        double roll = 0;
        for (int i = 0; i < draw; i++) roll = random.NextDouble();
        float wait = Mathf.Lerp(180f, 360f, (float)roll);

        ship.NetworkObject.Spawn();

        // Right after spawning, the ship is expected to be parked at x 9999 while its real spot is
        // stored under its network id.
        Assert.Equal(9999f, ship.transform.position.x);
        Assert.Equal(new Vector3(10f, 0f, 20f), OxydeShipNetwork.ShipPositions[ship.NetworkObjectId]);
        // Half a second before the wait ends the ship is still parked; one more second crosses the
        // wait, and the ship must then stand at the stored spot.
        MonoBehaviour.RunFrame(wait - 0.5f);
        Assert.Equal(9999f, ship.transform.position.x);
        MonoBehaviour.RunFrame(1f);
        Assert.Equal(new Vector3(10f, 0f, 20f), ship.transform.position);
    }

    [Fact]
    public void Job03_ImpactSpawnsSeededScrapOnTheGroundRingWithScaledValues()
    {
        Level.spawnableScrap.Add(new SpawnableItemWithRarity { spawnableItem = ScrapType("Gold bar", 40, 80), rarity = 10 });
        ConfigHandler.shouldSpawnMasked.Value = false;
        ConfigHandler.scrapMin.Value = 3;
        ConfigHandler.scrapMax.Value = 3;
        ConfigHandler.scrapValueMultiplier.Value = 2f;
        // With a config multiplier of 2 against a round multiplier of 0.5, the test expects values
        // that still fall inside the item's own 40–80 range.
        RoundManager.Instance.scrapValueMultiplier = 0.5f;
        Round.inShipPhase = false;
        OxydeCrashingShip ship = Ship(new Vector3(50f, 0f, 50f));

        List<GrabbableObject> scrap = SpawnedBy(ship.OnImpact).Select(o => o.GetComponent<GrabbableObject>()).ToList();

        Assert.Equal(3, scrap.Count);
        Assert.All(scrap, item =>
        {
            // The height 0.25 is the ground height of 0 set by World plus the 0.25 vertical offset
            // given by ScrapType. The ring check ignores height and allows 0.01 of slack on each
            // side of 7 to 12.
            Assert.Equal(0.25f, item.transform.position.y, 3);
            Assert.InRange(FlatDistance(item.transform.position, ship.transform.position), 6.99f, 12.01f);
            Assert.InRange(item.scrapValue, 40, 80);
        });
    }

    [Theory]
    [InlineData(4, 5)]
    [InlineData(2, 3)]
    public void Job04_ImpactSpawnsMaskedFromMinMaxAndPerPlayerExtraOnTheRing(int connected, int expected)
    {
        // Players past the first `connected` are marked as not player-controlled, so only that
        // many count. With min and max both 2, four connected players give 5 masked and two give
        // 3.
        foreach (PlayerControllerB slot in Players.Skip(connected)) slot.isPlayerControlled = false;
        Level.Enemies.Add(MaskedType());
        ConfigHandler.shouldSpawnScrap.Value = false;
        ConfigHandler.maskedMin.Value = 2;
        ConfigHandler.maskedMax.Value = 2;
        ConfigHandler.minMaskedPerPlayer.Value = 1;
        OxydeCrashingShip ship = Ship(new Vector3(-30f, 0f, 5f));

        List<NetworkObject> masked = SpawnedBy(ship.OnImpact);

        Assert.Equal(expected, masked.Count);
        Assert.All(masked, enemy =>
        {
            // Masked are expected on the ground at y 0, without the scrap's vertical offset, on
            // the same 7–12 ring.
            Assert.Equal(0f, enemy.transform.position.y);
            Assert.InRange(FlatDistance(enemy.transform.position, ship.transform.position), 6.99f, 12.01f);
        });
    }

    [Fact]
    public void Job05_PickingUpTheTabletNearAShipMutesItsAlarm()
    {
        // The ship sits 5 units from the tablet along x, and AlarmedShip starts its alarm before
        // the ship spawns.
        AudioSource alarm = AlarmedShip(new Vector3(10f, 0f, 20f));

        Tablet(new Vector3(15f, 0f, 20f)).GrabItem();

        // The alarm must be stopped, muted and disabled together.
        Assert.False(alarm.isPlaying);
        Assert.True(alarm.mute);
        Assert.False(alarm.enabled);
    }

    [Fact]
    public void Job06_TheMistressKillsTheVictimForReal()
    {
        Guillotine guillotine = Networked<Guillotine>("Mistress");

        // Players[0] is the local player set by World, so this peer is the victim's client;
        // RuleTests covers a victim on another client.
        guillotine.PseudoKillPlayerServerRpc(Players[0]);

        Assert.True(Players[0].isPlayerDead);
        Assert.Equal(CauseOfDeath.Snipped, Players[0].causeOfDeath);
        // A real kill is expected to leave the pseudo-kill counter at 0.
        Assert.Equal(0, guillotine.pseudoKills);
    }

    [Fact]
    public void Job07_EugenesSpawnChanceReadsMinusOne()
    {
        // SpawnChance is read straight after the component is added, with no spawn or other setup.
        Assert.Equal(-1f, Networked<HauntedTeddyBear>("Eugene").SpawnChance);
    }

    [Fact]
    public void Job08_EachDeadPlayerButDebtCollectorVictimsAddsDebt()
    {
        // Players[1] is registered as a debt collector victim before the penalty is counted.
        CoolerOxydeShipPatch.RegisterDebtCollectorKill(Players[1]);

        Money.CalculateCoinPenalty(3);

        // Starting from 100, the registered kill pays 1, as in Job10. Of the 3 dead, the
        // registered victim is skipped, leaving 2 players charged 2 each under the fresh config,
        // so the result is 97.
        Assert.Equal(100 + 1 - 2 * 2, Money.money);
    }

    [Fact]
    public void Job09_AnyMoneyRemovalMarksTheSaveAsHavingGoneIntoDebt()
    {
        ConfigHandler.noDebtShield.Value = true;

        // RemoveMoney is expected to set the went_to_debt_once flag in DawnLib's current save,
        // which World replaces for every test.
        Money.RemoveMoney(5);

        Assert.Equal(true, DawnLib.currentSave.values[NamespacedKey.From("code_rebirth", "went_to_debt_once")]);
    }

    [Fact]
    public void Job10_ADebtCollectorKillReportedByTheVictimPaysAndStartGameClearsIt()
    {
        DebtCollector collector = Networked<DebtCollector>("Debt Collector");
        collector.targetPlayer = Players[0];

        // The target is Players[0], the local player, so the kill is reported from the victim's
        // own client and pays 1 on top of the starting 100.
        collector.KillTargetPlayer();

        Assert.True(Players[0].isPlayerDead);
        Assert.Equal(101, Money.money);
        // Victims are stored by client id, which is 0 for Players[0]; StartGame must empty the set
        // for the next round.
        Assert.Contains(0ul, CoolerOxydeShipPatch.DebtCollectorVictims);
        Round.StartGame();
        Assert.Empty(CoolerOxydeShipPatch.DebtCollectorVictims);
    }

    [Fact]
    public void Job11_StealingChargesThePriceTimesTheMultiplier()
    {
        ConfigHandler.merchantStealMultiplier.Value = 1.5f;
        Merchant merchant = Merchant(out GrabbableObject onSale);

        // Steal receives the item's 120 price. With a multiplier of 1.5 the charge is 180, taking
        // money from 100 to -80.
        merchant.Steal(120);

        Assert.Equal(100 - 180, Money.money);
        // After the theft the item can no longer be grabbed, and both the bugle boy and the tip
        // pad stop working.
        Assert.False(onSale.grabbable);
        Assert.False(merchant.bugleBoy.enabled);
        Assert.False(merchant.tipPad.acceptingDonations);
    }

    [Fact]
    public void Job12_TheTipIsScaledByTheDivisor()
    {
        ConfigHandler.maxTipDivisor.Value = 4f;
        MerchantTipPad tipPad = new GameObject("Tip Pad").AddComponent<MerchantTipPad>();
        tipPad.tippedCoins = 100;

        // With 100 tipped coins and a divisor of 4, the tipped amount is expected to be 3,
        // compared to four decimal places.
        Assert.Equal(3f, tipPad.GetTippedAmount(), 4);
    }

    [Fact]
    public void Job13_TheMerchantAnimatesFasterAndThePurchaseWaitIsDividedBySpeed()
    {
        ConfigHandler.merchantSpeedMultiplier.Value = 2f;
        Merchant merchant = Merchant(out GrabbableObject onSale);

        merchant.Start();
        // PayUpBoy takes the 10 at once. The item unlocks after the purchase wait, which is the
        // 3-second clip set by World's Merchant helper divided by the speed of 2, so 1.5 seconds.
        merchant.StartCoroutine(merchant.PayUpBoy(10));

        Assert.Equal(2f, merchant.merchantAnimator.speed);
        Assert.Equal(90, Money.money);
        // At 1.4 seconds the item is still locked; 0.2 seconds more reaches 1.6, past the
        // 1.5-second wait.
        MonoBehaviour.RunFrame(1.4f);
        Assert.False(onSale.grabbable);
        MonoBehaviour.RunFrame(0.2f);
        Assert.True(onSale.grabbable);
    }

    [Fact]
    public void Job14_TheRabbitEntersItsHoleWhenTheNextTargetIsTooFar()
    {
        // The next target, Players[2], stands 50 units along x from the rabbit at the origin,
        // which the test treats as too far. The current target, Players[1], must survive.
        RabbitMagician rabbit = Rabbit(nextTargetX: 50f);

        rabbit.KillAndSwitchTargetServerRpc(Players[2]);

        Assert.False(Players[1].isPlayerDead);
        Assert.Equal((int)RabbitMagician.RabbitMagicianState.EnteringHole, rabbit.currentBehaviourStateIndex);
    }

    [Fact]
    public void Job15_AFlareOnOxydeBurnsForTheConfiguredTime()
    {
        FlareController flare = Networked<FlareController>("Flare");

        flare.NetworkObject.Spawn();

        // 20 is the Oxyde duration under the fresh config; RuleTests shows the flare keeping its
        // own 60 in other cases.
        Assert.Equal(20f, flare.burnTimeLeft);
    }

    [Fact]
    public void Job16_GearSpawnedOutsideTheShipOnOxydeIsDespawnedAFrameLater()
    {
        GrabbableObject jetpack = Item("Jetpack");

        jetpack.NetworkObject.Spawn();

        // The jetpack at the origin is still spawned right after Spawn and is destroyed only once
        // a frame runs. The null check relies on Unity's equality for destroyed objects.
        Assert.True(jetpack.IsSpawned);
        MonoBehaviour.RunFrame();
        Assert.True(jetpack == null);
    }

    [Fact]
    public void Job17_TheCompactorPressesItsItemsIntoOneCube()
    {
        // The two items, worth 10 and 15, are children of the compactor, so the single cube is
        // expected to be worth their sum, 25.
        CompactorToby compactor = Compactor(10, 15);

        List<NetworkObject> cubes = SpawnedBy(() =>
        {
            compactor.CompactorInteract(Players[0]);
            // 4.1 seconds is long enough for the press to finish. Afterwards no item child may
            // remain and the compacting flag must be cleared.
            MonoBehaviour.RunFrame(4.1f);
        });

        Assert.Equal(25, Assert.Single(cubes).GetComponent<GrabbableObject>().scrapValue);
        Assert.DoesNotContain(compactor.GetComponentsInChildren<GrabbableObject>(), item => item != null);
        Assert.False(compactor.compacting);
    }

    [Fact]
    public void Job18_TheMarrowSplitterMakesNoBloodInOrbit()
    {
        MarrowSplitter splitter = Networked<MarrowSplitter>("Marrow Splitter");

        // The phase is left as the fresh round sets it. No blood may be stored, and the increase
        // amount must stay at 5.
        splitter.DoHitStuff();

        Assert.Equal(0, splitter.storedBlood);
        Assert.Equal(5, splitter._increaseAmount);
    }
}
