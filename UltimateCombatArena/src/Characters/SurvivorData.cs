/*
 * Reads the game's survivor and body catalogs into small plain objects without changing them.
 * Survivors lists visible survivors with localized names, portraits and colours; Slots lists a
 * body's skill slots by their position in the body catalog's slot array, with each variant's
 * stable key, localized text and icon. The ban service relies on those slot positions and variant
 * indexes when it reads and writes loadout skill variants, and SurvivorName maps body prefab names
 * back to display names.
 */
using System.Collections.Generic;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace UltimateCombatArena.Characters;

/// <summary>One survivor, resolved from its game survivor definition.</summary>
internal sealed class SurvivorInfo
{
    /// <summary>
    /// Body prefab name; SurvivorName and the ban service look survivors up by this string.
    /// </summary>
    public string Body = string.Empty;
    public string Name = string.Empty;
    public Texture? Portrait;
    public Color Color = Color.white;
}

/// <summary>One alternative of a skill slot: a skill family member.</summary>
internal sealed class SkillVariantInfo
{
    /// <summary>
    /// Position in the skill family's variants array, the same index a loadout stores as the slot's
    /// skill variant.
    /// </summary>
    public int Index;
    public string Key = string.Empty;
    public string Name = string.Empty;
    public string Description = string.Empty;
    public Sprite? Icon;
}

/// <summary>
/// One body skill slot and its alternatives.
/// </summary>
internal sealed class SkillSlotInfo
{
    public int SlotIndex;
    public SkillSlot Kind = SkillSlot.None;
    public int DefaultVariant;
    public List<SkillVariantInfo> Variants = new List<SkillVariantInfo>();

    /// <summary>Stable keys of the variants, in index order.</summary>
    public System.Collections.Generic.IReadOnlyList<string> Keys =>
        System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(Variants, v => v.Key));
}

/// <summary>
/// Read-only view over the game's survivor and skill catalogs. Nothing here
/// mutates game data.
/// </summary>
internal static class SurvivorData
{
    /// <summary>Every non-hidden survivor, with its display name and portrait.</summary>
    public static List<SurvivorInfo> Survivors()
    {
        var result = new List<SurvivorInfo>();
        foreach (SurvivorDef def in SurvivorCatalog.orderedSurvivorDefs)
        {
            // Hidden survivors and definitions without a body prefab are left out.
            if (!def || def.hidden || !def.bodyPrefab)
            {
                continue;
            }

            // A prefab without a CharacterBody still yields an entry, just with no portrait.
            CharacterBody? body = def.bodyPrefab.GetComponent<CharacterBody>();
            result.Add(new SurvivorInfo
            {
                Body = def.bodyPrefab.name,
                Name = Language.GetString(def.displayNameToken),
                Portrait = body ? body.portraitIcon : null,
                Color = def.primaryColor
            });
        }

        return result;
    }

    /// <summary>The skill slots of a body that have a skill family, and their variants.</summary>
    public static List<SkillSlotInfo> Slots(string bodyName)
    {
        var result = new List<SkillSlotInfo>();
        GameObject? prefab = BodyCatalog.FindBodyPrefab(bodyName);
        if (!prefab)
        {
            return result;
        }

        // A null slot array is treated as empty, giving an empty result.
        GenericSkill[] slots = BodyCatalog.GetBodyPrefabSkillSlots(BodyCatalog.FindBodyIndex(prefab)) ?? new GenericSkill[0];
        // i is the position in the catalog slot array and becomes SlotIndex, so slots skipped
        // below leave gaps, e.g. indexes 0, 1 and 3.
        for (int i = 0; i < slots.Length; i++)
        {
            SkillFamily? family = slots[i] ? slots[i].skillFamily : null;
            if (family == null || !family || family.variants == null || family.variants.Length == 0)
            {
                continue;
            }

            // Without a SkillLocator the slot kind stays None.
            SkillLocator? locator = prefab.GetComponent<SkillLocator>();
            var info = new SkillSlotInfo
            {
                SlotIndex = i,
                Kind = locator ? locator.FindSkillSlot(slots[i]) : SkillSlot.None,
                DefaultVariant = (int)family.defaultVariantIndex
            };
            for (int v = 0; v < family.variants.Length; v++)
            {
                SkillDef? def = family.variants[v].skillDef;
                // A variant without a SkillDef still gets an entry so indexes stay aligned, keyed
                // by its position, e.g. "variant2".
                info.Variants.Add(new SkillVariantInfo
                {
                    Index = v,
                    Key = def ? SkillName(def) : "variant" + v,
                    Name = def ? Language.GetString(def.skillNameToken) : "?",
                    Description = def ? Language.GetString(def.skillDescriptionToken) : string.Empty,
                    Icon = def ? def.icon : null
                });
            }

            result.Add(info);
        }

        return result;
    }

    /// <summary>Stable identifier of a skill definition, preferring the code name over the asset name.</summary>
    public static string SkillName(SkillDef def) => string.IsNullOrEmpty(def.skillName) ? def.name : def.skillName;

    /// <summary>Display name of a survivor from its body prefab name.</summary>
    public static string SurvivorName(string body)
    {
        // Linear search over all survivors, hidden ones included; an unknown body name is returned
        // unchanged.
        SurvivorDef? def = System.Linq.Enumerable.FirstOrDefault(
            SurvivorCatalog.orderedSurvivorDefs,
            d => d && d.bodyPrefab && d.bodyPrefab.name == body);
        return def != null ? Language.GetString(def.displayNameToken) : body;
    }
}
