/*
 * Pure match rules that callers consult per frame or per event. Body placement, live status,
 * spectate order, duel-board numbers and the phase guards are stateless functions of the phase and
 * flags passed in. DamageMeter, MatchStartGate and MatchStateMachine hold state that the caller
 * advances. The state machine is started with StartMatch and driven by Tick. It takes completion
 * signals and host commands, asks IMatchFlow for match facts and reads PhaseTimings on every tick.
 * Every phase change passes one guarded edge method, which resets per-phase state before raising
 * PhaseChanged.
 */
using System;
using System.Collections.Generic;
using UltimateCombatArena.Core.Players;

namespace UltimateCombatArena.Core.Match
{
    /// <summary>
    /// Where a participant's body belongs, decided from the phase and the participant's state —
    /// never the round number, because a new round gives the client a fresh body and rule by
    /// round number puts that body in the hub during the round it was meant to farm in.
    /// </summary>
    public static class BodyPlacement
    {
        /// <summary>
        /// Checks run in priority order: non-participants go to the hub, an eligible farmer during
        /// Farming goes to its own arena, a duelist during the three duel phases goes to the duel
        /// start, and everything else falls to the hub. Example: an active farmer with outOfFarming
        /// true during Farming fails the second check and, not being a duelist, lands in the hub.
        /// </summary>
        public static BodySpot Decide(MatchPhase phase, bool isParticipant, bool isActive, bool farms, bool outOfFarming, bool isDuelist)
        {
            if (!isParticipant)
            {
                // Reserve/spectator "arena" is the hub stage.
                return BodySpot.Hub;
            }
            if (phase == MatchPhase.Farming && isActive && farms && !outOfFarming)
            {
                return BodySpot.OwnArena;
            }
            // Duelists stand at the duel start from setup through the fight; everyone else
            // is at the hub.
            if (isDuelist && (phase == MatchPhase.DuelSetup || phase == MatchPhase.DuelCountdown || phase == MatchPhase.DuelActive))
            {
                return BodySpot.DuelStart;
            }
            return BodySpot.Hub;
        }
    }

    /// <summary>The damage meter's presentation data for one attacker: the latest hit and the
    /// running series it belongs to, so a duel's B sees B's own hits rather than whichever hit
    /// happened last anywhere.</summary>
    public readonly struct MeterReading
    {
        /// <summary>
        /// Plain value carrier filled by DamageMeter.ReadFor; nothing is computed except the two
        /// derived properties below.
        /// </summary>
        public MeterReading(string attacker, bool active, double lastHit, bool lastCrit,
            double seriesTotal, double seriesSeconds, int seriesHits)
        {
            Attacker = attacker;
            Active = active;
            LastHit = lastHit;
            LastCrit = lastCrit;
            SeriesTotal = seriesTotal;
            SeriesSeconds = seriesSeconds;
            SeriesHits = seriesHits;
        }

        public string Attacker { get; }
        /// <summary>Whether there has been any damage yet. <c>LastHit &gt; 0</c> is NOT — "nothing
        /// yet" must not be read from a hit value.</summary>
        public bool HasHits => SeriesHits > 0;
        public bool Active { get; }
        public double LastHit { get; }
        public bool LastCrit { get; }
        public double SeriesTotal { get; }
        public double SeriesSeconds { get; }
        public int SeriesHits { get; }
        /// <summary>
        /// A reading from the meter never has SeriesSeconds below DamageMeter.MinSeconds, so one
        /// 200-damage hit reads as 200 per second rather than dividing by a near-zero span; only
        /// the empty reading, with 0 seconds, takes the 0.0 branch.
        /// </summary>
        public double PerSecond => SeriesSeconds > 0.0 ? SeriesTotal / SeriesSeconds : 0.0;
    }

    /// <summary>The host's authoritative damage meter. This owns the hits, per attacker, and
    /// produces the values. One meter does not mean one number for everybody: it records every
    /// hit and READS per viewer, so a duel's A and a duel's B see their own feedback.</summary>
    public sealed class DamageMeter
    {
        /// <summary>A gap longer than this starts a new series — one finished exchange from
        /// the next does not share one bar.</summary>
        public const double SeriesGap = 3.0;
        /// <summary>
        /// Floor for a series' duration in per-second figures, so a single hit or a burst at one
        /// timestamp divides by 1 second.
        /// </summary>
        public const double MinSeconds = 1.0;

        /// <summary>
        /// One running series per attacker, keyed by exact ordinal string; opening a new series
        /// replaces that attacker's entry, so only each attacker's newest series is kept.
        /// </summary>
        private readonly Dictionary<string, Series> _series = new Dictionary<string, Series>(StringComparer.Ordinal);
        /// <summary>
        /// Latest, BestBy, BestHit and Hits span all attackers and all series since the last Reset;
        /// starting a new series does not clear them.
        /// </summary>
        public string Latest { get; private set; } = string.Empty;
        public string BestBy { get; private set; } = string.Empty;
        public double BestHit { get; private set; }
        public int Hits { get; private set; }

        /// <summary>
        /// Example with SeriesGap 3.0: hits of 50 at t=10 and 30 at t=12 share one series (total
        /// 80, First 10, Last 12). A hit at t=15.5 is 3.5 s after the last, so it opens a fresh
        /// series starting at 15.5. A gap of exactly 3.0 still continues the series, because only a
        /// larger gap starts over.
        /// </summary>
        public void Record(double time, double amount, string attacker, bool crit)
        {
            // Non-finite and non-positive amounts are not recorded as hits.
            if (double.IsNaN(amount) || double.IsInfinity(amount) || amount <= 0.0) { return; }
            // A null attacker is recorded under the empty string, the same value Latest holds
            // before any hit.
            attacker = attacker ?? string.Empty;
            if (!_series.TryGetValue(attacker, out var series) || time - series.Last > SeriesGap
                || time < series.Last)
            {
                // "time < series.Last" guards against a clock that rewinds, so no series is
                // extrapolated out of a negative interval.
                series = new Series { First = time };
                // Series is a reference type, so the updates below change the stored entry without
                // writing it back; as a struct, the updates to an existing series would be lost.
                _series[attacker] = series;
            }
            series.Last = time;
            series.Total += amount;
            series.Hits++;
            series.LastHit = amount;
            series.LastCrit = crit;
            Latest = attacker;
            Hits++;
            // Strict comparison: a later hit equal to the best keeps the earlier attacker in
            // BestBy.
            if (amount > BestHit)
            {
                BestHit = amount;
                BestBy = attacker;
            }
        }

