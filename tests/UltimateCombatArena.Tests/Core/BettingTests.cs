/*
 * Round betting: stakes leave the ledger when placed, winners are paid once when their duel is
 * settled, unplayed duels are refunded once, and books of different rounds never share a ledger key.
 */
using UltimateCombatArena.Core.Betting;
using UltimateCombatArena.Core.Economy;
using UltimateCombatArena.Core.Players;
using UltimateCombatArena.Core.Rounds;
using Xunit;

namespace UltimateCombatArena.Tests.Core;

public class BettingTests
{
    private static readonly ParticipantId P1 = new(1), P2 = new(2), P3 = new(3), P4 = new(4), Fan = new(5), Rival = new(6);
    private static readonly DuelPair First = new(P1, P2), Second = new(P3, P4);

    /// <summary>
    /// Every call credits Fan and Rival another 100, even when a ledger is passed in, and uses
    /// fixed odds of 2, so a winning stake comes back doubled.
    /// </summary>
    private static (RoundBets Bets, EconomyLedger Ledger) Round(int round, EconomyLedger? ledger = null)
    {
        ledger ??= new EconomyLedger();
        foreach (var id in new[] { Fan, Rival }) ledger.Credit(id, 100, GoldReason.StartingGold);
        var rules = new BetRules { PayoutMode = BetPayoutMode.FixedOdds, FixedOddsMultiplier = 2 };
        return (new RoundBets(round, new[] { First, Second }, rules, ledger), ledger);
    }

    [Fact]
    public void BetsArePlacedClosedAndSettledThroughTheLedger()
    {
        var (bets, ledger) = Round(1);
        // Placing takes the stake at once: Fan drops from 100 to 80 before anything is settled.
        Assert.Equal(BetFailure.None, bets.Place(0, Fan, P1, 20));
        Assert.Equal(BetFailure.None, bets.Place(0, Rival, P2, 30));
        Assert.Equal(80, ledger.GetBalance(Fan));
        bets.Close(First);
        // After Close on First, duel 0 refuses a new bettor.
        Assert.Equal(BetFailure.Closed, bets.Place(0, new ParticipantId(7), P1, 10));

        // Fan's 20 at odds 2 returns 40 for a balance of 120; Rival's 30 on P2 is lost, leaving
        // 70.
        var credited = bets.Settle(DuelOutcome.Win(First, P1, DuelEndReason.Kill));
        Assert.Equal(120, ledger.GetBalance(Fan));
        Assert.Equal(70, ledger.GetBalance(Rival));
        Assert.Equal(new[] { Fan, P1 }, credited); // P1 won the legendary bonus: 20 against 30
        // Settling the same duel again credits no one and changes no balance.
        Assert.Empty(bets.Settle(DuelOutcome.Win(First, P1, DuelEndReason.Kill)));
        Assert.Equal(120, ledger.GetBalance(Fan));
        // Book(IndexOf(First)) reaches the same book object as Books[0].
        Assert.Same(bets.Books[0], bets.Book(bets.IndexOf(First)));
    }

    [Fact]
    public void UnplayedDuelsAreRefundedOnce()
    {
        var (bets, ledger) = Round(1);
        bets.Place(0, Fan, P1, 20);
        bets.Place(1, Rival, P4, 40);
        // Only duel 0 is settled, so the refund covers Rival's 40 on duel 1 and none of Fan's lost
        // 20.
        bets.Settle(DuelOutcome.Win(First, P2, DuelEndReason.Kill));

        Assert.Equal(new[] { Rival }, bets.RefundUnplayed());
        // A second refund call finds nothing left to return.
        Assert.Empty(bets.RefundUnplayed());
        Assert.Equal(80, ledger.GetBalance(Fan));
        Assert.Equal(100, ledger.GetBalance(Rival));
    }

    [Fact]
    public void AnUnknownDuelTakesNoBet()
    {
        var (bets, ledger) = Round(1);
        // Index 2 is past the two duels and -1 before them; both answer Closed and take no gold.
        Assert.Equal(BetFailure.Closed, bets.Place(2, Fan, P1, 20));
        Assert.Equal(BetFailure.Closed, bets.Place(-1, Fan, P1, 20));
        Assert.Null(bets.Book(2));
        Assert.Equal(-1, bets.IndexOf(new DuelPair(P1, P3)));
        Assert.Empty(bets.Settle(DuelOutcome.Draw(new DuelPair(P1, P3), DuelEndReason.Timeout)));
        Assert.Equal(100, ledger.GetBalance(Fan));
    }

    [Fact]
    public void ABettorMayBetOnTheSameDuelNumberInTheNextRound()
    {
        var (first, ledger) = Round(1);
        Assert.Equal(BetFailure.None, first.Place(0, Fan, P1, 20));
        first.RefundUnplayed();
        var (second, _) = Round(2, ledger);
        Assert.Equal(BetFailure.None, second.Place(0, Fan, P1, 20));
        // Fan goes 100, then 80 after the bet, 100 after the refund, 200 after the second round's
        // credit and 180 after the new bet.
        Assert.Equal(180, ledger.GetBalance(Fan));
    }
}
