/*
 * Registers console commands that each hand their arguments to a Reports method and write the
 * returned text to the Unity log. The report builders return plain strings, so code other than the
 * commands can call them too. The settings and chest reports build a new store with
 * CreateDefaultStore on every call rather than keeping one between calls. The catalog and chest
 * reports also rebuild the drop catalog from the game's live item data each time. The chest report
 * then builds a pool, validates the rules against it and rolls a seeded run of openings.
 */
using System;
using System.Linq;
using System.Text;
using RoR2;
using UltimateCombatArena.Compatibility;
using UltimateCombatArena.Core.Chests;
using UltimateCombatArena.Core.Common;
using UltimateCombatArena.Core.Configuration;
using UltimateCombatArena.Items;
using UltimateCombatArena.Networking;
using UnityEngine;

namespace UltimateCombatArena.Diagnostics
{
    /// <summary>
    /// Console commands for support and support cases. They only read settings, simulate chest
    /// openings and peek into the live catalogs; joining a match is not required for any of them.
    /// </summary>
    internal static class UcaConCommands
    {
        [ConCommand(commandName = "uca_version", flags = ConVarFlags.None,
            helpText = "Ultimate Combat Arena: version, game build and compatibility info.")]
        private static void CCVersion(ConCommandArgs args)
        {
            Debug.Log(Reports.Version());
        }

        [ConCommand(commandName = "uca_settings", flags = ConVarFlags.None,
            helpText = "Lists Ultimate Combat Arena settings. Usage: uca_settings [filter]")]
        private static void CCSettings(ConCommandArgs args)
        {
            // A missing argument becomes an empty filter that is passed to Schema.Search
            // unchanged.
            Debug.Log(Reports.Settings(args.Count > 0 ? args.GetArgString(0) : string.Empty));
        }

        [ConCommand(commandName = "uca_chest_sim", flags = ConVarFlags.None,
            helpText = "Simulates chest openings with the REAL game item catalog and default rules. Usage: uca_chest_sim <small|medium|large|equipment|lunar> [count] [seed]")]
        private static void CCChestSim(ConCommandArgs args)
        {
            // Rejects the call when no chest type is given, before any parsing happens.
            args.CheckArgumentCount(1);
            // Parsing ignores case, so "Large" and "large" both map to the enum. Enum.TryParse
            // also accepts a numeric string, even one that names no chest type, so "7" is
            // refused by the IsDefined check.
            if (!Enum.TryParse(args.GetArgString(0), true, out ChestType type) || !Enum.IsDefined(typeof(ChestType), type))
            {
                Debug.LogWarning("Unknown chest type. Use small, medium, large, equipment or lunar.");
                return;
            }
            // The count is 10000 when TryGetArgInt yields null. It is then clamped to 1..1000000,
            // so 0 becomes 1 and 5000000 becomes 1000000.
            var count = Mathf.Clamp(args.TryGetArgInt(1) ?? 10000, 1, 1000000);
            // Without a third argument the seed comes from the current UTC ticks, so repeated
            // calls differ. Passing the seed explicitly is the only way to pin it.
            var seed = args.Count > 2 ? args.GetArgULong(2) : (ulong)DateTime.UtcNow.Ticks;
            Debug.Log(Reports.ChestSimulation(type, count, seed));
        }

        [ConCommand(commandName = "uca_catalog", flags = ConVarFlags.None,
            helpText = "Dumps the chest drop catalog built from the game (category, DLC, modded, excluded).")]
        private static void CCCatalog(ConCommandArgs args)
        {
            Debug.Log(Reports.Catalog(listItems: true));
        }

        [ConCommand(commandName = "uca_bots", flags = ConVarFlags.None,
            helpText = "Host: what every bot is doing and why — profile, target, tactic, skill choices and refusals, navigation, stuck recoveries, shopping.")]
        private static void CCBots(ConCommandArgs args)
        {
            Debug.Log(Reports.Bots());
        }
    }

    /// <summary>
    /// Plain text reports, usable from the console commands and from code.
    /// </summary>
    internal static class Reports
    {
        public static string Version()
        {
            var sb = new StringBuilder();
            sb.AppendLine($"{Language.GetString("UCA_MOD_NAME")} {PluginInfo.Version} / {Language.GetString("UCA_CHEST_LARGE")}");
            sb.AppendLine($"Game build: {GameEnvironment.BuildId} (tested: {(GameEnvironment.IsTestedBuild ? "yes" : "NO")})");
            sb.AppendLine($"Network entry: {NetworkCompatibility.Entry}");
            // Joins the identifier of every loaded content pack into one comma-separated line.
            sb.AppendLine($"Content packs: {string.Join(", ", System.Linq.Enumerable.Select(RoR2.ContentManagement.ContentManager.allLoadedContentPacks, p => p.identifier))}");
            sb.AppendLine($"Survivors: {SurvivorCatalog.survivorCount}, items: {ItemCatalog.itemCount}, equipment: {EquipmentCatalog.equipmentCount}, elites: {EliteCatalog.eliteCount}");
            return sb.ToString();
        }

