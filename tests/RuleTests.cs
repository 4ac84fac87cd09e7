/*
 * These tests cover the branches behind the job tests. Each case pairs a setting or situation with
 * the outcome it must produce, usually one case that triggers the rule and one that does not. Like
 * JobTests, they use the World round: they change ConfigHandler or round state first, call the
 * game method directly, and then read spawns, money, flags or positions. Several cases lean on
 * facts World fixes: four players, the local Players[0], the starting money of 100 and the fixed
 * map seed.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CodeRebirth.src.Content.Enemies;
using CodeRebirth.src.Content.Items;
using CodeRebirth.src.Content.Maps;
using CodeRebirth.src.Content.Unlockables;
using GameNetcodeStuff;
using LethalThings.MonoBehaviours;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace CoolerOxydeShip.Tests;

/// <summary>The rules, branches and error paths that the jobs rest on.</summary>
public class RuleTests : World
{
    [Theory]
    [InlineData(1f, true)]
    [InlineData(-1f, false)]
    public void ShipDespawnsOnlyWhenTheSeededRollIsBelowTheChance(float chanceAboveRoll, bool despawned)
    {
        // The first roll of a Random seeded with the map seed is recomputed and scaled to 0–100.
        // The chance is then set 1 above that roll, so the ship despawns, or 1 below it, so the
        // ship stays.
        ConfigHandler.chanceToDespawn.Value = (float)(new System.Random(Round.randomMapSeed).NextDouble() * 100) + chanceAboveRoll;
        OxydeCrashingShip ship = Ship(new Vector3(1f, 2f, 3f));

        ship.NetworkObject.Spawn();

        // A despawned ship compares equal to null through Unity's destroyed-object equality and
        // leaves no stored position.
        Assert.Equal(despawned, ship == null);
        Assert.Equal(despawned, OxydeShipNetwork.ShipPositions.Count == 0);
    }

    [Fact]
    public void AClientOnlyParksTheShip()
    {
        // Once the peer is no longer the server, even a very long frame must leave the ship parked
        // at x 9999 and record no positions or targets.
        NetworkManager.Singleton.IsServer = false;
        OxydeCrashingShip ship = Ship(new Vector3(1f, 2f, 3f));

        ship.NetworkObject.Spawn();
        MonoBehaviour.RunFrame(1e6f);

        Assert.Equal(9999f, ship.transform.position.x);
        Assert.Empty(OxydeShipNetwork.ShipPositions);
        Assert.Empty(CoolerOxydeShipPatch.TargetPositions);
    }

    /// <summary>
    /// Case one blacklists Gold bar, leaving only Teeth. Case two whitelists it despite the spaces,
    /// the odd capitalisation and a trailing comma. Case three whitelists only Bone, whose rarity
    /// of 0 empties the pool.
    /// </summary>
    [Theory]
    [InlineData(false, "Gold bar", "Teeth")]
    [InlineData(true, " gold BAR ,", "Gold bar")]
    [InlineData(true, "Bone", "")]
    public void TheScrapPoolFollowsTheListModeAndSkipsRarityZero(bool whitelist, string list, string expected)
    {
        Level.spawnableScrap.Add(new SpawnableItemWithRarity { spawnableItem = ScrapType("Gold bar", 10, 20), rarity = 10 });
        Level.spawnableScrap.Add(new SpawnableItemWithRarity { spawnableItem = ScrapType("Teeth", 10, 20), rarity = 10 });
        Level.spawnableScrap.Add(new SpawnableItemWithRarity { spawnableItem = ScrapType("Bone", 10, 20), rarity = 0 });
        ConfigHandler.scrapUseWhitelist.Value = whitelist;
        ConfigHandler.scrapItemList.Value = list;
        // Six is the count expected whenever the pool is not empty; masked are switched off, so
        // only scrap is counted.
        ConfigHandler.scrapMin.Value = 6;
        ConfigHandler.shouldSpawnMasked.Value = false;

        List<NetworkObject> spawned = SpawnedBy(Ship(Vector3.zero).OnImpact);

        // The distinct item names are joined by commas, which gives "" when nothing spawned.
        Assert.Equal(expected, string.Join(",", spawned.Select(o => o.GetComponent<GrabbableObject>().itemProperties.itemName).Distinct()));
        Assert.Equal(expected == "" ? 0 : 6, spawned.Count);
    }

    [Theory]
    [InlineData(false, 0)]
    [InlineData(true, 3)]
    public void BeforeOxydeIsUnlockedScrapSpawnsOnlyWithTheFirstCrashOption(bool firstCrash, int expected)
    {
        LockOxyde();
        Level.spawnableScrap.Add(new SpawnableItemWithRarity { spawnableItem = ScrapType("Gold bar", 10, 20), rarity = 10 });
        Level.Enemies.Add(MaskedType());
        ConfigHandler.shouldSpawnScrapOnFirstCrash.Value = firstCrash;
        ConfigHandler.scrapMin.Value = 3;
        ConfigHandler.scrapMax.Value = 3;

        // A masked type is present, yet the totals are 0 and exactly the scrap count of 3, so no
        // masked spawn in either case while Oxyde is locked.
        Assert.Equal(expected, SpawnedBy(Ship(Vector3.zero).OnImpact).Count);
    }

    [Fact]
    public void TheMaskedCapLimitsAMinimumAboveIt()
    {
        Level.Enemies.Add(MaskedType());
        ConfigHandler.shouldSpawnScrap.Value = false;
        ConfigHandler.maskedMin.Value = 2;
        ConfigHandler.minMaskedPerPlayer.Value = 1;
        ConfigHandler.maskedCap.Value = 3;

        // With four players, a minimum of 2 and 1 more per player, the cap of 3 is expected to
        // decide the count.
        Assert.Equal(3, SpawnedBy(Ship(Vector3.zero).OnImpact).Count);
    }

    [Theory]
    [InlineData(false, 15f)]
    [InlineData(true, 41f)]
    public void TheAlarmKeepsPlayingWhenMuteIsOffOrTheShipIsOutOfRange(bool mute, float tabletX)
    {
        ConfigHandler.muteShipOnTabletCollection.Value = mute;
        AudioSource alarm = AlarmedShip(new Vector3(10f, 0f, 20f));

        // Case one turns muting off and puts the tablet 5 units away; case two keeps muting on but
        // puts the tablet 31 units from the ship at x 10. Both must leave the alarm playing and
        // unmuted.
        Tablet(new Vector3(tabletX, 0f, 20f)).GrabItem();

        Assert.True(alarm.isPlaying);
        Assert.False(alarm.mute);
    }

    [Theory]
    [InlineData(true, 1, 0)]
    [InlineData(false, 0, 1)]
    public void TheMistressKillsOnlyOnTheVictimsClientAndOnlyWhenSet(bool alwaysKill, int victim, int pseudoKills)
    {
        ConfigHandler.mistressAlwaysKill.Value = alwaysKill;
        Guillotine guillotine = Networked<Guillotine>("Mistress");

        // Case one sets always-kill, but the victim is Players[1], not the local player, so this
        // peer neither kills nor counts a pseudo kill. Case two targets the local player without
        // always-kill, so a pseudo kill is counted instead.
        guillotine.PseudoKillPlayerServerRpc(Players[victim]);

        Assert.False(Players[victim].isPlayerDead);
        Assert.Equal(pseudoKills, guillotine.pseudoKills);
    }

    [Theory]
    [InlineData(true, 4, 100)]
    [InlineData(false, 4, 100 - 4 * 2)]
    [InlineData(true, 2, 100 - 2 * 2)]
    public void AWipeAddsDebtOnlyWithoutNoExtraDebtOnWipe(bool noExtraDebtOnWipe, int dead, int expected)
    {
        ConfigHandler.noExtraDebtOnWipe.Value = noExtraDebtOnWipe;
        // The first `dead` players are killed for real before the penalty is counted; four dead is
        // a full wipe of the four-player round.
        foreach (PlayerControllerB player in Players.Take(dead)) player.KillPlayer(Vector3.zero);

        Money.CalculateCoinPenalty(dead);

        // A full wipe with the option costs nothing (100). Without the option, 4 times 2 gives 92.
        // Two dead is not a wipe, so 2 times 2 is charged even with the option, giving 96.
        Assert.Equal(expected, Money.money);
    }

    [Theory]
    [InlineData(false, 101)]
    [InlineData(true, 100)]
    public void ASlashIsReportedOnlyForAPlayerItKilled(bool deadBefore, int expected)
    {
        // If Players[0] is already dead before the slash, the slash must not be reported and money
        // stays at 100; otherwise the kill pays 1.
        Players[0].isPlayerDead = deadBefore;

        Networked<DebtCollector>("Debt Collector").DoSlashAttack();

        Assert.True(Players[0].isPlayerDead);
        Assert.Equal(expected, Money.money);
    }

    [Fact]
    public void ARepeatedDebtCollectorReportIsPaidOnce()
    {
        DebtCollector collector = Networked<DebtCollector>("Debt Collector");
        collector.targetPlayer = Players[0];

        // The slash and then KillTargetPlayer both report the same player, but only one payment is
        // expected, leaving 101.
        collector.DoSlashAttack();
        collector.KillTargetPlayer();

        Assert.Equal(101, Money.money);
    }

    [Theory]
    [InlineData(0f, 50f)]
    [InlineData(40f, 30f)]
    public void TheRabbitKillsWithinTheLimitOrWithoutOne(float limit, float nextTargetX)
    {
        // Case one sets the limit to 0, which is read as no limit, with the target 50 away; case
        // two allows 40 with the target 30 away. Both must kill Players[1] and switch to
        // Players[2].
        ConfigHandler.rabbitDistanceLimit.Value = limit;
        RabbitMagician rabbit = Rabbit(nextTargetX);

        rabbit.KillAndSwitchTargetServerRpc(Players[2]);

        Assert.True(Players[1].isPlayerDead);
        Assert.Same(Players[2], rabbit.targetPlayer);
    }

    [Theory]
    [InlineData("Experimentation", 20f)]
    [InlineData("Oxyde", 0f)]
    public void AFlareKeepsItsOwnDurationOffOxydeAndWhenTheOptionIsZero(string planet, float duration)
    {
        // Off Oxyde a configured 20 is ignored, and on Oxyde a duration of 0 is ignored; the flare
        // keeps its own 60 in both cases.
        Level.PlanetName = planet;
        ConfigHandler.oxydeFlareDuration.Value = duration;
        FlareController flare = Networked<FlareController>("Flare");

        flare.NetworkObject.Spawn();

        Assert.Equal(60f, flare.burnTimeLeft);
    }

    [Theory]
    [InlineData(0, false)]
    [InlineData(1, true)]
    public void TheDeadlineOptionSparesGearOnlyOnDeadlineDay(int daysUntilDeadline, bool removed)
    {
        // With the deadline option on, 0 days left spares the jetpack, while 1 day lets it be
        // removed after a frame.
        ConfigHandler.oxydeDontDeleteOnDeadline.Value = true;
        TimeOfDay.Instance.daysUntilDeadline = daysUntilDeadline;
        GrabbableObject jetpack = Item("Jetpack");

        jetpack.NetworkObject.Spawn();
        MonoBehaviour.RunFrame();

        Assert.Equal(removed, jetpack == null);
    }

    [Fact]
    public void GearABarrelHoldsIsSpared()
    {
        MerchantBarrel barrel = Networked<MerchantBarrel>("Barrel");
        GrabbableObject flashlight = Item("flashlight");

        barrel.NetworkObject.Spawn();
        flashlight.NetworkObject.Spawn();
        // The barrel is linked to the flashlight after both have spawned but before the frame in
        // which removal runs, so the barrel's hold is what spares the flashlight.
        barrel.currentlySpawnedGrabbableObject = flashlight;
        MonoBehaviour.RunFrame();

        Assert.True(flashlight.IsSpawned);
    }

    [Fact]
    public void ASecondCompactProcessWhileOneRunsIsEmpty()
    {
        CompactorToby compactor = Compactor(10, 15);

        List<NetworkObject> cubes = SpawnedBy(() =>
        {
            // The server RPC starts a press of the 10 and 15 items. A second CompactProcess
            // started while that press runs must end at once, with MoveNext returning false.
            compactor.TryCompactItemServerRpc(Vector3.zero, 0, null, false);
            Assert.False(compactor.CompactProcess(Vector3.zero, 50, Players[1], false).MoveNext());
            MonoBehaviour.RunFrame(4.1f);
        });

        // The first press may yield only one cube, worth 25. Once it ends, a new process must run
        // again, so its first MoveNext returns true.
        Assert.Equal(25, Assert.Single(cubes).GetComponent<GrabbableObject>().scrapValue);
        IEnumerator afterwards = compactor.CompactProcess(Vector3.zero, 50, Players[1], false);
        Assert.True(afterwards.MoveNext());
    }

    [Fact]
    public void AnEmptyCompactorPlaysTheErrorSoundAndMakesNoCube()
    {
        CompactorToby compactor = Compactor();

        Assert.Empty(SpawnedBy(() =>
        {
            // With no items inside, interacting must play the error sound once and spawn nothing,
            // even after 5 seconds.
            compactor.CompactorInteract(Players[0]);
            MonoBehaviour.RunFrame(5f);
        }));
        Assert.Equal(1, compactor.errorSounds);
    }

    /// <summary>
    /// Case one has orbit blocking off while in orbit. Case two has orbit blocking on and company
    /// moons off, on 71 Gordion out of orbit. Case three has both on, on Galetry out of orbit, and
    /// is the only blocked case. Case four has both on, on Experimentation out of orbit.
    /// </summary>
    [Theory]
    [InlineData(false, true, true, "Experimentation", 5)]
    [InlineData(true, false, false, "71 Gordion", 5)]
    [InlineData(true, true, false, "Galetry", 0)]
    [InlineData(true, true, false, "Experimentation", 5)]
    public void BloodIsBlockedOnlyWhereItsOptionSays(bool orbit, bool companyMoons, bool inShipPhase, string planet, int expected)
    {
        ConfigHandler.preventBloodInOrbit.Value = orbit;
        ConfigHandler.preventBloodInCompanyMoons.Value = companyMoons;
        Round.inShipPhase = inShipPhase;
        Level.PlanetName = planet;
        MarrowSplitter splitter = Networked<MarrowSplitter>("Marrow Splitter");

        splitter.DoHitStuff();

        Assert.Equal(expected, splitter.storedBlood);
    }
}
