/*
 * The end of a match: statistics and trophies, awards and the final ranking with the
 * ceremony outcome, with the rules read from settings as the plug-in's ceremony reads them.
 */
using UltimateCombatArena.Core.Chests;
using UltimateCombatArena.Core.Configuration;
using UltimateCombatArena.Core.Endgame;
using UltimateCombatArena.Core.Endgame.Awards;
using UltimateCombatArena.Core.Endgame.Ceremony;
using UltimateCombatArena.Core.Endgame.Eligibility;
using UltimateCombatArena.Core.Endgame.Ranking;
using UltimateCombatArena.Core.Endgame.Statistics;
using UltimateCombatArena.Core.Endgame.Trophies;
using UltimateCombatArena.Core.Players;
using Xunit;

namespace UltimateCombatArena.Tests.Core;

public class EndgameTests
{
    /// <summary>
    /// Bot uses id 9, which Standings marks as the only bot.
    /// </summary>
    private static readonly ParticipantId A = new(1), B = new(2), C = new(3), Bot = new(9);

    /// <summary>
    /// Lives are 3 - id % 3, giving A 2, B 1, C 0 and Bot 3, so lives do not follow the best-first
    /// order given.
    /// </summary>
    private static List<EndgameParticipant> Standings(params ParticipantId[] bestFirst) => bestFirst
        .Select(id => new EndgameParticipant(id, "P" + id.Value, id == Bot ? ParticipantKind.Bot : ParticipantKind.Human) { Lives = 3 - id.Value % 3 })
        .ToList();

    private static StatsSnapshot Stats(Action<MatchStatsRecorder> record, params ParticipantId[] ids)
    {
        var recorder = new MatchStatsRecorder();
        record(recorder);
        // Each player's economy totals scale with the id; every id except Bot is passed as a
        // human.
        return recorder.Freeze(ids, id => new EconomyTotals(100 * id.Value, 0, 10 * id.Value), _ => 0, id => id != Bot);
    }

    private static TrophyLedger Ledger() => new(id => id != Bot);

    [Fact]
    public void StatisticsCountOnceAndFreezeAndTheLedgerRefusesWhatItMust()
    {
        var recorder = new MatchStatsRecorder();
        recorder.Add(A, StatKind.DamageDealt, 500, key: "hit:1");
        // The repeated "hit:1" and "wave:1" keys are dropped as duplicates, which makes the two
        // duplicates counted below.
        recorder.Add(A, StatKind.DamageDealt, 500, key: "hit:1");
        recorder.RecordWaveCleared(A, 30, "wave:1");
        recorder.RecordWaveCleared(A, 30, "wave:1");
        recorder.RecordChest(A, ChestType.Small, new[] { DropCategory.Green },
            new Dictionary<DropCategory, double> { [DropCategory.White] = 3, [DropCategory.Green] = 1 }, "chest:1");
        recorder.RecordDuel(new DuelLogEntry(1, A, B, A, false, 0.8, 0));
        recorder.RecordStandings(1, new[] { B, A });
        recorder.RecordStandings(2, new[] { Bot, A, B });
        var snapshot = recorder.Freeze(new[] { A, B }, id => new EconomyTotals(100, 40, 60), _ => 2, id => id != Bot);
        // Once frozen, the recorder refuses new stats and ignores the late duel. This gives two
        // ignored entries, and the snapshot keeps a single duel.
        Assert.False(recorder.Add(A, StatKind.DamageDealt, 1));
        recorder.RecordDuel(new DuelLogEntry(3, A, B, B, false, 1, 1));
        Assert.Equal((2, 2), (recorder.Duplicates, recorder.IgnoredAfterFreeze));

        var a = snapshot.Of(A)!;
        // GoldEarned 100 and MainTrophies 2 come from the callbacks given to Freeze, not from
        // recorded events.
        Assert.Equal(new double[] { 500, 1, 30, 1, 1, 0.75, 100, 2, 1 }, new[] { a[StatKind.DamageDealt], a[StatKind.WavesCleared],
            a[StatKind.WaveClearSeconds], a[StatKind.DuelWins], a[StatKind.CleanWins], a.AverageLuck!.Value, a[StatKind.GoldEarned],
            a[StatKind.MainTrophies], a[StatKind.RankImprovement] });
        Assert.Single(snapshot.Duels);

        var ledger = Ledger();
        // A grant key pays once. A bot is refused and counted, and a Champion trophy cannot be
        // granted this way; that refusal does not count as a bot refusal.
        Assert.True(ledger.Grant(A, TrophyKind.Main, 2, TrophyReason.DuelWin, 1, "duel", "duel:1:A"));
        Assert.False(ledger.Grant(A, TrophyKind.Main, 2, TrophyReason.DuelWin, 1, "duel", "duel:1:A"));
        Assert.False(ledger.Grant(Bot, TrophyKind.Main, 1, TrophyReason.DuelWin, 1, "duel", "duel:1:Bot"));
        Assert.False(ledger.Grant(A, TrophyKind.Champion, 1, TrophyReason.Award, 1, "x", "champion"));
        Assert.True(ledger.Grant(A, TrophyKind.Joke, 1, TrophyReason.Award, 0, "punchingBag", "award:punchingBag:1"));
        // The joke trophy appears only in the total that includes jokes: 2 without it, 3 with it.
        Assert.Equal((2, 3, 1), (ledger.Total(A, false), ledger.Total(A, true), ledger.RefusedForBots));
    }

