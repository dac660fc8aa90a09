/*
 * Runs the world around one duel and the round's betting. PlanRound refunds leftover bets, asks
 * the match for pairings and opens a RoundBets when betting is enabled. Setup takes the next pair,
 * sets both duel teams to level 1, prepares each duelist and builds the client state.
 * HoldCountdown keeps both bodies in god mode, Fight lifts it and starts the betting window, and
 * Tick is polled until a disconnect or death fills PendingOutcome. Finish settles lives, bets and
 * gold, then calls EndDuel to undo what _changedTeams and _healthBoost recorded, so every Setup
 * needs a Finish or Dispose afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UltimateCombatArena.Arenas;
using UltimateCombatArena.Content;
using UltimateCombatArena.Core.Betting;
using UltimateCombatArena.Core.Configuration;
using UltimateCombatArena.Core.Economy;
using UltimateCombatArena.Core.Players;
using UltimateCombatArena.Core.Rounds;
using UltimateCombatArena.Diagnostics;
using UltimateCombatArena.Networking;
using UnityEngine;
using UnityEngine.Networking;

namespace UltimateCombatArena.Match
{
    /// <summary>
    /// The fights themselves. The match rules only decide WHO fights; everything here is 
    /// the world around them: the two duelists are taken out of the round, scaled, pinned
    /// inside the pit and watched.
    /// </summary>
    internal sealed class DuelService : IDisposable
    {
        /// <summary>
        /// Fixed casts of TeamIndex; Setup always puts A on TeamA and B on TeamB, so the two sides
        /// never share a team.
        /// </summary>
        public const TeamIndex TeamA = (TeamIndex)3;
        public const TeamIndex TeamB = (TeamIndex)4;
        /// <summary>
        /// Resource path that SpawnStandIn loads on first use, for phantom participants, which have
        /// no master of their own.
        /// </summary>
        private const string StandInMaster = "RoR2/Base/Characters/Commando/CommandoMonsterMaster.prefab";

        private readonly ParticipantRegistry _registry;
        private readonly RewardService _rewards;
        private readonly SettingsStore _settings;
        private GameObject _standInPrefab;
        /// <summary>
        /// Maps each duelist master to its team from before the duel. EndDuel restores that team to
        /// the master and its minions, then clears the map. Minions are never recorded here.
        /// </summary>
        private readonly Dictionary<CharacterMaster, TeamIndex> _changedTeams = new Dictionary<CharacterMaster, TeamIndex>();
        /// <summary>
        /// Game time at which the current duel's bet book closes. float.MaxValue means no close is
        /// pending, and CloseCurrentBets sets it back to that.
        /// </summary>
        private float _closeBetsAt = float.MaxValue;
        /// <summary>
        /// BoostHp stacks given to each master in Prepare, so EndDuel removes exactly the same
        /// count.
        /// </summary>
        private readonly Dictionary<CharacterMaster, int> _healthBoost = new Dictionary<CharacterMaster, int>();

        public Duelist A { get; private set; }
        public Duelist B { get; private set; }

        public DuelOutcome PendingOutcome { get; private set; }
        public DuelSettlement LastSettlement { get; private set; }
        /// <summary>A legendary win from the last settled duel, for the clients to celebrate.</summary>
        public BetBook LastLegendary { get; private set; }
        public DuelStateMessage State { get; private set; }

        /// <summary>How many BoostHp stacks both duelists carry this fight.</summary>
        public int HealthBoostStacks { get; private set; }

        /// <summary>
        /// Drops the client state, then refunds unplayed duels and discards the round's bets.
        /// </summary>
        public void ClearState()
        {
            State = null;
            SettleLeftoverBets();
        }

        /// <summary>A client's bet request.</summary>
        public RequestReplyMessage OnPlaceBet(NetworkConnection connection, ClientRequestMessage request)
        {
            // The bettor is matched by connection id among human participants only.
            MatchParticipant bettor = _registry.Humans.FirstOrDefault(p => p.ConnectionId == connection.connectionId);
            // Payload is index:pick:amount, e.g. "1:7:50" bets 50 gold on participant 7 in the
            // second duel. A null payload becomes an empty string, whose split gives one field and
            // fails the length check.
            string[] fields = (request.Payload ?? string.Empty).Split(':');
            // An unknown sender, missing round bets or malformed field all get the same Closed
            // reply, without touching the ledger.
            if (bettor == null || Bets == null || fields.Length != 3
                || !int.TryParse(fields[0], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int index)
                || !int.TryParse(fields[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int pick)
                || !int.TryParse(fields[2], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int amount))
                return new RequestReplyMessage { Accepted = false, Info = "Closed" };
            // Index, pick and amount are checked by Bets.Place; the name of its failure goes back
            // to the client as Info.
            BetFailure failure = PlaceBet(bettor, index, new ParticipantId(pick), amount);
            return new RequestReplyMessage { Accepted = failure == BetFailure.None, Info = failure.ToString() };
        }

        public BetFailure PlaceBet(MatchParticipant bettor, int index, ParticipantId pick, int amount)
        {
            // With no RoundBets, because betting is disabled or the round has no pairs, nothing
            // can be placed.
            if (Bets == null) return BetFailure.Closed;
            BetFailure failure = Bets.Place(index, bettor.Id, pick, amount);
            // Only an accepted bet pushes the bettor's money to the client, is logged and raises
            // BetsChanged.
            if (failure == BetFailure.None)
            {
                _rewards.SyncMoney(bettor);
                Log.Info($"{bettor.Core.DisplayName} bet {amount}g on {Name(pick)} (duel {index + 1}).");
                BetsChanged?.Invoke();
            }
            return failure;
        }

        /// <summary>Fires when anything about the round's betting changed (placed, closed, settled).</summary>
        public event Action BetsChanged;

        public BetsMessage BuildBetsMessage()
        {
            // Round falls back to 0 when betting is off, and the message then carries no duels.
            BetsMessage message = new BetsMessage { Round = Bets?.Round ?? 0 };
            if (Bets == null) return message;
            // Each duel entry uses the book's position as Index, the same index that clients send
            // back in bet requests.
            for (int i = 0; i < Bets.Books.Count; i++)
            {
                BetBook book = Bets.Books[i];
                message.Duels.Add(new DuelBetsEntry
                {
                    Index = i,
                    IdA = book.Pair.A.Value, IdB = book.Pair.B.Value,
                    NameA = Name(book.Pair.A), NameB = Name(book.Pair.B),
                    Open = book.IsOpen, Settled = book.IsSettled,
                    TotalA = book.TotalOn(book.Pair.A), TotalB = book.TotalOn(book.Pair.B)
                });
                // Every bet of the book is listed flat and tagged with its duel index; Payout is
                // passed through as the book stores it.
                message.Bets.AddRange(book.Bets.Select(b => new PlacedBet
                {
                    Duel = i, Bettor = b.Bettor.Value, Pick = b.Pick.Value, Amount = b.Amount, Payout = b.Payout
                }));
            }
            return message;
        }

        /// <summary>
        /// Refunds bets on duels that were never played, syncs everyone RefundUnplayed names and
        /// ends betting for the round. Runs before each new round is planned and from ClearState.
        /// </summary>
        private void SettleLeftoverBets()
        {
            if (Bets == null) return;
            SyncAll(Bets.RefundUnplayed());
            Bets = null;
            BetsChanged?.Invoke();
        }

        private void SyncAll(IEnumerable<ParticipantId> ids)
        {
            // Distinct keeps a participant with several refunded or paid bets from being synced
            // twice; ids no longer in the registry are skipped.
            foreach (ParticipantId id in ids.Distinct())
            {
                MatchParticipant p = _registry.Get(id);
                if (p != null) _rewards.SyncMoney(p);
            }
        }

        /// <summary>The current duel's stage, for the client: countdown, fight (the pot
        /// is closing) and result.</summary>
        public void SetStage(DuelStage stage)
        {
            // Ignored when there is no duel state, for example after ClearState.
            if (State != null) State.Stage = (byte)stage;
        }

        /// <summary>
        /// Wins, losses and draws come from the match record of each participant. WinnerId stays -1
        /// until the match is over and has a winner.
        /// </summary>
        public StandingsMessage BuildStandings() => new StandingsMessage
        {
            Round = Match.Round,
            MatchOver = Match.IsMatchOver,
            WinnerId = Match.IsMatchOver && Match.Winner != null ? Match.Winner.Id.Value : -1,
            Entries = Match.Standings.Select(p => new StandingEntry
            {
                Id = p.Id.Value, Name = p.DisplayName, Lives = p.Lives,
                Wins = Match.RecordOf(p.Id).Wins, Losses = Match.RecordOf(p.Id).Losses,
                Draws = Match.RecordOf(p.Id).Draws, Eliminated = p.IsEliminated
            }).ToList()
        };

        public RoundBets Bets { get; private set; }

        public RoundPairing PlanRound(int round)
        {
            // The previous round's leftover bets are refunded before the new pairing replaces
            // them.
            SettleLeftoverBets();
            RoundPairing pairing = Match.PlanRound(round);
            BetRules rules = BetBook.RulesFromSettings(_settings);
            // A round with no pairs or with betting disabled gets no RoundBets, which every
            // betting method treats as closed.
            Bets = rules.Enabled && pairing.Pairs.Count > 0 ? new RoundBets(round, pairing.Pairs, rules, _rewards.Ledger) : null;
            Log.Info($"Duels after round {round}: {(pairing.Pairs.Count == 0 ? "none" : string.Join(", ", pairing.Pairs.Select(Describe)))}" + (pairing.Bye.HasValue ? $"; bye: {Name(pairing.Bye.Value)}" : string.Empty));
            return pairing;
        }

        public DuelService(SettingsStore settings, ParticipantRegistry registry, RewardService rewards, ulong secretSeed)
        {
            _settings = settings;
            _registry = registry;
            _rewards = rewards;
            // The match is built once from every registered participant and the seed; this service
            // only drives it through a round.
            Match = new ClassicDuelMatch(registry.All.Select(p => p.Core), secretSeed, DuelMatchRules.FromSettings(settings));
        }

        public ClassicDuelMatch Match { get; }

        // ---------------- preparation ----------------

        public void Setup()
        {
            // StartNextDuel moves the match to its next pair. Match.Current, which Tick, Finish
            // and CloseCurrentBets read later, then refers to this duel.
            DuelPair pair = Match.StartNextDuel();
            PendingOutcome = null;
            LastSettlement = null;
            // Sides 0 and 1 choose the two start marks that ArenaWorld.PvpStart returns.
            A = new Duelist(_registry.Get(pair.A), 0, TeamA);
            B = new Duelist(_registry.Get(pair.B), 1, TeamB);

            // Both duelists get the same stack count, derived from this round's bonus percent.
            double healthBonusPercent = DuelBalance.HealthBonusPercent(Match.Round, _settings);
            HealthBoostStacks = DuelBalance.BoostHpStacks(healthBonusPercent);
            Log.Info($"Duel health bonus for round {Match.Round}: +{healthBonusPercent:0.#}% ({HealthBoostStacks} BoostHp stacks).");
            // Between fights a team can be left at another level: the duel is always level 1.
            SetTeamLevel(TeamA);
            SetTeamLevel(TeamB);
            // Prepare needs HealthBoostStacks to be set already, and reads ArenaWorld.Pvp's origin
            // for both marks.
            foreach (Duelist d in new[] { A, B }) Prepare(d);

            // Built after Prepare, so BodyA and BodyB hold the net ids of respawned or spawned
            // bodies; a missing body gives 0.
            State = new DuelStateMessage
            {
                Stage = (byte)DuelStage.Countdown, // until everyone is at their place
                Index = Match.StartedInRound,
                Count = Match.Pairing.Pairs.Count,
                IdA = pair.A.Value, IdB = pair.B.Value,
                NameA = A.Participant.Core.DisplayName, NameB = B.Participant.Core.DisplayName,
                LivesA = A.Participant.Core.Lives, LivesB = B.Participant.Core.Lives,
                BodyA = NetId(A.Body), BodyB = NetId(B.Body)
            };
            Log.Info($"Duel {Describe(pair)} on '{ArenaWorld.PvpTemplate.Key}': {Describe(A)} vs {Describe(B)}.");
        }

        /// <summary>The 3..2..1.. part: both bodies frozen on their marks.</summary>
        public void HoldCountdown()
        {
            // Called through the countdown. God mode is set again each time and, when healing is
            // on, anyone who lost health since Setup is healed and shield recharged.
            bool cure = _settings.Get(UcaSettings.PvP.HealBeforeDuel);
            foreach (Duelist d in Both())
            {
                CharacterBody body = d.Body;
                if (body == null || !body) continue;
                body.healthComponent.godMode = true;
                if (cure && body.healthComponent.combinedHealthFraction < 1f)
                {
                    body.healthComponent.HealFraction(1f, default);
                    body.healthComponent.RechargeShieldFull();
                }
            }
            UpdateHealth();
        }

        /// <summary>GO!</summary>
        public void Fight()
        {
            SetStage(DuelStage.Fight);
            // The betting window starts with the fight: a 10-second window makes Tick close the
            // book at time plus 10, and zero or less closes it at once.
            int window = _settings.Get(UcaSettings.Betting.WindowSeconds);
            _closeBetsAt = UnityEngine.Time.time + window;
            if (window <= 0) CloseCurrentBets();
            foreach (Duelist d in Both())
            {
                CharacterBody body = d.Body;
                if (body == null || !body) continue;
                body.healthComponent.godMode = false;
                // Respawn immunity still running when the fight begins would block the duel.
                body.ClearTimedBuffs(RoR2.RoR2Content.Buffs.HiddenInvincibility);
                // ClearTimedBuffs leaves untimed stacks, so up to eight more are removed one by
                // one; the bound ends the loop even if HasBuff stays true.
                for (int i = 0; i < 8 && body.HasBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility); i++) body.RemoveBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility);
            }
        }

        // ---------------- during a duel ----------------

        /// <summary>
        /// The teams are enforced: every duelist's master - and every minion of theirs -
        /// belongs to their duel team until the fight ends. Counts how often one had to be
        /// put back.
        /// </summary>
        public int TeamCorrections { get; private set; }

        /// <summary>
        /// Polled during a duel; masters that are gone are skipped.
        /// </summary>
        public void EnforceTeams()
        {
            foreach (Duelist d in Both())
            {
                CharacterMaster owner = d.Master;
                if (owner == null || !owner) continue;
                Enforce(owner, d, "duelist");
                foreach (CharacterMaster minion in MinionsOf(owner)) Enforce(minion, d, "minion");
            }
        }

        private void Enforce(CharacterMaster master, Duelist d, string what)
        {
            CharacterBody body = master.GetBody();
            // A master without a live body is judged by its own team alone.
            TeamIndex bodyTeam = body != null && body && body.teamComponent ? body.teamComponent.teamIndex : d.Team;
            if (master.teamIndex == d.Team && bodyTeam == d.Team) return;

            // Counted once per master put back, whether the master or only its body was off.
            TeamCorrections++;
            Log.Warning($"Duel teams: {what} {master.name} of {Describe(d)} was on {master.teamIndex}/{bodyTeam}, set back to {d.Team}.");
            // Remember the duelist's own team, if not yet known, so it can be put back
            // after the duel. (Minions are forgotten with the duel.)
            if (!_changedTeams.ContainsKey(master) && master == d.Participant.Master)
                _changedTeams[master] = master.teamIndex;
            SetTeam(master, d.Team);
        }

        /// <returns>True when the duel has a result.</returns>
        public bool Tick()
        {
            // Once an outcome is pending, repeated calls return true without checking again;
            // before Setup they return false.
            if (A == null || B == null || PendingOutcome != null) return PendingOutcome != null;
            DuelPair pair = Match.Current.Value;

            // Bets close here once the window started in Fight has passed.
            if (UnityEngine.Time.time >= _closeBetsAt) CloseCurrentBets();

            // A human who is no longer connected decides the duel by the disconnect rule.
            foreach (Duelist d in Both())
            {
                // Disconnects are checked before deaths, and the first disconnected duelist, in
                // order A then B, decides the outcome.
                if (d.Participant.IsHuman && !IsConnected(d.Participant))
                {
                    PendingOutcome = DuelResolver.OnDisconnect(pair, d.Participant.Id, Match.Rules.DisconnectRule);
                    return true;
                }
                CharacterBody body = d.Body;
                d.Dead = body == null || !body || !body.healthComponent.alive;
            }

            UpdateHealth();
            // MinHealth keeps the lowest fraction seen during the fight; a dead duelist records 0.
            foreach (Duelist d in Both()) d.MinHealth = Mathf.Min(d.MinHealth, d.Dead ? 0f : d.HealthFraction);

            if (A.Dead || B.Dead)
            {
                // Both flags are passed, so a death on both sides at once is left to DuelResolver.
                PendingOutcome = DuelResolver.OnDeath(pair, A.Dead, B.Dead);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Uses the outcome Tick found or, when none is pending, the timeout rule applied to both
        /// health fractions. Match.Complete settles lives and eliminations; bets and gold follow,
        /// then EndDuel sends everyone to the hub and clears A and B.
        /// </summary>
        public DuelSettlement Finish()
        {
            DuelPair pair = Match.Current.Value;
            DuelOutcome outcome = PendingOutcome ?? DuelResolver.OnTimeout(pair, Match.Rules.TimeoutRule, A.HealthFraction, B.HealthFraction);
            UpdateHealth();

            // Health is captured now, before EndDuel takes the BoostHp stacks back.
            float hpA = A.HealthFraction;
            float hpB = B.HealthFraction;
            DuelSettlement settlement = Match.Complete(outcome);

            // Reset on every duel, so clients only see a legendary win from this settlement.
            LastLegendary = null;
            if (Bets != null)
            {
                // The book is closed before settling, in case the betting window had not run out
                // yet.
                Bets.Close(pair);
                SyncAll(Bets.Settle(outcome));
                BetBook book = Bets.Book(Bets.IndexOf(pair));
                if (book != null && book.LegendaryBonus > 0) { LastLegendary = book; Log.Info($"Legendary win: {Name(book.LegendaryWinner.Value)} won with {book.TotalOn(book.LegendaryWinner.Value)}g bet on them " + $"against {book.TotalOn(pair.Opponent(book.LegendaryWinner.Value))}g: +{book.LegendaryBonus} gold."); }
                if (book != null && book.HouseCovered > 0) Log.Info($"Bets on {Describe(pair)}: the pool was short, the match added {book.HouseCovered} gold (minimum x{Bets.Rules.PoolMinMultiplier:0.##}).");
                BetsChanged?.Invoke();
            }

            if (State != null)
            {
                State.Stage = (byte)DuelStage.Result;
                // The outcome kind goes out shifted by one, e.g. kind 0 is sent as 1.
                State.Result = (byte)((int)outcome.Kind + 1);
                State.WinnerId = outcome.Winner.HasValue ? outcome.Winner.Value.Value : -1;
                // A dead duelist is shown at 0 whatever fraction was read.
                State.HealthA = A.Dead ? 0f : hpA;
                State.HealthB = B.Dead ? 0f : hpB;
                State.LivesA = A.Participant.Core.Lives;
                State.LivesB = B.Participant.Core.Lives;
                State.EliminatedA = A.Participant.Core.IsEliminated;
                State.EliminatedB = B.Participant.Core.IsEliminated;
            }

            foreach (var gain in settlement.Gold)
            {
                MatchParticipant p = _registry.Get(gain.Key);
                if (p == null) continue;
                // Each gain gets a key from round, history count and participant id, such as
                // duel:3:5:7. The reason is DuelWin only for the outcome's winner, DuelCompensation for
                // everyone else.
                _rewards.Ledger.Credit(p.Id, gain.Value, outcome.Winner == gain.Key ? GoldReason.DuelWin : GoldReason.DuelCompensation, $"duel:{Match.Round}:{Match.History.Count}:{gain.Key.Value}");
                _rewards.SyncMoney(p);
            }

            Log.Info($"Duel result: {outcome}; lives {Describe(A)} {A.Participant.Core.Lives}, {Describe(B)} {B.Participant.Core.Lives}" + (settlement.Eliminated.Count > 0 ? $"; eliminated: {string.Join(", ", settlement.Eliminated.Select(Name))}" : string.Empty));
            // EndDuel clears A and B, so LastSettlement is the only record of this duel kept
            // afterwards.
            EndDuel();
            LastSettlement = settlement;
            return settlement;
        }

        /// <summary>
        /// Disposing mid-duel still takes back boosts, restores teams and sends duelists to the
        /// hub.
        /// </summary>
        public void Dispose() => EndDuel();

        // ---------------- helpers ----------------

        public bool IsDuelist(MatchParticipant p) => A?.Participant == p || B?.Participant == p;

        /// <summary>Brings a duelist's body back to his mark in the duel arena.</summary>
        public bool PlaceDuelist(MatchParticipant p)
        {
            // Only a current duelist can be placed; anyone else gets false.
            Duelist d = A?.Participant == p ? A : B?.Participant == p ? B : null;
            CharacterBody body = p.Body;
            if (d == null || ArenaWorld.Pvp == null || body == null || !body) return false;
            Vector3 spot = ArenaWorld.PvpStart(d.Side);
            // Faces the arena origin; Flat drops the height difference so the body does not tilt.
            Quaternion look = Quaternion.LookRotation(Flat(ArenaWorld.Pvp.Origin - spot));
            BodyMover.Move(body, spot + Vector3.up * 0.5f, look, ArenaWorld.IsInPvp, "the duel arena");
            return true;
        }

        private void Prepare(Duelist d)
        {
            MatchParticipant p = d.Participant;
            Vector3 spot = ArenaWorld.PvpStart(d.Side);
            Quaternion look = Quaternion.LookRotation(Flat(ArenaWorld.Pvp.Origin - spot));

            // A phantom has no master, so an AI is spawned on its duel team instead.
            if (p.IsPhantom)
            {
                d.StandIn = SpawnStandIn(spot + Vector3.up, look, d.Team);
            }
            else if (p.Master != null && p.Master)
            {
                // Wherever the body is (spectating elsewhere, dead, not yet spawned).
                CharacterBody body = p.Master.GetBody();
                // A dead or missing body is respawned at the mark; a live one is moved there.
                if (body == null || !body || !body.healthComponent.alive) body = p.Master.Respawn(spot + Vector3.up * 0.5f, look, false);
                else BodyMover.Move(body, spot + Vector3.up * 0.5f, look, ArenaWorld.IsInPvp, "the duel arena");
                // Minions walk to their place too, if the setting asks for it.
                if (_settings.Get(UcaSettings.PvP.MinionsFollowOwner)) OwnershipService.MoveMinionsTo(p.Master, spot);
                // The duelist's own team is kept aside while he fights.
                _changedTeams[p.Master] = p.Master.teamIndex;
                SetTeam(p.Master, d.Team);
                // His minions join his duel team.
                foreach (CharacterMaster minion in MinionsOf(p.Master))
                {
                    // Minion teams are not recorded; EndDuel gives them the owner's restored team.
                    SetTeam(minion, d.Team);
                    PrepareMinion(minion);
                }
            }

            CharacterBody active = d.Body;
            if (active == null || !active)
            {
                Log.Warning($"Duelist {Describe(d)} has no body at the duel start.");
                return;
            }
            SkipSpawnAnimation(active);

            // The duel's health bonus, plus a bot's extra, is given as BoostHp for the fight.
            CharacterMaster master = d.Master;
            int boost = HealthBoostStacks;
            // A bot gets an extra count, from the bot health setting, on top of the shared stacks.
            if (d.Participant.IsBot) boost += Core.Bots.BotStrength.DuelExtraBoostHp(_settings.Get(UcaSettings.Bots.HealthPercent), HealthBoostStacks);
            if (master != null && master && master.inventory && boost > 0)
            {
                master.inventory.GiveItemPermanent(RoR2.RoR2Content.Items.BoostHp, boost);
                // Recorded only when stacks were given, so EndDuel removes only items this service
                // added.
                _healthBoost[master] = boost;
            }

            // A fresh start: damage over time is removed, health, shield and skills restored.
            if (_settings.Get(UcaSettings.PvP.HealBeforeDuel))
            {
                DotController.RemoveAllDots(active.gameObject);
                active.healthComponent.HealFraction(1f, default);
                active.healthComponent.RechargeShieldFull();
                if (active.skillLocator) active.skillLocator.ResetSkills();
            }

            // God mode stays on until Fight lifts it.
            active.healthComponent.godMode = true;
        }

        /// <summary>
        /// A minion of the duelist waits for the same fight its owner is waiting for: 
        /// whatever it last attacked is forgotten, and it is healed to full if the duel heals.
        /// </summary>
        private void PrepareMinion(CharacterMaster minion)
        {
            ForgetTargets(minion);
            CharacterBody body = minion.GetBody();
            if (body != null && body && _settings.Get(UcaSettings.PvP.HealBeforeDuel))
            {
                body.healthComponent.HealFraction(1f, default);
                body.healthComponent.RechargeShieldFull();
            }
        }

        /// <summary>
        /// A minion drops the enemy it was chasing.
        /// </summary>
        private static void ForgetTargets(CharacterMaster master)
        {
            // Clears currentEnemy on every live AI component of the master.
            foreach (RoR2.CharacterAI.BaseAI ai in master.AiComponents)
                if (ai) ai.currentEnemy.Reset();
        }

        /// <summary>
        /// A body that just spawned may still be mid-animation; a duel starts from the
        /// body's main state.
        /// </summary>
        private static void SkipSpawnAnimation(CharacterBody body)
        {
            // Looks up the state machine named Body; without one, or already in its main state,
            // nothing changes.
            EntityStateMachine sm = EntityStateMachine.FindByCustomName(body.gameObject, "Body");
            if (sm && !sm.IsInMainState()) sm.SetNextStateToMain();
        }

        private void UpdateHealth()
        {
            // Does nothing before Setup, after EndDuel or after ClearState.
            if (State == null || A == null || B == null) return;
            State.HealthA = A.HealthFraction;
            State.HealthB = B.HealthFraction;
            (State.HpA, State.MaxHpA) = Numbers(A.Body);
            (State.HpB, State.MaxHpB) = Numbers(B.Body);
            State.BodyA = NetId(A.Body);
            State.BodyB = NetId(B.Body);
        }

        private static (float now, float max) Numbers(CharacterBody body)
        {
            if (body == null || !body) return (0f, 0f);
            // Current health counts as 0 once the body is dead, while the maximum is still
            // reported.
            return (body.healthComponent.alive ? body.healthComponent.combinedHealth : 0f, body.healthComponent.fullCombinedHealth);
        }

        /// <summary>No more bets once the duel is on: the round's pot stops moving here.</summary>
        private void CloseCurrentBets()
        {
            // The timer is cleared first so Tick does not try again.
            _closeBetsAt = float.MaxValue;
            // Only the current pair's book is closed; one that is already closed raises no event.
            BetBook book = Bets != null && Match.Current.HasValue ? Bets.Book(Bets.IndexOf(Match.Current.Value)) : null;
            if (book != null && book.IsOpen) { book.Close(); BetsChanged?.Invoke(); }
        }

        private CharacterMaster SpawnStandIn(Vector3 position, Quaternion rotation, TeamIndex team)
        {
            if (_standInPrefab == null) _standInPrefab = GameAssets.Load<GameObject>(StandInMaster);
            if (_standInPrefab == null) { Log.Error("Stand-in duelist prefab not found: " + StandInMaster); return null; }
            CharacterMaster summon = new MasterSummon
            {
                masterPrefab = _standInPrefab, position = position, rotation = rotation,
                teamIndexOverride = team, ignoreTeamMemberLimit = true, useAmbientLevel = false
            }.Perform();
            if (!summon) return null;
            return summon;
        }

        private void EndDuel()
        {
            // Leave everything as it was before the fight. Items first: the duel's health
            // boost is taken back.
            foreach (KeyValuePair<CharacterMaster, int> boost in _healthBoost)
                if (boost.Key && boost.Key.inventory) boost.Key.inventory.RemoveItemPermanent(RoR2.RoR2Content.Items.BoostHp, boost.Value);
            _healthBoost.Clear();

            foreach (Duelist d in Both())
            {
                if (d.StandIn != null && d.StandIn) { d.StandIn.TrueKill(); UnityEngine.Object.Destroy(d.StandIn.gameObject); }
                d.StandIn = null;
            }
            // Each recorded master gets its old team back, its minions get the same team and drop
            // their targets, and god mode is lifted in case the duel ended during the countdown.
            foreach (KeyValuePair<CharacterMaster, TeamIndex> changed in _changedTeams.ToList())
            {
                CharacterMaster owner = changed.Key;
                if (owner == null || !owner) continue;
                SetTeam(owner, changed.Value);
                foreach (CharacterMaster minion in MinionsOf(owner))
                {
                    SetTeam(minion, changed.Value);
                    ForgetTargets(minion);
                }
                CharacterBody body = owner.GetBody();
                if (body != null && body) body.healthComponent.godMode = false;
            }
            _changedTeams.Clear();

            // Back to the hub.
            foreach (Duelist d in Both()) if (!d.Participant.IsPhantom) _registry.TeleportToHub(d.Participant);

            // With A and B cleared, Tick and UpdateHealth do nothing until the next Setup.
            A = null;
            B = null;
        }

        private static void SetTeam(CharacterMaster master, TeamIndex team)
        {
            // Both the master and its current body are set, since Enforce checks both.
            master.teamIndex = team;
            CharacterBody body = master.GetBody();
            if (body != null && body && body.teamComponent) body.teamComponent.teamIndex = team;
        }

        /// <summary>Live minions <paramref name="owner"/> summoned.</summary>
        private static IEnumerable<CharacterMaster> MinionsOf(CharacterMaster owner) => OwnershipService.MinionsOf(owner);

        // ---------------- helpers ----------------

        /// <summary>
        /// Both duel teams fight at level 1.
        /// </summary>
        private static void SetTeamLevel(TeamIndex team)
        {
            // Skipped when no TeamManager instance exists.
            if (TeamManager.instance) TeamManager.instance.SetTeamLevel(team, 1);
        }

        private static uint NetId(CharacterBody body)
        {
            NetworkIdentity identity = body != null && body ? body.GetComponent<NetworkIdentity>() : null;
            // Gives 0 when there is no body or no network identity.
            return identity != null && identity ? identity.netId.Value : 0u;
        }

        /// <summary>
        /// A human counts as connected while their player controller still has a network user.
        /// </summary>
        private static bool IsConnected(MatchParticipant p) => p.Master != null && p.Master && p.Master.playerCharacterMasterController && p.Master.playerCharacterMasterController.networkUser;

        /// <summary>
        /// Yields only the duelists that are set, so loops over it are empty after EndDuel.
        /// </summary>
        private IEnumerable<Duelist> Both() => new[] { A, B }.Where(d => d != null).Select(d => d!);
        private string Name(ParticipantId id) => _registry.Get(id)?.Core.DisplayName ?? id.ToString();
        private string Describe(DuelPair pair) => $"{Name(pair.A)} vs {Name(pair.B)}";
        private static string Describe(Duelist d) => d.Participant.Core.DisplayName + (d.Participant.IsPhantom ? " (stand-in AI)" : string.Empty);
        /// <summary>
        /// Removes height from a direction. A vector shorter than 0.1, such as a mark at the
        /// origin, falls back to Vector3.forward so LookRotation gets a usable direction.
        /// </summary>
        private static Vector3 Flat(Vector3 v) { v.y = 0f; return v.sqrMagnitude > 0.01f ? v : Vector3.forward; }
    }
}
