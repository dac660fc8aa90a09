/*
 * Picks which enemy a bot fights from candidates measured elsewhere. Choose drops hidden
 * candidates except the one already engaged and scores the rest with Score. It keeps the highest,
 * with the lower Id winning exact ties, and returns the winner with its score and a reason text
 * from Explain. Score starts from a distance term against a style-dependent reach. It then adds
 * bonuses and penalties for wounds, threat, the current fight, visibility and the candidate's
 * flags.
 */
using System;
using System.Collections.Generic;

namespace UltimateCombatArena.Core.Bots
{
    /// <summary>One possible enemy, already measured. Pure data so the ranking is testable.</summary>
    public sealed class TargetCandidate
    {
        public long Id { get; set; }

        /// <summary>Metres.</summary>
        public double Distance { get; set; }

        public double HealthFraction { get; set; } = 1.0;

        /// <summary>Line of sight to it.</summary>
        public bool Visible { get; set; } = true;

        /// <summary>The body's current target is this bot - it came *to* us.</summary>
        public bool TargetsMe { get; set; }

        /// <summary>
        /// Score ignores this flag; it only chooses the label in Explain.
        /// </summary>
        public bool IsElite { get; set; }

        public bool IsBoss { get; set; }

        /// <summary>A minion: worth fighting when in reach, not worth chasing.</summary>
        public bool IsMinion { get; set; }

        /// <summary>An opposing survivor taking part in the round.</summary>
        public bool IsParticipant { get; set; }

        /// <summary>Metres above the bot's feet.</summary>
        public double HeightAbove { get; set; }
    }

    /// <summary>
    /// Target is null with score 0 when nothing could be chosen. Reason then tells an empty list
    /// apart from one with nothing in sight.
    /// </summary>
    public sealed class TargetChoice
    {
        public TargetChoice(TargetCandidate? target, double score, string reason)
        {
            Target = target;
            Score = score;
            Reason = reason;
        }

        public TargetCandidate? Target { get; }

        public double Score { get; }

        public string Reason { get; }
    }

    /// <summary>
    /// Which enemy to fight. Separate from the mod so the ranking is testable.
    /// </summary>
    public static class BotTargeting
    {
        /// <summary>
        /// Best candidate, with a small bias toward the one already being fought - switching
        /// mid-fight every tick is as bad as having no target at all.
        ///
        /// A draw goes to the LOWER id. Enemies come out of hash-keyed
        /// collections whose order is unspecified in .NET, so without this a pair
        /// of opponents scoring exactly the same swapped places between runs.
        /// </summary>
        public static TargetChoice Choose(IReadOnlyList<TargetCandidate> candidates, long? currentId,
            CombatStyle style)
        {
            TargetCandidate? best = null;
            // Starting at negative infinity means the first eligible candidate is always taken,
            // however low it scores.
            double bestScore = double.NegativeInfinity;

            foreach (var c in candidates)
            {
                bool current = currentId.HasValue && c.Id == currentId.Value;
                // A target you CANNOT SEE is off limits: locking onto an enemy behind a wall
                // burns skills on a position the bot never sees. The one exception is the enemy
                // already engaged (current) - losing sight of it momentarily must not drop the
                // fight - and Score still prefers anything visible over it.
                if (!c.Visible && !current)
                {
                    continue;
                }

                var score = Score(c, current, style);
                // The best != null check only matters on the first pass. After that, equal scores
                // go to the smaller Id regardless of list order.
                if (score > bestScore || (score == bestScore && best != null && c.Id < best.Id))
                {
                    best = c;
                    bestScore = score;
                }
            }

            if (best == null)
            {
                return new TargetChoice(null, 0, candidates.Count == 0 ? "no enemies" : "no enemy in sight");
            }

            return new TargetChoice(best, bestScore, Explain(best, currentId.HasValue && best.Id == currentId.Value));
        }

        /// <summary>
        /// Example: for a ranged survivor, a target at 30 m with half health that is attacking the
        /// bot and is a round participant scores 1 - 0.5 + 0.3 + 0.35 + 0.25 = 1.4. The distance
        /// term bottoms out at -1 from twice the reach (60 m for melee, 120 m for ranged).
        /// </summary>
        public static double Score(TargetCandidate c, bool current, CombatStyle style)
        {
            // Past this range a target is not worth chasing.
            double reach = style == CombatStyle.Melee ? 30.0 : 60.0;

            // Nearer and more wounded targets score higher.
            var score = 1.0 - Math.Min(2.0, c.Distance / reach);
            score += (1.0 - Clamp01(c.HealthFraction)) * 0.6;
            if (c.TargetsMe)
            {
                score += 0.35;
            }
            if (current)
            {
                // Holding on to the current fight keeps the bot from switching every tick.
                score += 0.3;
            }
            if (!c.Visible)
            {
                // With the current bonus, a hidden current target nets -0.2, so an otherwise equal
                // visible enemy outscores it.
                score -= 0.5;
            }
            if (c.IsParticipant)
            {
                score += 0.25;
            }

            if (c.IsMinion && c.Distance > 12)
            {
                // A distant minion pulls the bot out of the fight.
                score -= 0.3;
            }
            if (c.IsBoss)
            {
                score -= 0.1;
            }
            // Height counts against a melee style only; the ranged score ignores it.
            if (style == CombatStyle.Melee && c.HeightAbove > 4)
            {
                score -= 0.6;
            }

            return score;
        }

        private static string Explain(TargetCandidate c, bool current)
        {
            var text = new System.Text.StringBuilder();
            // The label goes by the first matching flag: participant, then minion, boss, elite,
            // and otherwise monster.
            text.Append(c.IsParticipant ? "opponent" : c.IsMinion ? "helper" : c.IsBoss ? "boss" : c.IsElite ? "elite" : "monster");
            text.Append($" {c.Distance:0} m, health {c.HealthFraction:0.00}");
            if (c.TargetsMe)
            {
                text.Append(", attacks me");
            }
            if (current)
            {
                text.Append(c.Visible ? ", current" : ", current (searching)");
            }
            return text.ToString();
        }

        private static double Clamp01(double v) => v < 0 ? 0 : v > 1 ? 1 : v;
    }
}
