/*
 * Each frame, Update reads the client's match phase, the ceremony outcome and the director's view.
 * It decides whether the overlay should show, builds the canvas on first need and blanks every
 * element with Clear. It then redraws only what the current phase asks for. Animation clocks
 * (_entryStart, _transitionStart, _waitStart and the curtain times) latch the current unscaled
 * time on the first frame their condition holds and fall back to -1 when it lapses, so each fade
 * is measured from that moment. The curtain is a separate canvas updated before the visibility
 * check, so it keeps animating after the HUD hides. Install attaches the one component; the static
 * properties report what is on screen.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;
using TMPro;
using UltimateCombatArena.Core.Configuration;
using UltimateCombatArena.Core.Endgame;
using UltimateCombatArena.Core.Endgame.Awards;
using UltimateCombatArena.Core.Endgame.Ceremony;
using UltimateCombatArena.Core.Endgame.Ranking;
using UltimateCombatArena.Core.Match;
using UltimateCombatArena.Core.Players;
using UltimateCombatArena.Core.Visuals;
using UltimateCombatArena.Endgame;
using UltimateCombatArena.GameModes;
using UltimateCombatArena.Networking;
using UnityEngine;
using UnityEngine.UI;

namespace UltimateCombatArena.UI
{
    /// <summary>The arena's presentation: screen fades between phases, a curtain over
    /// the lobby load, and — during the ceremony — title cards, awards, the ranking
    /// ladder, the champion moment, the podium sequence, the celebration and the world
    /// labels over every entrant.
    /// </summary>
    internal sealed class CeremonyHud : MonoBehaviour
    {
        /// <summary>
        /// Caps the ladder: Ranking shows at most this many entrants, and only this many RankRow
        /// objects are built.
        /// </summary>
        private const int MaxRows = 16;
        /// <summary>
        /// Plates stops labelling entrants once all of these label objects are in use.
        /// </summary>
        private const int MaxPlates = 16;

        /// <summary>
        /// Curtain timing: it comes down over 1.6 s. Once a lift is triggered it holds for 0.5 s
        /// and then rises over 1.2 s. If the lobby is never detected, a lift is forced 20 s after
        /// the curtain started.
        /// </summary>
        private const float CurtainDownSeconds = 1.6f;
        private const float CurtainLobbyHoldSeconds = 0.5f;
        private const float CurtainUpSeconds = 1.2f;
        private const float CurtainMaxSeconds = 20.0f;

        /// <summary>
        /// Entry card timing: the title fades in over 0.6 s, and the screen starts darkening 0.9 s
        /// after entry and is fully black at 2.7 s.
        /// </summary>
        private const float EntryTitleSeconds = 0.6f;
        private const float EntryFadeDelaySeconds = 0.9f;
        private const float EntryFadeSeconds = 1.8f;
        /// <summary>
        /// In CeremonyTransition the match-complete title fades out over this time before the transition title
        /// fades in; WaitBlackMaxSeconds bounds how long later phases are held black while the
        /// ceremony is not running; TransitionTitleOutSeconds is the tail of the intro phase that
        /// shows the transition title.
        /// </summary>
        private const float TitleSwapSeconds = 0.45f;
        private const float WaitBlackMaxSeconds = 8.0f;
        private const float TransitionTitleOutSeconds = 0.9f;

        /// <summary>
        /// Place colours: gold for first and champion titles, shame for last place, silver and
        /// bronze for second and third.
        /// </summary>
        private static readonly Color GoldColor = new Color(1.0f, 0.82f, 0.4f, 1.0f);
        private static readonly Color ShameColor = new Color(1.0f, 0.32f, 0.26f, 1.0f);
        private static readonly Color SilverColor = new Color(0.8f, 0.85f, 0.95f, 1.0f);
        private static readonly Color BronzeColor = new Color(0.92f, 0.58f, 0.32f, 1.0f);

        /// <summary>
        /// Set once by Install; every static property reads through it and returns a neutral value
        /// while it is null.
        /// </summary>
        private static CeremonyHud _instance;

        /// <summary>
        /// Built lazily by Build the first time the overlay must show, and kept across scene loads
        /// with DontDestroyOnLoad.
        /// </summary>
        private GameObject _root;
        private RectTransform _rootRect;
        private Image _fade;

        private TextMeshProUGUI _title;
        private TextMeshProUGUI _subtitle;

        private GameObject _card;
        private Image _cardIcon;
        private TextMeshProUGUI _cardHeader;
        private TextMeshProUGUI _cardName;
        private TextMeshProUGUI _cardDesc;
        private TextMeshProUGUI _cardWinner;
        private TextMeshProUGUI _cardResult;
        private Image _cardTrophy;

        private GameObject _ranking;
        private TextMeshProUGUI _rankingTitle;
        private readonly List<RankRow> _rows = new List<RankRow>();

        private TextMeshProUGUI _banner;
        private TextMeshProUGUI _hint;
        private readonly List<TextMeshProUGUI> _plates = new List<TextMeshProUGUI>();

        /// <summary>
        /// The curtain has its own canvas, created on demand by SetCurtain. _curtainStart at -1
        /// means idle, and _curtainLift at -1 means the curtain is still coming down. _curtainFrom
        /// holds the alpha reached when the lift began, so the rise starts from wherever the
        /// descent got to.
        /// </summary>
        private Image _curtain;
        private float _curtainStart = -1.0f;
        private float _curtainLift = -1.0f;
        private float _curtainFrom = 1.0f;
        private float _curtainAlpha;

        /// <summary>
        /// -1 marks a clock that has not latched; Update stores the current unscaled time on the
        /// first frame its condition holds.
        /// </summary>
        private float _entryStart = -1.0f;
        private float _transitionStart = -1.0f;
        private float _waitStart = -1.0f;

        /// The currently displayed title, or the empty string.
        public static string TitleText
        {
            // Clear blanks the title every drawn frame, so this is empty unless the current phase
            // set one.
            get { return _instance != null && _instance._root != null && _instance._root.activeSelf ? _instance._title.text : string.Empty; }
        }

        /// The name on the award card, or the empty string.
        public static string CardName
        {
            // _card is created in Build together with _root, so the _root null check also guards
            // the _card access.
            get { return _instance != null && _instance._root != null && _instance._card.activeSelf ? _instance._cardName.text : string.Empty; }
        }

        /// Whether the ranking ladder is showing.
        public static bool RankingVisible
        {
            get { return _instance != null && _instance._root != null && _instance._ranking.activeSelf; }
        }

        /// How many labels are currently on screen.
        public static int PlatesVisible
        {
            // Before Build the plate list is empty, so this yields 0.
            get { return _instance == null ? 0 : _instance._plates.Count(p => p.gameObject.activeSelf); }
        }

        /// How dark the curtain is, 0 … 1.
        public static float CurtainAlpha
        {
            // The alpha is recorded even when it is too small for the curtain object to be shown.
            get { return _instance == null ? 0.0f : _instance._curtainAlpha; }
        }

        /// How dark the screen itself is right now, 0 … 1 — not the curtain, the client's
        /// own fade.
        public static float FadeAlpha
        {
            // Reports 0 while the HUD is hidden, even though the fade image keeps its last colour.
            get { return _instance != null && _instance._root != null && _instance._root.activeSelf ? _instance._fade.color.a : 0.0f; }
        }

        /// <summary>
        /// Only the first call adds the component; later calls, with any host, do nothing.
        /// </summary>
        public static void Install(GameObject host)
        {
            if (_instance == null)
            {
                // Update on this component drives everything from now on.
                _instance = host.AddComponent<CeremonyHud>();
            }
        }

        private void Update()
        {
            MatchPhase phase = ClientMatchState.Phase;
            // The entry card only shows in the MatchEnding and MatchResults phases of an active mode
            // with state.
            bool inMatch = UcaMode.IsActive && ClientMatchState.HasState
                && (phase == MatchPhase.MatchEnding || phase == MatchPhase.MatchResults);
            CeremonyOutcome outcome = CeremonyClient.Outcome;

            // The ceremony clock as the client's director runs it.
            CeremonyView view = CeremonyDirector.View;
            // Every draw method below reads outcome, so the director's clock alone does not count
            // as running.
            bool running = view.Running && outcome != null;

            // Runs before the early return below, so the curtain keeps animating over the lobby
            // load after the HUD hides.
            UpdateCurtain(phase, running);

            float now = Time.unscaledTime;
            // CeremonyTransition keeps the entry clock latched, so Transition can continue the entry darkness
            // instead of restarting it.
            bool showsResult = inMatch || phase == MatchPhase.CeremonyTransition;
            _entryStart = showsResult ? (_entryStart < 0.0f ? now : _entryStart) : -1.0f;
            _transitionStart = phase == MatchPhase.CeremonyTransition ? (_transitionStart < 0.0f ? now : _transitionStart) : -1.0f;

            // The phase range test relies on the enum order from CeremonyTransition through PodiumPresentation. It covers
            // the ceremony phases reached before the client's ceremony is running.
            bool waiting = UcaMode.IsActive && ClientMatchState.HasState && !running && !CeremonyClient.Failed
                && phase >= MatchPhase.CeremonyTransition && phase <= MatchPhase.PodiumPresentation;
            _waitStart = waiting ? (_waitStart < 0.0f ? now : _waitStart) : -1.0f;
            // CeremonyTransition is held black without limit. Later phases are held black for at most 8 s
            // from when waiting began; after that the HUD hides. For example, reaching AwardsPresentation with
            // no outcome gives 8 s of black and then nothing.
            bool held = waiting && (phase == MatchPhase.CeremonyTransition || now - _waitStart < WaitBlackMaxSeconds);

            if (!inMatch && !running && !held)
            {
                // Only deactivates when active, so hidden frames make no SetActive calls.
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
            _root.SetActive(true);
            // Everything is blanked first, so any element the current branch does not set
            // disappears; for example, the award card is gone once the phase moves to FinalRanking.
            Clear();

            if (inMatch)
            {
                // Example: at since 0.3 s the title alpha is 0.3 / 0.6 = 0.5, while EntryDarkness
                // stays 0 until 0.9 s.
                float since = now - _entryStart;
                ShowTitle(Language.GetString("UCA_CER_MATCH_COMPLETE"), Language.GetString("UCA_CER_MATCH_COMPLETE_SUB"), GoldColor, Mathf.Clamp01(since / EntryTitleSeconds));
                _fade.color = new Color(0f, 0f, 0f, EntryDarkness(since));
                return;
            }

            if (!running)
            {
                // Held but not running: CeremonyTransition plays the transition, and any later phase is solid
                // black until the wait limit expires.
                if (phase == MatchPhase.CeremonyTransition)
                {
                    Transition(now);
                    return;
                }
                _fade.color = Color.black;
                return;
            }

            // The darkness is the director's.
            _fade.color = new Color(0f, 0f, 0f, view.Fade);

            // From here the screen darkness is view.Fade, set above, and each phase only adds its
            // elements on top.
            switch (phase)
            {
                case MatchPhase.CeremonyTransition:
                    Transition(now);
                    break;

                case MatchPhase.CeremonyIntroduction:
                    if (view.Intro == IntroBeat.Dark)
                    {
                        // The alpha rises over the first third of the beat and falls over its last
                        // quarter. For example, progress 0.1 gives 0.3, progress 0.5 gives 1 and
                        // progress 0.9 gives 0.4.
                        float titleAlpha = Mathf.Clamp01((float)view.BeatProgress * 3.0f) * Mathf.Clamp01((1.0f - (float)view.BeatProgress) * 4.0f);
                        ShowTitle(Language.GetString("UCA_CER_TITLE"), Language.GetString("UCA_CER_TITLE_SUB"), GoldColor, titleAlpha);
                    }
                    else
                    {
                        // The transition card fades out as the phase's remaining time runs down.
                        (double Fraction, double Elapsed, double? Duration) clock = CeremonyClient.PhaseClock();
                        float left = clock.Duration.HasValue ? (float)(clock.Duration.Value - clock.Elapsed) : 0.0f;
                        // Outside the last 0.9 s no title is drawn. Inside it, 0.45 s left gives
                        // ratio 0.5, SmoothStep 0.5 and alpha 0.5; 0 s left gives alpha 1.
                        if (left < TransitionTitleOutSeconds)
                        {
                            ShowTitle(Language.GetString("UCA_CER_TRANSITION"), string.Empty, new Color(0.85f, 0.85f, 0.9f), 1.0f - Mathf.SmoothStep(0.0f, 1.0f, left / TransitionTitleOutSeconds));
                        }
                    }
                    // Plates itself draws nothing until the intro reaches the spotlights beat.
                    Plates(outcome, phase, view);
                    break;

                case MatchPhase.AwardsPresentation:
                    Card(outcome, view);
                    Plates(outcome, phase, view);
                    break;

                case MatchPhase.FinalRanking:
                    // Passing false keeps first place hidden, because only ChampionReveal reveals the
                    // winner.
                    Ranking(outcome, view.PlacesRevealed, false);
                    Plates(outcome, phase, view);
                    break;

                case MatchPhase.ChampionReveal:
                    // No plates here, so the labels do not compete with the champion title.
                    Champion(outcome, view);
                    break;

                case MatchPhase.PodiumPresentation:
                    Podium(outcome, view);
                    Plates(outcome, phase, view);
                    break;

                case MatchPhase.Celebration:
                    Celebration(outcome, view);
                    Plates(outcome, phase, view);
                    break;

                case MatchPhase.FinalResults:
                // Only the labels remain; the curtain for the lobby load is handled by
                // UpdateCurtain.
                case MatchPhase.ReturnToLobby:
                    Plates(outcome, phase, view);
                    break;
            }
        }

        // -----------------------------------------------------------------------
        // Curtain: a black cover that comes down once the running ceremony reaches
        // the lobby phase, and lifts once the pregame lobby is up or a maximum
        // time has passed.
        // -----------------------------------------------------------------------
        private void UpdateCurtain(MatchPhase phase, bool running)
        {
            // All curtain timing uses unscaled time, so the curtain is unaffected by the game's
            // time scale.
            float now = Time.unscaledTime;

            if (_curtainStart < 0.0f)
            {
                // The curtain only starts while the ceremony runs and has reached the lobby phase.
                if (!running || phase != MatchPhase.ReturnToLobby)
                {
                    // Idle state: the curtain is held at zero, which hides it.
                    SetCurtain(0.0f);
                    return;
                }
                _curtainStart = now;
                _curtainLift = -1.0f;
            }

            // Both tests use Unity object truthiness: the lobby counts as up when no Run exists
            // and a PreGameController does.
            bool inLobby = !Run.instance && PreGameController.instance;
            // The lift triggers only once per curtain. If the lobby appears 0.8 s in, the curtain
            // has reached SmoothStep(0.5) = 0.5 and later rises from 0.5.
            if (_curtainLift < 0.0f && (inLobby || now - _curtainStart > CurtainMaxSeconds))
            {
                _curtainLift = now;
                _curtainFrom = _curtainAlpha;
            }

            if (_curtainLift < 0.0f)
            {
                // Descent: SmoothStep clamps its input, so the alpha stays at 1 after 1.6 s until
                // a lift begins.
                SetCurtain(Mathf.SmoothStep(0.0f, 1.0f, (now - _curtainStart) / CurtainDownSeconds));
                return;
            }

            // For the first 0.5 s after the lift, reveal is negative and clamps to 0, so the alpha
            // holds. At 1.1 s reveal is 0.5, giving _curtainFrom × 0.5; at 1.7 s it reaches 1.
            float reveal = (now - _curtainLift - CurtainLobbyHoldSeconds) / CurtainUpSeconds;
            if (reveal >= 1.0f)
            {
                // Both clocks go back to idle, so the next frame checks the start condition
                // afresh.
                _curtainStart = -1.0f;
                _curtainLift = -1.0f;
                SetCurtain(0.0f);
                return;
            }
            SetCurtain(_curtainFrom * (1.0f - Mathf.SmoothStep(0.0f, 1.0f, reveal)));
        }

        private void Transition(float now)
        {
            // since counts from the first CeremonyTransition frame, when _transitionStart latched.
            float since = now - _transitionStart;
            // The screen's own fade carries on from the entry darkness.
            float darkness = _entryStart < 0.0f ? 1.0f : EntryDarkness(now - _entryStart);
            // Takes the larger of the ongoing entry darkness and a 0.5 s ramp to black, so the
            // screen never lightens here. For example, since 0.25 gives a ramp of SmoothStep(0.5)
            // = 0.5.
            _fade.color = new Color(0f, 0f, 0f, Mathf.Max(darkness, Mathf.SmoothStep(0.0f, 1.0f, since / 0.5f)));
            // The match-complete title fades linearly from 1 to 0 over 0.45 s, and then the
            // transition title fades in over the next 0.5 s.
            if (since < TitleSwapSeconds)
            {
                ShowTitle(Language.GetString("UCA_CER_MATCH_COMPLETE"), Language.GetString("UCA_CER_MATCH_COMPLETE_SUB"), GoldColor, 1.0f - since / TitleSwapSeconds);
            }
            else
            {
                ShowTitle(Language.GetString("UCA_CER_TRANSITION"), string.Empty, new Color(0.85f, 0.85f, 0.9f), Mathf.Clamp01((since - TitleSwapSeconds) / 0.5f));
            }
        }

        private static float EntryDarkness(float since)
        {
            // Returns 0 before 0.9 s and 1 from 2.7 s on; at 1.8 s the input is 0.5 and the result
            // is 0.5.
            return Mathf.SmoothStep(0.0f, 1.0f, (since - EntryFadeDelaySeconds) / EntryFadeSeconds);
        }

        private void SetCurtain(float alpha)
        {
            _curtainAlpha = alpha;
            // Near-zero alpha deactivates the curtain object without destroying it; _curtainAlpha
            // is still recorded above.
            if (alpha <= 0.001f)
            {
                if (_curtain != null && _curtain.gameObject.activeSelf)
                {
                    _curtain.gameObject.SetActive(false);
                }
                return;
            }

            if (_curtain == null)
            {
                // Created on the first visible frame. Sort order 390 puts it above the HUD canvas
                // (360), and DontDestroyOnLoad keeps it through the scene change it covers.
                GameObject holder = new GameObject("UCA_CeremonyCurtain");
                DontDestroyOnLoad(holder);
                Canvas canvas = holder.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.sortingOrder = 390;
                _curtain = UiKit.Image("Black", holder.transform, Vector2.zero, Vector2.zero, Color.black);
                _curtain.rectTransform.anchorMin = Vector2.zero;
                _curtain.rectTransform.anchorMax = Vector2.one;
                _curtain.rectTransform.sizeDelta = Vector2.zero;
                // Ignores raycasts, so the cover does not block clicks on the lobby UI beneath it.
                _curtain.raycastTarget = false;
            }
            if (!_curtain.gameObject.activeSelf)
            {
                _curtain.gameObject.SetActive(true);
            }
            _curtain.color = new Color(0.0f, 0.0f, 0.0f, alpha);
        }

        // -----------------------------------------------------------------------
        // Elements
        // -----------------------------------------------------------------------
        private void Clear()
        {
            // Title, subtitle, banner and hint are emptied rather than deactivated, while the
            // card, ladder and plates are switched off.
            _title.text = string.Empty;
            _subtitle.text = string.Empty;
            _card.SetActive(false);
            _ranking.SetActive(false);
            _banner.text = string.Empty;
            _hint.text = string.Empty;
            foreach (TextMeshProUGUI plate in _plates)
            {
                plate.gameObject.SetActive(false);
            }
        }

        private void ShowTitle(string title, string subtitle, Color color, float alpha)
        {
            _title.text = title;
            // One alpha fades the title and subtitle together, and the subtitle always uses a
            // fixed pale tint.
            _title.color = new Color(color.r, color.g, color.b, alpha);
            _subtitle.text = subtitle;
            _subtitle.color = new Color(0.9f, 0.9f, 0.92f, alpha);
        }

        // -----------------------------------------------------------------------
        // Awards: one card per presented award
        // -----------------------------------------------------------------------
        private void Card(CeremonyOutcome outcome, CeremonyView view)
        {
            IReadOnlyList<AwardResult> presented = outcome.Presented;
            // An index outside the presented list draws nothing, so the card stays hidden from
            // Clear.
            if (view.AwardIndex < 0 || view.AwardIndex >= presented.Count)
            {
                return;
            }

            AwardResult award = presented[view.AwardIndex];
            AwardDefinition definition = AwardCatalog.Find(award.AwardId);
            // An award id missing from the catalog falls back to the Extra category for colour
            // and icon.
            AwardCategory category = definition != null ? definition.Category : AwardCategory.Extra;
            Rgba rgb = TrophyIcons.CategoryColor(category);
            Color accent = new Color((float)rgb.R, (float)rgb.G, (float)rgb.B, 1.0f);

            _card.SetActive(true);
            // During the nominee beat, reveal climbs over the first quarter, growing the card from
            // 0.92 to 1.0 scale and fading in the icon. For example, progress 0.125 gives reveal
            // 0.5 and scale 0.96.
            float reveal = view.Award == AwardBeat.Approach ? Mathf.Clamp01((float)view.BeatProgress * 4.0f) : 1.0f;
            _card.transform.localScale = Vector3.one * (0.92f + 0.08f * reveal);

            _cardIcon.sprite = IconSprites.Award(award.AwardId, category);
            _cardIcon.color = new Color(1.0f, 1.0f, 1.0f, reveal);

            // The award index is shown 1-based against the presented count, followed by the
            // category; the whole header is upper-cased.
            _cardHeader.text = (Language.GetStringFormatted("UCA_CER_NOMINATION", view.AwardIndex + 1, presented.Count)
                + "  ·  " + CeremonyText.Category(category)).ToUpperInvariant();
            _cardHeader.color = accent;
            _cardName.text = CeremonyText.AwardName(award.AwardId);
            _cardDesc.text = CeremonyText.AwardDescription(award.AwardId);

            // The award is shown first; the winner only once the envelope is opened.
            bool named = view.Award >= AwardBeat.Reveal;
            if (view.Award == AwardBeat.Pulse)
            {
                // The cast binds before % 3, so the count cycles 1, 2, 3 six times per beat. For
                // example, progress 0.2 gives 1 % 3 + 1 = 2 dots, and progress 0.5 gives 3 % 3 + 1
                // = 1 dot.
                int dots = 1 + (int)(view.BeatProgress * 6.0) % 3;
                _cardWinner.text = new string('.', dots);
                _cardWinner.color = UiKit.TextMuted;
            }
            else if (named)
            {
                string names = CeremonyText.Names(outcome, award.Winners);
                // Several winners get a smaller "shared" tag after their joined names.
                _cardWinner.text = award.Winners.Count > 1 ? names + "  <size=60%>(" + Language.GetString("UCA_CER_SHARED") + ")</size>" : names;
                _cardWinner.color = GoldColor;
            }
            else
            {
                _cardWinner.text = string.Empty;
            }

            // The result line respects the result-stats toggle; the trophy reward is always shown.
            bool showStats = ClientSettings.Store.Get(UcaSettings.Ceremony.ShowStats);
            if (view.Award >= AwardBeat.Present)
            {
                // Joke awards use the joke text and the joke art; all others use the bonus
                // text and the bonus art.
                string reward = Language.GetStringFormatted(award.Kind == TrophyKind.Joke ? "UCA_CER_TROPHIES_JOKE" : "UCA_CER_TROPHIES_BONUS", award.TrophiesEach);
                // Stats appear only in the Result beat and only when the setting is on; the reward
                // text shows from Present onward either way.
                string result = showStats && view.Award == AwardBeat.Result ? CeremonyText.AwardResult(award, definition) : string.Empty;
                _cardResult.text = result.Length > 0 ? result + "   ·   " + reward : reward;
                _cardTrophy.gameObject.SetActive(true);
                _cardTrophy.sprite = IconSprites.Trophy(award.Kind == TrophyKind.Joke ? TrophyArt.Joke : TrophyArt.Bonus);
            }
            else
            {
                _cardResult.text = string.Empty;
                _cardTrophy.gameObject.SetActive(false);
            }

            // A field of one wins every award; say so once, quietly, under the title.
            if (outcome.Solo && view.Award == AwardBeat.Approach)
            {
                // Card runs after Clear, so this subtitle is the only one on screen during the
                // nominee beat.
                _subtitle.text = Language.GetString("UCA_CER_SOLO");
                _subtitle.color = UiKit.TextMuted;
            }
        }

        // -----------------------------------------------------------------------
        // Ranking: revealed from last place; the champion only when all are shown.
        // -----------------------------------------------------------------------
        private void Ranking(CeremonyOutcome outcome, int revealed, bool all)
        {
            _ranking.SetActive(true);
            _rankingTitle.text = Language.GetString("UCA_CER_RANKING").ToUpperInvariant();

            // Entrants past the sixteenth get no row.
            int shown = Mathf.Min(outcome.Entrants.Count, MaxRows);
            // Sorted by ascending place, so row 0 is first place and the reveal fills the ladder
            // from the bottom up.
            List<CeremonyEntrant> ordered = outcome.Entrants.OrderBy(e => e.Place).ToList();
            for (int i = 0; i < _rows.Count; i++)
            {
                bool active = i < shown;
                _rows[i].Root.SetActive(active);
                if (!active)
                {
                    continue;
                }
                CeremonyEntrant entrant = ordered[i];
                // && binds before ||, so all overrides the rest. Otherwise a row shows when its
                // place is above count minus revealed and it is not first. For example, with 5
                // entrants and 2 revealed, places 5 and 4 show.
                bool reveal = all || entrant.Place > 1 && entrant.Place > outcome.Entrants.Count - revealed;
                _rows[i].Set(entrant, reveal, outcome);
            }

            // Resizes the ranking panel, which is the title's parent, to 90 plus 44 per row, so 5
            // rows give 310. Its top pivot makes the panel grow downward.
            _rankingTitle.rectTransform.parent.GetComponent<RectTransform>().sizeDelta = new Vector2(560f, 90 + shown * 44);
        }

        // -----------------------------------------------------------------------
        // Champion: a hold, then the name with trophies and rule
        // -----------------------------------------------------------------------
        private void Champion(CeremonyOutcome outcome, CeremonyView view)
        {
            CeremonyEntrant champion = outcome.Champion;
            // Without a champion nothing is drawn for this phase, and the screen shows only the
            // director's fade.
            if (champion == null)
            {
                return;
            }

            // The Winner and Suspense beats show a teaser title at a fixed 0.75 alpha.
            if (view.Champion == ChampionBeat.Winner || view.Champion == ChampionBeat.Suspense)
            {
                ShowTitle(Language.GetString("UCA_CER_CHAMPION_COMING"), string.Empty, new Color(0.85f, 0.8f, 0.7f), 0.75f);
                return;
            }

            if (view.Champion == ChampionBeat.Crowned)
            {
                // The Crowned beat fades the champion in over its first quarter; any other beat
                // draws nothing.
                float reveal = Mathf.Clamp01((float)view.BeatProgress * 4.0f);
                string rule = CeremonyText.Enum(outcome.Rule);
                string trophies = Language.GetStringFormatted("UCA_CER_CHAMPION_TROPHIES", champion.Main, champion.Bonus, champion.Total);
                ShowTitle(Language.GetString("UCA_CER_CHAMPION").ToUpperInvariant(), champion.Name + "\n<size=55%>" + trophies + "  ·  " + rule + "</size>", GoldColor, reveal);
                // Overrides ShowTitle's pale subtitle tint with a warm one at the same alpha.
                _subtitle.color = new Color(1f, 0.95f, 0.85f, reveal);

                // The banner names the match winner when it was a bot and a name exists.
                if (outcome.MatchWinnerIsBot && !string.IsNullOrEmpty(outcome.MatchWinnerName))
                {
                    _banner.text = Language.GetStringFormatted("UCA_CER_BOT_WINNER", outcome.MatchWinnerName);
                }
            }
        }

        // -----------------------------------------------------------------------
        // Podium: the podium title, then the last-place card
        // -----------------------------------------------------------------------
        private void Podium(CeremonyOutcome outcome, CeremonyView view)
        {
            // The last-place card needs a prisoner; without one the WorstDramatic beat shows no
            // title. Once revealed it stays while the cage drops and locks.
            if (view.Podium >= PodiumBeat.WorstDramatic && outcome.Prisoner != null)
            {
                float reveal = view.Podium == PodiumBeat.WorstDramatic ? Mathf.Clamp01((float)view.BeatProgress * 3.0f) : 1f;
                ShowTitle(Language.GetString("UCA_CER_LAST_PLACE").ToUpperInvariant(), outcome.Prisoner.Name, ShameColor, reveal);
                return;
            }
            if (view.Podium == PodiumBeat.Podium)
            {
                float reveal = Mathf.Clamp01((float)view.BeatProgress * 4.0f);
                // The podium title tops out at 0.9 alpha.
                ShowTitle(Language.GetString("UCA_CER_PODIUM").ToUpperInvariant(), string.Empty, GoldColor, reveal * 0.9f);
            }
        }

        // -----------------------------------------------------------------------
        // Celebration: mode, remaining time and the cage's state
        // -----------------------------------------------------------------------
        private void Celebration(CeremonyOutcome outcome, CeremonyView view)
        {
            // Read each draw rather than at construction: a settings window may
            // have applied a change mid-ceremony.
            SettingsStore store = ClientSettings.Store;
            CelebrationMode mode = store.Get(UcaSettings.Ceremony.CelebrationMode);
            // The remaining time is added only when the view has a duration, as duration minus
            // elapsed.
            string clock = view.Duration.HasValue ? "  ·  " + CeremonyText.Time(view.Duration.Value - view.Elapsed) : string.Empty;
            string text = Language.GetString("UCA_CER_CELEBRATION").ToUpperInvariant() + "  ·  " + CeremonyText.Enum(mode) + clock;

            // Cage lines appear only when the prisoner stays caged. An opened cage takes priority
            // over the auto-release countdown.
            if (outcome.Cage == CageDecision.Cage && outcome.Prisoner != null)
            {
                if (CeremonyClient.CageOpened)
                {
                    text += "\n<size=75%>" + Language.GetString("UCA_CER_CAGE_OPEN") + "</size>";
                }
                else if (store.Get(UcaSettings.Ceremony.PrisonAutoRelease))
                {
                    // The countdown is PrisonSeconds minus the view's elapsed time.
                    double untilOpen = store.Get(UcaSettings.Ceremony.PrisonSeconds) - view.Elapsed;
                    text += "\n<size=75%>" + Language.GetStringFormatted("UCA_CER_CAGE_OPENS", outcome.Prisoner.Name, CeremonyText.Time(untilOpen)) + "</size>";
                }
            }
            _banner.text = text;
            // The hint names the key shown by FinalResultsPanel.KeyName.
            _hint.text = Language.GetStringFormatted("UCA_CER_MENU_HINT", FinalResultsPanel.KeyName);
        }

        // -----------------------------------------------------------------------
        // World labels over each entrant's head or platform, with the place once
        // it has been revealed.
        // -----------------------------------------------------------------------
        private void Plates(CeremonyOutcome outcome, MatchPhase phase, CeremonyView view)
        {
            // Without a local scene camera no plates are drawn; Clear has already hidden them.
            Camera camera = SceneCamera();
            if (camera == null)
            {
                return;
            }

            // Relies on phase order: PodiumPresentation and every later phase show all places.
            bool full = phase >= MatchPhase.PodiumPresentation;
            // During the ranking, places show as they are revealed.
            bool ladder = phase == MatchPhase.FinalRanking;

            // placed counts only plates actually used, so skipped entrants do not waste one.
            int placed = 0;
            foreach (CeremonyEntrant entrant in outcome.Entrants)
            {
                if (placed >= _plates.Count)
                {
                    break;
                }
                // No labels before the spotlights.
                if (phase == MatchPhase.CeremonyIntroduction && view.Intro < IntroBeat.Platforms)
                {
                    break;
                }
                Vector3? head = HeadOf(entrant, outcome);
                if (!head.HasValue)
                {
                    continue;
                }

                Vector3 screen = camera.WorldToScreenPoint(head.Value);
                // Points behind the camera, closer than 0.5 units or farther than 60, get no
                // label.
                if (screen.z <= 0.5f || screen.z > 60.0f)
                {
                    continue;
                }
                Vector2 local;
                // The null camera suits the screen-space overlay canvas.
                if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_rootRect, screen, null, out local))
                {
                    continue;
                }

                TextMeshProUGUI plate = _plates[placed++];
                plate.gameObject.SetActive(true);
                plate.rectTransform.anchoredPosition = local;

                bool prisoner = outcome.Cage == CageDecision.Cage && outcome.Prisoner?.Id == entrant.Id;
                // Uses the same reveal rule as the ladder during FinalRanking, and shows every place
                // from PodiumPresentation on.
                bool reveal = full || ladder && entrant.Place > 1 && entrant.Place > outcome.Entrants.Count - view.PlacesRevealed;

                string label = entrant.Connected ? entrant.Name : entrant.Name + " <size=75%>" + Language.GetString("UCA_CER_DISCONNECTED") + "</size>";
                if (reveal)
                {
                    // A caged prisoner's plate reads "last place" in shame colour instead of a
                    // number.
                    string placeText = prisoner ? Language.GetString("UCA_CER_LAST_PLACE") : "#" + entrant.Place;
                    plate.text = "<size=120%>" + placeText + "</size>\n" + label;
                    // Places 1 to 3 take gold, silver and bronze; the rest are white.
                    plate.color = prisoner ? ShameColor : entrant.Place == 1 ? GoldColor : entrant.Place == 2 ? SilverColor : entrant.Place == 3 ? BronzeColor : Color.white;
                }
                else
                {
                    plate.text = label;
                    plate.color = new Color(0.92f, 0.94f, 1.0f, 0.95f);
                }

                // Farther away reads smaller so nobody crowds the board.
                float scale = Mathf.Clamp(14.0f / screen.z, 0.55f, 1.15f);
                plate.transform.localScale = Vector3.one * scale;
            }
        }

        private static Vector3? HeadOf(CeremonyEntrant e, CeremonyOutcome outcome)
        {
            // A body inside the dungeon puts the label above its core, offset by its fit radius
            // (at least 1) plus 0.9.
            CharacterBody body = CeremonyDirector.BodyOf(e.Id);
            if (body != null && body.IsInDungeon())
            {
                return body.corePosition + Vector3.up * (Mathf.Max(1f, body.bestFitRadius) + 0.9f);
            }
            DungeonScene scene = DungeonWorld.Scene;
            // Otherwise the entrant's platform is used; with neither, the result is null and
            // Plates skips the entrant.
            DungeonScene.Platform platform = scene != null ? scene.PlatformOf(e.Id) : null;
            if (platform == null)
            {
                return null;
            }
            return platform.Root.position + Vector3.up * 2.6f;
        }

        private static Camera SceneCamera()
        {
            // Returns the scene camera of the first rig that has a local viewer.
            foreach (CameraRigController rig in CameraRigController.readOnlyInstancesList)
            {
                if (rig && rig.localUserViewer != null && rig.sceneCam != null)
                {
                    return rig.sceneCam;
                }
            }
            return null;
        }

        // -----------------------------------------------------------------------
        // Construction
        // -----------------------------------------------------------------------
        private void Build()
        {
            // Sort order 360 keeps the HUD below the curtain canvas.
            _root = new GameObject("UCA_CeremonyHud");
            DontDestroyOnLoad(_root);
            Canvas canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 360;

            CanvasScaler scaler = _root.AddComponent<CanvasScaler>();
            // Scales against 1920×1080 and weights width and height equally, so all the fixed
            // sizes below are in reference pixels.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;

            _rootRect = _root.transform as RectTransform;

            // World labels. Built first so the full-screen cards draw above them.
            for (int i = 0; i < MaxPlates; i++)
            {
                TextMeshProUGUI plate = UiKit.Text("Plate", _root.transform, new Vector2(420f, 80f), Vector2.zero, 24f, FontStyles.Bold);
                plate.outlineWidth = 0.18f;
                plate.outlineColor = new Color32(0, 0, 0, 220);
                // Bottom pivot and alignment make each label sit above its anchor point and grow
                // upward.
                plate.rectTransform.pivot = new Vector2(0.5f, 0f);
                plate.alignment = TextAlignmentOptions.Bottom;
                plate.gameObject.SetActive(false);
                _plates.Add(plate);
            }

            // Stretched to the full screen; Update drives its alpha each frame.
            _fade = UiKit.Image("Fade", _root.transform, Vector2.zero, Vector2.zero, new Color(0f, 0f, 0f, 0f));
            _fade.rectTransform.anchorMin = Vector2.zero;
            _fade.rectTransform.anchorMax = Vector2.one;
            _fade.rectTransform.sizeDelta = Vector2.zero;

            _title = UiKit.Text("Title", _root.transform, new Vector2(1700f, 140f), new Vector2(0f, 170f), 96f, FontStyles.Bold);
            _title.characterSpacing = 10f;
            _title.outlineWidth = 0.14f;
            _title.outlineColor = new Color32(0, 0, 0, 220);
            _subtitle = UiKit.Text("Subtitle", _root.transform, new Vector2(1500f, 140f), new Vector2(0f, 50f), 40f, FontStyles.Bold);
            _subtitle.outlineWidth = 0.18f;
            _subtitle.outlineColor = new Color32(0, 0, 0, 220);
            _subtitle.enableWordWrapping = true;

            // The awards card
            _card = UiKit.Rect("Card", _root.transform, new Vector2(1060f, 230f), new Vector2(0f, -350f)).gameObject;
            Image cardBack = UiKit.Image("Back", _card.transform, new Vector2(1060f, 230f), Vector2.zero, new Color(0.03f, 0.035f, 0.045f, 0.92f));
            UiKit.Image("Line", cardBack.transform, new Vector2(1060f, 3f), new Vector2(0f, 113f), UiKit.WithAlpha(UiKit.Gold, 0.85f));
            _cardIcon = UiKit.Image("Icon", _card.transform, new Vector2(196f, 196f), new Vector2(-418f, 0f), Color.white);
            _cardHeader = UiKit.Text("Header", _card.transform, new Vector2(780f, 30f), new Vector2(110f, 84f), 20f, FontStyles.Bold, TextAlignmentOptions.Left);
            _cardHeader.characterSpacing = 3f;
            _cardName = UiKit.Text("Name", _card.transform, new Vector2(780f, 52f), new Vector2(110f, 46f), 42f, FontStyles.Bold, TextAlignmentOptions.Left);
            _cardDesc = UiKit.Fit(UiKit.Text("Desc", _card.transform, new Vector2(780f, 34f), new Vector2(110f, 8f), 22f, FontStyles.Normal, TextAlignmentOptions.Left), 16f);
            _cardDesc.color = UiKit.TextMuted;
            _cardWinner = UiKit.Fit(UiKit.Text("Winner", _card.transform, new Vector2(780f, 56f), new Vector2(110f, -40f), 44f, FontStyles.Bold, TextAlignmentOptions.Left), 24f);
            _cardTrophy = UiKit.Image("Trophy", _card.transform, new Vector2(40f, 40f), new Vector2(-260f, -88f), Color.white);
            _cardResult = UiKit.Text("Result", _card.transform, new Vector2(740f, 34f), new Vector2(130f, -88f), 24f, FontStyles.Bold, TextAlignmentOptions.Left);
            _cardResult.color = new Color(0.95f, 0.92f, 0.85f, 1f);
            _card.SetActive(false);

            // The ranking ladder
            _ranking = UiKit.Rect("Ranking", _root.transform, new Vector2(560f, 600f), new Vector2(620f, 40f)).gameObject;
            // Top pivot, so the height set in Ranking extends the panel downward from a fixed top
            // edge.
            _ranking.GetComponent<RectTransform>().pivot = new Vector2(0.5f, 1f);
            _ranking.GetComponent<RectTransform>().anchoredPosition = new Vector2(620f, 360f);
            Image rankBack = UiKit.Image("Back", _ranking.transform, Vector2.zero, Vector2.zero, new Color(0.03f, 0.035f, 0.045f, 0.9f));
            rankBack.rectTransform.anchorMin = Vector2.zero;
            rankBack.rectTransform.anchorMax = Vector2.one;
            rankBack.rectTransform.sizeDelta = Vector2.zero;
            Image rankLine = UiKit.Image("Line", _ranking.transform, new Vector2(560f, 3f), Vector2.zero, UiKit.Gold);
            rankLine.rectTransform.anchorMin = rankLine.rectTransform.anchorMax = new Vector2(0.5f, 1f);
            rankLine.rectTransform.anchoredPosition = new Vector2(0f, -1.5f);
            _rankingTitle = UiKit.Text("Title", _ranking.transform, new Vector2(520f, 40f), Vector2.zero, 26f, FontStyles.Bold);
            _rankingTitle.rectTransform.anchorMin = _rankingTitle.rectTransform.anchorMax = new Vector2(0.5f, 1f);
            _rankingTitle.rectTransform.anchoredPosition = new Vector2(0f, -34f);
            _rankingTitle.characterSpacing = 5f;
            // All rows are built up front; Ranking only toggles them and fills them in.
            for (int i = 0; i < MaxRows; i++)
            {
                _rows.Add(new RankRow(_ranking.transform, i));
            }
            _ranking.SetActive(false);

            _banner = UiKit.Text("Banner", _root.transform, new Vector2(1400f, 90f), new Vector2(0f, 470f), 30f, FontStyles.Bold);
            _banner.outlineWidth = 0.18f;
            _banner.outlineColor = new Color32(0, 0, 0, 220);
            _banner.color = GoldColor;

            _hint = UiKit.Text("Hint", _root.transform, new Vector2(900f, 34f), new Vector2(480f, -500f), 20f, FontStyles.Bold, TextAlignmentOptions.Right);
            _hint.outlineWidth = 0.2f;
            _hint.outlineColor = new Color32(0, 0, 0, 220);
            _hint.color = new Color(0.88f, 0.9f, 0.95f, 0.9f);

            // Stays hidden until Update activates it.
            _root.SetActive(false);
        }

        /// One row of the ranking ladder.
        private sealed class RankRow
        {
            public readonly GameObject Root;
            private readonly Image _back;
            private readonly TextMeshProUGUI _place;
            private readonly TextMeshProUGUI _name;
            private readonly TextMeshProUGUI _trophies;

            public RankRow(Transform parent, int index)
            {
                RectTransform root = UiKit.Rect("Row" + index, parent, new Vector2(520f, 40f), Vector2.zero);
                root.anchorMin = root.anchorMax = new Vector2(0.5f, 1f);
                // Rows step 44 units down from 84 below the panel top, which matches the 90 + 44 ×
                // rows height set in Ranking.
                root.anchoredPosition = new Vector2(0f, -84 - index * 44f);
                Root = root.gameObject;

                _back = UiKit.Image("Back", root, new Vector2(520f, 40f), Vector2.zero, UiKit.CardDark);
                _place = UiKit.Text("Place", root, new Vector2(60f, 40f), new Vector2(-226f, 0f), 24f, FontStyles.Bold);
                _name = UiKit.Fit(UiKit.Text("Name", root, new Vector2(250f, 40f), new Vector2(-55f, 0f), 22f, FontStyles.Bold, TextAlignmentOptions.Left), 14f);
                _trophies = UiKit.Text("Trophies", root, new Vector2(170f, 40f), new Vector2(165f, 0f), 20f, FontStyles.Bold, TextAlignmentOptions.Right);
            }

            public void Set(CeremonyEntrant e, bool shown, CeremonyOutcome outcome)
            {
                bool prisoner = outcome.Cage == CageDecision.Cage && outcome.Prisoner?.Id == e.Id;
                // Hidden rows are muted; shown rows are shame for the caged prisoner, silver and
                // bronze for places 2 and 3, and otherwise white, including first place.
                Color accent = !shown ? UiKit.TextMuted
                    : prisoner ? ShameColor
                    : e.Place == 2 ? SilverColor
                    : e.Place == 3 ? BronzeColor
                    : Color.white;

                _back.color = shown ? UiKit.CardDark : new Color(0.06f, 0.065f, 0.08f, 1f);
                // The invariant culture keeps the place digits the same in every locale.
                _place.text = shown ? e.Place.ToString(System.Globalization.CultureInfo.InvariantCulture) : "?";
                _place.color = accent;
                _name.text = shown ? e.Name : Language.GetString("UCA_CER_HIDDEN");
                _name.color = accent;
                // Hidden rows show no trophy totals.
                _trophies.text = shown ? Language.GetStringFormatted("UCA_CER_ROW_TROPHIES", e.Main, e.Bonus, e.Total) : string.Empty;
                _trophies.color = accent;
            }
        }
    }
}
