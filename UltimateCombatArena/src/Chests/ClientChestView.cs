/*
 * Keeps a client-side cache of chest rules, drop pools and chest limits, rebuilt lazily from the
 * host's key/value settings whenever ClientMatchState.SettingsRevision changes. Every public
 * accessor calls Refresh first, so callers need no setup step; Warm only moves the first build
 * earlier, and Invalidate forces the next access to rebuild. RarityColors turns a DropCategory
 * into a hex string and a Unity colour for display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UltimateCombatArena.Core.Chests;
using UltimateCombatArena.Core.Configuration;
using UltimateCombatArena.Diagnostics;
using UltimateCombatArena.Items;
using UltimateCombatArena.Networking;
using UltimateCombatArena.UI;

namespace UltimateCombatArena.Chests;

/// <summary>
/// Client-side source of the chest registry. It rebuilds chest rules and item
/// pools from the host settings and exposes the <see cref="ChestShopOffer"/>
/// for each chest type.
/// </summary>
internal static class ClientChestView
{
    public static bool AvailableDuringFarming { get; private set; }

    /// <summary>
    /// int.MinValue marks the cache as stale; Invalidate resets to it so the next Refresh rebuilds
    /// even when the settings revision has not moved.
    /// </summary>
    private static int _revision = int.MinValue;
    private static Dictionary<ChestType, ChestRules> _rules = new();
    private static Dictionary<ChestType, DropPool> _pools = new();
    /// <summary>
    /// Built once from the game catalog and reused across rebuilds; only rarity filtering and pool
    /// building rerun for each new revision.
    /// </summary>
    private static List<DropCatalogEntry>? _catalog;
    /// <summary>
    /// Defaults before the first Refresh; both limits are overwritten from settings on every
    /// rebuild.
    /// </summary>
    private static int _optionsPerChest = 1;
    private static int _maxRerollsPerChest;

    /// <summary>
    /// Number of distinct items a chest shows when the option count is raised
    /// above its one-item default.
    /// </summary>
    public static int OptionsPerChest
    {
        get
        {
            Refresh();
            return _optionsPerChest;
        }
    }

    /// <summary>Host-configured reroll cap.</summary>
    public static int MaxRerollsPerChest
    {
        get
        {
            Refresh();
            return _maxRerollsPerChest;
        }
    }

    /// <summary>The offer for a chest type, built from the cached rules and pool.</summary>
    public static ChestShopOffer? GetOffer(ChestType type)
    {
        Refresh();
        if (!_rules.TryGetValue(type, out ChestRules? rules) ||
            !_pools.TryGetValue(type, out DropPool? pool))
        {
            return null;
        }

        // The round is clamped to at least 1, so an offer requested before the first round (round
        // 0) is built as round 1.
        return new ChestShopOffer(rules, pool, Math.Max(1, ClientMatchState.Round));
    }

    /// <summary>Forces a rebuild on the next access.</summary>
    public static void Invalidate() => _revision = int.MinValue;

    /// <summary>
    /// Builds the cache ahead of time. Failures are only logged; the normal
    /// lazy path still builds the cache later.
    /// </summary>
    public static void Warm()
    {
        try
        {
            Refresh();
        }
        catch (Exception ex)
        {
            Log.Warning($"Chest view could not be prepared: {ex.Message}");
        }
    }

    private static void Refresh()
    {
        // Rebuilding is skipped only when the revision matches and rules exist; an empty rules map
        // triggers a rebuild on every access.
        if (_revision == ClientMatchState.SettingsRevision && _rules.Count > 0)
        {
            return;
        }

        // Starts from defaults and overlays each host value; entries that TrySetFromString rejects
        // are ignored, leaving the default in place.
        SettingsStore settings = UcaSettings.CreateDefaultStore();
        foreach (KeyValuePair<string, string> entry in ClientMatchState.Settings)
        {
            settings.TrySetFromString(entry.Key, entry.Value, out _);
        }

        _catalog ??= GameDropCatalog.Build();
        _rules = ChestRulesFactory.AllFromSettings(settings)
            .ToDictionary(kv => kv.Key, kv => kv.Value);
        // The parsed rarity setting is applied to the cached catalog before any pool is built, so
        // every chest type draws from the same adjusted list.
        List<DropCatalogEntry> catalog = ItemRarity.Apply(
            _catalog, ItemRarity.Parse(settings.Get(UcaSettings.Chests.ItemRarity)));
        _pools = _rules.ToDictionary(
            kv => kv.Key, kv => DropPoolBuilder.Build(kv.Value, catalog));
        AvailableDuringFarming = settings.Get(UcaSettings.Chests.AvailableDuringFarming);
        _optionsPerChest = settings.Get(UcaSettings.Chests.OptionsPerChest);
        _maxRerollsPerChest = settings.Get(UcaSettings.Chests.MaxRerollsPerChest);
        // The revision is stored only after every field is set; if a step above throws, the next
        // access retries the whole rebuild.
        _revision = ClientMatchState.SettingsRevision;

        foreach (DropPool pool in _pools.Values)
        {
            PickupIcons.Preload(pool);
        }
    }
}

/// <summary>
/// Maps the model's backend-neutral <see cref="DropCategory"/> onto the RoR2
/// tier colour.
/// </summary>
internal static class RarityColors
{
    public static UnityEngine.Color Of(DropCategory category)
    {
        // A hex string that fails to parse falls back to gray.
        return UnityEngine.ColorUtility.TryParseHtmlString("#" + Hex(category), out UnityEngine.Color color)
            ? color
            : UnityEngine.Color.gray;
    }

    /// <summary>
    /// Any category without its own case uses the final default hex.
    /// </summary>
    public static string Hex(DropCategory category) => category switch
    {
        DropCategory.White => "e8e8e8",
        DropCategory.Green => "77d34f",
        DropCategory.Red => "e9493a",
        DropCategory.Equipment => "ff9a26",
        _ => "5b8cff"
    };
}
