/*
 * Tracks lives directly on the Participant objects it is given, so every holder of those objects,
 * such as the match, sees the changes. Duel outcomes and deaths outside duels both go through one
 * private LoseLives step, which clamps lives at zero and records elimination with its round.
 * Remaining, the winner, the match-end check and the standings are recomputed from participant
 * state on every call.
 */
using UltimateCombatArena.Core.Players;

namespace UltimateCombatArena.Core.Rounds;

/// <summary>Lives loss, standings and match-end policy.</summary>
public sealed class LivesSystem
{
    private readonly Dictionary<ParticipantId, Participant> _participants;

    public LivesSystem(IEnumerable<Participant> participants)
        => _participants = participants.ToDictionary(p => p.Id);

    public int LivesLostPerDefeat { get; set; } = 1;
    public DrawRule DrawRule { get; set; }

    /// <summary>Resets every participant to the given starting lives, at least one.</summary>
    public void SetStartingLives(int lives)
    {
        foreach (Participant participant in _participants.Values)
        {
            // Starting lives below 1 are raised to 1, so nobody begins eliminated.
            participant.Lives = Math.Max(1, lives);
            participant.IsEliminated = false; participant.EliminatedInRound = 0;
        }
    }

    public IReadOnlyList<ParticipantId> Apply(DuelOutcome outcome, int round)
    {
        var eliminated = new List<ParticipantId>();
        switch (outcome.Kind)
        {
            case DuelResultKind.Win:
                LoseLives(outcome.Loser!.Value, LivesLostPerDefeat, round, eliminated);
                break;
            // Draws cost lives only under BothLoseLife; other draws and all cancellations fall
            // through and eliminate nobody.
            case DuelResultKind.Draw when DrawRule == DrawRule.BothLoseLife:
                LoseLives(outcome.Pair.A, LivesLostPerDefeat, round, eliminated);
                LoseLives(outcome.Pair.B, LivesLostPerDefeat, round, eliminated);
                break;
        }
        return eliminated;
    }

    /// <summary>Keeps death handling in one place for non-duel arena deaths.</summary>
    public bool LoseLivesOutsideDuel(ParticipantId id, int amount, int round)
    {
        // Non-positive amounts and unknown ids are ignored. Returns true only when this death
        // eliminated the participant.
        if (amount <= 0 || !_participants.ContainsKey(id)) return false;
        var eliminated = new List<ParticipantId>();
        LoseLives(id, amount, round, eliminated);
        return eliminated.Count > 0;
    }

    public IReadOnlyList<Participant> Remaining =>
        _participants.Values.Where(p => !p.IsEliminated).OrderBy(p => p.Id.Value).ToList();

    public Participant? GetWinner(int round, int maxRounds)
    {
        IReadOnlyList<Participant> alive = Remaining;
        if (alive.Count == 1) return alive[0];
        // At the round limit, the single holder of the most lives wins. A tie on lives gives no
        // winner, and with nobody left there is none either.
        if (maxRounds > 0 && round >= maxRounds && alive.Count > 1)
        {
            int best = alive.Max(p => p.Lives);
            List<Participant> tied = alive.Where(p => p.Lives == best).ToList();
            return tied.Count == 1 ? tied[0] : null;
        }
        return null;
    }

    public bool IsMatchOver(int round, int maxRounds) =>
        Remaining.Count <= 1 || maxRounds > 0 && round >= maxRounds;

    /// <summary>
    /// Survivors come first, then more lives, then a later elimination round, then a lower id. For
    /// example, a player out in round 5 ranks above one out in round 3.
    /// </summary>
    public IReadOnlyList<Participant> Standings() => _participants.Values
        .OrderBy(p => p.IsEliminated).ThenByDescending(p => p.Lives)
        .ThenByDescending(p => p.EliminatedInRound).ThenBy(p => p.Id.Value).ToList();

    private void LoseLives(ParticipantId id, int amount, int round,
        List<ParticipantId> eliminated)
    {
        Participant p = _participants[id];
        // Already eliminated players are skipped, so nobody is eliminated twice or has their
        // elimination round overwritten.
        if (p.IsEliminated) return;
        p.Lives = Math.Max(0, p.Lives - amount);
        if (p.Lives == 0)
        {
            p.IsEliminated = true; p.EliminatedInRound = round; eliminated.Add(id);
        }
    }
}
