/*
 * Declares the mod's settings as static BepInEx config entries and, in Init, binds each one to a
 * section and key of the given ConfigFile with a default value, a description and, for most
 * numeric entries, an allowed range. Every field is null until Init has run, so Init must be
 * called with the plugin's ConfigFile before any setting is read. After binding, each entry's
 * Value holds what the config file stores, or the default when the key is absent. BepInEx keeps
 * ranged values inside their AcceptableValueRange. Nothing here reads the values; this code only
 * provides them.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace CoolerOxydeShip;

/// <summary>
/// Derives from MonoBehaviour, but all of its state and Init are static, so the settings are
/// reached through the type and no component instance is needed.
/// </summary>
internal class ConfigHandler : MonoBehaviour
{
    /// <summary>
    /// Percentage from 0 to 100, default 33, for an extra roll that removes an already spawned
    /// ship; the description gives 0 as never removing it and 100 as always removing it.
    /// </summary>
    public static ConfigEntry<float> chanceToDespawn;

    /// <summary>
    /// Global switch for crash scrap; the first-crash flag below only widens when scrap appears,
    /// per its description.
    /// </summary>
    public static ConfigEntry<bool> shouldSpawnScrap;
    public static ConfigEntry<bool> shouldSpawnScrapOnFirstCrash;

    /// <summary>
    /// Inclusive scrap count bounds, each clamped only to its own range (0–20 and 1–20), so nothing
    /// here keeps min at or below max; the descriptions leave that ordering to the user.
    /// </summary>
    public static ConfigEntry<int> scrapMin;
    public static ConfigEntry<int> scrapMax;

    /// <summary>
    /// Ranged 0 to 10, default 1; the description says it stacks with other scrap value
    /// multipliers, so 1 leaves values unchanged.
    /// </summary>
    public static ConfigEntry<float> scrapValueMultiplier;

    /// <summary>
    /// Crash-site radius band for scrap, both ends clamped to 0–30 with defaults 7 and 12; as with
    /// the counts, their relative order is not enforced here.
    /// </summary>
    public static ConfigEntry<float> scrapDistanceMin;
    public static ConfigEntry<float> scrapDistanceMax;

    public static ConfigEntry<bool> shouldSpawnMasked;
    /// <summary>
    /// Comma-separated item names whose meaning flips with scrapUseWhitelist: excluded items when
    /// that flag is false, the only allowed items when it is true.
    /// </summary>
    public static ConfigEntry<string> scrapItemList;
    public static ConfigEntry<bool> scrapUseWhitelist;
    public static ConfigEntry<bool> shouldSpawnMaskedOnFirstCrash;

    /// <summary>
    /// Inclusive base Masked counts before the per-player increases and the cap are applied,
    /// according to the descriptions.
    /// </summary>
    public static ConfigEntry<int> maskedMin;
    public static ConfigEntry<int> maskedMax;

    /// <summary>
    /// Per the description, each is added once for every player after the first; for example, with
    /// maskedMin 1, this at 1 and four players, the minimum becomes 1 + 3 = 4.
    /// </summary>
    public static ConfigEntry<int> minMaskedPerPlayer;
    public static ConfigEntry<int> maxMaskedPerPlayer;

    /// <summary>
    /// Upper limit from 1 to 100 that overrides the counts above; the default of 99 leaves the
    /// other settings in practice unbounded.
    /// </summary>
    public static ConfigEntry<int> maskedCap;

    /// <summary>
    /// Masked spawn radius band, clamped to 0–30; the descriptions warn that low values can put
    /// Masked inside the initial explosion.
    /// </summary>
    public static ConfigEntry<float> maskedDistanceMin;
    public static ConfigEntry<float> maskedDistanceMax;

    /// <summary>
    /// Debt and coin settings for the Denomination Analyser; penaltyPerPlayer only matters while
    /// debtOnAnyPenalty is true, and noExtraDebtOnWipe suppresses that extra debt on a wipe.
    /// </summary>
    public static ConfigEntry<bool> debtOnAnyPenalty;
    public static ConfigEntry<int> penaltyPerPlayer;
    public static ConfigEntry<int> coinsPerKill;
    public static ConfigEntry<bool> noExtraDebtOnWipe;
    public static ConfigEntry<bool> noDebtShield;
    /// <summary>
    /// Merchant tuning: a steal cost multiplier, an animation speed factor and the divisor that
    /// sets how much a tip reduces the quota.
    /// </summary>
    public static ConfigEntry<float> merchantStealMultiplier;
    public static ConfigEntry<float> merchantSpeedMultiplier;
    public static ConfigEntry<float> maxTipDivisor;

    /// <summary>
    /// Flare length in seconds on Oxyde, 0 to 60, with 0 described as turning the flare off.
    /// </summary>
    public static ConfigEntry<float> oxydeFlareDuration;

    /// <summary>
    /// Marrow Splitter and compactor restrictions, each defaulting to true.
    /// </summary>
    public static ConfigEntry<bool> preventBloodInOrbit;
    public static ConfigEntry<bool> preventBloodInCompanyMoons;
    public static ConfigEntry<bool> preventDuplicateCubes;

    public static ConfigEntry<bool> killEugene;
    public static ConfigEntry<bool> mistressAlwaysKill;
    /// <summary>
    /// Kill range for the Rabbit Magician, 0 to 999; 0 is described as keeping the default infinite
    /// range rather than meaning zero distance.
    /// </summary>
    public static ConfigEntry<float> rabbitDistanceLimit;

    /// <summary>
    /// The second flag depends on the first: per its description it only has effect when gear
    /// deletion is enabled.
    /// </summary>
    public static ConfigEntry<bool> oxydeDeleteSpawnedGear;
    public static ConfigEntry<bool> oxydeDontDeleteOnDeadline;

    public static ConfigEntry<bool> muteShipOnTabletCollection;

    /// <summary>
    /// Bounds in seconds for the ship's wait before crashing; these have no AcceptableValueRange,
    /// so the file value is used as written.
    /// </summary>
    public static ConfigEntry<float> shipWaitTimeMin;
    public static ConfigEntry<float> shipWaitTimeMax;


    /// <summary>
    /// Binds every setting in turn and assigns the returned entries to the static fields. The
    /// section and key strings identify each value in the config file, so renaming either one makes
    /// the entry start again from its default instead of the saved value. The call order only
    /// decides binding order and has no effect on the values.
    /// </summary>
    public static void Init(ConfigFile config)
    {
        // Default of 33 means about a one-in-three extra chance to remove the ship once Oxyde is
        // unlocked; the range keeps it a valid percentage.
        chanceToDespawn = config.Bind(
            "Ship",
            "Chance to Despawn",
            33f,
            new ConfigDescription("An additional chance that if the ship 'spawns' (See the CodeRebirth spawn curve config for it), it will despawn anyways. Only applies once Oxyde is unlocked. This can be used to make the Crashing Ship less common once Oxyde is unlocked. A higher value increases the chance it will despawn, making it rarer once Oxyde is unlocked. At 0, the chance will never decrease. At 100, the ship will never spawn once Oxyde is unlocked like in Base CodeRebirth.", new AcceptableValueRange<float>(0f, 100f))
        );

        // Default window is 180 to 360 seconds, so three to six minutes.
        shipWaitTimeMin = config.Bind(
            "Ship",
            "Minimum Wait Time",
            180f,
            new ConfigDescription("The minimum time (in seconds) the ship will wait before crashing.")
        );

        shipWaitTimeMax = config.Bind(
            "Ship",
            "Maximum Wait Time",
            360f,
            new ConfigDescription("The maximum time (in seconds) the ship will wait before crashing.")
        );

        // Defaults to true, so by default the alarm is muted when the tablet is collected.
        muteShipOnTabletCollection = config.Bind(
            "Ship",
            "Mute Ship on Tablet Collection",
            true,
            new ConfigDescription("If true, the alarm noise from the ship will be muted when the tablet is collected.")
        );

        shouldSpawnScrap = config.Bind(
            "Scrap Spawning",
            "Should Scrap Spawn",
            true,
            new ConfigDescription("If true, extra scrap will spawn when a ship crashes. If false, no extra scraps will spawn.")
        );

        // Defaults to false, so scrap appears only on crashes after Oxyde is unlocked unless the
        // user changes it.
        shouldSpawnScrapOnFirstCrash = config.Bind(
            "Scrap Spawning",
            "Should Scrap Spawn on First Crash",
            false,
            new ConfigDescription("If true, extra scrap will always spawn at a crashed ship. If false, then only crashed ships encountered after Oxyde has been unlocked will spawn scrap.")
        );

        // Lower bound 0 lets the minimum allow no scrap, while the maximum's range starts at 1.
        scrapMin = config.Bind(
            "Scrap Spawning",
            "Minimum Scrap to Spawn",
            3,
            new ConfigDescription("The minimum number of scrap items (inclusive) to spawn when a ship crashes. Shouldn't be higher than the maximum.", new AcceptableValueRange<int>(0, 20))
        );

        scrapMax = config.Bind(
            "Scrap Spawning",
            "Maximum Scrap to Spawn",
            6,
            new ConfigDescription("The maximum number of scrap items (inclusive) to spawn when a ship crashes. Shouldn't be lower than the minimum.", new AcceptableValueRange<int>(1, 20))
        );

        scrapValueMultiplier = config.Bind(
            "Scrap Spawning",
            "Scrap Value Multiplier",
            1f,
            new ConfigDescription("A multiplier for the value of scrap spawned when a ship crashes. This should stack with existing multipliers, such as moon scrap value multipliers or weather multipliers with WeatherRegistry.", new AcceptableValueRange<float>(0f, 10f))
        );

        scrapDistanceMin = config.Bind(
            "Scrap Spawning",
            "Minimum Scrap Distance",
            7f,
            new ConfigDescription("The minimum distance from the ship's crash site that scrap can spawn. A higher value will make scrap spawn further away from the crash site. Shouldn't be higher than the maximum.", new AcceptableValueRange<float>(0f, 30f))
        );

        scrapDistanceMax = config.Bind(
            "Scrap Spawning",
            "Maximum Scrap Distance",
            12f,
            new ConfigDescription("The maximum distance from the ship's crash site that scrap can spawn. A higher value will make scrap spawn further away from the crash site. Shouldn't be lower than the minimum.", new AcceptableValueRange<float>(0f, 30f))
        );

        // The key is named Blacklist even though scrapUseWhitelist can turn the same list into a
        // whitelist; the key string must stay as is to keep saved values.
        scrapItemList = config.Bind(
            "Scrap Spawning",
            "Scrap Item Blacklist",
            "",
            new ConfigDescription("A comma-separated list of scrap items that can't spawn when a ship crashes.")
        );

        // Changes how scrapItemList is read rather than adding a second list.
        scrapUseWhitelist = config.Bind(
            "Scrap Spawning",
            "Blacklist is Whitelist",
            false,
            new ConfigDescription("If true, only the scrap items in the 'Scrap Item Blacklist' can spawn. If false, all scrap items EXCEPT those in the list will spawn.")
        );

        shouldSpawnMasked = config.Bind(
            "Masked Spawning",
            "Should Masked Spawn",
            true,
            new ConfigDescription("If true, Masked enemies will spawn when a ship crashes.")
        );

        // Mirrors the scrap first-crash flag for Masked, also defaulting to false.
        shouldSpawnMaskedOnFirstCrash = config.Bind(
            "Masked Spawning",
            "Should Masked Spawn on First Crash",
            false,
            new ConfigDescription("If true, Masked enemies will always spawn at a crashed ship. If false, then only crashed ships encountered after Oxyde has been unlocked will spawn Masked enemies.")
        );

        maskedMin = config.Bind(
            "Masked Spawning",
            "Minimum Masked to Spawn",
            1,
            new ConfigDescription("The minimum number of Masked enemies (inclusive) to spawn when a ship crashes. Shouldn't be higher than the maximum.", new AcceptableValueRange<int>(0, 20))
        );

        maskedMax = config.Bind(
            "Masked Spawning",
            "Maximum Masked to Spawn",
            2,
            new ConfigDescription("The maximum number of Masked enemies (inclusive) to spawn when a ship crashes. Shouldn't be lower than the minimum.", new AcceptableValueRange<int>(1, 20))
        );

        // Both per-player increases default to 0, so lobby size has no effect on the count unless
        // they are raised.
        minMaskedPerPlayer = config.Bind(
            "Masked Spawning",
            "Masked Min Per Player Increase",
            0,
            new ConfigDescription("Adds this value to the Min Masked spawn count, for each player in the lobby after the first. Useful if you want to increase the amount of Masked that spawn with lobby size", new AcceptableValueRange<int>(0, 10))
        );

        maxMaskedPerPlayer = config.Bind(
            "Masked Spawning",
            "Masked Max Per Player Increase",
            0,
            new ConfigDescription("Adds this value to the Max Masked spawn count, for each player in the lobby after the first. Useful if you want to increase the amount of Masked that spawn with lobby size", new AcceptableValueRange<int>(0, 10))
        );

        // Applied after the per-player increases per the description, so with maskedMax 2,
        // maxMaskedPerPlayer 5, five players and a cap of 10, the result is min(2 + 20, 10) = 10.
        maskedCap = config.Bind(
            "Masked Spawning",
            "Masked Cap",
            99,
            new ConfigDescription("The maximum amount of Masked that can spawn from the ship, overriding the above values. No more Masked can spawn than this value from one crashed ship.", new AcceptableValueRange<int>(1, 100))
        );

        maskedDistanceMin = config.Bind(
            "Masked Spawning",
            "Minimum Masked Distance",
            7f,
            new ConfigDescription("The minimum distance from the ship's crash site that Masked enemies can spawn. A higher value will make Masked enemies spawn further away from the crash site. Shouldn't be higher than the maximum. Be careful to not make it too low, or they might be killed by the initial explosion.", new AcceptableValueRange<float>(0f, 30f))
        );

        maskedDistanceMax = config.Bind(
            "Masked Spawning",
            "Maximum Masked Distance",
            12f,
            new ConfigDescription("The maximum distance from the ship's crash site that Masked enemies can spawn. A higher value will make Masked enemies spawn further away from the crash site. Shouldn't be lower than the minimum. Be carefful to not make it too low, or they might be killed by the initial explosion.", new AcceptableValueRange<float>(0f, 30f))
        );

        debtOnAnyPenalty = config.Bind(
            "Debt",
            "Debt on Any Penalty",
            true,
            new ConfigDescription("If true, Debt will also be added to the Denomination Analyser for any dead crew, not just during a wipe.")
        );

        // Integer debt per dead player, 0 to 999, with a default of 2.
        penaltyPerPlayer = config.Bind(
            "Debt",
            "Penalty per Player",
            2,
            new ConfigDescription("If 'Debt on Any Penalty' is true, this is the amount of debt added for each dead player.", new AcceptableValueRange<int>(0, 999))
        );

        // Per its description, players killed by the Debt Collector earn these coins and are left
        // out of the end-of-round debt count, so one death is not charged twice.
        coinsPerKill = config.Bind(
            "Debt",
            "Coins per Kill",
            1,
            new ConfigDescription("The amount of coins added to the Denomination Analyser for each player killed by the Debt Collector. When Debt is calculated at the end of the round with 'Debt on Any Penalty', players killed by the Debt Collector will not be counted. Set to 0 to disable.", new AcceptableValueRange<int>(0, 999))
        );

        noExtraDebtOnWipe = config.Bind(
            "Debt",
            "No Extra Debt on Wipe",
            true,
            new ConfigDescription("If true, the above extra debt will not be added to the Denomination Analyser when a wipe occurs. If false, you'll be getting 2 punishments!! (1 from this mod, the other from base CodeRebirth)")
        );
        // Defaults to false, keeping the analyser's first-time shield; when enabled, the
        // description says each save loaded is marked as having entered debt before.
        noDebtShield = config.Bind(
            "Debt",
            "No Debt Shield",
            false,
            new ConfigDescription("By default, the Denomination Anaylser has a shield mechanic, where you cannot enter Debt the first time your counter gets that low on a save file. This can be abused to, for example, steal a high value item from the store without much punishment. When this setting is enabled, any saves loaded with this on will be marked as 'Having entered Debt before', meaning any losses can immediately put you in the negative, making it behave like how you would expect it to.")
        );

        // Per the description, loss = item cost × multiplier, so stealing an item costing 50 with
        // the default 2 loses 100 coins; 0 makes stealing free.
        merchantStealMultiplier = config.Bind(
            "Merchant",
            "Merchant Steal Multiplier",
            2f,
            new ConfigDescription("By default, when you shoplift from the Merchant, the amount of coins you will lose is the cost of the item multiplied by this value.", new AcceptableValueRange<float>(0f, 10f))
        );

        // The listed percentages follow reduction = 1 − 1/value: at 1.3 this gives 1 − 0.769 ≈
        // 23%, at 2 it gives 50%. The lower bound of 1 maps to 0%, so the reduction can never turn
        // negative.
        maxTipDivisor = config.Bind(
            "Merchant",
            "Maximum Tip Effectiveness",
            1.3f,
            new ConfigDescription("Tipping the Merchant on Oxyde reduces the next quota's increase. By default, at 1.3, donating 100 coins results in a 23% quota reduction. By increasing this value, you can make it reduce the quota even further E.g. 1 = 0%, 1.3 = 23%, 1.5 = 33%, 2 = 50%, 3 = 66%, 4 = 75%, 10 = 90%, 20 = 95%", new AcceptableValueRange<float>(1f, 20))
        );

        // Range 1 to 10 allows speeding up but not slowing down, and 1 is normal speed.
        merchantSpeedMultiplier = config.Bind(
            "Merchant",
            "Merchant Speed Multiplier",
            1f,
            new ConfigDescription("Increases the speed of the Merchant's animations, making transactions faster. Might break shit if too high. Tested up to 4x speed where it seemed fine!", new AcceptableValueRange<float>(1f, 10f))
        );

        // True is described as setting the forced unlock chance to 0%.
        killEugene = config.Bind(
            "Enemies",
            "Kill Eugene",
            true,
            new ConfigDescription("If true, Eugene will no longer randomly be forcibly-unlocked when landing the ship by setting the chance to 0%.")
        );

        mistressAlwaysKill = config.Bind(
            "Enemies",
            "Mistress Always Kills",
            true,
            new ConfigDescription("If true, the Mistress will always kill a player when they catch them, instead of doing the whole beheading thing.")
        );

        // A default of 40 limits the range; only 0 gives back the unlimited behaviour.
        rabbitDistanceLimit = config.Bind(
            "Enemies",
            "Rabbit Distance Limit",
            40f,
            new ConfigDescription("The maximum distance you can actually trigger a Rabbit Magician's kill on a player. Set to 0 to disable, for the default infinite range.", new AcceptableValueRange<float>(0f, 999f))
        );

        preventBloodInOrbit = config.Bind(
            "Items",
            "Marrow Splitter - Prevent Blood in Orbit",
            true,
            new ConfigDescription("If true, The Marrow Splitter cannot generate blood when in Orbit.")
        );

        // Covers company moons because, per the description, they can be revisited without limit
        // to charge the item.
        preventBloodInCompanyMoons = config.Bind(
            "Items",
            "Marrow Splitter - Prevent Blood in Company Moons",
            true,
            new ConfigDescription("If true, The Marrow Splitter cannot generate blood when at Company Moons (Including Gordion, Oxyde, and Galetry) since they could be revisited infinitely to charge it as much as you want.")
        );

        preventDuplicateCubes = config.Bind(
            "Items",
            "Prevent Duplicate Cubes",
            true,
            new ConfigDescription("If true, the compactor cannot make duplicate cubes.")
        );

        // Default of 20 seconds; 0 is the off value, not an instant flare.
        oxydeFlareDuration = config.Bind(
            "Oxyde",
            "Oxyde Flare Duration",
            20f,
            new ConfigDescription("The duration (in seconds) of the flare when you used a LethalThingsReloaded Flaregun on Oxyde. Set to 0 to disable.", new AcceptableValueRange<float>(0f, 60f))
        );

        oxydeDeleteSpawnedGear = config.Bind(
            "Oxyde",
            "Delete Spawned Gear",
            true,
            new ConfigDescription("If true, MOST of the extra gear that can spawn on Oxyde 'E.g. Jetpacks, Nitro crates, Flashlights' won't spawn in.")
        );

        // Defaults to false, so on Deadline day gear is still deleted whenever
        // oxydeDeleteSpawnedGear is on, unless this is enabled.
        oxydeDontDeleteOnDeadline = config.Bind(
            "Oxyde",
            "Dont Delete Spawned Gear on Deadline",
            false,
            new ConfigDescription("If true, the extra gear that can spawn on Oxyde 'E.g. Jetpacks, Nitro crates, Flashlights' will not be deleted during Deadline day, since there is actually risk involved and it can't be done infinitely. This requires the 'Delete Spawned Gear' setting to be enabled.")
        );
    }
}
