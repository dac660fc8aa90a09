/*
 * Picks at most one struggling player from a set of candidates and sizes the gold support and the
 * comeback bonus they receive. Find scores each candidate's strength from wealth relative to the
 * average and lives relative to the maximum, ranks them, and names the weakest only if they fall
 * below a threshold share of the average strength. Support and Comeback then compute the amounts
 * from OutsiderRules. Wealth takes a candidate's figure from the ledger: balance plus net chest
 * spending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UltimateCombatArena.Core.Configuration;
using UltimateCombatArena.Core.Players;

namespace UltimateCombatArena.Core.Economy;

/// <summary>Society support is never locked out; the comeback bonus is never stacked on top of a zero support.</summary>
public sealed class OutsiderRules
{
    /// <summary>Seeds every field from the settings store.</summary>
    public static OutsiderRules FromSettings(SettingsStore s) => new()
    {
        Enabled = s.Get(UltimateCombatArena.Core.Configuration.UcaSettings.Outsider.Enabled),
        ThresholdPercent = s.Get(UltimateCombatArena.Core.Configuration.UcaSettings.Outsider.ThresholdPercent),
        GapSharePercent = s.Get(UltimateCombatArena.Core.Configuration.UcaSettings.Outsider.GapSharePercent),
        MinRoundSharePercent = s.Get(UltimateCombatArena.Core.Configuration.UcaSettings.Outsider.MinRoundSharePercent),
        ComebackPercent = s.Get(UltimateCombatArena.Core.Configuration.UcaSettings.Outsider.ComebackPercent),
    };

    /// <summary>
    /// These default values apply when the rules are built directly rather than through
    /// FromSettings.
    /// </summary>
    public bool Enabled { get; set; } = true;

    public int ThresholdPercent { get; set; } = 80;

    public int GapSharePercent { get; set; } = 35;

    public int MinRoundSharePercent { get; set; } = 25;

    public int ComebackPercent { get; set; } = 50;
}

/// <summary>
/// Wealth and lives are the only inputs to strength, and a negative value of either counts as 0.
/// </summary>
public readonly struct OutsiderCandidate
{
    public OutsiderCandidate(ParticipantId id, long wealth, int lives) { Id = id; Wealth = wealth; Lives = lives; }

    public ParticipantId Id { get; }

    public long Wealth { get; }

    public int Lives { get; }
}

public sealed class OutsiderDecision
{
    public OutsiderDecision(ParticipantId? outsider, long support, double strength, double averageStrength, double averageWealth,
        IReadOnlyList<KeyValuePair<ParticipantId, double>> ranking)
    {
        Outsider = outsider; Support = support; Strength = strength; AverageStrength = averageStrength; AverageWealth = averageWealth; Ranking = ranking;
    }

    public ParticipantId? Outsider { get; }

    public long Support { get; }

    public double Strength { get; }

    public double AverageStrength { get; }

    public double AverageWealth { get; }

    public IReadOnlyList<KeyValuePair<ParticipantId, double>> Ranking { get; }

    /// <summary>
    /// A shared empty decision with no outsider, zero support and an empty ranking.
    /// </summary>
    public static OutsiderDecision None { get; } = new(null, 0, 0, 0, 0, Array.Empty<KeyValuePair<ParticipantId, double>>());
}

/// <summary>
/// The outsider / society rule, kept pure so it can be tested without the game.
/// </summary>
public static class OutsiderRule
{
    public const double WealthWeight = 0.6;
    public const double LivesWeight = 0.4;

    /// <summary>Current balance plus gold already spent on chests: the player's economic capacity.</summary>
    public static long Wealth(EconomyLedger ledger, ParticipantId p) =>
        ledger.GetBalance(p) + ledger.GetTotal(p, GoldReason.ChestPurchase) - ledger.GetTotal(p, GoldReason.ChestRefund);

    public static OutsiderDecision Find(IReadOnlyList<OutsiderCandidate> candidates, long roundValue, OutsiderRules rules)
    {
        // A single candidate has no one to be compared against, so fewer than two candidates
        // yields no outsider.
        if (!rules.Enabled || candidates.Count < 2) return OutsiderDecision.None;

        var averageWealth = candidates.Average(c => Math.Max(0L, c.Wealth));
        var maxLives = candidates.Max(c => c.Lives);
        // Example: wealth 200 and 600 with lives 1 and 3 give an average wealth of 400 and maximum
        // lives of 3. The strengths are then 0.6 * 0.5 + 0.4 * 1/3 ≈ 0.433 and 0.6 * 1.5 + 0.4 * 1
        // = 1.3. When the average or the maximum is 0, that term counts as 1 for everyone.
        double Strength(OutsiderCandidate c) =>
            WealthWeight * (averageWealth > 0 ? Math.Max(0L, c.Wealth) / averageWealth : 1)
            + LivesWeight * (maxLives > 0 ? Math.Max(0, c.Lives) / (double)maxLives : 1);

        // The same key decides the outsider and the recap: weakest first, poorer then fewer lives on a tie.
        var ranked = candidates.Select(c => (Candidate: c, Strength: Strength(c)))
            .OrderBy(x => x.Strength).ThenBy(x => x.Candidate.Wealth).ThenBy(x => x.Candidate.Lives).ThenBy(x => x.Candidate.Id.Value).ToList();

        var averageStrength = ranked.Average(x => x.Strength);
        var ranking = ranked.Select(x => new KeyValuePair<ParticipantId, double>(x.Candidate.Id, x.Strength)).ToList();

        var top = ranked[0];
        // Continuing the example, the average strength is about 0.867 and the 80 % threshold about
        // 0.693, so 0.433 qualifies. The 1e-9 slack means a strength sitting exactly on the
        // threshold does not qualify. With a threshold of 100 % or less, candidates of equal
        // strength never produce an outsider.
        if (top.Strength >= averageStrength * rules.ThresholdPercent / 100.0 - 1e-9)
            return new OutsiderDecision(null, 0, top.Strength, averageStrength, averageWealth, ranking);

        return new OutsiderDecision(top.Candidate.Id, Support(top.Candidate.Wealth, averageWealth, roundValue, rules),
            top.Strength, averageStrength, averageWealth, ranking);
    }

    /// <summary>The poorer a player is against the average, the more; floored at a share of the finale so a poor player is never shut out.</summary>
    public static long Support(long wealth, double averageWealth, long roundValue, OutsiderRules rules)
    {
        // Example: an average of 400, a wealth of 200 and 35 % give a gap of 70, while a round
        // value of 1000 at 25 % gives a minimum of 250, so the support is 250. The gap rounds half
        // away from zero; the minimum rounds down.
        var gap = (long)Math.Round(Math.Max(0, averageWealth - Math.Max(0L, wealth)) * rules.GapSharePercent / 100.0, MidpointRounding.AwayFromZero);
        var minimum = Math.Max(0L, roundValue) * Math.Max(0, rules.MinRoundSharePercent) / 100;
        // With the default 50 % comeback share, a support of 250 leads to a comeback of 125.
        return Math.Max(gap, minimum);
    }

    /// <summary>Comeback on a won finale, as a share of the society support.</summary>
    public static long Comeback(long support, OutsiderRules rules) => support > 0 && rules.ComebackPercent > 0
        ? support * rules.ComebackPercent / 100 : 0;
}
