/*
 * Presets: the text format, share codes, migrations and PresetApplier, as the plug-in loads
 * the built-in list and the files players write or paste.
 */
using UltimateCombatArena.Core.Configuration;
using UltimateCombatArena.Core.Presets;
using Xunit;

namespace UltimateCombatArena.Tests.Core;

public class PresetTests
{
    [Fact]
    public void APresetSurvivesTextAndShareCodeAndApplyReportsWhatItDid()
    {
        // The name holds a backslash and a line break, which must survive both text and share-code
        // round trips.
        var preset = new Preset { Name = "Line\\one\r\nand two" };
        preset.Values["general.startingLives"] = "4";
        preset.Values["betting.enabled"] = "yes";
        preset.Values["economy.startingGold"] = "lots";
        preset.Values["old.removedKey"] = "1";

        // Whitespace around a share code is ignored.
        var read = PresetSerializer.FromShareCode("  " + PresetSerializer.ToShareCode(preset) + " ");
        Assert.Equal(preset.Name, read.Name);
        Assert.Equal(preset.Values, read.Values);
        Assert.Equal(preset.Values, PresetSerializer.Deserialize(PresetSerializer.Serialize(preset)).Values);
        Assert.Throws<FormatException>(() => PresetSerializer.FromShareCode("UCA2:" + "AAAA"));

        var store = UcaSettings.CreateDefaultStore();
        store.Set(UcaSettings.General.MaxRounds, 9);
        // Only startingLives and betting.enabled apply; "yes" is accepted as a boolean.
        var report = PresetApplier.Apply(read, store);
        Assert.Equal(2, report.Applied);
        Assert.Equal(new[] { "old.removedKey" }, report.UnknownKeys);
        Assert.Equal(new[] { "Invalid value 'lots' for 'economy.startingGold' (Int32)." }, report.InvalidValues);
        Assert.False(report.IsClean);
        Assert.Equal(4, store.Get(UcaSettings.General.StartingLives));
        // MaxRounds was 9 before the preset, which does not mention it, yet it reads 0 afterwards.
        // Apply therefore does not just overlay the preset on the existing values.
        Assert.Equal(0, store.Get(UcaSettings.General.MaxRounds));
    }

    /// <summary>
    /// Rows in order: no format line, an empty key, a line with no '=', a non-numeric format,
    /// format 0, format 4, and empty text.
    /// </summary>
    [Theory]
    [InlineData("name=only\n")]
    [InlineData("@format=3\n=value\n")]
    [InlineData("@format=3\nno separator\n")]
    [InlineData("@format=x\n")]
    [InlineData("@format=0\n")]
    [InlineData("@format=4\n")]
    [InlineData("")]
    public void MalformedPresetTextIsRefused(string text)
    {
        Assert.Throws<FormatException>(() => PresetSerializer.Deserialize(text));
    }

    [Fact]
    public void OldFormatsAreMigratedToTheCurrentOne()
    {
        // The format line is honoured even at the end, and the unknown @future directive is
        // dropped. Migrating from format 1 adds championRule as Classic and removes the old
        // max-bet key.
        var v1 = PresetSerializer.Deserialize("# old\n@future=ignored\ngeneral.maxRounds=5\nbetting.maxBet=30\n@format=1\n");
        Assert.Equal(Preset.CurrentFormatVersion, v1.FormatVersion);
        Assert.Equal("Classic", v1.Values["ceremony.championRule"]);
        Assert.False(v1.Values.ContainsKey(MaxBetPercentMigration.RemovedKey));
        Assert.False(v1.Values.ContainsKey("@future"));

        // A championRule already in the file is kept by the migration.
        var chosen = PresetSerializer.Deserialize("@format=1\nceremony.championRule=Hybrid\n");
        Assert.Equal("Hybrid", chosen.Values["ceremony.championRule"]);
        Assert.True(PresetApplier.Apply(v1, UcaSettings.CreateDefaultStore()).IsClean);
    }

    [Fact]
    public void EveryBuiltInPresetAppliesCleanly()
    {
        // Each built-in preset must apply with no unknown or invalid entries and must apply every
        // one of its values.
        foreach (var preset in BuiltInPresets.All())
        {
            var report = PresetApplier.Apply(preset, UcaSettings.CreateDefaultStore());
            Assert.True(report.IsClean, preset.Name + ": " + string.Join("; ", report.UnknownKeys.Concat(report.InvalidValues)));
            Assert.Equal(preset.Values.Count, report.Applied);
        }
    }
}
