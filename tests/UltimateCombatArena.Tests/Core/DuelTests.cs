/*
 * Duels: pairing, outcomes, lives and the end of a classic match, driven the way the
 * plug-in's duel service drives ClassicDuelMatch with DuelMatchRules.FromSettings.
 */
using UltimateCombatArena.Core.Common;
using UltimateCombatArena.Core.Configuration;
using UltimateCombatArena.Core.Players;
using UltimateCombatArena.Core.Rounds;
using Xunit;

namespace UltimateCombatArena.Tests.Core;

public class DuelTests
{
    /// <summary>
    /// These ids match the ones Players() creates, so A is the first player built, B the second,
    /// and so on; E exists only in a five-player roster.
    /// </summary>
    private static readonly ParticipantId A = new(1), B = new(2), C = new(3), D = new(4), E = new(5);

    /// <summary>
    /// Builds count human players with ids 1 to count, named "P" plus the id, each starting with
    /// the given number of lives.
    /// </summary>
    private static List<Participant> Players(int count, int lives) => Enumerable.Range(1, count)
        .Select(i => new Participant(new ParticipantId(i), "P" + i, ParticipantKind.Human) { Lives = lives }).ToList();

    private static ClassicDuelMatch Match(List<Participant> players, Action<SettingsStore>? configure = null)
    {
        var store = UcaSettings.CreateDefaultStore();
        // The test's changes run before DuelMatchRules.FromSettings reads the store, so the rules
        // are built from the adjusted values.
        configure?.Invoke(store);
        return new ClassicDuelMatch(players, 11, DuelMatchRules.FromSettings(store));
    }

    [Fact]
    public void EveryoneDuelsUntilOneSurvivorIsLeft()
    {
        var players = Players(3, 1);
        // Three players with one life each, so the first round leaves one player on a bye and any
        // death eliminates.
        var match = Match(players, s => s.Set(UcaSettings.General.DuelsPerRound, 0));

        var pairing = match.PlanRound(1);
        Assert.NotNull(pairing.Bye);
        var pair = match.StartNextDuel();
        // A round cannot be planned while a duel is still running; the duel must be completed
        // first.
        Assert.Throws<InvalidOperationException>(() => match.PlanRound(2));
        // The loser of a one-life duel is eliminated at once. Under default economy settings the
        // winner is paid 50 gold and the loser 25.
        var settlement = match.Complete(DuelResolver.OnDeath(pair, aDied: true, bDied: false));
        Assert.Equal(new[] { pair.A }, settlement.Eliminated);
        Assert.Equal(new Dictionary<ParticipantId, long> { [pair.B] = 50, [pair.A] = 25 }, settlement.Gold);
        Assert.False(match.IsMatchOver);

        match.PlanRound(2);
        pair = match.StartNextDuel();
        // E is not in this match, so an outcome for a pair other than the running duel is
        // rejected.
        Assert.Throws<InvalidOperationException>(() => match.Complete(DuelOutcome.Draw(new DuelPair(A, E), DuelEndReason.Timeout)));
        // A forfeit by pair.A leaves pair.B as the only survivor, so the match ends with B's
        // player as winner.
        match.Complete(DuelResolver.OnDisconnect(pair, pair.A, DisconnectRule.Forfeit));
        Assert.True(match.IsMatchOver);
        Assert.Equal(pair.B, match.Winner!.Id);
    }

    [Fact]
    public void DrawsCostLivesOnlyUnderTheirRuleAndCancelsNothing()
    {
        var players = Players(2, 2);
        var match = Match(players, s =>
        {
            // Loser compensation is zeroed so the draw's gold result can be checked as empty.
            s.Set(UcaSettings.General.DrawRule, DrawRule.BothLoseLife);
            s.Set(UcaSettings.Economy.DuelLoserCompensation, 0);
        });
        match.PlanRound(1);
        var pair = match.StartNextDuel();
        // Under BothLoseLife a draw costs each side one life (2 to 1) and pays no gold.
        var draw = match.Complete(DuelOutcome.Draw(pair, DuelEndReason.SimultaneousDeath));
        Assert.Empty(draw.Gold);
        Assert.All(players, p => Assert.Equal(1, p.Lives));

        match.PlanRound(2);
        // A cancelled duel takes no lives and does not count as played, so A still has one duel
        // after two rounds.
        match.Complete(DuelOutcome.Cancelled(match.StartNextDuel(), DuelEndReason.HostAbort));
        Assert.All(players, p => Assert.Equal(1, p.Lives));
        Assert.Equal(1, match.DuelsPlayed(A));

        match.PlanRound(3);
        // The second draw takes both players from 1 to 0 lives in round 3, so both are eliminated
        // together and there is no winner.
        match.Complete(DuelOutcome.Draw(match.StartNextDuel(), DuelEndReason.Timeout));
        Assert.True(match.IsMatchOver);
        Assert.Null(match.Winner);
        Assert.All(players, p => Assert.Equal(3, p.EliminatedInRound));
    }

    [Fact]
    public void TheRoundLimitCrownsTheOnlyPlayerWithMostLives()
    {
        var players = Players(3, 3);
        var match = Match(players, s => s.Set(UcaSettings.General.MaxRounds, 1));
        // B drops to 2 lives while A stays at 3.
        players[1].Lives = 2;
        // The first farming-death call for B returns false and the first call for C returns true.
        // The identical repeat for C returns false, so it is not applied twice.
        Assert.False(match.ApplyFarmingDeath(B, 1, 0));
        Assert.True(match.ApplyFarmingDeath(C, 1, 5));
        Assert.False(match.ApplyFarmingDeath(C, 1, 5));
        match.PlanRound(1);
        Assert.False(match.IsMatchOver);
        // With MaxRounds at 1, finishing round 1 ends the match even though the duel was
        // cancelled. A, with the most lives, wins and heads the standings.
        match.Complete(DuelOutcome.Cancelled(match.StartNextDuel(), DuelEndReason.HostAbort));
        Assert.True(match.IsMatchOver);
        Assert.Equal(A, match.Winner!.Id);
        Assert.Equal(new[] { A, B, C }, match.Standings.Select(p => p.Id));

        // Giving B as many lives as A makes a tie for most lives. Winner reads null afterwards, so
        // it is worked out when read rather than stored at the end of the match.
        players[1].Lives = 3;
        Assert.Null(match.Winner);
    }

    [Fact]
    public void ByesRotateAndRepeatsAreAvoided()
    {
        var scheduler = new DuelScheduler();
        var roster = new[] { A, B, C, D, E };
        // Five players give two pairs and one bye per round; the seed makes the draw repeatable.
        var rng = new DeterministicRandom(5);
        var byes = new List<ParticipantId>();
        for (var round = 0; round < 5; round++)
        {
            var pairing = scheduler.CreatePairing(roster, rng, avoidRepeats: true);
            Assert.Equal(2, pairing.Pairs.Count);
            byes.Add(pairing.Bye!.Value);
            scheduler.Commit(pairing);
            // After two committed rounds, no two players have met more than once.
            if (round == 1)
                Assert.All(roster, x => Assert.All(roster.Where(y => y != x), y => Assert.True(scheduler.TimesPaired(x, y) <= 1)));
        }
        // Over five rounds every player sat out exactly once: the sorted byes equal the roster.
        Assert.Equal(roster, byes.OrderBy(p => p.Value));
    }
}
