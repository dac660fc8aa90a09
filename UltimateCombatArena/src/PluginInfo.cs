/*
 * Sets up the arena mode plugin in two stages. Awake binds every configuration entry, then
 * registers translations, networking compatibility and game patches, and subscribes to the game's
 * load event; if any of these throws, the exception is logged and the mod stays inactive while the
 * game keeps running. After the game has loaded, a coroutine waits one frame and then installs the
 * shop, HUD, spectator, roster, pre-game, ceremony and results components on the plugin's
 * GameObject. It copies configuration values into static settings and checks that the game mode is
 * registered. Finally it starts whichever self-test, catalog dump or developer scenario the
 * configuration selects.
 */
using System.Collections;
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UltimateCombatArena.Compatibility;
using UltimateCombatArena.Endgame;
using UltimateCombatArena.GameModes;
using UltimateCombatArena.Localization;
using UltimateCombatArena.Match;
using UltimateCombatArena.UI;
using ChestType = UltimateCombatArena.Core.Chests.ChestType;
using Log = UltimateCombatArena.Diagnostics.Log;
using Scenario = UltimateCombatArena.Diagnostics.DevScenario;
using UcaSettings = UltimateCombatArena.Core.Configuration.UcaSettings;

// The game scans only opted-in assemblies for [ConCommand] and [NetworkMessageHandler] methods.
[assembly: HG.Reflection.SearchableAttribute.OptIn]

namespace UltimateCombatArena
{
    /// <summary>
    /// Identity constants consumed by the BepInPlugin attribute below; Guid is the key BepInEx uses
    /// to tell plugins apart.
    /// </summary>
    internal static class PluginInfo
    {
        public const string Guid = "com.pelnorio.UltimateCombatArena";
        public const string Name = "Ultimate Combat Arena";
        public const string Version = "0.16.1";

        /// <summary>
        /// Game versions this build is known to work with.
        /// </summary>
        public static readonly string[] TestedGameBuilds = { "1.5.1" };
    }

    [BepInPlugin(PluginInfo.Guid, PluginInfo.Name, PluginInfo.Version)]
    public sealed class UcaPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Assigned first thing in Awake, so it is null until the plugin object has woken.
        /// </summary>
        public static UcaPlugin Instance { get; private set; }

        /// <summary>
        /// Bound in Awake and only read in AfterGameLoaded, through ?. with fallbacks equal to the
        /// bound defaults.
        /// </summary>
        private ConfigEntry<bool> _selfTestOnLoad;
        private ConfigEntry<string> _devScenario;
        private ConfigEntry<bool> _quitAfterScenario;
        private ConfigEntry<bool> _introRestored;
        private ConfigEntry<int> _phantoms;
        private ConfigEntry<bool> _roulette;
        private ConfigEntry<KeyCode> _shopKey;
        private ConfigEntry<KeyCode> _readyKey;
        private ConfigEntry<KeyCode> _spectateKey;
        private ConfigEntry<KeyCode> _rosterKey;
        private ConfigEntry<KeyCode> _ceremonyMenuKey;
        private ConfigEntry<bool> _ceremonyBotsAsPlayers;