        /// <summary>The meter as a whole: the most recent hit's attacker. Used by callers that
        /// do not name a viewer.</summary>
        public MeterReading Read(double now) => ReadFor(Latest, now);

        /// <summary>A viewer's own meter. An attacker with no hits yet is empty, not the
        /// previous attacker's numbers at all.</summary>
        public MeterReading ReadFor(string attacker, double now)
        {
            // A null or unknown attacker falls through to the all-zero reading with an empty
            // Attacker, whatever name was asked for.
            if (attacker != null && _series.TryGetValue(attacker, out var series))
            {
                // The span runs from first to last hit, not to now, so per-second does not decay
                // while a bar sits idle. Example: 80 damage from hits at t=10 and t=12 gives
                // max(1, 2) = 2 seconds and 40 per second.
                var seconds = Math.Max(MinSeconds, series.Last - series.First);
                // Active uses the same 3-second gap that splits series. After a hit at 12, a read
                // at now=13 is active and a read at now=15.1 is not, yet the numbers stay readable
                // until a later hit opens a new series.
                return new MeterReading(attacker, now - series.Last <= SeriesGap, series.LastHit,
                    series.LastCrit, series.Total, seconds, series.Hits);
            }
            return new MeterReading(string.Empty, false, 0, false, 0, 0, 0);
        }

        /// <summary>
        /// Clears every per-attacker series and every aggregate figure; the constants are
        /// untouched.
        /// </summary>
        public void Reset()
        {
            _series.Clear();
            Latest = string.Empty;
            BestHit = 0;
            BestBy = string.Empty;
            Hits = 0;
        }

        /// <summary>
        /// Mutable per-attacker accumulator: First is set once when the series opens, and the other
        /// fields change on every recorded hit.
        /// </summary>
        private sealed class Series
        {
            public double First;
            public double Last;
            public double Total;
            public int Hits;
            public double LastHit;
            public bool LastCrit;
        }
    }

    /// <summary>
    /// The single definition of the status every participant can read (Farming / Dueling /
    /// Eliminated and the rest) and of whether a viewer may watch the farm arenas.
    /// </summary>
    public static class LiveActivityRules
    {
        /// <summary>
        /// The order of checks sets precedence: elimination outranks dueling, dueling outranks
        /// every farm status, and outside Farming the rest is Lobby. Within Farming, diedOnFarm
        /// outranks clearedFarm, and a participant that does not farm is Lobby. Example: an
        /// eliminated duelist during DuelActive reads Eliminated, not Dueling.
        /// </summary>
        public static ParticipantActivity Decide(MatchPhase phase, bool isActive, bool farms, bool diedOnFarm, bool clearedFarm, bool isDuelist)
        {
            if (!isActive)
            {
                return ParticipantActivity.Eliminated;
            }
            // An active duelist is Dueling from duel setup until the fight ends.
            if (isDuelist && (phase == MatchPhase.DuelSetup || phase == MatchPhase.DuelCountdown || phase == MatchPhase.DuelActive))
            {
                return ParticipantActivity.Dueling;
            }
            if (phase != MatchPhase.Farming)
            {
                return ParticipantActivity.Lobby;
            }
            if (diedOnFarm)
            {
                return ParticipantActivity.FarmDied;
            }
            if (clearedFarm)
            {
                return ParticipantActivity.FarmCleared;
            }
            return farms ? ParticipantActivity.Farming : ParticipantActivity.Lobby;
        }

        /// <summary>
        /// Whether a viewer may watch the farm arenas: only during Farming, and never while the
        /// viewer is farming itself. A viewer without a status may watch.
        /// </summary>
        public static bool CanWatchFarm(MatchPhase phase, ParticipantActivity? viewer)
        {
            // A null viewer compares unequal to Farming and so may watch; FarmDied and FarmCleared
            // viewers may watch too.
            return phase == MatchPhase.Farming && viewer != ParticipantActivity.Farming;
        }
    }

    /// <summary>
    /// The pure order navigation walks. ONE cycle over the available targets that can always
    /// return to the start.
    /// </summary>
    public static class SpectateCycle
    {
        /// <param name="targets">The currently AVAILABLE targets, in cycle order.</param>
        /// <returns>The next one; past the last, none (back to the start); an empty sequence
        /// has none.</returns>
        public static int? Next(IReadOnlyList<int> targets, int? current)
        {
            // Next only walks forward; null past the last target lets a following call with null
            // restart at the first. Example: with targets [4, 7, 9], null gives 4, 7 gives 9, 9
            // gives null, and 5 (no longer listed) gives 4.
            if (targets == null) { throw new ArgumentNullException("targets"); }
            if (targets.Count == 0) { return null; }
            if (current == null) { return targets[0]; }
            var at = IndexOf(targets, current.Value);
            // A target that is no longer available starts the cycle over.
            if (at < 0) { return targets[0]; }
            // With duplicate ids the first occurrence fixes the position, so a value listed twice
            // always advances from its first slot.
            return at + 1 >= targets.Count ? (int?)null : targets[at + 1];
        }

