/*
 * The award enums: an award's catalogue category, how its value is shown, and why an award was
 * skipped. AwardSkipReason travels as a number in the ceremony's wire lines, with None (the zero
 * value) for an award that was given.
 */
namespace UltimateCombatArena.Core.Endgame.Awards;

/// <summary>The catalogue group of an award; it also picks the award's accent colour.</summary>
public enum AwardCategory
{
    Combat,
    Farming,
    Economy,
    Survival,
    Extra,
    Joke
}

/// <summary>How an award's value is written.</summary>
public enum AwardValueFormat
{
    Integer,
    /// <summary>A 0..1 share shown as a percentage.</summary>
    Percent,
    Seconds,
    Decimal,
    Metres
}

/// <summary>Why an award was not given; None when it was.</summary>
public enum AwardSkipReason
{
    None,
    /// <summary>Nobody had a score for it.</summary>
    NoCandidates,
    /// <summary>The best value is below the award's minimum.</summary>
    BelowMinimum,
    /// <summary>A lone entrant did not reach the award's solo threshold.</summary>
    SoloThreshold,
    /// <summary>The best value was shared and the tie rule gives no award.</summary>
    Tie
}
