/*
 * Resolves one chest purchase into a drop result with two weighted picks off a shared seeded
 * random source: first a category, then an item inside it. Before picking, each category is cut
 * down to its eligible candidates, dropping zero-weight, excluded and stack-capped items, and a
 * category left empty is dropped from the first pick. CanRoll runs the same eligibility check
 * without drawing any random numbers.
 */
using System;
using System.Collections.Generic;
using UltimateCombatArena.Core.Common;

namespace UltimateCombatArena.Core.Chests
{
    /// <summary>
    /// Outcome of one roll. A failed roll has Success false, no candidate and a null ItemKey.
    /// </summary>
    public sealed class DropRollResult
    {
        private DropRollResult(bool success, DropCategory category, DropCandidate candidate)
        {
            Success = success;
            Category = category;
            Candidate = candidate;
        }

        public bool Success { get; }
        public DropCategory Category { get; }
        public DropCandidate Candidate { get; }
        public string ItemKey { get { return Candidate?.Key; } }

        internal static DropRollResult Ok(DropCategory category, DropCandidate candidate)
        {
            return new DropRollResult(true, category, candidate);
        }

        internal static DropRollResult Empty()
        {
            return new DropRollResult(false, DropCategory.White, null);
        }
    }

    /// <summary>
    /// Rolls a drop for a chest: pick a category by the chest's distribution,
    /// then an item by weight. Items at their stack cap are skipped. A category
    /// whose whole pool is at cap falls back to the remaining categories so the
    /// gold still returns something. Pure and seeded.
    /// </summary>
    public static class DropResolver
    {
        public static DropRollResult Roll(
            ChestRules rules,
            DropPool pool,
            DeterministicRandom rng,
            Func<string, int> ownedCount = null,
            ICollection<string> exclude = null)
        {
            // Categories that still have an eligible item, with their weights.
            var cats = new List<DropCategory>();
            // The three lists run in parallel: index i of each describes the same category, so the
            // picked index reads from all three.
            var catWeights = new List<double>();
            var eligibles = new List<List<DropCandidate>>();
            foreach (KeyValuePair<DropCategory, double> kv in rules.CategoryWeights)
            {
                if (kv.Value <= 0) continue;
                List<DropCandidate> eligible = Eligible(pool.GetCandidates(kv.Key), ownedCount, exclude);
                if (eligible.Count == 0) continue;
                cats.Add(kv.Key);
                catWeights.Add(kv.Value);
                eligibles.Add(eligible);
            }

            // With weights White 80 and Green 20 and every Green item at its cap, only White is
            // left in the list, so White is picked every time. A negative index, as when no
            // category survived, ends the roll empty.
            int catIndex = rng.PickWeightedIndex(catWeights);
            if (catIndex < 0) return DropRollResult.Empty();

            List<DropCandidate> items = eligibles[catIndex];
            var w = new double[items.Count];
            for (int i = 0; i < items.Count; i++) w[i] = items[i].Weight;
            // The item pick draws from the same random source right after the category pick, so
            // this draw order matters for seeded replays.
            int itemIndex = rng.PickWeightedIndex(w);
            if (itemIndex >= 0) return DropRollResult.Ok(cats[catIndex], items[itemIndex]);
            return DropRollResult.Empty();
        }

        /// <summary>
        /// True while at least one category still has an eligible item, so a
        /// chest whose remaining pool is entirely capped can be recognised.
        /// </summary>
        public static bool CanRoll(ChestRules rules, DropPool pool, Func<string, int> ownedCount = null)
        {
            // Unlike Roll, this ignores any exclude set, so it can answer true while Roll, given
            // exclusions, comes back empty.
            foreach (KeyValuePair<DropCategory, double> kv in rules.CategoryWeights)
            {
                if (kv.Value <= 0) continue;
                if (Eligible(pool.GetCandidates(kv.Key), ownedCount).Count > 0) return true;
            }
            return false;
        }

        private static List<DropCandidate> Eligible(
            IReadOnlyList<DropCandidate> candidates,
            Func<string, int> ownedCount,
            ICollection<string> exclude = null)
        {
            var eligible = new List<DropCandidate>(candidates.Count);
            foreach (DropCandidate c in candidates)
            {
                if (c.Weight <= 0) continue;
                if (exclude != null && exclude.Contains(c.Key)) continue;
                // A MaxStack of 0 or less means no cap, and with no ownedCount function caps are
                // never checked. With MaxStack 3 and 3 owned, the item is skipped.
                if (c.Entry.MaxStack > 0 && ownedCount != null && ownedCount(c.Key) >= c.Entry.MaxStack) continue;
                eligible.Add(c);
            }
            return eligible;
        }
    }
}
