/*
 * Converts a strength percentage into counts of two health items and back, and into a damage
 * multiplier. The model is health = base × (1 + 0.1 × all BoostHp) / (1 + CutHp), measured against
 * what the bot's existing BoostHp already gives. HealthItems solves that formula, ResultPercent
 * evaluates it, and DuelExtraBoostHp takes the difference of two solutions. Percentages are
 * clamped to 10-1000 throughout.
 */
using System;

namespace UltimateCombatArena.Core.Bots
{
    /// <summary>
    /// Health items that bring a bot to its strength setting: each BoostHp copy adds 10% of
    /// base health, and each CutHp copy divides the total.
    /// </summary>
    public readonly struct BotHealthItems
    {
        public BotHealthItems(int boostHp, int cutHp)
        {
            BoostHp = boostHp;
            CutHp = cutHp;
        }

        public int BoostHp { get; }

        public int CutHp { get; }

        public override string ToString() => $"BoostHp x{BoostHp}, CutHp x{CutHp}";
    }

    /// <summary>The bot strength setter: how strong a bot is, as a percentage of its own baseline.</summary>
    public static class BotStrength
    {
        public const int MinPercent = 10;
        public const int MaxPercent = 1000;

        /// <summary>
        /// BoostHp/CutHp copies that bring a bot to <paramref name="percent"/>% of its baseline.
        /// BoostHp the bot already carries (<paramref name="otherBoostHp"/>) counts toward it.
        /// </summary>
        public static BotHealthItems HealthItems(int percent, int otherBoostHp = 0)
        {
            int clamped = Math.Max(MinPercent, Math.Min(MaxPercent, percent));
            if (clamped == 100)
            {
                return new BotHealthItems(0, 0);
            }

            double target = clamped / 100.0;
            double denominator = 1.0 + 0.1 * Math.Max(0, otherBoostHp);

            // Below 100% CutHp brings health to or under the target; BoostHp then tops it up.
            int cutHp = target >= 1.0 ? 0 : (int)Math.Ceiling(1.0 / target - 1e-9) - 1;

            // CutHp is the fewest divisions that reach or undershoot the target, and BoostHp then
            // rounds the remainder to whole copies. Example: 40% gives CutHp ceil(2.5) - 1 = 2 and
            // BoostHp (3 × 0.4 - 1) × 10 = 2, which ResultPercent reads back as 100 × 1.2 / 3 =
            // 40. The 1e-9 keeps an exact reciprocal, such as 50% (1 / 0.5 = 2), from rounding up
            // to an extra CutHp.
            double boostCopies = ((1 + cutHp) * target * denominator - 1.0) * 10.0 - Math.Max(0, otherBoostHp);
            return new BotHealthItems(
                Math.Max(0, (int)Math.Round(boostCopies, MidpointRounding.AwayFromZero)), cutHp);
        }

        /// <summary>
        /// The health percentage a bot actually ends up with from an item pair, kept here so
        /// tests can pin it without the game loaded.
        /// </summary>
        public static double ResultPercent(BotHealthItems items, int otherBoostHp = 0)
        {
            double baseline = 1.0 + 0.1 * Math.Max(0, otherBoostHp);
            return 100.0 * (1.0 + 0.1 * (Math.Max(0, otherBoostHp) + items.BoostHp))
                / (1 + items.CutHp) / baseline;
        }

        /// <summary>
        /// Extra BoostHp copies the setter needs when a duel boost of
        /// <paramref name="duelBoostHp"/> copies is already carried; never negative.
        /// </summary>
        public static int DuelExtraBoostHp(int percent, int duelBoostHp)
        {
            // Example: 250% with a 5-copy duel boost needs 23 copies, against 15 without it, so 8
            // extra.
            return Math.Max(0, HealthItems(percent, duelBoostHp).BoostHp - HealthItems(percent, 0).BoostHp);
        }

        /// <summary>Damage multiplier the "Bot strength" damage patch applies (1.0 = no change).</summary>
        public static double DamageMultiplier(int percent)
        {
            return Math.Max(MinPercent, Math.Min(MaxPercent, percent)) / 100.0;
        }
    }
}
