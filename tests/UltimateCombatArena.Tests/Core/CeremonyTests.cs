/*
 * The ceremony: its wire lines from host to clients and its timing, beats, celebration
 * rules and hall layout, with the settings read as the plug-in's ceremony reads them.
 */
using UltimateCombatArena.Core.Configuration;
using UltimateCombatArena.Core.Endgame;
using UltimateCombatArena.Core.Endgame.Awards;
using UltimateCombatArena.Core.Endgame.Ceremony;
using UltimateCombatArena.Core.Endgame.Ranking;
using UltimateCombatArena.Core.Endgame.Trophies;
using UltimateCombatArena.Core.Match;
using UltimateCombatArena.Core.Players;
using Xunit;

namespace UltimateCombatArena.Tests.Core;

public class CeremonyTests
{
    /// <summary>
    /// The sample carries names with |, :, ;, % and a line break, a NaN stat, 0.1 + 0.2, an award
    /// with no value or winners, and a disconnected eliminated entrant, so the round trip exercises
    /// escaping and number formatting.
    /// </summary>
    private static CeremonyOutcome Outcome() => new()
    {
        Serial = 4, Rule = ChampionRule.Hybrid, Cage = CageDecision.Cage, JokesCount = true,
        LastSurvivor = new ParticipantId(2), MatchWinnerName = "Bot|%41;x",
        Entrants =
        {
            new CeremonyEntrant { Id = new(2), Name = "Ann:a|b", Body = "MageBody", Place = 1, SurvivalRank = 2, Main = 3,
                Total = 3, Awards = { "goldCollector", "punchingBag" }, Stats = new[] { 1.5, double.NaN, 0.1 + 0.2 }, MainHistory = { (1, 2), (3, 1) } },
            new CeremonyEntrant { Id = new(1), Name = "Bob\n%", Place = 2, SurvivalRank = 1, Eliminated = true, Connected = false },
        },
        Awards =
        {
            new AwardResult("goldCollector", new[] { new ParticipantId(2) }, 1234.5, 1, TrophyKind.Bonus, AwardSkipReason.None,
                new[] { new AwardStanding(new ParticipantId(2), 1234.5), new AwardStanding(new ParticipantId(1), 3) }),
            new AwardResult("speedFarmer", Array.Empty<ParticipantId>(), null, 0, TrophyKind.Bonus, AwardSkipReason.NoCandidates, Array.Empty<AwardStanding>()),
        },
        Duels = { new CeremonyDuel { Round = 1, A = "Ann:a|b", B = "Bob\n%", Result = 2 } },
    };

    [Fact]
    public void AnOutcomeSurvivesItsWireLinesAndABrokenLineIsRefused()
    {
        var lines = CeremonyCodec.Encode(Outcome());
        // Moving the first line to the end still decodes, and re-encoding gives back exactly the
        // same lines, so input order does not matter and no field is lost.
        var decoded = CeremonyCodec.Decode(lines.Skip(1).Append(lines[0]))!;
        Assert.Equal(lines, CeremonyCodec.Encode(decoded));
        Assert.Equal("Bob\n%", decoded.Entrants[1].Name);
        Assert.Equal("Bot|%41;x", decoded.MatchWinnerName);
        // The champion is entrant 2, who holds Place 1 and is the last survivor under the Hybrid
        // rule.
        Assert.Equal(new ParticipantId(2), decoded.Champion.Id);
        // The skipped award's absent value comes back as null, not as 0.
        Assert.Null(decoded.Awards[1].Value);

        // A truncated E record, a letter where a number belongs, or lines without the first one
        // make Decode return null rather than a partial outcome; an unknown Z record is passed
        // over.
        Assert.Null(CeremonyCodec.Decode(lines.Select(l => l.StartsWith("E|1|") ? "E|1|Bob" : l)));
        Assert.Null(CeremonyCodec.Decode(lines.Select(l => l.Replace("speedFarmer|||0|", "speedFarmer|||x|"))));
        Assert.Null(CeremonyCodec.Decode(lines.Skip(1)));
        Assert.NotNull(CeremonyCodec.Decode(lines.Append("Z|future record")));
    }

