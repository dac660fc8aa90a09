/*
 * The economy enums. GoldReason tags every ledger credit and debit; the ledger keeps a running
 * total per player and reason, scales the income reasons by the player's income percent and sums
 * fixed sets of reasons into TotalEarned and TotalSpent.
 */
namespace UltimateCombatArena.Core.Economy;

/// <summary>Why gold was credited or debited.</summary>
public enum GoldReason
{
    StartingGold,
    PassiveIncome,
    MonsterKill,
    FarmFirstClear,
    FarmAutoClear,
    FarmWaveClear,
    FarmConsolation,
    FarmDeathCompensation,
    DuelWin,
    /// <summary>The duel loser's (or a drawn duelist's) compensation.</summary>
    DuelCompensation,
    OutsiderSupport,
    OutsiderComeback,
    ChestPurchase,
    ChestRefund,
    BetPlaced,
    BetRefund,
    BetPayout,
    /// <summary>The legendary-win bonus paid to a duelist who won against the bets.</summary>
    BetLegendaryWin,
    /// <summary>Gold the game gave a body through an item's effect, taken into the ledger.</summary>
    ItemEffect,
    /// <summary>A debit that brings the ledger down to gold a body lost outside the mode.</summary>
    Corrected,
    /// <summary>Gold the plug-in's dev self-test credits so its checks can buy and bet.</summary>
    DevBonus
}
