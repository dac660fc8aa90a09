/*
 * A bundle of setting definitions held in one static field, such as one chest type's settings.
 * SettingsSchema.RegisterAllFrom registers every definition of such a field.
 */
using System.Collections.Generic;

namespace UltimateCombatArena.Core.Configuration;

/// <summary>A group of definitions registered together.</summary>
public interface ISettingGroup
{
    IEnumerable<SettingDefinition> Definitions { get; }
}
