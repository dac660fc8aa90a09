/*
 * The visual enums. TrophyArt picks the artwork TrophyIcons draws: Main, Bonus and Joke are cups,
 * and every other value draws the champion's relic.
 */
namespace UltimateCombatArena.Core.Visuals
{
    /// <summary>The artwork of a trophy icon.</summary>
    public enum TrophyArt
    {
        /// <summary>A gold cup with a blue gem.</summary>
        Main,
        /// <summary>A bronze cup with a laurel.</summary>
        Bonus,
        /// <summary>A dented, cracked cup without handles.</summary>
        Joke,
        /// <summary>The champion's relic.</summary>
        Champion
    }
}
