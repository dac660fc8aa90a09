/*
 * The match settings window's rules a menu pass does not reach, through its own buttons and
 * fields: typed values are clamped or snapped back, reset one and reset all, cancel drops the
 * edits, the search finds settings across tabs, a pasted text that is no share code is refused
 * with its reason, and the last survivor allowed for the players cannot be banned.
 */
using UltimateCombatArena.Core.Configuration;
using UltimateCombatArena.Match;
using UltimateCombatArena.UI;
using UnityEngine;
using Xunit;

namespace UltimateCombatArena.Tests.Plugin;

/// <summary>
/// Shares the running game with the other "Game" tests and does not run in parallel with them,
/// because the builder window and the active preset file are global.
/// </summary>
[Collection("Game")]
public sealed class MatchBuilderTests : IDisposable
{
    private static readonly IntSetting Lives = UcaSettings.General.StartingLives;
    private static readonly int DefaultLives = UcaSettings.CreateDefaultStore().Get(Lives);

    /// <summary>
    /// xUnit makes a new instance for every test. Deleting the active preset before Open means each
    /// test starts editing from the defaults.
    /// </summary>
    public MatchBuilderTests()
    {
        File.Delete(HostPresetFile.ActivePath);
        MatchBuilder.Open();
    }

    public void Dispose()
    {
        MatchBuilder.Close();
        File.Delete(HostPresetFile.ActivePath);
    }

    /// <summary>
    /// Invokes the button's click handlers directly, without any pointer input.
    /// </summary>
    private static void Press(string button) => MatchBuilder.FindButton(button).onClick.Invoke();

    /// <summary>
    /// Setting text alone does not raise onEndEdit, and the builder reacts to the end of the edit,
    /// so both steps are needed to act like a user typing and leaving the field.
    /// </summary>
    private static void Type(string input, string text)
    {
        var field = MatchBuilder.FindInput(input);
        field.text = text;
        field.onEndEdit.Invoke(text);
    }

    [Fact]
    public void TypedValuesAreClampedOrSnappedBackAndTheResetsUndoTheEdits()
    {
        SettingsStore editing = MatchBuilder.Editing;
        // "lots" does not parse, so the value stays at the default, the field snaps back to it,
        // and the reset button stays hidden because nothing differs from the default.
        Type("Value_general.startingLives", "lots");
        Assert.Equal(DefaultLives, editing.Get(Lives));
        Assert.Equal(DefaultLives.ToString(), MatchBuilder.FindInput("Value_general.startingLives").text);
        Assert.False(MatchBuilder.FindButton("Reset_general.startingLives").gameObject.activeSelf);

        // "1e6" is taken as a number far above the range and is clamped to Lives.Max. The reset
        // button then shows because the value differs from the default.
        Type("Value_general.startingLives", "1e6");
        Assert.Equal(Lives.Max, editing.Get(Lives));
        Assert.Equal(Lives.Max.ToString(), MatchBuilder.FindInput("Value_general.startingLives").text);
        Assert.True(MatchBuilder.FindButton("Reset_general.startingLives").gameObject.activeSelf);
        Press("Reset_general.startingLives");
        Assert.Equal(DefaultLives, editing.Get(Lives));
        Assert.False(MatchBuilder.FindButton("Reset_general.startingLives").gameObject.activeSelf);

        // The edits span two tabs, General and Betting, so ResetAll is shown to reset settings
        // outside the current tab as well.
        Press("Plus_general.startingLives");
        Press("Tab_Betting");
        Press("Toggle_betting.refundOnDraw");
        Press("ResetAll");
        Assert.Equal(DefaultLives, editing.Get(Lives));
        Assert.True(editing.IsDefault(UcaSettings.Betting.RefundOnDraw));
        Assert.Equal("All settings are back to their defaults.", MatchBuilder.Status);
    }

    [Fact]
    public void CancelDropsTheEditsAndTheSearchFindsSettingsAcrossTabs()
    {
        Press("Plus_general.startingLives");
        Assert.Equal(DefaultLives + 1, MatchBuilder.Editing.Get(Lives));
        // Cancel closes the window without writing any preset file, so the next Open starts again
        // from the defaults.
        Press("Cancel");
        Assert.False(MatchBuilder.IsOpen);
        Assert.False(File.Exists(HostPresetFile.ActivePath));
        MatchBuilder.Open();
        Assert.Equal(DefaultLives, MatchBuilder.Editing.Get(Lives));

        // "gold" matches settings on the economy, bots and betting tabs; the results are grouped
        // under at least four Header rows.
        MatchBuilder.SetSearch("gold");
        List<string> rows = MatchBuilder.RowNames();
        Assert.Contains("Row_economy.startingGold", rows);
        Assert.Contains("Row_bots.goldPercent", rows);
        Assert.Contains("Row_betting.maxBetPercent", rows);
        Assert.True(rows.Count(row => row == "Header") >= 4);
        // With an empty search the window lists only the current tab's rows again: general rows,
        // and no economy rows.
        MatchBuilder.SetSearch(string.Empty);
        Assert.Contains("Row_general.startingLives", MatchBuilder.RowNames());
        Assert.DoesNotContain("Row_economy.startingGold", MatchBuilder.RowNames());
    }

    [Fact]
    public void APastedTextThatIsNoShareCodeIsRefusedWithItsReason()
    {
        Press("Tab_Presets");
        // PasteCode reads the system clipboard, so the test puts a non-code text there.
        GUIUtility.systemCopyBuffer = "a note, not a code";
        Press("PasteCode");
        Assert.StartsWith("That code could not be read: ", MatchBuilder.Status);
        // A refused code leaves the edited settings unchanged.
        Assert.True(MatchBuilder.Editing.IsDefault(Lives));
    }

    [Fact]
    public void TheLastSurvivorAllowedForThePlayersCannotBeBanned()
    {
        Press("Tab_Characters");
        // The game has four survivors. After Huntress, Merc and Engi are banned, Commando is the
        // last one allowed, so the fourth press is refused and the ban list keeps the first three
        // in the order they were pressed.
        foreach (string body in new[] { "HuntressBody", "MercBody", "EngiBody", "CommandoBody" })
        {
            Press("BanPlayers_" + body);
        }
        Assert.Equal("At least one survivor must stay allowed.", MatchBuilder.Status);
        Assert.Equal("HuntressBody, MercBody, EngiBody", MatchBuilder.Editing.Get(UcaSettings.Characters.BannedForPlayers));
    }
}
