/*
 * Drives a screen-space duel overlay from client-side match and duel state, re-deciding everything
 * each frame. Update uses the match phase to choose whether the fighter bar, the standings table
 * or nothing is shown. It builds the canvas the first time anything is needed, then passes the
 * duel message to UpdateDuel and the standings message to UpdateStandings. Each fighter's bar is a
 * Side that keeps its own easing state between frames, and the standings use a fixed pool of Row
 * objects made once in Build. The static properties expose the big text and health numbers, and
 * report empty or false until the canvas exists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RoR2;
using TMPro;
using UltimateCombatArena.Core.Match;
using UltimateCombatArena.Endgame;
using UltimateCombatArena.GameModes;
using UltimateCombatArena.Networking;
using UnityEngine;
using UnityEngine.UI;

namespace UltimateCombatArena.UI
{
    /// <summary>
    /// The duel screen. A bar shows both fighters (name, lives and health), the current duel and
    /// the remaining time, with each fighter's health large enough to read across a crowded fight.
    /// Between duels it steps back and shows the cumulative standings, which fill in as duels
    /// resolve rather than all at once at the end.
    /// </summary>
    internal sealed class DuelHud : MonoBehaviour
    {
        /// <summary>
        /// Pip images built per fighter; Side.Set only toggles these, so lives above this count
        /// still light all ten.
        /// </summary>
        private const int MaxPips = 10;
        /// <summary>
        /// Rows built once in Build; standings entries beyond this count are never drawn.
        /// </summary>
        private const int MaxRows = 16;

        /// <summary>
        /// The single component instance; Install attaches only the first one, and every static
        /// accessor reads through it.
        /// </summary>
        private static DuelHud _instance;

        private GameObject _root;
        private GameObject _bar;
        private TextMeshProUGUI _title;
        private TextMeshProUGUI _timer;
        private Side _a;
        private Side _b;
        private TextMeshProUGUI _big;
        private TextMeshProUGUI _sub;
        private GameObject _standings;
        private TextMeshProUGUI _standingsTitle;
        private TextMeshProUGUI _standingsWinner;
        private Image _standingsPanel;
        /// <summary>
        /// Unscaled time at which the current Round was first seen, used to show the fight banner
        /// for one second.
        /// </summary>
        private float _fightShownAt;
        private readonly List<Row> _rows = new List<Row>();
        /// <summary>
        /// Last countdown second that played a click, so each second clicks once although Update
        /// runs every frame; -1 means none yet.
        /// </summary>
        private int _lastSecond = -1;
        /// <summary>
        /// Phase serial of the last Round that played the fight sound; a new serial marks a new
        /// fight even though the phase value is the same.
        /// </summary>
        private int _fightSerial = -1;

        /// <summary>
        /// _root is checked as well as _instance because the canvas is built only on first display;
        /// before that these report false or empty.
        /// </summary>
        public static bool BarVisible =>
            _instance != null && _instance._root != null && _instance._bar.activeSelf;

        public static bool StandingsVisible =>
            _instance != null && _instance._root != null && _instance._standings.activeSelf;

        public static string BigText => _instance != null && _instance._root != null
            ? _instance._big.text
            : string.Empty;

        public static string NumbersA => _instance != null && _instance._root != null
            ? _instance._a.Numbers
            : string.Empty;

        public static string NumbersB => _instance != null && _instance._root != null
            ? _instance._b.Numbers
            : string.Empty;

        private static readonly Color ColorA = new Color(0.36f, 0.64f, 1f, 1f);
        private static readonly Color ColorB = new Color(1f, 0.45f, 0.32f, 1f);

        /// <summary>
        /// A second call leaves the first component in place, even when it is given a different
        /// host.
        /// </summary>
        public static void Install(GameObject host)
        {
            if (_instance == null)
            {
                _instance = host.AddComponent<DuelHud>();
            }
        }

        /// <summary>
        /// Runs every frame and derives visibility from client state, so phase changes need no
        /// notification.
        /// </summary>
        private void Update()
        {
            MatchPhase phase = ClientMatchState.Phase;
            bool active = UcaMode.IsActive && ClientMatchState.HasState;
            DuelStateMessage duel = ClientDuelState.Duel;

            // DuelSetup through DuelResults all keep the bar up, so it stays visible across countdown,
            // fight and result.
            bool inFight = phase == MatchPhase.DuelSetup || phase == MatchPhase.DuelCountdown ||
                           phase == MatchPhase.DuelActive || phase == MatchPhase.DuelResults;

            bool showDuel = active && inFight && duel != null;

            // MatchEnding counts as finished only while CeremonyClient.Outcome is null; once an
            // outcome exists, the standings hide during that phase.
            bool finished = phase == MatchPhase.MatchResults ||
                            (phase == MatchPhase.MatchEnding && CeremonyClient.Outcome == null);

            bool showStandings = active &&
                                 (phase == MatchPhase.RoundResults || finished) &&
                                 ClientDuelState.Standings != null;

            // With nothing to show, an existing root is hidden, and the canvas is never built just
            // to hide it.
            if (!showDuel && !showStandings)
            {
                if (_root != null && _root.activeSelf)
                {
                    _root.SetActive(false);
                }

                return;
            }

            if (_root == null)
            {
                Build();
            }

            // The two phase sets are disjoint, so at most one of the bar and the standings is
            // active.
            _root.SetActive(true);
            _bar.SetActive(showDuel);
            _standings.SetActive(showStandings);

            if (showDuel)
            {
                UpdateDuel(phase, duel);
            }
            else
            {
                // Clears the centre texts while only standings show, so a stale result doesn't sit
                // over the table.
                _big.text = string.Empty;
                _sub.text = string.Empty;
            }

            if (showStandings)
            {
                UpdateStandings(phase, ClientDuelState.Standings);
            }
        }

        private void UpdateDuel(MatchPhase phase, DuelStateMessage duel)
        {
            string title = Language.GetStringFormatted("UCA_DUEL_TITLE", ClientMatchState.Round);
            // With several duels in the round, their position is appended, e.g. Index 2 and Count
            // 3 add " · 2/3"; the whole title is upper-cased invariantly.
            _title.text = (duel.Count > 1 ? $"{title} · {duel.Index}/{duel.Count}" : title).ToUpperInvariant();

            _a.Set(duel.NameA, duel.LivesA, duel.HealthA, duel.HpA, duel.MaxHpA, duel.EliminatedA);
            _b.Set(duel.NameB, duel.LivesB, duel.HealthB, duel.HpB, duel.MaxHpB, duel.EliminatedB);

            // Extrapolates from the last snapshot: Remaining 30 received 4.3 s ago gives
            // ceil(25.7) = 26, and the clamp at 0 keeps it from going negative.
            int remaining = Mathf.CeilToInt(Mathf.Max(0f,
                ClientMatchState.Remaining - (Time.unscaledTime - ClientMatchState.ReceivedAt)));
            // The timer shows only during DuelActive, as minutes and zero-padded seconds, e.g. 26 gives
            // "0:26" and 125 gives "2:05".
            _timer.text = phase == MatchPhase.DuelActive
                ? $"{remaining / 60}:{remaining % 60:00}"
                : string.Empty;

            switch (phase)
            {
                case MatchPhase.DuelCountdown:
                    // When the count reaches 0 the number disappears rather than showing a zero.
                    _big.text = remaining > 0 ? remaining.ToString(CultureInfo.InvariantCulture) : string.Empty;
                    _big.color = Color.white;
                    _sub.text = string.Empty;
                    // The click plays once per new second, and never for zero.
                    if (remaining != _lastSecond && remaining > 0)
                    {
                        _lastSecond = remaining;
                        PlaySound("Play_UI_menuClick");
                    }

                    break;

                case MatchPhase.DuelActive:
                    // The sound and the banner start only on the first frame of a new DuelActive
                    // serial.
                    if (_fightSerial != ClientMatchState.PhaseSerial)
                    {
                        _fightSerial = ClientMatchState.PhaseSerial;
                        _fightShownAt = Time.unscaledTime;
                        PlaySound("Play_UI_achievementUnlock");
                    }

                    // The fight banner stays for one unscaled second after the DuelActive was first
                    // seen.
                    _big.text = Time.unscaledTime - _fightShownAt < 1f
                        ? Language.GetString("UCA_DUEL_FIGHT").ToUpperInvariant()
                        : string.Empty;
                    _big.color = UiKit.Gold;
                    _sub.text = string.Empty;
                    // Resetting here lets the next countdown click on its first second, even if
                    // that equals the last one clicked.
                    _lastSecond = -1;
                    break;

                case MatchPhase.DuelResults:
                    ShowResult(duel);
                    break;

                default:
                    _big.text = string.Empty;
                    _sub.text = string.Empty;
                    break;
            }
        }

        private void ShowResult(DuelStateMessage duel)
        {
            // The result value is cast to DuelResult; anything other than Decided or Drawn shows
            // as cancelled.
            switch ((DuelResult)duel.Result)
            {
                case DuelResult.Decided:
                    // A is the winner only when WinnerId equals IdA; any other id names B.
                    bool aWon = duel.WinnerId == duel.IdA;
                    string winner = aWon ? duel.NameA : duel.NameB;
                    _big.text = Language.GetStringFormatted("UCA_DUEL_WINNER", winner).ToUpperInvariant();
                    _big.color = aWon ? ColorA : ColorB;
                    break;

                case DuelResult.Drawn:
                    _big.text = Language.GetString("UCA_DUEL_DRAW").ToUpperInvariant();
                    _big.color = Color.white;
                    break;

                default:
                    _big.text = Language.GetString("UCA_DUEL_CANCELLED").ToUpperInvariant();
                    _big.color = Color.white;
                    break;
            }

            // Elimination lines stack: with both fighters out there are two lines, and with
            // neither the sub text is empty.
            var lines = new List<string>();
            if (duel.EliminatedA)
            {
                lines.Add(Language.GetStringFormatted("UCA_DUEL_ELIMINATED", duel.NameA));
            }

            if (duel.EliminatedB)
            {
                lines.Add(Language.GetStringFormatted("UCA_DUEL_ELIMINATED", duel.NameB));
            }

            _sub.text = string.Join("\n", lines);
        }

        private void UpdateStandings(MatchPhase phase, StandingsMessage standings)
        {
            // MatchEnding counts as final here, although Update shows standings in that phase only
            // while there is no ceremony outcome.
            bool final = phase == MatchPhase.MatchResults || phase == MatchPhase.MatchEnding;
            _standingsTitle.text = (final
                ? Language.GetString("UCA_MATCH_OVER")
                : Language.GetStringFormatted("UCA_ROUND_RESULTS", standings.Round)).ToUpperInvariant();

            // The champion is found by WinnerId; when no entry matches, the final view shows the
            // draw text.
            StandingEntry champion = standings.Entries.FirstOrDefault(e => e.Id == standings.WinnerId);
            _standingsWinner.text = final
                ? champion != null
                    ? Language.GetStringFormatted("UCA_MATCH_WINNER", champion.Name)
                    : Language.GetString("UCA_MATCH_DRAW")
                : string.Empty;

            // Rows past the entry count or past MaxRows are hidden, so a shorter table leaves no
            // stale rows.
            int shown = Mathf.Min(standings.Entries.Count, MaxRows);
            for (int i = 0; i < _rows.Count; i++)
            {
                bool used = i < shown;
                _rows[i].Root.SetActive(used);
                if (used)
                {
                    // The place is the list position plus one, so Entries must already be in
                    // order; the gold highlight appears only on the final screen.
                    _rows[i].Set(i + 1, standings.Entries[i], standings.Entries[i].Id == standings.WinnerId && final);
                }
            }

            // The panel grows with the rows: 150 for the header plus 40 per row, e.g. 5 rows give
            // 350, and its top pivot makes it extend downward.
            float height = 150f + shown * 40f;
            _standingsPanel.rectTransform.sizeDelta = new Vector2(720f, height);
        }

        /// <summary>
        /// Called once, on first display; the root survives scene loads and ends hidden, so Update
        /// decides when it appears.
        /// </summary>
        private void Build()
        {
            _root = new GameObject("UCA_DuelHud");
            DontDestroyOnLoad(_root);

            Canvas canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order draws this canvas above overlay canvases that have lower
            // orders.
            canvas.sortingOrder = 350;

            CanvasScaler scaler = _root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // Scales against 1920×1080, weighting width and height equally, so every position
            // below is in those reference units.
            scaler.matchWidthOrHeight = 0.5f;

            // Both fighters, the current duel, the timer.
            _bar = UiKit.Rect("Bar", _root.transform, new Vector2(1160f, 116f),
                new Vector2(0f, 446f)).gameObject;
            UiKit.Image("Back", _bar.transform, new Vector2(1160f, 116f), Vector2.zero,
                new Color(0.03f, 0.035f, 0.045f, 1f));
            UiKit.Image("Line", _bar.transform, new Vector2(1160f, 3f), new Vector2(0f, -57f),
                UiKit.WithAlpha(UiKit.Gold, 0.8f));

            _title = UiKit.Text("Title", _bar.transform, new Vector2(240f, 24f), new Vector2(0f, 32f),
                17f, FontStyles.Bold);
            _title.color = UiKit.TextMuted;
            _title.characterSpacing = 4f;

            _timer = UiKit.Text("Timer", _bar.transform, new Vector2(240f, 52f), new Vector2(0f, -8f), 44f,
                FontStyles.Bold);

            // The two fighters flank the title and timer.
            _a = new Side(_bar.transform, -1, ColorA);
            // dir -1 puts A on the left and B on the right; Side mirrors its whole layout from
            // this sign.
            _b = new Side(_bar.transform, 1, ColorB);

            // The countdown and the result sit below the bar, in the middle of the screen.
            _big = UiKit.Text("Big", _root.transform, new Vector2(1600f, 170f), new Vector2(0f, 150f), 120f,
                FontStyles.Bold);
            _big.outlineWidth = 0.12f;
            _big.outlineColor = new Color32(0, 0, 0, 200);

            _sub = UiKit.Text("Sub", _root.transform, new Vector2(1400f, 90f), new Vector2(0f, 40f), 36f,
                FontStyles.Bold);
            _sub.color = new Color(0.95f, 0.35f, 0.3f, 1f);
            _sub.outlineWidth = 0.15f;
            _sub.outlineColor = new Color32(0, 0, 0, 200);

            _standings = UiKit.Rect("Standings", _root.transform, new Vector2(720f, 800f),
                new Vector2(0f, 40f)).gameObject;
            _standingsPanel = UiKit.Image("Panel", _standings.transform, new Vector2(720f, 300f),
                Vector2.zero, UiKit.PanelDark);
            // A top pivot placed at y 330, level with the accent line, keeps the top edge fixed
            // when UpdateStandings changes the height.
            _standingsPanel.rectTransform.pivot = new Vector2(0.5f, 1f);
            _standingsPanel.rectTransform.anchoredPosition = new Vector2(0f, 330f);

            UiKit.Image("Accent", _standings.transform, new Vector2(720f, 4f), new Vector2(0f, 330f),
                UiKit.Gold);

            _standingsTitle = UiKit.Text("Title", _standings.transform, new Vector2(680f, 40f),
                new Vector2(0f, 296f), 28f, FontStyles.Bold);
            _standingsTitle.characterSpacing = 6f;

            _standingsWinner = UiKit.Text("Winner", _standings.transform, new Vector2(680f, 44f),
                new Vector2(0f, 252f), 32f, FontStyles.Bold);
            _standingsWinner.color = UiKit.Gold;

            // All rows are created up front and only toggled and refilled afterwards.
            for (int i = 0; i < MaxRows; i++)
            {
                _rows.Add(new Row(_standings.transform, i));
            }

            // Built hidden; Update activates it in the same frame when there is something to show.
            _root.SetActive(false);
        }

        /// <summary>
        /// Plays on the local player's body, falling back to the application object when there is none.
        /// </summary>
        private static void PlaySound(string sound)
        {
            CharacterBody body = LocalUserManager.GetFirstLocalUser()?.cachedBody;
            // The second test uses Unity's object truth check, which is false for a destroyed body
            // that the plain null comparison would pass.
            GameObject source = body != null && body
                ? body.gameObject
                : RoR2Application.instance ? RoR2Application.instance.gameObject : null;

            // With neither a body nor an application object, the sound is skipped.
            if (source != null)
            {
                Util.PlaySound(sound, source);
            }
        }

        /// <summary>One lifebar: name, depleting fill, lagging trail, packed lives and numbers.</summary>
        private sealed class Side
        {
            /// <summary>Width of the fillable bar. Long enough that a change reads as a decrease
            /// rather than a flicker.</summary>
            private const float BarWidth = 430f;

            private const float BarHeight = 28f;

            private readonly TextMeshProUGUI _name;
            private readonly Image _fill;
            private readonly Image _trail;
            private readonly TextMeshProUGUI _numbers;
            private readonly Color _color;
            private readonly List<Image> _pips = new List<Image>();

            /// <summary>
            /// _shown is the fill's displayed fraction, _trailShown the trail's and _last the
            /// previous frame's target; all start full, so a new bar begins at 100%.
            /// </summary>
            private float _shown = 1f;
            private float _trailShown = 1f;
            private float _last = 1f;
            /// <summary>
            /// Seconds left before the trail starts catching up after a hit.
            /// </summary>
            private float _trailHold;

            public Side(Transform bar, int dir, Color color)
            {
                _color = color;
                // The bar centre is 305 units from the screen middle, on the fighter's side.
                float centre = dir * 305f;

                // Names are aligned towards the middle: right for the left fighter and left for
                // the right one, shrinking to 18 when long.
                _name = UiKit.Text("Name", bar, new Vector2(370f, 34f), new Vector2(dir * 325f, 30f), 27f,
                    FontStyles.Bold, dir < 0 ? TextAlignmentOptions.Right : TextAlignmentOptions.Left);
                _name.enableAutoSizing = true;
                _name.fontSizeMin = 18f;
                _name.fontSizeMax = 27f;
                _name.color = color;

                float barY = -4f;
                UiKit.Image("Frame", bar, new Vector2(BarWidth + 4f, BarHeight + 4f),
                    new Vector2(centre, barY), new Color(0f, 0f, 0f, 0.85f));
                UiKit.Image("Back", bar, new Vector2(BarWidth, BarHeight),
                    new Vector2(centre, barY), new Color(0.12f, 0.12f, 0.14f, 1f));

                // Trail and fill are pinned at the inner edge, so each bar empties towards the
                // middle of the screen.
                Vector2 barPos = new Vector2(centre + (dir < 0 ? BarWidth / 2f : -BarWidth / 2f), barY);
                _trail = UiKit.Image("Trail", bar, new Vector2(BarWidth, BarHeight), barPos,
                    new Color(1f, 0.95f, 0.85f, 0.55f));
                _fill = UiKit.Image("Fill", bar, new Vector2(BarWidth, BarHeight), barPos, color);
                foreach (Image barImage in new[] { _trail, _fill })
                {
                    // The pivot sits at the inner edge, e.g. for A centre -305 gives barPos x -90,
                    // so shrinking the width pulls the bar away from the middle.
                    barImage.rectTransform.pivot = new Vector2(dir < 0 ? 1f : 0f, 0.5f);
                }

                // A lit edge reads as depth.
                UiKit.Image("Shine", bar, new Vector2(BarWidth, BarHeight / 2f),
                    new Vector2(centre, barY + BarHeight / 4f), new Color(1f, 1f, 1f, 0.12f));

                _numbers = UiKit.Text("Numbers", bar, new Vector2(BarWidth - 16f, BarHeight), new Vector2(centre, barY),
                    19f, FontStyles.Bold);
                _numbers.outlineWidth = 0.25f;
                _numbers.outlineColor = new Color32(0, 0, 0, 220);

                // Lives sit on their own strip below the bar, apart from the health.
                for (int i = 0; i < MaxPips; i++)
                {
                    // Pips start 8 units in from the inner edge and step 20 outward, e.g. for A
                    // pip 0 is at x -98 and pip 1 at -118.
                    float x = centre + (dir < 0 ? BarWidth / 2f - 8f - i * 20f : -BarWidth / 2f + 8f + i * 20f);
                    Image pip = UiKit.Image("Life" + i, bar, new Vector2(13f, 13f), new Vector2(x, -36f),
                        new Color(0.95f, 0.3f, 0.35f, 1f));
                    // Rotated 45 degrees so each square pip reads as a diamond.
                    pip.rectTransform.localRotation = Quaternion.Euler(0f, 0f, 45f);
                    _pips.Add(pip);
                }
            }

            /// <summary>
            /// Meant to run every frame; the easing uses unscaled delta time, so it keeps moving
            /// even when the game's time scale is zero.
            /// </summary>
            public void Set(string name, int lives, float fraction, float hp, float max, bool eliminated)
            {
                _name.text = name;
                _name.color = eliminated ? UiKit.TextMuted : _color;

                float dt = Time.unscaledDeltaTime;
                fraction = Mathf.Clamp01(fraction);

                // The fill eases rather than snapping, and the trail holds briefly and then eases
                // slower still, so a hit reads as two bars settling.
                _shown = Mathf.MoveTowards(_shown, fraction, dt * 2.5f);

                // A drop of more than 0.0005 since the last frame restarts the half-second hold;
                // the fill itself moves 2.5 per second, so a full bar empties in 0.4 s.
                if (fraction < _last - 0.0005f)
                {
                    _trailHold = 0.5f;
                }

                _last = fraction;
                // Healing snaps the trail up to the new value; otherwise, once the hold ends, it
                // slides down 0.6 per second, e.g. from 0.8 to 0.5 in 0.5 s.
                if (fraction >= _trailShown)
                {
                    _trailShown = fraction;
                }
                else
                {
                    _trailHold -= dt;
                    if (_trailHold <= 0f)
                    {
                        _trailShown = Mathf.MoveTowards(_trailShown, fraction, dt * 0.6f);
                    }
                }

                _fill.rectTransform.sizeDelta = new Vector2(_shown * BarWidth, BarHeight);
                // The trail is never narrower than the fill, so it shows only as the lighter strip
                // beyond it.
                _trail.rectTransform.sizeDelta = new Vector2(Mathf.Max(_trailShown, _shown) * BarWidth, BarHeight);

                // Below a quarter health the fill blends from red towards the fighter colour, e.g.
                // 0.125 gives the midpoint, and 0 is fully red.
                _fill.color = fraction < 0.25f
                    ? Color.Lerp(new Color(1f, 0.22f, 0.22f, 1f), _color, fraction / 0.25f)
                    : _color;

                // The numbers are hidden when max is zero or less.
                _numbers.text = max > 0f ? $"{Format(hp)} <color=#bbbbbb>/</color> {Format(max)}" : string.Empty;

                // Zero or negative lives hide every pip.
                for (int i = 0; i < _pips.Count; i++)
                {
                    _pips[i].gameObject.SetActive(i < lives);
                }
            }

            public string Numbers => _numbers.text;

            /// <summary>
            /// Rounded up, and grouped, because a bar holding "439.6012207 / 5200" is noise rather
            /// than information. Locale-invariant on purpose, so a grouped value like "14 000" reads identically everywhere.
            /// </summary>
            public static string Format(float value)
            {
                // Example: 14000.2 rounds up to 14001, formats as "14,001" and becomes "14 001";
                // negative values clamp to "0".
                return Mathf.CeilToInt(Mathf.Max(0f, value))
                    .ToString("#,0", CultureInfo.InvariantCulture)
                    .Replace(",", " ");
            }
        }

        /// <summary>One standings row, reused rather than rebuilt as the table fills in.</summary>
        private sealed class Row
        {
            private readonly TextMeshProUGUI _place;
            private readonly TextMeshProUGUI _name;
            private readonly TextMeshProUGUI _lives;
            private readonly TextMeshProUGUI _record;
            private readonly Image _back;

            public Row(Transform parent, int index)
            {
                // Row 0 sits at y 200 and each later row 40 lower, matching the 40-unit growth per
                // row in UpdateStandings.
                float y = 200f - index * 40f;
                Root = UiKit.Rect("Row" + index, parent, new Vector2(680f, 36f), new Vector2(0f, y)).gameObject;

                // Even and odd rows differ slightly in alpha to stripe the table.
                _back = UiKit.Image("Back", Root.transform, new Vector2(680f, 36f), Vector2.zero,
                    new Color(1f, 1f, 1f, index % 2 == 0 ? 0.04f : 0.02f));

                _place = UiKit.Text("Place", Root.transform, new Vector2(60f, 36f), new Vector2(-300f, 0f),
                    22f, FontStyles.Bold);
                _name = UiKit.Text("Name", Root.transform, new Vector2(330f, 36f), new Vector2(-90f, 0f),
                    22f, FontStyles.Normal, TextAlignmentOptions.Left);
                _lives = UiKit.Text("Lives", Root.transform, new Vector2(120f, 36f), new Vector2(150f, 0f),
                    22f, FontStyles.Bold);
                _record = UiKit.Text("Record", Root.transform, new Vector2(140f, 36f), new Vector2(270f, 0f), 20f,
                    FontStyles.Normal);
                _record.color = UiKit.TextMuted;
            }

            public GameObject Root { get; }

            public void Set(int place, StandingEntry entry, bool winner)
            {
                _place.text = place.ToString(CultureInfo.InvariantCulture);
                _place.color = winner ? UiKit.Gold : Color.white;

                _name.text = entry.Name;
                _name.color = entry.Eliminated ? UiKit.TextMuted : Color.white;

                // Eliminated entries show the out label instead of a life count.
                _lives.text = entry.Eliminated
                    ? Language.GetString("UCA_STANDINGS_OUT")
                    : Language.GetStringFormatted("UCA_STANDINGS_LIVES", entry.Lives);
                _lives.color = entry.Eliminated ? UiKit.TextMuted : new Color(0.95f, 0.35f, 0.4f, 1f);

                // The record reads wins / losses / draws.
                _record.text = $"{entry.Wins} / {entry.Losses} / {entry.Draws}";
                _back.color = winner
                    ? UiKit.WithAlpha(UiKit.Gold, 0.15f)
                    : _back.color;
            }
        }
    }
}
