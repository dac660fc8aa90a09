/*
 * Computes the duel health bonus for each round and converts it into whole boost-hp stacks.
 */
using UltimateCombatArena.Core.Configuration;

namespace UltimateCombatArena.Core.Rounds;

/// <summary>Deterministic per-round escalation for PvP health contracts.</summary>
public static class DuelBalance
{
    public const double PercentPerBoostHpStack = 10d;
    /// <summary>
    /// Grows geometrically from round 1. Example: base 20, growth 1.5, round 3 gives 20 × 1.5² =
    /// 45. Growth below 1 counts as 1, and a non-positive base gives 0.
    /// </summary>
    public static double HealthBonusPercent(int round, double basePercent,
        double growthPerRound) => basePercent <= 0d ? 0d
        : basePercent * Math.Pow(Math.Max(1d, growthPerRound), Math.Max(0, round - 1));
    public static double HealthBonusPercent(int round, SettingsStore settings) =>
        HealthBonusPercent(round, settings.Get(UcaSettings.PvP.DuelHealthBonusPercent),
            settings.Get(UcaSettings.PvP.DuelHealthBonusGrowth));
    /// <summary>
    /// One stack per 10 percent, with halves rounded away from zero: 45 gives 4.5, which becomes 5
    /// stacks. The result is clamped to 0..10,000.
    /// </summary>
    public static int BoostHpStacks(double bonusPercent) => (int)Math.Min(10_000d,
        Math.Max(0d, Math.Round(bonusPercent / PercentPerBoostHpStack,
            MidpointRounding.AwayFromZero)));
}
