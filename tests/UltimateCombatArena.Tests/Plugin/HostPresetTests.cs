/*
 * The host's preset file (HostPresetFile) as its callers use it: the match builder opens and
 * saves it, the pre-game panel reads it back, the match controller applies it to its settings.
 * Then the rules it rests on: a broken file is refused with its message and leaves the defaults,
 * unknown keys and bad values are skipped with a warning, and the example file applies as written.
 */
using UltimateCombatArena.Core.Configuration;
using UltimateCombatArena.Match;
using UltimateCombatArena.UI;
using Xunit;

namespace UltimateCombatArena.Tests.Plugin;

/// <summary>
/// Tests in the "Game" collection share the one running game and are not run in parallel with each
/// other, so only one test at a time touches the active preset file.
/// </summary>
[Collection("Game")]
public sealed class HostPresetTests : IDisposable
{
    /// <summary>
    /// Read from a fresh default store once, so the refused-file cases can check that the store
    /// went back to the default and did not keep the 9 set before loading.
    /// </summary>
    private static readonly int DefaultLives = UcaSettings.CreateDefaultStore().Get(UcaSettings.General.StartingLives);

    /// <summary>
    /// Runs after every test and removes any saved active preset so it cannot reach the next test;
    /// File.Delete does nothing when the file is absent.
    /// </summary>
    public void Dispose() => File.Delete(HostPresetFile.ActivePath);

    [Fact]
    public void TheBuilderSavesThePresetAndTheMatchReadsItBackAndAppliesIt()
    {
        MatchBuilder.Open();
        Assert.True(MatchBuilder.IsOpen);
        MatchBuilder.Editing.Set(UcaSettings.General.StartingLives, 7);
        // Only StartingLives differs from its default here, which is why the save message counts 1
        // changed value.
        string saved = GameFixture.Capture(MatchBuilder.SaveAndClose);
        Assert.Contains("Match settings saved as the active preset 'Balanced Arena' (1 changed values).", saved);
        Assert.False(MatchBuilder.IsOpen);
        // The saved file holds the changed value as a key=value line under its dotted setting key.
        Assert.Contains("general.startingLives=7", File.ReadAllText(HostPresetFile.ActivePath));

        SettingsStore read = HostPresetFile.LoadActiveStore(out string name);
        Assert.Equal("Balanced Arena", name);
        Assert.Equal(7, read.Get(UcaSettings.General.StartingLives));

        SettingsStore live = UcaSettings.CreateDefaultStore();
        // LoadInto applies the file onto a store that starts at the defaults, so "1 values"
        // matches the single changed line written above.
        string log = GameFixture.Capture(() => HostPresetFile.LoadInto(live));
        Assert.Contains("Match preset 'Balanced Arena' applied: 1 values.", log);
        Assert.Equal(7, live.Get(UcaSettings.General.StartingLives));
    }

    [Theory]
    [InlineData("lives=4\n", "[Error:Ultimate Combat Arena] Match preset file could not be read, default settings are used: Not a preset: missing @format line.")]
    [InlineData("@format=99\n@name=Future\n", "[Error:Ultimate Combat Arena] Match preset file could not be read, default settings are used: Preset format 99 is newer than supported")]
    [InlineData("@format=3\n@name=Mixed\ngeneral.startingLives=4\nno.such=1\neconomy.startingGold=lots\n",
        "[Warning:Ultimate Combat Arena] Preset: unknown setting 'no.such' ignored.|[Warning:Ultimate Combat Arena] Preset: Invalid value 'lots' for 'economy.startingGold' (Int32).", 4)]
    public void ABrokenPresetIsRefusedWithItsMessageAndBadEntriesAreSkipped(string text, string messages, int lives = -1)
    {
        File.WriteAllText(HostPresetFile.ActivePath, text);
        SettingsStore live = UcaSettings.CreateDefaultStore();
        // Lives is set to 9 before loading, so a refused file is shown to reset the store: cases
        // one and two expect DefaultLives rather than 9, and case three expects the file's 4.
        live.Set(UcaSettings.General.StartingLives, 9);
        string log = GameFixture.Capture(() => HostPresetFile.LoadInto(live));
        // The expected messages are joined with '|', and each part must appear somewhere in the
        // log.
        Assert.All(messages.Split('|'), message => Assert.Contains(message, log));
        Assert.Equal(lives < 0 ? DefaultLives : lives, live.Get(UcaSettings.General.StartingLives));

        // Only a refused file makes LoadActiveStore log the read warning. The mixed file in case
        // three is readable, so for it (lives 4, not negative) the warning must be absent.
        string warning = GameFixture.Capture(() => HostPresetFile.LoadActiveStore(out string name));
        Assert.Equal(lives < 0, warning.Contains("Active preset could not be read ("));
    }

    [Fact]
    public void TheExampleFileAppliesCleanlyWhenCopiedAsTheActivePreset()
    {
        // The log of this first load is discarded; only the load after the copy is checked.
        GameFixture.Capture(() => HostPresetFile.LoadInto(UcaSettings.CreateDefaultStore()));
        // The overwrite flag replaces any active preset that is already there.
        File.Copy(HostPresetFile.ExamplePath, HostPresetFile.ActivePath, true);
        string log = GameFixture.Capture(() => HostPresetFile.LoadInto(UcaSettings.CreateDefaultStore()));
        Assert.Contains("Match preset 'My match' applied: ", log);
        Assert.DoesNotContain("[Warning", log);
        Assert.DoesNotContain("[Error", log);
    }
}
