/*
 * The settings of one chest type: availability, price, category weights and contents. UcaSettings
 * holds one group per chest type; each key is "chests.<chest>.<field>", so the keys stay unique
 * across the groups and apart from the shared "chests.*" settings.
 */
using System.Collections.Generic;
using System.Linq;
using UltimateCombatArena.Core.Chests;

namespace UltimateCombatArena.Core.Configuration;

/// <summary>Every per-chest setting definition of one chest type.</summary>
public sealed class ChestSettingGroup : ISettingGroup
{
    /// <summary>
    /// Builds every setting of one chest type; only availability and round-1 price take per-chest
    /// defaults. Every other field starts from the same default for all chest types.
    /// </summary>
    public ChestSettingGroup(ChestType type, bool enabled, int baseCost,
        Dictionary<DropCategory, double> categoryWeightDefaults)
    {
        // ToLowerInvariant keeps the key the same under every culture. Each key is this prefix
        // plus the field name.
        string p = "chests." + type.ToString().ToLowerInvariant() + ".";
        const SettingCategory c = SettingCategory.Chests;

        Enabled = new BoolSetting(p + "enabled", c, enabled, "Chest availability");
        // The first buyable round defaults to 1 and ranges from 1 to 99.
        MinRound = new IntSetting(p + "minRound", c, 1, 1, 99, "Chest availability: first round it can be bought");
        // Here 0 means no limit, so the default leaves purchases per round unlimited.
        MaxPerRound = new IntSetting(p + "maxPerRound", c, 0, 0, 99, "Chest availability: purchases per round (0 = no limit)");
        MaxPerMatch = new IntSetting(p + "maxPerMatch", c, 0, 0, 999, "Chest availability: purchases per match (0 = no limit)");
        BaseCost = new IntSetting(p + "baseCost", c, baseCost, 0, 100000, "Chest price in round 1");
        GrowthMode = new EnumSetting<PriceGrowthMode>(p + "growthMode", c, PriceGrowthMode.LinearPercent, "Chest price growth per round");
        // Feeds ChestPricing.GetPrice, which adds this percent of the base cost for each round
        // after the first. With 10 and base 25, round 3 costs 25 × 1.2 = 30.
        GrowthPercent = new FloatSetting(p + "growthPercent", c, 10, 0, 1000, "Chest price growth per round (percent of the base cost)");
        MinCost = new IntSetting(p + "minCost", c, 0, 0, 100000, "Chest price floor");
        // GetPrice applies MinCost first and then this cap, so a cap below the floor wins. 0
        // leaves the price uncapped.
        MaxCost = new IntSetting(p + "maxCost", c, 0, 0, 100000, "Chest price cap (0 = no cap)");
        AllowDlc = new BoolSetting(p + "allowDlc", c, true, "Chest contents: DLC items");
        AllowModded = new BoolSetting(p + "allowModded", c, true, "Chest contents: modded items");
        Whitelist = new TextSetting(p + "whitelist", c, string.Empty, 4000, "Chest contents: only these items (empty = all)");
        Blacklist = new TextSetting(p + "blacklist", c, string.Empty, 4000, "Chest contents: items this chest never gives");
        ItemWeights = new TextSetting(p + "itemWeights", c, string.Empty, 4000, "Chest contents: item weights (Key:weight, ...)");
        // ToDictionary builds a new map, so later changes to the passed defaults do not reach the
        // group. Each category gets its own key "chests.<chest>.weight.<category>", and its weight
        // is held between 0 and 100.
        CategoryWeights = categoryWeightDefaults.ToDictionary(
            kv => kv.Key,
            kv => new FloatSetting(p + "weight." + kv.Key.ToString().ToLowerInvariant(), c, kv.Value, 0, 100,
                "Chest rarity: chance of " + kv.Key + " in percent (0 = never)"));
    }

    public BoolSetting Enabled { get; }
    public IntSetting MinRound { get; }
    public IntSetting MaxPerRound { get; }
    public IntSetting MaxPerMatch { get; }
    public IntSetting BaseCost { get; }
    public EnumSetting<PriceGrowthMode> GrowthMode { get; }
    public FloatSetting GrowthPercent { get; }
    public IntSetting MinCost { get; }
    public IntSetting MaxCost { get; }
    public BoolSetting AllowDlc { get; }
    public BoolSetting AllowModded { get; }
    public TextSetting Whitelist { get; }
    public TextSetting Blacklist { get; }
    public TextSetting ItemWeights { get; }
    /// <summary>
    /// Definitions places these between the price settings and the contents settings.
    /// </summary>
    public IReadOnlyDictionary<DropCategory, FloatSetting> CategoryWeights { get; }

    /// <summary>Availability, price, rarity and contents, in the order the chest page shows them.</summary>
    public IEnumerable<SettingDefinition> Definitions =>
        new SettingDefinition[]
        {
            Enabled, MinRound, MaxPerRound, MaxPerMatch,
            BaseCost, GrowthMode, GrowthPercent, MinCost, MaxCost,
        }
        .Concat(CategoryWeights.Values)
        .Concat(new SettingDefinition[] { AllowDlc, AllowModded, Whitelist, Blacklist, ItemWeights });
}
