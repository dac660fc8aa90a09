/*
 * Drives the opening lobby from the player's side and checks it in one coroutine: find the first
 * human, confirm the lobby state on host and client, open the shop, buy each chest type in
 * ShopOrder, reroll, provoke refusals and pick options. Each request records the chest log's count
 * first, waits for the log to grow, then passes that mark and the expected kind to Find to get the
 * host's answer. Gold, reroll tokens, display counters and cursor openers are read before the work
 * and compared afterwards. The lunar offer is left unanswered until the ready key ends the lobby,
 * and state.Done is set on both exits so the caller knows the routine has finished.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using BepInEx;
using UltimateCombatArena.Arenas;
using UltimateCombatArena.Chests;
using UltimateCombatArena.Compatibility;
using UltimateCombatArena.Core.Chests;
using UltimateCombatArena.Core.Economy;
using UltimateCombatArena.Core.Match;
using UltimateCombatArena.Match;
using UltimateCombatArena.Networking;
using UltimateCombatArena.UI;
using RoR2;
using RoR2.Stats;
using RoR2.UI;
using UnityEngine;

namespace UltimateCombatArena.Diagnostics
{
    internal sealed partial class DevScenario : MonoBehaviour
    {
        // ----------------------------------------------------------------- chests opened as seen through the menu

        /// <summary>
        /// Opens every chest type through the shop menu and checks each
        /// answer: three different options, the cards shown once the reels
        /// stop, a reroll for the first two chest types (one token each),
        /// the large chest's refusals once the tokens are gone (raw reroll
        /// request, second chest while choosing), the picked items in the
        /// inventory. The lunar chest is left open. Then ready is pressed
        /// with the ready key and the host closes the lunar offer with
        /// option 1.
        /// </summary>
        [SuppressMessage("Correctness", "UNT0032", Justification = "Diagnostics-only object, intentionally permanent for the capture.")]
        [SuppressMessage("Correctness", "UNT0018", Justification = "Dev-only state machine; blocking waits are part of the capture scenario.")]
        IEnumerator OpeningLobbyRoutine(ShopCheck state)
        {
            UcaMatchController controller = UcaMatchController.Instance;
            // _player may be null when the registry has no humans; the checks below still run and
            // report the missing body, and the routine stops before any purchase.
            _player = controller.Registry.Humans.FirstOrDefault();

            // The opening lobby: the player waits in the hub.
            yield return new WaitForSecondsRealtime(2.0f);
            // The body may already be null here, so the hub check and its message both guard
            // against it.
            CharacterBody body = _player?.Body;
            Check(
                controller.Phase == MatchPhase.Preparation && controller.Round == 0,
                $"opening lobby before round 1 (phase {controller.Phase}, round {controller.Round})");
            Check(
                body != null && ArenaWorld.IsInHub(body.footPosition),
                $"player in the hub at {(body != null ? body.footPosition.ToString() : "no body")} (hub centre {ArenaWorld.Hub?.Origin})");
            Check(
                ClientMatchState.Phase == MatchPhase.Preparation
                && ClientMatchState.ParticipantCount == 1
                && ClientMatchState.ReadyCount == 0,
                $"client sees the lobby: phase {ClientMatchState.Phase}, ready {ClientMatchState.ReadyCount}/{ClientMatchState.ParticipantCount}");

            if (_player != null && body != null)
            {
                yield return LateBodyCheck(
                    controller,
                    "lobby",
                    candidate => candidate != null && ArenaWorld.IsInHub(candidate.footPosition));

                yield return MoveRetryCheck(controller);
                // The body is read again because the late-body and move-retry checks may leave the
                // player with a different body object than the one read earlier.
                body = _player.Body;
            }

            if (_player == null || body == null)
            {
                state.Done = true;
                yield break;
            }

            // God mode keeps damage from killing the body during the long realtime waits of the
            // shop sequence.
            body.healthComponent.godMode = true;
            Check(ShopMenu.HintVisible, "lobby banner with the shop key is shown");
            string readyKeyHint = $"[{ShopMenu.ReadyKey}]";
            yield return new WaitForSecondsRealtime(0.3f);

            // The lobby banner: the shop hints the ready key instead of a
            // ready button.
            Check(
                ShopMenu.HintText.Contains(readyKeyHint),
                $"0.15.0: the lobby banner names the ready key {readyKeyHint}: '{ShopMenu.HintText}'");
            yield return Capture("01-hub");
            yield return BarrierCheck(body, ArenaWorld.Hub, ArenaWorld.HubTemplate, "lobby", "01b-hub-barrier");
            yield return RunTimerAndScoreboardCheck("lobby");

            // Enough gold for one chest of every type.
            Dictionary<ChestType, int> expected = ShopOrder.ToDictionary(type => type, type => ClientChestView.GetOffer(type)?.Price ?? 0);
            Check(
                expected.Values.All(cost => cost > 0),
                "prices shown in the menu: " + string.Join(", ", expected.Select(pair => $"{pair.Key} {pair.Value}")));

            long total = expected.Values.Sum();
            // Exactly the sum of all prices is credited; for two chests costing 25 and 50, 75 is
            // added, and spending it all must bring the ledger back to goldBefore minus 75.
            controller.Rewards.Ledger.Credit(_player.Id, total, GoldReason.DevBonus, "devscenario:shop");
            // The credit goes to the ledger; SyncMoney is called so the master's money, which the
            // final gold check compares with the ledger, reflects it.
            controller.Rewards.SyncMoney(_player);
            long goldBefore = controller.Rewards.Ledger.GetBalance(_player.Id);

            int cursorOpenersBefore = CursorOpeners();
            ShopMenu.Open();
            yield return new WaitForSecondsRealtime(1.0f);
            // Opening the menu must add exactly one cursor opener; the final check expects the
            // count back at this value once the menu closes.
            Check(
                ShopMenu.IsOpen && CursorOpeners() == cursorOpenersBefore + 1,
                $"shop menu open with the mouse cursor (cursor openers {cursorOpenersBefore} -> {CursorOpeners()})");
            yield return Capture("02-shop-chests");

            // The bets tab of the same menu; nothing is staked here.
            yield return new WaitForSecondsRealtime(0.4f);
            ShopMenu.ShowBetsTab(true);
            yield return new WaitForSecondsRealtime(0.4f);
            yield return Capture("03-shop-bets");
            ShopMenu.ShowBetsTab(false);
            yield return new WaitForSecondsRealtime(0.4f);

            var offers = new List<ChestOfferMessage>();
            var picked = new List<KeyValuePair<string, DropCategory>>();
            // These counters are snapshots, so only the changes caused by this scenario are
            // checked later.
            int requestsBefore = ShopMenu.RequestsSent;
            int shownBefore = ChestOpening.ShownCount;
            int rerollsBefore = ChestOpening.RerollsShown;
            int withoutIconBefore = ChestOpening.RevealsWithoutIcon;

            // The tokens of the match setting; the first two chests spend
            // one each.
            int initialTokens = ClientMatchState.RerollTokens;
            // Two tokens are needed: the Small and Medium chests each spend one (2 to 1, then 1
            // to 0), which leaves none for the Large chest's refusal checks.
            Check(initialTokens == 2,
                $"reroll tokens at match start: {initialTokens} (setting chests.rerollTokensStart = 2)");

            ChestOfferMessage lunarOffer = null;
            for (int index = 0; index < ShopOrder.Length; index++)
            {
                ChestType type = ShopOrder[index];
                int before = ClientChestLog.All.Count;
                bool accepted = ShopMenu.Buy(type);
                // The five-second timeout does not fail by itself; a missing answer shows up as a
                // null result below.
                yield return WaitFor(() => ClientChestLog.All.Count > before, 5.0f);

                ChestOfferMessage result = Find(before, ChestOfferKind.Purchase);
                // A failed purchase is reported and skipped, so it is not added to offers and the
                // opened-chest count and gold checks at the end also fail.
                if (!accepted || result == null || !result.Success)
                {
                    Fail($"{type} chest: not opened (request sent: {accepted}, answer: {(result == null ? "none" : ((PurchaseFailure)result.Failure).ToString())})");
                    continue;
                }

                offers.Add(result);
                List<string> options = result.Options.Select(option => option.Key).ToList();
                Check(
                    options.Count == 3 && options.Distinct().Count() == 3,
                    $"{type}: 3 different options: {string.Join(", ", result.Options.Select(option => option.Key))}");

                // The reels spin to the offer's item; the cards show when
                // they stop.
                if (type == ChestType.Small)
                {
                    yield return new WaitForSecondsRealtime(1.2f);
                    yield return Capture("04-reels-spin");
                }

                // The cards only appear once the reels stop; the check also requires the shown
                // offer to be this purchase, not a stale one.
                yield return WaitFor(() => ChestOpening.IsChoosing, 9.0f);
                Check(
                    ChestOpening.IsChoosing && ChestOpening.CurrentOfferId == result.OfferId,
                    $"{type}: reels stopped, cards shown");
                if (type == ChestType.Small)
                {
                    yield return Capture("05-choice");
                }

                // The reroll button, end to end: a reroll request while
                // choosing, the host's resolved offer back, the token gone.
                if (type == ChestType.Small || type == ChestType.Medium)
                {
                    int tokensBefore = ClientMatchState.RerollTokens;
                    int mark = ClientChestLog.All.Count;
                    // Reroll goes through the client's own token gate; the host's answer must
                    // report one reroll on this offer and one token fewer.
                    bool rerolled = ChestOpening.Reroll();
                    yield return WaitFor(() => ClientChestLog.All.Count > mark, 5.0f);

                    ChestOfferMessage reroll = Find(mark, ChestOfferKind.Reroll);
                    Check(
                        rerolled && reroll != null && reroll.Success && reroll.Rerolls == 1
                        && reroll.Tokens == tokensBefore - 1 && reroll.Options.Count == 3,
                        $"{type}: reroll {(reroll != null && reroll.Success ? "done" : "FAILED")}, tokens {tokensBefore} -> {reroll?.Tokens}, new options: {(reroll == null ? "-" : string.Join(", ", reroll.Options.Select(option => option.Key)))}");

                    // The rerolled offer spins again, so the routine waits for the cards before
                    // picking.
                    yield return WaitFor(() => ChestOpening.IsChoosing, 9.0f);
                    if (type == ChestType.Medium)
                    {
                        yield return Capture("06-after-reroll");
                    }
                }

                // The reroll refusals on the large chest: with no token left
                // the button does nothing; a reroll request goes over the
                // wire raw (no local gate) and the host refuses it; a second
                // chest while choosing is refused too.
                if (type == ChestType.Large)
                {
                    Check(
                        ClientMatchState.RerollTokens == 0 && !ChestOpening.Reroll(),
                        $"no tokens left ({ClientMatchState.RerollTokens}): the reroll button does nothing");

                    int mark = ClientChestLog.All.Count;
                    // The request is sent straight through UcaClient, bypassing the local gate, so
                    // the host's own token check is what produces the NoTokens answer.
                    UcaClient.Send(ClientRequestType.RerollChest, result.OfferId.ToString(CultureInfo.InvariantCulture));
                    yield return WaitFor(() => ClientChestLog.All.Count > mark, 5.0f);
                    ChestOfferMessage refusal = Find(mark, ChestOfferKind.Reroll);
                    Check(
                        refusal != null && !refusal.Success && (OfferActionFailure)refusal.Failure == OfferActionFailure.NoTokens,
                        $"raw reroll without tokens refused by the host: {(refusal == null ? "no answer" : ((OfferActionFailure)refusal.Failure).ToString())}");
                    yield return Capture("07-choice-large");

                    mark = ClientChestLog.All.Count;
                    // The Large offer is still open, so a second purchase must come back as
                    // ChoicePending.
                    UcaClient.Send(ClientRequestType.BuyChest, ChestType.Small.ToString());
                    yield return WaitFor(() => ClientChestLog.All.Count > mark, 5.0f);
                    ChestOfferMessage second = Find(mark, ChestOfferKind.Purchase);
                    Check(
                        second != null && !second.Success && (PurchaseFailure)second.Failure == PurchaseFailure.ChoicePending,
                        $"second chest while choosing refused: {(second == null ? "no answer" : ((PurchaseFailure)second.Failure).ToString())}");
                    // The Large offer must still be in the choosing state after both refusals
                    // before it is picked.
                    yield return WaitFor(() => ChestOpening.IsChoosing, 3.0f);
                }

                // The lunar chest is left open, nothing gets picked.
                if (type == ChestType.Lunar)
                {
                    lunarOffer = result;
                    // Breaking here ends all purchases, so Lunar has to be last in ShopOrder or
                    // the opened-chest count and the picked-item count both fall short.
                    break;
                }

                // The choice cycles by position: index 0 takes option 1, index 1 option 2, index 2
                // option 3, index 3 option 1 again.
                int choice = index % 3;
                int pickMark = ClientChestLog.All.Count;
                // The keys are captured before Pick so the host's answer can be compared with what
                // the client showed; choice is checked against the answer's option count before
                // indexing.
                IReadOnlyList<string> keys = ChestOpening.CurrentOptionKeys;
                bool sent = ChestOpening.Pick(choice);
                yield return WaitFor(() => ClientChestLog.All.Count > pickMark, 5.0f);

                ChestOfferMessage chosen = Find(pickMark, ChestOfferKind.Picked);
                bool matches = sent && chosen != null && chosen.Success
                    && chosen.PickedIndex == choice
                    && choice < chosen.Options.Count
                    && chosen.Options[choice].Key == keys[choice];
                Check(
                    matches,
                    $"{type}: took option {choice + 1} = {(matches ? chosen.Options[choice].Key : "FAILED")}");
                if (matches)
                {
                    picked.Add(new KeyValuePair<string, DropCategory>(chosen.Options[choice].Key, (DropCategory)chosen.Options[choice].Value));
                }

                if (type == ChestType.Small)
                {
                    yield return new WaitForSecondsRealtime(0.25f);
                    yield return Capture("05b-picked");
                }

                // The offer must close and a short pause must pass before the next purchase;
                // otherwise the host would still see a chest being chosen and answer
                // ChoicePending.
                yield return WaitFor(() => !ChestOpening.IsChoosing, 5.0f);
                yield return new WaitForSecondsRealtime(0.4f);
            }

            Check(
                offers.Count == ShopOrder.Length,
                $"chests opened through the menu: {offers.Count}/{ShopOrder.Length}");

            // Only purchase answers are summed; reroll answers are not in offers, so any gold
            // taken by a reroll would make the ledger disagree with this sum.
            long spent = offers.Sum(offer => offer?.Price ?? 0);
            long after = controller.Rewards.Ledger.GetBalance(_player.Id);
            // The ledger, the sum of purchase costs and the master's money must all agree; the
            // money is compared as uint because that is its type.
            Check(
                spent == total && after == goldBefore - spent && _player.Master.money == (uint)after,
                $"gold {goldBefore} - {spent} = ledger {after}, HUD money {_player.Master?.money} (rerolls cost no gold)");
            // Exactly one opening per chest type, two reroll animations (Small and Medium) and
            // one menu purchase request per type; the raw sends above go through UcaClient and do
            // not count as menu requests.
            Check(
                ChestOpening.ShownCount - shownBefore == ShopOrder.Length
                && ChestOpening.RerollsShown - rerollsBefore == 2
                && ShopMenu.RequestsSent - requestsBefore == ShopOrder.Length,
                $"openings shown: {ChestOpening.ShownCount - shownBefore}, rerolls shown: {ChestOpening.RerollsShown - rerollsBefore}, menu purchase requests: {ShopMenu.RequestsSent - requestsBefore}");
            Check(
                ChestOpening.RevealsWithoutIcon == withoutIconBefore,
                $"every reel stopped on an item with its icon (without icon: {ChestOpening.RevealsWithoutIcon - withoutIconBefore}; icons cached: {PickupIcons.LoadedCount})");

            Check(
                lunarOffer != null && ChestOpening.IsChoosing,
                "lunar chest left open (no choice made)");

            // The shop's footer names the ready key; ready is no longer a
            // menu button. The lunar chest is still held while ready is
            // pressed.
            Check(
                !ShopMenu.HasReadyButton
                && ShopMenu.ReadyLineText.Contains($"[{ShopMenu.ReadyKey}]"),
                $"0.15.0: the shop has no ready button, its footer names the ready key: '{ShopMenu.ReadyLineText}'");
            int readyBefore = ShopMenu.ReadyRequests;
            // The remaining lobby time is aged by the realtime elapsed since the client received
            // it; 60 s received 5 s ago gives 55 s, which must exceed 10 s for the early end to be
            // credited to ready.
            float remainingBefore = ClientMatchState.Remaining - (Time.unscaledTime - ClientMatchState.ReceivedAt);
            // The mark is taken before ready so the host's automatic close of the lunar offer is
            // found after it.
            int autoMark = ClientChestLog.All.Count;
            // The host closes the unanswered lunar offer by itself; the
            // offer is counted into the inventory check like a picked item.
            ShopMenu.ToggleReady();
            yield return WaitFor(() => controller.Phase != MatchPhase.Preparation, 5.0f);

            Check(
                controller.Phase != MatchPhase.Preparation && remainingBefore > 10f,
                $"ready ended the lobby early ({remainingBefore:0} s were left): phase now {controller.Phase}");
            Check(
                ShopMenu.ReadyRequests == readyBefore + 1,
                $"the ready key path sent one ready request ({ShopMenu.ReadyRequests - readyBefore})");

            yield return WaitFor(() => ClientChestLog.All.Count > autoMark, 3.0f);
            ChestOfferMessage auto = Find(autoMark, ChestOfferKind.Picked);
            // A host-made close carries RequestId 0 because no client request triggered it; it
            // must name the lunar offer and option 1, which is index 0.
            bool closedOut = lunarOffer != null && auto != null && auto.Success
                && auto.RequestId == 0 && auto.OfferId == lunarOffer.OfferId
                && auto.PickedIndex == 0;
            Check(
                closedOut,
                $"unchosen lunar chest closed by the host with option 1: {(closedOut ? auto.Options[0].Key : "FAILED")}");
            if (closedOut)
            {
                // The auto-picked lunar item is added so that picked can reach the full ShopOrder
                // length, one per chest type.
                picked.Add(new KeyValuePair<string, DropCategory>(auto.Options[0].Key, (DropCategory)auto.Options[0].Value));
            }

            // Every picked key must be in the inventory; missing keys are listed in the message.
            List<string> missing = picked
                .Where(pick => !Owns(_player.Master.inventory, pick, picked))
                .Select(pick => pick.Key)
                .ToList();
            Check(
                picked.Count == ShopOrder.Length && missing.Count == 0,
                $"chosen items are in the inventory: {string.Join(", ", picked.Select(pick => pick.Key))}{(missing.Count == 0 ? string.Empty : "; missing: " + string.Join(", ", missing))}");

            // Leaving the lobby must close the menu by itself and release its cursor opener,
            // bringing the count back to the value before Open.
            yield return WaitFor(() => !ShopMenu.IsOpen, 3.0f);
            Check(
                !ShopMenu.IsOpen && CursorOpeners() == cursorOpenersBefore,
                $"the menu closed itself when the lobby ended (cursor openers {CursorOpeners()})");

            // Done is only set after the last check, so the caller does not move on while checks
            // are still pending.
            state.Done = true;
        }
    }
}
