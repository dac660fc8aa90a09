/*
 * Adds a lobby overlay that the host uses to switch the game mode between the arena and the
 * classic run. The overlay shows a summary of the active preset. The canvas is built on the first
 * frame where the lobby is usable and is hidden rather than destroyed when that stops being true.
 * Each Update sets which buttons are visible from the server state and the selected mode, and
 * recolours and relabels the mode button. The summary text is rebuilt once per second. Notify and
 * ToggleMode reset that timer, so their effect shows on the next frame, and ToggleMode writes the
 * new mode both to the lobby controller and through the console command.
 */
using System.Globalization;
using RoR2;
using UltimateCombatArena.Diagnostics;
using UltimateCombatArena.Core.Bots;
using UltimateCombatArena.Core.Configuration;
using UltimateCombatArena.Match;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using TMPro;

namespace UltimateCombatArena.UI
{
    /// <summary>
    /// Lobby panel that lets the host switch the UCA game mode on and off
    /// and shows a summary of the active preset.
    /// </summary>
    internal sealed class PreGamePanel : MonoBehaviour
    {
        private static PreGamePanel _instance;

        private GameObject _root;
        private TextMeshProUGUI _title;
        private TextMeshProUGUI _summary;
        private TextMeshProUGUI _modeLabel;
        private Image _modeBack;
        private Button _settings;
        private Button _mode;
        /// <summary>
        /// Counts down in unscaled seconds, and a value of zero or below makes the next Update
        /// rebuild the summary.
        /// </summary>
        private float _summaryTimer;
        private string _notice = string.Empty;
        /// <summary>
        /// A notice stays in the summary for 6 seconds after Notify is called.
        /// </summary>
        private float _noticeUntil;

        /// <summary>
        /// Stays false until the panel has been built.
        /// </summary>
        public static bool Visible => (_instance != null) && (_instance._root != null) && _instance._root.activeSelf;
        /// <summary>
        /// Still returns the last summary text while the panel is hidden.
        /// </summary>
        public static string Summary => (_instance != null) && (_instance._root != null) ? _instance._summary.text : string.Empty;
        public static Button ModeButton => _instance?._mode;
        public static Button SettingsButton => _instance?._settings;

        public static void Install(GameObject host)
        {
            if (_instance == null)
            {
                _instance = host.AddComponent<PreGamePanel>();
            }
        }

        /// <summary>
        /// Calls made before Install have no effect.
        /// </summary>
        public static void Notify(string text)
        {
            if (_instance != null)
            {
                _instance._notice = text;
                _instance._noticeUntil = Time.unscaledTime + 6f;
                // Forcing a refresh shows the notice on the next frame instead of up to a second
                // later.
                _instance._summaryTimer = 0f;
            }
        }

        public static bool ArenaSelected
        {
            get
            {
                // False when there is no lobby controller, or when its mode index differs from the
                // index found for "UcaRun".
                PreGameController controller = PreGameController.instance;
                return (controller != null)
                    && (controller.gameModeIndex == GameModeCatalog.FindGameModeIndex("UcaRun"));
            }
        }

        /// <summary>
        /// Flips the lobby between UCA and the classic run. Only the server
        /// may switch.
        /// </summary>
        public static void ToggleMode()
        {
            PreGameController controller = PreGameController.instance;
            // Clients and calls made outside a lobby return without changing anything.
            if ((controller == null) || !NetworkServer.active)
            {
                return;
            }
            string target = ArenaSelected ? "ClassicRun" : "UcaRun";
            GameModeIndex targetIndex = GameModeCatalog.FindGameModeIndex(target);
            // Leaves the lobby unchanged when the target mode is not in the catalog.
            if (targetIndex == GameModeIndex.Invalid)
            {
                return;
            }
            // The controller's index is set directly, so ArenaSelected reports the new mode right
            // away.
            controller.gameModeIndex = targetIndex;
            Console.instance.SubmitCmd(null, "gamemode " + target, false);
            Log.Info("Lobby game mode switched to " + target + " from the lobby panel.");
            if (_instance != null)
            {
                _instance._summaryTimer = 0f;
            }
        }

        private void Update()
        {
            // The panel is usable only with a lobby controller, no running Run and a local user.
            // When that stops, the panel is hidden and MatchBuilder is closed once, on the frame
            // the root goes inactive.
            bool usable = PreGameController.instance && !Run.instance
                && LocalUserManager.GetFirstLocalUser() != null;
            if (!usable)
            {
                if ((_root != null) && _root.activeSelf)
                {
                    _root.SetActive(false);
                    MatchBuilder.Close();
                }
                return;
            }
            if (_root == null)
            {
                Build();
            }
            _root.SetActive(true);
            bool server = NetworkServer.active;
            bool arena = ArenaSelected;
            // Clients see neither button, and the settings button appears only for the server
            // while the arena is selected.
            _mode.gameObject.SetActive(server);
            _settings.gameObject.SetActive(server & arena);
            _modeLabel.text = Language.GetString(arena ? "UCA_UI_MODE_ON" : "UCA_UI_MODE_OFF");
            _modeBack.color = arena
                ? new Color(0.22f, 0.42f, 0.2f, 1f)
                : new Color(0.25f, 0.25f, 0.3f, 1f);

            // With the one-second period, the host's active preset store is loaded about once a
            // second rather than every frame.
            _summaryTimer -= Time.unscaledDeltaTime;
            if (_summaryTimer <= 0f)
            {
                _summaryTimer = 1f;
                _summary.text = BuildSummary(server, arena);
            }
        }

