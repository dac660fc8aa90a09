/*
 * The match clock and its phase rules and who may hurt whom, as the plug-in's match
 * controller drives MatchStateMachine and asks RelationRules on every hit.
 */
using UltimateCombatArena.Core.Match;
using UltimateCombatArena.Core.Ownership;
using UltimateCombatArena.Core.Players;
using UltimateCombatArena.Core.Rounds;
using Xunit;

namespace UltimateCombatArena.Tests.Core;

public class MatchTests
{
    /// <summary>
    /// The flags are what the machine reads from IMatchFlow. Tests set them to open or block the
    /// next phase before calling Tick.
    /// </summary>
    private sealed class Flow : IMatchFlow
    {
        public bool AllWavesCleared { get; set; }
        public bool IsMatchOver { get; set; }
        public bool AllReady { get; set; }
        public bool HasPendingDuel { get; set; }
        public bool CeremonyPlanned { get; set; }
    }

    /// <summary>A machine whose work phases all report done at once, as a healthy host does.</summary>
    private static MatchStateMachine Machine(Flow flow, PhaseTimings? timings = null)
    {
        var machine = new MatchStateMachine(flow, timings ?? new PhaseTimings());
        // Completing every work phase as soon as it is entered lets tests move on by ticking
        // alone.
        machine.PhaseChanged += (_, e) => machine.CompleteWorkPhase();
        return machine;
    }

    private static void Until(MatchStateMachine machine, MatchPhase phase)
    {
        // At most 40 ticks of 1000 seconds each, so a machine stuck outside the target phase fails
        // the test instead of looping forever.
        for (var i = 0; i < 40 && machine.Phase != phase; i++) machine.Tick(1000);
        Assert.Equal(phase, machine.Phase);
    }

    [Fact]
    public void AMatchRunsThroughItsAllowedPhasesAndAStalledWorkPhaseIsCutOff()
    {
        var flow = new Flow();
        var machine = new MatchStateMachine(flow, new PhaseTimings());
        var stalled = new List<MatchPhase>();
        machine.WatchdogTriggered += stalled.Add;

        machine.StartMatch();
        // A second start while the match runs is rejected.
        Assert.Throws<InvalidOperationException>(() => machine.StartMatch());
        machine.CompleteWorkPhase();
        machine.Tick(0);
        Assert.True(machine.IsOpeningLobby);
        // Default timings give the opening lobby 30 seconds. AllReady then moves it on at once to
        // round 1's initialization.
        Assert.Equal(30, machine.RemainingTime);
        flow.AllReady = true;
        machine.Tick(0.1);
        Assert.Equal(MatchPhase.RoundInitialization, machine.Phase);
        Assert.Equal(1, machine.Round);

        // Nothing completes RoundInitialization here. The 29 seconds keep it alive, and the 30th
        // triggers the watchdog, which moves to Cleanup.
        machine.Tick(29);
        Assert.Equal(MatchPhase.RoundInitialization, machine.Phase);
        machine.Tick(1);
        Assert.Equal(new[] { MatchPhase.RoundInitialization }, stalled);
        Assert.Equal(MatchPhase.Cleanup, machine.Phase);
        // Cleanup runs its 30 seconds, then returns to the lobby with the round count reset to 0.
        machine.Tick(30);
        Assert.Equal(MatchPhase.Lobby, machine.Phase);
        Assert.Equal(0, machine.Round);

        Assert.False(MatchStateMachine.IsTransitionAllowed(MatchPhase.Lobby, MatchPhase.Farming));
        Assert.False(MatchStateMachine.IsTransitionAllowed(MatchPhase.Lobby, MatchPhase.Cleanup));
        Assert.True(MatchStateMachine.IsTransitionAllowed(MatchPhase.Farming, MatchPhase.Cleanup));
    }

    [Fact]
    public void ARoundFarmsThenDuelsThenShowsItsResults()
    {
        var flow = new Flow { AllReady = true, HasPendingDuel = true };
        // OpeningLobby = 0 removes the lobby wait, so ticking passes straight to farming.
        var machine = Machine(flow, new PhaseTimings { OpeningLobby = 0 });
        var seen = new List<MatchPhase>();
        machine.PhaseChanged += (_, e) => seen.Add(e.To);
        machine.StartMatch();
        machine.Tick(0);
        Assert.Equal(MatchPhase.Farming, machine.Phase);
        flow.AllWavesCleared = true;
        machine.Tick(0);
        Assert.Equal(MatchPhase.DuelCountdown, machine.Phase);
        // The 5-second countdown opens the duel, and FinishDuel ends it.
        machine.Tick(5);
        machine.FinishDuel();
        machine.Tick(0);
        // With no further duel pending, 5 seconds of duel results lead to the round results.
        flow.HasPendingDuel = false;
        machine.Tick(5);
        Assert.Equal(new[]
        {
            MatchPhase.MatchInitialization, MatchPhase.RoundInitialization, MatchPhase.Farming, MatchPhase.Preparation,
            MatchPhase.DuelSetup, MatchPhase.DuelCountdown, MatchPhase.DuelActive, MatchPhase.DuelResults, MatchPhase.RoundResults,
        }, seen);
    }

