namespace Belvavio.Core.Items
{
    public enum GearStat { Attack, Defense, MaxHp, MaxSp, SpRegen, HpRegen, Crit, AttackSpeed, MoveSpeed, Evasion, Resist, MagicResist, Luck }

    public enum ItemCategory { All, Equipment, Material, Consumable, Monster }

    public enum ItemRarity { Common, Uncommon, Rare, Epic, Legendary }
}
