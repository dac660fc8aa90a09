/*
 * Runs a classic match round by round. PlanRound pairs the active participants, StartNextDuel
 * gives the host one pair at a time, and Complete settles that duel's record, gold and lives
 * before the next duel may start. Per-participant records and the settlement history are kept
 * here. Lives, elimination, standings and the winner are handed to a LivesSystem built over the
 * same participant objects. Current acts as a lock: planning or starting while a duel is unsettled
 * throws, so the host must alternate StartNextDuel and Complete until HasPendingDuel is false.
 */
using UltimateCombatArena.Core.Common;
using UltimateCombatArena.Core.Players;

namespace UltimateCombatArena.Core.Rounds;

/// <summary>Owns standings, records, scheduling and settlement for a classic match.</summary>
public sealed class ClassicDuelMatch
{
    private readonly Dictionary<ParticipantId, Participant> _participants;
    /// <summary>
    /// Every participant gets a record at construction, so record lookups by a known id never miss.
    /// </summary>
    private readonly Dictionary<ParticipantId, DuelRecord> _records = new();
    private readonly LivesSystem _lives;
    private readonly DuelScheduler _scheduler = new();
    private readonly ulong _secretSeed;
    private readonly List<DuelSettlement> _history = new();
    private int _next;

    public ClassicDuelMatch(IEnumerable<Participant> participants, ulong secretSeed,
        DuelMatchRules rules)
    {
        _participants = participants.ToDictionary(p => p.Id);
        foreach (ParticipantId id in _participants.Keys) _records[id] = new DuelRecord();
        Rules = rules; _secretSeed = secretSeed;
        _lives = new LivesSystem(_participants.Values) { LivesLostPerDefeat = rules.LivesLostPerDefeat,
            DrawRule = rules.DrawRule };
    }

    public DuelMatchRules Rules { get; }
    public int Round { get; private set; }
    public RoundPairing? Pairing { get; private set; }
    public DuelPair? Current { get; private set; }
    /// <summary>
    /// False when duels are disabled, before any round is planned, or once every pair of the
    /// current pairing has been started.
    /// </summary>
    public bool HasPendingDuel => Rules.DuelsEnabled && Pairing is not null
        && _next < Pairing.Pairs.Count;
    public int StartedInRound => _next;
    public IReadOnlyList<DuelSettlement> History => _history;
    /// <summary>One player left, or the round limit's round has played all its duels.</summary>
    public bool IsMatchOver => Rules.DuelsEnabled && (_lives.IsMatchOver(Round, 0)
        || !HasPendingDuel && !Current.HasValue && _lives.IsMatchOver(Round, Rules.MaxRounds));
    public Participant? Winner => _lives.GetWinner(Round, Rules.MaxRounds);
    public IReadOnlyList<Participant> Standings => _lives.Standings();
    public DuelRecord RecordOf(ParticipantId id) => _records[id];

    /// <summary>Completed duels only; byes and cancelled attempts never count.</summary>
    public int DuelsPlayed(ParticipantId id)
    {
        if (!_records.TryGetValue(id, out DuelRecord? record)) return 0;
        return record.Wins + record.Losses + record.Draws;
    }

    public Participant Get(ParticipantId id) => _participants[id];

    /// <summary>Applies the classic match lives loss to a non-duel farming death.</summary>
    public bool ApplyFarmingDeath(ParticipantId id, int round, int lives) =>
        _lives.LoseLivesOutsideDuel(id, lives, round);

    /// <summary>Plans one asynchronous round. The host executes the pairs one by one.</summary>
    public RoundPairing PlanRound(int round)
    {
        if (Current.HasValue) throw new InvalidOperationException("A duel is still running.");
        Round = round; _next = 0;
        List<ParticipantId> active = _participants.Values.Where(p => p.IsActive)
            .Select(p => p.Id).ToList();
        // With duels disabled or fewer than two active players, the round gets an empty pairing
        // with no bye, so HasPendingDuel is false for the whole round.
        if (!Rules.DuelsEnabled || active.Count < 2)
        {
            Pairing = new RoundPairing(Array.Empty<DuelPair>(), null);
            return Pairing;
        }
        // The pairing generator is derived from the match's secret seed, a fixed label and the
        // round number.
        var rng = SeedDeriver.Create(_secretSeed, "uca.pairing", round);
        // A positive DuelsPerRound asks for a limited featured set of pairs and hands the
        // scheduler DuelsPlayed for completed-duel counts; zero or less pairs all active players.
        Pairing = Rules.DuelsPerRound > 0
            ? _scheduler.CreateFeaturedPairing(active, Rules.DuelsPerRound, rng,
                Rules.AvoidRepeats, DuelsPlayed)
            : _scheduler.CreatePairing(active, rng, Rules.AvoidRepeats);
        _scheduler.Commit(Pairing);
        // The odd player out is credited with a bye in their record; byes never enter DuelsPlayed.
        if (Pairing.Bye is ParticipantId oddPlayer) _records[oddPlayer].Byes++;
        return Pairing;
    }

    public DuelPair StartNextDuel()
    {
        if (Current.HasValue) throw new InvalidOperationException("A duel is still running.");
        if (!HasPendingDuel) throw new InvalidOperationException("No duel is pending.");
        // The post-increment moves the cursor forward, so StartedInRound counts the duels already
        // handed out.
        Current = Pairing!.Pairs[_next++];
        return Current.Value;
    }

    public DuelSettlement Complete(DuelOutcome outcome)
    {
        // Rejects an outcome for any pair but the running one; DuelPair equality ignores order, so
        // A and B may be given either way round.
        if (!Current.HasValue || !outcome.Pair.Equals(Current.Value))
            throw new InvalidOperationException(
                $"{outcome.Pair} is not the current duel.");
        var gold = new Dictionary<ParticipantId, long>();
        // Cancelled outcomes match neither case: no record change and no gold, and
        // LivesSystem.Apply takes no lives for them either.
        switch (outcome.Kind)
        {
            case DuelResultKind.Win:
                _records[outcome.Winner!.Value].Wins++;
                _records[outcome.Loser!.Value].Losses++;
                // Example: with WinReward 100 and LoserCompensation 25, the gold map holds 100 for
                // the winner and 25 for the loser.
                Add(gold, outcome.Winner.Value, Rules.WinReward);
                Add(gold, outcome.Loser.Value, Rules.LoserCompensation);
                break;
            case DuelResultKind.Draw:
                _records[outcome.Pair.A].Draws++; _records[outcome.Pair.B].Draws++;
                Add(gold, outcome.Pair.A, Rules.LoserCompensation);
                Add(gold, outcome.Pair.B, Rules.LoserCompensation); break;
        }
        IReadOnlyList<ParticipantId> eliminated = _lives.Apply(outcome, Round);
        var settlement = new DuelSettlement(outcome, gold, eliminated);
        _history.Add(settlement);
        Current = null;
        return settlement;
    }

    private static void Add(Dictionary<ParticipantId, long> gold, ParticipantId id, long amount)
    {
        // Non-positive amounts are left out entirely, so a zero reward produces no map entry
        // rather than an entry of zero.
        if (amount > 0) gold[id] = amount;
    }
}
