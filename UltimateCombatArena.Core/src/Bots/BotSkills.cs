/*
 * Decides which skill a bot presses this instant and records a reason for every slot. Decide
 * passes each skill through Refusal and turns a tapped primary into the UsePrimary flag. It
 * collects the rest as startable. It then either chains a ready burst behind a recently used
 * movement or escape skill, or takes the startable skill whose role comes earliest in Priority.
 * Refusal runs the general checks (usable, ready, interval, own health) before role-specific gates
 * that read the context's tactic, distance and target state. Nothing is kept between calls; timing
 * comes from each SkillView's SecondsSinceUse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UltimateCombatArena.Core.Common;

namespace UltimateCombatArena.Core.Bots
{
    /// <summary>
    /// When to actually press a skill key. Separate from *what* a skill does
    /// (SkillRule) so both can be tested without the game running.
    /// </summary>
    public static class BotSkills
    {
        /// <summary>
        /// Seconds after using a movement skill during which the bot may chain a burst
        /// skill into it.
        /// </summary>
        public const double ComboWindow = 1.2;

        /// <summary>
        /// The array index is the sort key in Decide, so earlier roles win. Array.IndexOf gives -1
        /// for a role missing here, which would sort ahead of Heal, so any role that can pass
        /// Refusal needs a place in this list.
        /// </summary>
        private static readonly SkillRole[] Priority =
        {
            SkillRole.Heal,
            SkillRole.Defensive,
            SkillRole.Escape,
            SkillRole.Mobility,
            SkillRole.Burst,
            SkillRole.Deploy,
            SkillRole.Buff,
            SkillRole.Damage,
        };

        /// <summary>
        /// What the bot wants to do this instant.
        ///
        /// If a movement skill was used within the combo window and a burst skill is ready,
        /// the burst is chained into it, so the kit reads as a combo instead of single presses.
        /// Otherwise the startable skill with the highest role priority wins.
        /// </summary>
        public static SkillChoice Decide(IReadOnlyList<SkillView> skills, SkillContext ctx, BotTuning tuning,
            DeterministicRandom? rng = null)
        {
            var choice = new SkillChoice();
            var startable = new List<SkillView>();

            foreach (var skill in skills)
            {
                var refusal = Refusal(skill, ctx);
                // Every slot gets an entry, refused or not, so the explanation output can say why
                // each skill was or was not used.
                choice.Reasons[skill.Slot] = refusal ?? $"use: {skill.Rule}";
                if (refusal != null)
                {
                    continue;
                }

                // Unknown press mode counts as a tap here. A primary with Hold, Charge or another
                // mode falls through and is started like any other skill.
                if (skill.Slot == SkillSlotKind.Primary &&
                    (skill.Rule.Press == PressMode.Unknown || skill.Rule.Press == PressMode.Tap))
                {
                    // A tapped primary is fired through the normal attack button
                    // instead of being started as a skill press.
                    choice.UsePrimary = true;
                    continue;
                }

                startable.Add(skill);
            }

            if (startable.Count == 0)
            {
                // Start stays unset, but UsePrimary may already be true, so the caller can still
                // fire the primary.
                return choice;
            }

            // A movement skill used within ComboWindow primes a ready burst skill, so the two
            // read as one committed combo. With a rng the chain is rolled against
            // BotTuning.ComboUse; without one it chains whenever ComboUse >= .5.
            bool mobilityLive = skills.Any(s =>
                (s.Rule.Role == SkillRole.Mobility || s.Rule.Role == SkillRole.Escape)
                && s.SecondsSinceUse < ComboWindow);
            // The combo check scans all skills, not just startable ones. A movement or escape
            // skill that is cooling down therefore still primes a burst for 1.2 s after its use.
            // The first burst in list order is the one chained.
            var burst = startable.FirstOrDefault(s => s.Rule.Role == SkillRole.Burst);
            // Without an rng the presets split cleanly: Easy (ComboUse 0.2) never chains, while
            // the default level (0.5) and every harder one always do.
            if (mobilityLive && burst != null
                && (rng == null ? tuning.ComboUse >= 0.5 : rng.Chance(tuning.ComboUse)))
            {
                choice.Start = burst;
                choice.Combo = true;
                return choice;
            }

            // First cannot throw because startable is non-empty here. Example: a startable Heal
            // and Damage give Heal (index 0 beats index 7). Two Damage skills go to the lower slot
            // value.
            choice.Start = startable
                .OrderBy(s => Array.IndexOf(Priority, s.Rule.Role))
                .ThenBy(s => (int)s.Slot)
                .First();

            return choice;
        }

        /// <summary>
        /// Why a skill will not be pressed right now, or null when it would be fine.
        /// Public so the explanation output and the tests share one definition.
        /// </summary>
        public static string? Refusal(SkillView s, SkillContext ctx)
        {
            var r = s.Rule;
            if (!r.IsUsable)
            {
                return "ignored: " + (r.Unsupported ?? "no use");
            }
            if (!s.Ready)
            {
                return "not ready";
            }
            // Example: MinInterval 8 with the last use 5.3 s ago gives "waits 2.7 s". The default
            // MinInterval of 0 never blocks a non-negative time.
            if (s.SecondsSinceUse < r.MinInterval)
            {
                return $"waits {r.MinInterval - s.SecondsSinceUse:0.0} s";
            }
            // The defaults OwnHealthBelow 2.0 and OwnHealthAbove -1.0 lie outside the 0-1 health
            // range, so these two checks only bite once a builder sets them. With Heal(0.4), own
            // health 0.5 is refused.
            if (ctx.OwnHealth >= r.OwnHealthBelow)
            {
                return $"health {ctx.OwnHealth:0.00} not below {r.OwnHealthBelow:0.00}";
            }
            if (ctx.OwnHealth <= r.OwnHealthAbove)
            {
                return $"health {ctx.OwnHealth:0.00} too low (costs health)";
            }

            if (r.Role == SkillRole.Heal)
            {
                return null;
            }
            if (!ctx.HasTarget)
            {
                return "no target";
            }

            // Escape is settled here, so it skips the visibility, target-health and range checks
            // entirely.
            if (r.Role == SkillRole.Escape)
            {
                return ctx.Tactic == Tactic.Retreat || ctx.Tactic == Tactic.Kite || ctx.DodgeNow
                    ? null
                    : $"no need to escape ({ctx.Tactic})";
            }

            if (r.Role == SkillRole.Defensive)
            {
                // OwnHealthBelow is the trigger here, and it was already checked above.
                return ctx.IncomingThreat > 0.6 || ctx.Tactic == Tactic.Retreat || ctx.Distance < 30
                    ? null
                    : "not under pressure";
            }

            // Mobility is also settled before the visibility and target-health checks, so it can
            // close on a target that is out of sight. Example: Mobility(10, 40) at 25 m while
            // approaching passes; at 45 m it is refused.
            if (r.Role == SkillRole.Mobility)
            {
                // A movement skill serves a retreat or a dodge at any distance; otherwise it
                // only closes a gap while approaching or finishing, within its range.
                if (ctx.Tactic == Tactic.Retreat || ctx.DodgeNow)
                {
                    return null;
                }
                if (ctx.Tactic != Tactic.Approach && ctx.Tactic != Tactic.Finish)
                {
                    return $"no gap to close ({ctx.Tactic})";
                }
                return ctx.Distance >= r.MinRange && ctx.Distance <= r.MaxRange
                    ? null
                    : $"distance {ctx.Distance:0} m outside {r.MinRange:0}-{r.MaxRange:0}";
            }

            if (!ctx.TargetVisible)
            {
                return "target not visible";
            }
            if (ctx.TargetHealth >= r.TargetHealthBelow)
            {
                return $"target health {ctx.TargetHealth:0.00} not below {r.TargetHealthBelow:0.00}";
            }
            if (ctx.Distance < r.MinRange || ctx.Distance > r.MaxRange)
            {
                return $"distance {ctx.Distance:0} m outside {r.MinRange:0}-{r.MaxRange:0}";
            }

            // A ranged survivor can keep firing while backing away; a melee survivor
            // retreating only wastes its cooldowns. Deploy skills are always fine.
            bool retreatIsFine = ctx.Style != CombatStyle.Melee;
            if (ctx.Tactic == Tactic.Retreat && !retreatIsFine && r.Role != SkillRole.Deploy)
            {
                return "retreating";
            }
            if (r.Role == SkillRole.Buff && ctx.Tactic != Tactic.Fight && ctx.Tactic != Tactic.Finish)
            {
                return $"no fight yet ({ctx.Tactic})";
            }
            return null;
        }
    }
}