        /// <summary>
        /// Keeps a valid target no matter how many targets JOIN the list afterwards.
        /// <paramref name="previousTargets"/> exists because completed-result slots are REMOVED
        /// when the results phase ends: a camera watching one continues with the next still
        /// available target of the old order.
        /// </summary>
        public static int? Keep(IReadOnlyList<int> targets, int? current, IReadOnlyList<int> previousTargets = null)
        {
            if (targets == null) { throw new ArgumentNullException("targets"); }
            // An unwatched camera stays unwatched: unlike Next, a null current is never promoted
            // to a target here.
            if (current == null || targets.Count == 0) { return null; }
            // A current target still present is kept even if new targets were inserted before it,
            // which keeps the view stable as the list grows.
            if (IndexOf(targets, current.Value) >= 0) { return current; }
            if (previousTargets != null)
            {
                // The target the camera was watching has left the list. Continue with the
                // NEXT one in the old order, or fall back to the first.
                var before = IndexOf(previousTargets, current.Value);
                // The loop's before >= 0 condition skips the search when the current target was
                // not in the old order either. Example: targets [4, 9], current 7, previous [4, 7,
                // 8, 9]: 8 is gone too, so 9 is returned.
                for (var i = before + 1; before >= 0 && i < previousTargets.Count; i++)
                {
                    if (IndexOf(targets, previousTargets[i]) >= 0)
                    {
                        return previousTargets[i];
                    }
                }
            }
            // Reached when no later target of the old order survives, or when no old order was
            // given.
            return targets[0];
        }

        /// <summary>
        /// Linear search returning the first matching index, or -1.
        /// </summary>
        private static int IndexOf(IReadOnlyList<int> list, int value)
        {
            for (var i = 0; i < list.Count; i++)
            {
                if (list[i] == value) { return i; }
            }
            return -1;
        }
    }

    /// <summary>
    /// The Duels board's own arithmetic. ONE function answers which duel is featured: a
    /// completed duel is never featured, a running one is found by its order number, and
    /// between duels the next one to start is the pending one.
    /// </summary>
    public static class DuelBoardRules
    {
        /// <param name="pairs">How many duels the match has.</param>
        /// <param name="started">How many have ALREADY STARTED. This is not "the running one":
        /// once the last duel has finished there is nothing left to feature.</param>
        /// <param name="running">Whether such a duel is underway RIGHT NOW, by its order number.</param>
        /// <returns>The duel to feature (0-based), or -1 when none can be.</returns>
        public static int Featured(int pairs, int started, bool running)
        {
            // A match without duels, or a negative count, has no featured duel.
            if (pairs <= 0 || started < 0) { return -1; }
            // started counts from 1, so the running duel sits at index started - 1. Example: 3
            // pairs, 2 started, running gives index 1. Not running with 2 of 3 started gives index
            // 2, and with 3 of 3 it gives -1. If running is claimed with started 0 or above pairs,
            // this branch is skipped and the line below decides.
            if (running && started > 0 && started <= pairs) { return started - 1; }
            // Nothing underway. Before the first duel: the first. After one: the next one
            // that has not started — and past the end there is none at all (-1), never a
            // duel clamped back into a finished one's name.
            return started >= pairs ? -1 : started;
        }

        /// <summary>
        /// The share of a duel's bets that have gone on participant A, 0..100. With nothing on
        /// it the bar says 50/50 rather than dividing by zero.
        /// </summary>
        public static int ShareOfA(long onA, long onB)
        {
            // Negative amounts count as zero on both sides before summing.
            var total = Math.Max(0L, onA) + Math.Max(0L, onB);
            // Midpoints round away from zero: 1 on A against 7 on B is 12.5% and shows 13, 1
            // against 2 is 33.33% and shows 33, and -5 against 10 shows 0.
            return total <= 0 ? 50 : (int)Math.Round(100.0 * Math.Max(0L, onA) / total, MidpointRounding.AwayFromZero);
        }
    }

    /// <summary>
    /// ONE place that answers "which rules are in force right now". Every guard that used to compare
    /// MatchPhase against a handful of scattered constants goes through here instead.
    /// </summary>
    public static class PhaseRules
    {
        public static bool IsDamageAllowed(MatchPhase phase)
        {
            // This gate looks only at the phase; which entities may harm each other is
            // RelationRules' separate decision.
            return phase == MatchPhase.Farming || phase == MatchPhase.DuelActive;
        }

        public static bool IsMonsterSpawningAllowed(MatchPhase phase)
        {
            return phase == MatchPhase.Farming;
        }

        public static bool IsChestPurchaseAllowed(MatchPhase phase, bool availableDuringFarming)
        {
            // Preparation always allows chest purchases, Farming only when the caller passes
            // availableDuringFarming true, and every other phase refuses.
            return phase == MatchPhase.Preparation || (availableDuringFarming && phase == MatchPhase.Farming);
        }

        public static bool IsBettingPhase(MatchPhase phase)
        {
            // Betting stays open through the countdown and the fight itself.
            return phase == MatchPhase.DuelCountdown || phase == MatchPhase.DuelActive;
        }

        public static bool IsReadyCheckPhase(MatchPhase phase)
        {
            return phase == MatchPhase.Preparation;
        }

        public static bool IsWorkPhase(MatchPhase phase)
        {
            // MatchStateMachine treats exactly these phases as waiting on CompleteWorkPhase, with
            // the watchdog as fallback. Cleanup is among them, so a Cleanup that never signals
            // still reaches the lobby. Adding a phase here makes it a work phase in the machine
            // too.
            return phase == MatchPhase.MatchInitialization
                || phase == MatchPhase.RoundInitialization
                || phase == MatchPhase.DuelSetup
                || phase == MatchPhase.Cleanup
                || phase == MatchPhase.StatisticsFinalization
                || phase == MatchPhase.CeremonyTransition;
        }

        public static bool IsInMatch(MatchPhase phase)
        {
            // Every phase other than Lobby counts, including Cleanup and the whole ceremony.
            return phase != MatchPhase.Lobby;
        }

