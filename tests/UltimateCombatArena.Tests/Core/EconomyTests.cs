/*
 * Economy: the gold ledger, reroll tokens, farm rewards and the outsider rule, with the
 * rules read from settings as the plug-in's reward service reads them.
 */
using UltimateCombatArena.Core.Configuration;
using UltimateCombatArena.Core.Economy;
using UltimateCombatArena.Core.Players;
using UltimateCombatArena.Core.Waves;
using Xunit;

namespace UltimateCombatArena.Tests.Core;

public class EconomyTests
{
    private static readonly ParticipantId A = new(1), B = new(2), C = new(3);

    [Fact]
    public void GoldTokensFarmRewardsAndTheOutsiderFollowTheirRules()
    {
        var store = UcaSettings.CreateDefaultStore();
        // With a 500 cap, the second "kill:1" credit is a duplicate and adds 0. The "duel:1"
        // credit is cut from 300 to 200 to fill the cap.
        store.Set(UcaSettings.Economy.GoldCap, 500);
        var ledger = new EconomyLedger(store.Get(UcaSettings.Economy.GoldCap));
        Assert.Equal(300, ledger.Credit(A, 300, GoldReason.MonsterKill, "kill:1"));
        Assert.Equal(0, ledger.Credit(A, 300, GoldReason.MonsterKill, "kill:1"));
        Assert.Equal(200, ledger.Credit(A, 300, GoldReason.DuelWin, "duel:1"));
        // 501 is more than the 500 balance and is refused; spending exactly the balance leaves 0.
        Assert.False(ledger.TryDebit(A, 501, GoldReason.ChestPurchase, "chest:1"));
        Assert.True(ledger.TryDebit(A, 500, GoldReason.ChestPurchase, "chest:1"));
        Assert.Equal(0, ledger.GetBalance(A));

        var tokens = new RerollTokenBank(store.Get(UcaSettings.Chests.RerollTokensMax));
        // A grant of 12 yields only 10 under the default token maximum. A repeated "start" key
        // grants nothing, and a spend key works only once.
        Assert.Equal(10, tokens.Grant(A, 12, "start"));
        Assert.Equal(0, tokens.Grant(A, 1, "start"));
        Assert.True(tokens.TrySpend(A, "reroll:1"));
        Assert.False(tokens.TrySpend(A, "reroll:1"));

        var plan = new WavePlan(1, WaveSpawnMode.ArenaWeights, new[]
        {
            new WaveDefinition(0, 0, new[] { new WaveSpawn { MonsterKey = "Beetle", GoldReward = 10, Value = 40, XpReward = 8 } }),
            new WaveDefinition(1, 30, new[] { new WaveSpawn { MonsterKey = "Golem", GoldReward = 30, Value = 60, XpReward = 20 } }),
        });
        // The expected gold is written as its three parts: 40, 10 and 15.
        Assert.Equal(40 + 10 + 15, FarmRewards.FullClearGold(plan, store.Get(UcaSettings.Economy.WaveClearPercent)));
        // A is in the second list and gets nothing, and C farmed 0 and gets nothing, so only B is
        // paid its 50.
        var consolations = FarmRewards.Consolations(
            new[] { new FarmResult(A, 100), new FarmResult(B, 50), new FarmResult(C, 0) }, new[] { A }, 100, 200, 50);
        Assert.Equal(new Dictionary<ParticipantId, long> { [B] = 50 }, consolations);

        // B, with far less than A and C, is the outsider and gets 250 of the 1000. A and C tie and
        // follow B in input order.
        var decision = OutsiderRule.Find(new[]
        {
            new OutsiderCandidate(A, 600, 3), new OutsiderCandidate(B, 200, 1), new OutsiderCandidate(C, 600, 3),
        }, 1000, OutsiderRules.FromSettings(store));
        Assert.Equal(B, decision.Outsider);
        Assert.Equal(250, decision.Support);
        Assert.Equal(new[] { B, A, C }, decision.Ranking.Select(r => r.Key));
    }

    /// <summary>
    /// 50% of 75 rounds down to 37 and 150% gives 112, while bet payouts and chest refunds ignore
    /// the percent even at 0. A negative percent credits nothing.
    /// </summary>
    [Theory]
    [InlineData(GoldReason.MonsterKill, 50, 75, 37)]
    [InlineData(GoldReason.FarmDeathCompensation, 150, 75, 112)]
    [InlineData(GoldReason.BetPayout, 50, 75, 75)]
    [InlineData(GoldReason.ChestRefund, 0, 75, 75)]
    [InlineData(GoldReason.DuelWin, -20, 75, 0)]
    public void OnlyIncomeIsScaledByThePlayersPercent(GoldReason reason, int percent, long amount, long credited)
    {
        var ledger = new EconomyLedger();
        ledger.SetIncomePercent(A, percent);
        Assert.Equal(credited, ledger.Credit(A, amount, reason, "k"));
        // The key counts as processed even when nothing was credited.
        Assert.True(ledger.HasProcessed("k"));
        Assert.Equal(credited, ledger.GetBalance(A));
    }

    [Fact]
    public void ABalanceAboveTheCapTakesNothingAndARefusedDebitKeepsItsKey()
    {
        var ledger = new EconomyLedger(100);
        var events = new List<long>();
        ledger.BalanceChanged += (_, balance) => events.Add(balance);
        // From 90, a credit of 50 adds only 10 to reach the 100 cap. At the cap a further 5 adds
        // nothing and raises no event.
        ledger.Credit(A, 90, GoldReason.StartingGold);
        Assert.Equal(10, ledger.Credit(A, 50, GoldReason.MonsterKill));
        Assert.Equal(0, ledger.Credit(A, 5, GoldReason.MonsterKill));
        // A refused debit does not use up its key, so the same "bet" key can then take the full
        // 100. After that, the key refuses even a zero debit for another player.
        Assert.False(ledger.TryDebit(A, 150, GoldReason.BetPlaced, "bet"));
        Assert.True(ledger.TryDebit(A, 100, GoldReason.BetPlaced, "bet"));
        Assert.False(ledger.TryDebit(B, 0, GoldReason.BetPlaced, "bet"));
        Assert.Throws<ArgumentOutOfRangeException>(() => ledger.Credit(A, -1, GoldReason.MonsterKill));
        // Events fire only on real balance changes: 90, then 100, then 0.
        Assert.Equal(new long[] { 90, 100, 0 }, events);
        // Earned is 90 + 10, not the 140 asked for; spent is the one successful 100.
        Assert.Equal(100, ledger.TotalEarned(A));
        Assert.Equal(100, ledger.TotalSpent(A));
    }
}
