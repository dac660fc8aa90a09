/*
 * Checks the hub's display boards as one coroutine step. It refreshes the boards, then checks that
 * the two screens stand north of the hub origin, face north and sit under the hub root. It then
 * compares the participants and duel board text against the controller's registry, first pairing
 * and first bet book. Each result goes to Check with a message that echoes the live values. If the
 * player has a body, it moves it, aims the view and captures a screenshot.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using RoR2;
using UltimateCombatArena.Arenas;
using UltimateCombatArena.Core.Betting;
using UltimateCombatArena.Match;
using UltimateCombatArena.UI;
using UnityEngine;

namespace UltimateCombatArena.Diagnostics
{
    internal sealed partial class DevScenario
    {
        // The lobby stand: both screens in one stand on the north side of the hub, with its
        // furniture and its stone, gold and crystal parts.
        private IEnumerator CheckHubBoards(UcaMatchController c)
        {
            // Refresh first so the objects and text read below reflect the current state.
            HubBoards.RefreshNow();

            var hub = ArenaWorld.Hub;
            // A screen counts as north when its z exceeds the hub origin's z by more than
            // TeleportThreshold and its forward is within about 8 degrees of world +Z (dot above
            // 0.99); a null hub makes this false.
            bool onStand = hub != null && HubBoards.Objects.All(o => o.transform.position.z - hub.Origin.z
                > TeleportThreshold && Vector3.Dot(o.transform.forward, Vector3.forward) > 0.99f);
            Check(HubBoards.Count == 2 && hub != null && onStand &&
                  HubBoards.Objects.All(o => o.transform.IsChildOf(hub.Root.transform)) &&
                  HubBoards.Furniture.Count() == 2 && HubBoards.StandPieces >= 30,
                $"lobby stand: {HubBoards.Count} screens in one stand on the north side (north {onStand}), " +
                $"{HubBoards.Furniture.Count()} pieces of furniture, {HubBoards.StandPieces} stone, gold and crystal parts");

            // Live text: everybody is listed with their name and their live numbers.
            var participants = HubBoards.ParticipantsText;
            var embodied = c.Registry.Embodied.ToList();
            bool allListed = embodied.All(p => participants.Contains(p.Core.DisplayName));
            // Only active players with a live body need a line starting with their name plus " |"
            // and containing " / "; everyone else only needs their name somewhere in the text.
            bool formatOk = embodied.Where(p => p.Core.IsActive && p.Body)
                .All(p => participants.Split('\n').Any(l => l.StartsWith(p.Core.DisplayName + " |", StringComparison.Ordinal) && l.Contains(" / ")));
            Check(allListed && formatOk, "participants board lists everybody with health and lives:\n      " +
                participants.Replace("\n", "\n      "));

            // The duel board also shows the bets on the next duel, once they exist.
            var next = c.Duels.Match.Pairing?.Pairs.FirstOrDefault();
            // A missing pairing, or an id the registry does not resolve, yields "?".
            string a = next.HasValue ? c.Registry.Get(next.Value.A)?.Core.DisplayName ?? "?" : "?";
            string b = next.HasValue ? c.Registry.Get(next.Value.B)?.Core.DisplayName ?? "?" : "?";
            var book = c.Duels.Bets?.Books.FirstOrDefault();
            // Builds the expected text for side A: name, dollar total and bet count, with
            // invariant formatting so the digits match the board's; empty without a book.
            string stake = book != null
                ? a + " $" + book.TotalOn(book.Pair.A).ToString(CultureInfo.InvariantCulture)
                    + " (" + book.Bets.Count((Bet bb) => bb.Pick == book.Pair.A).ToString(CultureInfo.InvariantCulture) + " bets)"
                : string.Empty;
            // No pairing fails the check, while a missing book skips only the stake part.
            Check(next.HasValue && HubBoards.DuelText.StartsWith(
                      Language.GetString("UCA_BOARD_DUEL_NEXT"), StringComparison.Ordinal)
                  && HubBoards.DuelText.Contains(a) && HubBoards.DuelText.Contains(b)
                  && (book == null || HubBoards.DuelText.Contains(stake)),
                $"duel board shows the next pair and the bets on it: '{HubBoards.DuelText}' (pair {a} vs {b}, bets on A {stake})");

            // Step onto the stand, standing far enough south to get all of it in one shot.
            var body = _player.Body;
            // The second test uses Unity's object check, so a destroyed body is skipped.
            if (hub != null && body != null && body)
            {
                // Four units south of the origin and half a unit up, so both screens fit in view.
                MoveBody(body, hub.Origin + new Vector3(0f, 0.5f, -4f));
                yield return new WaitForSecondsRealtime(0.4f);
                // Looks north, tilted about 12 degrees upward (0.22 rise per unit forward).
                LookAlong(new Vector3(0f, 0.22f, 1f));
                yield return new WaitForSecondsRealtime(0.8f);
                yield return Capture("43-hub-boards");
            }
        }
    }
}
