/*
 * Shows the end-of-match results window while the match state is in the ceremony, book or
 * arbitration phase and a ceremony outcome has arrived. Every frame, Update reads the client phase
 * and outcome, decides whether the window should be open, builds the canvas once on first use, and
 * rebuilds only the header and rows when the selected tab or the outcome serial changes. Each tab
 * draws its own layout from the same outcome: five tabs are column tables and two have custom
 * rows. The host bar, subtitle and timer refresh every frame. While open, the window holds one
 * count on the local cursor opener, and gives it back when hidden or destroyed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RoR2;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.UI;
using UltimateCombatArena.Core.Endgame;
using UltimateCombatArena.Core.Endgame.Awards;
using UltimateCombatArena.Core.Endgame.Ceremony;
using UltimateCombatArena.Core.Endgame.Ranking;
using UltimateCombatArena.Core.Endgame.Statistics;
using UltimateCombatArena.Core.Match;
using UltimateCombatArena.Core.Visuals;
using UltimateCombatArena.Endgame;
using UltimateCombatArena.GameModes;
using UltimateCombatArena.Networking;

namespace UltimateCombatArena.UI
{
    /// <summary>
    /// The final results screen of the ceremony and its seven-tab statistics book.
    ///
    /// This panel owns the screen, the tabs, the host buttons and the cursor - nothing else.
    /// </summary>
    internal sealed class FinalResultsPanel : MonoBehaviour
    {
        /// <summary>
        /// Panel size in canvas units at the 1920x1080 reference resolution; the accent, title,
        /// subtitle, close button and tabs are placed from the top edge at Height / 2, and the host
        /// bar from the bottom edge.
        /// </summary>
        private const float Width = 1560f;
        private const float Height = 880f;
        /// <summary>
        /// Height of table rows, the close button and the tab buttons; the footer also sits one
        /// RowHeight above the host bar.
        /// </summary>
        private const float RowHeight = 44f;

        /// <summary>Tab order is fixed.</summary>
        private static readonly string[] Tabs =
        {
            "OVERVIEW", "COMBAT", "FARMING", "ECONOMY", "ITEMS", "AWARDS", "DUELS"
        };

        /// <summary>
        /// Filled in Build in the same order as Tabs, so index i here is tab i and UpdateBar can
        /// recolour it by comparing with _tab.
        /// </summary>
        private readonly List<(Image Back, TextMeshProUGUI Label)> _tabs = new List<(Image, TextMeshProUGUI)>();
        /// <summary>
        /// The Action string is both the payload sent to the server on click and the key UpdateBar
        /// matches to decide whether the button is enabled.
        /// </summary>
        private readonly List<(Button Button, TextMeshProUGUI Label, string Action)> _hostButtons =
            new List<(Button, TextMeshProUGUI, string)>();

        /// <summary>
        /// Only one panel exists: Install adds the component once, and the static properties read
        /// through this reference.
        /// </summary>
        private static FinalResultsPanel _instance;
        private GameObject _root;
        private TextMeshProUGUI _title;
        private TextMeshProUGUI _subtitle;
        private RectTransform _header;
        private RectTransform _list;
        private TextMeshProUGUI _footer;
        private TextMeshProUGUI _timer;
        /// <summary>
        /// The -1 values never match a real tab or a serial, so the first Update after opening
        /// always runs Rebuild.
        /// </summary>
        private int _builtTab = -1;
        private int _builtSerial = -1;
        private int _tab;
        /// <summary>
        /// _wantOpen is whether the window should show in the current phase; _closedByPlayer keeps
        /// it shut after the X button or the key until the phase changes.
        /// </summary>
        private bool _wantOpen;
        private bool _closedByPlayer;
        private MatchPhase _lastPhase;
        /// <summary>
        /// True while this panel holds one count on the event system's cursor opener, so SetCursor
        /// adds or removes that count exactly once.
        /// </summary>
        private bool _cursorOpen;
        private static KeyCode _key = KeyCode.F2;

        private static readonly Color GoldColor = new Color(1f, 0.82f, 0.40f, 1f);

        /// <summary>Binding name for the HUD's listing.</summary>
        public static string KeyName => _key.ToString();

        /// <summary>Whether the panel is showing.</summary>
        public static bool Visible => _instance != null && _instance._root != null && _instance._root.activeSelf;

        /// <summary>Active tab index, for the headless checks.</summary>
        public static int Tab => _instance?._tab ?? 0;

        /// <summary>Number of rows currently built; zero when hidden.</summary>
        public static int Rows =>
            _instance != null && _instance._root != null ? _instance._list.childCount : 0;

        /// <summary>Adds the panel to the host with its open key.</summary>
        public static void Install(GameObject host, KeyCode key)
        {
            // The key is replaced on every call, but the component is only added the first time,
            // so a second Install only rebinds the key.
            _key = key;
            if (_instance == null)
            {
                _instance = host.AddComponent<FinalResultsPanel>();
            }
        }

        /// <summary>Selects a tab without a click.</summary>
        public static void SelectTab(int tab)
        {
            if (_instance != null)
            {
                // Out-of-range values are clamped rather than rejected: 9 selects DUELS (6) and -1
                // selects OVERVIEW (0); Update rebuilds on the next frame because _builtTab no
                // longer matches.
                _instance._tab = Mathf.Clamp(tab, 0, Tabs.Length - 1);
            }
        }

        private void OnDestroy()
        {
            // Gives back the cursor count if the panel is destroyed while open, so the game cursor
            // is not left forced on.
            SetCursor(false);
        }

        private void Update()
        {
            MatchPhase phase = ClientMatchState.Phase;
            CeremonyOutcome outcome = CeremonyClient.Outcome;
            // Nothing shows unless the mode is active, match state has arrived and a ceremony
            // outcome exists; outcome is dereferenced below only after this check has passed.
            bool eligible = UcaMode.IsActive && ClientMatchState.HasState && outcome != null;
            bool inCeremony = eligible && phase == MatchPhase.FinalResults;
            bool inBook = eligible && phase == MatchPhase.Celebration;
            bool inArbitration = eligible && phase == MatchPhase.ReturnToLobby;
            // Phase entry resets the open state: entering FinalResults opens the window
            // automatically, entering ReturnToLobby keeps it open only if it was already open, and
            // entering Celebration starts it closed until the key is pressed.
            if (phase != _lastPhase)
            {
                _lastPhase = phase;
                _wantOpen = inCeremony || (inArbitration && _wantOpen);
                _closedByPlayer = false;
            }

            // Opening is automatic at the ceremony; the key toggles it, except while typing in chat.
            if ((inCeremony || inBook) && Input.GetKeyDown(_key) && !TypingInChat())
            {
                // The toggle also records a player close, so toggling off keeps the window hidden
                // even though the phase still allows it.
                _wantOpen = !_wantOpen;
                _closedByPlayer = !_wantOpen;
            }

            // Hides and frees the cursor whenever the phase is not one of the three, the window is
            // unwanted, or the player closed it; this runs every frame, but SetCursor ignores
            // repeats.
            if (!(inCeremony || inBook || inArbitration) || !_wantOpen || _closedByPlayer)
            {
                if (_root != null && _root.activeSelf)
                {
                    _root.SetActive(false);
                }

                SetCursor(false);
                return;
            }

            // The canvas is built lazily on the first frame the window should show, and is then
            // kept and only toggled active.
            if (_root == null)
            {
                Build();
            }

            _root.SetActive(true);
            SetCursor(true);
            // A new outcome serial or a tab change triggers a full rebuild; otherwise the rows are
            // left alone and only the bar below is refreshed.
            if (_builtTab != _tab || _builtSerial != outcome.Serial)
            {
                Rebuild(outcome);
            }

            UpdateBar(outcome, phase);
        }

        /// <summary>
        /// Refreshes every frame the parts that change without a rebuild: the champion subtitle,
        /// tab highlight colours, the phase timer and host button states.
        /// </summary>
        private void UpdateBar(CeremonyOutcome outcome, MatchPhase phase)
        {
            CeremonyEntrant champion = outcome.Champion;
            // The subtitle is blank when the outcome has no champion.
            _subtitle.text = champion == null
                ? string.Empty
                : Language.GetStringFormatted("UCA_RES_CHAMPION_LINE", champion.Name,
                    CeremonyText.Enum(outcome.Rule));

            for (int i = 0; i < _tabs.Count; i++)
            {
                bool active = i == _tab;
                _tabs[i].Back.color = active ? UiKit.Darken(UiKit.Gold, 0.45f) : UiKit.CardDark;
                _tabs[i].Label.color = active ? Color.white : UiKit.TextMuted;
            }

            (double Fraction, double Elapsed, double? Duration) clock = CeremonyClient.PhaseClock();
            // The countdown appears only in FinalResults when the phase clock reports a remaining
            // time; in FinalResults without one it shows the waiting-for-host text, and in the other
            // phases it is blank.
            _timer.text = phase == MatchPhase.FinalResults && clock.Duration.HasValue
                ? Language.GetStringFormatted("UCA_RES_RETURN_IN", CeremonyText.Time(clock.Duration.Value - clock.Elapsed))
                : phase == MatchPhase.FinalResults ? Language.GetString("UCA_RES_WAITING_HOST") : string.Empty;

            // Only the buttons the local player may press right now, for the host alone.
            bool host = NetworkServer.active;
            foreach (var (button, label, action) in _hostButtons)
            {
                // An unknown action string is always disabled. For example, in Celebration with
                // no cage release pending, continue, results and return are enabled and release is
                // disabled.
                bool enabled = host && action switch
                {
                    "continue" => phase == MatchPhase.FinalResults || phase == MatchPhase.Celebration,
                    "results" => phase == MatchPhase.Celebration,
                    "release" => phase != MatchPhase.ReturnToLobby
                        && outcome.Cage == CageDecision.Cage && !CeremonyClient.CageOpened,
                    "return" => phase != MatchPhase.ReturnToLobby,
                    _ => false
                };
                // Non-host clients never see the buttons at all; the host sees all four, with the
                // ones that are not allowed greyed out.
                button.gameObject.SetActive(host);
                button.interactable = enabled;
                label.color = enabled ? Color.white : UiKit.TextMuted;
            }

            // Non-hosts get a footer telling them the host decides; for the host this clears the
            // footer every frame.
            _footer.text = host ? string.Empty : Language.GetString("UCA_RES_HOST_DECIDES");
        }

        /// <summary>
        /// Formats one statistic of an entrant through CeremonyText.Number; used by every numeric
        /// stat column.
        /// </summary>
        private static string N(CeremonyEntrant e, StatKind kind)
            => CeremonyText.Number(e.Stat(kind));

        /// <summary>
        /// Returns the column set for table tabs 1 to 4; tab 0 (OVERVIEW) falls to the default
        /// case, and tabs 5 and 6 never reach here because Rebuild sends them to their own
        /// builders. Place and player always lead, and the player column is the left-aligned one.
        /// </summary>
        private static List<Column> ColumnsFor(int tab, CeremonyOutcome outcome)
        {
            Column player = new Column("UCA_RES_COL_PLAYER", 300f, e => Player(e, outcome), true);
            Column place = new Column("UCA_RES_COL_PLACE", 70f, e => e.Place.ToString(CultureInfo.InvariantCulture));
            switch (tab)
            {
                // COMBAT: 1420 units wide in total (70 + 300 + 3 x 150 + 3 x 130 + 120 + 90),
                // which fits inside the 1500-unit row.
                case 1:
                    return new List<Column>
                    {
                        place, player,
                        new Column("UCA_RES_COL_DAMAGE", 150f, e => N(e, StatKind.DamageDealt)),
                        new Column("UCA_RES_COL_DAMAGE_PLAYERS", 150f, e => N(e, StatKind.DamageToParticipants)),
                        new Column("UCA_RES_COL_DAMAGE_MONSTERS", 150f, e => N(e, StatKind.DamageToMonsters)),
                        new Column("UCA_RES_COL_ARMY", 130f, e => N(e, StatKind.MinionKills)),
                        new Column("UCA_RES_COL_TAKEN", 130f, e => N(e, StatKind.DamageTaken)),
                        new Column("UCA_RES_COL_PREVENTED", 130f, e => N(e, StatKind.DamagePrevented)),
                        new Column("UCA_RES_COL_HEALING", 120f, e => N(e, StatKind.Healing)),
                        new Column("UCA_RES_COL_DEATHS", 90f, e => N(e, StatKind.Deaths))
                    };
                // FARMING: the wave-time column shows the average time per cleared wave, and shows
                // "-" when no wave was cleared so there is no division by zero; 120 total over 4
                // waves shows "30.0".
                case 2:
                    return new List<Column>
                    {
                        place, player,
                        new Column("UCA_RES_COL_MONSTERS", 140f, e => N(e, StatKind.MonsterKills)),
                        new Column("UCA_RES_COL_ELITES", 120f, e => N(e, StatKind.EliteKills)),
                        new Column("UCA_RES_COL_BOSSES", 120f, e => N(e, StatKind.BossKills)),
                        new Column("UCA_RES_COL_WAVES", 120f, e => N(e, StatKind.WavesCleared)),
                        new Column("UCA_RES_COL_WAVE_TIME", 170f, e =>
                            e.Stat(StatKind.WavesCleared) > 0
                                ? Language.GetStringFormatted("UCA_UNIT_SECONDS",
                                    (e.Stat(StatKind.WaveClearSeconds) / e.Stat(StatKind.WavesCleared))
                                    .ToString("0.0", CultureInfo.InvariantCulture))
                                : "-"),
                        new Column("UCA_RES_COL_ROUNDS", 110f, e => N(e, StatKind.RoundsPlayed)),
                        new Column("UCA_RES_COL_DISTANCE", 160f, e =>
                            Language.GetStringFormatted("UCA_UNIT_METRES", N(e, StatKind.Distance)))
                    };
                // ECONOMY: luck is the average of ChestLuck over ChestLuckSamples to two
                // decimals, and "-" when the count is zero; a sum of 6 over 3 shows "2.00". Wins
                // read duel wins / clean wins / low-health wins, for example "3 / 1 / 0".
                case 3:
                    return new List<Column>
                    {
                        place, player,
                        new Column("UCA_RES_COL_EARNED", 160f, e => N(e, StatKind.GoldEarned)),
                        new Column("UCA_RES_COL_SPENT", 160f, e => N(e, StatKind.GoldSpent)),
                        new Column("UCA_RES_COL_LEFT", 140f, e => N(e, StatKind.GoldLeft)),
                        new Column("UCA_RES_COL_CHESTS", 130f, e => N(e, StatKind.ChestsOpened)),
                        new Column("UCA_RES_COL_LUCK", 130f, e =>
                            e.Stat(StatKind.ChestLuckSamples) > 0
                                ? (e.Stat(StatKind.ChestLuck) / e.Stat(StatKind.ChestLuckSamples))
                                .ToString("0.00", CultureInfo.InvariantCulture)
                                : "-"),
                        new Column("UCA_RES_COL_WINS", 160f, e =>
                            N(e, StatKind.DuelWins) + " / " + N(e, StatKind.CleanWins) + " / " + N(e, StatKind.LowHealthWins))
                    };
                // ITEMS: the chests-by-type cell joins five counts with middle dots, in the order
                // small, medium, large, equipment and lunar.
                case 4:
                    return new List<Column>
                    {
                        place, player,
                        new Column("UCA_RES_COL_WHITE", 100f, e => N(e, StatKind.ItemsWhite)),
                        new Column("UCA_RES_COL_GREEN", 100f, e => N(e, StatKind.ItemsGreen)),
                        new Column("UCA_RES_COL_RED", 100f, e => N(e, StatKind.ItemsRed)),
                        new Column("UCA_RES_COL_LUNAR", 100f, e => N(e, StatKind.ItemsLunar)),
                        new Column("UCA_RES_COL_EQUIPMENT", 120f, e => N(e, StatKind.ItemsEquipment)),
                        new Column("UCA_RES_COL_CHESTS_BY_TYPE", 330f, e =>
                            N(e, StatKind.ChestsSmall) + " · " + N(e, StatKind.ChestsMedium)
                                + " · " + N(e, StatKind.ChestsLarge) + " · " + N(e, StatKind.ChestsEquipment)
                                + " · " + N(e, StatKind.ChestsLunar))
                    };
                // OVERVIEW: lives show "0" for an eliminated entrant whatever its stored Lives,
                // and the awards column lists award names separated by commas and is left-aligned.
                default:
                    return new List<Column>
                    {
                        place, player,
                        new Column("UCA_RES_COL_MAIN", 110f, e => e.Main.ToString(CultureInfo.InvariantCulture)),
                        new Column("UCA_RES_COL_BONUS", 110f, e => e.Bonus.ToString(CultureInfo.InvariantCulture)),
                        new Column("UCA_RES_COL_JOKE", 100f, e => e.Joke.ToString(CultureInfo.InvariantCulture)),
                        new Column("UCA_RES_COL_TOTAL", 100f, e => e.Total.ToString(CultureInfo.InvariantCulture)),
                        new Column("UCA_RES_COL_WINS", 150f, e =>
                            N(e, StatKind.DuelWins) + " / " + N(e, StatKind.CleanWins) + " / " + N(e, StatKind.LowHealthWins)),
                        new Column("UCA_RES_COL_LIVES", 90f, e => e.Eliminated ? "0" : e.Lives.ToString(CultureInfo.InvariantCulture)),
                        new Column("UCA_RES_COL_AWARDS", 380f, e =>
                            string.Join(", ", e.Awards.Select(CeremonyText.AwardName)), true)
                    };
            }
        }

        /// <summary>The nickname with its status suffixes.</summary>
        private static string Player(CeremonyEntrant e, CeremonyOutcome outcome)
        {
            // The colour branches are exclusive: first place is gold, and only a non-champion can
            // get the prisoner's red, and only when the cage decision is to release that prisoner.
            string name = e.Name;
            if (e.Place == 1)
            {
                name = "<color=#FFD166>" + name + "</color>";
            }
            else if (outcome.Cage == CageDecision.Cage && outcome.Prisoner?.Id == e.Id)
            {
                name = "<color=#FF5A48>" + name + "</color>";
            }

            // The status suffixes are appended after the colour tag closes, so they keep their own
            // smaller grey or blue styling.
            if (!e.Connected)
            {
                name += " <size=75%><color=#9AA0AA>" + Language.GetString("UCA_CER_DISCONNECTED") + "</color></size>";
            }

            if (outcome.LastSurvivor == e.Id)
            {
                name += " <size=75%><color=#9AD0FF>" + Language.GetString("UCA_RES_LAST_SURVIVOR") + "</color></size>";
            }

            return name;
        }

        /// <summary>Rebuilds the list for the active tab. Only when the tab or outcome changes.</summary>
        private void Rebuild(CeremonyOutcome outcome)
        {
            // The built tab and serial are recorded before building, so Update will not call
            // Rebuild again until one of them changes.
            _builtTab = _tab;
            _builtSerial = outcome.Serial;
            // The header and rows are cleared first because each tab lays out its own columns in
            // the same two containers.
            ClearChildren(_header);
            ClearChildren(_list);
            switch (_tab)
            {
                case 5:
                    AwardsTab(outcome);
                    break;
                case 6:
                    DuelsTab(outcome);
                    break;
                default:
                    TableTab(outcome, ColumnsFor(_tab, outcome));
                    break;
            }

            string note = outcome.MatchWinnerIsBot && !string.IsNullOrEmpty(outcome.MatchWinnerName)
                ? Language.GetStringFormatted("UCA_CER_BOT_WINNER", outcome.MatchWinnerName)
                : string.Empty;
            _title.text = Language.GetString("UCA_RES_TITLE").ToUpperInvariant();
            _footer.text = note;
        }

        private void TableTab(CeremonyOutcome outcome, List<Column> columns)
        {
            // Columns are centred as a block: left starts at minus half the total width, and each
            // cell is centred at left + width / 2. For OVERVIEW the total is 1410, so place is
            // centred at -670 and player at -485.
            float total = columns.Sum(c => c.Width);
            float left = -total / 2f;
            foreach (Column column in columns)
            {
                TextMeshProUGUI head = UiKit.Fit(UiKit.Text("Head", _header,
                    new Vector2(column.Width - 8f, 36f),
                    new Vector2(left + column.Width / 2f, 0f), 17f, FontStyles.Bold,
                    column.Left ? TextAlignmentOptions.Left : TextAlignmentOptions.Center), 11f);
                head.text = Language.GetString(column.Token).ToUpperInvariant();
                head.color = UiKit.TextMuted;
                left += column.Width;
            }

            // Rows are sorted by Place, not by the order in which entrants arrive.
            foreach (CeremonyEntrant entrant in outcome.Entrants.OrderBy(e => e.Place))
            {
                RectTransform row = UiKit.Row("Row", _list, new Vector2(1500f, RowHeight));
                UiKit.Image("Back", row, new Vector2(1500f, RowHeight), Vector2.zero,
                    entrant.Place == 1 ? new Color(0.16f, 0.13f, 0.06f, 1f) : UiKit.CardDark);
                // The x position is reset for each row so cells line up under the headers laid out
                // above.
                left = -total / 2f;
                foreach (Column column in columns)
                {
                    TextMeshProUGUI cell = UiKit.Fit(UiKit.Text("Cell", row,
                        new Vector2(column.Width - 8f, RowHeight),
                        new Vector2(left + column.Width / 2f, 0f), 20f, FontStyles.Bold,
                        column.Left ? TextAlignmentOptions.Left : TextAlignmentOptions.Center), 12f);
                    cell.text = column.Value(entrant);
                    left += column.Width;
                }

                // The champion's trophy sits 24 units left of the table's edge, at -729 for
                // OVERVIEW, which is still inside the 1500-unit row.
                if (entrant.Place == 1)
                {
                    UiKit.Image("Relic", row, new Vector2(36f, 36f),
                        new Vector2(-total / 2f - 24f, 0f), Color.white, IconSprites.Trophy(TrophyArt.Champion));
                }
            }
        }

        /// <summary>
        /// Lays out one 64-unit row per award, in outcome order: icon, name with category and
        /// description, winners, measured result and trophies. The four widths add up to 1460, so
        /// the block starts at -730.
        /// </summary>
        private void AwardsTab(CeremonyOutcome outcome)
        {
            string[] heads = { "UCA_RES_COL_AWARD", "UCA_RES_COL_WINNER", "UCA_RES_COL_RESULT", "UCA_RES_COL_TROPHIES" };
            float[] widths = { 620f, 380f, 300f, 160f };
            float total = widths.Sum();
            float left = -total / 2f;
            for (int i = 0; i < heads.Length; i++)
            {
                TextMeshProUGUI head = UiKit.Text("Head", _header, new Vector2(widths[i] - 8f, 36f),
                    new Vector2(left + widths[i] / 2f, 0f), 17f, FontStyles.Bold,
                    i == 0 ? TextAlignmentOptions.Left : TextAlignmentOptions.Center);
                head.text = Language.GetString(heads[i]).ToUpperInvariant();
                head.color = UiKit.TextMuted;
                left += widths[i];
            }

            foreach (AwardResult result in outcome.Awards)
            {
                AwardDefinition definition = AwardCatalog.Find(result.AwardId);
                // An award ID missing from the catalogue still draws, with the Extra category
                // used for its icon and label.
                AwardCategory category = definition?.Category ?? AwardCategory.Extra;
                RectTransform row = UiKit.Row("Award", _list, new Vector2(1500f, 64f));
                UiKit.Image("Back", row, new Vector2(1500f, 64f), Vector2.zero, UiKit.CardDark);
                left = -total / 2f;
                UiKit.Image("Icon", row, new Vector2(54f, 54f), new Vector2(left + 30f, 0f),
                    Color.white, IconSprites.Award(result.AwardId, category));

                // Name and description share the first column, offset 70 units to clear the icon
                // and stacked 12 above and 14 below the row centre; with left at -730 both are
                // centred at -390.
                TextMeshProUGUI name = UiKit.Text("Name", row, new Vector2(widths[0] - 80f, 30f),
                    new Vector2(left + 70f + (widths[0] - 80f) / 2f, 12f),
                    21f, FontStyles.Bold, TextAlignmentOptions.Left);
                name.text = CeremonyText.AwardName(result.AwardId)
                    + "  <size=70%><color=#9AA0AA>" + CeremonyText.Category(category) + "</color></size>";
                TextMeshProUGUI description = UiKit.Fit(UiKit.Text("Desc", row, new Vector2(widths[0] - 80f, 24f),
                    new Vector2(left + 70f + (widths[0] - 80f) / 2f, -14f),
                    16f, FontStyles.Normal, TextAlignmentOptions.Left), 11f);
                description.text = CeremonyText.AwardDescription(result.AwardId);
                description.color = UiKit.TextMuted;
                left += widths[0];

                TextMeshProUGUI winner = UiKit.Fit(UiKit.Text("Winner", row,
                    new Vector2(widths[1] - 8f, 64f), new Vector2(left + widths[1] / 2f, 0f),
                    20f, FontStyles.Bold, TextAlignmentOptions.Right), 12f);
                // A given award lists its winners in gold; a skipped award shows its skip reason
                // in muted text, with a blank result and a "-" in the trophy column.
                winner.text = result.Given ? CeremonyText.Names(outcome, result.Winners) : CeremonyText.Skipped(result.Skipped);
                winner.color = result.Given ? GoldColor : UiKit.TextMuted;
                left += widths[1];

                TextMeshProUGUI measure = UiKit.Fit(UiKit.Text("Result", row,
                    new Vector2(widths[2] - 8f, 64f), new Vector2(left + widths[2] / 2f, 0f),
                    19f, FontStyles.Bold, TextAlignmentOptions.Right), 12f);
                measure.text = result.Given ? CeremonyText.AwardResult(result, definition) : string.Empty;
                left += widths[2];

                TextMeshProUGUI trophies = UiKit.Text("Trophies", row, new Vector2(widths[3] - 8f, 64f),
                    new Vector2(left + widths[3] / 2f, 0f), 20f, FontStyles.Bold, TextAlignmentOptions.Right);
                trophies.text = result.Given ? "+" + result.TrophiesEach.ToString(CultureInfo.InvariantCulture) : "-";
                if (result.Given)
                {
                    // The trophy art depends on the award's kind: joke trophies get their own art,
                    // and every other kind uses the bonus art.
                    UiKit.Image("Trophy", row, new Vector2(34f, 34f),
                        new Vector2(left + widths[3] / 2f + 34f, 0f), Color.white,
                        IconSprites.Trophy(result.Kind == TrophyKind.Joke ? TrophyArt.Joke : TrophyArt.Bonus));
                }
            }
        }

        /// <summary>
        /// Lays out one row per recorded duel in outcome order, under round, pairing and outcome
        /// headers 1380 units wide.
        /// </summary>
        private void DuelsTab(CeremonyOutcome outcome)
        {
            string[] heads = { "UCA_RES_COL_ROUND", "UCA_RES_COL_DUEL", "UCA_RES_COL_OUTCOME" };
            float[] widths = { 140f, 820f, 420f };
            float total = widths.Sum();
            float left = -total / 2f;
            for (int i = 0; i < heads.Length; i++)
            {
                TextMeshProUGUI head = UiKit.Text("Head", _header, new Vector2(widths[i] - 8f, 36f),
                    new Vector2(left + widths[i] / 2f, 0f), 17f, FontStyles.Bold, TextAlignmentOptions.Center);
                head.text = Language.GetString(heads[i]).ToUpperInvariant();
                head.color = UiKit.TextMuted;
                left += widths[i];
            }

            // With no duels, a single placeholder row replaces the table body.
            if (outcome.Duels.Count == 0)
            {
                RectTransform empty = UiKit.Row("Empty", _list, new Vector2(1500f, RowHeight));
                TextMeshProUGUI none = UiKit.Text("None", empty, new Vector2(1480f, RowHeight), Vector2.zero,
                    20f, FontStyles.Normal, TextAlignmentOptions.Center);
                none.text = Language.GetString("UCA_RES_NO_DUELS");
                none.color = UiKit.TextMuted;
                return;
            }

            foreach (CeremonyDuel duel in outcome.Duels)
            {
                RectTransform row = UiKit.Row("Duel", _list, new Vector2(1500f, RowHeight));
                UiKit.Image("Back", row, new Vector2(1500f, RowHeight), Vector2.zero, UiKit.CardDark);
                left = -total / 2f;
                TextMeshProUGUI round = UiKit.Text("Round", row, new Vector2(widths[0] - 8f, RowHeight),
                    new Vector2(left + widths[0] / 2f, 0f), 20f, FontStyles.Bold, TextAlignmentOptions.Center);
                round.text = duel.Round.ToString(CultureInfo.InvariantCulture);
                left += widths[0];

                TextMeshProUGUI pair = UiKit.Fit(UiKit.Text("Pair", row, new Vector2(widths[1] - 8f, RowHeight),
                    new Vector2(left + widths[1] / 2f, 0f), 20f, FontStyles.Bold, TextAlignmentOptions.Center), 12f);
                // Result 0 means A won and 1 means B won, and the winner's name is shown in gold;
                // 2 is a draw, with neither name highlighted.
                string a = duel.Result == 0 ? "<color=#FFD166>" + duel.A + "</color>" : duel.A;
                string b = duel.Result == 1 ? "<color=#FFD166>" + duel.B + "</color>" : duel.B;
                pair.text = a + "  <color=#9AA0AA>vs</color>  " + b;
                left += widths[1];

                TextMeshProUGUI outcomeText = UiKit.Fit(UiKit.Text("Outcome", row, new Vector2(widths[2] - 8f, RowHeight),
                    new Vector2(left + widths[2] / 2f, 0f), 19f, FontStyles.Bold, TextAlignmentOptions.Center), 12f);
                // Any result other than 2 is reported as a win, and any value other than 0 names B
                // as the winner.
                outcomeText.text = duel.Result == 2
                    ? Language.GetString("UCA_RES_DRAW")
                    : Language.GetStringFormatted("UCA_RES_WON", duel.Result == 0 ? duel.A : duel.B);
            }
        }

        private static void ClearChildren(Transform parent)
        {
            // Walks backwards because SetParent removes the child from the list; detaching first
            // makes childCount drop at once, since Destroy only takes effect at the end of the
            // frame and the new rows are built in this same frame.
            for (int i = parent.childCount - 1; i >= 0; i--)
            {
                Transform child = parent.GetChild(i);
                child.SetParent(null, false);
                UnityEngine.Object.Destroy(child.gameObject);
            }
        }

        private void Build()
        {
            // The root survives scene loads and is hidden, not destroyed, so Build runs only once
            // per panel.
            _root = new GameObject("UCA_FinalResults");
            UnityEngine.Object.DontDestroyOnLoad(_root);
            Canvas canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // The overlay canvas scales from 1920x1080, weighting width and height equally, so the
            // fixed layout sizes stay proportional on other resolutions.
            canvas.sortingOrder = 370;
            CanvasScaler scaler = _root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            _root.AddComponent<GraphicRaycaster>();

            RectTransform panel = UiKit.Image("Panel", _root.transform, new Vector2(Width, Height),
                Vector2.zero, UiKit.PanelDark).transform as RectTransform;
            UiKit.Image("Accent", panel, new Vector2(Width, 4f), new Vector2(0f, Height / 2f - 2f), UiKit.Gold);

            _title = UiKit.Text("Title", panel, new Vector2(900f, 50f), new Vector2(0f, Height / 2f - 44f),
                36f, FontStyles.Bold, TextAlignmentOptions.Center);
            _title.characterSpacing = 8f;
            _subtitle = UiKit.Text("Subtitle", panel, new Vector2(1200f, 32f), new Vector2(0f, Height / 2f - 84f),
                22f, FontStyles.Bold, TextAlignmentOptions.Center);
            _subtitle.color = GoldColor;

            // The close button marks the window as closed by the player, so Update keeps it hidden
            // until the next phase change.
            UiKit.Button("Close", panel, new Vector2(RowHeight, RowHeight),
                new Vector2(Width / 2f - 34f, Height / 2f - 34f), UiKit.CardDark, "X", 22f,
                () => { _wantOpen = false; _closedByPlayer = true; });

            // The seven tabs share 1480 units, about 211 each; the first is centred near x = -634
            // and all sit 138 units below the top edge.
            float spacing = 1480f / Tabs.Length;
            for (int i = 0; i < Tabs.Length; i++)
            {
                // Copies the loop index so each click handler selects its own tab rather than the
                // final value of i.
                int index = i;
                var buttonData = UiKit.Button("Tab" + Tabs[i], panel, new Vector2(spacing - 8f, RowHeight),
                    new Vector2(-Width / 2f + 40f + spacing * (i + 0.5f), Height / 2f - 138f), UiKit.CardDark,
                    Language.GetString("UCA_RES_TAB_" + Tabs[i]), 18f, () => _tab = index);
                _tabs.Add((buttonData.image, buttonData.label));
            }

            // The header row sits at y = 250 above a 550-unit scroll list centred at y = -38;
            // every rebuild draws into these two containers.
            _header = UiKit.Rect("Header", panel, new Vector2(1500f, 36f), new Vector2(0f, 250f));
            _list = UiKit.ScrollList("List", panel, new Vector2(1500f, 550f), new Vector2(0f, -38f), 6f);

            // The host bar sits 40 units above the bottom edge; the four 250-unit buttons are
            // spaced 262 apart, starting from x = -620.
            float barY = -Height / 2f + 40f;
            string[] actions = { "continue", "results", "release", "return" };
            for (int i = 0; i < actions.Length; i++)
            {
                string action = actions[i];
                var buttonData = UiKit.Button("Host_" + action, panel, new Vector2(250f, 48f),
                    new Vector2(-620f + i * 262, barY), action == "return" ? UiKit.Darken(UiKit.Gold, 0.5f) : UiKit.CardDark,
                    Language.GetString("UCA_RES_HOST_" + action.ToUpperInvariant()), 18f,
                    () => UcaClient.Send(ClientRequestType.CeremonyHostAction, action));
                _hostButtons.Add((buttonData.button, buttonData.label, action));
            }

            _timer = UiKit.Text("Timer", panel, new Vector2(420f, 40f), new Vector2(540f, barY),
                22f, FontStyles.Bold, TextAlignmentOptions.Right);
            _footer = UiKit.Fit(UiKit.Text("Footer", panel, new Vector2(1460f, 30f),
                new Vector2(0f, barY + RowHeight), 18f, FontStyles.Normal, TextAlignmentOptions.Center), 12f);
            _footer.color = UiKit.TextMuted;

            // Left inactive; Update turns it on right after Build when the window should show.
            _root.SetActive(false);
        }

        private void SetCursor(bool open)
        {
            // Repeated calls with the same state do nothing, so Update can call this every frame
            // without piling up counts.
            if (open == _cursorOpen)
            {
                return;
            }

            RoR2.UI.MPEventSystem events = RoR2.LocalUserManager.GetFirstLocalUser()?.eventSystem;
            if (events != null)
            {
                // The count is clamped at zero. If there is no local user or event system yet,
                // _cursorOpen stays unchanged and the call is tried again on the next frame.
                events.cursorOpenerCount = Mathf.Max(0, events.cursorOpenerCount + (open ? 1 : -1));
                _cursorOpen = open;
            }
        }

        private static bool TypingInChat()
        {
            // True when the selected UI object carries either a TextMeshPro or a legacy input
            // field, so the key press goes to the text box rather than toggling the window.
            GameObject selected = RoR2.LocalUserManager.GetFirstLocalUser()?.eventSystem?.currentSelectedGameObject;
            return selected != null && (selected.GetComponent<TMP_InputField>() || selected.GetComponent<InputField>());
        }

        /// <summary>
        /// Describes one table column: the language token for its header, its width in canvas
        /// units, how to turn an entrant into cell text, and whether it is left-aligned instead of
        /// centred.
        /// </summary>
        private sealed class Column
        {
            public Column(string token, float width, Func<CeremonyEntrant, string> value, bool left = false)
            {
                Token = token;
                Width = width;
                Value = value;
                Left = left;
            }

            public string Token { get; }

            public float Width { get; }

            public Func<CeremonyEntrant, string> Value { get; }

            public bool Left { get; }
        }
    }
}
