/*
 * Runs the gold wagers of a single duel against an EconomyLedger. BetRules holds the limits and
 * payout settings. BetBook takes one bet per bettor through PlaceBet, debiting the stake at once,
 * stops taking bets on Close or Settle, and pays everything out in a single Settle call. Settle
 * refunds on a cancel, or on a draw when allowed, credits a legendary bonus to a winner who
 * carried fewer wagers, then pays the winner's backers at fixed odds or from the pool with a
 * house-guaranteed minimum. The static helpers compute the same figures for display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UltimateCombatArena.Core.Configuration;
using UltimateCombatArena.Core.Economy;
using UltimateCombatArena.Core.Players;
using UltimateCombatArena.Core.Rounds;

namespace UltimateCombatArena.Core.Betting
{
    /// <summary>
    /// Mutable settings read by BetBook on every call, so changing a property after a book is built
    /// affects that book. MaxStake caps the percentage at 100 and uses integer division: gold 1000
    /// at 50 % allows 500, and gold 15 allows 7. MinGoldToBet is the ceiling of MinBet·100 /
    /// percent: MinBet 10 at 50 % needs (1000 + 49) / 50 = 20 gold, and MaxStake(20) = 10 meets
    /// MinBet.
    /// </summary>
    public sealed class BetRules
    {
        /// <summary>Master switch. Off: no new bets, nothing is paid out.</summary>
        public bool Enabled { get; set; } = true;

        /// <summary>Smallest allowed stake in gold.</summary>
        public int MinBet { get; set; } = 10;

        /// <summary>Largest stake as a percentage of the bettor's gold. 0 = betting off.</summary>
        public int MaxBetPercent { get; set; } = 50;

        /// <summary>Payout multiplier of a wager in the ×N mode.</summary>
        public double FixedOddsMultiplier { get; set; } = 2.0;

        /// <summary>On a draw or cancel, return the wagers. Off: they are gone (sink).</summary>
        public bool RefundOnDraw { get; set; } = true;

        /// <summary>Lower limit of the pool multiplier k = max(1 + L/W, M).</summary>
        public double PoolMinMultiplier { get; set; } = 1.1;

        /// <summary>
        /// Legendary win bonus: share of the losing wagers drawn as the winner's bonus.
        /// 100 = everything, 33.33 = a third of L − W gold.
        /// </summary>
        public double LegendaryWinPercent { get; set; } = 100.0 / 3.0;

        /// <summary>Largest permitted wager for the given gold; 0 = betting off for this player.</summary>
        public long MaxStake(long gold)
            => gold > 0 && MaxBetPercent > 0
                ? gold * Math.Min(100, MaxBetPercent) / 100
                : 0;

        /// <summary>Is the player at least able to place the smallest allowed wager?</summary>
        public bool CanAffordMinimum(long gold) => MaxStake(gold) >= MinBet;

        /// <summary>Gold needed to place the smallest wager; long.MaxValue when betting is off.</summary>
        public long MinGoldToBet()
            => MaxBetPercent > 0
                ? (MinBet * 100L + Math.Min(100, MaxBetPercent) - 1) / Math.Min(100, MaxBetPercent)
                : long.MaxValue;

        /// <summary>Duelists may not wager in their own duel while this is off.</summary>
        public bool DuelistsMayBet { get; set; }

        /// <summary>
        /// Only FixedOdds is tested for; Settle and PotentialPayout treat any other value as pool
        /// mode.
        /// </summary>
        public BetPayoutMode PayoutMode { get; set; }
    }

    /// <summary>
    /// One wager. Payout stays 0 until the book settles it, and only code in this assembly can set
    /// it.
    /// </summary>
    public sealed class Bet
    {
        /// <summary>
        /// Takes the values as given; stake limits are checked in PlaceBet before a Bet is built.
        /// </summary>
        public Bet(ParticipantId bettor, ParticipantId pick, int amount)
        {
            Bettor = bettor;
            Pick = pick;
            Amount = amount;
        }

        public ParticipantId Bettor { get; }
        public ParticipantId Pick { get; }
        public int Amount { get; }

        /// <summary>Gold credited back to the bettor: 0 for losses, ≥ Amount otherwise.</summary>
        public long Payout { get; internal set; }
    }

    /// <summary>
    /// Wagers of one duel. Bets are taken while the book is open and closed with Close. On an outcome
    /// they are settled: a refund on draw/cancel, otherwise to the winner's backers. In pool mode the
    /// winners share the losers' wagers; the house tops them up to the guaranteed minimum multiplier.
    /// </summary>
    public sealed class BetBook
    {
        private readonly BetRules _rules;
        private readonly EconomyLedger _ledger;
        /// <summary>
        /// Keyed by bettor, which is how the rule of one bet per bettor is kept.
        /// </summary>
        private readonly Dictionary<ParticipantId, Bet> _bets = new Dictionary<ParticipantId, Bet>();

        /// <summary>
        /// A new book is open for bets at once and keeps the rules and ledger objects it is given.
        /// </summary>
        public BetBook(int duelSerial, DuelPair pair, BetRules rules, EconomyLedger ledger)
        {
            DuelSerial = duelSerial;
            Pair = pair;
            _rules = rules;
            _ledger = ledger;
        }

        public int DuelSerial { get; }
        public DuelPair Pair { get; }

        public bool IsOpen { get; private set; } = true;
        public bool IsSettled { get; private set; }
        /// <summary>
        /// A live view of the dictionary values, not a copy.
        /// </summary>
        public IReadOnlyCollection<Bet> Bets => _bets.Values;

        /// <summary>Amount, in pool mode, the house did not recover from the losers' wagers.</summary>
        public long HouseCovered { get; private set; }

        /// <summary>Legendary win bonus actually credited to the winner (0 if none).</summary>
        public long LegendaryBonus { get; private set; }

        public ParticipantId? LegendaryWinner { get; private set; }

        /// <summary>
        /// Sums as long so that many large int stakes cannot overflow the total.
        /// </summary>
        public long TotalOn(ParticipantId pick) => _bets.Values.Where(b => b.Pick == pick).Sum(b => (long)b.Amount);

        /// <summary>
        /// Checks run in this order and the first failure is returned. The debit is the last step,
        /// so a rejected bet never moves gold. Example with MinBet 10, 50 % and 30 gold: stakes of
        /// 10 to 15 are accepted, 9 is BelowMinimum and 16 is AboveMaximum.
        /// </summary>
        public BetFailure PlaceBet(ParticipantId bettor, ParticipantId pick, int amount)
        {
            if (!_rules.Enabled)
            {
                return BetFailure.BettingDisabled;
            }

            if (!IsOpen || IsSettled)
            {
                return BetFailure.Closed;
            }

            if (!Pair.Contains(pick))
            {
                return BetFailure.NotADuelist;
            }

            if (Pair.Contains(bettor) && !_rules.DuelistsMayBet)
            {
                return BetFailure.DuelistCannotBet;
            }

            if (_bets.ContainsKey(bettor))
            {
                return BetFailure.AlreadyBet;
            }

            if (amount < _rules.MinBet)
            {
                return BetFailure.BelowMinimum;
            }

            // The cap is taken from the balance before the stake is debited.
            if (amount > _rules.MaxStake(_ledger.GetBalance(bettor)))
            {
                return BetFailure.AboveMaximum;
            }

            // The ledger is the final arbiter: if the stake cannot be debited, no bet is placed.
            if (!_ledger.TryDebit(bettor, amount, GoldReason.BetPlaced, $"bet:{DuelSerial}:{bettor.Value}"))
            {
                return BetFailure.NotEnoughGold;
            }

            // Stored only after a successful debit, so every stored bet has been paid for.
            _bets.Add(bettor, new Bet(bettor, pick, amount));
            return BetFailure.None;
        }

        /// <summary>
        /// Only stops new bets; the staked gold stays out until Settle.
        /// </summary>
        public void Close() => IsOpen = false;

        /// <summary>
        /// Pays out the wagers for the given outcome; a second call is a no-op.
        /// </summary>
        public void Settle(DuelOutcome outcome)
        {
            // Only the first outcome counts; later calls pay nothing.
            if (IsSettled)
            {
                return;
            }

            // Both flags are set before any gold moves, so PlaceBet rejects every bet from here
            // on.
            IsOpen = false;
            IsSettled = true;

            // A cancel always refunds. Any other kind that is not Win refunds only with
            // RefundOnDraw; otherwise the debited stakes are not returned.
            if (outcome.Kind != DuelResultKind.Win)
            {
                if (outcome.Kind == DuelResultKind.Cancelled || _rules.RefundOnDraw)
                {
                    RefundAll();
                }

                return;
            }

            // A Win outcome must carry a winner; reading Value from an empty one throws
            // InvalidOperationException.
            var winner = outcome.Winner!.Value;
            // The bonus goes to the winning duelist, not to bettors, and is paid before the
            // backers check, so it is paid even when nobody backed the winner.
            PayLegendary(outcome, winner);

            var winning = _bets.Values.Where(b => b.Pick == winner).ToList();
            // With no backers on the winner, the losers' stakes stay debited and nothing more is
            // paid.
            if (winning.Count == 0)
            {
                return;
            }

            // Each stake is multiplied and floored, independent of the losers' wagers: 25 at 2.0
            // pays 50, and 15 at 1.5 pays 22. The 1e-9 matches PotentialPayout, so 100 at 1.15
            // pays the 115 the board showed. HouseCovered is not changed in this mode.
            if (_rules.PayoutMode == BetPayoutMode.FixedOdds)
            {
                foreach (var bet in winning)
                {
                    Pay(bet, (long)Math.Floor(bet.Amount * _rules.FixedOddsMultiplier + 1e-9));
                }

                return;
            }

            // Pool mode: winners share the losers' wagers. Payout per stake unit: k = max(1 + L/W, M).
            // When the losers' wagers fall below (M − 1)·W, the house tops the winners up to the guarantee M.
            var winnersPool = winning.Sum(b => (long)b.Amount);
            var losersPool = _bets.Values.Where(b => b.Pick != winner).Sum(b => (long)b.Amount);
            foreach (var bet in winning)
            {
                // Floored integer share: stakes 60 and 40 (W = 100) with L = 50 and M = 1.1 give
                // the 60 stake 60 + 30 = 90 against a guarantee of 66, so it gets 90 and the house
                // adds 0. With L = 0 the share is 60 and the house adds 6.
                var share = bet.Amount + losersPool * bet.Amount / winnersPool;
                var payout = PoolPayout(bet.Amount, winnersPool, losersPool, _rules.PoolMinMultiplier);
                // payout is never below share here, so HouseCovered only grows.
                HouseCovered += payout - share;
                Pay(bet, payout);
            }
        }

        /// <summary>
        /// Pool payout: what a stake wins back at the pool multiplier k = max(1 + L/W, M), floored to
        /// whole gold. The house tops the winner up to the guaranteed M·stake when the losers' wagers
        /// are not enough.
        /// </summary>
        public static long PoolPayout(long stake, long winnersPool, long losersPool, double minMultiplier)
        {
            // The guard makes an empty winners' pool return just the stake instead of dividing by
            // zero.
            var share = stake + (winnersPool > 0 ? losersPool * stake / winnersPool : 0);
            // The multiplier is raised to at least 1, so the guarantee never falls below the
            // stake; the 1e-9 lets a product that lands a rounding error under a whole number
            // floor to that number.
            var guaranteed = (long)Math.Floor(stake * Math.Max(1.0, minMultiplier) + 1e-9);
            return Math.Max(share, guaranteed);
        }

        /// <summary>
        /// Potential payout at placement for the board: fixed odds show the fixed return, the pool shows
        /// the pay-back at the worst case (nobody else bets any more).
        /// </summary>
        public static long PotentialPayout(BetRules rules, long stake, long onThisSide, long onOtherSide)
            => rules.PayoutMode == BetPayoutMode.FixedOdds
                ? (long)Math.Floor(stake * rules.FixedOddsMultiplier + 1e-9)
                : PoolPayout(stake, onThisSide + stake, onOtherSide, rules.PoolMinMultiplier);

        /// <summary>
        /// Legendary win bonus: a share of the difference when the wagers on the winner fall short of
        /// those on the loser; 0 otherwise.
        /// </summary>
        public static long LegendaryBonusFor(long onWinner, long onLoser, double percent)
            => percent > 0 && onLoser > onWinner
                ? (long)Math.Round((onLoser - onWinner) * percent / 100.0, MidpointRounding.AwayFromZero)
                : 0;

        /// <summary>
        /// Compares all stakes on the winner with all stakes on the opponent. Example at 100/3 %:
        /// 30 on the winner and 120 on the loser give round(90 / 3) = 30 gold.
        /// </summary>
        private void PayLegendary(DuelOutcome outcome, ParticipantId winner)
        {
            // No bonus when the duel ended through a disconnect or a host abort.
            if (outcome.Reason == DuelEndReason.Disconnect || outcome.Reason == DuelEndReason.HostAbort)
            {
                return;
            }

            var bonus = LegendaryBonusFor(TotalOn(winner), TotalOn(Pair.Opponent(winner)), _rules.LegendaryWinPercent);
            if (bonus <= 0)
            {
                return;
            }

            LegendaryWinner = winner;
            // LegendaryBonus records the value Credit returns, not the computed bonus.
            LegendaryBonus = _ledger.Credit(winner, bonus, GoldReason.BetLegendaryWin,
                $"legendary:{DuelSerial}:{winner.Value}");
        }

        /// <summary>
        /// Returns every stake in full and sets Payout to it, on both picks alike.
        /// </summary>
        private void RefundAll()
        {
            foreach (var bet in _bets.Values)
            {
                bet.Payout = bet.Amount;
                _ledger.Credit(bet.Bettor, bet.Amount, GoldReason.BetRefund, $"betrefund:{DuelSerial}:{bet.Bettor.Value}");
            }
        }

        /// <summary>
        /// The recorded Payout is always the amount passed to the ledger; each credit's reference
        /// text combines the duel serial and the bettor.
        /// </summary>
        private void Pay(Bet bet, long amount)
        {
            bet.Payout = amount;
            _ledger.Credit(bet.Bettor, amount, GoldReason.BetPayout, $"betpay:{DuelSerial}:{bet.Bettor.Value}");
        }

        /// <summary>
        /// Builds a fresh BetRules from the current settings on each call. A book keeps the
        /// instance it was given, so later settings changes reach it only through a new rules
        /// object.
        /// </summary>
        public static BetRules RulesFromSettings(SettingsStore s) => new BetRules
        {
            Enabled = s.Get(UcaSettings.Betting.Enabled),
            MinBet = s.Get(UcaSettings.Betting.MinBet),
            MaxBetPercent = s.Get(UcaSettings.Betting.MaxBetPercent),
            PayoutMode = s.Get(UcaSettings.Betting.PayoutMode),
            FixedOddsMultiplier = s.Get(UcaSettings.Betting.FixedOddsMultiplier),
            RefundOnDraw = s.Get(UcaSettings.Betting.RefundOnDraw),
            DuelistsMayBet = s.Get(UcaSettings.Betting.DuelistsMayBet),
            PoolMinMultiplier = s.Get(UcaSettings.Betting.PoolMinMultiplier),
            LegendaryWinPercent = s.Get(UcaSettings.Betting.LegendaryWinPercent),
        };
    }
}
