/*
 * Lists the categories an item can belong to, ending with Other.
 */
namespace ThorsKist
{
    public enum ItemCategory
    {
        Weapon, Ammo, Armor, Tool, Food, Seed, Wood, Stone, Ore, Hide,
        Parts, Fibre, Gem, Trophy, Fish, Valuable, Other
    }
}
