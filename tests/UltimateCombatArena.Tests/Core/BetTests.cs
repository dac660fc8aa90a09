/*
 * Bets on one duel: BetBook with rules from BetBook.RulesFromSettings, paying through the
 * gold ledger, and the payout figures the betting boards show.
 */
using UltimateCombatArena.Core.Betting;
using UltimateCombatArena.Core.Configuration;
using UltimateCombatArena.Core.Economy;
using UltimateCombatArena.Core.Players;
using UltimateCombatArena.Core.Rounds;
using Xunit;

namespace UltimateCombatArena.Tests.Core;

public class BetTests
{
    private static readonly ParticipantId A = new(1), B = new(2), Fan1 = new(3), Fan2 = new(4), Fan3 = new(5);
    private static readonly DuelPair Pair = new(A, B);

    /// <summary>
    /// Each book gets A, B and the three fans at the same starting gold in a fresh ledger, and that
    /// ledger is returned with it so balances can be read after settling.
    /// </summary>
    private static (BetBook Book, EconomyLedger Ledger) Book(BetRules rules, long gold = 1000)
    {
        var ledger = new EconomyLedger();
        foreach (var id in new[] { A, B, Fan1, Fan2, Fan3 }) ledger.Credit(id, gold, GoldReason.StartingGold);
        return (new BetBook(7, Pair, rules, ledger), ledger);
    }

    [Fact]
    public void FixedOddsAndPoolPayTheWinnersAndADrawRefunds()
    {
        var store = UcaSettings.CreateDefaultStore();
        store.Set(UcaSettings.Betting.PayoutMode, BetPayoutMode.FixedOdds);
        // With payout mode set to fixed odds, the defaults turn Fan1's 100 on the winner into
        // 1100, the stake back plus 100, while Fan2's losing 50 stays gone at 950.
        var (fixedOdds, ledger) = Book(BetBook.RulesFromSettings(store));
        Assert.Equal(BetFailure.None, fixedOdds.PlaceBet(Fan1, A, 100));
        Assert.Equal(BetFailure.None, fixedOdds.PlaceBet(Fan2, B, 50));
        // A fan who has already bet is refused even when picking the other duellist.
        Assert.Equal(BetFailure.AlreadyBet, fixedOdds.PlaceBet(Fan1, B, 10));
        fixedOdds.Settle(DuelOutcome.Win(Pair, A, DuelEndReason.Kill));
        Assert.Equal(1100, ledger.GetBalance(Fan1));
        Assert.Equal(950, ledger.GetBalance(Fan2));

        // Under the default rules the losers' 50 is shared by stake: Fan1 put in 60 of the winning
        // 100 and gets 60 + 30, ending at 1030, and Fan2 gets 40 + 20 for 1020.
        var (pool, poolLedger) = Book(BetBook.RulesFromSettings(UcaSettings.CreateDefaultStore()));
        pool.PlaceBet(Fan1, A, 60);
        pool.PlaceBet(Fan2, A, 40);
        pool.PlaceBet(Fan3, B, 50);
        pool.Settle(DuelOutcome.Win(Pair, A, DuelEndReason.Kill));
        Assert.Equal(1030, poolLedger.GetBalance(Fan1));
        Assert.Equal(1020, poolLedger.GetBalance(Fan2));
        Assert.Equal(950, poolLedger.GetBalance(Fan3));

        var (draw, drawLedger) = Book(BetBook.RulesFromSettings(UcaSettings.CreateDefaultStore()));
        draw.PlaceBet(Fan1, A, 60);
        // A draw returns the stake, leaving Fan1 at the starting 1000.
        draw.Settle(DuelOutcome.Draw(Pair, DuelEndReason.Timeout));
        Assert.Equal(1000, drawLedger.GetBalance(Fan1));
    }

    [Theory]
    [InlineData(3, 9, 10, BetFailure.NotADuelist)]
    [InlineData(1, 2, 10, BetFailure.DuelistCannotBet)]
    [InlineData(3, 2, 9, BetFailure.BelowMinimum)]
    [InlineData(3, 2, 16, BetFailure.AboveMaximum)]
    [InlineData(3, 2, 15, BetFailure.None)]
    public void AStakeMustFitTheRules(int bettor, int pick, int amount, BetFailure expected)
    {
        // With 30 gold each and default rules, 9 is below the minimum and 16 above the maximum,
        // while 15 is accepted. Betting on a non-duellist or as duellist A is refused. A refused
        // bet takes nothing from the ledger; an accepted one takes the stake.
        var (book, ledger) = Book(new BetRules(), 30);
        Assert.Equal(expected, book.PlaceBet(new ParticipantId(bettor), new ParticipantId(pick), amount));
        Assert.Equal(expected == BetFailure.None ? 15 : 30, ledger.GetBalance(new ParticipantId(bettor)));
    }

    [Theory]
    [InlineData(DuelEndReason.Kill, 30)]
    [InlineData(DuelEndReason.Timeout, 30)]
    [InlineData(DuelEndReason.Disconnect, 0)]
    [InlineData(DuelEndReason.HostAbort, 0)]
    public void AnUnderdogWinnerGetsTheLegendaryBonusUnlessTheDuelWasNotFought(DuelEndReason reason, long bonus)
    {
        var (book, ledger) = Book(new BetRules());
        book.PlaceBet(Fan1, A, 30);
        // Fan1's 30 on A against Fan2's 120 on B makes A the underdog. After a kill or a timeout A
        // is credited a 30 bonus; after a disconnect or host abort, nothing.
        book.PlaceBet(Fan2, B, 120);
        book.Settle(DuelOutcome.Win(Pair, A, reason));
        Assert.Equal(bonus, book.LegendaryBonus);
        Assert.Equal(1000 + bonus, ledger.GetBalance(A));
        // Fan1 receives the whole 150 pool whatever the end reason, so A's bonus is paid on top of
        // the stakes rather than out of them.
        Assert.Equal(1000 - 30 + 150, ledger.GetBalance(Fan1));
    }

    [Theory]
    [InlineData(100, 1.15)]
    [InlineData(50, 2.3)]
    [InlineData(15, 1.5)]
    public void AFixedOddsWinPaysWhatTheBoardPromised(int stake, double odds)
    {
        var rules = new BetRules { PayoutMode = BetPayoutMode.FixedOdds, FixedOddsMultiplier = odds, MaxBetPercent = 100 };
        var (book, ledger) = Book(rules);
        // PotentialPayout with no other stakes is the figure a board shows before the bet; the
        // settled payout and final balance must equal it exactly, 15 at 1.5 included.
        var promised = BetBook.PotentialPayout(rules, stake, 0, 0);
        book.PlaceBet(Fan1, A, stake);
        book.Settle(DuelOutcome.Win(Pair, A, DuelEndReason.Kill));
        Assert.Equal(promised, book.Bets.Single().Payout);
        Assert.Equal(1000 - stake + promised, ledger.GetBalance(Fan1));
    }
}
