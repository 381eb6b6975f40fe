using System;
using HarmonyLib;
using UnityEngine;

namespace ThorsKist
{
    /// <summary>
    /// Which filter a stack belongs to.
    ///
    /// The game already classifies every stack by ItemData.m_itemType
    /// (ItemDrop.ItemData.ItemType). That type is the shelf the item was built for; the token
    /// is used only for stacks without one, because the game files a fair amount of material
    /// under "Misc".
    /// </summary>
    public static class KistCategories
    {
        /// <summary>
        /// Indexed by the ItemCategory value, so this order must match the enum's order.
        /// </summary>
        public static readonly string[] Names =
        {
            "Weapon", "Ammo", "Armour", "Tool", "Food",
            "Seeds", "Wood", "Stone", "Ore & Metal", "Hides",
            "Parts", "Fibre", "Gems & Cores", "Trophy", "Fish",
            "Valuables", "Other"
        };

        public static string NameOf(ItemCategory c)
        {
            // A value outside the table gives an empty name rather than throwing.
            int i = (int)c;
            return i < 0 || i >= Names.Length ? "" : Names[i];
        }

        /// <summary>
        /// Which shelf an item already sits on, straight from the game's own classification --
        /// or false with Other, so the token table can still be consulted.
        /// </summary>
        public static bool FromItemType(int itemType, out ItemCategory category)
        {
            // The numbers are the game's ItemType values as listed in ExpectedItemTypes; Material
            // (1) and Misc (16) fall through to the token table.
            switch (itemType)
            {
                case 3:  // OneHandedWeapon
                case 4:  // Bow
                case 14: // TwoHandedWeapon
                case 20: // Attach_Atgeir
                case 22: // TwoHandedWeaponLeft
                    category = ItemCategory.Weapon; return true;

                case 9:  // Ammo
                case 23: // AmmoNonEquipable
                    category = ItemCategory.Ammo; return true;

                case 5:  // Shield
                case 6:  // Helmet
                case 7:  // Chest
                case 10: // Customization (capes)
                case 11: // Legs
                case 12: // Hands
                case 17: // Shoulder (cloaks)
                case 18: // Utility (belts)
                case 24: // Trinket
                    category = ItemCategory.Armor; return true;

                // Torches count as tools, not weapons, even though they are held in the hand.
                case 15: // Torch -- a light source
                case 19: // Tool
                    category = ItemCategory.Tool; return true;

                // Every consumable lands on Food, potions and mead included.
                case 2: // Consumable -- pies, potions, mead
                    category = ItemCategory.Food; return true;

                case 13: // Trophy
                    category = ItemCategory.Trophy; return true;

                case 21: // Fish
                    category = ItemCategory.Fish; return true;

                default:
                    category = ItemCategory.Other; return false;
            }
        }

        /// <summary>
        /// For the stacks that carry no item type of a recognised shelf: a guess from the
        /// words in the item's token.
        /// </summary>
        public static ItemCategory FromToken(string token)
        {
            // A null or empty token goes straight to Other.
            if (string.IsNullOrEmpty(token)) return ItemCategory.Other;
            // Lower-cased once so every needle below is matched in lower case with an ordinal
            // search.
            string t = token.ToLowerInvariant();

            // Order matters: the first list that matches wins.
            if (Has(t, "seed", "acorn", "pinecone", "sapling", "cone"))                  return ItemCategory.Seed;
            // Matched as substrings, so any token containing "log" or "stake" lands here, whatever
            // the rest of it says.
            if (Has(t, "wood", "log", "bark", "branch", "stake", "beech", "birch"))      return ItemCategory.Wood;
            if (Has(t, "hide", "pelt", "leather", "scale", "carapace", "chitin", "fur")) return ItemCategory.Hide;
            if (Has(t, "flax", "linen", "jute", "thread", "cloth", "yarn", "string"))    return ItemCategory.Fibre;
            // Checked after Hide and Fibre, so a token matching both, such as one with "fish" and
            // "scale", ends on Hide.
            if (Has(t, "berry", "berries", "mushroom", "honey", "meat", "carrot",
                        "turnip", "onion", "barley", "flour", "bread", "mead", "potion",
                        "dandelion", "thistle", "sausage", "stew", "soup", "pie", "jam",
                        "cream", "egg", "milk", "fish"))                                 return ItemCategory.Food;
            // "eye" and "tail" are short needles and match inside longer words too; moving this
            // list changes where such tokens land.
            if (Has(t, "bone", "fang", "tusk", "claw", "tooth", "horn", "eye", "gland", "sinew",
                        "tissue", "mandible", "feather", "jelly", "entrail", "bloodbag",
                        "ooze", "guck", "stinger", "wing", "bilebag", "tail", "sack",
                        "heart", "brain", "neck", "trophy"))                             return ItemCategory.Parts;
            if (Has(t, "core", "crystal", "ruby", "amber", "gem", "pearl", "eitr",
                        "sap", "tear", "wisp", "essence"))                               return ItemCategory.Gem;
            // Valuables come before Stone and Ore, so "ring" here wins over any later metal word
            // in the same token.
            if (Has(t, "coin", "treasure", "necklace", "ring"))                          return ItemCategory.Valuable;
            if (Has(t, "stone", "flint", "marble", "obsidian", "grausten", "rock",
                        "clay", "salt", "sulfur"))                                       return ItemCategory.Stone;
            // Last of the lists: "tin", "ore" and "iron" match inside many words, so an earlier
            // list gets the first claim.
            if (Has(t, "ore", "metal", "ingot", "bronze", "copper", "tin", "iron", "silver",
                        "flametal", "nail", "chain", "scrap", "steel", "coal"))          return ItemCategory.Ore;

            return ItemCategory.Other;
        }

        /// <summary>
        /// True when any needle is a substring; an empty needle list gives false.
        /// </summary>
        private static bool Has(string haystack, params string[] needles)
        {
            for (int i = 0; i < needles.Length; i++)
                if (haystack.IndexOf(needles[i], StringComparison.Ordinal) >= 0) return true;
            return false;
        }

        /// <summary>
        /// The game's item types, by name and number.
        /// </summary>
        public static readonly string[] ExpectedItemTypes =
        {
            "Material=1", "Consumable=2", "OneHandedWeapon=3", "Bow=4", "Shield=5", "Helmet=6",
            "Chest=7", "Ammo=9", "Customization=10", "Legs=11", "Hands=12", "Trophy=13",
            "TwoHandedWeapon=14", "Torch=15", "Misc=16", "Shoulder=17", "Utility=18", "Tool=19",
            "Attach_Atgeir=20", "Fish=21", "TwoHandedWeaponLeft=22", "AmmoNonEquipable=23",
            "Trinket=24"
        };
    }
}
