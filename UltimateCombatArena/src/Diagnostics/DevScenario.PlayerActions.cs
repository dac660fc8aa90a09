/*
 * Drives the game like a player and writes a pass/fail report through the Check, Fail and Line
 * helpers that feed the shared _report. CheckTrainingDummy hits the lobby dummy directly, then
 * reads back its health, gold, statistics, meter and position. SkipIntroLikeAPlayer gets past the
 * intro cutscene, BuilderLayoutCheck walks the match settings tabs, and RunTimerAndScoreboardCheck
 * samples the paused stopwatch and the blocked scoreboard. CheckSentHome and WatchFarm follow
 * farmers during a round. Every UI action goes through Click, which scrolls, raycasts and clicks
 * like a mouse and counts each click that would have missed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HGCSharpUtils;
using RoR2;
using RoR2.UI;
using UltimateCombatArena.Arenas;
using UltimateCombatArena.Compatibility;
using UltimateCombatArena.Core.Configuration;
using UltimateCombatArena.Core.Endgame.Statistics;
using UltimateCombatArena.Core.Arenas;
using UltimateCombatArena.Core.Match;
using UltimateCombatArena.Match;
using UltimateCombatArena.Networking;
using UltimateCombatArena.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using RoR2UI = RoR2.UI;

namespace UltimateCombatArena.Diagnostics
{
    internal sealed partial class DevScenario : MonoBehaviour
    {
        /// <summary>
        /// Indents each detail line by two spaces so it sits under the pass/fail entry it belongs
        /// to.
        /// </summary>
        private void Line(string text) => _report.AppendLine("  " + text);

        /// <summary>
        /// Logs the transition before overwriting _step, so the log shows both the old and the new
        /// step; resetting _stepTime restarts the clock that measures time spent in the new step.
        /// </summary>
        private void Next(Step step)
        {
            Log.Info($"[DevScenario] {_step} -> {step}");
            _step = step;
            _stepTime = 0f;
        }

        /// <summary>
        /// Logs the command first so a command that breaks the game still shows up in the log, then
        /// submits it to the game console as the local console, with no user attached.
        /// </summary>
        private static void Submit(string command)
        {
            Log.Info("[DevScenario] > " + command);
            RoR2.Console.instance.SubmitCmd(null, command, false);
        }

        /// <summary>
        /// Waits up to 5 s for both the host's dummy body and the client's board object, then gives
        /// up with a single Fail if the hub, dummy, player body or master is missing. Every later
        /// check reads counters snapshotted before the hits, so only this run's changes are judged.
        /// </summary>
        private IEnumerator CheckTrainingDummy(UcaMatchController c)
        {
            ArenaInstance hub = ArenaWorld.Hub;
            yield return WaitFor(() => c.Dummy.Body != null && HubBoards.DummyObject != null, 5f);
            CharacterBody dummy = c.Dummy.Body;
            CharacterBody player = _player?.Body;
            // The `!player` test catches a body that is already destroyed on the Unity side even
            // though the C# reference is not null.
            if (hub == null || dummy == null || player == null || !player || _player.Master == null)
            {
                Fail("training dummy: no dummy in the lobby (spawned " + c.Dummy.Spawned
                    + ", client sees " + (HubBoards.DummyObject != null ? "it" : "nothing") + ")");
                yield break;
            }
            var spot = TrainingDummy.SpotOf(hub);
            Check(ArenaWorld.IsInHub(dummy.corePosition) && dummy.corePosition.z < hub.Origin.z
                & dummy.teamComponent.teamIndex == TeamIndex.Monster
                & HubBoards.DummyObject == dummy.gameObject
                & dummy.GetDisplayName() == Language.GetString("UCA_DUMMY_NAME"),
                $"training dummy: '{dummy.GetDisplayName()}' ({dummy.name}) stands on the south side of the lobby, "
                + $"{HubLayout.Horizontal(new Vec3(spot.x, 0, spot.z), new Vec3(dummy.footPosition.x, 0, dummy.footPosition.z)):0.0} m from its "
                + "spot, every client finds it");

            // Twenty hits and one of three times its health: it takes them and stays up.
            HealthComponent health = dummy.healthComponent;
            Inventory inventory = _player.Master.inventory;
            ItemIndex crown = ItemCatalog.FindItemIndex("GoldOnHit");
            // A value of -1 means the catalog has no such item, so the crowns are neither given
            // nor removed, and the gold check below then skips its blocked-money clause.
            if ((int)crown != -1) inventory.GiveItemPermanent(crown, 5);
            uint moneyBefore = _player.Master.money;
            long ledgerBefore = c.Rewards?.Ledger.GetBalance(_player.Id) ?? 0;
            double statBefore = c.Stats?.Recorder.Get(_player.Id, StatKind.DamageDealt) ?? 0;
            int metered = HubBoards.DummyHits;
            long blockedBefore = DummyGuard.BlockedMoney;
            // Full combined health is read once before any hit; both the 30% opening hit and the
            // 3x final hit are derived from it. With 1,000,000 health that is 300,000 first and
            // then 3,000,000.
            float full = health.fullCombinedHealth;
            // The first hit is a 30% crit and the other 19 are 50 each; OnHitEnemy is raised by
            // hand after each hit so on-hit items such as the crowns proc as they would from a
            // real attack.
            for (int i = 0; i < 20; i++)
            {
                var hit = new DamageInfo
                {
                    attacker = player.gameObject, inflictor = player.gameObject,
                    damage = i == 0 ? full * 0.3f : 50f, crit = i == 0,
                    position = dummy.corePosition, procCoefficient = 1f,
                    damageColorIndex = DamageColorIndex.Default, damageType = DamageType.Generic,
                };
                health.TakeDamage(hit);
                GlobalEventManager.instance.OnHitEnemy(hit, dummy.gameObject);
            }
            // Procs are turned off for the overkill hit, so only survival is tested here, not
            // gold.
            health.TakeDamage(new DamageInfo
            {
                attacker = player.gameObject, inflictor = player.gameObject, damage = full * 3f,
                position = dummy.corePosition, procCoefficient = 0f,
            });
            // Survival is taken right after the hits, before the wait, so a later refill cannot
            // hide a death.
            bool survived = health.alive && health.health >= 1f;
            yield return new WaitForSecondsRealtime(0.6f);
            // Reconciling runs after the wait and before the ledger is read, so any gold the game
            // paid outside the ledger would already show as a change.
            c.Rewards?.ReconcileExternalMoney();
            if ((int)crown != -1) inventory.RemoveItemPermanent(crown, 5);
            long ledgerAfter = c.Rewards?.Ledger.GetBalance(_player.Id) ?? 0;
            double statAfter = c.Stats?.Recorder.Get(_player.Id, StatKind.DamageDealt) ?? 0;
            // The 990000 floor confirms that the dummy's huge health pool is in place, not just
            // that it survived.
            Check(survived && health.alive && c.Dummy.Spawned == 1 && full >= 990000f,
                $"training dummy: 20 hits and one of 3x its health ({full * 3:0}) leave it alive "
                + $"({health.health:0} / {health.fullHealth:0} health)");
            // The Brittle Crowns' gold on hit must not reach the player.
            Check(_player.Master.money == moneyBefore && ledgerAfter == ledgerBefore
                & ((int)crown == -1 || DummyGuard.BlockedMoney > blockedBefore),
                $"training dummy: 20 hits with 5 Brittle Crowns pay no gold (money {moneyBefore} -> {_player.Master.money}, "
                + $"ledger {ledgerBefore} -> {ledgerAfter}, "
                + $"gold not paid {DummyGuard.BlockedMoney - blockedBefore})");
            Check(statAfter == statBefore,
                $"training dummy: its damage counts for no statistic (damage dealt {statBefore:0} -> {statAfter:0})");
            ModelLocator model = dummy.modelLocator;
            Check(model != null && model && Mathf.Abs(model.modelScale - 0.35f) < 0.01f,
                $"training dummy: a small golem below its screen (model scale "
                + $"{(model != null ? model.modelScale : 0f):0.00} of {0.35f:0.00})");
            MeterReading reading = HubBoards.DummyReadingOf(_player.Core.DisplayName);
            // Requires at least 75% of the opening hit in the meter's series total; with 1,000,000
            // health that is 0.3 × 0.75 = 225,000.
            Check(HubBoards.DummyHits - metered >= 20
                & reading.SeriesHits >= 20 & reading.SeriesTotal >= full * 0.3f * 0.75f,
                $"training dummy: its meter counted {reading.SeriesHits} hits of the "
                + $"player, {reading.SeriesTotal:0} damage, "
                + $"{reading.PerSecond:0} per second; screen: '{HubBoards.DummyText}'");

            // Pushed away, it goes back.
            int putBack = c.Dummy.PutBack;
            // Moves the dummy 4 m along x and 0.5 m up; after 0.6 s the put-back counter must have
            // risen and the feet must be back within the stray limit.
            MoveBody(dummy, spot + new Vector3(4f, 0.5f, 0f));
            yield return new WaitForSecondsRealtime(0.6f);
            Check(c.Dummy.PutBack > putBack && !HubLayout.DummyStrayed(new Vec3(spot.x, spot.y, spot.z),
                new Vec3(dummy.footPosition.x, dummy.footPosition.y, dummy.footPosition.z)),
                $"training dummy: pushed 4 m away it is put back on its spot (put back {c.Dummy.PutBack - putBack}x)");
            // Waits up to 4 s for a full refill, then also requires that a refill was counted.
            yield return WaitFor(() => health.health >= health.fullHealth, 4f);
            Check(health.health >= health.fullHealth && c.Dummy.Refills > 0,
                "training dummy: 2 s after the last hit its health is full again "
                + $"({health.health:0} / {health.fullHealth:0})");

            // Nobody else's turrets or drones may hit it.
            int hitsBefore = c.Dummy.Hits;
            // No one attacks for 3 s; any rise in the hit counter can only come from other sources
            // such as helpers.
            yield return new WaitForSecondsRealtime(3f);
            Check(c.Dummy.Hits == hitsBefore,
                $"training dummy: nobody else's turrets or drones hit it in 3 s ({c.Dummy.Hits - hitsBefore} hits; "
                + $"helpers kept off it {DummyGuard.IgnoredByHelpers}x so far)");

            // And one look at it at rest, while its meter carries the player's numbers.
            MoveBody(player, hub.Origin + new Vector3(2f, 0.5f, -6f));
            yield return new WaitForSecondsRealtime(0.4f);
            LookAlong(new Vector3(-0.1f, 0.12f, -1f));
            yield return new WaitForSecondsRealtime(0.8f);
            yield return Capture("44-training-dummy");
        }

        /// <summary>
        /// Runs every frame but acts only in the intro scene and at most once every 3 s, so
        /// repeated tries do not flood the log.
        /// </summary>
        private void SkipIntroLikeAPlayer()
        {
            if (SceneManager.GetActiveScene().name != "intro") return;
            if (Time.unscaledTime < _nextIntroSkip) return;
            _nextIntroSkip = Time.unscaledTime + 3f;
            // The Skip button is found by its text token.
            Button skip = FindObjectsOfType<LanguageTextMeshController>(true)
                .Where(t => t && t.token == "CUTSCENE_SKIP")
                .Select(t => t.GetComponentInParent<Button>(true))
                .FirstOrDefault(b => b != null);
            string how;
            // Prefers a real pointer click on a visible, interactable button; a hidden one is
            // pressed through its onClick, and with no button at all the game's static skip flag
            // is set.
            if (skip != null && skip.gameObject.activeInHierarchy && skip.interactable)
            {
                var data = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left };
                ExecuteEvents.Execute(skip.gameObject, data, ExecuteEvents.pointerClickHandler);
                how = $"clicked its Skip button '{skip.name}'";
            }
            else if (skip != null)
            {
                skip.onClick.Invoke();
                how = $"pressed its hidden Skip button '{skip.name}'";
            }
            else
            {
                IntroCutsceneController.shouldSkip = true;
                how = "no Skip button found, set the game's skip flag";
            }
            Log.Info("[DevScenario] Intro: " + how + ".");
            // The report gets only the first attempt, however many retries follow.
            if (!_introSkipReported)
            {
                _introSkipReported = true;
                Line("intro cutscene: " + how);
            }
        }

        /// <summary>
        /// For each settings page, opens its tab and waits one frame; a page is counted only if the
        /// builder really switched to it. Every non-empty row text is measured for clipping, and a
        /// few pages get content checks.
        /// </summary>
        private IEnumerator BuilderLayoutCheck()
        {
            int texts = 0, headers = 0;
            var clipped = new List<string>();
            var pages = new List<string>();
            foreach (string page in SettingPages)
            {
                yield return Click(MatchBuilder.FindButton("Tab_" + page), page + " tab");
                yield return null;
                if (MatchBuilder.CurrentPage != page) continue;
                pages.Add(page);
                var rows = MatchBuilder.RowNames();
                headers += rows.Count(r => r == "Header");
                foreach (var text in MatchBuilder.RowTexts().Where(t => t && t.text.Length > 0))
                {
                    texts++;
                    Rect r = text.rectTransform.rect;
                    // Measures the height the text needs at its current width. For example, 48 px
                    // of text in a 40 px box is clipped, while 41 px passes because of the 1 px
                    // tolerance.
                    float needed = text.GetPreferredValues(text.text, r.width, 0).y;
                    if (needed > r.height + 1)
                        clipped.Add(page + "/" + text.transform.parent.name + "/" + text.name
                            + $": {needed:0} px of text in {r.height:0} px");
                }
                if (page == "Timers")
                    Check(rows.Contains("Row_" + UcaSettings.Timers.FreezeRunTimer.Key)
                        & MatchBuilder.Editing.Get(UcaSettings.Timers.FreezeRunTimer),
                        "timers page: 'stop the run timer' is listed and on by default");
                if (page == "Economy")
                    Check(rows.Contains("Row_" + UcaSettings.Outsider.Enabled.Key),
                        "economy page: the outsider support is a block of it (no own tab)");
                if (page == "FarmingArena")
                    Check(rows.Contains("Row_" + UcaSettings.FarmingArena.Size.Key)
                        & rows.Contains("Row_" + UcaSettings.PvPArena.Kind.Key),
                        "arenas page: farming arena and main arena together");
                if (page == "Chests")
                {
                    // On the chests page, selecting the lunar chest must show the shared rules
                    // plus only lunar rows; the small chest is selected again afterwards.
                    yield return Click(MatchBuilder.FindButton("Chest_Lunar"), "lunar chest");
                    yield return null;
                    rows = MatchBuilder.RowNames();
                    Check(rows.Contains("Row_chests.lunar.baseCost")
                        & !rows.Contains("Row_chests.small.baseCost")
                        & rows.Contains("Row_chests.optionsPerChest"),
                        "chests page: the shared rules and only the lunar chest's settings ("
                        + rows.Count(r => r.StartsWith("Row_chests.lunar.", StringComparison.Ordinal)) + " rows)");
                    yield return Capture("22b-builder-chests");
                    yield return Click(MatchBuilder.FindButton("Chest_Small"), "small chest");
                }
            }
            // Needs every page opened and at least 15 block titles in total.
            Check(pages.Count == SettingPages.Length && headers >= 15,
                $"builder pages: {pages.Count}/{SettingPages.Length} opened, {headers} block titles");
            Check(texts > 100 && clipped.Count == 0,
                $"builder pages: {texts} names, descriptions and titles, none cut off"
                + (clipped.Count > 0 ? ": " + string.Join("; ", clipped.Take(6)) : string.Empty));
            Check(MatchBuilder.FindButton("Tab_Outsider") == null && MatchBuilder.FindButton("Tab_PvPArena") == null,
                "tabs: no separate outsider and main arena tabs");

            // A search that matches nothing must leave only the "Intro" row. The search is then
            // cleared and the General tab reopened, so later steps start from the usual view.
            MatchBuilder.SetSearch("zzqqxx");
            yield return null;
            Check(MatchBuilder.RowNames().SequenceEqual(new[] { "Intro" }),
                "search without matches says so");
            MatchBuilder.SetSearch(string.Empty);
            yield return Click(MatchBuilder.FindButton("Tab_General"), "general tab");
            yield return Capture("22a-builder-general-blocks");
        }

        /// <summary>
        /// Reads the run stopwatch 3 s apart in real time. It passes only if the stopwatch is
        /// paused, below 0.5 s, and moved less than 0.01 s; a missing run makes both readings -1
        /// and fails.
        /// </summary>
        private IEnumerator RunTimerAndScoreboardCheck(string label)
        {
            Run run = Run.instance;
            float before = run ? run.GetRunStopwatch() : -1f;
            yield return new WaitForSecondsRealtime(3f);
            float after = run ? run.GetRunStopwatch() : -1f;
            Check(run && run.isRunStopwatchPaused && after >= 0f && after < 0.5f && Mathf.Abs(after - before) < 0.01f,
                $"{label}: run timer stands at {after:0.00} s (was {before:0.00} s 3 s ago, paused {(run ? run.isRunStopwatchPaused : false)}), "
                + $"difficulty coefficient {(run ? run.difficultyCoefficient : 0f):0.00}");

            HUD hud = HUD.readOnlyInstanceList.FirstOrDefault(h => h && h.scoreboardPanel);
            int blocked = ScoreboardGuard.Blocked;
            // Asks the HUD to open the scoreboard; one frame later the panel must still be closed
            // and the guard's refusal count must have risen by exactly one.
            hud?.SetScoreboardState(true);
            yield return null;
            Check(ScoreboardGuard.Installed && hud != null && !hud.scoreboardPanel.activeSelf
                & ScoreboardGuard.Blocked == blocked + 1 && RosterMenu.Key == KeyCode.Tab,
                $"{label}: the game's TAB scoreboard stays closed (refused {ScoreboardGuard.Blocked - blocked}x), "
                + $"the participants menu key is {RosterMenu.Key}");
        }

        /// <summary>
        /// Called repeatedly during a round. The first call that sees a bot's arena finished stores
        /// that time in finishedAt; once FarmDoneDelay + 0.5 s have passed, each bot is judged
        /// once and recorded in sentHome.
        /// </summary>
        private void CheckSentHome(UcaMatchController c, List<MatchParticipant> bots, int round,
            Dictionary<MatchParticipant, float> finishedAt, HashSet<MatchParticipant> sentHome)
        {
            float now = Time.realtimeSinceStartup;
            foreach (var p in bots)
                if (!finishedAt.ContainsKey(p) && c.Runner != null && c.Runner.IsFinished(p.Arena))
                    finishedAt[p] = now;
            foreach (var pair in finishedAt)
            {
                MatchParticipant p = pair.Key;
                // With a delay of 3 s, a bot seen finished at t = 100 is judged from t = 103.5
                // onward.
                if (sentHome.Contains(p) || now - pair.Value < UcaMatchController.FarmDoneDelay + 0.5f) continue;
                // Leaves the loop without marking the remaining bots, so they stay unjudged for a
                // later call.
                if (c.Phase != MatchPhase.Farming) break;   // the match moved on; the next farm is judged then
                sentHome.Add(p);
                CharacterBody body = p.Body;
                bool atHub = body != null && body && ArenaWorld.IsInHub(body.footPosition);
                LiveEntry live = ClientLiveBoard.Find(p.Id.Value);
                Check(c.IsDoneFarming(p) & atHub && live?.Activity == (byte)ParticipantActivity.FarmCleared,
                    $"round {round}: {p.Core.DisplayName} cleared every wave and went back to the lobby "
                    + $"{UcaMatchController.FarmDoneDelay:0} s later "
                    + $"(done {c.IsDoneFarming(p)}, in the hub {atHub}, live board: {(live != null ? ((ParticipantActivity)live.Activity).ToString() : "none")})");
            }
        }

        /// <summary>
        /// Runs after the player died in the farm. It waits up to 3 s for farmers to watch, then
        /// presses the cycle key once per target, checking camera and slot each time, and finally
        /// cycles until the view is back on the player's own body.
        /// </summary>
        private IEnumerator WatchFarm(UcaMatchController c)
        {
            CharacterBody own = _player.Body;
            CameraRigController rig = LocalUserManager.GetFirstLocalUser()?.cameraRigController;
            // Wait until there is a farmer to watch, or the farm is over.
            yield return WaitFor(() => DuelSpectator.FarmTargets > 0 || c.Phase != MatchPhase.Farming, 3f);
            if (c.Phase != MatchPhase.Farming || own == null || !own || rig == null)
            {
                Line("     farm spectating: the farm ended before the check (not checked)");
                yield break;
            }
            // Who the host sees farming besides the player.
            var farming = c.Registry.All
                .Where(p => p.Core.IsActive && c.Farms(p) && !c.LeftFarming(p) && p.Body && p != _player)
                .Select(p => p.Id.Value).ToList();
            // Compares the client's target count with what the host sees. The extra one in the
            // bound allows a single target beyond the host's count, which excludes the player.
            Check(DuelSpectator.FarmTargets > 0 && DuelSpectator.FarmTargets <= farming.Count + 1,
                $"farm spectating: {DuelSpectator.FarmTargets} farmers to watch for the player who died "
                + $"(host: {farming.Count} farming)");
            int targets = DuelSpectator.FarmTargets;
            var watched = new List<string>();
            // The i-th press must make slot i + 1 active. The check is skipped for a farmer who
            // has already left farming, and the loop stops early if the farm phase ends.
            for (int i = 0; i < targets && c.Phase == MatchPhase.Farming; i++)
            {
                DuelSpectator.Cycle();
                yield return new WaitForSecondsRealtime(0.5f);
                int? id = DuelSpectator.WatchingFarmer;
                MatchParticipant watchedFarmer = id.HasValue ? c.Registry.All.FirstOrDefault(x => x.Id.Value == id.Value) : null;
                CharacterBody body = watchedFarmer?.Body;
                bool following = body != null && body && rig.target == body.gameObject;
                ArenaInstance arena = watchedFarmer != null ? ArenaWorld.Get(watchedFarmer.Arena) : null;
                bool beside = body != null && body && arena != null
                    && arena.Contains(body.footPosition, ArenaWorld.Template, 1f);
                if (watchedFarmer != null && !c.LeftFarming(watchedFarmer))
                {
                    Check(following & beside && DuelSpectator.Watching == i + 1,
                        $"farm spectating: press {i + 1} follows {watchedFarmer.Core.DisplayName} on its arena "
                        + $"(camera target {(rig.target ? rig.target.name : "none")}, slot {DuelSpectator.Watching})");
                    watched.Add(watchedFarmer.Core.DisplayName);
                }
                if (i == 0) yield return Capture("42-farm-spectate");
            }
            // And back: the key returns to the own camera.
            for (int i = 0; i < 8 && DuelSpectator.WatchingFarmer != null; i++)
            {
                DuelSpectator.Cycle();
                yield return new WaitForSecondsRealtime(0.3f);
            }
            yield return new WaitForSecondsRealtime(0.3f);
            Check(DuelSpectator.Watching == 0 && own && rig.target == own.gameObject,
                "farm spectating: after the last farmer (" + string.Join(", ", watched)
                + ") the key returns to the own camera");
        }

        /// <summary>
        /// Counts every attempt in _clicks; a missing or hidden button fails and counts as a miss.
        /// Otherwise it clicks the button's centre the way a mouse would and waits two frames for
        /// the result.
        /// </summary>
        private IEnumerator Click(Button button, string what)
        {
            _clicks++;
            if (button == null || !button.gameObject.activeInHierarchy)
            {
                Fail("button not found or hidden: " + what);
                _missedRaycasts++;
                yield break;
            }
            // A button outside the visible part of its scrolled list is brought on screen first.
            var rect = (RectTransform)button.transform;
            var view = button.GetComponentInParent<ScrollRect>();
            if (view != null && view.viewport != null)
            {
                Canvas.ForceUpdateCanvases();
                Vector3 local = view.viewport.InverseTransformPoint(rect.TransformPoint(rect.rect.center));
                // Keeps a 40 px margin inside the viewport. In a 600 px viewport, half is 260, so
                // a button centred at y = -300 makes the content move up 300 px, bringing it to
                // the middle.
                float half = view.viewport.rect.height / 2 - 40f;
                if (local.y < -half || local.y > half)
                {
                    view.content.anchoredPosition += new Vector2(0, -local.y);
                    yield return null;   // the layout is told about it next frame
                    yield return null;   // and the graph rebuild then, like a click
                }
            }
            var system = LocalUserManager.GetFirstLocalUser()?.eventSystem;
            // A null camera converts points for screen-space overlay canvases.
            Vector2 screen = RectTransformUtility.WorldToScreenPoint(null, rect.TransformPoint(rect.rect.center));
            if (system != null)
            {
                var data = new PointerEventData(system) { position = screen, button = PointerEventData.InputButton.Left };
                var hits = new List<RaycastResult>();
                system.RaycastAll(data, hits);
                GameObject top = hits.Count > 0 ? hits[0].gameObject : null;
                // The top raycast hit must be the button or one of its children; otherwise the
                // click is still delivered, but it counts as a miss and the object hit is logged.
                if (top == null || top != button.gameObject && !top.transform.IsChildOf(button.transform))
                {
                    _missedRaycasts++;
                    Line($"     ray at '{what}' ({screen.x:0}, {screen.y:0}) hit {(top != null ? top.name : "nothing")}");
                }
                ExecuteEvents.Execute(button.gameObject, data, ExecuteEvents.pointerClickHandler);
            }
            else
            {
                // Without an event system there is no raycast, so the button is invoked directly
                // and this also counts as a miss.
                button.onClick.Invoke();
                _missedRaycasts++;
                Line("     no UI event system: clicked through onClick");
            }
            yield return null;
            yield return null;
        }
    }
}
