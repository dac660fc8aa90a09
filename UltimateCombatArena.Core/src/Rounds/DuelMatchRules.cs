/*
 * Holds the duel settings, a per-player duel tally and the gold and eliminations that result from
 * a resolved duel. FromSettings copies every rule from the settings store into a new rules object.
 */
using System.Collections.Generic;
using UltimateCombatArena.Core.Configuration;

namespace UltimateCombatArena.Core.Rounds;

/// <summary>Duel rules, read from settings.</summary>
public sealed class DuelMatchRules
{
    /// <summary>
    /// These defaults apply only to instances built directly, since FromSettings assigns every
    /// property. Without an initializer, DrawRule, DisconnectRule and MaxRounds start at their zero
    /// values.
    /// </summary>
    public bool DuelsEnabled { get; set; } = true;
    public int LivesLostPerDefeat { get; set; } = 1;
    public DrawRule DrawRule { get; set; }
    public TimeoutRule TimeoutRule { get; set; } = TimeoutRule.HigherHealthFractionWins;
    public DisconnectRule DisconnectRule { get; set; }
    public int MaxRounds { get; set; }
    public bool AvoidRepeats { get; set; } = true;
    /// <summary>Duels per round per player.</summary>
    public int DuelsPerRound { get; set; } = 1;
    /// <summary>Gold a winner earns for a duel (Economy:DuelWinReward).</summary>
    public long WinReward { get; set; }
    public long LoserCompensation { get; set; }

    /// <summary>
    /// Reads the general duel settings plus both economy rewards. The economy values are stored as
    /// long, allowing large gold amounts.
    /// </summary>
    public static DuelMatchRules FromSettings(SettingsStore s) => new()
    {
        DuelsEnabled = s.Get(UcaSettings.General.DuelsEnabled),
        LivesLostPerDefeat = s.Get(UcaSettings.General.LivesLostPerDefeat),
        DrawRule = s.Get(UcaSettings.General.DrawRule),
        TimeoutRule = s.Get(UcaSettings.General.TimeoutRule),
        DisconnectRule = s.Get(UcaSettings.General.DisconnectRule),
        MaxRounds = s.Get(UcaSettings.General.MaxRounds),
        AvoidRepeats = s.Get(UcaSettings.General.AvoidRepeatOpponents),
        DuelsPerRound = s.Get(UcaSettings.General.DuelsPerRound),
        WinReward = s.Get(UcaSettings.Economy.DuelWinReward),
        LoserCompensation = s.Get(UcaSettings.Economy.DuelLoserCompensation),
    };
}

/// <summary>Running win/loss/draw/bye record per player.</summary>
public sealed class DuelRecord
{
    /// <summary>
    /// The setters are internal, so only code in this assembly can change the tally.
    /// </summary>
    public int Wins { get; internal set; }
    public int Losses { get; internal set; }
    public int Draws { get; internal set; }
    public int Byes { get; internal set; }
}

/// <summary>Resolved duel results: gold changes and eliminations.</summary>
public sealed class DuelSettlement
{
    /// <summary>
    /// The constructor is internal, so settlements are created only inside this assembly. The
    /// dictionary and list are stored exactly as passed.
    /// </summary>
    internal DuelSettlement(DuelOutcome outcome,
        IReadOnlyDictionary<Players.ParticipantId, long> gold,
        IReadOnlyList<Players.ParticipantId> eliminated)
    {
        Outcome = outcome;
        Gold = gold;
        Eliminated = eliminated;
    }

    public DuelOutcome Outcome { get; }
    /// <summary>Gold changes per participant.</summary>
    public IReadOnlyDictionary<Players.ParticipantId, long> Gold { get; }
    public IReadOnlyList<Players.ParticipantId> Eliminated { get; }
}
