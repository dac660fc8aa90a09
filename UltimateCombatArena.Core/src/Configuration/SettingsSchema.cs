/*
 * Holds every setting definition exactly once, keyed by its case-sensitive key and also kept in
 * registration order, and offers lookup, per-category listing and text search. RegisterAllFrom
 * fills it by reflection from static fields and nested types, and any key seen twice throws, so
 * registration fails instead of keeping one of two clashing definitions.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;

namespace UltimateCombatArena.Core.Configuration;

/// <summary>
/// The full catalogue of settings.
/// </summary>
public sealed class SettingsSchema
{
    /// <summary>
    /// Ordinal comparison, so "abc" and "ABC" are different keys.
    /// </summary>
    private readonly Dictionary<string, SettingDefinition> _byKey = new(StringComparer.Ordinal);
    private readonly List<SettingDefinition> _ordered = new();

    /// <summary>Definitions in registration order.</summary>
    public IReadOnlyList<SettingDefinition> All => _ordered;

    /// <summary>
    /// Registers one definition. Duplicate keys are a programming error, because
    /// two settings with one key would silently fight over a save value.
    /// </summary>
    public void Register(SettingDefinition definition)
    {
        if (_byKey.ContainsKey(definition.Key))
            throw new InvalidOperationException($"Duplicate setting key '{definition.Key}'.");
        _byKey.Add(definition.Key, definition);
        // Both collections change together, after the duplicate check, so All and TryGet always
        // agree.
        _ordered.Add(definition);
    }

    public bool TryGet(string key, [MaybeNullWhen(false)] out SettingDefinition definition) =>
        _byKey.TryGetValue(key, out definition);

    public IEnumerable<SettingDefinition> InCategory(SettingCategory category) =>
        _ordered.Where(d => d.Category == category);

    /// <summary>Keys and affected behaviour both match, for the manager's search box.</summary>
    public IEnumerable<SettingDefinition> Search(string query)
    {
        // A blank or null query returns the whole list rather than nothing.
        if (string.IsNullOrWhiteSpace(query)) return _ordered;
        var q = query.Trim();
        // The trimmed query is matched as one substring, ignoring case; the result is lazy and
        // keeps registration order.
        return _ordered.Where(d =>
            d.Key.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 ||
            d.Affects.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0);
    }

    /// <summary>
    /// Registers every public static field of the given type (recursing into nested
    /// types) that is a <see cref="SettingDefinition"/> or a setting group. Field
    /// declaration order is used, so the schema is deterministic.
    /// </summary>
    public void RegisterAllFrom(Type container)
    {
        foreach (var field in container.GetFields(BindingFlags.Public | BindingFlags.Static)
                     .OrderBy(f => f.MetadataToken))
        {
            SettingDefinition? def;
            // A field declared as a definition type is read directly and skipped if null; any
            // other field is read and registered only if its runtime value is a setting group.
            if (typeof(SettingDefinition).IsAssignableFrom(field.FieldType))
            {
                def = field.GetValue(null) as SettingDefinition;
                if (def != null) Register(def);
            }
            else if (field.GetValue(null) is ISettingGroup group)
            {
                // A definition reachable both as its own field and through a group would be
                // registered twice and throw.
                foreach (var d in group.Definitions) Register(d);
            }
        }
        // Nested types are handled after all of this type's fields, depth-first, so a container's
        // own settings precede those of its nested types.
        foreach (var nested in container.GetNestedTypes(BindingFlags.Public)
                     .OrderBy(t => t.MetadataToken))
        {
            RegisterAllFrom(nested);
        }
    }
}