        private void Awake()
        {
            // Assigned before logging or binding so other code can reach the plugin during the
            // rest of setup.
            Instance = this;
            // Must run before the first Log call below, which goes through the BepInEx logger
            // passed here.
            Log.Init(Logger);
            Log.Info($"{PluginInfo.Name} {PluginInfo.Version} loading.");

            _selfTestOnLoad = Config.Bind("Diagnostics", "SelfTestOnLoad", false,
                "Writes a catalog summary and chest drop simulations to the log once the game has loaded (developer check).");
            // The value is later compared by exact string equality, so the accepted list and the
            // checks in AfterGameLoaded must use identical spellings.
            _devScenario = Config.Bind("Diagnostics", "DevScenario", "None", new ConfigDescription(
                "Automated developer test run started from the title screen. Leave at None for normal play.",
                new AcceptableValueList<string>("None", "FarmingTest", "DuelTest", "BotTest", "MenuTest", "CeremonyTest", "CatalogDump", "MultiplayerHost", "MultiplayerClient", "MultiplayerBaselineHost", "MultiplayerBaselineClient")));
            _quitAfterScenario = Config.Bind("Diagnostics", "QuitAfterScenario", false,
                "Closes the game when the developer scenario has finished.");
            // The range lets the configuration accept only 0 through 7 extra arenas.
            _phantoms = Config.Bind("Diagnostics", "TestPhantomParticipants", 0, new ConfigDescription(
                "Developer option: extra farming arenas without a player, used to verify identical waves. Keep 0 for normal play.",
                new AcceptableValueRange<int>(0, 7)));

            _roulette = Config.Bind("Client", "ChestRoulette", true,
                "Spins a roulette reel for every option when you open a chest. Off: the options are shown at once.");
            _shopKey = Config.Bind("Client", "ShopKey", KeyCode.B,
                "Key that opens the arena shop (chests, bets) while you are in the lobby. Esc also closes it.");
            _readyKey = Config.Bind("Client", "ReadyKey", KeyCode.F,
                "0.15.0: in the lobby marks you ready (press again to cancel); when everyone is ready the lobby ends early. Works with the shop open or closed. Replaces the ready button of the shop.");
            _spectateKey = Config.Bind("Client", "SpectateKey", KeyCode.V,
                "During a duel you are not in: watch duelist A, then B, then your own camera again.");
            _rosterKey = Config.Bind("Client", "ParticipantsMenuKey", KeyCode.Tab,
                "Opens the list of match participants (survivor, lives, gold, reroll tokens, items) at any moment of the match; press again or Esc to close. While the mode runs the game's own TAB scoreboard is switched off. (0.13.0: replaces ParticipantsKey, which defaulted to P.)");
            _ceremonyMenuKey = Config.Bind("Client", "CeremonyMenuKey", KeyCode.F2,
                "0.14.0: opens the final results during the celebration (and reopens them after closing). The host's buttons are in it.");
            _ceremonyBotsAsPlayers = Config.Bind("Diagnostics", "CeremonyBotsAsPlayers", false,
                "Developer option for the ceremony check (CeremonyTest): bots are treated as real players in the Dungeon of Champions. Keep false: in normal play bots never receive trophies, places or the cage.");
            // Internal flag handed to IntroSkipper as the entry itself, so it can be written back
            // once the restore has happened.
            _introRestored = Config.Bind("Internal", "IntroRestored", false,
                "Set by the mod after it switched the game's 'Skip Startup Intro' option back off once (0.13.0: the intro plays again; versions up to 0.12.0 switched it on with Client.SkipIntro). The option is the game's own again: change it in the game's settings.");

            try
            {
                // Translations load from the folder holding this plugin's assembly; if that
                // directory cannot be determined, the shared plugin path is used.
                LanguageRegistration.Register(Path.GetDirectoryName(Info.Location) ?? Paths.PluginPath);
                UltimateCombatArena.Networking.NetworkCompatibility.Register();
                GamePatches.Apply();
                Log.Info($"Settings schema: {UcaSettings.Schema.All.Count} settings registered.");
                // Setup that needs the game's catalogs is deferred to this event; if any earlier
                // step throws, this subscription never happens and nothing below runs.
                RoR2.RoR2Application.onLoad += OnGameLoaded;
            }
            catch (System.Exception ex)
            {
                // The mod stays inactive but the game keeps running.
                Log.Error("Initialization failed, the mod stays inactive: " + ex);
            }
        }

        private void OnGameLoaded()
        {
            // The event handler cannot yield, so it starts a coroutine to get the one-frame delay.
            StartCoroutine(AfterGameLoaded());
        }

