/*
 * Settings: the store the plug-in builds with UcaSettings.CreateDefaultStore, text values
 * set from the manager and the preset files, and the manager's page layout.
 */
using UltimateCombatArena.Core.Chests;
using UltimateCombatArena.Core.Configuration;
using Xunit;

namespace UltimateCombatArena.Tests.Core;

/// <summary>
/// Each test builds its own store with CreateDefaultStore, so values set in one test never reach
/// another; only the static Schema is shared.
/// </summary>
public class SettingsTests
{
    [Fact]
    public void TextValuesAreStoredClampedAndBadOnesRefusedWithTheirMessage()
    {
        var store = UcaSettings.CreateDefaultStore();

        Assert.True(store.TrySetFromString("general.startingLives", "5", out _));
        Assert.True(store.TrySetFromString("economy.startingGold", "999999", out _));
        // Enum text matches regardless of case and is formatted back with the enum's own spelling,
        // "FixedOdds".
        Assert.True(store.TrySetFromString("betting.payoutMode", "fixedodds", out _));
        Assert.Equal(5, store.Get(UcaSettings.General.StartingLives));
        Assert.Equal(100000, store.Get(UcaSettings.Economy.StartingGold));
        Assert.Equal("FixedOdds", store.GetAsString("betting.payoutMode"));

        Assert.False(store.TrySetFromString("general.noSuchKey", "1", out var unknown));
        Assert.Equal("Unknown setting 'general.noSuchKey'.", unknown);
        Assert.False(store.TrySetFromString("general.startingLives", "many", out var invalid));
        Assert.Equal("Invalid value 'many' for 'general.startingLives' (Int32).", invalid);
        Assert.Equal(5, store.Get(UcaSettings.General.StartingLives));
        // The key is already in the shared Schema, so registering it a second time throws.
        Assert.Throws<InvalidOperationException>(() => UcaSettings.Schema.Register(UcaSettings.General.StartingLives));
    }

    /// <summary>
    /// A null in the stored column means the text must be refused; otherwise it is the value
    /// GetAsString must return after the set. Spaces are trimmed, bools ignore case, "-3" is
    /// clamped to 0, and the line break in the list shows as two spaces. Numeric enum text, two
    /// enum names, NaN, a decimal comma and an Int32 overflow are all refused.
    /// </summary>
    [Theory]
    [InlineData("general.drawRule", "bothloselife", "BothLoseLife")]
    [InlineData("timers.endPhasesEarly", " OFF ", "false")]
    [InlineData("economy.monsterGoldPerCost", "1.5e1", "15")]
    [InlineData("economy.monsterGoldPerCost", "-3", "0")]
    [InlineData("waves.monsterBlacklist", " Beetle\r\nWisp ", "Beetle  Wisp")]
    [InlineData("general.drawRule", "1", null)]
    [InlineData("ceremony.celebrationMode", "FriendlyChaos,Deathmatch", null)]
    [InlineData("timers.endPhasesEarly", "maybe", null)]
    [InlineData("economy.monsterGoldPerCost", "NaN", null)]
    [InlineData("economy.monsterGoldPerCost", "1,5", null)]
    [InlineData("general.startingLives", "99999999999", null)]
    public void EachKindOfValueParsesAndFormatsBackAndOtherTextChangesNothing(string key, string text, string? stored)
    {
        var store = UcaSettings.CreateDefaultStore();
        // The value and the Revision are read before the attempt so that a refusal can be shown to
        // change neither.
        var (before, revision) = (store.GetAsString(key), store.Revision);
        Assert.Equal(stored != null, store.TrySetFromString(key, text, out _));
        Assert.Equal(stored ?? before, store.GetAsString(key));
        // Revision must move on every accepted set and stay put on every refused one.
        Assert.Equal(stored == null, revision == store.Revision);
    }

    [Fact]
    public void EverySettingIsShownAtMostOnceAndEveryInGameOneIsShown()
    {
        // An in-game setting on no page cannot be changed in the manager; one on two pages shows twice.
        foreach (var def in UcaSettings.Schema.All)
        {
            var chest = SettingSections.ChestOf(def);
            // A setting's places are the general sections that hold it, one more if it has its own
            // page, and the sections of its chest when ChestOf gives a chest type.
            var places = SettingSections.All.Count(s => s.Settings.Contains(def))
                + (SettingSections.OwnPageKeys.Contains(def.Key) ? 1 : 0)
                + (chest is ChestType c ? SettingSections.ForChest(c).Count(s => s.Settings.Contains(def)) : 0);
            // Only InGame settings must be shown exactly once; for the others wanted equals
            // places, so the check only caps them at one.
            var wanted = def.Status == ImplementationStatus.InGame ? 1 : places;
            Assert.True(places <= 1 && places == wanted, $"{def.Key} is shown {places} times.");
        }
    }
}
