/*
 * Turns a drop key and its offered category into display data: the pickup index from PickupIcons,
 * the name and colours from the pickup catalog, and the short description from the item or
 * equipment catalog. Colours follow the offered category whenever GameDropCatalog reports a
 * different natural category. A key with no pickup definition falls back to grey and uses the raw
 * key as its name.
 */
using RoR2;
using UltimateCombatArena.Chests;
using UltimateCombatArena.Core.Chests;
using UltimateCombatArena.Items;
using UnityEngine;

namespace UltimateCombatArena.UI
{
    /// <summary>A drop resolved to its pickup, display name, description and colours.</summary>
    internal struct ResolvedPickup
    {
        public string Key;
        public DropCategory Category;
        public PickupIndex Index;
        public bool HasIndex;
        public Color Color;
        public Color DarkColor;
        public string Name;
        public string Description;

        /// <summary>
        /// Wraps the name in a TextMeshPro colour tag built from the RGB hex of Color; alpha is
        /// dropped.
        /// </summary>
        public string ColoredName =>
            "<color=#" + ColorUtility.ToHtmlStringRGB(Color) + ">" + Name + "</color>";

        /// <summary>
        /// The label token comes from the category name, e.g. LunarEquipment gives
        /// UCA_DROP_LUNAREQUIPMENT.
        /// </summary>
        public string RarityLabel =>
            "<color=#" + ColorUtility.ToHtmlStringRGB(Color) + ">" +
            Language.GetString("UCA_DROP_" + Category.ToString().ToUpperInvariant()) + "</color>";

        public static ResolvedPickup From(string key, DropCategory category)
        {
            PickupIndex index = PickupIcons.IndexFor(key, category);
            PickupDef def = index.isValid ? PickupCatalog.GetPickupDef(index) : null;
            // Equipment and lunar equipment take their description from the equipment catalog;
            // every other category uses the item catalog.
            bool isEquipment = category == DropCategory.Equipment || category == DropCategory.LunarEquipment;

            string description;
            if (isEquipment)
            {
                EquipmentDef equipment = EquipmentCatalog.GetEquipmentDef(EquipmentCatalog.FindEquipmentIndex(key));
                description = equipment != null ? Language.GetString(equipment.pickupToken) : string.Empty;
            }
            else
            {
                ItemDef item = ItemCatalog.GetItemDef(ItemCatalog.FindItemIndex(key));
                description = item != null ? Language.GetString(item.pickupToken) : string.Empty;
            }

            // A drop offered outside its natural tier takes that tier's colour instead of the catalog's.
            bool recoloured = false;
            // Recolouring is considered only when a pickup definition exists, and only when the
            // natural category is known and differs.
            if (def != null)
            {
                DropCategory? natural = GameDropCatalog.NaturalCategory(key, isEquipment);
                recoloured = natural.HasValue && natural.Value != category;
            }

            // Without a pickup definition the colour is grey, whatever the category.
            Color color = def == null ? Color.gray : recoloured ? RarityColors.Of(category) : def.baseColor;

            // HasIndex is true only when a definition was found; a recoloured drop's dark colour
            // is its tier colour passed through UiKit.Darken with 0.5.
            return new ResolvedPickup
            {
                Key = key,
                Category = category,
                Index = index,
                HasIndex = def != null,
                Color = color,
                DarkColor = def == null ? Color.gray : recoloured ? UiKit.Darken(color, 0.5f) : def.darkColor,
                Name = def != null ? Language.GetString(def.nameToken) : key,
                Description = description
            };
        }
    }
}