        private IEnumerator AfterGameLoaded()
        {
            // Wait one frame before setting up.
            yield return null;
            GameEnvironment.Inspect();
            Diagnostics.ConCommandCheck.Verify();
            UcaRunPrefabFactory.Register();
            // Set before the installs so the match controller already has the phantom count when
            // its users are created.
            UcaMatchController.PhantomParticipants = _phantoms?.Value ?? 0;
            ChestOpening.Enabled = _roulette?.Value ?? true;
            // Key values are read once here and passed by value; changing the configuration later
            // does not reach these components.
            ShopMenu.Install(gameObject, _shopKey?.Value ?? KeyCode.B, _readyKey?.Value ?? KeyCode.F);
            DuelHud.Install(gameObject);
            FarmHud.Install(gameObject);
            MonsterLevelHud.Install(gameObject);
            DuelSpectator.Install(gameObject, _spectateKey?.Value ?? KeyCode.V);
            HubBoards.Install(gameObject);
            RosterMenu.Install(gameObject, _rosterKey?.Value ?? KeyCode.Tab);
            PreGamePanel.Install(gameObject);
            MatchBuilder.Install(gameObject);
            // Set just before the ceremony components are installed, which follow on the next
            // lines.
            UcaMatchController.DevBotsCountAsPlayers = _ceremonyBotsAsPlayers?.Value ?? false;
            CeremonyDirector.Install(gameObject);
            CeremonyHud.Install(gameObject);
            FinalResultsPanel.Install(gameObject, _ceremonyMenuKey?.Value ?? KeyCode.F2);
            if (_introRestored != null)
            {
                IntroSkipper.RestoreOnce(_introRestored);
            }

            // A negative index counts as missing, which means the mode was not added to the
            // catalog during registration.
            int index = (int)RoR2.GameModeCatalog.FindGameModeIndex("UcaRun");
            if (index >= 0)
            {
                Log.Info($"Game mode '{"UcaRun"}' registered (index {index}). Select it with the console command: gamemode {"UcaRun"}");
            }
            else
            {
                Log.Error("Game mode 'UcaRun' is not in the GameModeCatalog.");
            }

            if (_selfTestOnLoad?.Value ?? false)
            {
                RunSelfTest();
            }

            if (_devScenario?.Value == "CatalogDump")
            {
                // Runs as its own coroutine and is independent of the scenario branches below,
                // which never match CatalogDump.
                StartCoroutine(Diagnostics.CatalogDump.Run(_quitAfterScenario?.Value ?? false));
            }

            // The five single-player scenarios map onto Attach's flags: FarmingTest sets none of
            // them, so it is the plain run; for example DuelTest sets only the first flag, while
            // role stays None and baseline stays false.
            if (_devScenario?.Value == "FarmingTest" || _devScenario?.Value == "DuelTest" || _devScenario?.Value == "BotTest" || _devScenario?.Value == "MenuTest" || _devScenario?.Value == "CeremonyTest")
            {
                Scenario.Attach(gameObject, _quitAfterScenario?.Value ?? false, _devScenario.Value == "DuelTest", _devScenario.Value == "BotTest", _devScenario.Value == "MenuTest", Scenario.MultiplayerRole.None, false, _devScenario.Value == "CeremonyTest");
            }

            // Multiplayer roles are derived from the name: MultiplayerBaselineHost gives baseline
            // true and role Host, while MultiplayerHost gives baseline false and the same role.
            string roleName = _devScenario?.Value ?? "None";
            bool baseline = roleName.StartsWith("MultiplayerBaseline", System.StringComparison.Ordinal);
            if (roleName == "MultiplayerHost" || roleName == "MultiplayerBaselineHost")
            {
                // Host and client each install their own test helper first, then attach the
                // scenario with their role and the baseline flag.
                Diagnostics.LocalMultiplayerTest.InstallHost();
                Scenario.Attach(gameObject, _quitAfterScenario?.Value ?? false, false, false, false, Scenario.MultiplayerRole.Host, baseline, false);
            }
            else if (roleName == "MultiplayerClient" || roleName == "MultiplayerBaselineClient")
            {
                Diagnostics.LocalMultiplayerTest.InstallClient();
                Scenario.Attach(gameObject, _quitAfterScenario?.Value ?? false, false, false, false, Scenario.MultiplayerRole.Client, baseline, false);
            }
        }

        /// <summary>
        /// Logs version, drop catalog and per-chest simulations; any exception is logged rather
        /// than thrown, so a failing check never stops the game's load.
        /// </summary>
        private static void RunSelfTest()
        {
            try
            {
                Log.Info("[SelfTest] " + UltimateCombatArena.Diagnostics.Reports.Version());
                Log.Info("[SelfTest] Drop catalog:\n" + UltimateCombatArena.Diagnostics.Reports.Catalog(false));
                // Enum.GetValues covers every ChestType, so a newly added chest type is simulated
                // without changes here.
                foreach (ChestType type in System.Enum.GetValues(typeof(ChestType)))
                {
                    // Each chest type uses the same 20000 draws and seed 12345, so every run
                    // produces directly comparable reports.
                    Log.Info("[SelfTest] " + UltimateCombatArena.Diagnostics.Reports.ChestSimulation(type, 20000, 12345ul));
                }
                Log.Info("[SelfTest] finished.");
            }
            catch (System.Exception ex)
            {
                Log.Error("[SelfTest] failed: " + ex);
            }
        }
    }
}
