/*
 * Character bans and used-up items: bans from settings never leave a choice empty, and
 * consumed devices pair with the item they stand for.
 */
using UltimateCombatArena.Core.Characters;
using UltimateCombatArena.Core.Common;
using UltimateCombatArena.Core.Configuration;
using UltimateCombatArena.Core.Players;
using Xunit;

namespace UltimateCombatArena.Tests.Core;

public class CharacterTests
{
    private static readonly string[] Bodies = { "MageBody", "MercBody", "ToolbotBody" };
    private static readonly string[] Skills = { "Fireball", "Snowball", "Flamethrower" };

    [Fact]
    public void BansNeverLeaveAChoiceEmptyAndDevicesPairWithTheirItems()
    {
        var store = UcaSettings.CreateDefaultStore();
        store.TrySetFromString("characters.bannedForPlayers", "magebody; MERCBODY", out _);
        store.TrySetFromString("characters.bannedForBots", "MageBody, MercBody, ToolbotBody", out _);
        store.TrySetFromString("characters.bannedSkills", "MageBody.fireball, MageBody.Snowball", out _);
        // Ban lists split on ';' or ',' and match names without regard to case.
        var bans = CharacterBans.FromSettings(store);

        // Players keep only ToolbotBody, while bots, whose list bans every body, keep all three
        // rather than none.
        Assert.Equal(new[] { "ToolbotBody" }, bans.AllowedBodies(Bodies, bot: false));
        Assert.Equal(Bodies, bans.AllowedBodies(Bodies, bot: true));
        // A banned player pick is swapped for an allowed body; a bot pick needs no swap and gets
        // null.
        Assert.Equal("ToolbotBody", bans.Replacement("MageBody", Bodies, false, new DeterministicRandom(1)));
        Assert.Null(bans.Replacement("MageBody", Bodies, true, new DeterministicRandom(1)));
        // With Fireball and Snowball banned, choice 0 moves to variant 2, Flamethrower.
        Assert.Equal(2, bans.ResolveVariant("MageBody", Skills, chosen: 0, defaultVariant: 1));
        // The two Would checks tell whether one more ban would leave no body, or no skill in the
        // slot.
        Assert.True(CharacterBans.WouldBanEverySurvivor(Bodies, bans.PlayerBodies, "toolbotbody"));
        Assert.True(bans.WouldBanWholeSlot("MageBody", Skills, "Flamethrower"));

        // Only ElixirConsumed pairs: a bare 'Consumed', 'LostConsumed' with no 'Lost' item,
        // PageXConsumed and the repeated Elixir add no pair.
        var pairs = ConsumedItems.FindPairs(new[] { "Elixir", "ElixirConsumed", "PageX", "PageXConsumed", "Consumed", "LostConsumed", "Elixir" });
        Assert.Equal("ElixirConsumed -> Elixir", Assert.Single(pairs).ToString());
        // Plan asks the count function for each consumed item and returns one restore of 2; a null
        // function throws.
        var restores = ConsumedItems.Plan(pairs, name => name == "ElixirConsumed" ? 2 : 0);
        Assert.Equal(2, Assert.Single(restores).Count);
        Assert.Throws<ArgumentNullException>(() => ConsumedItems.Plan(pairs, null!));
    }
}