        public static string Bots()
        {
            var all = UltimateCombatArena.Bots.BotBrain.All;
            // With an empty BotBrain.All the report is a fixed hint rather than an empty string.
            if (all.Count == 0)
            {
                return "No bots are running (bots exist only on the host during a UCA match; setting bots.count).";
            }
            var sb = new StringBuilder();
            foreach (var brain in all)
            {
                // One line per bot: its status described under its participant's display name.
                sb.AppendLine(brain.Status.Describe(brain.Participant.Core.DisplayName));
            }
            return sb.ToString();
        }

        public static string Settings(string filter)
        {
            var store = UcaSettings.CreateDefaultStore();
            var sb = new StringBuilder();
            var count = 0;
            foreach (var def in UcaSettings.Schema.Search(filter))
            {
                // Each line shows the key, the value read back as a string from the fresh store,
                // then category, status and what the setting affects.
                sb.AppendLine($"{def.Key} = {store.GetAsString(def.Key)}   [{def.Category}, {def.Status}] {def.Affects}");
                count++;
            }
            // The footer compares matches with the whole schema, for example "3 of 40 settings."
            // when the filter hits three keys.
            sb.AppendLine($"{count} of {UcaSettings.Schema.All.Count} settings.");
            return sb.ToString();
        }

        public static string Catalog(bool listItems)
        {
            var entries = GameDropCatalog.Build();
            var sb = new StringBuilder();
            // Groups are sorted by category key, and a category appears only when at least one
            // entry carries it.
            foreach (var group in entries.GroupBy(e => e.Category).OrderBy(g => g.Key))
            {
                var excluded = group.Count(e => e.NeverDrop);
                // Droppable is the group size minus its NeverDrop entries. The DLC and modded
                // counts include excluded entries, so they can exceed the droppable number.
                sb.AppendLine($"{group.Key}: {group.Count() - excluded} droppable, {excluded} excluded, {group.Count(e => e.IsDlc)} DLC, {group.Count(e => e.IsModded)} modded");
                if (listItems)
                {
                    // Only droppable keys are listed, indented under their category line.
                    sb.AppendLine("   " + string.Join(", ", group.Where(e => !e.NeverDrop).Select(e => e.Key)));
                }
            }
            return sb.ToString();
        }

        public static string ChestSimulation(ChestType type, int count, ulong seed)
        {
            var entries = GameDropCatalog.Build();
            // Rules for this chest type are derived from a fresh default store. The pool is what
            // DropPoolBuilder keeps from the live catalog under those rules.
            var rules = ChestRulesFactory.FromSettings(UcaSettings.CreateDefaultStore(), type);
            var pool = DropPoolBuilder.Build(rules, entries);

            var sb = new StringBuilder();
            // Prices for rounds 1 to 5 come from ChestPricing with these rules, joined as "a / b /
            // c / d / e".
            sb.AppendLine($"{type} chest x{count}, price rounds 1-5: {string.Join(" / ", System.Linq.Enumerable.Range(1, 5).Select(r => ChestPricing.GetPrice(rules, r)))}");
            // Validation issues are printed before any roll, so a broken configuration is visible
            // even when every roll fails.
            foreach (var issue in ChestRulesValidator.Validate(rules, pool))
            {
                sb.AppendLine("  " + issue);
            }
            foreach (var w in rules.CategoryWeights)
            {
                // Each configured category weight is printed beside how many pool items that
                // category holds, which shows up a weight placed on an empty category.
                sb.AppendLine($"  pool {w.Key}: {pool.CountIn(w.Key)} items, configured {w.Value:0.##}%");
            }

            // One random source is shared by every roll, so the whole run depends only on the seed
            // and the inputs above.
            var random = new DeterministicRandom(seed);
            var byCategory = new System.Collections.Generic.Dictionary<DropCategory, int>();
            var byItem = new System.Collections.Generic.Dictionary<string, int>();
            var failures = 0;
            for (var i = 0; i < count; i++)
            {
                var res = DropResolver.Roll(rules, pool, random);
                // Failed rolls are counted but never reach the category or item tallies.
                if (!res.Success)
                {
                    failures++;
                    continue;
                }
                byCategory[res.Category] = byCategory.TryGetValue(res.Category, out var c) ? c + 1 : 1;
                byItem[res.ItemKey] = byItem.TryGetValue(res.ItemKey, out var n) ? n + 1 : 1;
            }
            foreach (var kv in byCategory.OrderBy(k => k.Key))
            {
                // Percentages divide by the full count, failures included, so the category lines
                // add up to less than 100% when rolls fail. For example, 2500 of 10000 prints
                // 25.00%.
                sb.AppendLine($"  rolled {kv.Key}: {kv.Value} ({100.0 * kv.Value / count:0.00}%)");
            }
            // The top five items are ordered by how often they were rolled. "Distinct items"
            // counts every key rolled at least once.
            sb.AppendLine($"  failures: {failures}; distinct items: {byItem.Count}; top: " +
                          string.Join(", ", byItem.OrderByDescending(k => k.Value).Take(5).Select(k => $"{k.Key}={k.Value}")));
            return sb.ToString();
        }
    }
}
