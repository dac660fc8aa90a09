/*
 * The ranking enums: the tie-break criteria and the cage verdict. TiebreakCriterion names are
 * parsed from the ceremony.tiebreak text (names only, case ignored); CageDecision travels as a
 * number in the ceremony's wire lines, with None as the zero value.
 */
namespace UltimateCombatArena.Core.Endgame.Ranking
{
    /// <summary>What separates players with equal scores, higher first (FinalRanking).</summary>
    public enum TiebreakCriterion
    {
        /// <summary>Main trophies.</summary>
        Main,
        /// <summary>Bonus trophies.</summary>
        Bonus,
        /// <summary>Duel wins.</summary>
        Wins,
        /// <summary>Gold left.</summary>
        Gold,
        /// <summary>Survival rank (holding out the longest).</summary>
        Survival,
        /// <summary>Damage dealt.</summary>
        Damage,
        /// <summary>Monster, elite and boss kills together.</summary>
        Kills
    }

    /// <summary>What happens to the last-placed player at the podium.</summary>
    public enum CageDecision
    {
        None,
        Cage,
        /// <summary>Shown on a pedestal instead of a cage.</summary>
        Pedestal
    }
}
