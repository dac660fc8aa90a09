/*
 * Runs a toggleable full-screen overlay that lists arena participants and shows one selected
 * participant in detail, rebuilt from the latest roster message held by ClientRoster. While the
 * overlay is open, Update asks the server for a roster every RequestInterval seconds. It compares
 * a text signature of the roster plus the selected id with the one last drawn, and calls Render
 * only when they differ. Render destroys all list and detail children and builds them again
 * through UiKit. Selection clicks, Escape handling and the cursor-opener count all feed the same
 * SetOpen/Render path. Build must run before any render, and SetOpen does this lazily on the first
 * open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Globalization;
using RoR2;
using RoR2.UI;
using TMPro;
using UltimateCombatArena.Core.Configuration;
using UltimateCombatArena.Diagnostics;
using UltimateCombatArena.GameModes;
using UltimateCombatArena.Networking;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UltimateCombatArena.UI
{
    /// <summary>Displays every participant's run state from the server-authored roster message.</summary>
    internal sealed class RosterMenu : MonoBehaviour
    {
        /// <summary>
        /// Seconds between roster requests; counted with unscaled time, so pausing or slowed game
        /// time does not stop the refresh.
        /// </summary>
        private const float RequestInterval = 1.5f;
        private const float ListWidth = 450f;
        private const float DetailWidth = 920f;
        /// <summary>
        /// Width of one item-grid slot; CellsPerRow times Cell (13 × 68 = 884) is close to the
        /// 880-wide grid rows.
        /// </summary>
        private const float Cell = 68f;
        private const int CellsPerRow = 13;

        private static readonly Color LifeOn = new Color(0.88f, 0.27f, 0.25f);
        private static readonly Color LifeOff = new Color(1f, 1f, 1f, 0.13f);
        private static readonly Color TokenColor = new Color(0.55f, 0.93f, 0.95f);
        private static readonly Color Selected = new Color(0.33f, 0.28f, 0.12f);

        /// <summary>
        /// Single menu per process; Install creates it and the static accessors read through it,
        /// returning defaults when it is null.
        /// </summary>
        private static RosterMenu _instance;

        private GameObject _root;
        private RectTransform _list;
        private RectTransform _detail;
        private TextMeshProUGUI _title;
        private TextMeshProUGUI _waiting;
        private TextMeshProUGUI _info;
        private KeyCode _key = KeyCode.Tab;
        /// <summary>
        /// Participant id shown in the detail panel; -1 means none. Render replaces an id that is
        /// no longer in the roster.
        /// </summary>
        private int _selectedId = -1;
        /// <summary>
        /// Tracks whether this menu currently holds one count on the event system's
        /// cursorOpenerCount, so it is never added or removed twice.
        /// </summary>
        private bool _cursorOpen;
        private float _requestTimer;
        /// <summary>
        /// Roster signature plus "#" and the selected id as last drawn; emptying it forces the next
        /// Update to render.
        /// </summary>
        private string _shownSignature = string.Empty;
        /// <summary>
        /// Frames left in which LateUpdate will close a pause screen opened by the same Escape
        /// press that closed this menu.
        /// </summary>
        private int _suppressPauseFrames;

        /// <summary>
        /// Open only when the instance exists, Build has created the root, and the root is active.
        /// </summary>
        public static bool IsOpen => _instance != null && _instance._root != null && _instance._root.activeSelf;
        public static KeyCode Key => _instance != null ? _instance._key : KeyCode.Tab;
        public static int SelectedId => _instance != null ? _instance._selectedId : -1;
        /// <summary>
        /// RowsShown, ItemIconsShown and DetailSummary are rewritten on every Render, so they
        /// describe the last drawn state.
        /// </summary>
        public static int RowsShown { get; private set; }
        public static int ItemIconsShown { get; private set; }
        public static string DetailSummary { get; private set; } = string.Empty;

        /// <summary>
        /// Only the first call attaches the component; later calls return early and their key is
        /// ignored.
        /// </summary>
        public static void Install(GameObject host, KeyCode key)
        {
            if (_instance != null)
            {
                return;
            }

            _instance = host.AddComponent<RosterMenu>();
            _instance._key = key;
            Log.Info($"Participants menu key: {key}.");
        }

        public static void Open() => _instance?.SetOpen(true);
        public static void Close() => _instance?.SetOpen(false);
        public static void Select(int participantId) => _instance?.SelectParticipant(participantId);

        /// <summary>
        /// The menu needs the mode active and a received match state; Update force-closes it when
        /// either condition drops.
        /// </summary>
        private static bool CanOpen => UcaMode.IsActive && ClientMatchState.HasState;

        private void Update()
        {
            // Runs before the key checks, so a menu left open after the mode ends is shut even if
            // the user presses nothing.
            if (IsOpen && !CanOpen)
            {
                SetOpen(false);
            }

            // The toggle is skipped while a text field has focus, so typing the key into chat does
            // not open or close the menu.
            if (Input.GetKeyDown(_key) && !TypingInChat())
            {
                SetOpen(!IsOpen);
            }
            else if (IsOpen && Input.GetKeyDown(KeyCode.Escape))
            {
                SetOpen(false);
                // The same Escape press can also open the game's pause screen; LateUpdate watches
                // the next three frames and closes it.
                _suppressPauseFrames = 3;
            }

            if (!IsOpen)
            {
                return;
            }

            // The timer starts at zero on open (see SetOpen), so the first request goes out on the
            // first open frame, then every 1.5 s.
            _requestTimer -= Time.unscaledDeltaTime;
            if (_requestTimer <= 0f)
            {
                _requestTimer = RequestInterval;
                UcaClient.Send(ClientRequestType.Roster, "");
            }

            RosterMessage roster = ClientRoster.Latest;
            // The waiting label stays visible until any roster has been received.
            _waiting.gameObject.SetActive(roster == null);
            // Appending the selected id makes a selection change redraw even when the roster
            // itself is unchanged, e.g. "3;...#7" vs "3;...#2".
            if (roster != null && Signature(roster) + "#" + _selectedId.ToString(CultureInfo.InvariantCulture) != _shownSignature)
            {
                Render(roster);
                _shownSignature = Signature(roster) + "#" + _selectedId.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Escape closes this menu; for a few frames afterwards a pause screen opened by the same key press is closed again.
        /// </summary>
        private void LateUpdate()
        {
            // The counter only counts down while Escape-triggered suppression is pending;
            // otherwise this returns at once.
            if (_suppressPauseFrames <= 0)
            {
                return;
            }

            _suppressPauseFrames--;
            if (PauseManager.PauseScreenIsOpen())
            {
                // Once a pause screen has been closed the counter is cleared, so at most one pause
                // screen is closed per Escape press.
                PauseManager.ClosePauseScreen(true);
                _suppressPauseFrames = 0;
            }
        }

        /// <summary>
        /// Releases this menu's cursor-opener count if the component is destroyed while open.
        /// </summary>
        private void OnDestroy() => SetCursor(false);

        private void SetOpen(bool open)
        {
            // Opening is refused when CanOpen is false, and the UI is not built in that case;
            // closing is always allowed.
            if (open && !CanOpen)
            {
                return;
            }

            if (open && _root == null)
            {
                Build();
            }

            // Closing before any build, or asking for the state the root already has, does
            // nothing; this keeps SetCursor counts balanced.
            if (_root == null || _root.activeSelf == open)
            {
                return;
            }

            if (open)
            {
                // Shop and scoreboard panels are mutually exclusive.
                ShopMenu.Close();
                // Resetting the timer and signature makes the first open frame both request fresh
                // data and redraw whatever roster is already cached.
                _requestTimer = 0f;
                _shownSignature = string.Empty;
            }

            _root.SetActive(open);
            SetCursor(open);
        }

        /// <summary>
        /// Called from list-row buttons and the static Select; it redraws at once instead of
        /// waiting for Update, and stores the signature so Update does not draw it a second time.
        /// </summary>
        private void SelectParticipant(int id)
        {
            _selectedId = id;
            if (IsOpen && ClientRoster.Latest != null)
            {
                Render(ClientRoster.Latest);
                _shownSignature = Signature(ClientRoster.Latest) + "#" + _selectedId.ToString(CultureInfo.InvariantCulture);
            }
        }

        // ---- Build ------------------------------------------------------------------------

        private void Build()
        {
            // The root carries its own overlay canvas and is kept across scene loads, so it is
            // built once and then shown or hidden.
            _root = new GameObject("UCA_RosterMenu");
            DontDestroyOnLoad(_root);
            Canvas canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 420;
            CanvasScaler scaler = _root.AddComponent<CanvasScaler>();
            // Scales from a 1920×1080 reference with width and height weighted equally, so the
            // fixed pixel sizes below stay in proportion.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            _root.AddComponent<GraphicRaycaster>();

            Image backdrop = UiKit.Image("Backdrop", _root.transform, new Vector2(4000f, 3000f), Vector2.zero,
                new Color(0f, 0f, 0f, 0.55f));
            // An oversized dim image that catches raycasts, so clicks outside the window do not
            // reach UI behind the overlay.
            backdrop.raycastTarget = true;

            // Drawn 4 px larger than the window behind it, which leaves a 2 px gold-tinted border
            // on each side.
            UiKit.Image("Frame", _root.transform, new Vector2(1444f, 884f), Vector2.zero, UiKit.WithAlpha(UiKit.Gold, 0.35f));
            Transform window = UiKit.Image("Window", _root.transform, new Vector2(1440f, 880f), Vector2.zero, UiKit.PanelDark).transform;

            UiKit.Image("HeaderGlow", window, new Vector2(1440f, 120f), new Vector2(0f, 380f),
                UiKit.WithAlpha(UiKit.Gold, 0.10f), UiKit.VerticalFade());
            _title = UiKit.Text("Title", window, new Vector2(1100f, 50f), new Vector2(-150f, 400f), 34f,
                FontStyles.Bold, TextAlignmentOptions.Left);
            _title.characterSpacing = 6f;

            UiKit.Button("Close", window, new Vector2(44f, 44f), new Vector2(680f, 400f), new Color(0.30f, 0.10f, 0.10f), "X", 22f, () => SetOpen(false));
            UiKit.Image("Divider", window, new Vector2(1400f, 2f), new Vector2(0f, 368f), UiKit.WithAlpha(Color.white, 0.08f));

            // The list is scrollable for many participants; the detail area is a plain rect that
            // BuildDetail fills with absolute positions.
            _list = UiKit.ScrollList("List", window, new Vector2(ListWidth, 690f), new Vector2(-480f, 10f), 6f);
            _detail = UiKit.Rect("Detail", window, new Vector2(DetailWidth, 690f), new Vector2(235f, 10f));

            _waiting = UiKit.Text("Waiting", window, new Vector2(800f, 40f), Vector2.zero, 22f, FontStyles.Italic,
                TextAlignmentOptions.Center);
            _waiting.text = Language.GetString("UCA_ROSTER_WAITING");
            _waiting.color = UiKit.TextMuted;

            UiKit.Image("FooterDivider", window, new Vector2(1400f, 2f), new Vector2(0f, -345f), UiKit.WithAlpha(Color.white, 0.08f));
            _info = UiKit.Text("Info", window, new Vector2(1380f, 70f), new Vector2(0f, -393f), 18f, FontStyles.Normal, TextAlignmentOptions.Left);
            _info.enableWordWrapping = true;
            ShowHint();

            // Built inactive; SetOpen activates it after this returns.
            _root.SetActive(false);
            Log.Info("Participants menu built.");
        }

        private void ShowHint()
        {
            _info.color = UiKit.TextMuted;
            // The hint names the configured toggle key; AddPickupCell hover-exit calls this again
            // to restore it.
            _info.text = Language.GetStringFormatted("UCA_ROSTER_HINT", _key.ToString());
        }

        // ---- Render -----------------------------------------------------------------------

        private void Render(RosterMessage roster)
        {
            // The round number is appended in smaller, muted rich text after the upper-cased
            // title.
            _title.text = Language.GetString("UCA_ROSTER_TITLE").ToUpperInvariant()
                          + "   <size=22><color=#9aa0a8>" + Language.GetStringFormatted("UCA_ROSTER_ROUND", roster.Round) + "</color></size>";

            Clear(_list);
            Clear(_detail);

            // OrderBy is stable, so active participants come first in server order, followed by
            // eliminated ones in server order.
            List<RosterEntry> entries = roster.Entries.OrderBy(e => e.Eliminated).ToList();
            if (!entries.Any(e => e.Id == _selectedId))
            {
                // Fallback selection: the local participant if present, otherwise the first row,
                // otherwise -1 for an empty roster.
                _selectedId = (entries.FirstOrDefault(e => e.Id == ClientMatchState.LocalParticipantId) ?? entries.FirstOrDefault())?.Id ?? -1;
            }

            // Starting lives from client settings sets how many pips each row shows (see
            // AddLives).
            int startingLives = ClientSettings.Store.Get(UcaSettings.General.StartingLives);
            foreach (RosterEntry row in entries)
            {
                AddListRow(row, startingLives);
            }

            RowsShown = entries.Count;
            RosterEntry selected = entries.FirstOrDefault(e => e.Id == _selectedId);
            // Reset before BuildDetail, so with no selection both stay at their empty values.
            ItemIconsShown = 0;
            DetailSummary = string.Empty;
            if (selected != null)
            {
                BuildDetail(selected, startingLives);
            }
        }

        private void AddListRow(RosterEntry entry, int startingLives)
        {
            // Each row is an 84-high button; its Item2 transform is the parent for everything
            // drawn on the row.
            RectTransform row = UiKit.Row("Participant_" + entry.Id, _list, new Vector2(ListWidth, 84f));
            Transform parent = UiKit.Button("Select_" + entry.Id, row, new Vector2(ListWidth, 84f), Vector2.zero,
                entry.Id == _selectedId ? Selected : UiKit.CardDark, string.Empty, 14f,
                () => SelectParticipant(entry.Id)).Item2.transform;
            if (entry.Id == _selectedId)
            {
                // A 4-wide strip at x = -223 touches the left edge of the 450-wide row (-225 + 2).
                UiKit.Image("Accent", parent, new Vector2(4f, 84f), new Vector2(-223f, 0f), UiKit.Gold);
            }

            AddPortrait(parent, entry.Body, new Vector2(64f, 64f), new Vector2(-179f, 0f), entry.Eliminated);

            TextMeshProUGUI name = UiKit.Text("Name", parent, new Vector2(220f, 30f), new Vector2(-29f, 15f), 20f,
                FontStyles.Bold, TextAlignmentOptions.Left);
            name.text = entry.Name;
            name.enableAutoSizing = true;
            name.fontSizeMin = 13f;
            name.fontSizeMax = 20f;
            // Eliminated names are muted here and their portraits greyed in AddPortrait.
            name.color = entry.Eliminated ? UiKit.TextMuted : Color.white;

            TextMeshProUGUI tags = UiKit.Text("Tags", parent, new Vector2(220f, 24f), new Vector2(-29f, -14f), 15f,
                FontStyles.Normal, TextAlignmentOptions.Left);
            tags.text = Tags(entry);
            tags.color = UiKit.TextMuted;

            TextMeshProUGUI gold = UiKit.Text("Gold", parent, new Vector2(120f, 26f), new Vector2(153f, 18f), 20f,
                FontStyles.Bold, TextAlignmentOptions.Right);
            gold.text = GoldText(entry.Gold);

            Image coin = UiKit.Image("TokenIcon", parent, new Vector2(22f, 22f), new Vector2(121f, -14f), Color.white, IconSprites.Token());
            coin.preserveAspect = true;
            TextMeshProUGUI tokens = UiKit.Text("Tokens", parent, new Vector2(70f, 24f), new Vector2(173f, -14f), 17f,
                FontStyles.Bold, TextAlignmentOptions.Left);
            tokens.text = "x" + entry.RerollTokens.ToString(CultureInfo.InvariantCulture);
            tokens.color = TokenColor;

            // Row pips are left-aligned from x = -137 with 9 px pips, so they start under the
            // portrait's right side.
            AddLives(parent, entry.Lives, startingLives, new Vector2(-137f, -32f), 9f, true);
        }

        private void BuildDetail(RosterEntry entry, int startingLives)
        {
            // Left edge of the 920-wide panel (-460); panel elements are placed as offsets from
            // it.
            float left = -DetailWidth / 2f;
            UiKit.Image("Back", _detail, new Vector2(DetailWidth, 690f), Vector2.zero, UiKit.CardDark);

            AddPortrait(_detail, entry.Body, new Vector2(104f, 104f), new Vector2(left + 72f, 275f), entry.Eliminated);
            TextMeshProUGUI name = UiKit.Text("SelectedName", _detail, new Vector2(560f, 46f), new Vector2(left + 420f, 296f), 34f,
                FontStyles.Bold, TextAlignmentOptions.Left);
            name.text = entry.Name;
            name.enableAutoSizing = true;
            name.fontSizeMin = 20f;
            name.fontSizeMax = 34f;
            TextMeshProUGUI tags = UiKit.Text("SelectedTags", _detail, new Vector2(560f, 30f), new Vector2(left + 420f, 254f), 19f,
                FontStyles.Normal, TextAlignmentOptions.Left);
            tags.text = Tags(entry);
            tags.color = UiKit.TextMuted;
            if (entry.Eliminated)
            {
                // Shown only for eliminated participants, in the same red as a lit life pip.
                TextMeshProUGUI eliminatedLabel = UiKit.Text("Eliminated", _detail, new Vector2(240f, 40f), new Vector2(320f, 290f), 24f,
                    FontStyles.Bold, TextAlignmentOptions.Right);
                eliminatedLabel.text = Language.GetString("UCA_ROSTER_OUT").ToUpperInvariant();
                eliminatedLabel.color = LifeOn;
            }

            // Four 214-wide cards centred 226 apart, symmetric about the panel centre.
            float[] cardX = { -339f, -113f, 113f, 339f };
            RectTransform lifeCard = StatCard("Lives", cardX[0], Language.GetString("UCA_ROSTER_LIVES"));
            // Detail pips are centred (alignLeft false) and larger (14 px) than in the list rows.
            AddLives(lifeCard, entry.Lives, startingLives, new Vector2(0f, -14f), 14f, false);

            RectTransform goldCard = StatCard("Gold", cardX[1], Language.GetString("UCA_ROSTER_GOLD"));
            TextMeshProUGUI goldValue = UiKit.Text("Value", goldCard, new Vector2(200f, 40f), new Vector2(0f, -12f), 30f,
                FontStyles.Bold, TextAlignmentOptions.Center);
            goldValue.text = GoldText(entry.Gold);

            RectTransform tokenCard = StatCard("Tokens", cardX[2], Language.GetString("UCA_ROSTER_TOKENS"));
            Image coin = UiKit.Image("TokenIcon", tokenCard, new Vector2(34f, 34f), new Vector2(-30f, -12f), Color.white, IconSprites.Token());
            coin.preserveAspect = true;
            TextMeshProUGUI tokenValue = UiKit.Text("Value", tokenCard, new Vector2(90f, 40f), new Vector2(30f, -12f), 30f,
                FontStyles.Bold, TextAlignmentOptions.Left);
            tokenValue.text = "x" + entry.RerollTokens.ToString(CultureInfo.InvariantCulture);
            tokenValue.color = TokenColor;

            RectTransform duelCard = StatCard("Duels", cardX[3], Language.GetString("UCA_ROSTER_DUELS"));
            TextMeshProUGUI duels = UiKit.Text("Value", duelCard, new Vector2(200f, 40f), new Vector2(0f, -12f), 28f,
                FontStyles.Bold, TextAlignmentOptions.Center);
            // Wins, losses and draws in that order, with wins and losses coloured.
            duels.text = $"<color=#77d34f>{entry.Wins}</color> · <color=#e9493a>{entry.Losses}</color> · {entry.Draws}";

            TextMeshProUGUI equipmentLabel = UiKit.Text("EquipmentLabel", _detail, new Vector2(200f, 26f), new Vector2(left + 120f, 92f), 16f,
                FontStyles.Bold, TextAlignmentOptions.Left);
            equipmentLabel.text = Language.GetString("UCA_ROSTER_EQUIPMENT").ToUpperInvariant();
            equipmentLabel.color = UiKit.TextMuted;
            // A negative equipment index means no equipment; an index the catalog does not know
            // also gives null and shows the "none" text.
            EquipmentDef equipment = entry.Equipment >= 0 ? EquipmentCatalog.GetEquipmentDef((EquipmentIndex)entry.Equipment) : null;
            if (equipment != null)
            {
                AddPickupCell(_detail, PickupCatalog.FindPickupIndex(equipment.equipmentIndex), 1,
                    new Vector2(left + 270f, 92f), 56f, Language.GetString(equipment.nameToken), Language.GetString(equipment.pickupToken));
                TextMeshProUGUI equipmentName = UiKit.Text("EquipmentName", _detail, new Vector2(400f, 30f), new Vector2(left + 510f, 92f), 20f,
                    FontStyles.Bold, TextAlignmentOptions.Left);
                equipmentName.text = PickupName(PickupCatalog.FindPickupIndex(equipment.equipmentIndex), Language.GetString(equipment.nameToken));
            }
            else
            {
                TextMeshProUGUI empty = UiKit.Text("EquipmentNone", _detail, new Vector2(400f, 30f), new Vector2(left + 440f, 92f), 19f,
                    FontStyles.Italic, TextAlignmentOptions.Left);
                empty.text = Language.GetString("UCA_ROSTER_NO_EQUIPMENT");
                empty.color = UiKit.TextMuted;
            }

            // Items the catalog cannot resolve are dropped. The rest are sorted by TierOrder, and
            // the original position breaks ties, so the server order is kept within a tier.
            List<(ItemDef def, int count, int order)> ordered = entry.Items
                .Select((item, order) => (def: ItemCatalog.GetItemDef((ItemIndex)item.Index), count: item.Count, order))
                .Where(x => x.def != null)
                .OrderBy(x => TierOrder(x.def.tier))
                .ThenBy(x => x.order)
                .ToList();
            // Total stack count, shown beside the number of distinct items; e.g. stacks of 3 and 1
            // give total 4 and count 2.
            int total = ordered.Sum(x => x.count);

            TextMeshProUGUI itemsLabel = UiKit.Text("ItemsLabel", _detail, new Vector2(880f, 30f), new Vector2(0f, 38f), 16f,
                FontStyles.Bold, TextAlignmentOptions.Left);
            itemsLabel.text = Language.GetStringFormatted("UCA_ROSTER_ITEMS", total, ordered.Count).ToUpperInvariant()
                              + "    " + TierSummary(ordered);
            itemsLabel.color = UiKit.TextMuted;
            UiKit.Image("ItemsDivider", _detail, new Vector2(880f, 2f), new Vector2(0f, 20f), UiKit.WithAlpha(Color.white, 0.08f));

            RectTransform itemList = UiKit.ScrollList("Items", _detail, new Vector2(900f, 320f), new Vector2(0f, -170f), 2f);
            // With no items, one placeholder row is added; the loop below then does not run.
            if (ordered.Count == 0)
            {
                RectTransform none = UiKit.Row("NoItems", itemList, new Vector2(880f, 40f));
                TextMeshProUGUI text = UiKit.Text("Text", none, new Vector2(860f, 40f), Vector2.zero, 19f, FontStyles.Italic,
                    TextAlignmentOptions.Left);
                text.text = Language.GetString("UCA_ROSTER_NO_ITEMS");
                text.color = UiKit.TextMuted;
            }

            for (int start = 0; start < ordered.Count; start += CellsPerRow)
            {
                // One row per 13 items; e.g. 14 items give row 0 with 13 cells and row 1 with 1.
                RectTransform row = UiKit.Row("ItemRow" + start / CellsPerRow, itemList, new Vector2(880f, Cell));
                for (int slot = 0; slot < CellsPerRow && start + slot < ordered.Count; slot++)
                {
                    (ItemDef def, int count, int order) item = ordered[start + slot];
                    // Cell centres start 34 in from the left edge of the 880-wide row: slot 0 at
                    // -406, slot 12 at -406 + 12 × 68 = 410.
                    float x = -880f / 2f + 34f + slot * Cell;
                    AddPickupCell(row, PickupCatalog.FindPickupIndex(item.def.itemIndex), item.count, new Vector2(x, 0f), 62f,
                        Language.GetString(item.def.nameToken), Language.GetString(item.def.pickupToken));
                    ItemIconsShown++;
                }
            }

            // A pipe-joined snapshot of id, lives, gold, tokens, distinct item count and equipment
            // of the drawn participant.
            DetailSummary = string.Join("|", entry.Id, entry.Lives, entry.Gold, entry.RerollTokens, ordered.Count, entry.Equipment);
        }

        private RectTransform StatCard(string name, float x, string label)
        {
            // Stat cards sit on one row at y = 170 inside the detail panel; callers add their
            // value content below the caption.
            RectTransform card = UiKit.Image("Stat" + name, _detail, new Vector2(214f, 96f), new Vector2(x, 170f), UiKit.PanelDark).rectTransform;
            UiKit.Image("Line", card, new Vector2(214f, 2f), new Vector2(0f, 47f), UiKit.WithAlpha(UiKit.Gold, 0.5f));
            TextMeshProUGUI caption = UiKit.Text("Label", card, new Vector2(204f, 24f), new Vector2(0f, 28f), 14f, FontStyles.Bold, TextAlignmentOptions.Center);
            caption.text = label.ToUpperInvariant();
            caption.color = UiKit.TextMuted;
            caption.enableAutoSizing = true;
            caption.fontSizeMin = 10f;
            caption.fontSizeMax = 14f;
            return card;
        }

        private void AddPickupCell(Transform parent, PickupIndex index, int count, Vector2 position, float size, string name, string description)
        {
            // Invalid pickup indices get no def and fall back to a grey tint.
            PickupDef def = index.isValid ? PickupCatalog.GetPickupDef(index) : null;
            Color colour = def != null ? def.baseColor : Color.gray;
            Image plate = UiKit.Image("Cell", parent, new Vector2(size, size), position, UiKit.Darken(colour, 0.35f));
            // A 3-high strip whose centre is 1.5 above the bottom edge, so it lies flush along the
            // cell's bottom.
            UiKit.Image("Border", plate.transform, new Vector2(size, 3f), new Vector2(0f, -size / 2f + 1.5f), colour);

            // The icon starts fully transparent and only becomes visible when a sprite is
            // delivered.
            Image icon = UiKit.Image("Icon", plate.transform, new Vector2(size - 8f, size - 8f), Vector2.zero,
                new Color(1f, 1f, 1f, 0f));
            icon.preserveAspect = true;
            PickupIcons.Request(index, sprite =>
            {
                // The callback may run after a later Render has destroyed this cell; Unity's bool
                // conversion on icon catches that destroyed object.
                if (icon != null && icon && sprite != null)
                {
                    icon.sprite = sprite;
                    icon.color = Color.white;
                }
            });

            // Single items get no count badge; the badge sits in the bottom-right corner of the
            // cell.
            if (count > 1)
            {
                Image countPlate = UiKit.Image("CountPlate", plate.transform, new Vector2(38f, 20f), new Vector2(size / 2f - 19f, -size / 2f + 12f),
                    new Color(0f, 0f, 0f, 0.7f));
                TextMeshProUGUI text = UiKit.Text("Count", countPlate.transform, new Vector2(38f, 20f), Vector2.zero, 15f, FontStyles.Bold,
                    TextAlignmentOptions.Center);
                text.text = "x" + count.ToString(CultureInfo.InvariantCulture);
            }

            // Built once when the cell is made, so the hover text reflects the roster at render
            // time.
            string title = PickupName(index, name) + (count > 1 ? "  <color=#9aa0a8>x" + count.ToString(CultureInfo.InvariantCulture) + "</color>" : string.Empty);
            // Entering the cell writes its name and description into the footer; leaving restores
            // the key hint.
            HoverTarget.On(plate, () =>
            {
                _info.color = Color.white;
                _info.text = "<b>" + title + "</b>\n<size=17><color=#c8ccd2>" + description + "</color></size>";
            }, ShowHint);
        }

        private static void AddPortrait(Transform parent, string body, Vector2 size, Vector2 position, bool eliminated)
        {
            UiKit.Image("PortraitBack", parent, size + new Vector2(4f, 4f), position, UiKit.WithAlpha(Color.white, 0.08f));
            // An empty body name skips the catalog lookup; with no prefab or portrait only the
            // backing plate is drawn.
            GameObject prefab = body.Length > 0 ? BodyCatalog.FindBodyPrefab(body) : null;
            CharacterBody characterBody = prefab != null ? prefab.GetComponent<CharacterBody>() : null;
            if (characterBody == null || characterBody.portraitIcon == null)
            {
                return;
            }

            RawImage portrait = UiKit.Rect("Portrait", parent, size, position).gameObject.AddComponent<RawImage>();
            portrait.texture = characterBody.portraitIcon;
            portrait.raycastTarget = false;
            // Eliminated participants get a grey tint over the portrait.
            portrait.color = eliminated ? new Color(0.45f, 0.45f, 0.45f) : Color.white;
        }

        /// <summary>Small starting-life counts are shown as complete pips; larger custom starts use a numeric readout.</summary>
        private static void AddLives(Transform parent, int lives, int startingLives, Vector2 position, float pip, bool alignLeft)
        {
            // The pip count is the larger of the start and current lives, so extra lives still get
            // a pip; e.g. 5 lives with a start of 3 shows 5 lit pips.
            int reference = Mathf.Max(startingLives, lives);
            if (reference <= 10)
            {
                float step = pip + 4f;
                // Centred layout example: pip 14, reference 3 gives step 18 and start -18, so pips
                // sit at -18, 0 and 18 around position.x.
                float start = alignLeft ? position.x : position.x - (reference - 1) * step / 2f;
                for (int i = 0; i < reference; i++)
                {
                    UiKit.Image("Life" + i, parent, new Vector2(pip, pip), new Vector2(start + i * step, position.y),
                        i < lives ? LifeOn : LifeOff);
                }
            }
            else
            {
                // Above ten, one lit pip plus text such as "12 / 20" is shown instead.
                UiKit.Image("Life", parent, new Vector2(pip, pip), position, LifeOn);
                TextMeshProUGUI text = UiKit.Text("LivesValue", parent, new Vector2(120f, pip * 2f), position + new Vector2(pip + 64f, 0f),
                    pip * 1.8f, FontStyles.Bold, TextAlignmentOptions.Left);
                text.text = $"{lives} / {reference}";
            }
        }

        private static string Tags(RosterEntry entry)
        {
            List<string> tags = new List<string>();
            GameObject prefab = entry.Body.Length > 0 ? BodyCatalog.FindBodyPrefab(entry.Body) : null;
            CharacterBody body = prefab != null ? prefab.GetComponent<CharacterBody>() : null;
            // Uses the body's display name when the body resolves, otherwise a "no body" label;
            // the level tag is always second.
            tags.Add(body != null ? Language.GetString(body.baseNameToken) : Language.GetString("UCA_ROSTER_NO_BODY"));
            tags.Add(Language.GetStringFormatted("UCA_ROSTER_LEVEL", entry.Level));
            if (entry.Id == ClientMatchState.LocalParticipantId)
            {
                tags.Add("<color=#e5c962>" + Language.GetString("UCA_ROSTER_YOU") + "</color>");
            }

            if (entry.IsBot)
            {
                tags.Add(Language.GetString("UCA_ROSTER_BOT"));
            }

            if (entry.Eliminated)
            {
                tags.Add("<color=#e9493a>" + Language.GetString("UCA_ROSTER_OUT") + "</color>");
            }

            return string.Join(" · ", tags);
        }

        /// <summary>
        /// Group separators become spaces regardless of locale: 1234567 becomes "1,234,567", then
        /// "1 234 567".
        /// </summary>
        private static string GoldText(long gold) => "<color=#e5c962>$</color> " + gold.ToString("N0", CultureInfo.InvariantCulture).Replace(',', ' ');

        private static string PickupName(PickupIndex index, string name)
        {
            PickupDef def = index.isValid ? PickupCatalog.GetPickupDef(index) : null;
            // Colours the name with the pickup's base colour, or returns it unchanged for an
            // invalid index.
            return def != null ? "<color=#" + ColorUtility.ToHtmlStringRGB(def.baseColor) + ">" + name + "</color>" : name;
        }

        private static string TierSummary(List<(ItemDef def, int count, int order)> items)
        {
            StringBuilder builder = new StringBuilder();
            // One count per tier in TierOrder order, coloured by the first item of that tier; e.g.
            // Tier1 stacks of 2 and 1 plus one Tier3 item give "3" then "1".
            foreach (System.Linq.IGrouping<int, (ItemDef def, int count, int order)> tier in items.GroupBy(x => TierOrder(x.def.tier)).OrderBy(g => g.Key))
            {
                PickupDef def = PickupCatalog.GetPickupDef(PickupCatalog.FindPickupIndex(tier.First().def.itemIndex));
                string colour = def != null ? ColorUtility.ToHtmlStringRGB(def.baseColor) : "ffffff";
                builder.Append("<color=#").Append(colour).Append('>').Append(tier.Sum(x => x.count).ToString(CultureInfo.InvariantCulture)).Append("</color>  ");
            }

            return builder.ToString();
        }

        private static int TierOrder(ItemTier tier)
        {
            // Fixed display rank for tiers; any tier not listed ranks 9, so it sorts after all
            // others.
            switch (tier)
            {
                case ItemTier.Tier1:
                    return 0;
                case ItemTier.Tier2:
                    return 1;
                case ItemTier.Tier3:
                    return 2;
                case ItemTier.Boss:
                    return 3;
                case ItemTier.Lunar:
                    return 4;
                case ItemTier.VoidTier1:
                    return 5;
                case ItemTier.VoidTier2:
                    return 6;
                case ItemTier.VoidTier3:
                    return 7;
                case ItemTier.VoidBoss:
                    return 8;
                default:
                    return 9;
            }
        }

        /// <summary>
        /// Concatenates every field Render displays, so any visible change alters the string and an
        /// identical message skips the rebuild.
        /// </summary>
        private static string Signature(RosterMessage roster)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append(roster.Round).Append(';');
            foreach (RosterEntry row in roster.Entries)
            {
                builder.Append(row.Id).Append(',').Append(row.Name).Append(',').Append(row.Body).Append(',').Append(row.Eliminated).Append(',')
                    .Append(row.Lives).Append(',').Append(row.Gold).Append(',').Append(row.RerollTokens).Append(',').Append(row.Level).Append(',')
                    .Append(row.Wins).Append(',').Append(row.Losses).Append(',').Append(row.Draws).Append(',').Append(row.Equipment).Append(':');
                foreach (RosterItem item in row.Items)
                {
                    builder.Append(item.Index).Append('x').Append(item.Count).Append(' ');
                }

                builder.Append(';');
            }

            return builder.ToString();
        }

        private static void Clear(Transform parent)
        {
            // Iterates from the end so child indices stay valid; Destroy takes effect at the end
            // of the frame.
            for (int i = parent.childCount - 1; i >= 0; i--)
            {
                Destroy(parent.GetChild(i).gameObject);
            }
        }

        /// <summary>Counts this menu as a cursor opener on the first local user's event system while it is open.</summary>
        private void SetCursor(bool open)
        {
            if (open == _cursorOpen)
            {
                return;
            }

            // With no local user or event system, _cursorOpen is left unchanged, so a later call
            // tries again.
            MPEventSystem eventSystem = LocalUserManager.GetFirstLocalUser()?.eventSystem;
            if (eventSystem != null)
            {
                // Clamped at zero so the shared counter never goes negative.
                eventSystem.cursorOpenerCount = Mathf.Max(0, eventSystem.cursorOpenerCount + (open ? 1 : -1));
                _cursorOpen = open;
            }
        }

        /// <summary>True while a text input field has focus, so the toggle key is not taken from chat.</summary>
        private static bool TypingInChat()
        {
            GameObject selected = LocalUserManager.GetFirstLocalUser()?.eventSystem?.currentSelectedGameObject;
            // Either a TextMeshPro or a legacy Unity input field counts as typing.
            return selected != null && (selected.GetComponent<TMP_InputField>() || selected.GetComponent<InputField>());
        }
    }
}
