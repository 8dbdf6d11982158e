using System.Collections.Generic;

namespace Guilds
{
    /// <summary>
    /// Sorts vault items: gear is anything whose item type is a weapon, armour, tool, ammo or similar.
    /// </summary>
    internal static class VaultCat
    {
        private static readonly HashSet<string> GearTypes = new HashSet<string>
        {
            "OneHandedWeapon", "TwoHandedWeapon", "TwoHandedWeaponLeft", "Bow", "Shield", "Helmet", "Chest", "Legs",
            "Shoulder", "Utility", "Tool", "Torch", "Ammo", "Trinket", "Hands", "Customization"
        };

        public static bool IsGear(string prefab)
        {
            ItemDrop drop = ItemRecord.PrefabDrop(prefab);
            // Compared by enum name, so a prefab with no ItemDrop is never treated as gear.
            return drop != null && GearTypes.Contains(drop.m_itemData.m_shared.m_itemType.ToString());
        }
    }
}
