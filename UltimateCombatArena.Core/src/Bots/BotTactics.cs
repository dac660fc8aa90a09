/*
 * Scores each tactic from a CombatSituation and picks one. Score yields fixed-formula scores for
 * Finish, Retreat, Kite, Approach, Fight and Reposition, or a lone Idle when there is no target.
 * Choose sorts them highest first, with ties going to the lower enum value. It may swap in the
 * runner-up as a deliberate mistake, and it wraps the result together with all scores for the
 * explanation output. Nothing is stored, so the same situation, tuning and rng state give the same
 * decision.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UltimateCombatArena.Core.Common;

namespace UltimateCombatArena.Core.Bots
{
    /// <summary>What the bot can observe about the fight. Filled in by the mod, plain numbers here.</summary>
    public sealed class CombatSituation
    {
        public bool IsDuel { get; set; }

        public bool TargetVisible { get; set; } = true;

        public bool HasTarget { get; set; }

        /// <summary>Distance to the target, metres.</summary>
        public double Distance { get; set; }

        /// <summary>1 = full health.</summary>
        public double OwnHealth { get; set; } = 1.0;

        public double TargetHealth { get; set; } = 1.0;

        /// <summary>Distance the kit wants to keep to the target. Supplied by the survivor profile.</summary>
        public double PreferredMin { get; set; }

        public double PreferredMax { get; set; } = 20.0;

        /// <summary>Own health (0-1) below which retreating is considered. Supplied by the survivor profile.</summary>
        public double FleeHealth { get; set; } = 0.3;

        public CombatStyle Style { get; set; }

        public int NearbyEnemies { get; set; }

        public double IncomingThreat { get; set; }

        /// <summary>1 = the main attack is up right now.</summary>
        public double DamageReady { get; set; } = 1.0;

        public bool EscapeReady { get; set; }
    }

    /// <summary>One decision, with the scores that produced it kept for the explanation output.</summary>
    public sealed class TacticDecision
    {
        public TacticDecision(Tactic tactic, IReadOnlyList<KeyValuePair<Tactic, double>> scores, bool mistake)
        {
            Tactic = tactic;
            Scores = scores;
            Mistake = mistake;
        }

        public Tactic Tactic { get; }

        public IReadOnlyList<KeyValuePair<Tactic, double>> Scores { get; }

        public bool Mistake { get; }

        /// <summary>
        /// Shows only the three highest scores, in the order Choose sorted them.
        /// </summary>
        public string Explain() => (Mistake ? "MISTAKE " : string.Empty)
            + string.Join(" ", Scores.Take(3).Select(s => $"{s.Key}={s.Value:0.00}"));
    }

    /// <summary>
    /// Utility scoring: every applicable tactic gets a score, the bot does the best one.
    /// </summary>
    public static class BotTactics
    {
        public static TacticDecision Choose(CombatSituation s, BotTuning tuning, DeterministicRandom? rng = null)
        {
            var scores = Score(s, tuning).OrderByDescending(kv => kv.Value).ThenBy(kv => (int)kv.Key).ToList();

            // Mistakes: occasionally the second-best option wins.
            bool mistake = rng != null && scores.Count > 1 && scores[1].Value > 0 && s.HasTarget
                && rng.Chance(tuning.Mistakes);
            // A mistake needs a target and a positive runner-up, so the bot never blunders into a
            // zero-scored tactic. With no target there is only Idle, and the count check fails
            // anyway.
            var pick = mistake ? scores[1].Key : scores[0].Key;

            return new TacticDecision(pick, scores, mistake);
        }

        /// <summary>All scores, for the explanation output and the tests.</summary>
        public static IEnumerable<KeyValuePair<Tactic, double>> Score(CombatSituation s, BotTuning tuning)
        {
            if (!s.HasTarget)
            {
                yield return new KeyValuePair<Tactic, double>(Tactic.Idle, 1.0);
                yield break;
            }

            double aggression = BotTuning.Clamp01(tuning.Aggression);
            double prefMin = Math.Max(0, s.PreferredMin);
            // Keeping prefMax at least 1 guarantees that the division in the approach score is
            // never by zero.
            double prefMax = Math.Max(prefMin + 1, s.PreferredMax);

            bool needsSpace = s.Style != CombatStyle.Melee;

            // Getting back on a target out of sight beats fighting a shadow; only the more
            // urgent tactics outscore it.
            double reposition = s.TargetVisible ? 0.0 : 0.95;

            // A target about to die is worth finishing.
            double finish = 0;
            if (s.TargetVisible && s.TargetHealth < 0.30)
            {
                // Example: target at 0.1, aggression 0.55 and own health 0.5 give 0.6 + 0.4 +
                // 0.165 = 1.165.
                finish = 0.6 + (0.30 - s.TargetHealth) * 2.0 + 0.3 * aggression
                    - (s.OwnHealth < 0.2 ? 0.35 : 0); // reckless when very low
            }

            // Below the survivor's flee line the bot wants to get away. Aggression lowers the
            // urge, incoming threat and a ready escape raise it, and a nearly dead target
            // counts against it.
            double retreat = 0;
            // The 0.05 floor keeps the division below from hitting zero. Example: FleeHealth 0.3,
            // own 0.15, aggression 0.55, threat 0.5, escape ready and target at 0.8 give 0.5 + 0.6
            // - 0.1925 + 0.1 + 0.1 = 1.1075.
            double fleeAt = Math.Max(0.05, s.FleeHealth);
            if (s.OwnHealth < fleeAt)
            {
                retreat = 0.5 + (fleeAt - s.OwnHealth) / fleeAt * 1.2
                    - 0.35 * aggression
                    + 0.2 * s.IncomingThreat
                    + (s.EscapeReady ? 0.1 : 0)
                    - (s.TargetHealth < 0.2 ? 0.3 : 0);
            }

            // Too close for a survivor that needs space: step away and fire.
            double kite = 0;
            if (needsSpace && s.Distance < prefMin)
            {
                // Example: prefMin 10 at 4 m gives 0.6 + 0.6 × 0.6 = 0.96.
                kite = 0.6 + (prefMin - s.Distance) / Math.Max(1, prefMin) * 0.6;
            }

            // With three or more enemies close, a survivor that needs space keeps its distance.
            if (needsSpace && s.NearbyEnemies >= 3)
            {
                // Example: four nearby enemies at aggression 0.55 give 0.85 + 0.1 - 0.11 = 0.84.
                // The larger of this and the distance-based kite score is kept.
                kite = Math.Max(kite, 0.85 + 0.1 * (s.NearbyEnemies - 3) - 0.2 * aggression);
            }

            double approach = 0;
            if (s.Distance > prefMax)
            {
                // The excess term is capped at 0.5, which is reached once the distance is double
                // prefMax. Example: prefMax 20 at 40 m with aggression 0.55 gives 0.55 + 0.5 +
                // 0.055 = 1.105.
                approach = 0.55 + Math.Min(0.5, (s.Distance - prefMax) / prefMax * 0.5) + 0.1 * aggression;
            }

            // A melee style has no lower bound, so any distance up to prefMax counts as in range.
            bool inRange = s.Distance >= (needsSpace ? prefMin : 0) && s.Distance <= prefMax;
            // Outside range Fight still scores 0.3, so it remains the fallback when every
            // conditional score is 0. In range with the main attack up, it scores 0.9.
            double fight = inRange
                ? 0.75 + 0.15 * BotTuning.Clamp01(s.DamageReady)
                : 0.3;

            yield return new KeyValuePair<Tactic, double>(Tactic.Finish, finish);
            yield return new KeyValuePair<Tactic, double>(Tactic.Retreat, retreat);
            yield return new KeyValuePair<Tactic, double>(Tactic.Kite, kite);
            yield return new KeyValuePair<Tactic, double>(Tactic.Approach, approach);
            yield return new KeyValuePair<Tactic, double>(Tactic.Fight, fight);
            yield return new KeyValuePair<Tactic, double>(Tactic.Reposition, reposition);
        }
    }
}
