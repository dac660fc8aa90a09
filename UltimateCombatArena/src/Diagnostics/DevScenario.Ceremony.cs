/*
 * Plays one deathmatch against five bots to its end and then follows the awards ceremony stage by
 * stage, from the match ending through the dungeon, nominations, ranking, champion, cage,
 * celebration and results, back to the lobby. CeremonyRoutine is a coroutine that waits on phase
 * changes of the authoritative UcaMatchController and, within a phase, on beat points given as
 * fractions from 0 to 1. It checks the outcome, dungeon, camera and HUD state at each stop and
 * takes a named screenshot. Every exit path sets state.Done so the holder of the ShopCheck can
 * tell the routine has finished.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HG;
using RoR2;
using UltimateCombatArena.Core.Endgame.Awards;
using UltimateCombatArena.Core.Endgame.Ceremony;
using UltimateCombatArena.Core.Endgame.Ranking;
using UltimateCombatArena.Core.Match;
using UltimateCombatArena.Core.Players;
using UltimateCombatArena.Endgame;
using UltimateCombatArena.Match;
using UltimateCombatArena.Networking;
using UltimateCombatArena.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace UltimateCombatArena.Diagnostics;

internal sealed partial class DevScenario : MonoBehaviour
{
    private IEnumerator CeremonyRoutine(ShopCheck state)
    {
        UcaMatchController? controller = null;
        // The lambda assigns controller on every poll, so controller holds the last instance it
        // saw. Only a controller with a registry in the Farming phase ends the wait.
        yield return WaitFor(() => (controller = UcaMatchController.Instance) != null && controller.Registry != null && controller.Phase == MatchPhase.Farming, 120);
        // WaitFor can return with its condition still false, so the phase is tested again before
        // anything relies on controller.
        if (controller == null || controller.Phase != MatchPhase.Farming)
        {
            Fail($"the first farm did not start (phase {controller?.Phase})");
            state.Done = true;
            yield break;
        }
        // The first human becomes _player, and the later champion, dungeon and inventory checks
        // are made against this field.
        _player = controller.Registry.Humans.FirstOrDefault();
        // Exactly five bots plus the player makes the six entrants that the places, winners and
        // moved-bodies checks expect.
        Check(_player is not null && controller.Registry.All.Count(p => p.IsBot) == CeremonyBots && UcaMatchController.DevBotsCountAsPlayers,
            $"1 player and {controller.Registry.All.Count(p => p.IsBot)} bots; bots count as real players for this check: {UcaMatchController.DevBotsCountAsPlayers}");
        // Realtime seconds, so the wait holds even if the game's time scale changes.
        yield return new WaitForSecondsRealtime(6f);
        if (_player?.Body != null)
        {
            // God mode keeps the player alive while the bots die, which is why the player is
            // expected to be champion.
            _player.Body.healthComponent.godMode = true;
        }
        var inventory = _player?.Master?.inventory;
        if (inventory != null)
        {
            // The items and equipment are given here so that the dungeon check can show they were
            // stripped. For example, 3 Syringes must read back as 3 right now and as 0 visible
            // items in the dungeon.
            inventory.GiveItemPermanent(RoR2Content.Items.Syringe, 3);
            inventory.GiveItemPermanent(RoR2Content.Items.Hoof, 2);
            var slot = inventory.activeEquipmentLocation;
            // The equipment goes into the inventory's currently active slot, passed by ref.
            inventory.SetEquipmentIndex(RoR2Content.Equipment.Fruit.equipmentIndex, ref slot);
            Check(inventory.GetItemCountPermanent(RoR2Content.Items.Syringe) == 3 && inventory.currentEquipmentIndex == RoR2Content.Equipment.Fruit.equipmentIndex,
                $"the player carries {VisibleItems(inventory)} items and the {inventory.currentEquipmentIndex} equipment before the ceremony");
        }
        // Runs while the match is still live, before any bot is killed.
        SeedLongMatch(controller);
        // Started alongside this routine and not awaited, so it runs in parallel with the checks
        // below.
        StartCoroutine(RecordCeremony());
        // the bots die on the farm (1 life): the ceremony starts on its own, their bodies are not among the survivors
        foreach (var bot in controller.Registry.All.Where(p => p.IsBot).ToList())
        {
            var body = bot.Body;
            // The second test uses Unity's overloaded bool, which also catches a destroyed body
            // that the plain null test would miss.
            if (body is null || !body)
            {
                continue;
            }
            // Any god mode is cleared before the kill.
            body.healthComponent.godMode = false;
            body.healthComponent.Suicide();
        }
        // Any finished phase ends the wait, and the check then insists on MatchEnding in
        // particular.
        yield return WaitFor(() => PhaseRules.IsMatchFinished(controller.Phase), 30);
        Check(controller.Phase == MatchPhase.MatchEnding,
            $"the bots died on the farm with 1 life: the match is over, phase {controller.Phase} (expected MatchEnding)");
        yield return new WaitForSecondsRealtime(1f);
        yield return Capture("c00-match-complete");

        // The match-ending beat shows the titles
        Check(CeremonyHud.TitleText.Length > 0, $"\"{CeremonyHud.TitleText}\" on screen");

        // The ceremony computed its fixed long-match story
        yield return WaitFor(() => controller.Ceremony is not null && controller.Phase == MatchPhase.CeremonyTransition, 40);
        var outcome = controller.Ceremony;
        Check(controller.Phase == MatchPhase.CeremonyTransition && outcome is not null,
            $"statistics frozen, the ceremony computed: phase {controller.Phase}");
        // Every check below dereferences the outcome, so a missing ceremony ends the routine here.
        if (outcome is null)
        {
            state.Done = true;
            yield break;
        }
        // The places must be exactly 1 to 6, each once. Sorted places such as 1,2,3,3,5,6 fail the
        // comparison.
        Check(outcome.Entrants.Count == 6 && outcome.Entrants.Select(e => e.Place).OrderBy(p => p).SequenceEqual(Enumerable.Range(1, 6)),
            $"places: {string.Join(", ", outcome.Entrants.OrderBy(e => e.Place).Select(e => $"{e.Place}. {e.Name} ({e.Main}+{e.Bonus})"))}");
        Check(outcome.Champion?.Id == _player!.Id, $"champion (rule {outcome.Rule}): {outcome.Champion?.Name}; the player survived");
        Check(outcome.Cage == CageDecision.Cage && outcome.Prisoner is not null && outcome.Prisoner.Id != _player!.Id,
            $"the cage: {outcome.Cage}, prisoner {outcome.Prisoner?.Name}");
        // Reads like "id -> A+B 3", winners joined by "+" and named from the outcome; a skipped
        // award reads "id -> skipped " followed by its reason.
        string AwardDescription(AwardResult a) => a.AwardId + " -> " + (a.Given
            ? string.Join("+", a.Winners.Select(w => outcome.Of(w)?.Name)) + " " + a.Value.ToString()
            : "skipped " + a.Skipped.ToString());
        Line("awards: " + string.Join("; ", outcome.Awards.Select(AwardDescription)));
        // Counts distinct winners over all presented awards. Requiring 6 means every entrant wins
        // at least one award, and at least one award must be shared between two winners.
        var differentNamed = outcome.Presented.SelectMany(a => a.Winners).Distinct().Count();
        Check(outcome.Presented.Count == LongMatchAwards.Length && differentNamed == 6
            && outcome.Presented.Any(a => a.Winners.Count == 2),
            $"the long match: {outcome.Presented.Count} nominations presented (expected {LongMatchAwards.Length}), {differentNamed} different winners, "
            + $"shared: {string.Join(", ", outcome.Presented.Where(a => a.Winners.Count > 1).Select(a => a.AwardId))}");

        // The dungeon is built, everybody really moved there, items and equipment are gone
        yield return WaitFor(() => CeremonyClient.Outcome?.Serial == outcome.Serial && DungeonWorld.Root != null && DungeonWorld.Built >= 1, 10);
        // A matching serial shows the client holds the same outcome the controller computed.
        Check(CeremonyClient.Outcome?.Serial == outcome.Serial && DungeonWorld.Root != null && DungeonWorld.Built >= 1,
            $"the ceremony reached this game and the dungeon is built (serial {CeremonyClient.Outcome?.Serial}, masters {CeremonyClient.Masters.Count})");
        // KillAtSecond serves as the timeout for the bodies to be moved into the dungeon.
        yield return WaitFor(() => controller.Phase == MatchPhase.CeremonyIntroduction && controller.CeremonyBodiesMoved >= 6, KillAtSecond);
        Check(controller.Phase == MatchPhase.CeremonyIntroduction && controller.CeremonyBodiesMoved >= 6,
            $"everybody moved into the dungeon: {controller.CeremonyBodiesMoved} bodies, phase {controller.Phase}");
        var player = _player!.Body;
        Check(player != null && DungeonWorld.Contains(player.corePosition), $"the player stands in the dungeon ({(player != null ? DungeonWorld.ToLocal(player.corePosition).ToString() : "no body")})");
        // Builds one "name count/equipment" entry per entrant for the message, using -1 and "-"
        // when the dungeon body has no inventory.
        var kept = outcome.Entrants.Select(e => (e.Name, CeremonyDirector.BodyOf(e.Id)?.inventory)).Select(x => $"{x.Name} {(x.Item2 != null ? VisibleItems(x.Item2) : -1)}/{(x.Item2 != null ? x.Item2.currentEquipmentIndex.ToString() : "-")}").ToList();
        var dungeonInventory = _player!.Master?.inventory;
        // Passes only if the player's master inventory is empty with no equipment, and no
        // entrant's dungeon body has an inventory at all.
        Check(dungeonInventory != null && VisibleItems(dungeonInventory) == 0 && dungeonInventory.currentEquipmentIndex == EquipmentIndex.None
              && outcome.Entrants.All(e => CeremonyDirector.BodyOf(e.Id)?.inventory == null),
            "nobody keeps items or equipment in the dungeon (items/equipment): " + string.Join(", ", kept));
        yield return new WaitForSecondsRealtime(0.5f);
        Check(CeremonyDirector.CameraEngaged && CeremonyDirector.AtmosphereActive && CeremonyDirector.View.Cinematic,
            $"cinematic camera {CeremonyDirector.CameraEngaged}, dungeon light {CeremonyDirector.AtmosphereActive}");

        // The walk through the dungeon, corridor to hall
        yield return WaitBeat(controller, MatchPhase.CeremonyIntroduction, 0.33);
        yield return Capture("c01-intro-corridor");
        yield return WaitBeat(controller, MatchPhase.CeremonyIntroduction, 0.53);
        yield return Capture("c02-intro-hall");
        yield return WaitBeat(controller, MatchPhase.CeremonyIntroduction, 0.68);
        yield return Capture("c03-intro-materialize");
        yield return WaitBeat(controller, MatchPhase.CeremonyIntroduction, 0.9);
        yield return Capture("c04-intro-title");

        // The nominations, one per beat, the winners named
        yield return WaitFor(() => controller.Phase == MatchPhase.AwardsPresentation, 30);
        var nominations = outcome.Presented.Count;
        if (nominations > 0)
        {
            Check(controller.Phase == MatchPhase.AwardsPresentation, $"nominations: {nominations} presented, phase {controller.Phase}");
            // Each nomination gets an equal slice of the Awards phase. With 10 nominations, length
            // is 0.1, so the title, winner and trophy shots fall at 0.03, 0.05 and 0.068. All of
            // these lie inside the first card, which is why AwardIndex is expected to be 0.
            var length = 1.0 / nominations;
            yield return WaitBeat(controller, MatchPhase.AwardsPresentation, length * 0.3);
            Check(CeremonyHud.CardName.Length > 0 && CeremonyDirector.View.AwardIndex == 0, $"the first nomination card: \"{CeremonyHud.CardName}\"");
            yield return Capture("c05-award-title");
            yield return WaitBeat(controller, MatchPhase.AwardsPresentation, length * 0.5);
            yield return Capture("c06-award-winner");
            yield return WaitBeat(controller, MatchPhase.AwardsPresentation, length * 0.68);
            yield return Capture("c07-award-trophy");
        }
        else
        {
            // With no nominations presented, the three award screenshots are skipped.
            Line("no nomination had a winner in this short match");
        }
        yield return WaitFor(() => controller.Phase == MatchPhase.FinalRanking, 120);
        yield return WaitBeat(controller, MatchPhase.FinalRanking, 0.9);
        Check(CeremonyHud.RankingVisible, "the final ranking is on screen");
        yield return Capture("c08-ranking");

        // The champion named, the door and the relic
        yield return WaitFor(() => controller.Phase == MatchPhase.ChampionReveal, 30);
        yield return WaitBeat(controller, MatchPhase.ChampionReveal, 0.33);
        yield return Capture("c09-champion-door");
        yield return WaitBeat(controller, MatchPhase.ChampionReveal, 0.62);
        yield return Capture("c10-champion-relic");
        yield return WaitBeat(controller, MatchPhase.ChampionReveal, 0.85);
        Check(CeremonyHud.TitleText.Length > 0, $"champion title: \"{CeremonyHud.TitleText}\"");
        yield return Capture("c11-champion-title");

        // Name plates over the players, the cage comes down on the last place
        yield return WaitFor(() => controller.Phase == MatchPhase.PodiumPresentation, 30);
        yield return WaitBeat(controller, MatchPhase.PodiumPresentation, 0.3);
        Check(CeremonyHud.PlatesVisible >= 3, $"name plates over the players: {CeremonyHud.PlatesVisible}");
        yield return Capture("c12-podium");
        yield return WaitBeat(controller, MatchPhase.PodiumPresentation, 0.95);
        // The scene is kept in a variable because the cage-open check later reuses it.
        var dungeon = DungeonWorld.Scene;
        var prisoner = outcome.Prisoner is null ? null : CeremonyDirector.BodyOf(outcome.Prisoner.Id);
        var cagePosition = DungeonWorld.ToWorld(DungeonLayout.Cage);
        // The cage counts as lowered when its local height is under 1.5. The prisoner counts as
        // under it when within 2.5 m horizontally, with both heights set to 0. The message reports
        // the full 3D distance, so it can exceed 2.5 even when the check passes.
        Check(dungeon != null && dungeon!.Cage != null && dungeon.Cage.localPosition.y < 1.5f
              && prisoner != null && Vector3.Distance(new Vector3(prisoner.footPosition.x, 0, prisoner.footPosition.z), new Vector3(cagePosition.x, 0, cagePosition.z)) < 2.5f,
            $"the cage came down on the last place (cage y {(dungeon?.Cage != null ? dungeon.Cage.localPosition.y : -1f):0.0}, prisoner at "
            + $"{(prisoner != null ? Vector3.Distance(prisoner.footPosition, cagePosition) : -1f):0.0} m from the cage)");
        Check(CeremonyHud.TitleText.Length > 0, $"last place title: \"{CeremonyHud.TitleText}\"");
        yield return Capture("c13-cage");

        // The celebration on his own body
        yield return WaitFor(() => controller.Phase == MatchPhase.Celebration, 30);
        yield return new WaitForSecondsRealtime(1.5f);
        // In the celebration the cinematic camera must have let go, so the player's own camera is
        // back.
        Check(controller.Phase == MatchPhase.Celebration && !CeremonyDirector.CameraEngaged,
            $"celebration: the camera is the player's again (phase {controller.Phase})");
        yield return Capture("c14-celebration");

        // The host releases the prisoner, the cage opens, then results, then return
        UcaClient.Send(ClientRequestType.CeremonyHostAction, "release");
        // The client flag is awaited first, then a short realtime pause passes before the
        // dungeon's own door flag is checked and captured.
        yield return WaitFor(() => CeremonyClient.CageOpened, 5);
        yield return new WaitForSecondsRealtime(1.6f);
        Check(CeremonyClient.CageOpened && dungeon != null && dungeon!.CageOpened, "the host released the prisoner: the cage door is open");
        yield return Capture("c15-cage-open");
        UcaClient.Send(ClientRequestType.CeremonyHostAction, "results");
        yield return WaitFor(() => controller.Phase == MatchPhase.FinalResults, 5);
        yield return new WaitForSecondsRealtime(1f);
        Check(controller.Phase == MatchPhase.FinalResults && FinalResultsPanel.Visible,
            $"the host ended the celebration: final results on screen ({controller.Phase})");
        // The array position is the tab index passed to SelectTab, so the order must follow the
        // panel's tabs. The screenshots are named c16-results-1-overview through
        // c16-results-7-duels.
        string[] Tabs = ["overview", "combat", "farming", "economy", "items", "awards", "duels"];
        for (var i = 0; i < Tabs.Length; i++)
        {
            FinalResultsPanel.SelectTab(i);
            yield return new WaitForSecondsRealtime(0.4f);
            Check(FinalResultsPanel.Tab == i && FinalResultsPanel.Rows > 0, $"results tab {Tabs[i]}: {FinalResultsPanel.Rows} rows");
            yield return Capture($"c16-results-{i + 1}-{Tabs[i]}");
        }
        // From here the client's view of the phase is followed rather than the controller's.
        yield return WaitFor(() => ClientMatchState.Phase == MatchPhase.ReturnToLobby, 60);
        // Waiting for the curtain to pass 0.45, then requiring it below 0.95, captures the results
        // mid-fade.
        yield return WaitFor(() => CeremonyHud.CurtainAlpha >= 0.45f, 5);
        Check(ClientMatchState.Phase == MatchPhase.ReturnToLobby && FinalResultsPanel.Visible && CeremonyHud.CurtainAlpha < 0.95f,
            $"return to the lobby: the results stay on screen under the fading curtain ({CeremonyHud.CurtainAlpha:0.00})");
        yield return Capture("c17-return-fade");
        yield return WaitFor(() => ClientMatchState.Phase != MatchPhase.ReturnToLobby, 10);
        // The curtain's alpha at the moment the phase leaves ReturnToLobby, which must already be
        // fully black.
        var curtainAtPhaseChange = CeremonyHud.CurtainAlpha;

        // Black until the lobby is there, then the curtain is gone and the lobby stands ready
        var floorUntilLobbyUp = curtainAtPhaseChange;
        // A 40-second unscaled deadline bounds the wait for the run to end and the pre-game
        // controller to appear.
        var lobbyDue = Time.unscaledTime + 40f;
        while ((Run.instance || !PreGameController.instance) && Time.unscaledTime < lobbyDue)
        {
            // Tracks the lowest alpha seen on any frame of the wait. A single frame under 0.99
            // fails the black-screen check.
            floorUntilLobbyUp = Mathf.Min(floorUntilLobbyUp, CeremonyHud.CurtainAlpha);
            yield return null;
        }
        Check(curtainAtPhaseChange >= 0.99f && floorUntilLobbyUp >= 0.99f,
            $"black from the end of the ceremony until the lobby is there (at the end {curtainAtPhaseChange:0.00}, lowest {floorUntilLobbyUp:0.00})");
        // Once the lobby exists, the curtain must fall all the way to 0.
        yield return WaitFor(() => CeremonyHud.CurtainAlpha <= 0f, 6);
        Check(CeremonyHud.CurtainAlpha <= 0f, "in the lobby the curtain lifted smoothly");
        yield return Capture("c18-lobby");
        // The final state check also reports the sound, shot and flight counters for the whole
        // ceremony.
        Check(!Run.instance && PreGameController.instance && DungeonWorld.Root == null
              && !CeremonyDirector.CameraEngaged && !CeremonyDirector.AtmosphereActive,
            $"after the ceremony: back in the lobby, the dungeon removed ({DungeonWorld.Root == null}), camera and light restored; "
            + $"{CeremonyDirector.Cues} sounds, {CeremonyDirector.Shots} camera shots, {CeremonyDirector.Flights} camera flights");
        AnalyseCeremony();
        // Reached only when every stage above has run, unlike the early exits.
        state.Done = true;
    }
}
