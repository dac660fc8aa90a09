/*
 * Turns a plan into results by scoring every eligible entrant for each award and ranking them
 * deterministically. It then applies the minimum, solo and tie rules in that order. A set of
 * holders carried across the plan enforces the one-award-per-player rule, so earlier awards claim
 * players first. `Apply` then grants trophies to the winners through the ledger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UltimateCombatArena.Core.Endgame.Eligibility;
using UltimateCombatArena.Core.Endgame.Statistics;
using UltimateCombatArena.Core.Endgame.Trophies;
using UltimateCombatArena.Core.Players;

namespace UltimateCombatArena.Core.Endgame.Awards;

/// <summary>Resolves a planned roll against the ceremony's statistics; deterministic and snapshot-only.</summary>
public static class AwardResolver
{
    /// <summary>
    /// Resolves the planned awards in roll order. Unless multiple wins are allowed, a player may win at most
    /// one non-joke award per ceremony; under a solo ceremony an award only stands if the player reaches its
    /// solo threshold. Ties either all receive the award, go unawarded, or are broken by the tiebreak.
    /// </summary>
    public static IReadOnlyList<AwardResult> Resolve(IReadOnlyList<PlannedAward> plan,
        IReadOnlyList<EndgameParticipant> everyone, StatsSnapshot stats, AwardRules rules,
        Comparison<ParticipantId> tiebreak = null)
    {
        var results = new List<AwardResult>();
        // An entrant count of exactly one makes the whole ceremony solo, which turns on the solo
        // threshold check for every award.
        var entrants = AwardEligibility.CeremonyEntrants(everyone);
        bool solo = entrants.Count == 1;
        // Collects non-joke winners across the whole plan; it is only consulted when multiple wins
        // are disallowed.
        var holders = new HashSet<ParticipantId>();
        var order = tiebreak ?? DefaultTiebreak(stats);

        foreach (var item in plan)
        {
            var award = AwardCatalog.Find(item.Id);
            if (award == null)
                continue;

            var kind = award.IsJoke ? TrophyKind.Joke : TrophyKind.Bonus;
            var candidates = new List<AwardStanding>();
            foreach (var participant in entrants)
            {
                if (!AwardEligibility.MayCompete(participant, rules.EliminatedCompete))
                    continue;

                if (!rules.MultipleWins && !award.IsJoke && holders.Contains(participant.Id))
                    continue;

                // A participant with no stat line, a null score, NaN or infinity is left out
                // entirely, so they neither rank nor appear in the standings.
                var line = stats.Of(participant.Id);
                var score = line == null ? null : award.Score(line);
                if (score.HasValue && !double.IsNaN(score.Value) && !double.IsInfinity(score.Value))
                    candidates.Add(new AwardStanding(participant.Id, score.Value));
            }

            // Better values come first. Equal values are ordered by ascending participant value,
            // so the ranking and the shown standings never depend on the order of the entrants.
            candidates.Sort((a, b) => award.Better(a.Value, b.Value) ? -1
                : award.Better(b.Value, a.Value) ? 1 : a.Participant.Value.CompareTo(b.Participant.Value));

            // Taken before any checks, so skipped awards still report up to three standings.
            IReadOnlyList<AwardStanding> best = candidates.Take(3).ToList();

            if (candidates.Count == 0)
            {
                results.Add(Skip(award, kind, AwardSkipReason.NoCandidates, best));
                continue;
            }

            // Only the top value is tested against the minimum and solo threshold. If the top
            // value fails, every lower candidate would fail as well, so the award is skipped.
            var top = candidates[0].Value;
            if (!award.Qualifies(top))
            {
                results.Add(Skip(award, kind, AwardSkipReason.BelowMinimum, best));
                continue;
            }

            if (solo && !award.ReachesSolo(top))
            {
                results.Add(Skip(award, kind, AwardSkipReason.SoloThreshold, best));
                continue;
            }

            // Ties are decided by the definition's `Equal` comparison rather than exact equality,
            // and every candidate level with the top value counts as a leader.
            var leaders = candidates.Where(c => award.Equal(c.Value, top)).Select(c => c.Participant).ToList();
            IReadOnlyList<ParticipantId> winners;
            if (leaders.Count == 1 || rules.TieRule == AwardTieRule.Shared)
                winners = leaders;
            else if (rules.TieRule == AwardTieRule.NoAward)
            {
                results.Add(Skip(award, kind, AwardSkipReason.Tie, best));
                continue;
            }
            else
            {
                // Sorting by the tiebreak and taking the first leader gives exactly one winner; by
                // default, this is the leader who ranks best under `DefaultTiebreak`.
                leaders.Sort(order);
                winners = new[] { leaders[0] };
            }

            // Joke wins are never recorded, so winning a joke award does not block a player from
            // later non-joke awards.
            if (!award.IsJoke)
                foreach (var winner in winners)
                    holders.Add(winner);

            // Trophies per winner are raised to at least one even if the rule is zero or negative.
            results.Add(new AwardResult(award.Id, winners, top, Math.Max(1, rules.TrophiesPerAward), kind, AwardSkipReason.None, best));
        }

        return results;
    }

    /// <summary>
    /// Grants the awards' trophies through the trophy ledger, one grant per winner under the award's own
    /// source stamp. Idempotent via the ledger; returns how many trophies were newly granted.
    /// </summary>
    public static int Apply(IEnumerable<AwardResult> results, TrophyLedger ledger)
    {
        // Skipped results are ignored. The stamp "award:id:participant" identifies each grant, and
        // only grants the ledger reports as new are added to the count, each adding
        // `TrophiesEach`.
        int granted = 0;
        foreach (var result in results.Where(r => r.Given))
            foreach (var winner in result.Winners)
                if (ledger.Grant(winner, result.Kind, result.TrophiesEach, TrophyReason.Award, 0, result.AwardId,
                    $"award:{result.AwardId}:{winner.Value}"))
                    granted += result.TrophiesEach;

        return granted;
    }

    /// <summary>Default order: main trophies, then duel wins, then gold left, then participant order.</summary>
    public static Comparison<ParticipantId> DefaultTiebreak(StatsSnapshot stats) => (a, b) =>
    {
        // The comparison runs b against a, so larger values sort first. A missing stat line or
        // stat counts as zero. For example, if A and B both have 2 main trophies, and A has 5 duel
        // wins to B's 3, A comes first. The final fallback is ascending participant value.
        var sa = stats.Of(a);
        var sb = stats.Of(b);
        foreach (var key in new[] { StatKind.MainTrophies, StatKind.DuelWins, StatKind.GoldLeft })
        {
            int c = (sb?[key] ?? 0).CompareTo(sa?[key] ?? 0);
            if (c != 0)
                return c;
        }

        return a.Value.CompareTo(b.Value);
    };

    /// <summary>
    /// A skip carries no winners, a null value and zero trophies, which makes `Given` false.
    /// </summary>
    static AwardResult Skip(AwardDefinition award, TrophyKind kind, AwardSkipReason reason, IReadOnlyList<AwardStanding> best) =>
        new AwardResult(award.Id, Array.Empty<ParticipantId>(), null, 0, kind, reason, best);
}
