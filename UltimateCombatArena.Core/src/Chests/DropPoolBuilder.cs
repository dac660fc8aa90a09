/*
 * Turns a drop catalog and one chest's rules into a per-category pool of weighted candidates. Each
 * entry passes a chain of filters, takes its weight from the override map or a default of 1, and
 * lands in its category's list. The lists are then sorted by key, so the pool's order depends only
 * on its contents and not on catalog order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UltimateCombatArena.Core.Chests
{
    /// <summary>
    /// Builds the per-category candidate pool from the catalog and the chest's
    /// Rules (whitelist/blacklist + DLC/modded gates). Deterministic ordering so
    /// the same seed + same pool → same drops (multiplayer parity).
    /// </summary>
    public static class DropPoolBuilder
    {
        public static DropPool Build(ChestRules rules, IEnumerable<DropCatalogEntry> catalog)
        {
            var byCategory = new Dictionary<DropCategory, List<DropCandidate>>();
            foreach (DropCatalogEntry e in catalog)
            {
                if (e.NeverDrop) continue;
                // Categories the chest has no weight entry for are never collected, so the pool
                // holds only categories this chest can roll.
                if (!rules.CategoryWeights.ContainsKey(e.Category)) continue;
                if (e.IsDlc && !rules.AllowDlc) continue;
                if (e.IsModded && !rules.AllowModded) continue;
                if (ContainsKey(rules.Blacklist, e.Key)) continue;
                // The blacklist is checked first, so a key on both lists is excluded. An empty
                // whitelist means no restriction.
                if (rules.Whitelist.Count > 0 && !ContainsKey(rules.Whitelist, e.Key)) continue;

                double weight = 1;
                double w;
                if (TryGetWeight(rules.ItemWeightOverrides, e.Key, out w)) weight = w;
                // An override of 0 or below removes the item. An override of 2.5 makes it 2.5
                // times as likely as a default-weight item in the same category.
                if (weight <= 0) continue;

                List<DropCandidate> list;
                if (!byCategory.TryGetValue(e.Category, out list))
                {
                    list = new List<DropCandidate>();
                    byCategory.Add(e.Category, list);
                }
                list.Add(new DropCandidate(e, weight));
            }

            foreach (List<DropCandidate> list in byCategory.Values)
                list.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));

            return new DropPool(byCategory);
        }

        private static bool ContainsKey(IReadOnlyCollection<string> keys, string key)
        {
            // A HashSet answers with its own comparer, while any other collection is scanned
            // case-insensitively.
            var set = keys as HashSet<string>;
            if (set != null) return set.Contains(key);
            return keys.Any(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase));
        }

        private static bool TryGetWeight(IReadOnlyDictionary<string, double> weights, string key, out double weight)
        {
            // Exact lookup runs first, then a case-insensitive scan, so "Key" and "key" both find
            // an override. The first match in enumeration order wins.
            if (weights.TryGetValue(key, out weight)) return true;
            foreach (KeyValuePair<string, double> kv in weights)
                if (string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase))
                {
                    weight = kv.Value;
                    return true;
                }
            weight = 0;
            return false;
        }
    }
}
