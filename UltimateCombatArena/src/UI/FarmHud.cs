/*
 * Each frame the HUD checks that the farm phase is active and a farm status has arrived, building
 * its canvas on first need and hiding it otherwise. The round timer and next-wave countdown run
 * down locally from the last received values using unscaled time, so they keep ticking between
 * network updates. The sub line picks one message from the farm State code, falling back to
 * wave-timing messages, and a gold bar's width tracks the waves reached. Visible, Text and SubText
 * expose what is on screen.
 */
#nullable disable

using RoR2;
using TMPro;
using UltimateCombatArena.Core.Match;
using UltimateCombatArena.GameModes;
using UltimateCombatArena.Networking;
using UnityEngine;
using UnityEngine.UI;

namespace UltimateCombatArena.UI
{
    // On-screen status for the farm round: round timer, wave progress, monster level and the
    // local player's state.
    internal sealed class FarmHud : MonoBehaviour
    {
        private static FarmHud _instance;
        private GameObject _root;
        private TextMeshProUGUI _main;
        private TextMeshProUGUI _sub;
        private Image _waveBar;

        // What the player currently reads; empty until the HUD has been built.
        public static bool Visible => _instance != null && _instance._root != null && _instance._root.activeSelf;
        /// <summary>
        /// _main and _sub exist only after Build, which always runs before _root is non-null, so
        /// the _root check guards both.
        /// </summary>
        public static string Text => _instance != null && _instance._root != null ? _instance._main.text : string.Empty;
        public static string SubText => _instance != null && _instance._root != null ? _instance._sub.text : string.Empty;

        public static void Install(GameObject host)
        {
            // Repeated calls keep the first component.
            if (_instance == null) _instance = host.AddComponent<FarmHud>();
        }

        private void Update()
        {
            var farm = ClientDuelState.Farm;
            // Shown only during the farm phase, once a farm status has arrived.
            var inFarm = UcaMode.IsActive && ClientMatchState.Phase == MatchPhase.Farming && farm != null;
            if (!inFarm)
            {
                // Hidden rather than destroyed, so the next farm round reuses the same objects.
                if (_root != null && _root.activeSelf) _root.SetActive(false);
                return;
            }

            if (_root == null) Build();
            _root.SetActive(true);

            // Counts down locally from the remaining time last received.
            var shown = Mathf.CeilToInt(Mathf.Max(0f, ClientMatchState.Remaining - (Time.unscaledTime - ClientMatchState.ReceivedAt)));
            // The monster level falls back to 1 while MonsterLevelHud reports 0 or less.
            _main.text = Language.GetStringFormatted("UCA_FARM_HUD",
                ClientMatchState.Round,
                $"{shown / 60}:{shown % 60:00}",
                farm.Wave,
                farm.Waves,
                farm.Remaining,
                MonsterLevelHud.Level > 0 ? MonsterLevelHud.Level : 1);

            // Live countdown off the local clock since the farm status arrived.
            var nextWaveIn = farm.NextWaveIn - (Time.unscaledTime - ClientDuelState.FarmReceivedAt);
            // Rounded up, so 0.2 seconds left still reads 1 and 0 appears only once the time has
            // run out.
            var countdown = Mathf.CeilToInt(Mathf.Max(0f, nextWaveIn)
                ).ToString(System.Globalization.CultureInfo.InvariantCulture);
            // States are tested in the order 2, 3, 4, 1; any other value falls through to wave
            // timing, where a raw NextWaveIn below 0 means no further wave, reading cleared when
            // Remaining is 0 and last wave otherwise.
            _sub.text = farm.State == 2
                ? (farm.CompensationGold > 0 || farm.CompensationXp > 0
                    ? Language.GetStringFormatted("UCA_FARM_OUT_COMPENSATION", farm.LivesLost, farm.CompensationGold, farm.CompensationXp)
                    : Language.GetStringFormatted("UCA_FARM_OUT", farm.LivesLost))
                : farm.State == 3
                    ? Language.GetString("UCA_FARM_SPECTATOR")
                : farm.State == 4
                    ? (farm.Bonus > 0
                        ? Language.GetStringFormatted("UCA_FARM_DONE_FIRST", farm.Bonus)
                        : Language.GetString("UCA_FARM_DONE"))
                : farm.State == 1
                    ? (farm.Bonus > 0
                        ? Language.GetStringFormatted("UCA_FARM_ALL_CLEARED_FIRST", farm.Bonus)
                        : Language.GetString("UCA_FARM_ALL_CLEARED"))
                : farm.NextWaveIn < 0 ? Language.GetString(farm.Remaining == 0
                    ? "UCA_FARM_CLEARED" : "UCA_FARM_LAST_WAVE")
                : farm.BeforeFirstWave ? Language.GetStringFormatted("UCA_FARM_FIRST_WAVE", countdown)
                : farm.PerArena ? Language.GetStringFormatted("UCA_FARM_NEXT_WAVE_EARLY", countdown)
                : Language.GetStringFormatted("UCA_FARM_NEXT_WAVE", countdown);

            // Progress through the waves; empty when there are none.
            var progress = farm.Waves > 0 ? Mathf.Clamp01(farm.Wave / (float)farm.Waves) : 0f;
            // Example: wave 3 of 8 gives 0.375, a fill 307.5 wide on the 820-wide track.
            _waveBar.rectTransform.sizeDelta = new Vector2(820f * progress, 3f);
        }

        private void Build()
        {
            _root = new GameObject("UCA_FarmHud");
            Object.DontDestroyOnLoad(_root);
            var canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Order 300 keeps this panel under the spectate hint's canvas at 320.
            canvas.sortingOrder = 300;
            var scaler = _root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;

            var plate = UiKit.Image("Plate", _root.transform, new Vector2(820f, 70f), new Vector2(0f, 470f),
                new Color(0.03f, 0.035f, 0.045f, 0.82f));
            // The wave track: a faint bar with a gold fill showing how far the waves have come.
            UiKit.Image("Track", plate.transform, new Vector2(820f, 3f), new Vector2(0f, -34f),
                new Color(1f, 1f, 1f, 0.08f));
            // Starts at zero width; -410 is half the 820-wide track, so once the pivot is moved
            // left the fill begins at the track's left end.
            _waveBar = UiKit.Image("Waves", plate.transform, new Vector2(0f, 3f), new Vector2(-410f, -34f), UiKit.Gold);
            // Anchored at the left edge of the track, growing rightwards with width.
            _waveBar.rectTransform.pivot = new Vector2(0f, 0.5f);
            _main = UiKit.Text("Main", plate.transform, new Vector2(800f, 34f), new Vector2(0f, 12f), 24f, FontStyles.Bold);
            _sub = UiKit.Text("Sub", plate.transform, new Vector2(800f, 24f), new Vector2(0f, -16f), 17f);
            // The muted colour sets the status line apart from the bold main line.
            _sub.color = UiKit.TextMuted;
        }
    }
}
