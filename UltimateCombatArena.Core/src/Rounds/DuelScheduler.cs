/*
 * Plans duel pairings for each round and remembers, per pair and per player, how often they have
 * met or sat out. CreatePairing covers the whole roster: it picks a bye when the count is odd,
 * then draws several shuffled greedy pairings and keeps the one whose squared repeat counts add up
 * lowest. CreateFeaturedPairing instead builds a limited number of duels one at a time, favouring
 * players who have played least. Neither planner changes the counters, so the caller must pass the
 * chosen pairing to Commit before the next round for repeats and byes to be weighed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UltimateCombatArena.Core.Common;
using UltimateCombatArena.Core.Players;

namespace UltimateCombatArena.Core.Rounds
{
    /// <summary>
    /// Plans pairings for the 1v1 duels arenas.
    ///
    /// Pairings are derived from the active-player set and the counters recorded so far, so the
    /// same pairing is planned from the same state and the same random sequence. With an odd
    /// roster one player gets a bye, chosen among those with the fewest byes so far.
    ///
    /// Pairings maximise variety: a candidate pairing's score is the sum of squared times-each-
    /// pair-met, and the scheduler draws a number of random candidate pairings, keeping the best
    /// of them. Planning does not change the counters; <see cref="Commit"/> records a pairing.
    /// </summary>
    public sealed class DuelScheduler
    {
        /// <summary>
        /// TimesPaired looks up a new DuelPair(a, b), so whether (a, b) and (b, a) share an entry
        /// depends on DuelPair's equality.
        /// </summary>
        private readonly Dictionary<DuelPair, int> _pairCounts = new Dictionary<DuelPair, int>();
        /// <summary>
        /// Bye tally per participant; a missing entry means zero byes.
        /// </summary>
        private readonly Dictionary<ParticipantId, int> _byeCounts = new Dictionary<ParticipantId, int>();

        /// <summary>How often each pairing has been committed.</summary>
        public int TimesPaired(ParticipantId a, ParticipantId b)
        {
            return _pairCounts.TryGetValue(new DuelPair(a, b), out int count) ? count : 0;
        }

        /// <summary>How many byes a participant has received.</summary>
        public int Byes(ParticipantId p)
        {
            return _byeCounts.TryGetValue(p, out int count) ? count : 0;
        }

        /// <summary>Number of random candidate pairings drawn when repeats are avoided.</summary>
        private const int Attempts = 64;

        /// <summary>
        /// Plans one round's pairings, keeping the best-scoring candidate. With an odd number of active
        /// players exactly one receives a bye that rotates through the roster.
        /// </summary>
        public RoundPairing CreatePairing(IReadOnlyList<ParticipantId> active, DeterministicRandom rng, bool avoidRepeats)
        {
            // Distinct drops duplicate ids, and sorting by Value makes the random draws below
            // independent of the order the caller listed players in.
            List<ParticipantId> players = active.Distinct().OrderBy(p => p.Value).ToList();
            ParticipantId? bye = null;
            if (players.Count % 2 == 1)
            {
                // Only reached with an odd, and so non-empty, list. Example: five players with
                // byes 1,0,1,0,1 give two candidates, and the draw picks one of the two with zero.
                int fewest = players.Min(Byes);
                List<ParticipantId> candidates = players.Where(p => Byes(p) == fewest).ToList();
                bye = candidates[rng.NextInt(candidates.Count)];
                players.Remove(bye.Value);
            }

            List<DuelPair> best = new List<DuelPair>();
            int bestScore = int.MaxValue;
            // Without repeat avoidance a single random pairing is taken. The loop is also skipped
            // when nobody is left to pair, such as a lone player who got the bye, which gives an
            // empty pairing.
            int attempts = avoidRepeats ? Attempts : 1;
            for (int attempt = 0; attempt < attempts && players.Count > 0; attempt++)
            {
                List<DuelPair> candidate = GreedyPairing(players, rng, avoidRepeats);
                // Squaring spreads repeats: two pairs that each met once score 1+1=2, which beats
                // one fresh pair plus one that met twice at 0+4=4.
                int score = candidate.Sum(p => Square(TimesPaired(p.A, p.B)));
                if (score < bestScore)
                {
                    best = candidate;
                    bestScore = score;
                    // Stopping early also consumes fewer random draws, which shifts every later
                    // draw from the same rng.
                    if (score == 0)
                        break; // every pair is fresh
                }
            }

            return new RoundPairing(best, bye);
        }

        /// <summary>
        /// Plans up to <paramref name="duels"/> pairings. Players rotate fairly (the player with the
        /// fewest duels played goes first) and the opponent is the least-met one, preferring those
        /// with fewer duels played, so spectators see as many distinct matchups as possible.
        /// </summary>
        public RoundPairing CreateFeaturedPairing(IReadOnlyList<ParticipantId> active, int duels,
                                                  DeterministicRandom rng, bool avoidRepeats,
                                                  Func<ParticipantId, int> duelsPlayed)
        {
            List<ParticipantId> pool = active.Distinct().OrderBy(p => p.Value).ToList();
            List<DuelPair> planned = new List<DuelPair>();
            while (planned.Count < duels && pool.Count >= 2)
            {
                // Re-evaluated on each pass because removing the paired players can change the
                // lowest duel count.
                int fewest = pool.Min(duelsPlayed);
                List<ParticipantId> lowest = pool.Where(p => duelsPlayed(p) == fewest).ToList();
                ParticipantId first = lowest[rng.NextInt(lowest.Count)];
                pool.Remove(first);

                // Orders opponents by times met with first (only when avoiding repeats), then by
                // duels played. others is never empty because the loop needs two players before
                // first is removed.
                List<ParticipantId> others = pool.OrderBy(p => avoidRepeats ? TimesPaired(first, p) : 0)
                    .ThenBy(duelsPlayed).ToList();
                int bestRepeats = avoidRepeats ? TimesPaired(first, others[0]) : 0;
                int bestPlayed = duelsPlayed(others[0]);
                // Keeps every opponent tied with the front one on both keys, so the random draw
                // breaks the tie rather than id order.
                List<ParticipantId> bestOthers = others.Where(p =>
                    (avoidRepeats ? TimesPaired(first, p) : 0) == bestRepeats && duelsPlayed(p) == bestPlayed).ToList();
                ParticipantId second = bestOthers[rng.NextInt(bestOthers.Count)];
                pool.Remove(second);
                planned.Add(new DuelPair(first, second));
            }
            // Stops after duels pairs or when fewer than two players remain, so a zero or negative
            // count gives an empty plan; no bye is ever assigned here.
            return new RoundPairing(planned, null);
        }

        /// <summary>Records a pairing's pair and bye counters.</summary>
        public void Commit(RoundPairing pairing)
        {
            foreach (DuelPair pair in pairing.Pairs)
            {
                // TryGetValue leaves count at zero for a pair never seen, so the first commit
                // stores 1.
                _pairCounts.TryGetValue(pair, out int count);
                _pairCounts[pair] = count + 1;
            }
            if (pairing.Bye.HasValue)
            {
                _byeCounts.TryGetValue(pairing.Bye.Value, out int count);
                _byeCounts[pairing.Bye.Value] = count + 1;
            }
        }

        /// <summary>
        /// Builds one candidate by shuffling a copy of the roster and repeatedly pairing the front
        /// player; the caller's list is not changed.
        /// </summary>
        private List<DuelPair> GreedyPairing(List<ParticipantId> players, DeterministicRandom rng, bool avoidRepeats)
        {
            List<ParticipantId> pool = new List<ParticipantId>(players);
            rng.Shuffle(pool);
            List<DuelPair> pairs = new List<DuelPair>();

            while (pool.Count >= 2)
            {
                ParticipantId first = pool[0];
                pool.RemoveAt(0);

                // Pick the least-met opponent; ties go to the earliest one in the shuffled pool.
                int pickIndex = 0;
                // With avoidRepeats off, pickIndex stays 0 and the shuffled list is paired in
                // adjacent twos.
                if (avoidRepeats)
                {
                    int lowestCount = int.MaxValue;
                    for (int i = 0; i < pool.Count; i++)
                    {
                        int count = TimesPaired(first, pool[i]);
                        // Strict less-than keeps the earliest index on ties, so the shuffle
                        // decides between equally fresh opponents.
                        if (count < lowestCount)
                        {
                            lowestCount = count;
                            pickIndex = i;
                        }
                    }
                }

                pairs.Add(new DuelPair(first, pool[pickIndex]));
                pool.RemoveAt(pickIndex);
            }

            return pairs;
        }

        private static int Square(int x)
        {
            return x * x;
        }
    }
}