        private string BuildSummary(bool host, bool arena)
        {
            // The notice is checked only when the summary is rebuilt, so it can stay visible up to
            // about a second past its 6-second window.
            string notice = Time.unscaledTime < _noticeUntil ? "\n<color=#e5c962>" + _notice + "</color>" : string.Empty;
            if (!arena)
            {
                return Language.GetString(host ? "UCA_UI_PANEL_OFF_HOST" : "UCA_UI_PANEL_OFF_CLIENT") + notice;
            }
            if (!host)
            {
                return Language.GetString("UCA_UI_PANEL_CLIENT") + notice;
            }
            // presetFile supplies the name passed to MatchBuilder.PresetTitle for the heading.
            SettingsStore store = HostPresetFile.LoadActiveStore(out string presetFile);
            // Arguments are passed in this order: title, starting lives, wave count, farming
            // seconds, bot count, then the bot difficulty label. The difficulty key is built from
            // the enum name in upper case, so a value named Hard looks up
            // "UCA_ENUM_BOTDIFFICULTY_HARD".
            return Language.GetStringFormatted("UCA_UI_PANEL_SUMMARY", MatchBuilder.PresetTitle(presetFile),
                    store.Get<int>(UcaSettings.General.StartingLives).ToString(CultureInfo.InvariantCulture),
                    store.Get<int>(UcaSettings.Waves.WaveCount).ToString(CultureInfo.InvariantCulture),
                    store.Get<int>(UcaSettings.Timers.FarmingSeconds).ToString(CultureInfo.InvariantCulture),
                    store.Get<int>(UcaSettings.Bots.Count).ToString(CultureInfo.InvariantCulture),
                    Language.GetString("UCA_ENUM_BOTDIFFICULTY_"
                        + store.Get<BotDifficulty>(UcaSettings.Bots.Difficulty).ToString().ToUpperInvariant()))
                + notice;
        }

        private void Build()
        {
            _root = new GameObject("UCA_PreGamePanel");
            // The root survives scene loads, which is why Update only toggles it and builds it
            // once.
            DontDestroyOnLoad(_root);
            Canvas canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A sorting order of 300 draws this overlay above screen-space canvases with a lower
            // order.
            canvas.sortingOrder = 300;
            CanvasScaler scaler = _root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // Scales from a 1920x1080 reference, with width and height weighted equally.
            scaler.matchWidthOrHeight = 0.5f;
            _root.AddComponent<GraphicRaycaster>();

            Image plate = UiKit.Image("Plate", _root.transform, new Vector2(760f, 118f),
                new Vector2(0f, 455f), UiKit.PanelDark);
            UiKit.Image("Line", plate.transform, new Vector2(760f, 3f), new Vector2(0f, -58f),
                UiKit.WithAlpha(UiKit.Gold, 0.8f));
            _title = UiKit.Text("Title", plate.transform, new Vector2(320f, 34f),
                new Vector2(-200f, 32f), 22f, FontStyles.Bold, TextAlignmentOptions.Left);
            _title.text = "ULTIMATE COMBAT ARENA";
            _title.color = UiKit.Gold;
            (Button mode, Image modeBack, TextMeshProUGUI modeLabel) = UiKit.Button("ModeToggle",
                plate.transform, new Vector2(190f, 38f), new Vector2(130f, 32f), UiKit.CardDark,
                string.Empty, 17f, ToggleMode);
            // The mode button starts with an empty label, and Update fills in the label and the
            // colour every frame.
            _mode = mode;
            _modeBack = modeBack;
            _modeLabel = modeLabel;
            // Only the Button is kept from the returned tuple; its image and label are never
            // changed afterwards.
            _settings = UiKit.Button("OpenSettings", plate.transform, new Vector2(150f, 38f),
                new Vector2(305f, 32f), new Color(0.22f, 0.3f, 0.42f, 1f), Language.GetString("UCA_UI_SETTINGS"),
                17f, MatchBuilder.Open).Item1;
            _summary = UiKit.Text("Summary", plate.transform, new Vector2(730f, 64f),
                new Vector2(0f, -18f), 16f, FontStyles.Normal, TextAlignmentOptions.Top);
            _summary.enableWordWrapping = true;
            _summary.color = UiKit.TextMuted;
        }
    }
}