    [Fact]
    public void HostCommandsActOnlyInTheCeremonyPhasesTheyBelongTo()
    {
        var flow = new Flow { AllReady = true, AllWavesCleared = true, IsMatchOver = true, CeremonyPlanned = true };
        // With Celebration = null the celebration has no timeout and ends only by host command.
        var machine = Machine(flow, new PhaseTimings { OpeningLobby = 0, Celebration = null });
        // Aborting in the lobby has no effect, and StartMatch still works afterwards.
        machine.Abort("nothing to abort");
        machine.StartMatch();
        Until(machine, MatchPhase.CeremonyIntroduction);
        // EndCelebration is refused before the celebration phase.
        Assert.False(machine.EndCelebration());
        Until(machine, MatchPhase.Celebration);
        machine.Tick(10000);
        Assert.Equal(MatchPhase.Celebration, machine.Phase);
        // FailCeremony no longer applies once the celebration has begun.
        Assert.False(machine.FailCeremony("late"));
        Assert.True(machine.EndCelebration());
        var serial = machine.PhaseSerial;
        Assert.True(machine.ContinueCelebration());
        // Both continue calls succeed, but the phase serial advances only once.
        Assert.True(machine.ContinueCelebration());
        Assert.Equal(serial + 1, machine.PhaseSerial);
        Assert.True(machine.ReturnToLobbyNow("host"));
        // Returning to the lobby is accepted once; the second request is refused.
        Assert.False(machine.ReturnToLobbyNow("again"));
        Until(machine, MatchPhase.Lobby);
    }

    [Theory]
    [InlineData(MatchPhase.StatisticsFinalization, MatchPhase.MatchResults)]
    [InlineData(MatchPhase.CeremonyTransition, MatchPhase.FinalResults)]
    [InlineData(MatchPhase.AwardsPresentation, MatchPhase.FinalResults)]
    public void AFailedCeremonyStillEndsOnAResultsScreen(MatchPhase failAt, MatchPhase after)
    {
        var flow = new Flow { AllReady = true, AllWavesCleared = true, IsMatchOver = true, CeremonyPlanned = true };
        var machine = new MatchStateMachine(flow, new PhaseTimings { OpeningLobby = 0 });
        // Only phases before failAt complete by themselves, so the machine stalls at failAt until
        // FailCeremony moves it to the given results screen.
        machine.PhaseChanged += (_, e) => { if (e.To < failAt) machine.CompleteWorkPhase(); };
        machine.StartMatch();
        Until(machine, failAt);
        Assert.True(machine.FailCeremony("no hall"));
        Assert.Equal(after, machine.Phase);
    }

    private static readonly ArenaId Farm1 = ArenaId.ForFarming(1), Farm2 = ArenaId.ForFarming(2);

    /// <summary>
    /// An owner of 0 means an unowned entity; home gives the arena an entity counts as belonging
    /// to.
    /// </summary>
    private static EntityInfo E(EntityKind kind, int owner, ArenaId arena, ArenaId? home = null) =>
        new(kind, owner == 0 ? null : new ParticipantId(owner), arena, home);

    private const EntityKind Body = EntityKind.Participant, Minion = EntityKind.Minion, Monster = EntityKind.Monster;
    private static readonly ArenaId Pvp = ArenaId.MainPvP;

    /// <summary>
    /// Rows in order: environment damage in the lobby is not filtered, and a monster cannot reach a
    /// player in another farm. A player's own minion is not filtered, the duel pair may hit each
    /// other's minions once active, and they cannot hit before that. Player 3 is outside the pair.
    /// A minion with no arena uses its home farm, and a monster in the PvP arena is harmless during
    /// farming.
    /// </summary>
    public static TheoryData<EntityInfo, EntityInfo, MatchPhase, Relation> Relations => new()
    {
        { E(EntityKind.Environment, 0, Farm1), E(Body, 1, Farm2), MatchPhase.Lobby, Relation.Unfiltered },
        { E(Monster, 0, Farm1), E(Body, 1, Farm2), MatchPhase.Farming, Relation.Protected },
        { E(Minion, 1, Farm1), E(Body, 1, Farm1), MatchPhase.Preparation, Relation.Unfiltered },
        { E(Body, 1, Pvp), E(Minion, 2, Pvp), MatchPhase.DuelActive, Relation.Hostile },
        { E(Body, 1, Pvp), E(Body, 2, Pvp), MatchPhase.DuelCountdown, Relation.Protected },
        { E(Body, 1, Pvp), E(Body, 3, Pvp), MatchPhase.DuelActive, Relation.Protected },
        { E(Minion, 1, ArenaId.None, Farm1), E(Monster, 0, Farm1), MatchPhase.Farming, Relation.Hostile },
        { E(Minion, 1, ArenaId.None, Farm2), E(Monster, 0, Farm1), MatchPhase.Farming, Relation.Protected },
        { E(Monster, 0, Pvp), E(Body, 1, Pvp), MatchPhase.Farming, Relation.Protected },
    };

    [Theory]
    [MemberData(nameof(Relations))]
    public void DamageIsAllowedOnlyWhereTheRulesSay(EntityInfo attacker, EntityInfo victim, MatchPhase phase, Relation relation)
    {
        // Every row uses players 1 and 2 as the duel pair; both Unfiltered and Hostile permit
        // damage.
        Assert.Equal(relation, RelationRules.Between(attacker, victim, phase, new DuelPair(new(1), new(2))));
        Assert.Equal(relation != Relation.Protected, RelationRules.MayDamage(attacker, victim, phase, new DuelPair(new(1), new(2))));
    }
}