        public static bool IsMatchFinished(MatchPhase phase)
        {
            // Uses MatchPhase's numeric order: MatchResults and every phase whose value is at or
            // above MatchEnding count as finished, so reordering or renumbering the enum changes
            // the answer.
            return phase == MatchPhase.MatchResults || phase >= MatchPhase.MatchEnding;
        }

        /// <summary>
        /// The ceremony: from its transition scene up to the return to the lobby.
        /// </summary>
        public static bool IsCeremony(MatchPhase phase)
        {
            // Also a numeric range over MatchPhase values, inclusive at both ends, so
            // CeremonyTransition and ReturnToLobby both count.
            return phase >= MatchPhase.CeremonyTransition && phase <= MatchPhase.ReturnToLobby;
        }
    }

    /// <summary>
    /// A match may not start until every embodied participant is actually in the arena, or
    /// until the timeout has run out. One rule for the lobby Start button's enablement and the
    /// host's authoritative start.
    /// </summary>
    public sealed class MatchStartGate
    {
        /// <summary>
        /// A timeout of 0 is accepted and makes the first tick with anyone embodied start at once;
        /// a negative one throws.
        /// </summary>
        public MatchStartGate(double timeoutSeconds)
        {
            if (timeoutSeconds < 0) { throw new ArgumentOutOfRangeException("timeoutSeconds"); }
            TimeoutSeconds = timeoutSeconds;
        }

        public double TimeoutSeconds { get; }
        /// <summary>
        /// Waited only grows, and TimedOut, once set, is never cleared by this class.
        /// </summary>
        public double Waited { get; private set; }
        public bool TimedOut { get; private set; }

        /// <summary>Advances the wait and answers "start now?" — true when everyone is there or
        /// the timeout has run out; never while nobody is embodied.</summary>
        public bool Tick(double dt, int players, int embodied)
        {
            // Nobody embodied → nothing to start with, and the wait does not advance.
            if (embodied <= 0) { return false; }
            // Negative dt is clamped to zero, so the wait cannot run backwards.
            Waited += Math.Max(0, dt);
            // Everyone present wins over the timeout and leaves TimedOut false. Example: timeout
            // 10, 4 players, 3 embodied, ticks of 0.5: the twentieth tick brings Waited to 10 and
            // starts with TimedOut set; had the fourth player arrived first, it would start with
            // TimedOut false.
            if (embodied >= players) { return true; }
            if (Waited >= TimeoutSeconds) { TimedOut = true; return true; }
            return false;
        }
    }

    public sealed class PhaseChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Carries one edge of MatchStateMachine: the phase left, the phase entered and the reason
        /// string GoTo received.
        /// </summary>
        public PhaseChangedEventArgs(MatchPhase from, MatchPhase to, string reason)
        {
            From = from;
            To = to;
            Reason = reason;
        }

