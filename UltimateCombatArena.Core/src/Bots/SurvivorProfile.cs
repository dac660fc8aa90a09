/*
 * Describes, per survivor body, when and how each skill may be pressed, and resolves the rule for
 * a live slot. SkillRule values are made by static builders and refined by chained modifiers, each
 * of which returns a changed copy and leaves the original alone. SurvivorProfile collects slot
 * rules and state rules through chained calls. Resolve tries the normalized state name, then the
 * slot, then the generic fallback, and tags the result with its source. BotSkills reads the
 * resolved rule's role, ranges, health limits and interval when deciding presses.
 */
using System;
using System.Collections.Generic;
using UltimateCombatArena.Core.Configuration;

namespace UltimateCombatArena.Core.Bots
{
    /// <summary>
    /// What one skill slot does and when the bot is allowed to press it.
    /// Ranges are in metres to the target; health fractions are 0-1, own or target.
    /// </summary>
    public sealed class SkillRule
    {
        /// <summary>What the skill is for. Ignore keeps the selector honest.</summary>
        public SkillRole Role { get; private set; } = SkillRole.Damage;

        /// <summary>
        /// MinRange and MaxRange are both inclusive in BotSkills.Refusal. The defaults of 0 and 30
        /// m apply to any rule built without explicit bounds.
        /// </summary>
        public double MinRange { get; private set; }

        /// <summary>Upper range limit in metres.</summary>
        public double MaxRange { get; private set; } = 30;

        /// <summary>How the button is pressed. Unknown means: tap it.</summary>
        public PressMode Press { get; private set; } = PressMode.Unknown;

        /// <summary>Hold/charge length in seconds (Hold, Charge, HoldConfirm).</summary>
        public double HoldSeconds { get; private set; } = 0.6;

        /// <summary>Presses for PressMode.Confirm.</summary>
        public int ConfirmPresses { get; private set; } = 1;

        /// <summary>Only used while own health is below this.</summary>
        public double OwnHealthBelow { get; private set; } = 2.0;

        /// <summary>Only used while own health is above this (skills that cost health).</summary>
        public double OwnHealthAbove { get; private set; } = -1.0;

        /// <summary>Only used while the target's health is below this.</summary>
        public double TargetHealthBelow { get; private set; } = 2.0;

        /// <summary>Earliest time between two uses of this slot, seconds.</summary>
        public double MinInterval { get; private set; }

        /// <summary>Aim at the target's feet instead of its centre.</summary>
        public bool AimAtFeet { get; private set; }

        /// <summary>Why the rule is Ignore; shown verbatim in the explanation output.</summary>
        public string? Unsupported { get; private set; }

        /// <summary>
        /// Refusal checks this first, so an Ignore rule is refused before readiness or range
        /// matter.
        /// </summary>
        public bool IsUsable => Role != SkillRole.Ignore;

        // ---- builders (ruleset entries read like a table of play) ----

        public static SkillRule Damage(double min, double max) => new()
            { Role = SkillRole.Damage, MinRange = min, MaxRange = max };

        /// <summary>
        /// Damage leaves Press at Unknown while the other builders set Tap. Decide treats the two
        /// alike for a primary.
        /// </summary>
        public static SkillRule Burst(double min, double max) => new()
            { Role = SkillRole.Burst, MinRange = min, MaxRange = max, Press = PressMode.Tap };

        /// <summary>A closing skill.</summary>
        public static SkillRule Mobility(double min, double max) => new()
            { Role = SkillRole.Mobility, MinRange = min, MaxRange = max, Press = PressMode.Tap };

        /// <summary>
        /// The 1000 m bound makes range irrelevant, and Refusal never checks range for Escape
        /// anyway.
        /// </summary>
        public static SkillRule Escape() => new()
            { Role = SkillRole.Escape, MinRange = 0, MaxRange = 1000, Press = PressMode.Tap };

