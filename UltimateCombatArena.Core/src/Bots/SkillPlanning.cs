/*
 * Plain data passed to and from skill planning: SkillView describes one slot, SkillContext the
 * fight situation, and SkillChoice the result with a reason per slot.
 */
using System.Collections.Generic;
using UltimateCombatArena.Core.Common;

namespace UltimateCombatArena.Core.Bots;

/// <summary>One skill slot of the body the bot plays, with its resolved profile.</summary>
public sealed class SkillView
{
    public SkillView(SkillSlotKind slot, ResolvedSkill skill, bool ready, double secondsSinceUse, string name)
    {
        Slot = slot;
        Skill = skill;
        Ready = ready;
        SecondsSinceUse = secondsSinceUse;
        Name = name;
    }

    public SkillSlotKind Slot { get; }
    public ResolvedSkill Skill { get; }
    /// <summary>
    /// Read through Skill on every access.
    /// </summary>
    public SkillRule Rule => Skill.Rule;
    public bool Ready { get; }
    /// <summary>Seconds since the skill was last activated.</summary>
    public double SecondsSinceUse { get; }
    public string Name { get; }
}

/// <summary>What the bot wants to do with its skills at one decision point.</summary>
public sealed class SkillContext
{
    public Tactic Tactic { get; set; }
    public CombatStyle Style { get; set; }
    public bool HasTarget { get; set; }
    public double Distance { get; set; }
    /// <summary>
    /// A context left unset counts the target as visible and both sides as at full health.
    /// </summary>
    public bool TargetVisible { get; set; } = true;
    public double OwnHealth { get; set; } = 1;
    public double TargetHealth { get; set; } = 1;
    public bool DodgeNow { get; set; }
    public double IncomingThreat { get; set; }
}

/// <summary>
/// Verdict of the skill planner for one cycle.
/// </summary>
public sealed class SkillChoice
{
    public SkillView? Start { get; set; }
    public bool UsePrimary { get; set; }
    public bool Combo { get; set; }
    /// <summary>
    /// Created empty with each choice, so callers can add to it without a null check.
    /// </summary>
    public Dictionary<SkillSlotKind, string> Reasons { get; } = new();
}
