/*
 * Turns award rules and a root seed into an ordered list of planned bonus awards, and converts
 * such a list to and from comma-separated text. Choose filters the catalog into a pool, takes
 * manual picks, fills the remaining slots with weighted draws, then optionally shuffles the
 * result. Encode and Decode are the text round trip for that result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UltimateCombatArena.Core.Common;

namespace UltimateCombatArena.Core.Endgame.Awards;

/// <summary>Chooses the planned bonus awards for one final round, deterministically.</summary>
public static class AwardSelection
{
    /// <summary>
    /// Builds the round's plan: manual picks first, then weighted-random draws from whatever pool remains, then the chosen order. Standard-only
    /// when the mode is Standard and no pick is declared. This is data only.
    /// </summary>
    public static IReadOnlyList<PlannedAward> Choose(AwardRules rules, ulong rootSeed)
    {
        // When bonuses are disabled or the count is below 1, the plan is empty and no seed stream
        // is created.
        if (!rules.BonusEnabled || rules.Count < 1) return Array.Empty<PlannedAward>();

        // Joke awards stay in the pool only when the rules allow them, and every later step,
        // manual picks included, is limited to this pool.
        var pool = AwardCatalog.All.Where(a => rules.Jokes || !a.IsJoke).ToList();
        var chosen = new List<PlannedAward>();

        // Manual picks keep their declared order (already in the canonical priority order when written by the UI).
        if (rules.Selection != AwardSelectionMode.Random)
        {
            var ids = AwardCatalog.ParseIds(rules.Manual);
            // An empty manual list falls back to the standard set only in Standard mode; in the
            // mixed mode an empty list leaves every slot to the random draws.
            if (ids.Count == 0 && rules.Selection == AwardSelectionMode.Standard) ids = AwardCatalog.StandardIds; // standard default only
            // Ids missing from the pool are skipped rather than counted, and Take stops at the
            // slot count, so extra manual picks are ignored.
            foreach (var id in ids.Where(id => pool.Any(a => a.Id == id)).Take(rules.Count))
                chosen.Add(new PlannedAward(id, randomlyChosen: false, hidden: false));
        }

        // Random picks fill the remaining slots from the rest of the pool, by weight.
        if (rules.Selection != AwardSelectionMode.Standard)
        {
            var rng = SeedDeriver.Create(rootSeed, "uca.awards", 0);
            var weights = AwardCatalog.ParseWeights(rules.Weights);
            // Already-chosen ids are removed here, so a random draw can never repeat a manual
            // pick.
            var rest = pool.Where(a => chosen.All(c => c.Id != a.Id)).ToList();
            while (chosen.Count < rules.Count && rest.Count > 0)
            {
                // Weights are rebuilt on each pass because rest shrinks; an award without a
                // configured weight counts as 1.0.
                var w = rest.Select(a => weights.TryGetValue(a.Id, out var v) ? v : 1.0).ToList();
                var index = rng.PickWeightedIndex(w);
                // A negative index ends the draws early, which can leave fewer awards than the
                // count.
                if (index < 0) break;
                chosen.Add(new PlannedAward(rest[index].Id, randomlyChosen: true, hidden: rules.HideRandom));
                rest.RemoveAt(index);
            }
        }

        // Ordering uses stream 1 from the root seed, while the draws above use stream 0.
        if (rules.Order == AwardOrder.Random)
            SeedDeriver.Create(rootSeed, "uca.awards", 1).Shuffle(chosen);

        return chosen;
    }

    /// <summary>Serializable form of a plan: <c>id,id?,id!…</c> — the trailing <c>?</c> marks a randomly chosen award, <c>!</c> a hidden one.</summary>
    public static string Encode(IEnumerable<PlannedAward> plan) =>
        string.Join(",", plan.Select(p => p.Id + (p.RandomlyChosen ? (p.Hidden ? "!" : "?") : string.Empty)));

    /// <summary>Inverse of <see cref="Encode"/>; unknown ids are dropped.</summary>
    public static IReadOnlyList<PlannedAward> Decode(string? text)
    {
        var list = new List<PlannedAward>();
        foreach (var raw in (text ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var token = raw.Trim();
            // A "!" implies random as well, which matches Encode: it writes "!" only for an award
            // that is both random and hidden, so "x!" decodes to x as random and hidden. A hidden
            // award that is not random encodes with no mark, so it decodes as plain.
            var hidden = token.EndsWith("!", StringComparison.Ordinal);
            var random = hidden || token.EndsWith("?", StringComparison.Ordinal);
            var id = random ? token[..^1] : token;
            var award = AwardCatalog.Find(id);
            // Later repeats of an id are skipped, so a decoded plan never names an award twice.
            if (award is not null && list.All(r => r.Id != award.Id))
                list.Add(new PlannedAward(award.Id, random, hidden));
        }
        return list;
    }
}
