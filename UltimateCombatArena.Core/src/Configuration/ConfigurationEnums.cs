/*
 * The configuration enums: the settings page a definition belongs to and whether a setting already
 * acts in the game. The plug-in builds its settings tabs in SettingCategory's declared order and
 * parses page names back with Enum.TryParse, so names and order stay stable.
 */
namespace UltimateCombatArena.Core.Configuration;

/// <summary>The settings page of a definition, in the order the UcaSettings groups are declared.</summary>
public enum SettingCategory
{
    General,
    Timers,
    Economy,
    Waves,
    Elites,
    Chests,
    PvP,
    Bots,
    PvPArena,
    FarmingArena,
    Betting,
    Outsider,
    Characters,
    Awards,
    Ceremony
}

/// <summary>Whether a setting has an in-game effect yet.</summary>
public enum ImplementationStatus
{
    /// <summary>Read by the pure rules only; the constructors' default.</summary>
    LogicOnly,
    /// <summary>Listed in UcaSettings.InGameSettings: it changes the running game.</summary>
    InGame
}
