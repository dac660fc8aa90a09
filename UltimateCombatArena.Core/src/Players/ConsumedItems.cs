/*
 * Matches catalog items whose names end in "Consumed" with the item named without that suffix, and
 * turns those pairs plus current inventory counts into a list of restores. FindPairs works only
 * from the set of names, Plan reads counts through a lookup the caller supplies, and RestoresFor
 * decides whether a restore happens at all. The results are plain values, and the caller applies
 * them to the game inventory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UltimateCombatArena.Core.Configuration;

namespace UltimateCombatArena.Core.Players
{
    /// <summary>A catalog name pair: device name and the original item it stands in for.</summary>
    public readonly struct ConsumedPair
    {
        public ConsumedPair(string consumed, string original)
        {
            Consumed = consumed;
            Original = original;
        }

        public string Consumed { get; }
        public string Original { get; }

        public override string ToString()
        {
            return Consumed + " -> " + Original;
        }
    }

    /// <summary>A held device and how many originals to restore into the inventory.</summary>
    public readonly struct ConsumedRestore
    {
        public ConsumedRestore(ConsumedPair pair, int count)
        {
            Pair = pair;
            Count = count;
        }

        public ConsumedPair Pair { get; }
        public int Count { get; }
    }

    /// <summary>
    /// Items that have a matching "Consumed" device in the catalog. The pairs are derived from the
    /// catalog names themselves rather than from a hand-kept map.
    /// </summary>
    public static class ConsumedItems
    {
        /// <summary>Every device's name is its original's plus this suffix.</summary>
        public const string Suffix = "Consumed";

        /// <summary>Ritual pages are left out of the pairing.</summary>
        public const string RitualPagePrefix = "Page";

        /// <summary>
        /// The device/original pairing rule over a catalog's names, sorted by device name. Every
        /// device name pairs with exactly one original. The suffix check keeps the scan cheap for
        /// the thousands of ordinary items.
        /// </summary>
        public static IReadOnlyList<ConsumedPair> FindPairs(IEnumerable<string> catalogNames)
        {
            if (catalogNames == null)
                throw new ArgumentNullException("catalogNames");
            // The set drops duplicate, null and empty names and makes the lookup of each original
            // cheap.
            HashSet<string> names = new HashSet<string>(catalogNames.Where(n => !string.IsNullOrEmpty(n)), StringComparer.Ordinal);
            // Requiring a name longer than the suffix excludes an entry named exactly "Consumed",
            // which would pair with an empty original.
            return names.Where(n => n.Length > Suffix.Length && n.EndsWith(Suffix, StringComparison.Ordinal))
                .Select(n => new ConsumedPair(n, n.Substring(0, n.Length - Suffix.Length)))
                .Where(p => names.Contains(p.Original))
                .Where(p => !IsRitualPage(p.Original))
                .OrderBy(p => p.Consumed, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>True for a ritual page: "Page" followed by an upper-case initial.</summary>
        public static bool IsRitualPage(string original)
        {
            return original != null
                && original.Length > RitualPagePrefix.Length
                && original.StartsWith(RitualPagePrefix, StringComparison.Ordinal)
                && char.IsUpper(original[RitualPagePrefix.Length]);
        }

        /// <summary>
        /// The restore as plain data: one restore per device found in the inventory, in the order of
        /// the given pairs. Every call re-reads the counts.
        /// </summary>
        public static IReadOnlyList<ConsumedRestore> Plan(IEnumerable<ConsumedPair> pairs, Func<string, int> countOf)
        {
            if (pairs == null)
                throw new ArgumentNullException("pairs");
            if (countOf == null)
                throw new ArgumentNullException("countOf");
            List<ConsumedRestore> restores = new List<ConsumedRestore>();
            foreach (ConsumedPair pair in pairs)
            {
                // countOf is called once per pair on every Plan call; a zero or negative count
                // adds no restore.
                int count = countOf(pair.Consumed);
                if (count > 0)
                    restores.Add(new ConsumedRestore(pair, count));
            }
            return restores;
        }

        /// <summary>
        /// Whether the inventory swap applies at all: the setting is on, AND this is a round start
        /// or the participant is a duelist.
        /// </summary>
        public static bool RestoresFor(bool enabled, bool roundStart, bool isDuelist)
        {
            // Example: with the setting on, a non-duelist gets a restore only at round start,
            // while a duelist always does; with it off, nobody does.
            return enabled && (roundStart || isDuelist);
        }
    }
}
