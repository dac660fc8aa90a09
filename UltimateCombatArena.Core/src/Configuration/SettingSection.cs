/*
 * Immutable named group of setting definitions tied to one manager page, with a translation token
 * derived from its Id.
 */
namespace UltimateCombatArena.Core.Configuration;

/// <summary>
/// One coherent, named bundle of settings for the host UI — a logical unit of
/// decision, not a menu group.
/// </summary>
public sealed class SettingSection
{
    public SettingSection(string id, SettingCategory category, params SettingDefinition[] settings)
    {
        Id = id;
        Category = category;
        // The params array is kept as passed, so the order given to the constructor is the order
        // the section lists its settings.
        Settings = settings;
    }

    /// <summary>Stable identifier, to be translated by the presentation layer.</summary>
    public string Id { get; }

    /// <summary>The page this section belongs to.</summary>
    public SettingCategory Category { get; }

    public IReadOnlyList<SettingDefinition> Settings { get; }

    /// <summary>
    /// For example Id "MATCH" gives "UCA_SETSECTION_MATCH".
    /// </summary>
    public string TitleToken => $"UCA_SETSECTION_{Id}";
}
