/*
 * Records trophy grants for a session as an append-only history. It refuses amounts below 1, the
 * Champion kind, recipients that the supplied predicate rejects, and keys it has already accepted.
 * Totals are not kept as running counters; each query sums the matching events. Clone produces an
 * independent ledger that starts from the same history, keys and refusal tally.
 */
using System;
using System.Collections.Generic;
using UltimateCombatArena.Core.Players;

namespace UltimateCombatArena.Core.Endgame.Trophies
{
    /// <summary>The award events are permanent for the session.</summary>
    /// <remarks>
    /// Each (participant, match, placement, kind) may be granted exactly once.
    /// The key is supplied by the caller so a double-processed placement cannot
    /// print the same ticket twice.
    /// </remarks>
    public sealed class TrophyLedger
    {
        /// <summary>
        /// Supplied by the caller and shared with every clone. Grant consults it to decide which
        /// recipients are refused as bots.
        /// </summary>
        private readonly Func<ParticipantId, bool> _isRealPlayer;
        /// <summary>
        /// Holds only the keys of accepted grants. A refused grant leaves its key free for a later
        /// call.
        /// </summary>
        private readonly HashSet<string> _keys = new HashSet<string>(StringComparer.Ordinal);
        private readonly List<TrophyEvent> _history = new List<TrophyEvent>();

        public TrophyLedger(Func<ParticipantId, bool> isRealPlayer)
        {
            _isRealPlayer = isRealPlayer
                ?? throw new ArgumentNullException(nameof(isRealPlayer));
        }

        public IReadOnlyList<TrophyEvent> History => _history;

        /// <summary>
        /// Tickets refused because the recipient is not a real player.
        /// It is a tally shown on the ledger so that a missing ticket is seen
        /// to be a deliberate refusal, not a lost event.
        /// </summary>
        public int RefusedForBots { get; private set; }

        /// <param name="key">
        /// Unique per award, for example
        /// <c>"{matchId}:{round}:{participant}:{participantWasPlaceholder}:{kind}"</c>.
        /// Supplying the same key twice is a no-op, not an error.
        /// </param>
        public bool Grant(
            ParticipantId participant,
            TrophyKind kind,
            int amount,
            TrophyReason reason,
            int round,
            string detail,
            string key)
        {
            // The checks run in this order, so a bot refusal is tallied before the key is looked
            // at. Submitting the same bot ticket twice therefore raises RefusedForBots twice.
            if (amount < 1 || kind == TrophyKind.Champion) return false;

            if (!_isRealPlayer(participant))
            {
                RefusedForBots++;
                return false;
            }

            // HashSet.Add returns false for a key already present, which makes a replayed grant a
            // silent no-op that leaves the history unchanged.
            if (!_keys.Add(key)) return false;
            _history.Add(new TrophyEvent(participant, kind, amount, reason, round, detail));
            return true;
        }

        /// <summary>
        /// Sums Amount rather than counting events, so a single grant of 3 counts as 3.
        /// </summary>
        public int Count(ParticipantId participant, TrophyKind kind)
        {
            var sum = 0;
            foreach (var e in _history)
                if (e.Participant == participant && e.Kind == kind) sum += e.Amount;
            return sum;
        }

        /// <summary>
        /// Combined count for the ranking.
        /// <paramref name="jokesCount"/> decides whether joke awards count
        /// toward the total.
        /// </summary>
        public int Total(ParticipantId participant, bool jokesCount)
            => Count(participant, TrophyKind.Main)
             + Count(participant, TrophyKind.Bonus)
             + (jokesCount ? Count(participant, TrophyKind.Joke) : 0);

        public IEnumerable<TrophyEvent> HistoryOf(ParticipantId participant)
        {
            foreach (var e in _history)
                if (e.Participant == participant) yield return e;
        }

        /// <summary>
        /// Copies the history and keys into the copy's own fresh collections, so later grants on
        /// either ledger never show up in the other. The real-player predicate is reused as is.
        /// </summary>
        public TrophyLedger Clone()
        {
            var copy = new TrophyLedger(_isRealPlayer) { RefusedForBots = RefusedForBots };
            copy._history.AddRange(_history);
            foreach (var k in _keys) copy._keys.Add(k);
            return copy;
        }
    }
}
