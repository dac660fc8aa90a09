/*
 * The arena enums. PvpArenaKind names the main PvP arena; the settings store it by name
 * (pvpArena.kind) and the plug-in sends it to clients as a number, so names and order stay stable.
 */
namespace UltimateCombatArena.Core.Arenas;

/// <summary>The shape of the main PvP arena.</summary>
public enum PvpArenaKind
{
    /// <summary>A flat floor of medium size; the settings default.</summary>
    MediumFlat,
    /// <summary>A large flat floor; the next kind after MediumFlat in the match builder.</summary>
    LargeFlat
}