        /// <summary>
        /// Example: Defensive(0.5) is refused at own health 0.5 or above. Below that it still needs
        /// high threat, a retreat or a target within 30 m.
        /// </summary>
        public static SkillRule Defensive(double ownHealthBelow) => new()
            { Role = SkillRole.Defensive, MaxRange = 1000, Press = PressMode.Tap, OwnHealthBelow = ownHealthBelow };

        /// <summary>
        /// MinRange stays 0, so a deploy works from point blank out to max, at most once per
        /// interval.
        /// </summary>
        public static SkillRule Deploy(double max, double interval) => new()
            { Role = SkillRole.Deploy, MaxRange = max, Press = PressMode.Tap, MinInterval = interval };

        public static SkillRule Buff(double max) => new()
            { Role = SkillRole.Buff, MaxRange = max, Press = PressMode.Tap };

        /// <summary>
        /// Refusal clears Heal before any target check, so it works with no enemy at all.
        /// </summary>
        public static SkillRule Heal(double ownHealthBelow) => new()
            { Role = SkillRole.Heal, MaxRange = 1000, Press = PressMode.Tap, OwnHealthBelow = ownHealthBelow };

        /// <summary>
        /// The reason shows up in Refusal as "ignored: ..." and in ToString.
        /// </summary>
        public static SkillRule Ignore(string reason) => new() { Role = SkillRole.Ignore, Unsupported = reason };

        public SkillRule Hold() => With(r => r.Press = PressMode.Hold);

        public SkillRule Tap() => With(r => r.Press = PressMode.Tap);

        public SkillRule Charge(double seconds) => With(r => { r.Press = PressMode.Charge; r.HoldSeconds = seconds; });

        /// <summary>
        /// Fewer than one press is raised to one.
        /// </summary>
        public SkillRule Confirm(int presses = 1) => With(r => { r.Press = PressMode.Confirm; r.ConfirmPresses = Math.Max(1, presses); });

        public SkillRule HoldConfirm(double seconds) => With(r => { r.Press = PressMode.HoldConfirm; r.HoldSeconds = seconds; });

        public SkillRule Feet() => With(r => r.AimAtFeet = true);

        public SkillRule Every(double seconds) => With(r => r.MinInterval = seconds);

        /// <summary>
        /// Refusal rejects at or below the fraction, so WhenHealthAbove(0.3) blocks the skill at
        /// exactly 0.3.
        /// </summary>
        public SkillRule WhenHealthAbove(double fraction) => With(r => r.OwnHealthAbove = fraction);

        /// <summary>
        /// Overrides a builder's value too, so WhenHealthBelow on a Heal replaces its trigger.
        /// </summary>
        public SkillRule WhenHealthBelow(double fraction) => With(r => r.OwnHealthBelow = fraction);

        public SkillRule WhenTargetBelow(double fraction) => With(r => r.TargetHealthBelow = fraction);

        /// <summary>
        /// MemberwiseClone is shallow, but every property is a number, bool, enum or string, so the
        /// copy shares nothing mutable with its source. Chaining several variants from one base
        /// rule therefore leaves the base unchanged.
        /// </summary>
        private SkillRule With(Action<SkillRule> change)
        {
            var copy = (SkillRule)MemberwiseClone();
            change(copy);
            return copy;
        }

        public override string ToString() =>
            Unsupported == null ? $"{Role} {MinRange:0}-{MaxRange:0} m {Press}" : "Ignore (" + Unsupported + ")";
    }

    /// <summary>What the mod can see about a skill component. Everything defaults to "unknown".</summary>
    public sealed class SkillHints
    {
        public bool MustKeyPress { get; set; }

        /// <summary>A combat skill; false for interactor/utility machines.</summary>
        public bool IsCombatSkill { get; set; } = true;

        public string Machine { get; set; } = "Weapon";
    }

    /// <summary>
    /// Source is the string Resolve assigns: "state", "slot" or "generic".
    /// </summary>
    public sealed class ResolvedSkill
    {
        public ResolvedSkill(SkillRule rule, string source)
        {
            Rule = rule;
            Source = source;
        }

        public SkillRule Rule { get; }

