/*
 * Builds and runs the lobby settings window. A single instance sits on a host object. Static calls
 * open it over the current active preset, save and close it, or drive it from tests. The canvas is
 * built once on first open. After that, ShowPage throws away the current page's rows and rebuilds
 * one page: a category list, search results, presets, the bot lineup, the item grid or the
 * survivor grid. Every edit is written to the shared SettingsStore, and then the whole
 * `_refreshers` list runs to repaint what is on screen. Because of that, each page must clear the
 * list before it rebuilds, and must register its state readers ahead of the painters that depend
 * on them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RoR2;
using RoR2.UI;
using TMPro;
using UltimateCombatArena.Characters;
using UltimateCombatArena.Chests;
using UltimateCombatArena.Core.Bots;
using UltimateCombatArena.Core.Chests;
using UltimateCombatArena.Core.Characters;
using UltimateCombatArena.Core.Configuration;
using UltimateCombatArena.Core.Presets;
using UltimateCombatArena.Items;
using UltimateCombatArena.Match;
using UnityEngine;
using UnityEngine.UI;

namespace UltimateCombatArena.UI
{
    /// <summary>
    /// The fullscreen settings window over the lobby: every setting grouped by category with its
    /// name and the actual values, live instead of raw ids, plus pages for items, survivors and
    /// the bot lineup. It closes when the lobby is left.
    /// </summary>
    internal sealed class MatchBuilder : MonoBehaviour
    {
        /// <summary>Status color of an allowed entry, kept in step with the chest item light.</summary>
        private static readonly Color AllowedColor = new(0.43f, 0.77f, 0.31f, 1f);
        /// <summary>Status color of a banned entry, kept in step with the chest item light.</summary>
        private static readonly Color BannedColor = new(0.91f, 0.29f, 0.23f, 1f);

        /// <summary>Survivor roster, built once the game data is up rather than when the addon first loads.</summary>
        private List<SurvivorInfo> _survivors;
        /// <summary>Survivor the skill panel shows, chosen by clicking a survivor.</summary>
        private string _selectedSurvivor;
        /// <summary>Skill slots per survivor body, read once.</summary>
        private readonly Dictionary<string, List<SkillSlotInfo>> _slots = new();
        /// <summary>
        /// Holds the ban lists parsed from the store. It starts empty and is replaced by
        /// ReadCharacterState each time the characters page builds or refreshes. Every survivor and
        /// skill painter reads it, so it has to be current before they run.
        /// </summary>
        private CharacterBans _charBans = new CharacterBans(null, null, null);
        /// <summary>Rebuilds the control values shown after a change, which may adjust others.</summary>
        private readonly List<Action> _refreshers = new();
        /// <summary>Named rows the current page shows, so the tests may check the picture.</summary>
        public static int SurvivorRowCount { get; private set; }
        /// <summary>
        /// Counts the skill cells BuildSkillPanel created. It is reset to zero at the start of each
        /// build, so it only ever describes the skill panel on screen now.
        /// </summary>
        public static int SkillCellCount { get; private set; }

        /// <summary>
        /// Rebuilds the whole characters page even when it is already showing, because the skill
        /// panel is created for one body and cannot be swapped in place. It does nothing until
        /// Install has run.
        /// </summary>
        public static void SelectSurvivor(string body)
        {
            if (_instance != null) { _instance._selectedSurvivor = body; _instance.ShowPage(CharactersPage); }
        }

        /// <summary>
        /// Read once, on first use, and then kept for the life of the instance.
        /// </summary>
        private List<SurvivorInfo> SurvivorList() => _survivors ??= SurvivorData.Survivors();

        private List<SkillSlotInfo> SlotsOf(string body)
        {
            // Caches each body's slots on first request and never drops them. Survivor rows and
            // skill panels share one lookup per body.
            if (!_slots.TryGetValue(body, out var slots)) { slots = SurvivorData.Slots(body); _slots[body] = slots; }
            return slots;
        }

        /// <summary>
        /// Parses all three ban lists from the store again.
        /// </summary>
        private void ReadCharacterState() => _charBans = CharacterBans.FromSettings(_store);

        /// <summary>Survivors and their skills, banned separately for players and for bots.</summary>
        private void BuildCharactersPage(string query)
        {
            // Reads the bans before anything is built, so that build-time lambdas and the first
            // paint see the store as it is now.
            ReadCharacterState();
            // Registered first on purpose. Every later painter in the list then reads freshly
            // parsed bans after a toggle; added after them, they would paint the previous state.
            _refreshers.Add(ReadCharacterState);
            var survivors = SurvivorList();
            // Keeps the selection pointing at a survivor that exists. If it is missing it falls
            // back to the first one. With an empty roster it becomes null, and BuildSkillPanel
            // then draws nothing.
            if (_selectedSurvivor == null || survivors.All(s => s.Body != _selectedSurvivor))
                _selectedSurvivor = survivors.FirstOrDefault()?.Body;

            var hint = UiKit.Fit(UiKit.Text("CharactersHint", _custom, new Vector2(900f, 50f), new Vector2(-110f, 322f), 16f), 11f);
            hint.text = L("UCA_UI_CHARS_HINT");
            hint.color = UiKit.TextMuted;
            hint.enableWordWrapping = true;

            UiKit.Button("CharactersResetAll", _custom, new Vector2(160f, 38f), new Vector2(480f, 322f),
                new Color(0.22f, 0.22f, 0.26f, 1f), L("UCA_UI_CHARS_RESET"), 15f,
                () =>
                {
                    // Clearing all three lists is three separate writes, and a refused write only
                    // reports through the status line. The page is rebuilt afterwards, whatever
                    // the outcome.
                    SetRaw(UcaSettings.Characters.BannedForPlayers, string.Empty);
                    SetRaw(UcaSettings.Characters.BannedForBots, string.Empty);
                    SetRaw(UcaSettings.Characters.BannedSkills, string.Empty);
                    SetStatus(L("UCA_UI_CHARS_RESET_DONE"));
                    ShowPage(CharactersPage);
                });

            var counter = UiKit.Text("CharactersCounter", _custom, new Vector2(560f, 26f), new Vector2(-285f, 284f), 15f);
            counter.color = UiKit.TextMuted;
            // Kept as a refresher rather than set once, so the three totals follow every toggle
            // without a rebuild.
            _refreshers.Add(() => counter.text = string.Format(CultureInfo.InvariantCulture, L("UCA_UI_CHARS_COUNTER"),
                _charBans.PlayerBodies.Count, _charBans.BotBodies.Count, _charBans.Skills.Count));

            // Left: survivors.
            var list = UiKit.ScrollList("SurvivorList", _custom, new Vector2(560f, 610f), new Vector2(-285f, -30f), 4f);
            // Counts only the rows that pass the query. The skill panel may still show a survivor
            // whose row was filtered out.
            SurvivorRowCount = 0;
            // An empty query lets everything through. Otherwise the display name is matched in the
            // current culture and the body id ordinally, both ignoring case.
            foreach (var survivor in survivors.Where(s => query.Length == 0
                    || s.Name.IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0
                    || s.Body.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0))
            {
                // Receives the full roster, not the filtered one, so the guard against banning
                // every survivor always counts all of them.
                AddSurvivorRow(list, survivor, survivors);
                SurvivorRowCount++;
            }

            // Right: the selected survivor and its skills.
            BuildSkillPanel();
            // Paints every control once. This includes ReadCharacterState again, because it is the
            // first entry in the list.
            _refreshers.ForEach(r => r());
        }

        /// <summary>One survivor; clicking its name shows its skills at the right.</summary>
        private void AddSurvivorRow(Transform list, SurvivorInfo survivor, List<SurvivorInfo> all)
        {
            // Names are built from the body id, which keeps them unique, so FindButton can reach
            // each survivor's buttons.
            var row = UiKit.Row("SurvivorRow_" + survivor.Body, list, new Vector2(560f, 70f));
            // The button's background image becomes the card the rest of the row is drawn on, and
            // clicking anywhere on it selects the survivor.
            var (_, back, _) = UiKit.Button("Survivor_" + survivor.Body, row, new Vector2(560f, 70f), Vector2.zero,
                UiKit.CardDark, string.Empty, 12f, () => SelectSurvivor(survivor.Body));
            var panel = back.transform;
            var accent = UiKit.Image("Accent", panel, new Vector2(4f, 70f), new Vector2(-278f, 0f), UiKit.Gold);
            AddTexture(panel, survivor.Portrait, new Vector2(56f, 56f), new Vector2(-240f, 0f));

            var name = UiKit.Text("Name", panel, new Vector2(190f, 30f), new Vector2(-105f, 10f), 19f, FontStyles.Bold);
            name.text = survivor.Name;
            name.enableAutoSizing = true;
            name.fontSizeMin = 12f;
            name.fontSizeMax = 19f;
            var skills = UiKit.Fit(UiKit.Text("Skills", panel, new Vector2(190f, 26f), new Vector2(-105f, -16f), 14f), 10f);
            skills.color = UiKit.TextMuted;

            // Player and bot bans are independent of each other.
            var (_, playersBack, playersLabel) = UiKit.Button("BanPlayers_" + survivor.Body, panel,
                new Vector2(126f, 40f), new Vector2(82f, 0f), AllowedColor, string.Empty, 15f,
                () => ToggleSurvivor(survivor, all, false));
            var (_, botsBack, botsLabel) = UiKit.Button("BanBots_" + survivor.Body, panel,
                new Vector2(126f, 40f), new Vector2(214f, 0f), AllowedColor, string.Empty, 15f,
                () => ToggleSurvivor(survivor, all, true));
            // Both labels shrink between 15 and 10 points, so the longer translated wordings still
            // fit the 126-wide buttons.
            playersLabel.enableAutoSizing = botsLabel.enableAutoSizing = true;
            playersLabel.fontSizeMin = botsLabel.fontSizeMin = 10f;
            playersLabel.fontSizeMax = botsLabel.fontSizeMax = 15f;

            // Repaints the row from `_selectedSurvivor` and `_charBans` alone, so a selection
            // change or a ban toggle needs no rebuild.
            _refreshers.Add(() =>
            {
                var selected = survivor.Body == _selectedSurvivor;
                back.color = selected ? new Color(0.33f, 0.28f, 0.12f, 1f) : UiKit.CardDark;
                accent.gameObject.SetActive(selected);
                var allowedPlayers = !_charBans.IsBodyBanned(survivor.Body, false);
                var allowedBots = !_charBans.IsBodyBanned(survivor.Body, true);
                playersBack.color = allowedPlayers ? AllowedColor : BannedColor;
                botsBack.color = allowedBots ? AllowedColor : BannedColor;
                playersLabel.text = L(allowedPlayers ? "UCA_UI_CHAR_PLAYERS_YES" : "UCA_UI_CHAR_PLAYERS_NO");
                botsLabel.text = L(allowedBots ? "UCA_UI_CHAR_BOTS_YES" : "UCA_UI_CHAR_BOTS_NO");
                // The name dims only when the survivor is banned for both players and bots.
                name.color = allowedPlayers || allowedBots ? Color.white : UiKit.TextMuted;
                // Adds up the banned variants over every slot of this body. For example, one
                // banned utility variant and two banned specials give 3.
                var banned = SlotsOf(survivor.Body).Sum(s => s.Variants.Count(v => _charBans.IsSkillBanned(survivor.Body, v.Key)));
                skills.text = banned == 0 ? string.Empty
                    : "<color=#e9493a>" + string.Format(CultureInfo.InvariantCulture, L("UCA_UI_CHAR_SKILLS_BANNED"), banned) + "</color>";
            });
        }

        /// <summary>Skills of the selected survivor.</summary>
        private void BuildSkillPanel()
        {
            SkillCellCount = 0;
            // Null when nothing is selected or the body is no longer in the roster. In both cases
            // the right half of the page stays empty.
            var survivor = SurvivorList().FirstOrDefault(s => s.Body == _selectedSurvivor);
            if (survivor == null) return;
            UiKit.Image("SkillHeader", _custom, new Vector2(550f, 96f), new Vector2(290f, 236f), UiKit.CardDark);
            AddTexture(_custom, survivor.Portrait, new Vector2(76f, 76f), new Vector2(60f, 236f));
            UiKit.Text("SkillSurvivor", _custom, new Vector2(440f, 36f), new Vector2(330f, 254f), 26f, FontStyles.Bold).text = survivor.Name;
            // Fit is given 10 as its second argument, against a 14-point base size.
            var note = UiKit.Fit(UiKit.Text("SkillNote", _custom, new Vector2(440f, 44f), new Vector2(330f, 214f), 14f, FontStyles.Normal, TextAlignmentOptions.TopLeft), 10f);
            note.text = L("UCA_UI_SKILLS_HINT");
            note.color = UiKit.TextMuted;
            note.enableWordWrapping = true;

            var list = UiKit.ScrollList("SkillList", _custom, new Vector2(550f, 500f), new Vector2(290f, -85f), 4f);

            foreach (var slot in SlotsOf(survivor.Body))
            {
                // Rows are named by slot index, so they stay distinct even when two slots share a
                // kind.
                var row = UiKit.Row("Slot_" + slot.SlotIndex, list, new Vector2(550f, 150f));
                UiKit.Image("Back", row, new Vector2(550f, 150f), Vector2.zero, UiKit.CardDark);
                var slotName = UiKit.Text("SlotName", row, new Vector2(520f, 26f), new Vector2(0f, 58f), 16f, FontStyles.Bold);
                // Takes the slot kind's translation if there is one, falls back to the raw kind
                // name, and shows it in capitals.
                slotName.text = L("UCA_UI_SKILLSLOT_" + slot.Kind.ToString().ToUpperInvariant(), slot.Kind.ToString()).ToUpperInvariant();
                slotName.color = UiKit.Gold;

                // The cells share the row's width equally so a slot never spills over the panel edge.
                const float Width = 520f;
                // Each cell gets at most 104 units. With 3 variants, 520/3 ≈ 173 is capped to 104.
                // With 6 variants, each gets 520/6 ≈ 86.7. The Math.Max guard avoids dividing by
                // zero for a slot with no variants.
                var step = Math.Min(104f, Width / Math.Max(1, slot.Variants.Count));
                for (var i = 0; i < slot.Variants.Count; i++)
                {
                    // Centres run from the row's left edge at -260. With a step of 104, cell 0
                    // sits at -260 + 52 = -208 and cell 1 at -104.
                    AddSkillCell(row, survivor, slot, slot.Variants[i], new Vector2(-Width / 2f + step / 2f + i * step, -2f), step);
                    SkillCellCount++;
                }
            }
        }

        /// <summary>
        /// Builds one clickable skill cell. Its icon, default mark and banned overlay are repainted
        /// by a refresher, and the variant name sits below it.
        /// </summary>
        private void AddSkillCell(Transform row, SurvivorInfo survivor, SkillSlotInfo slot, SkillVariantInfo variant, Vector2 position, float step)
        {
            // Keeps 8 units between neighbouring cells and caps the icon at 76. A step of 104
            // gives 76, and a step of 65 gives 57.
            var size = Math.Min(76f, step - 8f);
            // The name combines body, slot index and variant index, so it is unique across the
            // whole page.
            var (_, back, _) = UiKit.Button($"Skill_{survivor.Body}_{slot.SlotIndex}_{variant.Index}", row, new Vector2(size, size), position,
                new Color(0.2f, 0.21f, 0.25f, 1f), string.Empty, 12f, () => ToggleSkill(survivor, slot, variant));
            var cell = back.transform;
            var icon = UiKit.Image("Icon", cell, new Vector2(size - 6f, size - 6f), Vector2.zero, Color.white, variant.Icon);
            icon.preserveAspect = true;
            // A small gold square in the top-right corner marks the slot's default variant.
            if (variant.Index == slot.DefaultVariant)
                UiKit.Image("Default", cell, new Vector2(12f, 12f), new Vector2(size / 2f - 8f, size / 2f - 8f), UiKit.Gold);
            // The overlay and its X are always built and shown only while banned, so a toggle
            // never has to create objects.
            var bannedBack = UiKit.Image("Banned", cell, new Vector2(size, size), Vector2.zero, new Color(0.5f, 0.05f, 0.05f, 0.5f), null);
            var cross = UiKit.Text("Cross", bannedBack.transform, new Vector2(size, size), Vector2.zero, 40f, FontStyles.Bold, TextAlignmentOptions.Center);
            cross.text = "X";
            cross.color = new Color(1f, 0.35f, 0.3f, 0.9f);
            // Cells are narrow, so the variant's own name keeps it recognizable.
            var nameText = UiKit.Text("Name", row, new Vector2(step - 4f, 34f), position + new Vector2(0f, -size / 2f - 20f), 13f, FontStyles.Normal, TextAlignmentOptions.Center);
            nameText.text = variant.Name;
            nameText.enableWordWrapping = true;
            nameText.enableAutoSizing = true;
            nameText.fontSizeMin = 10f;
            nameText.fontSizeMax = 13f;
            // Hovering puts the variant's name and description into the status line, which stands
            // in for a tooltip.
            HoverTarget.On(back, () => SetStatus($"<b>{variant.Name}</b> — {variant.Description}"));
            _refreshers.Add(() =>
            {
                var banned = _charBans.IsSkillBanned(survivor.Body, variant.Key);
                bannedBack.gameObject.SetActive(banned);
                icon.color = new Color(1f, 1f, 1f, banned ? 0.4f : 1f);
                nameText.color = banned ? new Color(0.9f, 0.4f, 0.35f, 1f) : Color.white;
            });
        }

        /// <summary>
        /// Flips one survivor in either the player ban list or the bot ban list. Banning is refused
        /// if that list would then ban every survivor, so at least one stays allowed on each side.
        /// </summary>
        private void ToggleSurvivor(SurvivorInfo survivor, List<SurvivorInfo> all, bool bot)
        {
            var key = bot ? UcaSettings.Characters.BannedForBots : UcaSettings.Characters.BannedForPlayers;
            var current = bot ? _charBans.BotBodies : _charBans.PlayerBodies;
            // True means this click bans. The body is in the list now only if it is already
            // banned.
            var nowBanned = !current.Contains(survivor.Body);
            // The check is made only when banning. Allowing a survivor again can never empty the
            // roster.
            if (nowBanned && CharacterBans.WouldBanEverySurvivor(all.Select(s => s.Body), current, survivor.Body))
            {
                SetStatus(L("UCA_UI_CHAR_LAST"));
                return;
            }
            // Edits the raw stored string, not the parsed set, so entries the parser keeps but the
            // roster lacks are carried through unchanged. The status line changes only if the
            // store accepts the new value.
            if (SetRaw(key, KeyListParser.WithKey(_store.Get<string>(key), survivor.Body, nowBanned)))
                SetStatus(string.Format(CultureInfo.InvariantCulture, L(bot
                    ? (nowBanned ? "UCA_UI_CHAR_BOTS_BANNED" : "UCA_UI_CHAR_BOTS_ALLOWED")
                    : (nowBanned ? "UCA_UI_CHAR_PLAYERS_BANNED" : "UCA_UI_CHAR_PLAYERS_ALLOWED")), survivor.Name));
            // Runs even after a refusal, so the buttons fall back to what the store actually
            // holds.
            _refreshers.ForEach(r => r());
        }

        /// <summary>
        /// Flips one skill variant's ban. Banning is refused when it would leave the slot with no
        /// allowed variant, so every slot keeps something to equip.
        /// </summary>
        private void ToggleSkill(SurvivorInfo survivor, SkillSlotInfo slot, SkillVariantInfo variant)
        {
            var nowBanned = !_charBans.IsSkillBanned(survivor.Body, variant.Key);
            if (nowBanned && _charBans.WouldBanWholeSlot(survivor.Body, slot.Keys, variant.Key))
            {
                SetStatus(L("UCA_UI_SKILL_LAST"));
                return;
            }
            // Skills are stored in one shared list, keyed by body and variant together, so the
            // same variant key under two survivors never collides.
            var skillKey = CharacterBans.SkillKey(survivor.Body, variant.Key);
            if (SetRaw(UcaSettings.Characters.BannedSkills, KeyListParser.WithKey(
                _store.Get<string>(UcaSettings.Characters.BannedSkills), skillKey, nowBanned)))
                SetStatus(string.Format(CultureInfo.InvariantCulture,
                    L(nowBanned ? "UCA_UI_SKILL_BANNED" : "UCA_UI_SKILL_ALLOWED"), variant.Name, survivor.Name));
            _refreshers.ForEach(r => r());
        }

        /// <summary>
        /// Draws a faint backing square 4 units larger than the portrait, even when there is no
        /// texture, so every row keeps the same frame.
        /// </summary>
        private static void AddTexture(Transform parent, Texture texture, Vector2 size, Vector2 position)
        {
            UiKit.Image("PortraitBack", parent, size + new Vector2(4f, 4f), position, UiKit.WithAlpha(Color.white, 0.08f));
            // The second test is Unity's object truth check. It also catches a texture that has
            // already been destroyed, not only a null reference.
            if (texture == null || !texture) return;
            var image = UiKit.Rect("Portrait", parent, size, position).gameObject.AddComponent<RawImage>();
            image.texture = texture;
            // Clicks pass through the portrait to the button underneath.
            image.raycastTarget = false;
        }

        /// <summary>
        /// The one builder. Install creates it, and every static entry point works through it.
        /// </summary>
        private static MatchBuilder _instance;

        /// <summary>
        /// Open means the instance exists, its canvas has been built, and the canvas is active.
        /// Close only deactivates it.
        /// </summary>
        public static bool IsOpen => _instance != null && _instance._root != null && _instance._root.activeSelf;

        /// <summary>What the open builder is editing. Null while no editor window is on screen.</summary>
        public static SettingsStore Editing => IsOpen ? _instance._store : null;

        /// <summary>
        /// Last status line of the open builder, for tests that drive its buttons without mouse
        /// input: a button's outcome is announced here rather than by a screenshot diff.
        /// </summary>
        public static string Status => _instance != null && _instance._root != null ? _instance._status.text : string.Empty;

        /// <summary>Tab the open builder is showing, for the same reason as <see cref="Status"/>.</summary>
        public static string CurrentPage => _instance?._page ?? string.Empty;

        /// <summary>
        /// Only the first call adds the component. Later calls are ignored, even with a different
        /// host.
        /// </summary>
        public static void Install(GameObject host)
        {
            if (_instance == null) _instance = host.AddComponent<MatchBuilder>();
        }

        /// <summary>
        /// Reloads the store from the active preset file on every open, so edits from a session
        /// closed without saving are dropped. The canvas is built on the first open only, and every
        /// open starts on the "General" page with the hint in the status line.
        /// </summary>
        public static void Open()
        {
            if (_instance == null) return;
            // Also sets `_presetName` through the out parameter, which later saves and share codes
            // write under.
            _instance._store = HostPresetFile.LoadActiveStore(out _instance._presetName);
            if (_instance._root == null) _instance.Build();
            _instance._root.SetActive(true);
            _instance.SetCursor(true);
            _instance.ShowPage("General");
            _instance.SetStatus(L("UCA_UI_BUILDER_HINT"));
        }

        /// <summary>
        /// Writes the store under the current preset name and announces it on the pregame panel
        /// before hiding. It does nothing while the window is closed.
        /// </summary>
        public static void SaveAndClose()
        {
            if (_instance == null || !IsOpen) return;
            HostPresetFile.SaveActive(_instance._presetName, _instance._store);
            PreGamePanel.Notify(Format("UCA_UI_SAVED", _instance._presetName));
            Close();
        }

        /// <summary>
        /// Hides the canvas but keeps it and the store, and returns the cursor opener. Nothing is
        /// saved.
        /// </summary>
        public static void Close()
        {
            if (_instance?._root == null) return;
            _instance._root.SetActive(false);
            _instance.SetCursor(false);
        }

        /// <summary>
        /// Lets outside code such as tests switch tabs. It does nothing before Install.
        /// </summary>
        public static void ShowPageStatic(string page) => _instance?.ShowPage(page);

        /// <summary>
        /// A built button by its name, for the automated test of the pregame flow. Buttons are created
        /// here and nowhere else, so the name is the only stable address. Null when the name is unknown.
        /// </summary>
        public static Button FindButton(string name)
        {
            var root = _instance?._root;
            // Inactive children are included, so buttons on hidden parts of the page can still be
            // found. Only the first button with the given name is returned.
            return root == null ? null : root.GetComponentsInChildren<Button>(true).FirstOrDefault(b => b.name == name);
        }

        /// <summary>The table filter box, for driving the search the same way a player would.</summary>
        public static TMP_InputField FindInput(string name)
        {
            var root = _instance?._root;
            return root == null ? null : root.GetComponentsInChildren<TMP_InputField>(true).FirstOrDefault(i => i.name == name);
        }

        /// <summary>
        /// Setting the text fires the field's change listener, which rebuilds the current page with
        /// the new query.
        /// </summary>
        public static void SetSearch(string text) { if (_instance != null && IsOpen) _instance._search.text = text; }

        /// <summary>Number of rows the open builder is showing, so a test may tell a filled table from an empty one.</summary>
        public static int RowCount => _instance == null || !IsOpen ? 0 : _instance._list.childCount;

        /// <summary>Names of the open builder's rows, so a test may check the picture and not the setting.</summary>
        public static List<string> RowNames()
        {
            // On the item and survivor pages the row list is emptied and hidden, so this returns
            // no names there.
            var names = new List<string>();
            if (_instance != null && IsOpen)
                foreach (RectTransform row in _instance._list)
                    names.Add(row.name);
            return names;
        }

        /// <summary>
        /// The label texts each row carries directly, in child order, so a test may check that long
        /// wording stays inside its own row.
        /// </summary>
        public static List<TextMeshProUGUI> RowTexts()
        {
            // Only direct children named Name, Desc or Text count, which leaves out button labels
            // and nested captions.
            var texts = new List<TextMeshProUGUI>();
            if (_instance != null && IsOpen)
                foreach (RectTransform row in _instance._list)
                    texts.AddRange(row.GetComponentsInChildren<TextMeshProUGUI>(true)
                        .Where(t => t.transform.parent == row && (t.name == "Name" || t.name == "Desc" || t.name == "Text")));
            return texts;
        }

        /// <summary>
        /// Polled every frame, but only while the window is open.
        /// </summary>
        private void Update()
        {
            if (!IsOpen) return;
            // Escape behaves like Cancel: it closes without saving.
            if (Input.GetKeyDown(KeyCode.Escape)) { Close(); return; }
            // Leaving the lobby takes the builder with it, it never stays over a run.
            if (!PreGameController.instance || Run.instance) Close();
        }

        /// <summary>
        /// Returns the cursor opener if the component is destroyed while open. SetCursor does
        /// nothing if none is held.
        /// </summary>
        private void OnDestroy() => SetCursor(false);

        /// <summary>Tabs in reading order; categories not listed follow in their declared order.</summary>
        private static readonly SettingCategory[] TabOrder =
        {
            SettingCategory.General, SettingCategory.Timers, SettingCategory.Bots, SettingCategory.Chests,
        };

        /// <summary>
        /// Categories whose settings are shown on another category's page instead of a tab of their own.
        /// The category a setting keeps stays its real one, only the page moves.
        /// </summary>
        private static readonly Dictionary<SettingCategory, SettingCategory> SharedPage = new()
        {
            [SettingCategory.PvPArena] = SettingCategory.FarmingArena,
            [SettingCategory.Outsider] = SettingCategory.Economy,
        };

        /// <summary>
        /// Page names for the non-category pages. Category pages use the enum value's name as their
        /// page string.
        /// </summary>
        private const string PresetsPage = "Presets";
        private const string ItemsPage = "Items";
        private const string CharactersPage = "Characters";

        /// <summary>
        /// Every list row is 1120 wide. The text column starts 548 left of the row's centre and is
        /// 600 wide, so it spans -548 to 52 and leaves the right side for controls.
        /// </summary>
        private const float ListWidth = 1120f;
        private const float TextLeft = -548f;
        private const float TextWidth = 600f;

        private GameObject _root;
        /// <summary>
        /// The scrolling row list used by category, search, presets and bots pages. ShowPage
        /// empties it every time.
        /// </summary>
        private RectTransform _list;
        /// <summary>Surface of the items and characters tabs, which cannot live in the row list.</summary>
        private RectTransform _custom;
        /// <summary>
        /// The scroll list's parent object. ShowPage switches this, not the list itself, to hide
        /// the whole scroll area.
        /// </summary>
        private GameObject _listViewport;
        private TextMeshProUGUI _title;
        private TextMeshProUGUI _status;
        private TMP_InputField _search;
        /// <summary>
        /// Replaced by the active preset's store on each Open. This default instance only covers
        /// use before the first open.
        /// </summary>
        private SettingsStore _store = UcaSettings.CreateDefaultStore();
        private string _presetName = "Balanced Arena";
        private string _page = "General";
        private readonly Dictionary<string, Image> _tabs = new();
        /// <summary>
        /// Starts at the first ChestType value, and the picker changes it. It is kept across page
        /// changes and openings.
        /// </summary>
        private ChestType _chest;
        /// <summary>
        /// True while this builder holds one of the cursor openers of the local user's event
        /// system.
        /// </summary>
        private bool _cursor;
        /// <summary>
        /// Whatever was last typed into the preset name box. SaveAs reads it, and it is not cleared
        /// after a save.
        /// </summary>
        private string _newPresetName = string.Empty;

        /// <summary>
        /// Creates the whole window once. The dim, the frame, the title, the search box, the tab
        /// column, the two page surfaces and the footer buttons all hang under one overlay canvas.
        /// </summary>
        private void Build()
        {
            _root = new GameObject("UCA_MatchBuilder");
            // The root survives scene loads, so the built window can be reused by later lobbies.
            DontDestroyOnLoad(_root);
            var canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // This sorting order draws the window above overlay canvases with a lower order.
            canvas.sortingOrder = 450;
            var scaler = _root.AddComponent<CanvasScaler>();
            // Scales against a 1920×1080 reference, weighting width and height equally, so the
            // fixed positions below hold at other resolutions.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            _root.AddComponent<GraphicRaycaster>();

            // Full-cover dim blocks the lobby behind it.
            UiKit.Image("Dim", _root.transform, new Vector2(4000f, 3000f), Vector2.zero, new Color(0f, 0f, 0f, 0.6f)).raycastTarget = true;
            var window = UiKit.Image("Window", _root.transform, new Vector2(1500f, 880f), Vector2.zero, UiKit.PanelDark).transform;
            UiKit.Image("Line", window, new Vector2(1500f, 3f), new Vector2(0f, 380f), UiKit.WithAlpha(UiKit.Gold, 0.8f));

            _title = UiKit.Text("Title", window, new Vector2(1100f, 44f), new Vector2(-150f, 410f), 30f, FontStyles.Bold);
            UiKit.Button("Close", window, new Vector2(44f, 44f), new Vector2(720f, 410f),
                new Color(0.3f, 0.1f, 0.1f, 1f), "X", 22f, Close);

            // Both the submit callback and the change listener rebuild the current page with the
            // new query. Every keystroke therefore produces a fresh page.
            _search = UiKit.Input("Search", window, new Vector2(300f, 44f), new Vector2(-580f, 340f), 20f, text =>
            {
                ShowPage(_page);
            });
            _search.onValueChanged.AddListener(_ => ShowPage(_page));
            (_search.placeholder as TextMeshProUGUI).text = L("UCA_UI_SEARCH");

            // Tabs go down the left side from y = 290, 44 units apart. Presets is first, then the
            // categories.
            var y = 290f;
            AddTab(window, PresetsPage, L("UCA_UI_PRESETS"), ref y);
            // Lists the preferred categories first, then any other enum values in their declared
            // order. Except removes the ones already listed.
            foreach (var category in TabOrder.Concat(Enum.GetValues(typeof(SettingCategory)).Cast<SettingCategory>().Except(TabOrder)))
            {
                // A category folded into another page has no tab of its own, nor has one without
                // implemented settings.
                if (!SharedPage.ContainsKey(category)
                        && PageCategories(category).Any(c => UcaSettings.Schema.InCategory(c).Any(d => d.Status == ImplementationStatus.InGame)))
                {
                    // FarmingArena uses a tab label of its own. Every other category uses its category
                    // name token.
                    var label = category == SettingCategory.FarmingArena
                        ? L("UCA_UI_ARENAS_TAB")
                        : L("UCA_SETCAT_" + category.ToString().ToUpperInvariant());
                    AddTab(window, category.ToString(), label, ref y);
                }
                // The items tab follows Chests once the rarity setting is implemented.
                if (category == SettingCategory.Chests && UcaSettings.Chests.ItemRarity.Status == ImplementationStatus.InGame)
                    AddTab(window, ItemsPage, L("UCA_UI_ITEMS_TAB"), ref y);
            }

            // The list and the custom surface cover the same rectangle. ShowPage makes exactly one
            // of them visible.
            _list = UiKit.ScrollList("List", window, new Vector2(1140f, 700f), new Vector2(170f, -20f), 6f);
            _listViewport = _list.parent.gameObject;
            // The items and characters pages lay out their own surface instead of the scroll list.
            _custom = UiKit.Rect("Page", window, new Vector2(1140f, 700f), new Vector2(170f, -20f));

            _status = UiKit.Fit(UiKit.Text("Status", window, new Vector2(780f, 62f), new Vector2(-320f, -405f), 16f), 11f);
            _status.color = UiKit.TextMuted;

            // Resets every setting in the store, not only the current page's, then rebuilds the
            // current page to show it.
            UiKit.Button("ResetAll", window, new Vector2(200f, 46f), new Vector2(250f, -405f),
                new Color(0.22f, 0.22f, 0.26f, 1f), L("UCA_UI_RESET_ALL"), 18f,
                () => { _store.ResetToDefaults(); ShowPage(_page); SetStatus(L("UCA_UI_RESET_DONE")); });
            UiKit.Button("Cancel", window, new Vector2(170f, 46f), new Vector2(450f, -405f),
                new Color(0.22f, 0.22f, 0.26f, 1f), L("UCA_UI_CANCEL"), 18f, Close);
            UiKit.Button("Save", window, new Vector2(220f, 46f), new Vector2(650f, -405f),
                new Color(0.25f, 0.45f, 0.2f, 1f), L("UCA_UI_SAVE"), 20f, SaveAndClose);
        }

        /// <summary>
        /// Adds one tab button at the current y and moves y down for the next one. Its background
        /// is registered so ShowPage can light the current tab.
        /// </summary>
        private void AddTab(Transform window, string page, string label, ref float y)
        {
            var (_, back, tabLabel) = UiKit.Button("Tab_" + page, window, new Vector2(300f, 40f), new Vector2(-580f, y),
                UiKit.CardDark, label, 18f, () => { _search.SetTextWithoutNotify(string.Empty); ShowPage(page); });
            tabLabel.alignment = TextAlignmentOptions.Center;
            _tabs[page] = back;
            y -= 44f;
        }

        /// <summary>
        /// The only place content is built. It records the page, updates tab lights, the
        /// placeholder and the title, destroys both surfaces' children, drops the old refreshers,
        /// and then hands off to one page builder.
        /// </summary>
        private void ShowPage(string page)
        {
            _page = page;
            // While searching, no single tab is the page, so none of them may stay lit.
            var grid = page == ItemsPage || page == CharactersPage;
            foreach (var (key, back) in _tabs)
                back.color = key == page && (_search.text.Length == 0 || grid) ? UiKit.Darken(UiKit.Gold, 0.45f) : UiKit.CardDark;
            (_search.placeholder as TextMeshProUGUI).text = L(
                page == ItemsPage ? "UCA_UI_SEARCH_ITEMS" : page == CharactersPage ? "UCA_UI_SEARCH_SURVIVORS" : "UCA_UI_SEARCH");
            // The title follows `_presetName`, so a load or a save-as shows on the next rebuild.
            _title.text = Format("UCA_UI_BUILDER_TITLE", PresetTitle(_presetName));
            for (var i = _list.childCount - 1; i >= 0; i--) Destroy(_list.GetChild(i).gameObject);
            for (var i = _custom.childCount - 1; i >= 0; i--) Destroy(_custom.GetChild(i).gameObject);
            // The old refreshers point at widgets that were just destroyed. They must go before
            // the new page adds its own.
            _refreshers.Clear();
            // The items and characters pages build their own surface, so the row list stands by.
            _listViewport.SetActive(!grid);
            _custom.gameObject.SetActive(grid);

            // Trimmed, so a search made only of spaces counts as no search.
            var query = _search.text.Trim();
            if (page == ItemsPage) { BuildItemsPage(query); return; }
            if (page == CharactersPage) { BuildCharactersPage(query); return; }
            // Searching wins over the tab: a player looking for "regen" should see it whatever
            // the tab, and a fresh search should not open scrolled to where the old one was.
            if (query.Length > 0) { BuildSearchResults(query); return; }

            if (page == PresetsPage) { BuildPresetsPage(); return; }
            // The Bots tab's page string is its category name. It is caught here so it gets the
            // lineup page and not the plain category page.
            if (page == "Bots") { BuildBotsPage(); return; }
            // A page string that names no category leaves the list empty.
            if (Enum.TryParse<SettingCategory>(page, out var category)) BuildCategoryPage(category);
        }

        // --- pages ------------------------------------------------------------

        private static IEnumerable<SettingDefinition> Editable() => UcaSettings.Schema.All.Where(IsEditable);

        /// <summary>
        /// Keys listed in SettingSections.OwnPageKeys never get a row or a search hit. They are
        /// edited only by their own pages.
        /// </summary>
        private static bool IsEditable(SettingDefinition def) =>
            def.Status == ImplementationStatus.InGame && !SettingSections.OwnPageKeys.Contains(def.Key);

        /// <summary>
        /// Searches the translated name, the translated description and the raw key, ignoring case,
        /// so a key typed from a log also matches.
        /// </summary>
        private static bool Matches(SettingDefinition def, string query) =>
            Name(def).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0
            || Description(def).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0
            || def.Key.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// Lists a category page: an intro, the sections of the page's categories, the chest picker
        /// with the chosen chest's sections on the Chests page, and then any leftover settings
        /// under a catch-all heading.
        /// </summary>
        private void BuildCategoryPage(SettingCategory category)
        {
            // The empty fallback makes a missing hint translation an empty string, which AddIntro
            // skips.
            AddIntro(L($"UCA_SETCAT_{category.ToString().ToUpperInvariant()}_HINT", string.Empty));
            // Collects every setting already placed, so the leftover pass at the end does not
            // repeat it.
            var shown = new HashSet<SettingDefinition>();
            var categories = PageCategories(category).ToList();
            // Sections with nothing editable are dropped before counting, so they neither take a
            // heading nor force headings on the others.
            var sections = categories.SelectMany(SettingSections.In).Where(s => s.Settings.Any(IsEditable)).ToList();
            // A folded-in section gets a heading of its own even when it is the page's only one, so a
            // player who opens Chests still sees that it holds more than the chest rate.
            var titled = sections.Count > 1 || category == SettingCategory.Chests;
            // Headings appear only when there is more than one section, or on Chests. For example,
            // a page with one section lists its rows with no heading.
            foreach (var section in sections) AddSection(section, titled, shortChestNames: false, shown);
            if (category == SettingCategory.Chests)
            {
                BuildChestPicker();
                // Only the selected chest's sections are listed. Switching chests rebuilds the
                // page through the picker.
                foreach (var section in SettingSections.ForChest(_chest).Where(s => s.Settings.Any(IsEditable)))
                    AddSection(section, titled: true, shortChestNames: true, shown);
            }
            // Settings that belong to a particular chest are left out here. They appear only
            // through the picker for their own chest.
            var rest = Editable().Where(d => categories.Contains(d.Category) && !shown.Contains(d) && !SettingSections.ChestOf(d).HasValue).ToList();
            if (rest.Count > 0)
            {
                AddHeader(L("UCA_SETSECTION_OTHER"));
                rest.ForEach(d => AddSettingRow(d));
            }
        }
        /// <summary>The category a page shows, then the ones folded into it.</summary>
        private static IEnumerable<SettingCategory> PageCategories(SettingCategory page) =>
            new[] { page }.Concat(SharedPage.Where(kv => kv.Value == page).Select(kv => kv.Key));

        /// <summary>
        /// Adds one section's editable rows, with its heading when titled is set. The heading falls
        /// back to the section id when the title token has no translation. Every row is recorded in
        /// `shown`.
        /// </summary>
        private void AddSection(SettingSection section, bool titled, bool shortChestNames, HashSet<SettingDefinition> shown)
        {
            if (titled) AddHeader(L(section.TitleToken, section.Id));
            foreach (var def in section.Settings.Where(IsEditable))
            {
                AddSettingRow(def, shortChestNames);
                shown.Add(def);
            }
        }

        /// <summary>Which chest the settings below edit.</summary>
        private void BuildChestPicker()
        {
            // One button per ChestType, sharing the row width equally. With 4 chest types each
            // cell is 280 wide, and the centres sit at -420, -140, 140 and 420.
            AddHeader(L("UCA_SETSECTION_CHEST_PICK"));
            var row = UiKit.Row("ChestPicker", _list, new Vector2(ListWidth, 56f));
            var chestTypes = (ChestType[])Enum.GetValues(typeof(ChestType));
            var cell = ListWidth / chestTypes.Length;
            for (var i = 0; i < chestTypes.Length; i++)
            {
                // Copied into a local so each button's lambda captures its own chest, not the loop
                // counter.
                var type = chestTypes[i];
                var selected = type == _chest;
                var (_, _, label) = UiKit.Button("Chest_" + type, row, new Vector2(cell - 8f, 50f), new Vector2(-ListWidth / 2f + cell * (i + 0.5f), 0f),
                    selected ? UiKit.Darken(UiKit.Gold, 0.45f) : UiKit.CardDark, L("UCA_CHEST_" + type.ToString().ToUpperInvariant(), type.ToString()), 18f,
                    () => { _chest = type; ShowPage("Chests"); });
                // Narrow cells shrink the chest name rather than clipping it.
                label.enableAutoSizing = true;
                label.fontSizeMin = 12f;
                label.fontSizeMax = 18f;
                label.color = selected ? Color.white : UiKit.TextMuted;
            }
        }
        /// <summary>
        /// Every setting whose name or wording matches, across all categories. A player does not know
        /// which tab holds "shrine", so the search reads the catalog's own words - the same ones the
        /// tabs show - rather than making them learn its layout.
        /// </summary>
        private void BuildSearchResults(string query)
        {
            // Walks the categories in tab order but groups hits under each setting's real
            // category. Folded-in categories such as PvPArena therefore get a heading of
            // their own here.
            var categories = TabOrder.Concat(Enum.GetValues(typeof(SettingCategory)).Cast<SettingCategory>().Except(TabOrder));
            var total = 0;
            foreach (var category in categories)
            {
                var matches = Editable().Where(d => d.Category == category && Matches(d, query)).ToList();
                if (matches.Count == 0) continue;
                // Falls back to the enum name when a category token has no translation.
                AddHeader(L("UCA_SETCAT_" + category.ToString().ToUpperInvariant(), category.ToString()));
                matches.ForEach(d => AddSettingRow(d));
                total += matches.Count;
            }
            // With no hits at all the page shows a single line saying nothing matched, not a blank
            // list.
            if (total == 0) AddIntro(L("UCA_UI_SEARCH_NOTHING"));
        }

        /// <summary>
        /// One entry in the item grid, holding its drop-catalog key, display text, natural rarity,
        /// icon index and DLC or mod flags.
        /// </summary>
        private sealed class ItemEntry
        {
            public string Key = string.Empty;
            public string Name = string.Empty;
            public string Description = string.Empty;
            public DropCategory Natural;
            public PickupIndex Index;
            public bool IsDlc;
            public bool IsModded;
        }

        /// <summary>
        /// A cell and row height of 78 for the grid. AddSettingRow reuses it as the smallest card
        /// height. Fourteen cells fill 1092 of the grid's width.
        /// </summary>
        private const float ItemCell = 78f;
        private const int ItemsPerRow = 14;
        /// <summary>
        /// SetItemFilter accepts only these names, and the filter buttons are built from this
        /// array.
        /// </summary>
        private static readonly string[] ItemFilters = { "All", "Banned", "Changed", "Equipment" };
        private List<ItemEntry> _itemEntries;
        private string _selectedItem;
        private string _itemFilter = "All";
        /// <summary>
        /// Both the ban set and the rarity overrides ignore case, so a key stored in another casing
        /// still matches its entry.
        /// </summary>
        private HashSet<string> _bannedItems = new(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, DropCategory> _itemRarity = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Counts the cells built on the current items page. It is reset at each build.
        /// </summary>
        public static int ItemCellCount { get; private set; }

        /// <summary>Programmatic selection, for tests that drive the detail view without mouse input.</summary>
        public static void SelectItem(string key) => _instance?.SelectItemInternal(key);

        /// <summary>
        /// An unknown filter name is ignored, and the page stays as it is.
        /// </summary>
        public static void SetItemFilter(string filter)
        {
            if (_instance != null && ItemFilters.Contains(filter))
            {
                _instance._itemFilter = filter;
                _instance.ShowPage(ItemsPage);
            }
        }

        /// <summary>The game's whole item table, built once from the drop catalog and cached.</summary>
        private List<ItemEntry> ItemEntries()
        {
            // Built once per instance. Entries whose drop catalog marks them as never dropping are
            // left out.
            if (_itemEntries != null) return _itemEntries;
            var entries = new List<ItemEntry>();
            foreach (var dropEntry in GameDropCatalog.Build().Where(e => !e.NeverDrop))
            {
                var equipment = ItemRarity.IsEquipment(dropEntry.Category);
                // The key is the fallback name when the game has no definition for it. The
                // description then stays empty.
                var name = dropEntry.Key;
                var description = string.Empty;
                if (equipment)
                {
                    var def = EquipmentCatalog.GetEquipmentDef(EquipmentCatalog.FindEquipmentIndex(dropEntry.Key));
                    if (def != null) { name = Language.GetString(def.nameToken); description = Language.GetString(def.pickupToken); }
                }
                else
                {
                    var def = ItemCatalog.GetItemDef(ItemCatalog.FindItemIndex(dropEntry.Key));
                    if (def != null) { name = Language.GetString(def.nameToken); description = Language.GetString(def.pickupToken); }
                }
                entries.Add(new ItemEntry
                {
                    Key = dropEntry.Key,
                    Natural = dropEntry.Category,
                    Name = name,
                    Description = description,
                    Index = PickupIcons.IndexFor(dropEntry.Key, dropEntry.Category),
                    IsDlc = dropEntry.IsDlc,
                    IsModded = dropEntry.IsModded,
                });
            }
            // Sorted by natural rarity, in the enum's numeric order, then by name in the current
            // culture, so each rarity forms one block of the grid.
            _itemEntries = entries.OrderBy(e => (int)e.Natural).ThenBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            return _itemEntries;
        }

        /// <summary>Banned item keys and rarity overrides of the store being edited.</summary>
        private void ReadItemState()
        {
            // Replaces both sets from the store's raw strings. The items page registers this as
            // its first refresher.
            _bannedItems = KeyListParser.ParseKeys(_store.Get(UcaSettings.Chests.Blacklist));
            _itemRarity = ItemRarity.Parse(_store.Get(UcaSettings.Chests.ItemRarity));
        }

        /// <summary>Effective category of an entry: its natural one unless the store moved it.</summary>
        private DropCategory EffectiveRarity(ItemEntry e) => ItemRarity.Effective(e.Natural, e.Key, _itemRarity);

        /// <summary>
        /// An entry must match the query by name or key, and then pass the chosen filter. Changed
        /// compares the effective rarity with the natural one, and Equipment checks the effective
        /// rarity.
        /// </summary>
        private bool PassesFilter(ItemEntry e, string query)
        {
            if (query.Length > 0 && e.Name.IndexOf(query, StringComparison.CurrentCultureIgnoreCase) < 0 && e.Key.IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0)
                return false;
            var effective = EffectiveRarity(e);
            switch (_itemFilter)
            {
                case "Banned": return _bannedItems.Contains(e.Key);
                case "Changed": return effective != e.Natural;
                case "Equipment": return ItemRarity.IsEquipment(effective);
                case "All": return true;
                default: return effective.ToString() == _itemFilter;
            }
        }

        private void BuildItemsPage(string query)
        {
            // The same order as the characters page: read first, then register first, so the
            // painters added later see the current bans and rarities.
            ReadItemState();
            _refreshers.Add(ReadItemState);
            var all = ItemEntries();
            // Built before the filters and the grid, so its refresher runs before the cells'
            // refreshers.
            BuildItemDetail();
            // Filter buttons start at x = -510 and step 122 (a 116-wide button plus a 6-unit gap),
            // giving -510, -388, -266 and -144.
            var x = -510f;
            foreach (var filter in ItemFilters)
            {
                var selected = filter == _itemFilter;
                var (_, _, label) = UiKit.Button("ItemFilter_" + filter, _custom, new Vector2(116f, 38f), new Vector2(x, 150f),
                    selected ? UiKit.Darken(UiKit.Gold, 0.45f) : UiKit.CardDark, FilterLabel(filter), 15f,
                    () => { _itemFilter = filter; ShowPage(ItemsPage); });
                label.enableAutoSizing = true;
                label.fontSizeMin = 10f;
                label.fontSizeMax = 15f;
                x += 122f;
            }
            UiKit.Button("ItemsResetAll", _custom, new Vector2(150f, 38f), new Vector2(490f, 150f),
                new Color(0.22f, 0.22f, 0.26f, 1f), L("UCA_UI_ITEMS_RESET"), 15f,
                () =>
                {
                    // The ban list goes back to its default contents, not to an empty list. Rarity
                    // overrides are cleared completely.
                    SetRaw(UcaSettings.Chests.Blacklist, UcaSettings.Chests.Blacklist.DefaultValue);
                    SetRaw(UcaSettings.Chests.ItemRarity, string.Empty);
                    SetStatus(L("UCA_UI_ITEMS_RESET_DONE"));
                    ShowPage(ItemsPage);
                });

            // The filtered list is fixed for this build. A toggle repaints cells and counters but
            // does not add or remove cells until the page is rebuilt.
            var shown = all.Where(e => PassesFilter(e, query)).ToList();
            var counter = UiKit.Text("ItemsCounter", _custom, new Vector2(ListWidth, 26f), new Vector2(0f, 113f), 16f);
            counter.color = UiKit.TextMuted;
            // The counter's figures are: shown, total, banned, and re-rated (effective rarity
            // differs from the natural one).
            _refreshers.Add(() => counter.text = string.Format(CultureInfo.InvariantCulture, L("UCA_UI_ITEMS_COUNTER"),
                shown.Count, all.Count, all.Count(e => _bannedItems.Contains(e.Key)), all.Count(e => EffectiveRarity(e) != e.Natural)));

            var list = UiKit.ScrollList("ItemGrid", _custom, new Vector2(1140f, 446f), new Vector2(0f, -127f), 2f);
            ItemCellCount = 0;
            if (shown.Count == 0)
            {
                var row = UiKit.Row("NoItems", list, new Vector2(ListWidth - 20f, 50f));
                var text = UiKit.Text("Text", row, new Vector2(1080f, 50f), Vector2.zero, 18f, FontStyles.Italic);
                text.text = L("UCA_UI_ITEMS_NONE");
                text.color = UiKit.TextMuted;
            }
            // Cuts the list into rows of 14. For example, 30 items give rows of 14, 14 and 2.
            // Cells sit at x = -507 + 78·j, so j = 13 lands at 507.
            for (var i = 0; i < shown.Count; i += ItemsPerRow)
            {
                var row = UiKit.Row("ItemRow" + (i / ItemsPerRow), list, new Vector2(ListWidth - 28f, ItemCell));
                for (var j = 0; j < ItemsPerRow && i + j < shown.Count; j++)
                {
                    AddItemCell(row, shown[i + j], new Vector2(-507f + j * ItemCell, 0f));
                    ItemCellCount++;
                }
            }
            _refreshers.ForEach(r => r());
        }

        /// <summary>
        /// Detail panel above the filters: frame in the item's effective rarity light, name, and the
        /// game's own description, then the actions. Hidden until an item is picked, since a
        /// blank panel would suggest an action the page is not offering.
        /// </summary>
        private void BuildItemDetail()
        {
            // The hint and the detail panel occupy the same rectangle. The refresher shows exactly
            // one of them, depending on whether an item is selected.
            UiKit.Image("ItemDetailBack", _custom, new Vector2(ListWidth, 160f), new Vector2(0f, 262f), UiKit.CardDark);
            var hint = UiKit.Fit(UiKit.Text("ItemHint", _custom, new Vector2(1060f, 120f), new Vector2(0f, 262f), 19f, FontStyles.Italic, TextAlignmentOptions.Center), 13f);
            hint.text = L("UCA_UI_ITEMS_HINT");
            hint.color = UiKit.TextMuted;
            hint.enableWordWrapping = true;

            var detail = UiKit.Rect("ItemDetail", _custom, new Vector2(ListWidth, 160f), new Vector2(0f, 262f)).gameObject;
            var panel = detail.transform;
            var frame = UiKit.Image("Frame", panel, new Vector2(120f, 120f), new Vector2(-480f, 0f), UiKit.CardDark);
            var border = UiKit.Image("Border", frame.transform, new Vector2(120f, 4f), new Vector2(0f, -58f), Color.white);
            var icon = UiKit.Image("Icon", frame.transform, new Vector2(104f, 104f), Vector2.zero, new Color(1f, 1f, 1f, 0f));
            icon.preserveAspect = true;
            var name = UiKit.Text("Name", panel, new Vector2(560f, 36f), new Vector2(-120f, 52f), 26f, FontStyles.Bold);
            name.enableAutoSizing = true;
            name.fontSizeMin = 16f;
            name.fontSizeMax = 26f;
            var rarity = UiKit.Text("Rarity", panel, new Vector2(560f, 28f), new Vector2(-120f, 20f), 18f);
            var description = UiKit.Fit(UiKit.Text("Description", panel, new Vector2(560f, ItemCell), new Vector2(-120f, -39f), 16f, FontStyles.Normal, TextAlignmentOptions.TopLeft), 11f);
            description.color = UiKit.TextMuted;

            // The ban button's label and colour are filled in by the refresher. Clicking it acts
            // on whichever item is selected at that moment.
            var (_, banBack, banLabel) = UiKit.Button("ItemBan", panel, new Vector2(300f, 44f), new Vector2(380f, 48f),
                UiKit.CardDark, string.Empty, 18f, ToggleSelectedBan);
            UiKit.Image("RarityBack", panel, new Vector2(204f, 44f), new Vector2(380f, -4f), new Color(0.02f, 0.025f, 0.03f, 1f));
            var rarityValue = UiKit.Text("ItemRarityValue", panel, new Vector2(196f, 44f), new Vector2(380f, -4f), 18f, FontStyles.Bold, TextAlignmentOptions.Center);
            UiKit.Button("ItemRarity_Prev", panel, new Vector2(44f, 44f), new Vector2(252f, -4f),
                new Color(0.25f, 0.25f, 0.3f, 1f), "◀", 20f, () => CycleSelectedRarity(-1));
            UiKit.Button("ItemRarity_Next", panel, new Vector2(44f, 44f), new Vector2(508f, -4f),
                new Color(0.25f, 0.25f, 0.3f, 1f), "▶", 20f, () => CycleSelectedRarity(1));
            UiKit.Button("ItemReset", panel, new Vector2(300f, 36f), new Vector2(380f, -54f),
                new Color(0.22f, 0.22f, 0.26f, 1f), L("UCA_UI_ITEM_DEFAULT"), 16f, ResetSelectedItem);

            // Remembers which pickup's icon was last requested, so the sprite is fetched only when
            // the selection changes.
            var shown = PickupIndex.none;
            _refreshers.Add(() =>
            {
                var entry = SelectedItemEntry();
                hint.gameObject.SetActive(entry == null);
                detail.SetActive(entry != null);
                if (entry == null) return;
                var effective = EffectiveRarity(entry);
                var banned = _bannedItems.Contains(entry.Key);
                var colour = RarityColors.Of(effective);
                frame.color = UiKit.Darken(colour, 0.35f);
                border.color = colour;
                // The name is tinted with the rarity colour, followed by the raw key and DLC or
                // mod marks in small grey text.
                name.text = $"<color=#{ColorUtility.ToHtmlStringRGB(colour)}>{entry.Name}</color>  "
                    + $"<size=15><color=#9aa0a8>{entry.Key}{(entry.IsDlc ? " · DLC" : string.Empty)}{(entry.IsModded ? " · mod" : string.Empty)}</color></size>";
                // Uses the changed wording when the store moved the item. That wording names both
                // the effective rarity and the natural one.
                rarity.text = string.Format(CultureInfo.InvariantCulture,
                    L(effective == entry.Natural ? "UCA_UI_ITEM_RARITY" : "UCA_UI_ITEM_RARITY_CHANGED"),
                    RarityLabel(effective), RarityLabel(entry.Natural))
                    + "   " + (banned ? "<color=#e9493a>" + L("UCA_UI_ITEM_STATE_BANNED") + "</color>"
                        : "<color=#77d34f>" + L("UCA_UI_ITEM_STATE_ALLOWED") + "</color>");
                description.text = entry.Description;
                banLabel.text = L(banned ? "UCA_UI_ITEM_ALLOW" : "UCA_UI_ITEM_BAN").ToUpperInvariant();
                banBack.color = banned ? new Color(0.22f, 0.42f, 0.2f, 1f) : new Color(0.42f, 0.15f, 0.14f, 1f);
                rarityValue.text = RarityLabel(effective);
                icon.color = new Color(1f, 1f, 1f, banned ? 0.35f : 1f);
                // The old sprite is cleared at once, and a callback is applied only if its item is
                // still the selected one. A slow icon for an earlier pick therefore never replaces
                // the current one.
                if (!shown.Equals(entry.Index))
                {
                    shown = entry.Index;
                    icon.sprite = null;
                    PickupIcons.Request(entry.Index, sprite => { if (icon != null && icon && shown.Equals(entry.Index)) icon.sprite = sprite; });
                }
            });
        }

        /// <summary>One item button: its game icon, the light of its effective rarity, and a cross when banned.</summary>
        private void AddItemCell(Transform row, ItemEntry e, Vector2 position)
        {
            // Builds one grid cell. The frame and bottom stripe carry the effective rarity's
            // colour, a corner mark shows a moved rarity, an overlay shows a ban, and a gold
            // outline shows the selection.
            const float Size = 72f;
            var (_, frame, _) = UiKit.Button("Item_" + e.Key, row, new Vector2(Size, Size), position,
                UiKit.CardDark, string.Empty, 12f, () => SelectItemInternal(e.Key));
            var panel = frame.transform;
            var border = UiKit.Image("Border", panel, new Vector2(Size, 3f), new Vector2(0f, -Size / 2f + 1.5f), Color.white);
            var icon = UiKit.Image("Icon", panel, new Vector2(Size - 10f, Size - 10f), Vector2.zero, new Color(1f, 1f, 1f, 0f));
            icon.preserveAspect = true;
            // Corner mark: this entry carries a natural rarity the store moved.
            var changed = UiKit.Image("Changed", panel, new Vector2(16f, 16f), new Vector2(-Size / 2f + 10f, Size / 2f - 10f), Color.white);
            var bannedBack = UiKit.Image("Banned", panel, new Vector2(Size, Size), Vector2.zero, new Color(0.5f, 0.05f, 0.05f, 0.45f));
            var cross = UiKit.Text("Cross", bannedBack.transform, new Vector2(Size, Size), Vector2.zero, 40f, FontStyles.Bold, TextAlignmentOptions.Center);
            cross.text = "X";
            cross.color = new Color(1f, 0.35f, 0.3f, 0.9f);
            var outline = new[]
            {
                UiKit.Image("SelTop", panel, new Vector2(Size, 3f), new Vector2(0f, Size / 2f - 1.5f), UiKit.Gold),
                UiKit.Image("SelBottom", panel, new Vector2(Size, 3f), new Vector2(0f, -Size / 2f + 1.5f), UiKit.Gold),
                UiKit.Image("SelLeft", panel, new Vector2(3f, Size), new Vector2(-Size / 2f + 1.5f, 0f), UiKit.Gold),
                UiKit.Image("SelRight", panel, new Vector2(3f, Size), new Vector2(Size / 2f - 1.5f, 0f), UiKit.Gold),
            };
            // The icon stays fully transparent until its sprite arrives. This flag tells the
            // refresher when it may show it.
            var loaded = false;

            // Kept in a local as well as in the list, so the icon callback can repaint just this
            // cell when the sprite lands.
            Action refresh = () =>
            {
                var effective = EffectiveRarity(e);
                var banned = _bannedItems.Contains(e.Key);
                var colour = RarityColors.Of(effective);
                frame.color = UiKit.Darken(colour, 0.3f);
                border.color = colour;
                changed.gameObject.SetActive(effective != e.Natural);
                changed.color = colour;
                bannedBack.gameObject.SetActive(banned);
                icon.color = loaded ? new Color(1f, 1f, 1f, banned ? 0.45f : 1f) : new Color(1f, 1f, 1f, 0f);
                foreach (var mark in outline) mark.gameObject.SetActive(e.Key == _selectedItem);
            };
            _refreshers.Add(refresh);
            // Ignores a null sprite, or a cell already destroyed by a rebuild, since the request
            // may finish after the page has changed.
            PickupIcons.Request(e.Index, sprite =>
            {
                if (icon != null && icon && sprite != null) { icon.sprite = sprite; loaded = true; refresh(); }
            });
        }

        /// <summary>
        /// Null when nothing is selected or the selected key is no longer in the item table.
        /// </summary>
        private ItemEntry SelectedItemEntry() => _selectedItem == null
            ? null : ItemEntries().FirstOrDefault(e => e.Key == _selectedItem);

        /// <summary>
        /// From another page it switches to the items page, which rebuilds it. On the items page a
        /// repaint is enough to move the outline and fill the detail panel.
        /// </summary>
        private void SelectItemInternal(string key)
        {
            _selectedItem = key;
            if (_page != ItemsPage) ShowPage(ItemsPage);
            else _refreshers.ForEach(r => r());
        }

        /// <summary>Flips the selected item in the ban list; every other entry stays as it is.</summary>
        private void ToggleSelectedBan()
        {
            var entry = SelectedItemEntry();
            if (entry == null) return;
            // True means this click bans the item.
            var banned = !_bannedItems.Contains(entry.Key);
            // Edits the raw stored list, so every other entry keeps its exact text. The status
            // line changes only when the store accepts.
            if (SetRaw(UcaSettings.Chests.Blacklist, KeyListParser.WithKey(_store.Get(UcaSettings.Chests.Blacklist), entry.Key, banned)))
                SetStatus(string.Format(CultureInfo.InvariantCulture, L(banned ? "UCA_UI_ITEM_BANNED" : "UCA_UI_ITEM_ALLOWED"), entry.Name));
            _refreshers.ForEach(r => r());
        }

        /// <summary>Steps the selected item one rarity along the choices its natural rarity allows.</summary>
        private void CycleSelectedRarity(int direction)
        {
            var entry = SelectedItemEntry();
            if (entry == null) return;
            // The allowed rarities come from ItemRarity for the item's natural rarity. The cycle
            // never leaves that set.
            var choices = ItemRarity.ChoicesFor(entry.Natural);
            // An effective rarity missing from the choices counts as position 0.
            var current = Math.Max(0, choices.ToList().IndexOf(EffectiveRarity(entry)));
            // The double modulo wraps both ways, because C#'s % can return a negative value. With
            // 3 choices, position 0 and a step of -1 give ((-1 % 3) + 3) % 3 = 2, the last choice.
            var next = choices[((current + direction) % choices.Count + choices.Count) % choices.Count];
            if (SetRaw(UcaSettings.Chests.ItemRarity,
                ItemRarity.With(_store.Get(UcaSettings.Chests.ItemRarity), entry.Key, entry.Natural, next)))
                SetStatus(string.Format(CultureInfo.InvariantCulture, L("UCA_UI_ITEM_RARITY_SET"), entry.Name, RarityLabel(next)));
            _refreshers.ForEach(r => r());
        }

        /// <summary>Returns the selected item to its default ban and rarity, whichever they are.</summary>
        private void ResetSelectedItem()
        {
            var entry = SelectedItemEntry();
            if (entry == null) return;
            // The default ban state is whether the item is on the default blacklist. An item
            // banned by default is banned again, not allowed.
            var bannedByDefault = KeyListParser.ParseKeys(UcaSettings.Chests.Blacklist.DefaultValue).Contains(entry.Key);
            SetRaw(UcaSettings.Chests.Blacklist, KeyListParser.WithKey(
                _store.Get(UcaSettings.Chests.Blacklist), entry.Key, bannedByDefault));
            // A null rarity removes the item's override, which brings back its natural rarity.
            SetRaw(UcaSettings.Chests.ItemRarity, ItemRarity.With(
                _store.Get(UcaSettings.Chests.ItemRarity), entry.Key, entry.Natural, null));
            SetStatus(string.Format(CultureInfo.InvariantCulture, L("UCA_UI_ITEM_RESET_DONE"), entry.Name));
            _refreshers.ForEach(r => r());
        }

        /// <summary>Writes a setting's raw value, reporting a refusal. Drives the custom buttons such as the ban toggles.</summary>
        private bool SetRaw(SettingDefinition def, string text)
        {
            // Returns whether the store accepted the value. A refusal shows the store's error, or
            // a generic message when it gives none.
            if (_store.TrySetFromString(def.Key, text, out var error)) return true;
            SetStatus(error ?? L("UCA_UI_BAD_VALUE"));
            return false;
        }

        /// <summary>
        /// The rarity's translated name, wrapped in its colour, for use inside rich text.
        /// </summary>
        private static string RarityLabel(DropCategory category) =>
            "<color=#" + RarityColors.Hex(category) + ">" + L("UCA_DROP_" + category.ToString().ToUpperInvariant()) + "</color>";

        private static string FilterLabel(string filter) => filter switch
        {
            "All" => L("UCA_UI_ITEMS_ALL"),
            "Banned" => L("UCA_UI_ITEMS_BANNED"),
            "Changed" => L("UCA_UI_ITEMS_CHANGED"),
            "Equipment" => L("UCA_UI_ITEMS_EQUIPMENT"),
            _ => L("UCA_DROP_" + filter.ToUpperInvariant()),
        };

        /// <summary>
        /// Bots, as a dedicated page: its sections like a category page, then one row per bot of
        /// the lineup with its survivor and difficulty.
        /// </summary>
        private void BuildBotsPage()
        {
            // Lists the Bots category's sections, then, when the bot count is above zero, one row
            // per bot with a survivor cycler and a difficulty cycler.
            AddIntro(L("UCA_SETCAT_BOTS_HINT", string.Empty));
            var shown = new HashSet<SettingDefinition>();
            foreach (var section in SettingSections.In(SettingCategory.Bots).Where(s => s.Settings.Any(IsEditable)))
                AddSection(section, titled: true, shortChestNames: false, shown);
            var count = _store.Get(UcaSettings.Bots.Count);
            if (count > 0) AddHeader(L("UCA_SETTING_BOTS_LINEUP_NAME"));
            var difficulty = _store.Get(UcaSettings.Bots.Difficulty);
            // The lineup is read as exactly `count` slots, and bots without an entry get the bot
            // difficulty setting. The row loop indexes `slots[i]` up to `count`.
            var slots = BotLineup.Parse(_store.Get(UcaSettings.Bots.Lineup), count, difficulty).ToList();
            var survivors = Survivors();
            // Only survivors allowed for bots. The survivor cycler steps through this list, so a
            // banned survivor can never be chosen.
            var allowed = CharacterBans.FromSettings(_store).AllowedBodies(survivors.Select(s => s.Body).ToList(), true).ToList();
            var allowedSurvivors = survivors.Where(s => allowed.Contains(s.Body)).ToList();
            for (var i = 0; i < count; i++)
            {
                // Copied into a local so each row's lambdas edit their own slot, not the final
                // value of the loop counter.
                var index = i;
                var row = UiKit.Row("Bot_" + i, _list, new Vector2(ListWidth, 64f));
                UiKit.Image("Back", row, new Vector2(ListWidth, 64f), Vector2.zero, UiKit.CardDark);
                var number = UiKit.Text("Name", row, new Vector2(240f, 40f), new Vector2(-420f, 0f), 21f, FontStyles.Bold);
                number.text = Format("UCA_UI_BOT_N", (i + 1).ToString(CultureInfo.InvariantCulture));
                // A lineup may hold a survivor that is banned for bots; show it struck rather than
                // hiding it, so the stale entry is visible and cyclable away.
                var picked = slots[i].Body == null
                    ? L("UCA_UI_RANDOM")
                    : survivors.FirstOrDefault(s => s.Body.Equals(slots[i].Body, StringComparison.OrdinalIgnoreCase)).Name
                        ?? slots[i].Body;
                if (slots[i].Body != null && !allowed.Contains(slots[i].Body, StringComparer.OrdinalIgnoreCase))
                    picked = "<color=#e9493a><s>" + picked + "</s></color>";
                AddCycler(row, "BotBody_" + i, picked, new Vector2(-40f, 0f), dir =>
                {
                    // Past the last survivor, "random" sits between the ends.
                    var next = (slots[index].Body == null ? -1 : allowedSurvivors.FindIndex(s => s.Body.Equals(slots[index].Body, StringComparison.OrdinalIgnoreCase))) + dir;
                    // With 3 allowed survivors: going forward from 2 gives 3, which wraps to -1
                    // (random); going back from -1 gives -2, which wraps to 2.
                    next = next < -1 ? allowedSurvivors.Count - 1 : next >= allowedSurvivors.Count ? -1 : next;
                    slots[index] = new BotSlot(next < 0 ? null : allowedSurvivors[next].Body, slots[index].Difficulty);
                    SaveLineup(slots);
                });
                AddCycler(row, "BotDifficulty_" + i, L("UCA_ENUM_BOTDIFFICULTY_" + slots[i].Difficulty.ToString().ToUpperInvariant()), new Vector2(380f, 0f), dir =>
                {
                    var values = (BotDifficulty[])Enum.GetValues(typeof(BotDifficulty));
                    // Wraps both ways through every BotDifficulty value in declared order.
                    var next = (Array.IndexOf(values, slots[index].Difficulty) + dir + values.Length) % values.Length;
                    slots[index] = new BotSlot(slots[index].Body, values[next]);
                    SaveLineup(slots);
                });
            }
        }

        /// <summary>
        /// Draws a dark value field with its label, plus previous and next arrows 146 units either
        /// side. The arrows call `change` with -1 or +1.
        /// </summary>
        private void AddCycler(RectTransform row, string name, string label, Vector2 center, Action<int> change)
        {
            UiKit.Image(name + "_Back", row, new Vector2(240f, 44f), center, new Color(0.02f, 0.025f, 0.03f, 1f));
            var text = UiKit.Text(name, row, new Vector2(230f, 44f), center, 18f, FontStyles.Bold, TextAlignmentOptions.Center);
            text.text = label;
            UiKit.Button(name + "_Prev", row, new Vector2(44f, 44f), center + new Vector2(-146f, 0f),
                new Color(0.25f, 0.25f, 0.3f, 1f), "◀", 20f, () => change(-1));
            UiKit.Button(name + "_Next", row, new Vector2(44f, 44f), center + new Vector2(146f, 0f),
                new Color(0.25f, 0.25f, 0.3f, 1f), "▶", 20f, () => change(1));
        }

        /// <summary>
        /// Writes the lineup in the exact grammar the binding parses, so what you see is what spawns.
        /// </summary>
        private void SaveLineup(List<BotSlot> slots)
        {
            // Each slot is written as "body:Difficulty", separated by ", ", with "random" for a
            // null body. For example: "random:Hard, Bandit2Body:Easy".
            var text = string.Join(", ", slots.Select(s => $"{s.Body ?? "random"}:{s.Difficulty}"));
            // The store's answer is not checked here. The status line repeats the text that was
            // sent, and the rebuilt page shows what was actually stored.
            _store.TrySetFromString(UcaSettings.Bots.Lineup.Key, text, out _);
            SetStatus(Format("UCA_UI_CHANGED", L("UCA_SETTING_BOTS_LINEUP_NAME"), text));
            ShowPage("Bots");
        }

        /// <remarks>
        /// Survivors come from the game's own catalog, read when the page is built.
        /// </remarks>
        private static List<(string Body, string Name)> Survivors() =>
            SurvivorCatalog.orderedSurvivorDefs
                .Where(d => d && !d.hidden && d.bodyPrefab)
                .Select(d => (d.bodyPrefab.name, Language.GetString(d.displayNameToken))).ToList();

        // --- presets ----------------------------------------------------------

        private void BuildPresetsPage()
        {
            // Lists the save-as and share rows, then the built-in presets, then the player's own
            // presets. Only the player's own get a delete button.
            BuildPresetActions();
            AddHeader(L("UCA_UI_PRESETS_BUILTIN"));
            foreach (var preset in BuiltInPresets.All()) AddPresetRow(preset, false);
            var own = HostPresetFile.UserPresets();
            AddHeader(L("UCA_UI_PRESETS_OWN"));
            if (own.Count == 0)
            {
                var empty = UiKit.Row("NoPresets", _list, new Vector2(ListWidth, 40f));
                var text = UiKit.Text("Text", empty, new Vector2(1080f, 40f), Vector2.zero, 17f, FontStyles.Italic);
                text.text = L("UCA_UI_PRESETS_NONE");
            }
            foreach (var preset in own) AddPresetRow(preset, true);
        }

        /// <summary>Save as, and the share codes to copy or paste a preset.</summary>
        private void BuildPresetActions()
        {
            var row = UiKit.Row("SavePreset", _list, new Vector2(ListWidth, 64f));
            UiKit.Image("Back", row, new Vector2(ListWidth, 64f), Vector2.zero, UiKit.CardDark);
            // Both the submit callback and the change listener copy the text, so the name is
            // current when the save button is clicked without pressing enter.
            var input = UiKit.Input("PresetName", row, new Vector2(520f, 44f), new Vector2(-260f, 0f), 19f,
                text => _newPresetName = text);
            input.onValueChanged.AddListener(text => _newPresetName = text);
            (input.placeholder as TextMeshProUGUI).text = L("UCA_UI_PRESET_NAME");
            UiKit.Button("SavePresetButton", row, new Vector2(300f, 44f), new Vector2(200f, 0f),
                new Color(0.25f, 0.45f, 0.2f, 1f), L("UCA_UI_SAVE_AS_PRESET"), 18f,
                () =>
                {
                    // A blank name saves over the current preset's name. The new name then becomes
                    // the current preset.
                    var name = string.IsNullOrWhiteSpace(_newPresetName) ? _presetName : _newPresetName.Trim();
                    HostPresetFile.SaveUserPreset(name, _store);
                    _presetName = name;
                    SetStatus(Format("UCA_UI_PRESET_SAVED", name));
                    ShowPage(PresetsPage);
                });

            var share = UiKit.Row("Share", _list, new Vector2(ListWidth, 64f));
            UiKit.Image("Back", share, new Vector2(ListWidth, 64f), Vector2.zero, UiKit.CardDark);
            UiKit.Button("CopyCode", share, new Vector2(400f, 44f), new Vector2(-250f, 0f),
                new Color(0.22f, 0.3f, 0.42f, 1f), L("UCA_UI_COPY_CODE"), 18f,
                () =>
                {
                    // The code covers the store as it is now, under the current preset name,
                    // including unsaved edits.
                    GUIUtility.systemCopyBuffer = PresetSerializer.ToShareCode(HostPresetFile.ToPreset(_presetName, _store));
                    SetStatus(L("UCA_UI_CODE_COPIED"));
                });
            UiKit.Button("PasteCode", share, new Vector2(400f, 44f), new Vector2(250f, 0f),
                new Color(0.22f, 0.3f, 0.42f, 1f), L("UCA_UI_PASTE_CODE"), 18f,
                () =>
                {
                    try
                    {
                        // A null clipboard is read as an empty string. Any failure to decode or
                        // load is caught, and its message is shown in the status line.
                        var preset = PresetSerializer.FromShareCode((GUIUtility.systemCopyBuffer ?? string.Empty).Trim());
                        Load(preset);
                    }
                    catch (Exception e) { SetStatus(Format("UCA_UI_CODE_BAD", e.Message)); }
                });
        }

        /// <summary>
        /// A gold heading in capitals with a faint rule below it. It is a row of its own in the
        /// list.
        /// </summary>
        private void AddHeader(string text)
        {
            var row = UiKit.Row("Header", _list, new Vector2(ListWidth, 50f));
            var label = UiKit.Text("Text", row, new Vector2(1100f, 32f), new Vector2(0f, -2f), 21f, FontStyles.Bold, TextAlignmentOptions.BottomLeft);
            label.text = text.ToUpperInvariant();
            label.color = UiKit.Gold;
            label.characterSpacing = 2f;
            UiKit.Image("Line", row, new Vector2(ListWidth, 2f), new Vector2(0f, -23f), UiKit.WithAlpha(UiKit.Gold, 0.35f));
        }

        /// <summary>
        /// One line of intro for a category page, sized to its text so a long sentence wraps rather than
        /// running off the panel, and so an empty hint leaves no gap.
        /// </summary>
        private void AddIntro(string text)
        {
            // Blank text adds no row at all, so a page with no hint starts straight with its
            // content.
            if (string.IsNullOrWhiteSpace(text)) return;
            const float Width = 1080f;
            var row = UiKit.Row("Intro", _list, new Vector2(ListWidth, 40f));
            var label = UiKit.Text("Text", row, new Vector2(Width, 40f), Vector2.zero, 17f, FontStyles.Italic);
            label.enableWordWrapping = true;
            label.color = UiKit.TextMuted;
            label.text = text;
            // Measures the wrapped text at 1080 wide and adds 12 of padding. A text measuring 45.2
            // high gives a 58-unit row.
            var height = Mathf.Ceil(label.GetPreferredValues(text, Width, 0f).y) + 12f;
            row.sizeDelta = new Vector2(ListWidth, height);
            // The layout element's preferred height is what the scroll list stacks by. The size
            // change alone would not move the rows below.
            row.GetComponent<LayoutElement>().preferredHeight = height;
            label.rectTransform.sizeDelta = new Vector2(Width, height);
        }

        /// <summary>
        /// Changes the card's height in all three places that hold it: the rect, the layout element
        /// and the background.
        /// </summary>
        private static void Resize(RectTransform row, Image back, float height)
        {
            row.sizeDelta = new Vector2(ListWidth, height);
            row.GetComponent<LayoutElement>().preferredHeight = height;
            back.rectTransform.sizeDelta = new Vector2(ListWidth, height);
        }

        /// <summary>Puts a row text into the text column at the given height and middle.</summary>
        private static void Place(TextMeshProUGUI text, float height, float y)
        {
            // The text's centre x is -548 + 300 = -248. Only y differs from one text to the next.
            text.rectTransform.sizeDelta = new Vector2(TextWidth, height);
            text.rectTransform.anchoredPosition = new Vector2(TextLeft + TextWidth / 2f, y);
        }

        /// <summary>
        /// One preset with its translated title, its value count and a load button. The delete
        /// button is added only for the player's own presets. The current preset's row is tinted
        /// gold.
        /// </summary>
        private void AddPresetRow(Preset preset, bool deletable)
        {
            var row = UiKit.Row("Preset_" + preset.Name, _list, new Vector2(ListWidth, 60f));
            UiKit.Image("Back", row, new Vector2(ListWidth, 60f), Vector2.zero,
                preset.Name == _presetName ? UiKit.Darken(UiKit.Gold, 0.3f) : UiKit.CardDark);
            var title = PresetTitle(preset.Name);
            UiKit.Text("Name", row, new Vector2(560f, 40f), new Vector2(-250f, 0f), 20f, FontStyles.Bold).text =
                title + "  <size=15><color=#9aa0a8>"
                + Format("UCA_UI_PRESET_VALUES", preset.Values.Count.ToString(CultureInfo.InvariantCulture))
                + "</color></size>";
            // The button name holds the preset name, so tests can load a particular preset with
            // FindButton.
            UiKit.Button("Load_" + preset.Name, row, new Vector2(200f, 42f), new Vector2(240f, 0f),
                new Color(0.22f, 0.3f, 0.42f, 1f), L("UCA_UI_LOAD"), 18f, () => Load(preset));
            if (deletable)
            {
                UiKit.Button("Delete_" + preset.Name, row, new Vector2(150f, 42f), new Vector2(440f, 0f),
                    new Color(0.35f, 0.14f, 0.14f, 1f), L("UCA_UI_DELETE"), 18f,
                    () =>
                    {
                        HostPresetFile.DeleteUserPreset(preset.Name);
                        SetStatus(Format("UCA_UI_PRESET_DELETED", preset.Name));
                        ShowPage(PresetsPage);
                    });
            }
        }

        /// <summary>Replaces the edited settings with a preset's, starting from the defaults.</summary>
        private void Load(Preset preset)
        {
            // Resetting first means settings the preset does not mention return to their defaults
            // and do not keep earlier edits.
            _store.ResetToDefaults();
            var report = PresetApplier.Apply(preset, _store);
            _presetName = preset.Name;
            // Reports how many values were applied. When the report is not clean, it adds the
            // total of unknown keys and rejected values.
            SetStatus(Format("UCA_UI_PRESET_LOADED", preset.Name, report.Applied.ToString(CultureInfo.InvariantCulture))
                + (report.IsClean ? string.Empty : " " + Format("UCA_UI_PRESET_ISSUES",
                    (report.UnknownKeys.Count + report.InvalidValues.Count).ToString(CultureInfo.InvariantCulture))));
            ShowPage(PresetsPage);
        }

        /// <summary>A built-in preset's translated name; a player's own preset keeps the name it was given.</summary>
        public static string PresetTitle(string name)
        {
            // Only built-in names are translated. The token is the name with spaces removed, in
            // capitals, so "Balanced Arena" looks up "UCA_PRESET_BALANCEDARENA". The name itself
            // is the fallback.
            if (!BuiltInPresets.All().Any(p => p.Name == name)) return name;
            return L("UCA_PRESET_" + name.Replace(" ", string.Empty).ToUpperInvariant(), name);
        }

        public static string Name(SettingDefinition def)
        {
            // A per-chest setting is named "chest: field" from two shared tokens. One field name
            // therefore serves every chest.
            if (TryChestField(def, out var chest, out var field))
                return L("UCA_CHEST_" + chest.ToUpperInvariant()) + ": " + L("UCA_SETTING_CHEST_FIELD_" + field + "_NAME");
            // Falls back to the raw key when the setting's name token has no translation.
            return L(def.NameToken, def.Key);
        }

        public static string Description(SettingDefinition def)
        {
            // Per-chest descriptions also come from a shared field token. Every setting falls back
            // to its Affects text.
            if (TryChestField(def, out _, out var field))
                return L("UCA_SETTING_CHEST_FIELD_" + field + "_DESC", def.Affects);
            return L(def.DescriptionToken, def.Affects);
        }

        /// <summary>Splits a per-chest key "chests.&lt;chest&gt;.&lt;field&gt;" into its chest and field.</summary>
        private static bool TryChestField(SettingDefinition def, out string chest, out string field)
        {
            // For example, "chests.small.cost" gives "small" and "COST", and "chests.x.max.count"
            // gives "x" and "MAX_COUNT". A key with fewer than three parts, or not under "chests",
            // returns false with both outputs empty.
            chest = field = string.Empty;
            var parts = def.Key.Split('.');
            if (parts.Length < 3 || parts[0] != "chests") return false;
            chest = parts[1];
            field = string.Join("_", parts.Skip(2)).ToUpperInvariant();
            return true;
        }

        /// <summary>
        /// Looks up the enum's translation by type name and value in capitals, falling back to the
        /// raw value name.
        /// </summary>
        private static string EnumName(Type enumType, string value) =>
            L("UCA_ENUM_" + enumType.Name.ToUpperInvariant() + "_" + value.ToUpperInvariant(), value);

        /// <summary>A translated string, or the fallback when the token has no translation.</summary>
        private static string L(string token, string fallback = null)
        {
            // Language.GetString returns the token itself when it has no translation. That
            // equality is the sign to use the fallback. With no fallback, the token is returned.
            var text = Language.GetString(token);
            return text == token && fallback != null ? fallback : text;
        }

        private static string Format(string token, params string[] args)
        {
            // If a translation's placeholders do not match the arguments given, the text is shown
            // unformatted instead of throwing.
            try
            {
                return string.Format(CultureInfo.InvariantCulture, L(token), args);
            }
            catch (FormatException)
            {
                return L(token);
            }
        }

        private void SetStatus(string text) => _status.text = text;

        /// <summary>Shows the mouse cursor while the builder is open, at most once per opening.</summary>
        private void SetCursor(bool open)
        {
            // Acts only on a change of state, so repeated opens or closes adjust the event
            // system's count once each.
            if (_cursor == open) return;
            var events = LocalUserManager.GetFirstLocalUser()?.eventSystem;
            if (events != null)
                events.cursorOpenerCount = Mathf.Max(0, events.cursorOpenerCount + (open ? 1 : -1));
            _cursor = open;
        }

        // --- setting rows -----------------------------------------------------
        //
        // A setting is a card: its name across the text column, its wording below, then the controls
        // at the right. A wording that outgrows the card wraps and the card grows with it; nothing is
        // cut off and nothing overlaps.

        private void AddSettingRow(SettingDefinition def, bool shortChestName = false)
        {
            // Builds one setting card. The name and wording are measured first to size the card,
            // then the changed mark and reset button are added, then the control that matches the
            // setting's type.
            var row = UiKit.Row("Row_" + def.Key, _list, new Vector2(ListWidth, ItemCell));
            var back = UiKit.Image("Back", row, new Vector2(ListWidth, ItemCell), Vector2.zero, UiKit.CardDark);

            var name = UiKit.Text("Name", row, new Vector2(TextWidth, 30f), Vector2.zero, 21f, FontStyles.Bold, TextAlignmentOptions.TopLeft);
            name.enableWordWrapping = true;
            name.text = shortChestName && TryChestField(def, out _, out var field)
                ? L($"UCA_SETTING_CHEST_FIELD_{field}_NAME", def.Key)
                : Name(def);
            var description = UiKit.Text("Desc", row, new Vector2(TextWidth, 40f), Vector2.zero, 16f, FontStyles.Normal, TextAlignmentOptions.TopLeft);
            description.enableWordWrapping = true;
            description.color = UiKit.TextMuted;
            description.text = Description(def);

            // Name and wording are sized together and laid out as name, a gap, then wording,
            // filling the card from its top.
            var nameHeight = Mathf.Ceil(Mathf.Max(26f, name.GetPreferredValues(name.text, TextWidth, 0f).y));
            // An empty description takes no height at all.
            var wordingHeight = description.text.Length == 0 ? 0f : Mathf.Ceil(description.GetPreferredValues(description.text, TextWidth, 0f).y) + 2f;
            var height = Mathf.Max(ItemCell, 12f + nameHeight + 4f + wordingHeight + 12f);
            Resize(row, back, height);
            Place(name, nameHeight, height / 2f - 12f - nameHeight / 2f);
            Place(description, wordingHeight, height / 2f - 12f - nameHeight - 4f - wordingHeight / 2f);

            // Marks a setting whose value differs from default.
            var changed = UiKit.Image("Changed", row, new Vector2(4f, height), new Vector2(-(ListWidth / 2f - 2f), 0f), UiKit.Gold);

            // Reset one: back to the default value.
            var (resetButton, _, _) = UiKit.Button("Reset_" + def.Key, row, new Vector2(76f, 36f), new Vector2(510f, 0f),
                new Color(0.25f, 0.25f, 0.3f, 1f), L("UCA_UI_RESET_ONE"), 14f,
                () => SetValue(def, def.FormatBoxed(def.DefaultValueBoxed)));
            // Shows the stripe and the reset button only while the value differs from the default.
            // It runs again with every refresh.
            Action markChanged = () =>
            {
                var isDefault = _store.IsDefault(def);
                resetButton.gameObject.SetActive(!isDefault);
                changed.gameObject.SetActive(!isDefault);
            };
            _refreshers.Add(markChanged);

            // The type decides the control. Any other non-enum setting type gets a card with no
            // control.
            switch (def)
            {
                case BoolSetting b: AddToggle(row, b); break;
                case IntSetting i: AddStepper(row, def, i.Min, i.Max, IntStep(i), true); break;
                case FloatSetting f: AddStepper(row, def, f.Min, f.Max, FloatStep(f), false); break;
                case TextSetting: AddTextInput(row, def); break;
                default:
                    if (def.ValueType.IsEnum) AddChoice(row, def);
                    break;
            }
            markChanged();
        }

        private void AddToggle(RectTransform row, BoolSetting def)
        {
            var (_, back, label) = UiKit.Button("Toggle_" + def.Key, row, new Vector2(200f, 44f), new Vector2(300f, 0f),
                UiKit.CardDark, string.Empty, 20f, () => SetValue(def, (!_store.Get(def)).ToString()));
            Action refresh = () =>
            {
                var value = _store.Get(def);
                label.text = L(value ? "UCA_UI_ON" : "UCA_UI_OFF");
                back.color = value ? new Color(0.22f, 0.42f, 0.2f, 1f) : new Color(0.3f, 0.16f, 0.16f, 1f);
            };
            _refreshers.Add(refresh);
            refresh();
        }

        /// <summary>Numeric box with minus/plus buttons. Typed input is clamped to the definition's bounds when applied.</summary>
        private void AddStepper(RectTransform row, SettingDefinition def, double min, double max, double step, bool isInt)
        {
            // Declared before the call so the callback can refer to the field.
            TMP_InputField input = null;
            input = UiKit.Input("Value_" + def.Key, row, new Vector2(230f, 44f), new Vector2(300f, 0f), 20f,
                text =>
                {
                    // Commas are read as decimal points, so "1,5" means 1.5. Text that cannot be
                    // parsed only repaints the stored value.
                    if (!double.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                    {
                        _refreshers.ForEach(r => r());
                        return;
                    }
                    SetNumber(def, value, min, max, isInt);
                }, isInt ? TMP_InputField.ContentType.IntegerNumber : TMP_InputField.ContentType.DecimalNumber);
            input.textComponent.alignment = TextAlignmentOptions.Center;

            UiKit.Button("Minus_" + def.Key, row, new Vector2(44f, 44f), new Vector2(158f, 0f),
                new Color(0.25f, 0.25f, 0.3f, 1f), "−", 24f, () => SetNumber(def, Current(def) - step, min, max, isInt));
            UiKit.Button("Plus_" + def.Key, row, new Vector2(44f, 44f), new Vector2(442f, 0f),
                new Color(0.25f, 0.25f, 0.3f, 1f), "+", 24f, () => SetNumber(def, Current(def) + step, min, max, isInt));

            // Sets the text without notifying, so a repaint never fires the submit callback and
            // writes back.
            Action refresh = () => input.SetTextWithoutNotify(Pretty(def));
            _refreshers.Add(refresh);
            refresh();
        }

        /// <summary>
        /// Cycles the enum's defined values with arrows. Iterating Enum.GetValues covers any enum
        /// reachable through the schema, including the base game's own ones.
        /// </summary>
        private void AddChoice(RectTransform row, SettingDefinition def)
        {
            // Every declared value of the enum, in the order Enum.GetValues returns them.
            var values = Enum.GetValues(def.ValueType);
            var field = UiKit.Image("ChoiceBack", row, new Vector2(236f, 44f), new Vector2(300f, 0f), new Color(0.02f, 0.025f, 0.03f, 1f));
            var label = UiKit.Text("Choice_" + def.Key, row, new Vector2(228f, 44f), new Vector2(300f, 0f), 18f, FontStyles.Bold, TextAlignmentOptions.Center);
            label.enableWordWrapping = true;
            label.enableAutoSizing = true;
            label.fontSizeMin = 13f;
            label.fontSizeMax = 18f;

            void Shift(int dir)
            {
                var current = _store.GetAsString(def.Key);
                // Compares by name with the stored string. A name that matches nothing is treated
                // as index 0.
                var index = Array.FindIndex(values.Cast<object>().ToArray(), v => v.ToString() == current);
                // Adding values.Length before the modulo lets -1 from the first value wrap to the
                // last.
                var next = ((index < 0 ? 0 : index) + dir + values.Length) % values.Length;
                SetValue(def, values.GetValue(next).ToString());
            }
            UiKit.Button("Prev_" + def.Key, row, new Vector2(44f, 44f), new Vector2(158f, 0f),
                new Color(0.25f, 0.25f, 0.3f, 1f), "◀", 20f, () => Shift(-1));
            UiKit.Button("Next_" + def.Key, row, new Vector2(44f, 44f), new Vector2(442f, 0f),
                new Color(0.25f, 0.25f, 0.3f, 1f), "▶", 20f, () => Shift(1));

            Action refresh = () => label.text = EnumName(def.ValueType, _store.GetAsString(def.Key));
            _refreshers.Add(refresh);
            refresh();
        }

        private void AddTextInput(RectTransform row, SettingDefinition def)
        {
            // Sends the typed text unchanged. The store decides whether to accept it.
            var input = UiKit.Input("Text_" + def.Key, row, new Vector2(330f, 44f), new Vector2(270f, 0f), 16f,
                text => SetValue(def, text));
            (input.placeholder as TextMeshProUGUI).text = L("UCA_UI_EMPTY");
            Action refresh = () => input.SetTextWithoutNotify(_store.GetAsString(def.Key));
            _refreshers.Add(refresh);
            refresh();
        }

        /// <summary>
        /// Clamps, then rounds to an integer or to 4 decimal places, and sends invariant-culture
        /// text. With a range of 0..10, 12.6 becomes "10". A float of 0.123456 becomes "0.1235".
        /// </summary>
        private void SetNumber(SettingDefinition def, double value, double min, double max, bool isInt)
        {
            value = Math.Max(min, Math.Min(max, value));
            var text = isInt
                ? ((int)Math.Round(value)).ToString(CultureInfo.InvariantCulture)
                : Math.Round(value, 4).ToString("R", CultureInfo.InvariantCulture);
            SetValue(def, text);
        }

        /// <summary>
        /// Writes through the store and reports the value as the store now shows it. Then it
        /// repaints, or rebuilds when the page depends on this value.
        /// </summary>
        private void SetValue(SettingDefinition def, string text)
        {
            if (!_store.TrySetFromString(def.Key, text, out var error))
                SetStatus(error ?? L("UCA_UI_BAD_VALUE"));
            else
                SetStatus(Format("UCA_UI_CHANGED", Name(def), Pretty(def)));
            // Changing the bot count shows another lineup slot, so the page is rebuilt rather than
            // refreshed: its rows are created from the count and would keep the old one.
            if (def == UcaSettings.Bots.Count && _page == "Bots" && _search.text.Length == 0)
            {
                ShowPage(_page);
                return;
            }
            // Runs after a refused value too, so the control falls back to the stored value.
            _refreshers.ForEach(r => r());
        }

        // --- value helpers ----------------------------------------------------

        private double Current(SettingDefinition def)
        {
            // An unparsable stored value counts as 0, so a stepper moves from 0.
            return double.TryParse(_store.GetAsString(def.Key), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0d;
        }

        /// <summary>What a value reads as to a player: "Auto" and "On" rather than raw ids.</summary>
        private string Pretty(SettingDefinition def) => def switch
        {
            FloatSetting f => Current(def).ToString("0.###", CultureInfo.InvariantCulture),
            BoolSetting b => L(_store.Get(b) ? "UCA_UI_ON" : "UCA_UI_OFF"),
            _ when def.ValueType.IsEnum => EnumName(def.ValueType, _store.GetAsString(def.Key)),
            _ => _store.GetAsString(def.Key),
        };

        /// <summary>Integer stepper notch: exact for small counts, rounder as the range grows.</summary>
        private static int IntStep(IntSetting s)
        {
            // A setting with Max at most 20 counts as at least 1, even with a default of 0.
            // Examples: default 50 gives 5, default 250 gives 10, default 1500 gives 100, and
            // default 0 with Max 10 gives 1.
            var magnitude = Math.Max(Math.Abs(s.DefaultValue), s.Max <= 20 ? 1 : 0);
            return magnitude < 20 ? 1 : magnitude < 100 ? 5 : magnitude < 1000 ? 10 : 100;
        }

        /// <summary>Float stepper notch: roughly a quarter of the default (or range) rounded down to a friendly number.</summary>
        private static double FloatStep(FloatSetting s)
        {
            // Uses the default when it is not zero; otherwise a twentieth of the range. A default
            // of 1.0 gives 0.25/… → 0.25. A default of 0 with range 0..10 gives 0.5/4 = 0.125 →
            // 0.1. A default of 0.02 finds no notch and falls back to 0.01.
            var reference = Math.Abs(s.DefaultValue) > 0 ? Math.Abs(s.DefaultValue) : (s.Max - s.Min) / 20d;
            var nice = new[] { 0.01, 0.05, 0.1, 0.25, 0.5, 1d, 5d, 10d, 25d, 50d, 100d };
            var pick = nice.LastOrDefault(n => n <= reference / 4d);
            return pick > 0 ? pick : 0.01;
        }
    }
}
