/*
 * Builds and drives the arena shop overlay and the lobby hint bar, both lazily created the first
 * time they are needed and kept across scene loads. Every frame Update reads the hotkeys, closes
 * the menu when the match phase no longer allows it, and refreshes the hint. While the menu is
 * open it throttles RefreshView, which pushes gold, tokens, timer and per-chest offers into the
 * ChestCard objects and the BetsPanel. Buy and ready actions go through UcaClient.Send, and the
 * ready reply is matched by its request id in OnReply. The static members let other code drive the
 * single instance that Install creates.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UltimateCombatArena.Chests;
using UltimateCombatArena.Core.Chests;
using UltimateCombatArena.Core.Match;
using UltimateCombatArena.Diagnostics;
using UltimateCombatArena.GameModes;
using UltimateCombatArena.Networking;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using RoR2;

namespace UltimateCombatArena.UI
{
    /// <summary>
    /// The shop: gold balance on top, one card per chest type with price, open
    /// button and the odds bar, and a tab for bets. Buying sends a request to
    /// the server.
    /// </summary>
    internal sealed class ShopMenu : MonoBehaviour
    {
        /// <summary>
        /// Seconds of unscaled time between full view refreshes while the menu is open.
        /// </summary>
        private const float RefreshInterval = 0.15f;
        /// <summary>
        /// The tab buttons sit at TabChestsX and TabBetsX, and SelectTab moves the underline to one
        /// of these two X values, so the values must stay in step with the buttons built in Build.
        /// </summary>
        private const float TabY = 262f;
        private const float TabChestsX = -540f;
        private const float TabBetsX = -310f;

        /// <summary>
        /// The only instance; it is set once by Install and read by all the static members.
        /// </summary>
        private static ShopMenu _instance;

        private GameObject _root;
        private readonly List<ChestCard> _cards = new List<ChestCard>();
        private GameObject _chestsTab;
        private GameObject _betsTab;
        private BetsPanel _betsPanel;
        private KeyCode _key = KeyCode.B;
        private CanvasGroup _contentGroup;
        private KeyCode _readyKey = KeyCode.F;
        private TextMeshProUGUI _gold;
        private TextMeshProUGUI _tokens;
        private TextMeshProUGUI _timer;
        private TextMeshProUGUI _readyLine;
        private (UnityEngine.UI.Button button, Image background, TextMeshProUGUI text) _tabChests;
        private (UnityEngine.UI.Button button, Image background, TextMeshProUGUI text) _tabBets;
        private Image _tabUnderline;

        /// <summary>
        /// True while this menu holds one count on the event system's cursorOpenerCount, so
        /// SetCursor adds and removes that count exactly once.
        /// </summary>
        private bool _cursorOpen;
        private float _refresh;
        private float _buyCooldown;
        /// <summary>
        /// Id of the last ToggleReady request, where -1 means none was sent; only a reply with this
        /// id changes the local ready state.
        /// </summary>
        private long _readyRequest = -1L;
        /// <summary>
        /// Number of LateUpdate calls left in which a pause screen opened by the same Escape press
        /// is closed again.
        /// </summary>
        private int _suppressPauseFrames;
        private GameObject _hintRoot;
        private TextMeshProUGUI _hint;
        private float _hintRefresh;

        public static bool IsOpen => _instance != null && _instance._root != null && _instance._root.activeSelf;

        public static bool HintVisible => _instance != null && _instance._hintRoot != null && _instance._hintRoot.activeSelf;
        /// <summary>
        /// Counts only buy requests that Send accepted (non-negative id); ReadyRequests below
        /// counts every ready attempt, whatever Send returned.
        /// </summary>
        public static int RequestsSent { get; private set; }
        public static int ReadyRequests { get; private set; }
        public static KeyCode ReadyKey => _instance != null ? _instance._readyKey : KeyCode.F;

        /// <summary>
        /// _readyLine is created together with _root, so the non-null check on _root also covers
        /// the dereference.
        /// </summary>
        public static string ReadyLineText => _instance != null && _instance._root != null ? _instance._readyLine.text : string.Empty;

        public static string HintText => _instance != null && _instance._hintRoot != null ? _instance._hint.text : string.Empty;

        /// <summary>
        /// Includes inactive children and matches any button whose name contains "Ready", ignoring
        /// case.
        /// </summary>
        public static bool HasReadyButton =>
            _instance != null && _instance._root != null && _instance._root.GetComponentsInChildren<UnityEngine.UI.Button>(true).Any(b => b.name.IndexOf("Ready", System.StringComparison.OrdinalIgnoreCase) >= 0);

        public static void Install(GameObject host, KeyCode key, KeyCode readyKey)
        {
            // A second Install is ignored, so the keys from the first call stay in effect.
            if (_instance != null) return;
            _instance = host.AddComponent<ShopMenu>();
            _instance._key = key;
            _instance._readyKey = readyKey;
            Log.Info($"Shop menu key: {key}, ready key: {readyKey}.");
        }

        public static void Open() => _instance?.SetOpen(true);
        public static void Close() => _instance?.SetOpen(false);
        public static bool Buy(ChestType type) => _instance != null && _instance.OnBuy(type);
        public static void ToggleReady() => _instance?.OnReady();
        public static void ShowBetsTab(bool bets) => _instance?.SelectTab(bets);
        /// <summary>
        /// Returns false until the menu has been built once, because the BetsPanel is only created
        /// in Build.
        /// </summary>
        public static bool PlaceBet(int duel, int pick) => _instance?._betsPanel != null && _instance._betsPanel.Place(duel, pick);
        public static void SetBetStake(int value) => _instance?._betsPanel?.SetStake(value);

        /// <summary>
        /// Replies are only received while the component is enabled, so ready replies that arrive
        /// while it is disabled are missed.
        /// </summary>
        private void OnEnable() => UcaClient.ReplyReceived += OnReply;

        private void OnDisable() => UcaClient.ReplyReceived -= OnReply;

        private static bool InLobby => UcaMode.IsActive && ClientMatchState.Phase == MatchPhase.Preparation;

        /// <summary>
        /// The shop opens in the lobby and during the running match phases; in any other phase, or
        /// when the mode is inactive, Update closes it.
        /// </summary>
        private static bool CanOpen =>
            InLobby
            || (UcaMode.IsActive && ClientMatchState.Phase is MatchPhase.DuelSetup or MatchPhase.DuelCountdown
                or MatchPhase.DuelActive or MatchPhase.DuelResults);

        private void Update()
        {
            bool inLobby = InLobby;

            // Runs before the key checks so a phase change closes the menu even when no key is
            // pressed.
            if (IsOpen && !CanOpen) SetOpen(false);

            // F readies straight from the lobby, no menu needed.
            if (inLobby && _readyKey != _key && Input.GetKeyDown(_readyKey) && !TypingInChat()) OnReady();

            if (Input.GetKeyDown(_key) && !TypingInChat())
            {
                // Order matters: an open menu always closes; otherwise it opens if allowed, and if
                // not, the player is told once per press, but only when match state has been
                // received.
                if (IsOpen) SetOpen(false);
                else if (CanOpen) SetOpen(true);
                else if (UcaMode.IsActive && ClientMatchState.HasState)
                    Chat.AddMessage(Language.GetString("UCA_SHOP_ONLY_IN_LOBBY"));
            }
            else if (IsOpen && Input.GetKeyDown(KeyCode.Escape))
            {
                SetOpen(false);
                // The same Escape press can open the game's pause screen, so LateUpdate gets three
                // frames to close it again.
                _suppressPauseFrames = 3;
            }

            // The hint is updated even while the menu is closed, since it is meant to show exactly
            // then.
            UpdateHint(inLobby);

            if (!IsOpen) return;

            // Both timers only count down while the menu is open, so a pending buy cooldown is
            // frozen while the menu is closed.
            _buyCooldown -= Time.unscaledDeltaTime;
            _refresh -= Time.unscaledDeltaTime;
            if (_refresh <= 0f)
            {
                _refresh = RefreshInterval;
                RefreshView();
            }
        }

        // The lobby's on-screen guide. Hidden while the shop itself is open (it
        // would sit on top) and while the chest spin plays.
        private void UpdateHint(bool inLobby)
        {
            bool shown = inLobby && !IsOpen && !ChestOpening.IsVisible;

            // The hint canvas is only created the first time it has to be shown.
            if (shown && _hintRoot == null) BuildHint();
            if (_hintRoot == null) return;

            if (_hintRoot.activeSelf != shown)
            {
                _hintRoot.SetActive(shown);
                // Resetting the timer makes the text update on the same frame the bar appears.
                _hintRefresh = 0f;
            }

            _hintRefresh -= Time.unscaledDeltaTime;
            // Text is rebuilt at most every 0.25 s of unscaled time and never while hidden.
            if (!shown || _hintRefresh > 0f) return;

            _hintRefresh = 0.25f;
            // Arguments in order: menu key, lobby time, ready count, participant count, reroll
            // tokens, roster key and the ready-key sentence from ReadyText.
            _hint.text = Language.GetStringFormatted(
                "UCA_LOBBY_HINT", _key.ToString(), LobbyTimeText(), ClientMatchState.ReadyCount,
                ClientMatchState.ParticipantCount, ClientMatchState.RerollTokens, RosterMenu.Key.ToString(),
                ReadyText("UCA_LOBBY_READY_KEY", "UCA_LOBBY_READY_KEY_ON"));
        }

        /// <summary>
        /// Picks the token by the local ready flag; both tokens get the same ready key, ready count
        /// and participant count.
        /// </summary>
        private string ReadyText(string notReadyToken, string readyToken) =>
            Language.GetStringFormatted(ClientMatchState.LocalReady ? readyToken : notReadyToken,
                _readyKey.ToString(), ClientMatchState.ReadyCount, ClientMatchState.ParticipantCount);

        private void BuildHint()
        {
            // A separate canvas with sorting order 300, so the shop canvas (400) draws above it.
            _hintRoot = new GameObject("UCA_LobbyHint");
            DontDestroyOnLoad(_hintRoot);
            Canvas canvas = _hintRoot.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 300;
            CanvasScaler scaler = _hintRoot.AddComponent<CanvasScaler>();
            // Scales against a 1920x1080 reference, weighing width and height equally, so all
            // positions below are in reference pixels.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;

            Image plate = UiKit.Image("Plate", _hintRoot.transform, new Vector2(1280f, 46f), new Vector2(0f, 392f),
                new Color(0.03f, 0.035f, 0.045f, 0.82f));
            UiKit.Image("Line", plate.transform, new Vector2(1280f, 2f), new Vector2(0f, -22f),
                UiKit.WithAlpha(UiKit.Gold, 0.8f));
            _hint = UiKit.Text("Text", plate.transform, new Vector2(1260f, 40f), Vector2.zero, 22f,
                FontStyles.Normal, TextAlignmentOptions.Center);
            // Starts hidden; UpdateHint activates it.
            _hintRoot.SetActive(false);
        }

        private static string LobbyTimeText()
        {
            // Remaining is the server value at ReceivedAt, so the local elapsed time is
            // subtracted. Example: Remaining 95, 2.3 s elapsed gives 92.7, which rounds up to 93
            // and shows "1:33"; a negative result is clamped to "0:00".
            float elapsed = Time.unscaledTime - ClientMatchState.ReceivedAt;
            int seconds = Mathf.CeilToInt(Mathf.Max(0f, ClientMatchState.Remaining - elapsed));
            return $"{seconds / 60}:{seconds % 60:00}";
        }

        private void LateUpdate()
        {
            if (_suppressPauseFrames <= 0) return;
            _suppressPauseFrames--;
            // The counter keeps running down without a pause screen; once one is found it is
            // closed and the counter is cleared.
            if (!PauseManager.PauseScreenIsOpen()) return;
            PauseManager.ClosePauseScreen(animate: true);
            _suppressPauseFrames = 0;
        }

        /// <summary>
        /// Gives back the cursor count if the menu is destroyed while open.
        /// </summary>
        private void OnDestroy() => SetCursor(false);

        private void SetOpen(bool open)
        {
            if (open && !CanOpen) return;
            // The window is only built on the first successful open.
            if (open && _root == null) Build();
            // Setting the same state twice does nothing, which keeps the cursor count and the
            // sounds from repeating.
            if (_root == null || _root.activeSelf == open) return;

            // Closes the roster overlay so the two menus never sit on top of each other.
            if (open) RosterMenu.Close();
            _root.SetActive(open);
            SetCursor(open);
            if (open)
            {
                // Chests tab in the lobby, bets tab in the other allowed phases.
                SelectTab(bets: !InLobby);
                // Resets the timer so Update's next refresh comes a full interval later.
                _refresh = 0f;
                RefreshView();
            }

            PlaySound(open ? "Play_UI_menuClick" : "Play_UI_menuHover");
        }

        private void SetCursor(bool open)
        {
            // If no event system exists, _cursorOpen stays unchanged, so a later call tries again.
            if (open == _cursorOpen) return;
            RoR2.UI.MPEventSystem eventSystem = LocalUserManager.GetFirstLocalUser()?.eventSystem;
            if (eventSystem == null) return;

            // Clamped at zero so one decrement never drives the shared counter negative.
            eventSystem.cursorOpenerCount = Mathf.Max(0, eventSystem.cursorOpenerCount + (open ? 1 : -1));
            _cursorOpen = open;
        }

        private static bool TypingInChat()
        {
            GameObject selected = LocalUserManager.GetFirstLocalUser()?.eventSystem?.currentSelectedGameObject;
            // Hotkeys are ignored while a text input field has focus.
            return selected != null && (selected.GetComponent<TMP_InputField>() || selected.GetComponent<InputField>());
        }

        private bool OnBuy(ChestType type)
        {
            if (!IsOpen || _buyCooldown > 0f || ChestOpening.IsVisible) return false;
            // The cooldown starts before the send, so a failed send still blocks further buys for
            // 0.4 s.
            _buyCooldown = 0.4f;

            // True only means the request went out; whether the purchase happened comes later from
            // the server.
            if (UcaClient.Send(ClientRequestType.BuyChest, type.ToString()) < 0L) return false;

            RequestsSent++;
            PlaySound("Play_UI_menuClick");
            return true;
        }

        private void OnReady()
        {
            // The toggle is not applied locally; the flag only changes when OnReply sees the
            // accepted answer.
            _readyRequest = UcaClient.Send(ClientRequestType.ToggleReady, "");
            ReadyRequests++;
            PlaySound("Play_UI_menuClick");
        }

        private void OnReply(RequestReplyMessage reply)
        {
            if (reply.RequestId == _readyRequest && reply.Accepted)
            {
                // An accepted reply whose info is "ready" sets ready; any other info clears it.
                ClientMatchState.LocalReady = reply.Info == "ready";
                Chat.AddMessage(Language.GetStringFormatted(
                    ClientMatchState.LocalReady ? "UCA_CHAT_READY_ON" : "UCA_CHAT_READY_OFF", _readyKey.ToString()));
                RefreshView();
                // Forces the hint bar to show the new state on the next frame.
                _hintRefresh = 0f;
            }

            // Every reply, including ready replies, is passed on to the bets panel.
            _betsPanel?.OnReply(reply);
        }

        private void SelectTab(bool bets)
        {
            // Before Build the tab objects do not exist, so calls made before the first open do
            // nothing.
            if (_root == null) return;
            _chestsTab.SetActive(!bets);
            _betsTab.SetActive(bets);
            _tabChests.text.color = bets ? UiKit.TextMuted : Color.white;
            _tabBets.text.color = bets ? Color.white : UiKit.TextMuted;
            _tabUnderline.rectTransform.anchoredPosition = new Vector2(bets ? TabBetsX : TabChestsX, 236f);
        }

        /// <summary>
        /// Rebuilds everything from client state; it is called on open, every refresh interval and
        /// after a ready reply.
        /// </summary>
        private void RefreshView()
        {
            if (_root == null) return;

            CharacterMaster master = LocalUserManager.GetFirstLocalUser()?.cachedMaster;
            // The implicit bool check also catches a destroyed master; without a master the gold
            // reads 0.
            var money = master != null && master ? master.money : 0u;

            // Invariant culture keeps the number free of locale-specific separators.
            _gold.text = "<color=#e5c962>$</color> " + money.ToString(System.Globalization.CultureInfo.InvariantCulture);

            bool lobby = InLobby;
            _timer.text = lobby
                ? Language.GetStringFormatted("UCA_SHOP_LOBBY_TIMER", LobbyTimeText())
                : Language.GetString("UCA_SHOP_DUELS_RUNNING");
            // The ready line only makes sense in the lobby, so it is hidden in the other phases.
            _readyLine.gameObject.SetActive(lobby);
            _tokens.text = "x" + ClientMatchState.RerollTokens.ToString(System.Globalization.CultureInfo.InvariantCulture);
            _readyLine.text = ReadyText("UCA_SHOP_READY_KEY", "UCA_SHOP_READY_KEY_ON");

            bool spinning = ChestOpening.IsVisible;
            // While the chest spin plays, both tabs are dimmed through the shared CanvasGroup.
            _contentGroup.alpha = spinning ? 0.25f : 1f;

            foreach (ChestCard card in _cards)
            {
                // The offer may be null; the card then shows "-" and a disabled button.
                card.Refresh(ClientChestView.GetOffer(card.Type), money, spinning, lobby);
            }

            _betsPanel?.Refresh(money);
        }

        private void Build()
        {
            _root = new GameObject("UCA_ShopMenu");
            DontDestroyOnLoad(_root);
            Canvas canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Above the hint canvas (300).
            canvas.sortingOrder = 400;
            CanvasScaler scaler = _root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            // Without a GraphicRaycaster the buttons on this canvas would not receive clicks.
            _root.AddComponent<GraphicRaycaster>();

            // Oversized so it covers any aspect ratio; as a raycast target it catches clicks meant
            // for what lies behind.
            Image backdrop = UiKit.Image("Backdrop", _root.transform, new Vector2(4000f, 3000f), Vector2.zero,
                new Color(0f, 0f, 0f, 0.55f));
            backdrop.raycastTarget = true;

            // A gold frame behind the window.
            UiKit.Image("Frame", _root.transform, new Vector2(1344f, 804f), Vector2.zero, UiKit.WithAlpha(UiKit.Gold, 0.35f));
            // Four pixels smaller than the frame, leaving a 2-pixel gold border on each side.
            Image window = UiKit.Image("Window", _root.transform, new Vector2(1340f, 800f), Vector2.zero, UiKit.PanelDark);
            Transform parent = window.transform;

            UiKit.Image("HeaderGlow", parent, new Vector2(1340f, 140f), new Vector2(0f, 330f),
                UiKit.WithAlpha(UiKit.Gold, 0.1f), UiKit.VerticalFade());

            TextMeshProUGUI title = UiKit.Text("Title", parent, new Vector2(700f, 50f), new Vector2(-300f, 356f), 40f,
                FontStyles.Bold, TextAlignmentOptions.Left);
            title.text = Language.GetString("UCA_SHOP_TITLE").ToUpperInvariant();
            title.characterSpacing = 8f;

            _timer = UiKit.Text("Timer", parent, new Vector2(700f, 30f), new Vector2(-300f, 316f), 22f,
                FontStyles.Normal, TextAlignmentOptions.Left);
            _timer.color = UiKit.TextMuted;

            _gold = UiKit.Text("Gold", parent, new Vector2(400f, 56f), new Vector2(440f, 344f), 44f, FontStyles.Bold,
                TextAlignmentOptions.Right);

            // Reroll tokens, beside the gold.
            UiKit.Image("TokenIcon", parent, new Vector2(48f, 48f), new Vector2(118f, 344f), Color.white,
                IconSprites.Token()).preserveAspect = true;
            _tokens = UiKit.Text("Tokens", parent, new Vector2(120f, 40f), new Vector2(206f, 352f), 32f, FontStyles.Bold,
                TextAlignmentOptions.Left);
            _tokens.color = new Color(0.55f, 0.93f, 0.95f, 1f);
            TextMeshProUGUI tokensLabel = UiKit.Text("TokensLabel", parent, new Vector2(160f, 20f), new Vector2(226f, 322f),
                14f, FontStyles.Normal, TextAlignmentOptions.Left);
            tokensLabel.text = Language.GetString("UCA_SHOP_TOKENS");
            tokensLabel.color = UiKit.TextMuted;

            UiKit.Image("Divider", parent, new Vector2(1280f, 2f), new Vector2(0f, 292f), UiKit.WithAlpha(Color.white, 0.08f));

            // The two tabs; only the selected one is shown.
            _tabChests = UiKit.Button("TabChests", parent, new Vector2(220f, 44f), new Vector2(TabChestsX, TabY),
                new Color(1f, 1f, 1f, 0.02f), Language.GetString("UCA_SHOP_TAB_CHESTS").ToUpperInvariant(), 22f,
                () => SelectTab(bets: false));
            _tabBets = UiKit.Button("TabBets", parent, new Vector2(220f, 44f), new Vector2(TabBetsX, TabY),
                new Color(1f, 1f, 1f, 0.02f), Language.GetString("UCA_SHOP_TAB_BETS").ToUpperInvariant(), 22f,
                () => SelectTab(bets: true));
            _tabUnderline = UiKit.Image("TabUnderline", parent, new Vector2(180f, 3f), new Vector2(TabChestsX, 236f), UiKit.Gold);

            // The chests tab: one card per type.
            RectTransform content = UiKit.Rect("Content", parent, new Vector2(1300f, 520f), new Vector2(0f, -40f));
            _contentGroup = content.gameObject.AddComponent<CanvasGroup>();

            _chestsTab = UiKit.Rect("ChestsTab", content, new Vector2(1300f, 520f), Vector2.zero).gameObject;
            const float CardWidth = 240f;
            const float Gap = 18f;
            // Cards are centred on x = 0 with a 258 step (width plus gap). With five types the x
            // values are -516, -258, 0, 258 and 516.
            for (int i = 0; i < Order.Length; i++)
            {
                ChestType type = Order[i];
                float x = -((Order.Length - 1f) * (CardWidth + Gap)) / 2f + i * (CardWidth + Gap);
                // type is declared inside the loop, so each lambda buys its own chest type.
                _cards.Add(new ChestCard(_chestsTab.transform, type, new Vector2(x, 0f), () => OnBuy(type)));
            }

            _betsTab = UiKit.Rect("BetsTab", content, new Vector2(1300f, 520f), Vector2.zero).gameObject;
            _betsPanel = new BetsPanel(_betsTab.transform);

            // Footer: key hint and ready status.
            UiKit.Image("FooterDivider", parent, new Vector2(1280f, 2f), new Vector2(0f, -322f), UiKit.WithAlpha(Color.white, 0.08f));
            TextMeshProUGUI hint = UiKit.Text("Hint", parent, new Vector2(560f, 30f), new Vector2(-370f, -360f), 20f,
                FontStyles.Normal, TextAlignmentOptions.Left);
            // Built once, so the key shown is the one set at build time.
            hint.text = Language.GetStringFormatted("UCA_SHOP_HINT", _key.ToString());
            hint.color = UiKit.TextMuted;

            _readyLine = UiKit.Text("ReadyLine", parent, new Vector2(700f, 30f), new Vector2(290f, -360f), 22f,
                FontStyles.Normal, TextAlignmentOptions.Right);
            _readyLine.color = Color.white;

            // Starts hidden; SetOpen shows it.
            _root.SetActive(false);
            Log.Info("Shop menu built.");
        }

        private static void PlaySound(string sound)
        {
            CharacterBody body = LocalUserManager.GetFirstLocalUser()?.cachedBody;
            // Sounds play on the local body if it is alive, otherwise on the application object,
            // and not at all if neither exists.
            GameObject source = body != null && body ? body.gameObject
                : RoR2Application.instance ? RoR2Application.instance.gameObject : null;
            if (source != null) Util.PlaySound(sound, source);
        }

        /// <summary>
        /// One chest card; it owns its UI objects and redraws them from an offer in Refresh.
        /// </summary>
        private sealed class ChestCard
        {
            /// <summary>
            /// Must match the CardWidth that Build uses for spacing, or cards overlap or drift
            /// apart.
            /// </summary>
            private const float CardWidth = 240f;
            private const float CardHeight = 500f;
            /// <summary>
            /// Shared width of the odds bar, legend and button inside the card.
            /// </summary>
            private const float Inner = 208f;

            private readonly Color _color;
            private readonly TextMeshProUGUI _price;
            private readonly TextMeshProUGUI _options;
            private readonly TextMeshProUGUI _legendNames;
            private readonly TextMeshProUGUI _legendValues;
            private readonly RectTransform _bar;
            /// <summary>
            /// Pooled bar segments; the list only grows and unused entries are hidden.
            /// </summary>
            private readonly List<Image> _segments = new List<Image>();
            private readonly (UnityEngine.UI.Button button, Image background, TextMeshProUGUI text) _open;

            public ChestCard(Transform parent, ChestType type, Vector2 position, UnityEngine.Events.UnityAction onBuy)
            {
                Type = type;
                _color = ChestColors.Of(type);

                RectTransform card = UiKit.Image("Card" + type, parent, new Vector2(CardWidth, CardHeight), position,
                    UiKit.CardDark).rectTransform;
                UiKit.Image("Glow", card, new Vector2(CardWidth, 220f), new Vector2(0f, 140f), UiKit.WithAlpha(_color, 0.22f),
                    UiKit.VerticalFade());
                UiKit.Image("TopLine", card, new Vector2(CardWidth, 4f), new Vector2(0f, CardHeight / 2f - 2f), _color);

                Image icon = UiKit.Image("Icon", card, new Vector2(150f, 150f), new Vector2(0f, 146f), Color.white, IconSprites.Chest(type));
                icon.preserveAspect = true;

                _options = UiKit.Text("Options", card, new Vector2(220f, 20f), new Vector2(0f, 232f), 14f,
                    FontStyles.Bold, TextAlignmentOptions.Center);
                _options.color = UiKit.WithAlpha(Color.Lerp(_color, Color.white, 0.5f), 0.85f);
                _options.characterSpacing = 3f;

                TextMeshProUGUI name = UiKit.Text("Name", card, new Vector2(224f, 34f), new Vector2(0f, 66f), 23f,
                    FontStyles.Bold, TextAlignmentOptions.Center);
                name.text = Language.GetString("UCA_CHEST_" + type.ToString().ToUpperInvariant());
                name.color = Color.Lerp(_color, Color.white, 0.4f);
                name.enableAutoSizing = true;
                name.fontSizeMin = 16f;
                name.fontSizeMax = 23f;

                _price = UiKit.Text("Price", card, new Vector2(220f, 48f), new Vector2(0f, 22f), 38f, FontStyles.Bold,
                    TextAlignmentOptions.Center);

                TextMeshProUGUI chancesLabel = UiKit.Text("ChancesLabel", card, new Vector2(Inner, 22f), new Vector2(0f, -24f),
                    15f, FontStyles.Normal, TextAlignmentOptions.Left);
                chancesLabel.text = Language.GetString("UCA_SHOP_CHANCES").ToUpperInvariant();
                chancesLabel.color = UiKit.TextMuted;
                chancesLabel.characterSpacing = 2f;

                Image barBg = UiKit.Image("Bar", card, new Vector2(Inner, 8f), new Vector2(0f, -46f),
                    new Color(0f, 0f, 0f, 0.5f));
                _bar = barBg.rectTransform;
                _legendNames = UiKit.Text("LegendNames", card, new Vector2(Inner, 110f), new Vector2(0f, -114f), 18f,
                    FontStyles.Normal, TextAlignmentOptions.TopLeft);
                // Names and values share one rect, aligned left and right, so each line pairs a
                // category with its percentage.
                _legendValues = UiKit.Text("LegendValues", card, new Vector2(Inner, 110f), new Vector2(0f, -114f), 18f,
                    FontStyles.Bold, TextAlignmentOptions.TopRight);
                _legendNames.lineSpacing = _legendValues.lineSpacing = 10f;

                _open = UiKit.Button("Open", card, new Vector2(Inner, 52f), new Vector2(0f, -208f),
                    UiKit.Darken(_color, 0.75f), Language.GetString("UCA_SHOP_BUY").ToUpperInvariant(), 22f, onBuy);
            }

            public ChestType Type { get; }

            public void Refresh(ChestShopOffer offer, uint money, bool spinning, bool lobby)
            {
                // With no offer only the price and button are reset; the odds and labels keep
                // their last values.
                if (offer == null)
                {
                    _price.text = "-";
                    _open.button.interactable = false;
                    return;
                }

                _price.text = "<color=#e5c962>$</color>" + offer.Price.ToString(System.Globalization.CultureInfo.InvariantCulture);

                int options = ClientChestView.OptionsPerChest;
                _options.text = (options > 1
                    ? Language.GetStringFormatted("UCA_SHOP_OPTIONS_MANY", options)
                    : Language.GetString("UCA_SHOP_OPTIONS_ONE")).ToUpperInvariant();

                // Categories without a chance are left out.
                List<KeyValuePair<DropCategory, double>> parts = offer.Chances.Where(c => c.Value > 0d).ToList();
                RebuildBar(parts);
                _legendNames.text = string.Join("\n",
                    parts.Select(c => "<color=#" + RarityColors.Hex(c.Key) + ">" + Language.GetString("UCA_DROP_" + c.Key.ToString().ToUpperInvariant()) + "</color>"));
                _legendValues.text = string.Join("\n",
                    parts.Select(c => "<color=#" + RarityColors.Hex(c.Key) + ">" + FormatPercent(c.Value) + "</color>"));

                // The first failing check gives the button label. Example: in the lobby, enabled,
                // round reached, chances present, but money 80 against price 100 gives the
                // not-enough text.
                string reason =
                    !lobby ? Language.GetString("UCA_SHOP_LOBBY_ONLY")
                    : !offer.Rules.Enabled ? Language.GetString("UCA_SHOP_DISABLED")
                    : offer.Round < offer.Rules.MinRound ? Language.GetStringFormatted("UCA_SHOP_LOCKED_ROUND", offer.Rules.MinRound)
                    : parts.Count == 0 ? Language.GetString("UCA_SHOP_DISABLED")
                    : money < offer.Price ? Language.GetString("UCA_SHOP_NOT_ENOUGH")
                    : string.Empty;
                bool canBuy = reason.Length == 0;

                // During the spin a buyable card stays labelled as buyable but cannot be clicked.
                _open.button.interactable = canBuy && !spinning;
                _open.text.text = canBuy ? Language.GetString("UCA_SHOP_BUY").ToUpperInvariant() : reason;
                _open.text.fontSize = canBuy ? 22f : 17f;
                _open.background.color = canBuy ? UiKit.Darken(_color, 0.75f) : new Color(0.2f, 0.2f, 0.22f, 1f);
            }

            private void RebuildBar(List<KeyValuePair<DropCategory, double>> parts)
            {
                // Adds segments until there is one per category and never removes any.
                while (_segments.Count < parts.Count)
                    _segments.Add(UiKit.Image("Segment", _bar, Vector2.zero, Vector2.zero, Color.white));

                // Widths are proportional to the chance values, so they need not add up to 100.
                // Example: 60, 30 and 10 give widths 124.8, 62.4 and 20.8 across the 208-pixel
                // bar.
                float total = (float)parts.Sum(p => p.Value);
                float x = -Inner / 2f;
                for (int i = 0; i < _segments.Count; i++)
                {
                    Image segment = _segments[i];
                    // Unused pooled segments, or all of them when the total is zero, are hidden.
                    if (i >= parts.Count || total <= 0f)
                    {
                        segment.enabled = false;
                        continue;
                    }

                    float width = (float)parts[i].Value / total * Inner;
                    UnityEngine.ColorUtility.TryParseHtmlString("#" + UltimateCombatArena.Chests.RarityColors.Hex(parts[i].Key), out Color color);
                    segment.enabled = true;
                    segment.color = color;
                    // Two pixels are taken off each segment as a gap, but it stays at least 1
                    // pixel wide.
                    segment.rectTransform.sizeDelta = new Vector2(Mathf.Max(1f, width - 2f), 8f);
                    // Segments are centred on their slice, with x running from the bar's left edge
                    // at -104.
                    segment.rectTransform.anchoredPosition = new Vector2(x + width / 2f, 0f);
                    x += width;
                }
            }

            /// <summary>
            /// Whole values show no decimals and others show one: 25 becomes "25%" and 12.5 becomes
            /// "12.5%".
            /// </summary>
            private static string FormatPercent(double value) =>
                value.ToString(value % 1d == 0 ? "0" : "0.#", System.Globalization.CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>
        /// Sets the left-to-right card order; a chest type left out of this list gets no card.
        /// </summary>
        private static readonly ChestType[] Order =
        {
            ChestType.Small, ChestType.Medium, ChestType.Large, ChestType.Lunar, ChestType.Equipment
        };
    }
}
