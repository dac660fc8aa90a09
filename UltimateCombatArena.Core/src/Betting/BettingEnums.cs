/*
 * The betting enums: how a settled duel pays its backers, and why BetBook.PlaceBet refuses a
 * wager. BetPayoutMode is stored by name in the settings; BetFailure is reported to clients by
 * name, and None (the zero value) means the bet was placed.
 */
namespace UltimateCombatArena.Core.Betting
{
    /// <summary>How the winning bets of a duel are paid.</summary>
    public enum BetPayoutMode
    {
        /// <summary>The winning backers share the losers' wagers; the default.</summary>
        Pool,
        /// <summary>Each winning stake is multiplied by the fixed odds multiplier.</summary>
        FixedOdds
    }

    /// <summary>Why a bet was refused, in the order PlaceBet checks; None when it was placed.</summary>
    public enum BetFailure
    {
        None,
        BettingDisabled,
        /// <summary>The book is closed or already settled.</summary>
        Closed,
        /// <summary>The pick is not one of the two duelists.</summary>
        NotADuelist,
        /// <summary>A duelist tried to bet on their own duel while that is not allowed.</summary>
        DuelistCannotBet,
        AlreadyBet,
        BelowMinimum,
        AboveMaximum,
        NotEnoughGold
    }
}
