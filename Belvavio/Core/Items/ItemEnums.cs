/*
 * Item categories, including an All value, and five rarity tiers from Common to Legendary.
 */
namespace Belvavio.Core.Items
{

    public enum ItemCategory { All, Equipment, Material, Consumable, Monster }

    public enum ItemRarity { Common, Uncommon, Rare, Epic, Legendary }
}