        public MatchPhase From { get; }
        public MatchPhase To { get; }
        public string Reason { get; }
    }

    /// <summary>
    /// Durations for the timed phases: 2 min Farming, 60 s ready check, 30 s opener,
    /// 5 s countdown, 2 min duel, 5/8/30 s results.
    /// Null = untimed: the phase waits for its completion signal or is ended externally.
    /// </summary>
    public sealed class PhaseTimings
    {
        /// <summary>
        /// Consulted on every tick and every RemainingTime read, so changing a property mid-phase
        /// moves the current phase's deadline at once. Phases not listed, Lobby and the work phases
        /// among them, are untimed; the opening lobby's duration is chosen by MatchStateMachine,
        /// not here.
        /// </summary>
        public double? DurationOf(MatchPhase phase)
        {
            switch (phase)
            {
                case MatchPhase.Farming: return Farming;
                case MatchPhase.Preparation: return Preparation;
                case MatchPhase.DuelCountdown: return Countdown;
                case MatchPhase.DuelActive: return Duel;
                case MatchPhase.DuelResults: return DuelResults;
                case MatchPhase.RoundResults: return RoundResults;
                case MatchPhase.MatchResults: return MatchResults;
                case MatchPhase.MatchEnding: return MatchEnding;
                case MatchPhase.CeremonyIntroduction: return CeremonyIntroduction;
                case MatchPhase.AwardsPresentation: return AwardsPresentation;
                case MatchPhase.FinalRanking: return FinalRanking;
                case MatchPhase.ChampionReveal: return ChampionReveal;
                case MatchPhase.PodiumPresentation: return PodiumPresentation;
                // Celebration and FinalResults are nullable, so they are the only listed phases
                // that can come back null and hold.
                case MatchPhase.Celebration: return Celebration;
                case MatchPhase.FinalResults: return FinalResults;
                case MatchPhase.ReturnToLobby: return ReturnToLobby;
                default: return null;
            }
        }

        /// <summary>
        /// Durations are seconds and are not validated; a value of 0 or below ends its phase within
        /// the same Tick that enters it.
        /// </summary>
        public double Farming { get; set; } = 120.0;
        public double Preparation { get; set; } = 60.0;
        /// <summary>
        /// Used only for the round-0 Preparation; a value of 0 or less also makes
        /// MatchInitialization skip the opening lobby and go straight to RoundInitialization.
        /// </summary>
        public double OpeningLobby { get; set; } = 30.0;
        public double Countdown { get; set; } = 5.0;
        public double Duel { get; set; } = 120.0;
        public double DuelResults { get; set; } = 5.0;
        public double RoundResults { get; set; } = 8.0;
        public double MatchResults { get; set; } = 30.0;
        // How long a work phase may wait for its completion signal before the machine moves
        // on anyway.
        public double WorkPhaseWatchdog { get; set; } = 30.0;
        /// <summary>
        /// May a timed phase end BEFORE its timer — Farming once every wave is cleared,
        /// Preparation once everyone is ready. On by default.
        /// </summary>
        public bool EndPhasesEarly { get; set; } = true;
        public double MatchEnding { get; set; } = 3.0;
        /// <summary>The full-screen ceremony phases, each advancing on its own timer.</summary>
        public double CeremonyIntroduction { get; set; } = 16.0;
        public double AwardsPresentation { get; set; } = 15.0;
        public double FinalRanking { get; set; } = 6.0;
        public double ChampionReveal { get; set; } = 14.0;
        public double PodiumPresentation { get; set; } = 8.0;
        /// <summary>
        /// Null makes the celebration wait for the host's End Celebration or Return to Lobby
        /// instead of a timer.
        /// </summary>
        public double? Celebration { get; set; } = 30.0;
        /// <summary>Terminal-optional: nothing transitions OUT of FinalResults except
        /// ReturnToLobby below. Null keeps the Final Results screen until the host presses
        /// Return to Lobby.</summary>
        public double? FinalResults { get; set; } = 30.0;
        public double ReturnToLobby { get; set; } = 3.0;
    }

    /// <summary>
    /// The match's deterministic center of long-running state: a CLOCK and a RECORD, nothing
    /// more. One enum for the whole match — round cycle, duel, ceremony — each transition an
    /// explicitly allowed edge. This class answers only WHEN and WHERE THE MATCH IS, and
    /// decides nothing else: ownership, victory conditions, presentation and transport stay
    /// with their owners. The phase is readable from anywhere and only an allowed edge may
    /// change it.
    /// </summary>
    public sealed class MatchStateMachine
    {
        /// <summary>Whether the edge <paramref name="from"/> → <paramref name="to"/> is allowed.
        /// Cleanup is reachable from every phase but the lobby.</summary>
        public static bool IsTransitionAllowed(MatchPhase from, MatchPhase to)
        {
            // Cleanup → Cleanup also passes this check; Abort excludes that case itself.
            if (to == MatchPhase.Cleanup)
            {
                // Abort: reachable from every phase that isn't already wiped.
                return from != MatchPhase.Lobby;
            }
            MatchPhase[] targets;
            return Allowed.TryGetValue(from, out targets) && Array.IndexOf(targets, to) >= 0;
        }

        /// <summary>
        /// Lists every edge other than into Cleanup, including those only host commands take:
        /// FailCeremony's jumps to FinalResults, ReturnToLobbyNow's exits and ContinueCelebration's
        /// FinalResults → Celebration. A phase without a key has no outgoing edge but Cleanup, and
        /// GoTo throws for anything absent here.
        /// </summary>
        private static readonly Dictionary<MatchPhase, MatchPhase[]> Allowed = new Dictionary<MatchPhase, MatchPhase[]>
        {
            [MatchPhase.Lobby] = new[] { MatchPhase.MatchInitialization },
            [MatchPhase.MatchInitialization] = new[] { MatchPhase.RoundInitialization, MatchPhase.Preparation },
            [MatchPhase.RoundInitialization] = new[] { MatchPhase.Farming },
            [MatchPhase.Farming] = new[] { MatchPhase.Preparation },
            [MatchPhase.Preparation] = new[] { MatchPhase.DuelSetup, MatchPhase.RoundResults, MatchPhase.RoundInitialization },
            [MatchPhase.DuelSetup] = new[] { MatchPhase.DuelCountdown },
            [MatchPhase.DuelCountdown] = new[] { MatchPhase.DuelActive },
            [MatchPhase.DuelActive] = new[] { MatchPhase.DuelResults },
            [MatchPhase.DuelResults] = new[] { MatchPhase.DuelSetup, MatchPhase.RoundResults },
            [MatchPhase.RoundResults] = new[] { MatchPhase.RoundInitialization, MatchPhase.MatchResults, MatchPhase.MatchEnding },
            [MatchPhase.MatchResults] = new[] { MatchPhase.Cleanup },
            [MatchPhase.Cleanup] = new[] { MatchPhase.Lobby },
            [MatchPhase.MatchEnding] = new[] { MatchPhase.StatisticsFinalization },
            [MatchPhase.StatisticsFinalization] = new[] { MatchPhase.CeremonyTransition, MatchPhase.MatchResults },
            [MatchPhase.CeremonyTransition] = new[] { MatchPhase.CeremonyIntroduction, MatchPhase.FinalResults },
            [MatchPhase.CeremonyIntroduction] = new[] { MatchPhase.AwardsPresentation, MatchPhase.Celebration, MatchPhase.FinalResults, MatchPhase.ReturnToLobby },
            [MatchPhase.AwardsPresentation] = new[] { MatchPhase.FinalRanking, MatchPhase.Celebration, MatchPhase.FinalResults, MatchPhase.ReturnToLobby },
            [MatchPhase.FinalRanking] = new[] { MatchPhase.ChampionReveal, MatchPhase.Celebration, MatchPhase.FinalResults, MatchPhase.ReturnToLobby },
            [MatchPhase.ChampionReveal] = new[] { MatchPhase.PodiumPresentation, MatchPhase.Celebration, MatchPhase.FinalResults, MatchPhase.ReturnToLobby },
            [MatchPhase.PodiumPresentation] = new[] { MatchPhase.Celebration, MatchPhase.FinalResults, MatchPhase.ReturnToLobby },
            [MatchPhase.Celebration] = new[] { MatchPhase.FinalResults, MatchPhase.ReturnToLobby },
            [MatchPhase.FinalResults] = new[] { MatchPhase.Celebration, MatchPhase.ReturnToLobby },
            [MatchPhase.ReturnToLobby] = new[] { MatchPhase.Cleanup },
        };

        /// <summary>
        /// Match facts (waves cleared, everyone ready, pending duel, match over, ceremony planned)
        /// are read from _flow each time DecideNext runs and never cached.
        /// </summary>
        private readonly IMatchFlow _flow;
        /// <summary>
        /// Per-phase signals set by CompleteWorkPhase and FinishDuel; GoTo clears both on every
        /// edge, so a signal never carries into the next phase.
        /// </summary>
        private bool _workCompleted;
        private bool _duelFinished;

        public MatchStateMachine(IMatchFlow flow, PhaseTimings timings)
        {
            _flow = flow ?? throw new ArgumentNullException("flow");
            Timings = timings ?? throw new ArgumentNullException("timings");
        }

        public PhaseTimings Timings { get; }

        public MatchPhase Phase { get; private set; }

        /// <summary>Seconds spent in the CURRENT phase — reset to 0 on every edge.</summary>
        public double TimeInPhase { get; private set; }

        /// <summary>The current round number; 0 outside a match, advances when a round begins.</summary>
        public int Round { get; private set; }

        /// <summary>A serial that changes on EVERY transition — the thing presentation keys its
        /// one-shot actions on.</summary>
        public int PhaseSerial { get; private set; }

        public event EventHandler<PhaseChangedEventArgs> PhaseChanged;

        /// <summary>A work phase sat past <see cref="PhaseTimings.WorkPhaseWatchdog"/> without
        /// signalling — the machine moved on anyway.</summary>
        public event Action<MatchPhase> WatchdogTriggered;

        /// <summary>Seconds until the current timed phase ends, null for untimed phases.</summary>
        public double? RemainingTime
        {
            get
            {
                // Shares its duration choice with DecideNext, so it reflects the opening lobby's
                // own time, and it never goes negative when TimeInPhase has passed the duration
                // before a Tick acts on it.
                var duration = CurrentDuration();
                return duration == null ? (double?)null : Math.Max(0.0, duration.Value - TimeInPhase);
            }
        }

        /// <summary>The opening ready-check lobby (round 0 only): it runs on the longer
        /// OpeningLobby duration and opens the first round.</summary>
        public bool IsOpeningLobby => Phase == MatchPhase.Preparation && Round == 0;

        /// <summary>
        /// Round-0 Preparation uses OpeningLobby (30 s by default) instead of Preparation (60 s);
        /// every other phase goes through DurationOf.
        /// </summary>
        private double? CurrentDuration() => IsOpeningLobby ? Timings.OpeningLobby : Timings.DurationOf(Phase);

        /// <summary>Begins the match from the lobby. Error: a match is already under way.</summary>
        public void StartMatch()
        {
            // StartMatch is the only way out of Lobby, because Tick ignores the lobby entirely.
            if (Phase != MatchPhase.Lobby)
            {
                throw new InvalidOperationException("Cannot start a match from " + Phase + ".");
            }
            // Round is reset here and again on entering Lobby; the first RoundInitialization
            // raises it to 1.
            Round = 0;
            // PhaseChanged fires right away, but MatchInitialization only moves on in a later
            // Tick, once CompleteWorkPhase arrives or the watchdog runs out.
            GoTo(MatchPhase.MatchInitialization, "start");
        }

        /// <summary>
        /// Signals that the CURRENT work phase's own work is done. A no-op in any other phase,
        /// so a stale completion can never drive the wrong transition.
        /// </summary>
        public void CompleteWorkPhase()
        {
            // Setting the flag does not transition; the next Tick consumes it.
            if (PhaseRules.IsWorkPhase(Phase))
            {
                _workCompleted = true;
            }
        }

        /// <summary>The duel received its terminal outcome; DuelResults waits only for its own
        /// display timer. No-op outside DuelActive.</summary>
        public void FinishDuel()
        {
            // Only marks the outcome; the move to DuelResults happens on the next Tick.
            if (Phase == MatchPhase.DuelActive)
            {
                _duelFinished = true;
            }
        }

        /// <summary>
        /// The ceremony could not be shown. The match ends on the Final Results screen instead.
        /// </summary>
        /// <returns>False when there is no open ceremony to fail.</returns>
        public bool FailCeremony(string reason)
        {
            // A failed STATISTICS phase drops back to `MatchResults`, so the statement screen
            // is never skipped; a failed ceremony phase before the Celebration jumps straight
            // to final results.
            if (Phase == MatchPhase.StatisticsFinalization)
            {
                // StatisticsFinalization → MatchResults is in the table, and MatchResults then
                // ends in Cleanup on its own timer.
                GoTo(MatchPhase.MatchResults, "ceremony failed: " + reason);
                return true;
            }
            // Phase < Celebration relies on MatchPhase's numeric order; from Celebration,
            // FinalResults or ReturnToLobby this returns false and the phase stays.
            // CeremonyTransition is inside the range and also goes to FinalResults.
            if (PhaseRules.IsCeremony(Phase) && Phase < MatchPhase.Celebration)
            {
                GoTo(MatchPhase.FinalResults, "ceremony failed: " + reason);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Continue into Celebration. From Final Results this OPENS the celebration; from
        /// inside it, Continue restarts the celebration's clock. Idempotent; false in any
        /// other phase.
        /// </summary>
        public bool ContinueCelebration()
        {
            // Already in the celebration: re-arm its clock.
            if (Phase == MatchPhase.Celebration)
            {
                // Resetting TimeInPhase grants a full Celebration duration again, but without
                // GoTo: PhaseSerial stays the same and no PhaseChanged fires.
                TimeInPhase = 0.0;
                return true;
            }
            if (Phase != MatchPhase.FinalResults) { return false; }
            // A normal edge from the table, so it brings a new serial and a PhaseChanged event.
            GoTo(MatchPhase.Celebration, "continued");
            return true;
        }

        /// <summary>
        /// The host's "End Celebration": leave the celebration NOW for Final Results. ONLY
        /// during the celebration; any other phase answers false.
        /// </summary>
        public bool EndCelebration()
        {
            if (Phase != MatchPhase.Celebration) { return false; }
            // FinalResults then runs its own timer again, so Continue and End can switch between
            // the two phases any number of times.
            GoTo(MatchPhase.FinalResults, "celebration ended by the host");
            return true;
        }

        /// <summary>
        /// Return to Lobby: the host's way OUT of the ceremony, from any of its phases but the
        /// transition scene and the return itself. False in any other phase, so a late press
        /// cannot disturb a match mid-flight.
        /// </summary>
        public bool ReturnToLobbyNow(string reason)
        {
            // ReturnToLobby continues to Cleanup only on its own timer, and Cleanup's completion
            // or watchdog then reaches Lobby.
            if (!PhaseRules.IsCeremony(Phase) || Phase == MatchPhase.CeremonyTransition || Phase == MatchPhase.ReturnToLobby) { return false; }
            GoTo(MatchPhase.ReturnToLobby, reason);
            return true;
        }

        /// <summary>
        /// Abort the match from anywhere (host or watchdog): straight to Cleanup.
        /// No-op outside a match.
        /// </summary>
        public void Abort(string reason)
        {
            // Excluding Cleanup keeps an abort during cleanup from re-entering it and restarting
            // its watchdog clock; excluding Lobby avoids the exception GoTo would throw for Lobby
            // → Cleanup.
            if (Phase != MatchPhase.Lobby && Phase != MatchPhase.Cleanup)
            {
                GoTo(MatchPhase.Cleanup, "abort: " + reason);
            }
        }

        /// <summary>
        /// Advances the clock and runs every edge that is now due, in one call: a phase that
        /// completes on entry cascades phase to phase until something must actually wait. The
        /// cascade is bounded to 16 steps, so a transition loop can never spin.
        /// </summary>
        public void Tick(double deltaSeconds)
        {
            // Lobby is inert: time does not accumulate and no edge is considered until StartMatch.
            if (Phase == MatchPhase.Lobby)
            {
                return;
            }
            // Zero and negative deltas add nothing but still let the loop below run, so Tick(0)
            // after a signal performs any transition now due.
            if (deltaSeconds > 0.0)
            {
                TimeInPhase += deltaSeconds;
            }

            // Each GoTo resets TimeInPhase to 0, so the cascade only continues through phases that
            // are done on entry, such as one with a 0 duration. Time beyond a deadline is not
            // carried over: Farming at 119.5 s with a 1.0 s tick reaches 120.5, moves to
            // Preparation, and Preparation starts at 0. After 16 edges the loop stops without
            // error, and any remaining edge waits for the next Tick.
            for (var guard = 0; guard < 16; guard++)
            {
                string reason;
                var next = DecideNext(out reason);
                if (next == null)
                {
                    return;
                }
                GoTo(next.Value, reason);
            }
        }

        /// <summary>The one decision table: completion first, then the timer.
        /// A work phase waits for its signal with the watchdog as liveness fallback;
        /// timed phases end on their clock or complete early on their own state;
        /// presentation phases ride the timer alone, and an absent timer holds the phase.</summary>
        private MatchPhase? DecideNext(out string reason)
        {
            reason = string.Empty;
            var duration = CurrentDuration();
            // The 1e-9 slack lets a timer whose sum lands a hair under its duration still expire,
            // as ten ticks of 0.1 add up to slightly less than 1.0 in floating point. A null
            // duration never times out.
            var timeUp = duration != null && TimeInPhase + 1e-9 >= duration.Value;

            if (PhaseRules.IsWorkPhase(Phase))
            {
                if (!_workCompleted)
                {
                    // A completed work phase never consults the watchdog; an uncompleted one waits
                    // until TimeInPhase reaches WorkPhaseWatchdog (30 s by default).
                    if (TimeInPhase < Timings.WorkPhaseWatchdog)
                    {
                        return null;
                    }
                    // The event fires with the stalled phase before the transition it announces;
                    // the checks below then decide where that phase goes.
                    WatchdogTriggered?.Invoke(Phase);
                    // A stalled Cleanup finishes into the lobby; from StatisticsFinalization
                    // the way out is MatchResults; a stalled ceremony transition goes to
                    // Final Results; any other stalled work phase goes to Cleanup.
                    if (Phase == MatchPhase.Cleanup)
                    {
                        reason = "watchdog";
                        return MatchPhase.Lobby;
                    }
                    if (Phase == MatchPhase.StatisticsFinalization)
                    {
                        reason = "watchdog";
                        return MatchPhase.MatchResults;
                    }
                    if (Phase == MatchPhase.CeremonyTransition)
                    {
                        reason = "watchdog";
                        return MatchPhase.FinalResults;
                    }
                    reason = "watchdog";
                    return MatchPhase.Cleanup;
                }
                reason = "completed";
                switch (Phase)
                {
                    case MatchPhase.MatchInitialization:
                        // With OpeningLobby above 0, the match passes through the round-0
                        // Preparation first, and that ready check then opens round 1 via
                        // RoundInitialization.
                        return Timings.OpeningLobby > 0.0 ? MatchPhase.Preparation : MatchPhase.RoundInitialization;
                    case MatchPhase.RoundInitialization:
                        return MatchPhase.Farming;
                    case MatchPhase.DuelSetup:
                        return MatchPhase.DuelCountdown;
                    case MatchPhase.StatisticsFinalization:
                        return MatchPhase.CeremonyTransition;
                    // CeremonyTransition completes like every work phase and opens the
                    // ceremony.
                    case MatchPhase.CeremonyTransition:
                        return MatchPhase.CeremonyIntroduction;
                    // Among the work phases only Cleanup reaches this default, and its completion
                    // takes it to Lobby.
                    default:
                        return MatchPhase.Lobby;
                }
            }

            switch (Phase)
            {
                case MatchPhase.Farming:
                    // IsMatchOver ends Farming whatever EndPhasesEarly says, while AllWavesCleared
                    // ends it only with early endings on; when several hold, the reason names the
                    // timer first.
                    if (timeUp || (Timings.EndPhasesEarly && _flow.AllWavesCleared) || _flow.IsMatchOver)
                    {
                        reason = timeUp ? "timer" : _flow.IsMatchOver ? "match decided" : "all waves cleared";
                        return MatchPhase.Preparation;
                    }
                    return null;
                case MatchPhase.Preparation:
                    // A match that cannot continue ends the ready check at once; the opening
                    // lobby is never "decided".
                    var decided = !IsOpeningLobby && _flow.IsMatchOver;
                    if (timeUp || (Timings.EndPhasesEarly && _flow.AllReady) || decided)
                    {
                        reason = timeUp ? "timer" : decided ? "match decided" : "all ready";
                        // The opening lobby always goes to RoundInitialization, which raises Round
                        // to 1 and so ends IsOpeningLobby.
                        if (IsOpeningLobby) { return MatchPhase.RoundInitialization; }
                        // After round 0, Preparation goes to a duel while the flow reports one
                        // pending, otherwise to RoundResults, and this holds even when the match
                        // is decided.
                        return _flow.HasPendingDuel ? MatchPhase.DuelSetup : MatchPhase.RoundResults;
                    }
                    return null;
                case MatchPhase.DuelCountdown:
                    if (timeUp)
                    {
                        reason = "countdown finished";
                        return MatchPhase.DuelActive;
                    }
                    return null;
                case MatchPhase.DuelActive:
                    // A finish and a timeout take the same edge; only the reason differs, and the
                    // finish is named first.
                    if (_duelFinished || timeUp)
                    {
                        reason = _duelFinished ? "duel finished" : "duel timeout";
                        return MatchPhase.DuelResults;
                    }
                    return null;
                case MatchPhase.DuelResults:
                    if (timeUp)
                    {
                        reason = "timer";
                        // Another duel follows only when one is pending and the match is still
                        // open; a decided match skips the remaining duels.
                        return (_flow.HasPendingDuel && !_flow.IsMatchOver)
                            ? MatchPhase.DuelSetup
                            : MatchPhase.RoundResults;
                    }
                    return null;
                case MatchPhase.RoundResults:
                    // A match decided at this moment goes straight to the wind-down; round-start
                    // work must not run first. With a ceremony planned it goes to MatchEnding,
                    // otherwise to Match Results.
                    if (timeUp)
                    {
                        reason = "timer";
                        // Starting the next round passes through RoundInitialization, which
                        // increments Round.
                        if (!_flow.IsMatchOver) { return MatchPhase.RoundInitialization; }
                        return _flow.CeremonyPlanned ? MatchPhase.MatchEnding : MatchPhase.MatchResults;
                    }
                    return null;
                case MatchPhase.MatchResults:
                    // Match Results wraps the match up into Cleanup.
                    if (timeUp)
                    {
                        reason = "timer";
                        return MatchPhase.Cleanup;
                    }
                    return null;
                case MatchPhase.MatchEnding:
                    // The ceremony chain advances on timers alone; a null Celebration or
                    // FinalResults duration keeps Timed returning null, holding that phase until a
                    // host command.
                    return Timed(timeUp, MatchPhase.StatisticsFinalization, out reason);
                case MatchPhase.CeremonyIntroduction:
                    return Timed(timeUp, MatchPhase.AwardsPresentation, out reason);
                case MatchPhase.AwardsPresentation:
                    return Timed(timeUp, MatchPhase.FinalRanking, out reason);
                case MatchPhase.FinalRanking:
                    return Timed(timeUp, MatchPhase.ChampionReveal, out reason);
                case MatchPhase.ChampionReveal:
                    return Timed(timeUp, MatchPhase.PodiumPresentation, out reason);
                case MatchPhase.PodiumPresentation:
                    return Timed(timeUp, MatchPhase.Celebration, out reason);
                case MatchPhase.Celebration:
                    return Timed(timeUp, MatchPhase.FinalResults, out reason);
                case MatchPhase.FinalResults:
                    return Timed(timeUp, MatchPhase.ReturnToLobby, out reason);
                case MatchPhase.ReturnToLobby:
                    return Timed(timeUp, MatchPhase.Cleanup, out reason);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Gives the next phase with reason "timer" only when time is up; otherwise null and an
        /// empty reason.
        /// </summary>
        private static MatchPhase? Timed(bool timeUp, MatchPhase next, out string reason)
        {
            reason = timeUp ? "timer" : string.Empty;
            return timeUp ? next : (MatchPhase?)null;
        }

        private void GoTo(MatchPhase next, string reason)
        {
            // Every phase change, from Tick and from host commands alike, passes this check, so an
            // edge missing from the table throws instead of moving the match.
            if (!IsTransitionAllowed(Phase, next))
            {
                throw new InvalidOperationException("Illegal transition " + Phase + " -> " + next + ".");
            }
            var from = Phase;
            Phase = next;
            // Per-phase state is reset before PhaseChanged is raised, so handlers see the new
            // phase with a zero clock and clear signals. A handler that calls CompleteWorkPhase or
            // FinishDuel sets a flag that survives, and inside Tick the cascade acts on it in the
            // same call.
            TimeInPhase = 0.0;
            _workCompleted = false;
            _duelFinished = false;
            // The serial rises on every edge, including returns into a phase already visited, such
            // as FinalResults → Celebration → FinalResults.
            PhaseSerial++;
            // Round counts RoundInitialization entries only, and Lobby resets it, so Round is 0
            // before the first round and during the opening lobby.
            if (next == MatchPhase.RoundInitialization)
            {
                Round++;
            }
            else if (next == MatchPhase.Lobby)
            {
                Round = 0;
            }
            // The state change above has already happened whether or not anyone subscribes.
            PhaseChanged?.Invoke(this, new PhaseChangedEventArgs(from, next, reason));
        }
    }
}
