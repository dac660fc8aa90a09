/*
 * Computes what a chest costs in a given round from its rules: the base cost grown by the growth
 * mode and percent, then held inside the cost bounds.
 */
using System;

namespace UltimateCombatArena.Core.Chests;

/// <summary>Chest prices per round.</summary>
public static class ChestPricing
{
    /// <summary>
    /// LinearPercent adds GrowthPercent of the base cost for every round after the first: base 25
    /// with 10 % costs 25, 27.5 → 28, 30 … The result is at least MinCost and, when MaxCost is
    /// above 0, at most MaxCost; it is never negative.
    /// </summary>
    public static int GetPrice(ChestRules rules, int round)
    {
        int steps = Math.Max(0, round - 1);
        double price = rules.BaseCost * (1 + rules.GrowthPercent / 100.0 * steps);
        int result = (int)Math.Min(int.MaxValue, Math.Round(price, MidpointRounding.AwayFromZero));
        result = Math.Max(result, rules.MinCost);
        if (rules.MaxCost > 0) result = Math.Min(result, rules.MaxCost);
        return Math.Max(0, result);
    }
}
