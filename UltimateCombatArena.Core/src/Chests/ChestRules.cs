/*
 * Holds per-chest purchase and drop settings and builds them from the settings store, one rules
 * object per chest type. Each chest's own blacklist is merged with a global one.
 */
using System.Collections.Generic;
using System.Linq;
using UltimateCombatArena.Core.Configuration;

namespace UltimateCombatArena.Core.Chests;

/// <summary>
/// The property defaults apply only to rules built by hand, because FromSettings overwrites every
/// property from the store.
/// </summary>
public sealed class ChestRules
{
    public ChestType Type { get; set; }
    public bool Enabled { get; set; } = true;
    public int BaseCost { get; set; }
    public PriceGrowthMode GrowthMode { get; set; } = PriceGrowthMode.LinearPercent;
    public double GrowthPercent { get; set; }
    public int MinCost { get; set; }
    public int MaxCost { get; set; } // 0 — без потолка
    /// <summary>
    /// CheckAvailability refuses purchases while the round is below this value.
    /// </summary>
    public int MinRound { get; set; } = 1;
    public int MaxPerRound { get; set; } // 0 — без лимита
    public int MaxPerMatch { get; set; } // 0 — без лимита
    public bool AllowDlc { get; set; } = true;
    public bool AllowModded { get; set; } = true;
    public IReadOnlyCollection<string> Whitelist { get; set; } = System.Array.Empty<string>();
    public IReadOnlyCollection<string> Blacklist { get; set; } = System.Array.Empty<string>();
    public IReadOnlyDictionary<string, double> ItemWeightOverrides { get; set; } = new Dictionary<string, double>();
    /// <summary>
    /// Category chances in percent. ChestRulesValidator expects the positive values to add up to
    /// 100, and 0 turns a category off.
    /// </summary>
    public IReadOnlyDictionary<DropCategory, double> CategoryWeights { get; set; } = new Dictionary<DropCategory, double>();
}

// Правила сундуков из хранилища настроек; чёрный список сундука
// дополняется общим чёрным списком.
public static class ChestRulesFactory
{
    public static ChestRules FromSettings(SettingsStore store, ChestType type)
    {
        // Resolves the setting keys for this chest type; each property below is read with its
        // matching key.
        var s = UcaSettings.Chests.For(type);
        // The blacklist is the union of this chest's list and the global chest list, so it
        // contains keys from either.
        return new ChestRules
        {
            Type = type,
            Enabled = store.Get<bool>(s.Enabled),
            BaseCost = store.Get<int>(s.BaseCost),
            GrowthMode = store.Get<PriceGrowthMode>(s.GrowthMode),
            GrowthPercent = store.Get<double>(s.GrowthPercent),
            MinCost = store.Get<int>(s.MinCost),
            MaxCost = store.Get<int>(s.MaxCost),
            MinRound = store.Get<int>(s.MinRound),
            MaxPerRound = store.Get<int>(s.MaxPerRound),
            MaxPerMatch = store.Get<int>(s.MaxPerMatch),
            AllowDlc = store.Get<bool>(s.AllowDlc),
            AllowModded = store.Get<bool>(s.AllowModded),
            Whitelist = KeyListParser.ParseKeys(store.Get<string>(s.Whitelist)),
            Blacklist = KeyListParser.ParseKeys(store.Get<string>(s.Blacklist))
                .Union(KeyListParser.ParseKeys(store.Get<string>(UcaSettings.Chests.Blacklist))).ToList(),
            ItemWeightOverrides = KeyListParser.ParseWeights(store.Get<string>(s.ItemWeights)),
            CategoryWeights = s.CategoryWeights.ToDictionary(
                kv => kv.Key, kv => store.Get<double>(kv.Value))
        };
    }

    /// <summary>
    /// Builds an entry for every ChestType value, enabled or not, so lookups by type in
    /// ChestPurchaseService find rules for each chest.
    /// </summary>
    public static IReadOnlyDictionary<ChestType, ChestRules> AllFromSettings(SettingsStore store)
    {
        var result = new Dictionary<ChestType, ChestRules>();
        foreach (ChestType t in System.Enum.GetValues(typeof(ChestType)))
        {
            result[t] = FromSettings(store, t);
        }

        return result;
    }
}
