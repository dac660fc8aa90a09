/*
 * Each frame the component decides whether the local player may watch the duel or the farm round,
 * tracks a watch index and, for the farm, a roster of farming participant ids, and resolves the
 * chosen network id to a live object stored in Target. A Harmony postfix on the run camera
 * manager's Update then points every local camera rig at Target, so Target is the only state the
 * camera path reads. Duel spectating takes precedence: whenever it applies, all farm state is
 * cleared. A one-line hint banner, built on first use, names who is watched and which key cycles.
 */
#nullable disable

using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using RoR2;
using TMPro;
using UltimateCombatArena.Core.Match;
using UltimateCombatArena.GameModes;
using UltimateCombatArena.Networking;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace UltimateCombatArena.UI
{
    // Lets a player who is not fighting watch either duellist during the duel, or a farming
    // player during the farm round. The camera follows the chosen body through a postfix on the
    // run camera manager.
    internal sealed class DuelSpectator : MonoBehaviour
    {
        /// <summary>
        /// The single component created by Install; the static members forward to it, so Cycle does
        /// nothing before Install has run.
        /// </summary>
        private static DuelSpectator _instance;
        private static Harmony _harmony;
        /// <summary>
        /// Non-null only while the postfix is applied; it stops InstallCameraPatch from patching
        /// twice and tells RemoveCameraPatch what to unpatch.
        /// </summary>
        private static MethodInfo _patched;

        private KeyCode _key = KeyCode.V;
        private GameObject _root;
        private TextMeshProUGUI _text;

        /// <summary>
        /// Participant ids of other players who are farming and have a body, in board order; the
        /// farm watch index is one-based into this list.
        /// </summary>
        private readonly List<int> _farmTargets = new List<int>();

        // The farm targets as of the previous refresh, so the watched farmer can be kept across
        // changes to the roster.
        private readonly List<int> _previousFarmTargets = new List<int>();

        /// <summary>
        /// 0 means free look; in the duel 1 and 2 pick duellist A and B, and in the farm it is
        /// WatchingFarmer's one-based roster position, or 0 when that farmer is no longer listed
        /// (IndexOf returns -1, plus 1).
        /// </summary>
        public static int Watching { get; private set; }

        // The participant id of the farmer being watched, if any.
        public static int? WatchingFarmer { get; private set; }

        /// <summary>
        /// Zero before Install has run.
        /// </summary>
        public static int FarmTargets => _instance != null ? _instance._farmTargets.Count : 0;
        /// <summary>
        /// The object the camera postfix forces onto each local rig; while it is null the camera is
        /// left alone.
        /// </summary>
        public static GameObject Target { get; private set; }

        public static void Install(GameObject host, KeyCode key)
        {
            // Later calls keep the first component and its key, ignoring the new host and key.
            if (_instance == null)
            {
                _instance = host.AddComponent<DuelSpectator>();
                _instance._key = key;
            }
        }

        // Steps to the next spectate target, as the key does.
        public static void Cycle() { _instance?.Next(); }

        public static void InstallCameraPatch()
        {
            if (_patched != null) return;
            try
            {
                // The Harmony instance is kept across install and remove, so Unpatch can target
                // postfixes under its own id.
                _harmony ??= new Harmony("com.pelnorio.UltimateCombatArena.spectate");
                _patched = AccessTools.Method(typeof(RunCameraManager), "Update");
                _harmony.Patch(_patched, postfix: new HarmonyMethod(typeof(DuelSpectator), nameof(CameraPostfix)));
            }
            catch (System.Exception e)
            {
                // Cleared so a later call can try the patch again.
                _patched = null;
                Diagnostics.Log.Warning("Spectator camera patch failed, spectating is unavailable: " + e.Message);
            }
        }

        public static void RemoveCameraPatch()
        {
            // Unpatches only postfixes owned by this Harmony id, leaving any other patches on the
            // method in place, then resets the watch state so nothing is followed if the patch is
            // reinstalled.
            if (_patched != null && _harmony != null) _harmony.Unpatch(_patched, HarmonyPatchType.Postfix, _harmony.Id);
            _patched = null;
            Watching = 0;
            WatchingFarmer = null;
            Target = null;
        }

        private static void CameraPostfix()
        {
            // The null check catches a missing reference and the bool check catches a destroyed
            // Unity object.
            if (Target == null || !Target) return;
            foreach (var rig in CameraRigController.readOnlyInstancesList)
            {
                // Runs after every RunCameraManager.Update, so it overrides the target that update
                // chose, and only for rigs viewed by a local user.
                if (rig && rig.localUserViewer != null) rig.nextTarget = Target;
            }
        }

        // During the duel, for anyone not fighting in it.
        private static bool CanSpectate(DuelStateMessage duel)
            => duel != null && UcaMode.IsActive
                && (ClientMatchState.Phase == MatchPhase.DuelActive || ClientMatchState.Phase == MatchPhase.DuelCountdown)
                && ClientMatchState.LocalParticipantId != duel.IdA
                && ClientMatchState.LocalParticipantId != duel.IdB;

        // The farm round, when the local player's own activity allows watching others.
        private static bool CanWatchFarm(out LiveBoardMessage board)
        {
            // The board must describe the current farm round; a board left over from an earlier
            // round fails the Round comparison.
            board = ClientLiveBoard.Latest;
            if (board == null || !UcaMode.IsActive
                              || ClientMatchState.Phase != MatchPhase.Farming
                              || board.Phase != (int)MatchPhase.Farming
                              || board.Round != ClientMatchState.Round)
                return false;
            // The local entry is found by participant id, then by body; if neither matches, a null
            // activity is passed and LiveActivityRules decides.
            var self = ClientLiveBoard.Find(ClientMatchState.LocalParticipantId) ?? FindByLocalBody(board);
            return LiveActivityRules.CanWatchFarm(MatchPhase.Farming,
                self == null ? (ParticipantActivity?)null : (ParticipantActivity)self.Activity);
        }

        // Falls back to the network id of the local body when the participant id finds no entry.
        private static LiveEntry FindByLocalBody(LiveBoardMessage board)
        {
            var body = LocalUserManager.GetFirstLocalUser()?.cachedBody;
            var identity = body != null && body ? body.GetComponent<NetworkIdentity>() : null;
            // 0 stands for no body, so a missing user, body or identity returns no entry instead
            // of matching entries whose Body is 0.
            var netId = identity != null && identity ? identity.netId.Value : 0u;
            return netId != 0u ? board.Entries.Find(e => e.Body == netId) : null;
        }

        private void Update()
        {
            var duel = ClientDuelState.Duel;
            if (CanSpectate(duel))
            {
                // Clearing the farm roster here keeps a stale farmer from being carried into a
                // later farm round.
                ClearFarm();
                // The key is ignored while the shop menu is open.
                if (Input.GetKeyDown(_key) && !ShopMenu.IsOpen) Next();
                // Example: Watching 2 resolves BodyB; Target stays null only when neither
                // duellist's body resolves.
                Target = Watching == 0 ? null : Resolve(Watching == 1 ? duel.BodyA : duel.BodyB);
                // If the watched body is gone, follow the other duellist instead.
                if (Watching != 0 && Target == null)
                    Target = Resolve(Watching == 1 ? duel.BodyB : duel.BodyA);
                // A null board selects the duel wording in UpdateBanner.
                UpdateBanner(duel.NameA, duel.NameB, null, null);
            }
            else if (CanWatchFarm(out var board))
            {
                // Refreshing before the key read keeps each press pointed at the present roster.
                RefreshFarmTargets(board);
                if (Input.GetKeyDown(_key) && !ShopMenu.IsOpen) Next();
                // The farmer is looked up again by id, so the followed body and the banner's wave
                // and health come from the latest board entry.
                var farmer = WatchingFarmer.HasValue
                    ? ClientLiveBoard.Find(WatchingFarmer.Value) : null;
                Target = farmer != null ? Resolve(farmer.Body) : null;
                // Example: roster [7, 12, 15] with WatchingFarmer 12 gives Watching 2.
                Watching = WatchingFarmer.HasValue ? _farmTargets.IndexOf(WatchingFarmer.Value) + 1 : 0;
                UpdateBanner(null, null, board, farmer);
            }
            else
            {
                // Outside both modes everything resets, so the camera postfix stops overriding the
                // rigs and the hint disappears.
                Watching = 0;
                ClearFarm();
                Target = null;
                HideBanner();
            }
        }

        private void ClearFarm()
        {
            WatchingFarmer = null;
            _farmTargets.Clear();
            _previousFarmTargets.Clear();
        }

        private void RefreshFarmTargets(LiveBoardMessage board)
        {
            // The old roster is copied before the rebuild so SpectateCycle.Keep can compare the
            // two.
            _previousFarmTargets.Clear();
            _previousFarmTargets.AddRange(_farmTargets);
            _farmTargets.Clear();
            foreach (var entry in board.Entries)
            {
                // Skips entries without a body (Body 0) and the local player's own entry.
                if (entry.Activity == (int)ParticipantActivity.Farming && entry.Body != 0
                    && entry.Id != ClientMatchState.LocalParticipantId)
                    _farmTargets.Add(entry.Id);
            }

            // The result replaces WatchingFarmer outright and may be null.
            WatchingFarmer = SpectateCycle.Keep(_farmTargets, WatchingFarmer, _previousFarmTargets);
        }

        private void Next()
        {
            // Duel: free look, then each duellist in turn.
            if (CanSpectate(ClientDuelState.Duel))
            {
                Watching = (Watching + 1) % 3;
                return;
            }

            // Farm: refresh first so the step is taken over the present roster.
            if (CanWatchFarm(out var board))
            {
                RefreshFarmTargets(board);
                WatchingFarmer = SpectateCycle.Next(_farmTargets, WatchingFarmer);
                // Same index derivation as in Update, so the banner matches straight after a key
                // press.
                Watching = WatchingFarmer.HasValue ? _farmTargets.IndexOf(WatchingFarmer.Value) + 1 : 0;
            }
        }

        private static GameObject Resolve(uint netId)
        {
            // 0 is the no-body marker and is never looked up.
            if (netId == 0) return null;
            var o = ClientScene.FindLocalObject(new NetworkInstanceId(netId));
            // FindLocalObject can hand back destroyed instances too.
            if (!o) return null;
            return o;
        }

        private void HideBanner()
        {
            if (_root != null && _root.activeSelf) _root.SetActive(false);
        }

        private void UpdateBanner(string nameA, string nameB, LiveBoardMessage board, LiveEntry farmer)
        {
            // Farm mode with nobody to watch: no hint.
            if (board != null && _farmTargets.Count == 0)
            {
                HideBanner();
                return;
            }

            // Built once on first show, kept across scene loads, and afterwards only toggled.
            if (_root == null)
            {
                _root = new GameObject("UCA_SpectateHint");
                Object.DontDestroyOnLoad(_root);
                var canvas = _root.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // Sorting order 320 draws the hint above the farm HUD, whose canvas uses 300.
                canvas.sortingOrder = 320;
                var scaler = _root.AddComponent<CanvasScaler>();
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                scaler.referenceResolution = new Vector2(1920f, 1080f);
                // Scales from a 1920 by 1080 layout, weighting width and height equally.
                scaler.matchWidthOrHeight = 0.5f;

                var plate = UiKit.Image("Plate", _root.transform, new Vector2(900f, 40f), new Vector2(0f, 370f),
                    new Color(0.03f, 0.035f, 0.045f, 0.80f));
                _text = UiKit.Text("Text", plate.transform, new Vector2(880f, 36f), Vector2.zero, 20f);
            }

            _root.SetActive(true);
            // The hint shows the KeyCode enum name of the configured key.
            var key = _key.ToString();
            if (board != null)
            {
                // Counts, waves and health are formatted with the invariant culture, so the digits
                // do not depend on the player's locale.
                _text.text = farmer == null
                    ? Language.GetStringFormatted("UCA_SPECTATE_FARM_HINT", key, _farmTargets.Count.ToString(CultureInfo.InvariantCulture))
                    : Language.GetStringFormatted("UCA_SPECTATE_FARM_WATCHING", farmer.Name,
                        farmer.Wave.ToString(CultureInfo.InvariantCulture), farmer.Waves.ToString(CultureInfo.InvariantCulture),
                        farmer.Health.ToString(CultureInfo.InvariantCulture), key);
                return;
            }
            // who is empty in free look and falls back to empty when the duellist's name is null.
            var who = Watching == 1 ? nameA : Watching == 2 ? nameB : string.Empty;
            _text.text = Watching == 0
                ? Language.GetStringFormatted("UCA_SPECTATE_HINT", key)
                : Language.GetStringFormatted("UCA_SPECTATE_WATCHING", who ?? string.Empty, key);
        }
    }
}
