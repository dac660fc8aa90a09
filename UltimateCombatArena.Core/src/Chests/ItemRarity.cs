/*
 * Reads, writes and applies per-item tier overrides kept as one settings string. Parse turns the
 * text into a case-insensitive key-to-category map, Format writes it back sorted, and With passes
 * one edit through both. Effective and Apply read the map at lookup time and move an item only
 * between tiers of the same kind, so the catalog itself is never changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UltimateCombatArena.Core.Chests
{
    /// <summary>
    /// Per-item rarity overrides ("ItemKey:Tier, ItemKey:Tier"). A pure
    /// transform: an override is a read-time category swap, so removing an
    /// entry puts the item back with no cleanup. Only item↔item or
    /// equipment↔equipment swaps are allowed.
    /// </summary>
    public static class ItemRarity
    {
        // Order in which the settings menu cycles through the item tiers.
        private static readonly DropCategory[] ItemCategories =
        {
            DropCategory.White,
            DropCategory.Green,
            DropCategory.Red,
            DropCategory.LunarItem
        };

        /// <summary>
        /// Cycle order for equipment tiers. IsEquipment treats every category other than these two
        /// as an item tier.
        /// </summary>
        private static readonly DropCategory[] EquipmentCategories =
        {
            DropCategory.Equipment,
            DropCategory.LunarEquipment
        };

        public static bool IsEquipment(DropCategory category)
        {
            return category == DropCategory.Equipment || category == DropCategory.LunarEquipment;
        }

        /// <summary>The ordered choices a key's value menu cycles through.</summary>
        public static IReadOnlyList<DropCategory> ChoicesFor(DropCategory natural)
        {
            return IsEquipment(natural) ? EquipmentCategories : ItemCategories;
        }

        public static bool Compatible(DropCategory natural, DropCategory target)
        {
            return IsEquipment(natural) == IsEquipment(target);
        }

        public static Dictionary<string, DropCategory> Parse(string text)
        {
            var map = new Dictionary<string, DropCategory>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(text)) return map;
            // Commas and semicolons both separate pairs, and empty pieces from doubled separators
            // are dropped.
            foreach (string pair in text.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // The last colon splits key from value, so "a:b:Red" gives key "a:b". A pair with
                // no colon, or with its colon at the start, is skipped.
                int colon = pair.LastIndexOf(':');
                if (colon <= 0) continue;
                string key = pair.Substring(0, colon).Trim();
                string value = pair.Substring(colon + 1).Trim();
                if (key.Length == 0) continue;
                int asNumber;
                // This check must come before Enum.TryParse, which would also accept a number
                // string as a category value.
                if (int.TryParse(value, out asNumber)) continue; // numeric = stack cap, not a rarity
                DropCategory category;
                // Unknown tier names are skipped. A later pair for the same key, in any letter
                // case, replaces an earlier one.
                if (Enum.TryParse(value, true, out category) && Enum.IsDefined(typeof(DropCategory), category))
                    map[key] = category;
            }
            return map;
        }

        public static string Format(IReadOnlyDictionary<string, DropCategory> map)
        {
            // Keys are sorted case-insensitively so the same map always yields the same text, for
            // example "apple:Green, Banana:Red".
            return string.Join(", ", map
                .OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
                .Select(kv => kv.Key + ":" + kv.Value.ToString()));
        }

        /// <summary>
        /// Adds or removes one override, preserving the user's existing keys.
        /// No target, a target equal to the natural category, or one of the
        /// other tier kind removes the entry.
        /// </summary>
        public static string With(string text, string key, DropCategory natural, DropCategory? category)
        {
            Dictionary<string, DropCategory> map = Parse(text);
            // With natural White, a target of Green stores the pair. A target of White removes it,
            // and so does Equipment, because it is the other kind.
            if (!category.HasValue || category.Value == natural || !Compatible(natural, category.Value))
                map.Remove(key);
            else
                map[key] = category.Value;
            return Format(map);
        }

        /// <summary>
        /// The category an item's drops behave as under an override map: the
        /// override wins only when its tier kind matches the natural one, so a
        /// garbled cross-kind entry can never move an item.
        /// </summary>
        public static DropCategory Effective(DropCategory natural, string key, IReadOnlyDictionary<string, DropCategory> overrides)
        {
            DropCategory value;
            return overrides.TryGetValue(key, out value) && Compatible(natural, value) ? value : natural;
        }

        public static List<DropCatalogEntry> Apply(IEnumerable<DropCatalogEntry> catalog, IReadOnlyDictionary<string, DropCategory> overrides)
        {
            var result = new List<DropCatalogEntry>();
            foreach (DropCatalogEntry e in catalog)
            {
                DropCategory category = Effective(e.Category, e.Key, overrides);
                // Unchanged entries are reused as they are. A moved entry is rebuilt with the new
                // category, carrying over MaxStack and NeverDrop.
                result.Add(category == e.Category ? e : new DropCatalogEntry(e.Key, category, e.IsDlc, e.IsModded)
                {
                    MaxStack = e.MaxStack,
                    NeverDrop = e.NeverDrop
                });
            }
            return result;
        }
    }
}
