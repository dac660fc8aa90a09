/*
 * Runs one long scripted pass through the lobby, the match builder and the first round of an arena
 * match, as a coroutine that yields for clicks, waits and captures. It switches the lobby into the
 * mode and edits one setting on each builder tab, reading the shared editing settings after each
 * step. It then saves a preset, round-trips a share code and saves the active preset to disk. Next
 * it starts the run by reflection and checks that the saved values reached the bots, the lives,
 * the arena, the chest pools, the farming plan and the rewards. The routine sets state.Done on
 * every exit, whether it finishes or aborts early.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using RoR2;
using UltimateCombatArena.Arenas;
using UltimateCombatArena.Characters;
using UltimateCombatArena.Chests;
using UltimateCombatArena.Core.Arenas;
using UltimateCombatArena.Core.Bots;
using UltimateCombatArena.Core.Characters;
using UltimateCombatArena.Core.Chests;
using UltimateCombatArena.Core.Configuration;
using UltimateCombatArena.Core.Economy;
using UltimateCombatArena.Core.Waves;
using UltimateCombatArena.Localization;
using UltimateCombatArena.Match;
using UltimateCombatArena.Spawning;
using UltimateCombatArena.UI;
using UnityEngine;

namespace UltimateCombatArena.Diagnostics
{
    internal sealed partial class DevScenario : MonoBehaviour
    {
        /// <summary>
        /// Drives the lobby and the match builder through every tab, saves the settings, starts the match
        /// and checks the bots, the chest pools, the first farming round and the participants menu.
        /// </summary>
        private IEnumerator MenuRoutine(ShopCheck state)
        {
            // Nothing below can run until at least one arena template exists; the wait is bounded
            // by TeleportThreshold, so the routine carries on even if neither appears.
            yield return WaitFor(() => ArenaWorld.Template != null || ArenaWorld.PvpTemplate != null,
                TeleportThreshold);

            // GetDirectoryName can return null, and the empty fallback keeps Path.Combine from
            // throwing, so the check then looks for the folder relative to the working directory.
            var directory = Path.GetDirectoryName(typeof(DevScenario).Assembly.Location) ?? string.Empty;
            // The check treats a result equal to its own token as a missing text, so both strings
            // must differ from the token they were looked up with.
            var loadedText = Language.GetString("UCA_UI_SETTINGS");
            var loadedName = Language.GetString(UltimateCombatArena.Core.Configuration.UcaSettings.General.StartingLives.NameToken);
            Check(loadedText != "UCA_UI_SETTINGS" && loadedName != UltimateCombatArena.Core.Configuration.UcaSettings.General.StartingLives.NameToken,
                "texts loaded from the DLL (" + Language.currentLanguageName + ": '" + loadedText + "', '"
                + loadedName + "'; Language folder next to the DLL: "
                + Directory.Exists(Path.Combine(directory, "Language")) + "; written " + LanguageRegistration.FilesWritten + " files)");
            // The rest of the lobby steps assume the mode starts switched off; if it starts on,
            // the mode click below would toggle it off again.
            Check(PreGamePanel.Visible && !PreGamePanel.ArenaSelected, "lobby panel shown; the lobby runs '"
                + RoR2.GameModeCatalog.GetGameModeName(PreGameController.instance.gameModeIndex) + "' (mode OFF)");
            yield return Capture("20-lobby-mode-off");
            // The switch is confirmed two ways: the panel flag, and the game mode name that
            // PreGameController reports, which must be "UcaRun".
            yield return Click(PreGamePanel.ModeButton, "lobby mode button");
            yield return WaitFor(() => PreGamePanel.ArenaSelected, 3f);
            Check(PreGamePanel.ArenaSelected && RoR2.GameModeCatalog.GetGameModeName(PreGameController.instance.gameModeIndex) == "UcaRun",
                "the mode button switched the lobby to Ultimate Combat Arena (no console)");
            // A real-time wait keeps working whatever the time scale is; it gives the panel time
            // to settle before the capture.
            yield return new WaitForSecondsRealtime(1.2f);
            yield return Capture("21-lobby-panel");
            yield return Click(PreGamePanel.SettingsButton, "settings button");
            yield return WaitFor(() => MatchBuilder.IsOpen, 3f);
            // More than five rows on the first page shows the General tab was actually built, not
            // only opened.
            Check(MatchBuilder.IsOpen && MatchBuilder.RowCount > 5,
                "the match builder opened with " + MatchBuilder.RowCount + " rows on the first page");
            yield return Capture("22-builder-general");
            yield return BuilderLayoutCheck();

            // All later reads go through this one editing object, so each check sees the result of
            // the click just before it. The lives count is taken before the plus click; lives + 1
            // is then expected here, in the preset file, after pasting the share code and on every
            // match participant.
            var editing = MatchBuilder.Editing;
            var lives = editing.Get(UltimateCombatArena.Core.Configuration.UcaSettings.General.StartingLives);
            yield return Click(MatchBuilder.FindButton("Plus_general.startingLives"), "lives +");
            Check(editing.Get(UltimateCombatArena.Core.Configuration.UcaSettings.General.StartingLives) == lives + 1,
                "stepper: starting lives " + lives + " -> " + editing.Get(UltimateCombatArena.Core.Configuration.UcaSettings.General.StartingLives));

            yield return Click(MatchBuilder.FindButton("Tab_Timers"), "timers tab");
            // Writing text alone does not commit a value, so onEndEdit is invoked by hand. If the
            // input is not found, nothing is typed and the check fails unless the value was
            // already 30.
            var farmingInput = MatchBuilder.FindInput("Value_timers.farmingSeconds");
            if (farmingInput != null)
            {
                farmingInput.text = "30";
                farmingInput.onEndEdit.Invoke("30");
            }
            Check(editing.Get(UltimateCombatArena.Core.Configuration.UcaSettings.Timers.FarmingSeconds) == 30,
                "typed value: farming " + editing.Get(UltimateCombatArena.Core.Configuration.UcaSettings.Timers.FarmingSeconds) + " s");
            yield return Click(MatchBuilder.FindButton("Tab_Waves"), "waves tab");
            // Read before the minus click; waveCount - 1 is expected here, in the saved preset and
            // in the farming plan's wave count.
            var waveCount = editing.Get(UltimateCombatArena.Core.Configuration.UcaSettings.Waves.WaveCount);
            yield return Click(MatchBuilder.FindButton("Minus_waves.count"), "waves -");
            Check(editing.Get(UltimateCombatArena.Core.Configuration.UcaSettings.Waves.WaveCount) == waveCount - 1,
                "stepper: waves " + waveCount + " -> " + editing.Get(UltimateCombatArena.Core.Configuration.UcaSettings.Waves.WaveCount));
            yield return Click(MatchBuilder.FindButton("Tab_Betting"), "betting tab");
            // One click must leave the value false, so the check only passes when refund on draw
            // started out on.
            yield return Click(MatchBuilder.FindButton("Toggle_betting.refundOnDraw"), "refund toggle");
            Check(!editing.Get(UltimateCombatArena.Core.Configuration.UcaSettings.Betting.RefundOnDraw), "on/off: refund on draw switched off");
            yield return Click(MatchBuilder.FindButton("Tab_FarmingArena"), "arenas tab");
            // A single Next step must land on LargeFlat; the arena check after the start expects
            // SizeX of at least 140 for it.
            yield return Click(MatchBuilder.FindButton("Next_pvpArena.kind"), "arena next");
            Check(editing.Get(UltimateCombatArena.Core.Configuration.UcaSettings.PvPArena.Kind) == PvpArenaKind.LargeFlat,
                "choice: main arena " + editing.Get(UltimateCombatArena.Core.Configuration.UcaSettings.PvPArena.Kind));

            // The bots page: two bots that do not farm, the first one on hard.
            yield return Click(MatchBuilder.FindButton("Tab_Bots"), "bots tab");
            // Two plus clicks must give exactly two bots, so this expects the count to start at
            // zero. The Next clicks move bot 0 to the first survivor and to Hard, and the second
            // bot stays random.
            yield return Click(MatchBuilder.FindButton("Plus_bots.count"), "bots +");
            yield return Click(MatchBuilder.FindButton("Plus_bots.count"), "bots +");
            yield return Click(MatchBuilder.FindButton("BotBody_0_Next"), "bot 1 survivor");
            yield return Click(MatchBuilder.FindButton("BotDifficulty_0_Next"), "bot 1 difficulty");
            yield return Click(MatchBuilder.FindButton("Toggle_bots.farm"), "bots farm toggle");
            Check(!editing.Get(UltimateCombatArena.Core.Configuration.UcaSettings.Bots.Farm), "bots page: 'bots farm' switched off");

            // Unity object truthiness skips survivor entries whose bodyPrefab is null or
            // destroyed. The first remaining name is what one Next click on bot 0 is expected to
            // select.
            var firstSurvivor = SurvivorCatalog.orderedSurvivorDefs.First(entry => entry.bodyPrefab).bodyPrefab.name;
            var lineup = editing.Get(UltimateCombatArena.Core.Configuration.UcaSettings.Bots.Lineup);
            // The lineup is matched only by its prefix, for example "CommandoBody:Hard, random:",
            // so whatever the text holds after the second bot's entry does not matter.
            Check(editing.Get(UltimateCombatArena.Core.Configuration.UcaSettings.Bots.Count) == 2
                  && lineup.StartsWith(firstSurvivor + ":" + UltimateCombatArena.Core.Bots.BotDifficulty.Hard + ", random:", StringComparison.Ordinal),
                "bots page: " + editing.Get(UltimateCombatArena.Core.Configuration.UcaSettings.Bots.Count) + " bots, lineup '" + lineup + "'");
            yield return Capture("23-builder-bots");

            yield return Click(MatchBuilder.FindButton("Tab_Economy"), "economy tab");
            // With gold per kill at 0, plan.TotalGold must come out 0 after the round; the final
            // reward checks depend on that.
            var monsterGoldInput = MatchBuilder.FindInput("Value_economy.monsterGoldPerCost");
            if (monsterGoldInput != null)
            {
                // Gold for kills switched off: the round check below expects the kills to pay nothing.
                monsterGoldInput.text = "0";
                monsterGoldInput.onEndEdit.Invoke("0");
            }
            Check(editing.Get(UltimateCombatArena.Core.Configuration.UcaSettings.Economy.MonsterGoldPerCost) == 0,
                "typed value: gold per kill " + editing.Get(UltimateCombatArena.Core.Configuration.UcaSettings.Economy.MonsterGoldPerCost));

            // The items page: ban one item, move another to a different rarity.
            yield return Click(MatchBuilder.FindButton("Tab_Items"), "items tab");
            // More than 100 cells means the whole item catalog was listed, not a filtered subset.
            Check(MatchBuilder.ItemCellCount > 100, "items tab: " + MatchBuilder.ItemCellCount + " item cells");
            yield return Capture("23a-builder-items");
            // The item has to be selected before ItemBan acts on it. The blacklist is parsed into
            // keys and compared by name, so the order and spacing of the stored list do not
            // matter.
            yield return Click(MatchBuilder.FindButton("Item_Syringe"), "Soldier's Syringe");
            yield return Click(MatchBuilder.FindButton("ItemBan"), "ban the item");
            Check(KeyListParser.ParseKeys(editing.Get(UltimateCombatArena.Core.Configuration.UcaSettings.Chests.Blacklist)).Any(key => IsNameEntry(key, nameof(RoR2.RoR2Content.Items.Syringe))),
                "items tab: the syringe is banned (chests.blacklist)");
            // Two Next steps from the hoof's own rarity must give exactly "Hoof:Red". The exact
            // comparison also proves that no other item has a rarity override.
            yield return Click(MatchBuilder.FindButton("Item_Hoof"), "Paul's Goat Hoof");
            yield return Click(MatchBuilder.FindButton("ItemRarity_Next"), "rarity next");
            yield return Click(MatchBuilder.FindButton("ItemRarity_Next"), "rarity next");
            Check(editing.Get(UltimateCombatArena.Core.Configuration.UcaSettings.Chests.ItemRarity) == "Hoof:Red",
                "items tab: the hoof moved to another rarity: '" + editing.Get(UltimateCombatArena.Core.Configuration.UcaSettings.Chests.ItemRarity) + "'");
            yield return Capture("23b-builder-item-rarity");
            // The count is read before switching back to All, because All lists every item again.
            // Switching back also leaves the grid unfiltered for the next capture or tab.
            yield return Click(MatchBuilder.FindButton("ItemFilter_Changed"), "filter: changed");
            var changedCount = MatchBuilder.ItemCellCount;
            yield return Click(MatchBuilder.FindButton("ItemFilter_All"), "filter: all");
            Check(changedCount == 1, "items tab: the 'changed' filter shows " + changedCount + " item");

            // The characters page: the host's survivor is banned for the players, another one for the bots.
            var hostUser = LocalUserManager.GetFirstLocalUser()?.currentNetworkUser;
            // Falls back to the first survivor when there is no local user or the body name is
            // null. The player ban and the check after the start both use this name.
            var hostBody = hostUser != null ? BodyCatalog.GetBodyName(hostUser.bodyIndexPreference) ?? firstSurvivor : firstSurvivor;
            var orderedSurvivors = SurvivorCatalog.orderedSurvivorDefs.Where(entry => entry.bodyPrefab).Select(entry => entry.bodyPrefab.name).ToList();
            // The bot ban is always a survivor other than the first one, so bot 0, set to the
            // first survivor above, is never hit by its own ban.
            var botBanned = orderedSurvivors.First(entry => entry != firstSurvivor);
            yield return Click(MatchBuilder.FindButton("Tab_Characters"), "characters tab");
            Check(MatchBuilder.SurvivorRowCount >= 10 && MatchBuilder.SkillCellCount >= 4,
                "characters tab: " + MatchBuilder.SurvivorRowCount + " survivors, " + MatchBuilder.SkillCellCount + " skills of the selected one");
            yield return Click(MatchBuilder.FindButton("BanPlayers_" + hostBody), "ban the host's survivor for players");
            yield return Click(MatchBuilder.FindButton("BanBots_" + botBanned), "ban a survivor for bots");
            // Exact equality means each ban setting holds just this single name.
            Check(editing.Get(UltimateCombatArena.Core.Configuration.UcaSettings.Characters.BannedForPlayers) == hostBody
                  && editing.Get(UltimateCombatArena.Core.Configuration.UcaSettings.Characters.BannedForBots) == botBanned,
                "characters tab: players may not play '" + editing.Get(UltimateCombatArena.Core.Configuration.UcaSettings.Characters.BannedForPlayers)
                + "', bots '" + editing.Get(UltimateCombatArena.Core.Configuration.UcaSettings.Characters.BannedForBots) + "'");

            // The skill bans: ban every variant of a slot with several variants; the last one is refused.
            yield return Click(MatchBuilder.FindButton("Survivor_" + firstSurvivor), "select the first survivor");
            // The first slot with more than one variant is chosen, so at least one variant must
            // stay allowed. Its default variant's key is what the saved preset must contain later.
            var multi = SurvivorData.Slots(firstSurvivor).First(slot => slot.Variants.Count > 1);
            var bannedSkill = CharacterBans.SkillKey(firstSurvivor, multi.Variants[multi.DefaultVariant].Key);
            // The default variant is banned first and the others after it. With two variants, for
            // example, the first click bans the default, the second is refused, and
            // AllowedVariants returns 1.
            yield return Click(MatchBuilder.FindButton("Skill_" + firstSurvivor + "_" + multi.SlotIndex + "_" + multi.DefaultVariant),
                "ban a default skill");
            foreach (var extra in multi.Variants.Where(entry => entry.Index != multi.DefaultVariant))
            {
                yield return Click(MatchBuilder.FindButton("Skill_" + firstSurvivor + "_" + multi.SlotIndex + "_" + extra.Index),
                    "ban another variant of that skill");
            }
            // The allowed count is rebuilt from the editing settings, so it reflects what was
            // stored, not what the grid shows.
            var allowed = CharacterBans.FromSettings(editing).AllowedVariants(firstSurvivor, multi.Keys).Count;
            Check(editing.Get(UltimateCombatArena.Core.Configuration.UcaSettings.Characters.BannedSkills).Contains(bannedSkill) && allowed == 1,
                "characters tab: '" + editing.Get(UltimateCombatArena.Core.Configuration.UcaSettings.Characters.BannedSkills) + "' banned, the last variant of the slot was refused (" + allowed + " allowed)");
            yield return Capture("23c-builder-characters");

            // The search field finds the survivor by its English name on the Survivors page.
            MatchBuilder.SetSearch("Commando");
            // The count is read only after two frames have passed following SetSearch.
            yield return null;
            yield return null;
            Check(MatchBuilder.SurvivorRowCount == 1,
                "characters tab: the search field finds " + MatchBuilder.SurvivorRowCount + " survivor for 'Commando'");
            // Clearing the search keeps it from filtering the tabs that come next.
            MatchBuilder.SetSearch(string.Empty);

            // The search field accepts other languages (here Cyrillic text typed into it) and lists the
            // settings whose texts contain it.
            yield return Click(MatchBuilder.FindButton("Tab_General"), "general tab");
            MatchBuilder.SetSearch("волн");
            yield return null;
            yield return null;
            // Three or more rows for the fragment shows the search matches the non-English texts
            // of the settings.
            Check(MatchBuilder.RowCount >= 3, "search 'волн' lists " + MatchBuilder.RowCount + " settings");
            MatchBuilder.SetSearch(string.Empty);

            // The presets page: save the current settings as a preset, copy the share code, load a built-in
            // preset, paste the code back (restoring the lives and the bots) and delete the saved preset.
            yield return Click(MatchBuilder.FindButton("Tab_Presets"), "presets tab");
            yield return Capture("24-builder-presets");
            // Only the text is set, without onEndEdit, before saving; the check reads the user
            // presets to see whether the name was taken.
            var presetName = MatchBuilder.FindInput("PresetName");
            if (presetName != null) presetName.text = "MenuTest";
            yield return Click(MatchBuilder.FindButton("SavePresetButton"), "save as preset");
            Check(HostPresetFile.UserPresets().Any(preset => preset.Name == "MenuTest"), "preset 'MenuTest' saved to the presets folder");
            yield return Click(MatchBuilder.FindButton("CopyCode"), "copy code");
            // The clipboard may hold nothing, so an empty fallback lets the prefix check fail
            // without throwing.
            var shareCode = GUIUtility.systemCopyBuffer ?? string.Empty;
            Check(shareCode.StartsWith("UCA1:", StringComparison.Ordinal), "share code copied (" + shareCode.Length + " chars)");
            // Loading the built-in preset replaces the edits, giving 2 lives and no bots. The
            // paste that follows proves the code carries the earlier values: lives + 1 and two
            // bots.
            yield return Click(MatchBuilder.FindButton("Load_Fast Match"), "load built-in preset");
            Check(editing.Get(UltimateCombatArena.Core.Configuration.UcaSettings.General.StartingLives) == 2 && editing.Get(UltimateCombatArena.Core.Configuration.UcaSettings.Bots.Count) == 0,
                "built-in preset 'Fast Match' loaded (2 lives, no bots)");
            // The paste reads the clipboard that CopyCode filled; nothing in between writes to it.
            yield return Click(MatchBuilder.FindButton("PasteCode"), "paste code");
            Check(editing.Get(UltimateCombatArena.Core.Configuration.UcaSettings.General.StartingLives) == lives + 1 && editing.Get(UltimateCombatArena.Core.Configuration.UcaSettings.Bots.Count) == 2,
                "pasting the share code restored the settings (lives and bots)");
            yield return Click(MatchBuilder.FindButton("Delete_MenuTest"), "delete preset");
            Check(!HostPresetFile.UserPresets().Any(preset => preset.Name == "MenuTest"), "preset 'MenuTest' deleted");

            // Save closes the builder and writes the active preset; the lobby then shows the summary.
            yield return Click(MatchBuilder.FindButton("Save"), "save");
            yield return null;
            var presetText = File.Exists(HostPresetFile.ActivePath) ? File.ReadAllText(HostPresetFile.ActivePath) : string.Empty;
            // The active preset is matched as key=value text, one key per edited tab, using the
            // values captured before each edit.
            Check(!MatchBuilder.IsOpen
                  && presetText.Contains("general.startingLives=" + (lives + 1))
                  && presetText.Contains("bots.count=2")
                  && presetText.Contains("bots.farm=false")
                  && presetText.Contains("waves.count=" + (waveCount - 1))
                  && presetText.Contains("pvpArena.kind=LargeFlat"),
                "Save closed the builder and wrote the active preset (lives, waves, arena, bots)");
            // These keys were set before the built-in preset was loaded, so they are present only
            // if the pasted code carried the item and character bans.
            Check(presetText.Contains("chests.itemRarity=Hoof:Red")
                  && presetText.Contains("characters.bannedForPlayers=" + hostBody)
                  && presetText.Contains(bannedSkill),
                "the active preset (written after pasting the share code) keeps the item and character bans");
            yield return new WaitForSecondsRealtime(1.2f);
            yield return Capture("25-lobby-saved");
            // Line breaks are replaced so the summary fits in one check message.
            Check(PreGamePanel.Summary.Contains("2"), "lobby summary: '" + PreGamePanel.Summary.Replace('\n', ' ') + "'");
            // Compares the raycast miss count against zero and reports it together with the click
            // count, both held in _missedRaycasts and _clicks.
            Check(_missedRaycasts == 0, "every one of " + _clicks + " clicks: a ray at the button's screen position hits the button (mouse-clickable)");

            // Start the run: the host's chosen survivor is banned for players, so the host plays another one
            // and the new body stands in the lobby.
            var startRun = typeof(PreGameController).GetMethod(
                "StartRun", BindingFlags.Instance | BindingFlags.NonPublic);
            startRun?.Invoke(PreGameController.instance, null);
            yield return WaitFor(() => UcaMatchController.Instance?.Registry != null, 90f);
            var match = UcaMatchController.Instance;
            // If the match did not start, the routine sets state.Done before it stops, so its
            // caller still sees it as finished.
            if (match?.Registry == null)
            {
                Fail("the match did not start after saving the settings");
                state.Done = true;
                yield break;
            }
            // The bot list is copied once, and every later check and the reward loop use this same
            // snapshot.
            var bots = match.Registry.Bots.ToList();
            // Bot 0 must keep the survivor and difficulty chosen on the bots page; only the
            // display names are shown in the message.
            Check(bots.Count == 2
                  && bots[0].Bot?.Body == firstSurvivor && bots[0].Bot?.Difficulty == UltimateCombatArena.Core.Bots.BotDifficulty.Hard,
                "the match has the 2 bots from the menu: " + string.Join(", ", bots.Select(entry => entry.Core.DisplayName)));
            Check(match.Registry.All.All(entry => entry.Core.Lives == lives + 1),
                "every participant starts with " + (lives + 1) + " lives");
            // The arena key is printed; the pass condition is only that the arena is at least 140
            // wide.
            Check(ArenaWorld.PvpTemplate.SizeX >= 140, "main arena from the menu: " + ArenaWorld.PvpTemplate.Key);
            var hostMaster = LocalUserManager.GetFirstLocalUser()?.cachedMaster;
            // "?" stands for a missing master or prefab. It still differs from hostBody, so the
            // check then rests on PlayersChanged alone.
            var hostPlayerBody = hostMaster != null && hostMaster.bodyPrefab ? hostMaster.bodyPrefab.name : "?";
            Check(hostPlayerBody != hostBody && CharacterBanService.PlayersChanged >= 1,
                "the host chose " + hostBody + " (banned for players) and plays " + hostPlayerBody
                + ": " + CharacterBanService.LastChange);
            // Waits up to ten seconds for the host's body to stand in the hub. The prefix compare
            // allows for the "(Clone)" suffix that Unity adds to instantiated names.
            yield return WaitFor(() => hostMaster != null && hostMaster.GetBody() != null
                && ArenaWorld.IsInHub(hostMaster.GetBody().footPosition), 10f);
            Check(hostMaster != null && hostMaster.GetBody() != null
                  && hostMaster.GetBody().name.StartsWith(hostPlayerBody, StringComparison.Ordinal)
                  && ArenaWorld.IsInHub(hostMaster.GetBody().footPosition),
                "the host's new body stands in the lobby");
            Check(bots.All(entry => entry.Bot?.Body != botBanned), "no bot plays " + botBanned + " (banned for bots)");
            // Bot 0 plays the first survivor, whose default variant in the multi-variant slot was
            // banned. With no master, unchecked (uint)-1 gives uint.MaxValue, which fails the
            // range check. The name lookup then prints "?" instead of indexing out of range.
            var firstSurvivorBodyIndex = BodyCatalog.FindBodyIndex(firstSurvivor);
            var pickedVariant = bots[0].Master != null ? bots[0].Master.loadout.bodyLoadoutManager.GetSkillVariant(firstSurvivorBodyIndex, multi.SlotIndex) : unchecked((uint)-1);
            Check(pickedVariant != multi.DefaultVariant && pickedVariant < multi.Variants.Count,
                "bot " + firstSurvivor + ": slot " + multi.SlotIndex + " uses variant " + pickedVariant + " ('"
                + (pickedVariant < multi.Variants.Count ? multi.Variants[(int)pickedVariant].Name : "?") + "'), not the banned default");

            // The chest shop pools drop only the item of their category: the banned syringe is in no pool,
            // the hoof (red rarity) is a legendary item.
            var smallPool = match.Shop?.Purchases.PoolOf(ChestType.Small);
            var legendaryPool = match.Shop?.Purchases.PoolOf(ChestType.Large);
            Check(smallPool != null && legendaryPool != null && !smallPool.Contains("Syringe") && !legendaryPool.Contains("Syringe")
                  && legendaryPool.GetCandidates(DropCategory.Red).Any(candidate => IsNameEntry(candidate.Key, nameof(RoR2.RoR2Content.Items.Hoof)))
                  && !smallPool.GetCandidates(DropCategory.White).Any(candidate => IsNameEntry(candidate.Key, nameof(RoR2.RoR2Content.Items.Hoof))),
                "chest pools: the banned syringe never drops, the hoof drops as a legendary item");

            yield return RunTimerAndScoreboardCheck("lobby before round 1");

            // The host readies up: the round starts with the farming plan from the menu.
            ShopMenu.ToggleReady();
            yield return WaitFor(() => match.Runner != null, ShortFarmSeconds);
            Check(match.Runner != null && match.Runner.Plan.Waves.Count == waveCount - 1,
                "farming plan has " + match.Runner?.Plan.Waves.Count + " waves (menu: " + (waveCount - 1) + ")");

            // The barrier check needs both a body and an arena for the first human; otherwise it
            // is recorded as a failure instead of being skipped.
            var firstHuman = match.Registry.Humans.FirstOrDefault();
            var hostArena = firstHuman != null ? ArenaWorld.Get(firstHuman.Arena) : null;
            if (firstHuman?.Body != null && hostArena != null)
            {
                // The barrier around the host's farming arena.
                yield return BarrierCheck(firstHuman.Body, hostArena, ArenaWorld.Template, "farming arena", "25b-farm-barrier");
            }
            else Fail("farming arena barrier check: the host has no body or arena");
            // After eight seconds of real time into farming, every bot must still stand in the hub
            // and no bot arena may have any spawns.
            yield return new WaitForSecondsRealtime(8f);
            Check(bots.All(entry => entry.Body != null && ArenaWorld.IsInHub(entry.Body.footPosition)), "bots that do not farm stay in the lobby during farming");
            Check(match.Runner != null && bots.All(entry => match.Runner.History(entry.Arena).Count == 0 && !match.Runner.AliveOn(entry.Arena).Any()),
                "no monster spawned on the bots' arenas");

            // The plan and each bot's experience are taken before the round ends, because Runner
            // becomes null once it does and the experience baseline is needed for the deltas.
            var plan = match.Runner.Plan;
            var baseXp = bots.ToDictionary(entry => entry, entry => entry.Experience);
            yield return WaitFor(() => match.Runner == null, 40f);

            // Bots that do not farm are credited the round as a full clear: the whole plan's gold and
            // experience, no race bonus or consolation.
            var fullClear = FarmRewards.FullClearGold(plan, match.Settings.Get(UltimateCombatArena.Core.Configuration.UcaSettings.Economy.WaveClearPercent));
            foreach (var bot in bots)
            {
                // Wave gold must equal the full clear exactly, race and consolation gold must sum
                // to 0, and the experience gained must equal the plan's TotalXp. With kills paying
                // 0, for example, fullClear > TotalGold holds whenever the waves pay anything.
                var wave = match.Rewards.Ledger.GetTotal(bot.Id, GoldReason.FarmAutoClear);
                var other = match.Rewards.Ledger.GetTotal(bot.Id, GoldReason.FarmFirstClear) + match.Rewards.Ledger.GetTotal(bot.Id, GoldReason.FarmConsolation);
                var xp = bot.Experience - baseXp[bot];
                Check(wave == fullClear && fullClear > plan.TotalGold && other == 0 && (long)xp == plan.TotalXp,
                    bot.Core.DisplayName + ": round credited as a full clear (+" + wave + " gold = " + plan.TotalGold
                    + " for kills + " + (fullClear - plan.TotalGold) + " for the waves, +" + xp + " xp of " + plan.TotalXp
                    + "), race bonus or consolation " + other);
            }

            // Gold for kills is off (the builder switch above): only the waves pay.
            Check(plan.TotalGold == 0 && plan.TotalValue > 0 && fullClear > 0, "gold per kill 0: kills pay " + plan.TotalGold
                  + ", the waves still pay " + fullClear + " (round value " + plan.TotalValue + ")");

            // The participants menu: a row per participant; the detail line of a bot starts with its id,
            // lives and gold.
            RosterMenu.Open();
            yield return WaitFor(() => RosterMenu.IsOpen && RosterMenu.RowsShown > 0, 5f);
            Check(RosterMenu.IsOpen && RosterMenu.RowsShown == match.Registry.Count,
                "participants menu: " + RosterMenu.RowsShown + " rows of " + match.Registry.Count + " participants");
            // The selected entry is bots[0], picked by its id; the expected prefix is built from
            // the same id, lives and ledger balance. For id 3 with 2 lives and 150 gold, the
            // summary must start with "3|2|150|".
            var selectedBot = bots[0];
            RosterMenu.Select(selectedBot.Id.Value);
            var expected = selectedBot.Id.Value + "|" + selectedBot.Core.Lives + "|" + match.Rewards.Ledger.GetBalance(selectedBot.Id) + "|";
            // The detail line may update a frame or more after Select, so it is polled for up to
            // five seconds before the final check.
            yield return WaitFor(() => RosterMenu.DetailSummary.StartsWith(expected, StringComparison.Ordinal), 5f);
            Check(RosterMenu.DetailSummary.StartsWith(expected, StringComparison.Ordinal),
                "participants menu: " + selectedBot.Core.DisplayName + " shows '" + RosterMenu.DetailSummary + "' (id|lives|gold|tokens|item stacks|equipment), expected '" + expected + "…'");
            // Counts distinct item indexes in acquisition order that still have a permanent count
            // and a non-hidden definition. With no master it counts 0.
            var watchedInventory = selectedBot.Master != null ? selectedBot.Master.inventory : null;
            var inventoryItems = watchedInventory != null
                ? watchedInventory.itemAcquisitionOrder.Count(index => watchedInventory.GetItemCountPermanent(index) > 0 && ItemCatalog.GetItemDef(index) is { hidden: false })
                : 0;
            // The summary must split into exactly six fields; index 4 is the item stack count and
            // is compared as invariant-culture text.
            var menuLine = RosterMenu.DetailSummary.Split('|');
            Check(menuLine.Length == 6 && menuLine[4] == inventoryItems.ToString(CultureInfo.InvariantCulture),
                "participants menu: " + menuLine.ElementAtOrDefault(4) + " item stacks shown, " + inventoryItems
                + " visible in the inventory (service items such as the level bonus hidden)");
            yield return Capture("26-participants");
            // Close is checked immediately, with no wait in between.
            RosterMenu.Close();
            Check(!RosterMenu.IsOpen, "participants menu closed");

            // Reached only when every step has run; the early return above sets Done on its own
            // path.
            state.Done = true;
        }

        /// <summary>
        /// Whether a key from a settings list or a drop pool names the given item. Letter case is
        /// ignored, as KeyListParser and DropPool ignore it.
        /// </summary>
        private static bool IsNameEntry(string key, string itemName)
            => string.Equals(key, itemName, StringComparison.OrdinalIgnoreCase);
    }
}
