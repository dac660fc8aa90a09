/*
 * Collects per-participant match statistics into two counter tables, one for the player's own
 * control and one for AI takeover, along with a duel log and per-round standings. Freeze then
 * turns the own-control table into a read-only StatsSnapshot. Every record method checks the
 * frozen flag, mostly through Add, so events after the freeze are only counted as ignored. A
 * caller key makes repeated engine callbacks count once. Duel totals and streaks, money, main
 * trophies and rank improvement are derived or filled in at freeze time. ChestLuck scores chest
 * contents against their offered weights.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UltimateCombatArena.Core.Chests;
using UltimateCombatArena.Core.Players;

namespace UltimateCombatArena.Core.Endgame.Statistics
{
    /// <summary>A duel for the rivalry dictionary.</summary>
    public sealed class DuelLogEntry
    {
        public DuelLogEntry(int round, ParticipantId a, ParticipantId b, ParticipantId? winner, bool draw,
            double minHealthA, double minHealthB)
        {
            Round = round;
            A = a;
            B = b;
            Winner = winner;
            Draw = draw;
            MinHealthA = minHealthA;
            MinHealthB = minHealthB;
        }

        public int Round { get; }
        public ParticipantId A { get; }
        public ParticipantId B { get; }
        /// <summary>
        /// A non-draw duel counts as a loss for every involved id that is not Winner, including
        /// when Winner is null.
        /// </summary>
        public ParticipantId? Winner { get; }
        public bool Draw { get; }
        /// <summary>
        /// DeriveDuels compares the winner's value against 0.75 and 0.2 to classify the win.
        /// </summary>
        public double MinHealthA { get; }
        public double MinHealthB { get; }

        public bool Involves(ParticipantId id) => A == id || B == id;

        /// <summary>
        /// Any id other than A gets B's value, even one not in the duel, so callers filter with
        /// Involves first.
        /// </summary>
        public double MinHealthOf(ParticipantId id) => id == A ? MinHealthA : MinHealthB;
    }

    /// <summary>
    /// Records the general statistics.
    /// </summary>
    /// <remarks>
    /// Luck is the average value of the offered chest's contents minus the
    /// expected value of its category weights, or "unmeasured" for a chest
    /// whose weights are not known, so a forced or previewed result cannot
    /// masquerade as a measurement.
    /// </remarks>
    public sealed class MatchStatsRecorder
    {
        /// <summary>
        /// One array per participant, with one slot per StatKind member indexed by its integer
        /// value. Only this table reaches the snapshot.
        /// </summary>
        private readonly Dictionary<ParticipantId, double[]> _official = new Dictionary<ParticipantId, double[]>();
        /// <summary>
        /// Receives every event with a source other than Self. It is kept apart so that those
        /// events never enter the frozen statistics; it is read only through GetAiTakeover.
        /// </summary>
        private readonly Dictionary<ParticipantId, double[]> _aiTakeover = new Dictionary<ParticipantId, double[]>();
        /// <summary>
        /// A single set covers every kind of keyed event, so a key must be unique across all stat
        /// kinds, not just within one.
        /// </summary>
        private readonly HashSet<string> _keys = new HashSet<string>(StringComparer.Ordinal);
        private readonly List<DuelLogEntry> _duels = new List<DuelLogEntry>();
        /// <summary>
        /// Holds at most one entry per round, because RecordStandings replaces a repeated round.
        /// </summary>
        private readonly List<(int Round, IReadOnlyList<ParticipantId> BestFirst)> _standings = new List<(int, IReadOnlyList<ParticipantId>)>();
        /// <summary>
        /// Activation times of own-control ability uses that no hit has settled yet.
        /// </summary>
        private readonly Dictionary<ParticipantId, List<double>> _pendingAbilities = new Dictionary<ParticipantId, List<double>>();
        private static readonly int StatCount = Enum.GetValues(typeof(StatKind)).Length;

        public bool IsFrozen { get; private set; }

        /// <summary>Increments that arrived after the match was frozen.</summary>
        public int IgnoredAfterFreeze { get; private set; }

        public int Duplicates { get; private set; }

        public IReadOnlyList<DuelLogEntry> Duels => _duels;

        /// <param name="key">
        /// One award or event per key. A repeated callback is counted as a
        /// duplicate and dropped.
        /// </param>
        public bool Add(ParticipantId id, StatKind kind, double amount,
            ControlSource source = ControlSource.Self, string? key = null)
        {
            // The frozen check comes first, so a late repeat is counted as ignored rather than as
            // a duplicate.
            if (IsFrozen) { IgnoredAfterFreeze++; return false; }
            // Bad amounts are rejected before the key is stored, so a later valid event with the
            // same key still counts.
            if (double.IsNaN(amount) || double.IsInfinity(amount) || amount < 0) return false;

            if (key != null)
            {
                if (!_keys.Add(key)) { Duplicates++; return false; }
            }

            var lines = source == ControlSource.Self ? _official : _aiTakeover;
            Line(lines, id)[(int)kind] += amount;
            return true;
        }

        /// <summary>
        /// A participant with no recorded events reads as 0 rather than throwing.
        /// </summary>
        public double Get(ParticipantId id, StatKind kind)
            => _official.TryGetValue(id, out var line) ? line[(int)kind] : 0;

        public double GetAiTakeover(ParticipantId id, StatKind kind)
            => _aiTakeover.TryGetValue(id, out var line) ? line[(int)kind] : 0;

        public void RecordDuel(DuelLogEntry entry)
        {
            if (IsFrozen) { IgnoredAfterFreeze++; return; }
            _duels.Add(entry);
        }

        /// <summary>
        /// Placements of a round, first to last, for the rank-movement award.
        /// </summary>
        public void RecordStandings(int round, IEnumerable<ParticipantId> bestFirst)
        {
            if (IsFrozen) { IgnoredAfterFreeze++; return; }
            // Replacing the entry keeps one list per round even if the engine reports a round
            // twice.
            _standings.RemoveAll(s => s.Round == round);
            // ToList copies the sequence, so later changes by the caller don't alter the record.
            _standings.Add((round, bestFirst.ToList()));
        }

        /// <summary>
        /// Counts a cleared wave once, however many times the engine calls
        /// back.
        /// </summary>
        public void RecordWaveCleared(ParticipantId id, double seconds, string key,
            ControlSource source = ControlSource.Self)
        {
            // The seconds are added only when the wave count was accepted, so a repeated callback
            // can't inflate the total time. Negative durations are clamped to 0. The second Add
            // needs no key because the first call already deduplicated.
            if (Add(id, StatKind.WavesCleared, 1, source, key))
                Add(id, StatKind.WaveClearSeconds, Math.Max(0, seconds), source);
        }

        /// <param name="weights">
        /// The category weights the chest was offered with. Omit them when the
        /// contents were not observed (forced, previewed, or replayed).
        /// </param>
        public void RecordChest(ParticipantId id, ChestType type,
            IReadOnlyList<DropCategory> offered,
            IReadOnlyDictionary<DropCategory, double>? weights, string key)
        {
            // Only the ChestsOpened increment carries the key. The type and luck figures follow
            // only when that increment is accepted, which means not frozen and not a duplicate.
            if (!Add(id, StatKind.ChestsOpened, 1, ControlSource.Self, key)) return;

            // Any type not listed, Lunar included, counts as a lunar chest.
            Add(id, type switch
            {
                ChestType.Small => StatKind.ChestsSmall,
                ChestType.Medium => StatKind.ChestsMedium,
                ChestType.Large => StatKind.ChestsLarge,
                ChestType.Equipment => StatKind.ChestsEquipment,
                _ => StatKind.ChestsLunar
            }, 1, ControlSource.Self);

            var score = ChestLuck.Score(offered, weights);
            if (score is double luck)
            {
                // Written directly into the line instead of through Add, because luck is often
                // negative and Add rejects amounts below zero. The frozen check already passed on
                // the ChestsOpened call.
                Line(_official, id)[(int)StatKind.ChestLuck] += luck;
                // This sample count is the denominator of StatLine.AverageLuck, so it grows only
                // when a score was measured.
                Add(id, StatKind.ChestLuckSamples, 1);
            }
            // null = unmeasured; it is left out of the average, not zero.
        }

        public void RecordItem(ParticipantId id, DropCategory category, string key)
        {
            // Equipment, LunarEquipment and any other unlisted category all fall into
            // ItemsEquipment.
            var kind = category switch
            {
                DropCategory.White => StatKind.ItemsWhite,
                DropCategory.Green => StatKind.ItemsGreen,
                DropCategory.Red => StatKind.ItemsRed,
                DropCategory.LunarItem => StatKind.ItemsLunar,
                _ => StatKind.ItemsEquipment
            };
            Add(id, kind, 1, ControlSource.Self, key);
        }

        /// <summary>
        /// Counts an ability use, and the effective ones separately.
        /// </summary>
        /// <remarks>
        /// An ability is "effective" only if the player connects within the
        /// hit window afterwards. That verdict cannot be given at activation
        /// time, so uses are held pending until <see cref="RecordOwnHit"/>
        /// decides; uses still pending at <see cref="Freeze"/> are dropped.
        /// </remarks>
        public void RecordAbility(ParticipantId id, double time, ControlSource source = ControlSource.Self)
        {
            // A use rejected here, for example after the freeze, never becomes pending.
            if (!Add(id, StatKind.AbilityUses, 1, source)) return;
            // Takeover uses are counted in their own table but are never judged effective.
            if (source != ControlSource.Self) return;

            if (!_pendingAbilities.TryGetValue(id, out var pending))
                _pendingAbilities[id] = pending = new List<double>();
            pending.Add(time);

            // A real tick should not have this many uses outstanding at once;
            // the cap is only there so a bad event stream cannot grow the list
            // without bound.
            if (pending.Count > 32) pending.RemoveAt(0);
        }

        public void RecordOwnHit(ParticipantId id, double time)
        {
            // A hit with nothing pending does nothing. After the freeze the pending lists have
            // also been cleared.
            if (IsFrozen || !_pendingAbilities.TryGetValue(id, out var pending) || pending.Count == 0)
                return;

            // Counts uses at or before the hit within 1.5 time units of it. For example, with
            // pending times [10, 11, 13] and a hit at 12, only 11 counts; 10 and 11 are removed
            // and 13 stays pending.
            var effective = pending.Count(t => time >= t && time - t <= 1.5);
            // Every use up to this hit is settled, whether or not it was effective.
            pending.RemoveAll(t => time >= t);
            if (effective > 0)
                Add(id, StatKind.EffectiveAbilityUses, effective, ControlSource.Self);
        }

        public bool RecordMovement(ParticipantId id, double metres, double seconds,
            ControlSource source = ControlSource.Self)
        {
            // Non-positive durations and distances of 0.01 or less are dropped.
            if (seconds <= 0 || metres <= 0.01) return false;
            // For example, 300 metres in 2 seconds is 150 per second and is rejected, while 20
            // metres in 2 seconds is 10 per second and is recorded.
            if (metres / seconds > 120) return false;        // a teleport is not walking
            return Add(id, StatKind.Distance, metres, source);
        }

        /// <param name="economy">
        /// Earned/spent/left in integer money units, supplied by the economy
        /// layer. The statistics layer does not own the currency.
        /// </param>
        public StatsSnapshot Freeze(
            IEnumerable<ParticipantId> participants,
            Func<ParticipantId, EconomyTotals> economy,
            Func<ParticipantId, int> mainTrophies,
            Func<ParticipantId, bool> isRealPlayer)
        {
            var result = new Dictionary<ParticipantId, StatLine>();
            // Distinct gives a participant who is listed twice a single line.
            var ids = participants.Distinct().ToList();

            foreach (var id in ids)
            {
                // Line creates an all-zero line for a participant with no events. The clone keeps
                // the snapshot from sharing arrays with the recorder.
                var line = (double[])Line(_official, id).Clone();

                DeriveDuels(id, line);

                // These values overwrite anything recorded for GoldEarned, GoldSpent or GoldLeft through Add.
                // The long totals are stored as doubles.
                var money = economy(id);
                line[(int)StatKind.GoldEarned] = money.Earned;
                line[(int)StatKind.GoldSpent] = money.Spent;
                line[(int)StatKind.GoldLeft] = money.Left;
                line[(int)StatKind.MainTrophies] = mainTrophies(id);

                result[id] = new StatLine(id, line);
            }

            // Runs after every line exists. Only real players get RankImprovement; other
            // participants keep whatever was recorded there, which is zero unless something added
            // to it.
            foreach (var id in ids.Where(isRealPlayer))
                result[id].Set(StatKind.RankImprovement, RankImprovement(id, isRealPlayer));

            IsFrozen = true;
            // Uses still pending are dropped unsettled, so they never count as effective.
            _pendingAbilities.Clear();

            // The duel log is copied, so the snapshot is independent of the recorder's list.
            return new StatsSnapshot(result, _duels.ToList());
        }

        private void DeriveDuels(ParticipantId id, double[] values)
        {
            // current tracks the running win streak and curLoss the running loss streak.
            int wins = 0, losses = 0, draws = 0, longest = 0, current = 0,
                curLoss = 0, longestLossRun = 0, lowHealthWins = 0, cleanWins = 0;

            foreach (var d in _duels.Where(d => d.Involves(id)))
            {
                // A draw ends both streaks without adding to either one.
                if (d.Draw) { draws++; current = 0; curLoss = 0; continue; }
                if (d.Winner == id)
                {
                    wins++; current++; longest = Math.Max(longest, current);
                    // A win ends the loss run. The run's length is already folded into
                    // longestLossRun in the loss branch.
                    longestLossRun = Math.Max(longestLossRun, curLoss); curLoss = 0;
                    var min = d.MinHealthOf(id);
                    // A win at 0.75 minimum health or above counts as a CleanWin, and one at 0.2
                    // or below as a LowHealthWin. A win in between counts as neither.
                    if (min >= 0.75) cleanWins++;
                    if (min <= 0.2) lowHealthWins++;
                }
                else
                {
                    losses++; curLoss++; longestLossRun = Math.Max(longestLossRun, curLoss); current = 0;
                }
            }

            // Example: W W L L D W gives wins 3, losses 2, draws 1, duels played 6, longest win
            // streak 2 and longest loss run 2.
            values[(int)StatKind.DuelWins] = wins;
            values[(int)StatKind.DuelLosses] = losses;
            values[(int)StatKind.Draws] = draws;
            values[(int)StatKind.DuelsPlayed] = wins + losses + draws;
            values[(int)StatKind.BestWinStreak] = longest;
            values[(int)StatKind.CleanWins] = cleanWins;
            values[(int)StatKind.LowHealthWins] = lowHealthWins;
            values[(int)StatKind.LongestLossRun] = longestLossRun;
        }

        /// <summary>
        /// The number of places a player climbed from their worst earlier
        /// placement to their latest one.
        /// </summary>
        private int RankImprovement(ParticipantId id, Func<ParticipantId, bool> isRealPlayer)
        {
            // At least two recorded rounds are needed before there is any movement to measure.
            if (_standings.Count < 2) return 0;

            var positions = new List<int>();
            foreach (var (_, bestFirst) in _standings.OrderBy(s => s.Round))
            {
                // Positions count real players only, so a bot finishing ahead doesn't push a
                // player down.
                var ordered = bestFirst.Where(isRealPlayer).ToList();
                var index = ordered.IndexOf(id);
                // Rounds in which the player doesn't appear are skipped rather than counted as a
                // place.
                if (index >= 0) positions.Add(index + 1);
            }
            if (positions.Count < 2) return 0;

            // Example: positions 5, 3, 2 give a current place of 2 and a worst earlier place of 5,
            // so the improvement is 3. A latest place worse than every earlier one yields 0.
            var current = positions[positions.Count - 1];
            var previousBest = positions.Take(positions.Count - 1).Max();
            return Math.Max(0, previousBest - current);
        }

        private static double[] Line(Dictionary<ParticipantId, double[]> lines, ParticipantId id)
        {
            // The line is created on first touch, sized to the number of StatKind members.
            if (!lines.TryGetValue(id, out var line))
                lines[id] = line = new double[StatCount];
            return line;
        }
    }

    /// <summary>Money per metric, supplied by the economy.</summary>
    public readonly struct EconomyTotals
    {
        public EconomyTotals(long earned, long spent, long left)
        {
            Earned = earned;
            Spent = spent;
            Left = left;
        }

        public long Earned { get; }
        public long Spent { get; }
        public long Left { get; }
    }

    /// <summary>One participant's complete set of raw values.</summary>
    public sealed class StatLine
    {
        private readonly double[] _values;

        internal StatLine(ParticipantId id, double[] values)
        {
            Id = id;
            // Keeps the array without copying it. Freeze passes a clone, and Set writes straight
            // into it.
            _values = values;
        }

        public ParticipantId Id { get; }

        public double this[StatKind kind] => _values[(int)kind];

        internal void Set(StatKind kind, double value) => _values[(int)kind] = value;

        /// <summary>
        /// Example: 3 waves taking 45 seconds in total gives 15. The result is null when no wave
        /// was cleared.
        /// </summary>
        public double? AverageWaveSeconds
            => this[StatKind.WavesCleared] > 0
                ? this[StatKind.WaveClearSeconds] / this[StatKind.WavesCleared]
                : null;

        /// <summary>
        /// Deaths per round or duel played, for the death-rate ranking.
        /// </summary>
        public double? DeathRate
            => (this[StatKind.RoundsPlayed] + this[StatKind.DuelsPlayed]) > 0
                ? this[StatKind.Deaths] / (this[StatKind.RoundsPlayed] + this[StatKind.DuelsPlayed])
                : null;

        /// <summary>
        /// The mean of the measured chest scores only; unmeasured chests affect neither the sum nor
        /// the count.
        /// </summary>
        public double? AverageLuck
            => this[StatKind.ChestLuckSamples] > 0
                ? this[StatKind.ChestLuck] / this[StatKind.ChestLuckSamples]
                : null;

        /// <summary>
        /// Divides by all duels played, draws and losses included. For example, 2 clean wins in 8
        /// duels gives 0.25.
        /// </summary>
        public double? CleanWinShare
            => this[StatKind.DuelsPlayed] > 0
                ? this[StatKind.CleanWins] / this[StatKind.DuelsPlayed]
                : null;

        /// <summary>
        /// Returns a copy, so callers can't change the line.
        /// </summary>
        public double[] ToArray() => (double[])_values.Clone();

        /// <summary>
        /// A shorter input is padded with zeros, and extra values beyond the StatKind count are
        /// ignored.
        /// </summary>
        public static StatLine FromValues(ParticipantId id, IReadOnlyList<double> values)
        {
            var copy = new double[Enum.GetValues(typeof(StatKind)).Length];
            for (var i = 0; i < copy.Length && i < values.Count; i++)
                copy[i] = values[i];
            return new StatLine(id, copy);
        }
    }

    /// <summary>The statistics frozen with the winner, immune to late events.</summary>
    public sealed class StatsSnapshot
    {
        private readonly IReadOnlyDictionary<ParticipantId, StatLine> _lines;

        public StatsSnapshot(IReadOnlyDictionary<ParticipantId, StatLine> lines,
            IReadOnlyList<DuelLogEntry> duels)
        {
            _lines = lines;
            Duels = duels;
        }

        public IReadOnlyList<DuelLogEntry> Duels { get; }

        public IEnumerable<StatLine> All => _lines.Values;

        /// <summary>
        /// Returns null for a participant who was not passed to Freeze.
        /// </summary>
        public StatLine? Of(ParticipantId id) => _lines.TryGetValue(id, out var line) ? line : null;
    }

    /// <summary>
    /// Luck of a chest: the average category value minus the expected value of
    /// its lottery.
    /// </summary>
    public static class ChestLuck
    {
        /// <summary>
        /// Any category not listed is valued at 1.
        /// </summary>
        public static double ValueOf(DropCategory category) => category switch
        {
            DropCategory.White => 1,
            DropCategory.Green => 2,
            DropCategory.Red => 4,
            DropCategory.Equipment => 2,
            DropCategory.LunarItem => 3,
            DropCategory.LunarEquipment => 3,
            _ => 1
        };

        /// <returns>
        /// The luck of the observed contents, or null when no weights were
        /// available — a forced or previewed chest must not be recorded as
        /// lucky, so the caller omits it entirely.
        /// </returns>
        public static double? Score(IReadOnlyList<DropCategory> offered,
            IReadOnlyDictionary<DropCategory, double>? weights)
        {
            // Non-positive weights are ignored. Null weights give a total of 0, so no offered
            // items or no positive weight returns null.
            var total = weights?.Values.Where(w => w > 0).Sum() ?? 0;
            if (offered.Count == 0 || total <= 0) return null;

            // weights cannot be null here, because a null map gives a total of 0 and has already
            // returned.
            var expected = weights!
                .Where(kv => kv.Value > 0)
                .Sum(kv => kv.Value / total * ValueOf(kv.Key));

            // Example: with weights White 3 and Green 1, the total is 4 and the expected value is
            // 0.75×1 + 0.25×2 = 1.25. An offered list of [Green] then scores 2 − 1.25 = 0.75.
            return offered.Average(ValueOf) - expected;
        }
    }
}