    [Fact]
    public void TheCeremonyWritesItsPhaseLengthsAndTheCelebrationRulesFollowSettings()
    {
        var store = UcaSettings.CreateDefaultStore();
        store.Set(UcaSettings.Ceremony.CelebrationSeconds, 0);
        store.Set(UcaSettings.Ceremony.Minions, false);
        // With celebration seconds at 0 and minions off, ApplyFor leaves Celebration null and
        // writes lengths for the other eight phases.
        var timings = new PhaseTimings();
        CeremonyTimeline.ApplyFor(timings, CeremonySettings.From(store), Outcome());
        Assert.Equal(new double?[] { 3, 16, 5, 3.5, 14, 13, null, 30, 3 }, new[]
        {
            timings.MatchEnding, timings.CeremonyIntroduction, timings.AwardsPresentation, timings.FinalRanking,
            timings.ChampionReveal, timings.PodiumPresentation, timings.Celebration, timings.FinalResults, timings.ReturnToLobby,
        });

        var celebration = CelebrationSettings.From(store);
        // During Celebration the first flag pattern gives non-lethal damage and the second blocks
        // it; in FinalResults damage is blocked but moving is allowed.
        Assert.Equal(DungeonDamage.NonLethal, CelebrationRules.Decide(MatchPhase.Celebration, celebration, true, false, true));
        Assert.Equal(DungeonDamage.Block, CelebrationRules.Decide(MatchPhase.Celebration, celebration, false, true, true));
        Assert.Equal(DungeonDamage.Block, CelebrationRules.Decide(MatchPhase.FinalResults, celebration, true, false, true));
        Assert.True(CelebrationRules.MayMove(MatchPhase.FinalResults, celebration));
        // Controls are locked on the podium and free once the celebration starts.
        Assert.True(CelebrationRules.ControlsLocked(MatchPhase.PodiumPresentation));
        Assert.False(CelebrationRules.ControlsLocked(MatchPhase.Celebration));
        Assert.Equal(0.25, CeremonyBeats.Fraction(8, 6));
        // Without a cage, 0.3 into the podium phase is the Podium beat with 0.3 as its fraction;
        // with a cage, the midpoint is the WorstDramatic beat.
        Assert.Equal((PodiumBeat.Podium, 0.3), CeremonyBeats.PodiumAt(0.3, cage: false));
        Assert.Equal(PodiumBeat.WorstDramatic, CeremonyBeats.PodiumAt(0.5, cage: true).Beat);
        // The last of five platforms mirrors the first, its yaw being 360 minus the first's, and
        // index 5 of 5 throws.
        Assert.Equal(360 - DungeonLayout.Platform(0, 5).Yaw, DungeonLayout.Platform(4, 5).Yaw, 9);
        Assert.Throws<ArgumentOutOfRangeException>(() => DungeonLayout.Platform(5, 5));
    }

    [Theory]
    [InlineData(0, 4, 5, 0, 0.0, 0)]
    [InlineData(0.9, 4, 5, 0, 0.18, 0)]
    [InlineData(1, 4, 5, 0, 0.2, 1)]
    [InlineData(4, 4, 5, 0, 0.8, 3)]
    [InlineData(12, 4, 5, 2, 0.4, 3)]
    [InlineData(25, 4, 5, 3, 1.0, 3)]
    [InlineData(3, 0, 5, -1, 1.0, 0)]
    [InlineData(3, 2, 0.5, 1, 1.0, 1)]
    public void PlaybackFindsTheCurrentAwardAndTheLitPlaces(double time, int count, double perAward, int award, double fraction, int lit)
    {
        // AwardAt divides time by the length of one award. At 0.9 with 5 each, that is award 0 at
        // 0.18, and 12 is award 2 at 0.4. Past the end (25 with 4 of 5) it stays on award 3 at 1,
        // and no awards give -1 at 1. In these rows PlacesRevealed rises by one per whole unit of
        // time, stops one below the count, and is 0 with no awards.
        var at = CeremonyTimeline.AwardAt(time, count, perAward);
        Assert.Equal(award, at.Award);
        Assert.Equal(fraction, at.Fraction, 9);
        Assert.Equal(lit, CeremonyTimeline.PlacesRevealed(time, count));
    }
}
