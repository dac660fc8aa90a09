/*
 * Predicate and formatter holders for the dev self-test's match checks. Each nested class is
 * filled with the state a check needs (controller, runner, marks, participant lists), and its
 * methods are then handed to waits, LINQ queries or log lines. The checks read match phase,
 * per-arena spawn history, kill sets, wave rewards, bot shopping and betting, chest offers, hub
 * layout, roster text and ceremony state. Several classes cache a method-group delegate in a field
 * on first use, so repeated polling reuses one delegate. Fields must be assigned before a check
 * runs, because the methods dereference them without guards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UltimateCombatArena.Arenas;
using UltimateCombatArena.Bots;
using UltimateCombatArena.Characters;
using UltimateCombatArena.Compatibility;
using UltimateCombatArena.Core.Betting;
using UltimateCombatArena.Core.Chests;
using UltimateCombatArena.Core.Endgame.Awards;
using UltimateCombatArena.Core.Endgame.Ceremony;
using UltimateCombatArena.Core.Economy;
using UltimateCombatArena.Core.Match;
using UltimateCombatArena.Core.Players;
using UltimateCombatArena.Endgame;
using UltimateCombatArena.Match;
using UltimateCombatArena.Networking;
using UltimateCombatArena.Spawning;
using UltimateCombatArena.UI;
using UnityEngine;

namespace UltimateCombatArena.Diagnostics
{
    internal sealed partial class DevScenario : MonoBehaviour
    {
        /// <summary>
        /// Compares one arena's spawn history against a reference list, classifies spawned monsters
        /// by who killed them, and computes wave rewards from the runner's plan.
        /// </summary>
        private sealed class FarmRunChecks
        {
            public ArenaWaveRunner runner;

            public List<string> reference;

            public DevScenario scenario;

            public int wavePercent;

            public UcaMatchController c;

            public EconomyLedger ledger;

            /// <summary>
            /// Sorts history by wave, then by order within the wave, and returns one string per
            /// record. This makes the result independent of insertion order, so arenas can be
            /// compared line by line.
            /// </summary>
            internal (MatchParticipant P, List<string> Lines) HistoryLines(MatchParticipant p)
            {
                return (p, runner.History(p.Arena).OrderBy((SpawnRecord r) => r.Wave)
                        .ThenBy((SpawnRecord r) => r.Order).Select((SpawnRecord r) => r.ToString()).ToList());
            }

            /// <summary>
            /// Requires the same count and the same order as the reference. A single extra, missing
            /// or reordered spawn makes the check fail.
            /// </summary>
            internal bool MatchesReference((MatchParticipant P, List<string> Lines) h)
            {
                return h.Lines.SequenceEqual(reference);
            }

            /// <summary>
            /// Counts only records whose Elite is set, across every wave recorded on the
            /// participant's arena.
            /// </summary>
            internal int EliteSpawns(MatchParticipant p)
            {
                return runner.History(p.Arena).Count((SpawnRecord r) => r.Elite != null);
            }

            /// <summary>
            /// These three predicates split monsters into disjoint groups. A master found in both
            /// kill sets counts as a test kill, never as a player kill, and one found in neither
            /// counts as not killed.
            /// </summary>
            internal bool WasKilledByTest((SpawnedMonster Spawn, long Reward) r)
            {
                return scenario._killedByTest.Contains(r.Spawn.Master);
            }

            internal bool WasKilledByPlayer((SpawnedMonster Spawn, long Reward) r)
            {
                return !scenario._killedByTest.Contains(r.Spawn.Master) && scenario._killedByPlayer.Contains(r.Spawn.Master);
            }

            internal bool WasNotKilled((SpawnedMonster Spawn, long Reward) r)
            {
                return !scenario._killedByPlayer.Contains(r.Spawn.Master) && !scenario._killedByTest.Contains(r.Spawn.Master);
            }

            /// <summary>
            /// The reward depends on the whole plan, the wave index and wavePercent, so the same
            /// wave index can give different rewards under different percentages.
            /// </summary>
            internal long ClearReward(int w)
            {
                return FarmRewards.WaveClearReward(runner.Plan, w, wavePercent);
            }

            internal long WaveValue(int w)
            {
                return FarmRewards.WaveValue(runner.Plan.Waves[w]);
            }

            /// <summary>
            /// Formats as name, score to two decimals, then wealth. For example, a score of 1.5 and
            /// 300 gold gives "Name 1.50 (300g)". An unregistered id formats its name as empty.
            /// </summary>
            internal string DescribeScore(KeyValuePair<ParticipantId, double> r)
            {
                return string.Format("{0} {1:0.00} ({2}g)", c.Registry.Get(r.Key)?.Core.DisplayName, r.Value, OutsiderRule.Wealth(ledger, r.Key));
            }

            internal int Remaining(MatchParticipant p)
            {
                return runner.RemainingOn(p.Arena);
            }
        }

        /// <summary>
        /// Holds two separate offer marks, so the purchase lookup and the picked lookup can each
        /// start from their own point.
        /// </summary>
        private sealed class ChestOfferMarks
        {
            public int before;

            public int pickMark;

            internal bool HasPurchaseOffer()
            {
                return Find(before, ChestOfferKind.Purchase) != null;
            }

            internal bool HasPickedOffer()
            {
                return Find(pickMark, ChestOfferKind.Picked) != null;
            }
        }

        /// <summary>
        /// Checks for the end-of-match flow: phase tests, award text, whether the ceremony is on
        /// screen, and whether entrants' inventories are empty.
        /// </summary>
        private sealed class CeremonyChecks
        {
            public UcaMatchController c;

            public CeremonyOutcome outcome;

            public Func<ParticipantId, string> winnerNameOf;

            /// <summary>
            /// Also refreshes c from the live controller instance, so the other phase checks read
            /// the current controller only after this has run or c has been set. A missing instance
            /// or registry yields false.
            /// </summary>
            internal bool IsHubReady()
            {
                return (c = UcaMatchController.Instance) != null && c.Registry != null && c.Phase == MatchPhase.Farming;
            }

            internal bool IsMatchFinished()
            {
                return PhaseRules.IsMatchFinished(c.Phase);
            }

            /// <summary>
            /// True for StatisticsFinalization, CeremonyTransition, or any phase that compares at or
            /// above CeremonyIntroduction.
            /// </summary>
            internal bool IsFinaleOrLater()
            {
                return c.Phase == MatchPhase.StatisticsFinalization || c.Phase == MatchPhase.CeremonyTransition || !(c.Phase < MatchPhase.CeremonyIntroduction);
            }

            /// <summary>
            /// Builds the WinnerName delegate once and keeps it in winnerNameOf. A given award
            /// reads like "id -&gt; A+B 3", with winners joined by "+". A skipped award reads "id
            /// -&gt; skipped " followed by its reason.
            /// </summary>
            internal string DescribeAward(AwardResult a)
            {
                return a.AwardId + " -> " + (a.Given ? string.Join("+", a.Winners.Select(winnerNameOf ?? (winnerNameOf = WinnerName))) + " " + a.Value.ToString() : "skipped " + a.Skipped.ToString());
            }

            internal string WinnerName(ParticipantId w)
            {
                return outcome.Of(w)?.Name;
            }

            /// <summary>
            /// The HasValue test is needed because GetValueOrDefault turns a missing client outcome
            /// into 0, which would match an outcome serial of 0. The ceremony counts as shown only
            /// when the client's serial equals this outcome's serial and the dungeon world root
            /// exists.
            /// </summary>
            internal bool IsCeremonyShown()
            {
                int? serial = CeremonyClient.Outcome?.Serial;
                return serial.GetValueOrDefault() == outcome.Serial && serial.HasValue && DungeonWorld.Root != null;
            }

            internal bool IsCeremony()
            {
                return c.Phase == MatchPhase.CeremonyIntroduction;
            }

            /// <summary>
            /// Returns a null inventory when the entrant is unregistered or has no master.
            /// </summary>
            internal (string Name, Inventory Inv) EntrantInventory(CeremonyEntrant e)
            {
                return (e.Name, c.Registry.Get(e.Id)?.Master?.inventory);
            }

            /// <summary>
            /// An entrant whose inventory can't be found is not counted as stripped. Stripped means
            /// no visible items and no equipment.
            /// </summary>
            internal bool IsStripped(CeremonyEntrant e)
            {
                Inventory inventory = c.Registry.Get(e.Id)?.Master?.inventory;
                return inventory != null && DevScenario.VisibleItems(inventory) == 0 && inventory.currentEquipmentIndex == EquipmentIndex.None;
            }

            internal bool IsNotCeremony()
            {
                return c.Phase != MatchPhase.CeremonyIntroduction;
            }

            internal bool IsAwardsPresentation()
            {
                return c.Phase == MatchPhase.AwardsPresentation;
            }

            internal bool IsFinalRanking()
            {
                return c.Phase == MatchPhase.FinalRanking;
            }

            internal bool IsChampionReveal()
            {
                return c.Phase == MatchPhase.ChampionReveal;
            }

            internal bool IsPodiumPresentation()
            {
                return c.Phase == MatchPhase.PodiumPresentation;
            }

            internal bool IsCleanup()
            {
                return c.Phase == MatchPhase.Cleanup;
            }
        }

        /// <summary>
        /// Maps list positions to participant ids. FirstIdAt and SecondIdAt both return the same id
        /// for the same index. An index outside the list throws.
        /// </summary>
        private sealed class ParticipantIndex
        {
            public List<MatchParticipant> all;

            public Func<int, ParticipantId> firstIdAt;

            public Func<int, ParticipantId> secondIdAt;

            internal ParticipantId IdAt(int i)
            {
                return all[i].Id;
            }

            internal ParticipantId FirstIdAt(int i)
            {
                return IdAt(i);
            }

            internal ParticipantId SecondIdAt(int i)
            {
                return IdAt(i);
            }
        }
        private sealed partial class FarmChecks
        {
            public UcaMatchController c;

            public int byTimer;

            /// <summary>
            /// A missing runner means no live monsters. Only masters that still have a body count,
            /// so dead masters that remain listed are ignored.
            /// </summary>
            internal bool HasLiveMonsters(MatchParticipant p)
            {
                ArenaWaveRunner runner = c.Runner;
                if (runner == null)
                {
                    return false;
                }
                return (from m in runner.AliveOn(p.Arena)
                        where m.Master != null && m.Master.GetBody() != null
                        select m).Any();
            }

            internal bool IsStillFarming(MatchParticipant p)
            {
                return p.Core.IsActive && !c.IsOutOfFarming(p);
            }

            /// <summary>
            /// Passes once the started wave count reaches byTimer. IsPastTimerWave below needs it
            /// to be strictly greater and also skips participants who are out of farming.
            /// </summary>
            internal bool ReachedTimerWave(MatchParticipant p)
            {
                return c.Runner.StartedWavesOn(p.Arena) >= byTimer;
            }

            /// <summary>
            /// For example, "Name 3 died". With no runner, the wave count prints as empty.
            /// </summary>
            internal string DescribeProgress(MatchParticipant p)
            {
                return string.Format("{0} {1}{2}", p.Core.DisplayName, c.Runner?.StartedWavesOn(p.Arena), c.IsOutOfFarming(p) ? " died" : string.Empty);
            }

            internal bool WonFirstClear(MatchParticipant p)
            {
                return c.Runner != null && c.Runner.WonFirstClear(p.Id);
            }

            internal bool IsArenaFinished(MatchParticipant p)
            {
                return c.Runner != null && c.Runner.IsFinished(p.Arena);
            }

            internal bool IsPastTimerWave(MatchParticipant b)
            {
                return !c.IsOutOfFarming(b) && c.Runner.StartedWavesOn(b.Arena) > byTimer;
            }
        }
        private sealed class FinishedSet
        {
            public List<MatchParticipant> finished;

            /// <summary>
            /// Uses a linear Contains over the list, comparing participants with their default
            /// equality.
            /// </summary>
            internal bool IsFinished(MatchParticipant p)
            {
                return finished.Contains(p);
            }
        }
        /// <summary>
        /// Per-round checks for bot shopping and betting. Every bot passed in must have an entry in
        /// brains, or the indexer throws.
        /// </summary>
        private sealed class RoundChecks
        {
            public UcaMatchController c;

            public int round;

            public Dictionary<MatchParticipant, BotBrain> brains;

            public List<MatchParticipant> bots;

            public Func<MatchParticipant, bool> shopDoneCheck;

            public Func<Bet, bool> botBetCheck;

            /// <summary>
            /// Both the phase and the round number must match, so a preparation from an earlier
            /// round doesn't pass.
            /// </summary>
            internal bool IsPreparationOfRound()
            {
                return c.Phase == MatchPhase.Preparation && c.Round == round;
            }

            internal int Purchases(MatchParticipant b)
            {
                return brains[b].Shopper.Purchases;
            }

            internal int Picks(MatchParticipant b)
            {
                return brains[b].Shopper.Picks;
            }

            /// <summary>
            /// An empty bot list counts as all done.
            /// </summary>
            internal bool AllShopsDone()
            {
                return bots.All(shopDoneCheck ?? (shopDoneCheck = IsShopDone));
            }

            /// <summary>
            /// The shopper's LobbySerial must equal the current PhaseSerial, so a Done flag left
            /// over from an earlier phase doesn't count. There must also be no open purchase offer
            /// left for the bot.
            /// </summary>
            internal bool IsShopDone(MatchParticipant b)
            {
                return brains[b].Shopper.LobbySerial == c.PhaseSerial && brains[b].Shopper.Done && c.Shop.Purchases.GetOpenOffer(b.Id) == null;
            }

            internal int BotBetCount(BetBook book)
            {
                return book.Bets.Count(botBetCheck ?? (botBetCheck = IsBotBet));
            }

            internal bool IsBotBet(Bet bet)
            {
                return bots.Any((MatchParticipant b) => b.Id == bet.Bettor);
            }

            /// <summary>
            /// True when at least one bot is neither side of the bet pair, that is, a bot that
            /// could bet as an outsider.
            /// </summary>
            internal bool HasOutsideBot(BetBook book)
            {
                return bots.Any((MatchParticipant b) => book.Pair.A != b.Id && book.Pair.B != b.Id);
            }

            internal bool PlacedNoBets(MatchParticipant b)
            {
                return brains[b].Shopper.BetsPlaced == 0;
            }
        }
        private sealed class HubChecks
        {
            public ArenaInstance hub;

            public string participants;

            public BetBook book;

            /// <summary>
            /// The object must be more than TeleportThreshold ahead of the hub origin on z, and
            /// face almost exactly along +Z. A dot product above 0.99 allows roughly 8 degrees of
            /// deviation.
            /// </summary>
            internal bool IsBeyondThreshold(GameObject o)
            {
                return o.transform.position.z - hub.Origin.z > DevScenario.TeleportThreshold && Vector3.Dot(o.transform.forward, Vector3.forward) > 0.99f;
            }

            internal bool IsInHub(GameObject o)
            {
                return o.transform.IsChildOf(hub.Root.transform);
            }

            /// <summary>
            /// Plain substring search, so a name that is contained in another listed name also
            /// matches.
            /// </summary>
            internal bool IsListed(MatchParticipant p)
            {
                return participants.Contains(p.Core.DisplayName);
            }

            /// <summary>
            /// Needs a line that begins with the display name followed by " |" and contains " / ",
            /// for example "Name | 2 / 4".
            /// </summary>
            internal bool HasScoreLine(MatchParticipant p)
            {
                return participants.Split('\n').Any((string l) => l.StartsWith(p.Core.DisplayName + " |", StringComparison.Ordinal) && l.Contains(" / "));
            }

            internal bool PicksA(Bet b)
            {
                return b.Pick == book.Pair.A;
            }
        }
        private sealed class SetupChecks
        {
            public string firstSurvivor;

            public string hostBody;

            public SkillSlotInfo multi;

            public int lives;

            public CharacterMaster hostMaster;

            public string botBanned;

            public UcaMatchController c;

            public string expected;

            public Inventory watchedInventory;

            public Func<SkillVariantInfo, bool> nonDefaultCheck;

            /// <summary>
            /// Excludes both the first survivor's body and the host's body.
            /// </summary>
            internal bool IsOtherBody(string b)
            {
                return b != firstSurvivor && b != hostBody;
            }

            internal bool IsNonDefault(SkillVariantInfo v)
            {
                return !(v.Index == multi.DefaultVariant);
            }

            /// <summary>
            /// Passes only on exactly one more life than the recorded value, not two or more.
            /// </summary>
            internal bool GainedLife(MatchParticipant p)
            {
                return p.Core.Lives == lives + 1;
            }

            /// <summary>
            /// Guards against a missing master or body, then tests the body's foot position against
            /// the hub area.
            /// </summary>
            internal bool HostInHub()
            {
                return hostMaster != null && hostMaster.GetBody() != null && ArenaWorld.IsInHub(hostMaster.GetBody().footPosition);
            }

            /// <summary>
            /// A participant with no Bot yields null, which passes whenever botBanned is set.
            /// </summary>
            internal bool NotBannedBody(MatchParticipant b)
            {
                return b.Bot?.Body != botBanned;
            }

            internal bool IsFarming()
            {
                return c.Phase == MatchPhase.Farming;
            }

            /// <summary>
            /// Requires both an empty spawn history and no monsters alive, so an arena that has
            /// spawned monsters and had them all die doesn't pass.
            /// </summary>
            internal bool ArenaIsEmpty(MatchParticipant b)
            {
                return c.Runner.History(b.Arena).Count == 0 && !c.Runner.AliveOn(b.Arena).Any();
            }

            internal bool IsPreparation()
            {
                return c.Phase == MatchPhase.Preparation;
            }

            internal bool AllRowsShown()
            {
                // Requires one roster row per registered participant, no more and no fewer.
                return RosterMenu.RowsShown == c.Registry.Count;
            }

            internal bool DetailMatches()
            {
                return RosterMenu.DetailSummary.StartsWith(expected, StringComparison.Ordinal);
            }

            /// <summary>
            /// Skips item indexes with no catalog entry, hidden items and service items, then
            /// requires a positive effective count in the watched inventory.
            /// </summary>
            internal bool IsVisibleHeld(ItemIndex i)
            {
                ItemDef itemDef = ItemCatalog.GetItemDef(i);
                return itemDef != null && !itemDef.hidden && !ServiceItemDisplay.IsServiceItem(i) && watchedInventory.GetItemCountEffective(i) > 0;
            }
        }
        private sealed class AutoPickChecks
        {
            public UcaMatchController c;

            public int autoMark;

            public DevScenario scenario;

            public List<KeyValuePair<string, DropCategory>> picked;

            internal bool IsNotPreparation()
            {
                return c.Phase != MatchPhase.Preparation;
            }

            internal bool HasAutoPick()
            {
                return Find(autoMark, ChestOfferKind.Picked) != null;
            }

            /// <summary>
            /// Checks the local player's inventory for the picked entry, with the full picked list
            /// passed along to Owns.
            /// </summary>
            internal bool IsMissing(KeyValuePair<string, DropCategory> p)
            {
                return !Owns(scenario._player.Master.inventory, p, picked);
            }
        }
        /// <summary>
        /// Uses the same mark for both the reroll and the purchase lookups.
        /// </summary>
        private sealed class RerollPurchaseMark
        {
            public int mark;

            internal bool HasReroll()
            {
                return Find(mark, ChestOfferKind.Reroll) != null;
            }

            internal bool HasPurchase()
            {
                return Find(mark, ChestOfferKind.Purchase) != null;
            }
        }
        private sealed class RerollMark
        {
            public int mark;

            internal bool HasReroll()
            {
                return Find(mark, ChestOfferKind.Reroll) != null;
            }
        }
    }
}
