/*
 * Shows the arena's monster level in place of the game's ambient level display while the arena
 * mode is active and client match state is available. Each LateUpdate rescans for
 * AmbientLevelDisplay components on a timer and rebuilds the wave generation settings when the
 * settings revision changes. It then derives the shown level from the current phase and round,
 * disables each display and writes its own text into it. On any frame where those conditions fail,
 * Restore hands the disabled displays back with the native text and resets the shown level.
 */
using System.Collections.Generic;
using System.Globalization;
using RoR2;
using RoR2.UI;
using TMPro;
using UltimateCombatArena.Core.Waves;
using UltimateCombatArena.GameModes;
using UltimateCombatArena.Networking;
using UnityEngine;

namespace UltimateCombatArena.UI
{
    /// <summary>
    /// Replaces the native ambient level in the HUD with the monster level
    /// of the current UCA round. After the level rises, the increase is
    /// shown next to the new value for a while.
    /// </summary>
    internal sealed class MonsterLevelHud : MonoBehaviour
    {
        /// <summary>
        /// Displays are looked up at most every half second, so HUD displays created later are
        /// picked up without calling FindObjectsOfType every frame.
        /// </summary>
        private const float RescanSeconds = 0.5f;
        /// <summary>
        /// Counted in unscaled time, so the rise marker keeps expiring even when the game's time
        /// scale changes.
        /// </summary>
        private const float RiseShownSeconds = 45f;

        private static MonsterLevelHud _instance;

        private float _nextScan;
        /// <summary>
        /// Besides meaning nothing is shown, -1 keeps the first computed level from being flagged
        /// as a rise, because a rise needs a previous level above zero.
        /// </summary>
        private int _shownLevel = -1;
        private int _rise;
        private float _riseUntil;
        /// <summary>
        /// Any revision other than int.MinValue forces the generation settings to be rebuilt on the
        /// first active frame.
        /// </summary>
        private int _settingsRevision = int.MinValue;
        private WaveGenerationSettings _generation = new WaveGenerationSettings();
        /// <summary>
        /// Only displays recorded here are re-enabled by Restore.
        /// </summary>
        private readonly List<AmbientLevelDisplay> _overridden = new List<AmbientLevelDisplay>();
        private AmbientLevelDisplay[] _displays = new AmbientLevelDisplay[0];

        /// <summary>The level currently on display; -1 in a normal run.</summary>
        public static int Level => _instance != null ? _instance._shownLevel : -1;

        /// <summary>
        /// Text of the first overridden display, or an empty string when nothing is overridden or
        /// that display or its text object is gone.
        /// </summary>
        public static string Text
        {
            get
            {
                if (_instance != null && _instance._overridden.Count > 0
                    && _instance._overridden[0] != null && _instance._overridden[0].text)
                {
                    return _instance._overridden[0].text.text;
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Only the first call adds a component, and later calls are ignored while that instance
        /// exists.
        /// </summary>
        public static void Install(GameObject host)
        {
            if (_instance == null)
            {
                _instance = host.AddComponent<MonsterLevelHud>();
            }
        }

        private void LateUpdate()
        {
            if (!UcaMode.IsActive || (Run.instance == null) || !ClientMatchState.HasState)
            {
                Restore();
                return;
            }
            // _nextScan starts at zero, so the first active frame scans immediately.
            if (Time.unscaledTime >= _nextScan)
            {
                _nextScan = Time.unscaledTime + RescanSeconds;
                _displays = FindObjectsOfType<AmbientLevelDisplay>();
            }

            if (_settingsRevision != ClientMatchState.SettingsRevision)
            {
                _settingsRevision = ClientMatchState.SettingsRevision;
                _generation = WaveGenerationSettings.FromSettings(ClientSettings.Store);
            }

            int shown = WavePlanGenerator.ShownMonsterLevel(
                _generation, ClientMatchState.Phase, ClientMatchState.Round);
            if (shown != _shownLevel)
            {
                // For example, going from level 5 to level 7 stores a rise of 2 for 45 seconds,
                // while the first level after -1 sets no new rise.
                if ((_shownLevel > 0) && (shown > _shownLevel))
                {
                    _rise = shown - _shownLevel;
                    _riseUntil = Time.unscaledTime + RiseShownSeconds;
                }
                _shownLevel = shown;
            }

            string value = shown.ToString(CultureInfo.InvariantCulture);
            string text = (_rise > 0) && (Time.unscaledTime < _riseUntil)
                ? Language.GetStringFormatted("UCA_HUD_MONSTER_LEVEL_RISE", value,
                    _rise.ToString(CultureInfo.InvariantCulture))
                : Language.GetStringFormatted("UCA_HUD_MONSTER_LEVEL", value);
            foreach (AmbientLevelDisplay display in _displays)
            {
                if (display && display.text)
                {
                    // Disabling the display stops it from writing over this text, and each display
                    // is recorded only once.
                    if (display.enabled)
                    {
                        display.enabled = false;
                        if (!_overridden.Contains(display))
                        {
                            _overridden.Add(display);
                        }
                    }
                    // Assigning only on change avoids rebuilding the text mesh every frame.
                    if (display.text.text != text)
                    {
                        display.text.text = text;
                    }
                }
            }
        }

        private void Restore()
        {
            // Resetting here means re-entering the arena starts again from -1, so no rise is
            // flagged for the first level.
            _shownLevel = -1;
            _rise = 0;
            if (_overridden.Count == 0)
            {
                return;
            }
            // Falls back to "-" when no run exists.
            string value = Run.instance ? Run.instance.ambientLevelFloor
                .ToString(CultureInfo.InvariantCulture) : "-";
            foreach (AmbientLevelDisplay display in _overridden)
            {
                if (display)
                {
                    display.enabled = true;
                    if (display.text)
                    {
                        display.text.text = Language.GetStringFormatted(
                            "AMBIENT_LEVEL_DISPLAY_FORMAT", value);
                    }
                }
            }
            _overridden.Clear();
            // With the cache empty, nothing is overwritten after reactivation until the next scan,
            // which is at most half a second away.
            _displays = new AmbientLevelDisplay[0];
        }
    }
}
