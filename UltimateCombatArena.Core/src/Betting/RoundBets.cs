/*
 * Holds the bet books of one round, one per planned pair in pairing order, so a book's index is
 * the duel number that clients bet on. Every book shares the round's rules and the match ledger.
 * Each book gets a duel serial made of the round and its index, which keeps the ledger's
 * transaction keys of different rounds apart. Settle and RefundUnplayed move gold at once and
 * return who was credited, so the caller can push the new balances to those players.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UltimateCombatArena.Core.Economy;
using UltimateCombatArena.Core.Players;
using UltimateCombatArena.Core.Rounds;

namespace UltimateCombatArena.Core.Betting
{
    /// <summary>All bet books of one round, indexed like the round's pairs.</summary>
    public sealed class RoundBets
    {
        /// <summary>Duel serials run round × 1000 + index, far above any round's pair count.</summary>
        private const int SerialsPerRound = 1000;

        private readonly List<BetBook> _books;

        /// <summary>Opens one book per pair; each pair should appear once in a round.</summary>
        public RoundBets(int round, IReadOnlyList<DuelPair> pairs, BetRules rules, EconomyLedger ledger)
        {
            if (pairs == null) throw new ArgumentNullException(nameof(pairs));
            Round = round;
            Rules = rules ?? throw new ArgumentNullException(nameof(rules));
            if (ledger == null) throw new ArgumentNullException(nameof(ledger));
            _books = pairs.Select((pair, i) => new BetBook(checked(round * SerialsPerRound + i), pair, rules, ledger)).ToList();
        }

        public int Round { get; }
        public BetRules Rules { get; }
        public IReadOnlyList<BetBook> Books => _books;

        /// <summary>The book at <paramref name="index"/>, or null when there is none.</summary>
        public BetBook? Book(int index) => index >= 0 && index < _books.Count ? _books[index] : null;

        /// <summary>Index of the pair's book, or -1 when the round has no duel of that pair.</summary>
        public int IndexOf(DuelPair pair) => _books.FindIndex(b => b.Pair.Equals(pair));

        /// <summary>Places a bet on duel <paramref name="index"/>; an unknown duel is Closed.</summary>
        public BetFailure Place(int index, ParticipantId bettor, ParticipantId pick, int amount) =>
            Book(index)?.PlaceBet(bettor, pick, amount) ?? BetFailure.Closed;

        /// <summary>Stops new bets on the pair's duel; nothing happens for an unknown pair.</summary>
        public void Close(DuelPair pair) => Book(IndexOf(pair))?.Close();

        /// <summary>
        /// Settles the book of the outcome's pair and returns everyone credited by it: paid or
        /// refunded bettors and a legendary winner. Empty when the book was settled before or the
        /// pair has no book.
        /// </summary>
        public IEnumerable<ParticipantId> Settle(DuelOutcome outcome)
        {
            var book = Book(IndexOf(outcome.Pair));
            if (book == null || book.IsSettled) return Array.Empty<ParticipantId>();
            book.Settle(outcome);
            return Credited(book).ToList();
        }

        /// <summary>
        /// Refunds every bet on duels not yet settled, as cancelled by the host, and returns the
        /// refunded bettors. A second call finds nothing left to refund.
        /// </summary>
        public IEnumerable<ParticipantId> RefundUnplayed()
        {
            var refunded = new List<ParticipantId>();
            foreach (var book in _books.Where(b => !b.IsSettled))
            {
                book.Settle(DuelOutcome.Cancelled(book.Pair, DuelEndReason.HostAbort));
                refunded.AddRange(Credited(book));
            }
            return refunded;
        }

        private static IEnumerable<ParticipantId> Credited(BetBook book)
        {
            var paid = book.Bets.Where(b => b.Payout > 0).Select(b => b.Bettor);
            return book.LegendaryWinner is { } winner && book.LegendaryBonus > 0 ? paid.Append(winner) : paid;
        }
    }
}