        /// <summary>Where the rule came from - shown in the output so a check reveals the gap.</summary>
        public string Source { get; }
    }

    /// <summary>
    /// Maps each survivor's kit onto the skill slots. Skills are per survivor because the same
    /// slot means different things on different bodies. Survivors without an entry use the
    /// generic conservative rules but are flagged GENERIC, so a check run shows where coverage
    /// is missing.
    /// </summary>
    public sealed class SurvivorProfile
    {
        /// <summary>
        /// Keyed by slot; a second Slot call for the same slot replaces the first.
        /// </summary>
        private readonly Dictionary<SkillSlotKind, SkillRule> _slots = new();
        /// <summary>
        /// Keys are stored normalized and compared ordinally. Matching is therefore case-sensitive,
        /// and the namespace prefix is optional.
        /// </summary>
        private readonly Dictionary<string, SkillRule> _states = new(StringComparer.Ordinal);

        public SurvivorProfile(string body, CombatStyle style, double preferredMin, double preferredMax, double fleeHealth)
        {
            Body = body;
            Style = style;
            PreferredMin = preferredMin;
            PreferredMax = preferredMax;
            FleeHealth = fleeHealth;
        }

        public string Body { get; }

        public CombatStyle Style { get; }

        /// <summary>Distance (m) kept to the target.</summary>
        public double PreferredMin { get; }

        public double PreferredMax { get; }

        /// <summary>Own health (0-1) below which this body stops over-extending.</summary>
        public double FleeHealth { get; }

        /// <summary>
        /// Set only by MarkGeneric and never cleared.
        /// </summary>
        public bool IsGeneric { get; private set; }

        public string Notes { get; private set; } = string.Empty;

        /// <summary>
        /// Exposes the same dictionary read-only, keyed by normalized names.
        /// </summary>
        public IReadOnlyDictionary<string, SkillRule> StateRules => _states;

        public SurvivorProfile Slot(SkillSlotKind slot, SkillRule rule)
        {
            _slots[slot] = rule;
            return this;
        }

        /// <summary>
        /// A rule for one concrete skill state (fully qualified state name), overriding the slot rule.
        /// </summary>
        public SurvivorProfile State(string state, SkillRule rule)
        {
            // Normalize drops the 13-character "EntityStates." prefix, so the full and short forms
            // of one state share an entry and the later call wins.
            _states[Normalize(state)] = rule;
            return this;
        }

        public SurvivorProfile Note(string note)
        {
            // Example: Note("a").Note("b") leaves Notes as "a; b".
            Notes = Notes.Length == 0 ? note : Notes + "; " + note;
            return this;
        }

        /// <summary>
        /// Rule for a live slot, and where it came from: the state rule wins, then the slot
        /// rule, then the generic rule for the slot.
        /// </summary>
        public ResolvedSkill Resolve(SkillSlotKind slot, string? state, SkillHints? hints = null)
        {
            // A null state goes straight to the slot lookup, and a state with no entry falls
            // through the same way.
            if (state != null && _states.TryGetValue(Normalize(state), out var stateRule))
            {
                return new ResolvedSkill(stateRule, "state");
            }
            if (_slots.TryGetValue(slot, out var slotRule))
            {
                return new ResolvedSkill(slotRule, "slot");
            }
            // The fallback gets default hints when none are passed, plus this profile's
            // PreferredMax.
            return new ResolvedSkill(
                SurvivorProfiles.GenericRule(slot, hints ?? new SkillHints(), PreferredMax), "generic");
        }

        /// <summary>
        /// Internal, so only code in this assembly can flag a profile as generic.
        /// </summary>
        internal SurvivorProfile MarkGeneric()
        {
            IsGeneric = true;
            return this;
        }

        /// <summary>
        /// Normalizes one state name for matching: strips the "EntityStates." namespace prefix.
        /// Short names have no namespace to strip.
        /// </summary>
        public static string Normalize(string state) =>
            state.StartsWith("EntityStates.", StringComparison.Ordinal) ? state.Substring(13) : state;
    }
}
