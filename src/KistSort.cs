using System;
using System.Collections.Generic;

namespace ThorsKist
{
    /// <summary>
    /// The orders the Kist window can show its stacks in, and the small tag each row carries.
    ///
    /// Sorting only arranges a copy for display; the Kist itself and every stack's grid slot are
    /// left as they are, so a row's Take still finds its own stack.
    /// </summary>
    public static class KistSort
    {
        private sealed class Biome
        {
            public readonly string Name;
            public readonly string[] Words;
            public Biome(string name, params string[] words) { Name = name; Words = words; }
        }

        // Matched in order like KistCategories.FromToken: lower-cased token, ordinal substrings,
        // first list wins. Earlier lists therefore keep to words that can't turn up in a later
        // biome's tokens ("item_wood", not "wood", so finewood stays in the Black Forest).
        private static readonly Biome[] Biomes =
        {
            new Biome("Meadows", "item_wood", "item_stone", "flint", "item_resin", "raspberr",
                "dandelion", "mushroomcommon", "item_honey", "beechseeds", "feathers", "item_meat_",
                "deer_meat", "deerhide", "_leather", "necktail", "trophy_deer", "trophy_boar",
                "trophy_neck", "trophy_eikthyr", "hardantler", "item_club", "arrow_wood",
                "item_torch", "item_hammer", "item_hoe"),
            new Biome("Black Forest", "finewood", "roundlog", "pinecone", "fircone", "copper",
                "item_tin", "bronze", "surtlingcore", "item_coal", "greydwarf", "troll", "skeleton",
                "bonefragments", "blueberr", "carrot", "mushroomyellow", "thistle", "ancientseed",
                "trophy_elder", "theelder", "cryptkey", "deerstew", "boarjerky", "queensjam",
                "mead_hp_minor", "mead_stamina_minor"),
            new Biome("Swamp", "_iron", "bloodbag", "guck", "entrails", "witheredbone", "chain",
                "ooze", "turnip", "sausage", "elderbark", "draugr", "blob", "leech", "wraith",
                "abomination", "bonemass", "wishbone", "mead_hp_medium", "mead_poisonresist"),
            new Biome("Mountain", "silver", "wolf", "obsidian", "crystal", "freezegland", "frost",
                "dragonegg", "dragontear", "dragonqueen", "drake", "hatchling", "fenring", "ulv",
                "golem", "onion"),
            new Biome("Plains", "blackmetal", "barley", "flax", "linen", "needle", "padded", "lox",
                "goblin", "deathsquito", "item_tar", "cloudberr", "bread", "growth", "yagluth"),
            new Biome("Mistlands", "item_sap", "eitr", "blackcore", "yggdrasil", "blackmarble",
                "carapace", "mandible", "seeker", "gjall", "trophy_tick", "royaljelly", "jotunpuffs",
                "magecap", "softtissue", "bilebag", "wisp", "dvergr", "hare_meat"),
            new Biome("Ashlands", "flametal", "grausten", "charred", "morgen", "asksvin", "fader",
                "volture", "sulfur", "charcoalresin", "moltencore", "vineberr", "smokepuff",
                "bellfragment"),
            // Little lives there yet; these wait for its items.
            new Biome("Deep North", "deepnorth", "polar", "frozen"),
        };

        // Worked out once per shared name; Reset empties them for the next world.
        private static readonly Dictionary<string, ItemCategory> Categories = new Dictionary<string, ItemCategory>();
        private static readonly Dictionary<string, int> BiomeIndex = new Dictionary<string, int>();

        // One stack with what it sorts by, worked out once per Arrange.
        private sealed class Row
        {
            public ItemDrop.ItemData Item;
            public string Label;
            public int Key, Index;
        }

        /// <summary>The sort button's label.</summary>
        public static string ModeLabel(SortMode mode)
        {
            switch (mode)
            {
                case SortMode.Name:        return "Name";
                case SortMode.Quantity:    return "Quantity";
                case SortMode.Progression: return "Progression";
                case SortMode.Category:    return "Category";
                default:                   return mode.ToString();
            }
        }

