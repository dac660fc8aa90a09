/*
 * The plug-in's load path as the loader and the game drive it (GameHost.Start in the fixture):
 * config written with its defaults, language files unpacked and registered, network entry, game
 * patch, the twelve installed components and the UcaRun game mode; then the language fallback
 * the load rests on when the config folder cannot be written.
 */
using Assets.RoR2.Scripts.Platform;
using BepInEx;
using HarmonyLib;
using RoR2;
using UltimateCombatArena.Localization;
using Xunit;
using Component = UnityEngine.Component;

namespace UltimateCombatArena.Tests.Plugin;

/// <summary>
/// The GameFixture in the "Game" collection is created once and shared, so these tests check the
/// state and log left by a single load of the plug-in.
/// </summary>
[Collection("Game")]
public class LoadTests
{
    /// <summary>
    /// The load must install these as components on the plug-in's own object; they are looked up by
    /// type name.
    /// </summary>
    private static readonly string[] Components =
    {
        "ShopMenu", "DuelHud", "FarmHud", "MonsterLevelHud", "DuelSpectator", "HubBoards",
        "RosterMenu", "PreGamePanel", "MatchBuilder", "CeremonyDirector", "CeremonyHud", "FinalResultsPanel",
    };

    private readonly GameFixture game;

    public LoadTests(GameFixture game)
    {
        this.game = game;
    }

    [Fact]
    public void TheLoadWritesTheConfigRegistersTheModAndInstallsItsComponentsAndGameMode()
    {
        // The config file is written into the fixture's game folder during the load, with every
        // entry at its default.
        string config = File.ReadAllText(Path.Combine(game.Folder, "config", GameFixture.ConfigName));
        foreach (string line in new[] { "SelfTestOnLoad = False", "DevScenario = None", "QuitAfterScenario = False",
                     "TestPhantomParticipants = 0", "ChestRoulette = True", "ShopKey = B", "ReadyKey = F",
                     "SpectateKey = V", "ParticipantsMenuKey = Tab", "CeremonyMenuKey = F2" })
        {
            // Line endings are normalised and each entry is wrapped in newlines so that it matches
            // only as a whole line; for example, "\nShopKey = B\n" would not match a line "ShopKey
            // = Bx".
            Assert.Contains("\n" + line + "\n", config.Replace("\r\n", "\n"));
        }

        // The entry in the network mod list is the plug-in id and its version, separated by a
        // semicolon.
        Assert.Contains("com.pelnorio.UltimateCombatArena;0.16.1", NetworkModCompatibilityHelper.networkModList);
        Assert.True(RoR2Application.isModded);
        // The game patch is a Harmony prefix on the CurrentGameMode property getter of
        // ActivityManager, and it is found by its owner id.
        Patches patches = Harmony.GetPatchInfo(AccessTools.PropertyGetter(typeof(ActivityManager), "CurrentGameMode"));
        Assert.Contains(patches.Prefixes, p => p.owner == "com.pelnorio.UltimateCombatArena.patches");

        string[] installed = UcaPlugin.Instance.GetComponents<Component>().Select(c => c.GetType().Name).ToArray();
        Assert.All(Components, name => Assert.Contains(name, installed));
        // The registered index of UcaRun must be above 0 and must also appear in the load log line
        // below.
        int index = (int)GameModeCatalog.FindGameModeIndex("UcaRun");
        Assert.True(index > 0, "UcaRun follows the game's own mode");
        Assert.Contains($"Game mode 'UcaRun' registered (index {index})", game.LoadLog);
        // The whole load log must be free of errors and warnings, not only the lines checked
        // above.
        Assert.DoesNotContain("[Error", game.LoadLog);
        Assert.DoesNotContain("[Warning", game.LoadLog);
    }

    [Fact]
    public void TheLanguageFileIsUnpackedIntoTheConfigFolderAndItsTokensResolve()
    {
        string root = Path.Combine(game.Folder, "config", "UltimateCombatArena", "Language");
        Assert.Equal(root, LanguageRegistration.Root);
        // Exactly one language file is embedded in the DLL, and it is unpacked under
        // config/UltimateCombatArena/Language.
        Assert.Contains($"Language folder registered: {root} (1 files from the DLL).", game.LoadLog);
        using (Stream embedded = typeof(UcaPlugin).Assembly.GetManifestResourceStream("UCA.Language.en/UltimateCombatArena.txt")!)
        {
            // The unpacked file must match the embedded resource text exactly.
            Assert.Equal(new StreamReader(embedded).ReadToEnd(), File.ReadAllText(Path.Combine(root, "en", "UltimateCombatArena.txt")));
        }

        Assert.Equal("Ultimate Combat Arena", Language.GetString("UCA_MOD_NAME"));
        // The formatted token puts its argument into the text, so "Ann" becomes "Ann (Bot)".
        Assert.Equal("Ann (Bot)", Language.GetStringFormatted("UCA_BOT_NAME", "Ann"));
        Assert.Equal(" and ", Language.GetString("UCA_CER_AND"));
    }

    [Fact]
    public void WhenTheConfigFolderCannotBeWrittenTheTextsComeFromThePluginFolder()
    {
        // A plain file sits where a folder would be needed, so the language texts cannot be
        // written under this config path.
        string blocked = Path.Combine(game.Folder, "blocked");
        File.WriteAllText(blocked, "a file where the config folder should be");
        string plugin = Path.Combine(game.Folder, "plugin-copy");
        Directory.CreateDirectory(Path.Combine(plugin, "Language", "en"));
        File.WriteAllText(Path.Combine(plugin, "Language", "en", "Extra.txt"), "UCA_TEST_FALLBACK = from the plug-in folder\n");
        // The real config path is kept so the finally block can put it back.
        string configPath = Paths.ConfigPath;
        try
        {
            Paths.ConfigPath = blocked;
            string log = GameFixture.Capture(() => LanguageRegistration.Register(plugin));
            Assert.Contains("Texts could not be written to the config folder", log);
            Assert.Contains("Language folder registered: " + Path.Combine(plugin, "Language"), log);
            Assert.Equal("from the plug-in folder", Language.GetString("UCA_TEST_FALLBACK"));
        }
        finally
        {
            Paths.ConfigPath = configPath;
            // Registering again with the real config path moves the language folder back under the
            // config folder for later tests in the collection; the check after it shows the mod's
            // own tokens still resolve.
            GameFixture.Capture(() => LanguageRegistration.Register(plugin));
        }
        Assert.Equal("Ultimate Combat Arena", Language.GetString("UCA_MOD_NAME"));
    }
}