    [Fact]
    public void AwardsAreChosenFromSettingsAndResolvedByScore()
    {
        var store = UcaSettings.CreateDefaultStore();
        // The unknown id is dropped, and the list keeps its given order. The plan is padded with a
        // randomly chosen award that is hidden.
        store.TrySetFromString("awards.manual", "goldCollector, noSuchAward, punchingBag", out _);
        var rules = AwardRules.From(store);
        var plan = AwardSelection.Choose(rules, 42);
        Assert.Equal(new[] { "goldCollector", "punchingBag" }, plan.Take(2).Select(p => p.Id));
        Assert.True(plan[2].RandomlyChosen && plan[2].Hidden);
        // Encoding a decoded plan reproduces the same text.
        Assert.Equal(AwardSelection.Encode(plan), AwardSelection.Encode(AwardSelection.Decode(AwardSelection.Encode(plan))));

        var stats = Stats(r => { r.Add(A, StatKind.DamageTaken, 900); r.Add(B, StatKind.DamageTaken, 900); }, A, B, Bot);
        // The gold totals scale with the id, so B beats A for goldCollector; the bot is left out
        // of both awards. A and B tie at 900 damage taken and share punchingBag.
        var results = AwardResolver.Resolve(plan.Take(2).ToList(), Standings(A, B, Bot), stats, rules);
        Assert.Equal(new[] { B }, results[0].Winners);
        Assert.Equal(new[] { A, B }, results[1].Winners);
        Assert.Equal(2, results[0].Best.Count);
        var ledger = Ledger();
        // The two awards grant three trophies in all (1 + 2). Applying them again grants none
        // because their keys repeat.
        Assert.Equal(3, AwardResolver.Apply(results, ledger));
        Assert.Equal(0, AwardResolver.Apply(results, ledger));
    }

    /// <summary>
    /// Rows cover, in order: no kills, a lone human under the solo threshold, a lone human over it,
    /// a 5-5 tie under NoAward, and an unknown award that yields no result, so the skip reason
    /// reads as null.
    /// </summary>
    [Theory]
    [InlineData("monsterSlayer", 0, 0, false, AwardTieRule.Shared, AwardSkipReason.BelowMinimum)]
    [InlineData("monsterSlayer", 100, 0, true, AwardTieRule.Shared, AwardSkipReason.SoloThreshold)]
    [InlineData("monsterSlayer", 120, 0, true, AwardTieRule.Shared, AwardSkipReason.None)]
    [InlineData("monsterSlayer", 5, 5, false, AwardTieRule.NoAward, AwardSkipReason.Tie)]
    [InlineData("noSuchAward", 5, 0, false, AwardTieRule.Shared, null)]
    public void AnAwardNeedsItsMinimumItsSoloThresholdAndAClearLeader(string id, int killsA, int killsB, bool solo,
        AwardTieRule tie, AwardSkipReason? skipped)
    {
        var stats = Stats(r => { r.Add(A, StatKind.MonsterKills, killsA); r.Add(B, StatKind.MonsterKills, killsB); }, A, B);
        var results = AwardResolver.Resolve(new[] { new PlannedAward(id, false, false) }, solo ? Standings(A, Bot) : Standings(A, B),
            stats, new AwardRules { TieRule = tie });
        Assert.Equal(skipped, results.SingleOrDefault()?.Skipped);
    }

    [Fact]
    public void TheCeremonyRanksHumansByTrophiesIncludingAwardsAndCagesTheLast()
    {
        var store = UcaSettings.CreateDefaultStore();
        store.TrySetFromString("awards.manual", "damageOverlord", out _);
        store.Set(UcaSettings.Awards.Count, 1);
        var stats = Stats(r => { r.Add(C, StatKind.DamageDealt, 900); r.RecordDuel(new DuelLogEntry(1, A, B, A, false, 0.5, 0)); }, A, B, C, Bot);
        var trophies = Ledger();
        // A's duel trophy is its only trophy before the ceremony.
        trophies.Grant(A, TrophyKind.Main, 1, TrophyReason.DuelWin, 1, "duel", "duel:A");
        var standings = Standings(Bot, B, A, C);

        var outcome = CeremonyBuilder.Build(5, standings, stats, trophies, AwardSelection.Choose(AwardRules.From(store), 1),
            AwardRules.From(store), RankingRules.From(store), CageRules.From(store));
        // The bot is left out of the entrants. A leads with its duel trophy, C follows with the
        // damageOverlord award for its 900 damage, and B, with nothing, is last.
        Assert.Equal(new[] { A, C, B }, outcome.Entrants.Select(e => e.Id));
        Assert.Equal(new[] { "damageOverlord" }, outcome.Entrants[1].Awards);
        Assert.Equal(CageDecision.Cage, outcome.Cage);
        // B is last among the entrants, so B is caged.
        Assert.Equal(B, outcome.Prisoner!.Id);
        // B is the first human in the standings and is the last survivor, while the match winner
        // is still named as the bot, P9.
        Assert.Equal((B, "P9", true), (outcome.LastSurvivor!.Value, outcome.MatchWinnerName, outcome.MatchWinnerIsBot));
        // The award trophy does not show as a Bonus trophy.
        Assert.Equal(0, trophies.Count(C, TrophyKind.Bonus));
        // The duel log carries display names, so A appears as "P1".
        Assert.Equal("P1", Assert.Single(outcome.Duels).A);
    }
}