        /// <summary>
        /// A new list in the mode's order, so the caller may reverse it. Ties in every mode go by
        /// display name, then quality (lowest first), then the bigger stack first.
        /// </summary>
        public static List<ItemDrop.ItemData> Arrange(List<ItemDrop.ItemData> items, SortMode mode)
        {
            var result = new List<ItemDrop.ItemData>();
            if (items == null) return result;

            // Quantity ranks an item by its whole hoard, every stack of it together.
            Dictionary<string, int> totals = null;
            if (mode == SortMode.Quantity)
            {
                totals = new Dictionary<string, int>();
                foreach (var item in items)
                {
                    if (item == null || item.m_shared == null) continue;
                    var name = item.m_shared.m_name ?? "";
                    totals.TryGetValue(name, out int sum);
                    totals[name] = sum + item.m_stack;
                }
            }

            var rows = new List<Row>(items.Count);
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                if (item == null || item.m_shared == null) continue;
                rows.Add(new Row { Item = item, Label = DisplayName(item), Key = KeyOf(item, mode, totals), Index = i });
            }

            rows.Sort(Compare);
            foreach (var row in rows) result.Add(row.Item);
            return result;
        }

        /// <summary>
        /// The item's name in the player's language, or its raw token before localisation is up.
        /// </summary>
        public static string DisplayName(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return "";
            var name = item.m_shared.m_name ?? "";
            return Localization.instance != null ? Localization.instance.Localize(name) ?? name : name;
        }

        /// <summary>
        /// The category in Category mode, the biome in Progression mode (empty for an item no
        /// biome claims), and nothing in the other modes.
        /// </summary>
        public static string RowTag(ItemDrop.ItemData item, SortMode mode)
        {
            if (item == null || item.m_shared == null) return "";
            if (mode == SortMode.Category) return KistCategories.NameOf(CategoryOf(item));
            if (mode != SortMode.Progression) return "";

            int b = BiomeOf(item.m_shared.m_name);
            return b < Biomes.Length ? Biomes[b].Name : "";
        }

        /// <summary>Forgets every cached category and biome, so the next world starts clean.</summary>
        public static void Reset()
        {
            Categories.Clear();
            BiomeIndex.Clear();
        }

        /// <summary>The mode's own key, smallest first; Name has none and goes by the tie-breaks.</summary>
        private static int KeyOf(ItemDrop.ItemData item, SortMode mode, Dictionary<string, int> totals)
        {
            switch (mode)
            {
                case SortMode.Quantity:
                    totals.TryGetValue(item.m_shared.m_name ?? "", out int total);
                    return -total;
                case SortMode.Progression: return BiomeOf(item.m_shared.m_name);
                case SortMode.Category:    return (int)CategoryOf(item);
                default:                   return 0;
            }
        }

        /// <summary>
        /// Total, so the order never depends on the sort's whims: the shared name keeps one item's
        /// stacks together under a shared display name, and the original position settles the rest.
        /// </summary>
        private static int Compare(Row a, Row b)
        {
            int c = a.Key.CompareTo(b.Key);
            if (c == 0) c = string.Compare(a.Label, b.Label, StringComparison.OrdinalIgnoreCase);
            if (c == 0) c = string.CompareOrdinal(a.Item.m_shared.m_name, b.Item.m_shared.m_name);
            if (c == 0) c = a.Item.m_quality.CompareTo(b.Item.m_quality);
            if (c == 0) c = b.Item.m_stack.CompareTo(a.Item.m_stack);
            if (c == 0) c = a.Index.CompareTo(b.Index);
            return c;
        }

        private static ItemCategory CategoryOf(ItemDrop.ItemData item)
        {
            var name = item.m_shared.m_name ?? "";
            if (Categories.TryGetValue(name, out var category)) return category;

            // The game's own item type first; the token only for Material, Misc and the like.
            if (!KistCategories.FromItemType((int)item.m_shared.m_itemType, out category))
                category = KistCategories.FromToken(name);
            Categories[name] = category;
            return category;
        }

        /// <summary>The biome's place in the table, or Biomes.Length for an item none claims.</summary>
        private static int BiomeOf(string token)
        {
            var name = token ?? "";
            if (BiomeIndex.TryGetValue(name, out int index)) return index;

            var t = name.ToLowerInvariant();
            index = Biomes.Length;
            for (int i = 0; i < Biomes.Length && index == Biomes.Length; i++)
                foreach (var word in Biomes[i].Words)
                    if (t.IndexOf(word, StringComparison.Ordinal) >= 0) { index = i; break; }

            BiomeIndex[name] = index;
            return index;
        }
    }
}
