// Stand-in for the game world that the plug-in runs in: the item, effect, piece and station prefabs,
// the recipes, the words for their tokens, the GUI objects and the local player. Plain data made up
// for these stand-ins, not the game's. The host program calls Create, then SpawnPlayer for a player.
using System.Collections.Generic;
using UnityEngine;

namespace GameStandIn
{
    public static class World
    {
        private static GameObject _prefabs;

        // prefab, token, words, item type, max stack, max quality, quest item
        private static readonly object[][] Items =
        {
            new object[] { "Wood", "item_wood", "Wood", 1, 50, 1, false },
            new object[] { "Stone", "item_stone", "Stone", 1, 50, 1, false },
            new object[] { "Flint", "item_flint", "Flint", 1, 50, 1, false },
            new object[] { "Resin", "item_resin", "Resin", 1, 50, 1, false },
            new object[] { "Raspberry", "item_raspberries", "Raspberries", 2, 50, 1, false },
            new object[] { "RawMeat", "item_meat_raw", "Raw meat", 1, 50, 1, false },
            new object[] { "CookedMeat", "item_meat_cooked", "Cooked meat", 2, 20, 1, false },
            new object[] { "LeatherScraps", "item_leatherscraps", "Leather scraps", 1, 50, 1, false },
            new object[] { "DeerHide", "item_deerhide", "Deer hide", 1, 50, 1, false },
            new object[] { "TrophyDeer", "item_trophy_deer", "Deer trophy", 13, 20, 1, false },
            new object[] { "Club", "item_club", "Club", 3, 1, 4, false },
            new object[] { "ArrowWood", "item_arrow_wood", "Wood arrow", 9, 100, 1, false },
            new object[] { "ArmorLeatherChest", "item_chest_leather", "Leather tunic", 7, 1, 4, false },
            new object[] { "Hammer", "item_hammer", "Hammer", 19, 1, 1, false },
            new object[] { "Torch", "item_torch", "Torch", 15, 1, 1, false },
            new object[] { "BeechSeeds", "item_beechseeds", "Beech seeds", 1, 100, 1, false },
            new object[] { "FineWood", "item_finewood", "Fine wood", 1, 50, 1, false },
            new object[] { "CopperOre", "item_copperore", "Copper ore", 1, 30, 1, false },
            new object[] { "TinOre", "item_tinore", "Tin ore", 1, 30, 1, false },
            new object[] { "Copper", "item_copper", "Copper", 1, 30, 1, false },
            new object[] { "Tin", "item_tin", "Tin", 1, 30, 1, false },
            new object[] { "Bronze", "item_bronze", "Bronze", 1, 30, 1, false },
            new object[] { "Coal", "item_coal", "Coal", 1, 50, 1, false },
            new object[] { "SurtlingCore", "item_surtlingcore", "Surtling core", 1, 50, 1, false },
            new object[] { "Coins", "item_coins", "Coins", 1, 999, 1, false },
            new object[] { "Amber", "item_amber", "Amber", 16, 20, 1, false },
            new object[] { "Bloodbag", "item_bloodbag", "Bloodbag", 1, 50, 1, false },
            new object[] { "IronScrap", "item_ironscrap", "Scrap iron", 1, 30, 1, false },
            new object[] { "WolfPelt", "item_wolfpelt", "Wolf pelt", 1, 50, 1, false },
            new object[] { "Obsidian", "item_obsidian", "Obsidian", 1, 50, 1, false },
            new object[] { "Barley", "item_barley", "Barley", 1, 50, 1, false },
            new object[] { "Flax", "item_flax", "Flax", 1, 50, 1, false },
            new object[] { "Sap", "item_sap", "Sap", 1, 50, 1, false },
            new object[] { "Flametal", "item_flametal", "Flametal", 1, 30, 1, false },
            new object[] { "Fish1", "item_fish1", "Perch", 21, 1, 1, false },
            new object[] { "MeadBaseHealthMinor", "item_mead_hp_minor_base", "Mead base: Minor healing", 1, 10, 1, false },
            new object[] { "MeadHealthMinor", "item_mead_hp_minor", "Minor healing mead", 2, 10, 1, false },
            new object[] { "CryptKey", "item_cryptkey", "Swamp key", 16, 1, 1, true },
        };

        private static readonly string[][] Words =
        {
            new[] { "msg_donthaveany", "You don't have any" }, new[] { "msg_added", "Added" },
            new[] { "msg_missingrequirement", "Missing requirement:" }, new[] { "msg_cantstoreitem", "That item can't be stored" },
            new[] { "msg_yourinventoryisfull", "Your inventory is full" }, new[] { "msg_inventoryfull", "Your inventory is full" },
            new[] { "msg_cantaddmore", "It can't take more" }, new[] { "msg_itsbusy", "It's busy" }, new[] { "msg_wontwork", "That won't work" },
            new[] { "piece_chest_wood", "Chest" }, new[] { "piece_chest_blackmetal", "Black metal chest" }, new[] { "piece_workbench", "Workbench" },
        };

        public static void Create(string saveDir)
        {
            Utils.SaveDataPath = saveDir;
            Frames.OnSpawned = Spawned;
            Localization.instance = new Localization();
            foreach (var w in Words) Localization.instance.m_words[w[0]] = w[1];

            _prefabs = new GameObject("_prefabs");
            _prefabs.SetActive(false);
            var main = new GameObject("_GameMain");
            ObjectDB.instance = main.AddComponent<ObjectDB>();
            ZNetScene.instance = main.AddComponent<ZNetScene>();
            main.AddComponent<Minimap>();
            main.AddComponent<MessageHud>();
            main.AddComponent<Chat>();
            main.AddComponent<ZNet>();

            foreach (var row in Items)
            {
                var drop = Prefab((string)row[0]).AddComponent<ItemDrop>();
                var s = drop.m_itemData.m_shared;
                s.m_name = "$" + row[1];
                s.m_itemType = (ItemDrop.ItemData.ItemType)(int)row[3];
                s.m_maxStackSize = (int)row[4];
                s.m_maxQuality = (int)row[5];
                s.m_questItem = (bool)row[6];
                s.m_icon = new Sprite((string)row[0] + "_icon");
                drop.m_itemData.m_dropPrefab = drop.gameObject;
                Localization.instance.m_words[(string)row[1]] = (string)row[2];
                ObjectDB.instance.m_items.Add(drop.gameObject);
            }

            Effect("sfx_lootspawn", 1f);
            Effect("sfx_pickup", 0.25f);
            Effect("sfx_frozenking_doubleslam_explosion", 1f);
            foreach (var vfx in new[] { "vfx_Potion_eitr_minor", "vfx_Potion_health_medium", "vfx_Potion_stamina_medium", "vfx_trollsnow_groundslam" })
                ZNetScene.instance.m_prefabs.Add(Prefab(vfx));

            PieceOf("piece_chest_wood", true, Need("Wood", 10));
            PieceOf("piece_chest_blackmetal", true, Need("FineWood", 10), Need("Coal", 4));
            PieceOf("piece_workbench", false, Need("Wood", 10));

            RecipeOf("Club", 1, Need("Wood", 5));
            RecipeOf("Hammer", 1, Need("Wood", 3), Need("Stone", 2));
            RecipeOf("Bronze", 1, Need("Copper", 2), Need("Tin", 1));
            RecipeOf("ArrowWood", 20, Need("Wood", 8), Need("Flint", 4));
            RecipeOf("Torch", 1, Need("Wood", 1), Need("Resin", 2));

            Station<Smelter>("smelter").m_conversion.AddRange(new[] { Turn("CopperOre", "Copper"), Turn("TinOre", "Tin") });
            Station<Smelter>("kiln").m_conversion.Add(Turn("Wood", "Coal"));
            Station<Fireplace>("fire").m_fuelItem = Drop("Wood");
            Station<CookingStation>("cookingstation").m_conversion.Add(Turn("RawMeat", "CookedMeat"));
            Station<Fermenter>("fermenter").m_conversion.Add(Turn("MeadBaseHealthMinor", "MeadHealthMinor"));

            var gui = new GameObject("GUI", typeof(RectTransform), typeof(Canvas));
            ((RectTransform)gui.transform).sizeDelta = new Vector2(Screen.width, Screen.height);
            var inventory = new GameObject("Inventory_screen", typeof(RectTransform));
            inventory.transform.SetParent(gui.transform, false);
            var invGui = inventory.AddComponent<InventoryGui>();
            invGui.m_playerGrid = inventory.AddComponent<InventoryGrid>();
        }

        // Every effect or piece that appears is told on the console: what, where, and how loud.
        private static void Spawned(GameObject go)
        {
            var sfx = go.GetComponent<ZSFX>();
            System.Console.WriteLine("Spawned " + go.name.Replace("(Clone)", "") + " at " + go.transform.position +
                (sfx != null ? " volume " + sfx.GetVolumeModifier().ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) : ""));
        }

        /// <summary>The local player, with a player id that stays the same for the same name.</summary>
        public static Player SpawnPlayer(string name)
        {
            var p = new GameObject("Player").AddComponent<Player>();
            p.m_playerName = name;
            p.m_playerID = StableId(name);
            p.m_pickupEffects.m_prefabs.Add(ZNetScene.instance.GetPrefab("sfx_pickup"));
            InventoryGui.instance.m_playerGrid.m_inventory = p.GetInventory();
            Player.m_localPlayer = p;
            return p;
        }

        /// <summary>A positive number that stays the same for the same text (FNV-1a).</summary>
        public static long StableId(string text)
        {
            ulong h = 14695981039346656037UL;
            foreach (char c in text) { h ^= c; h *= 1099511628211UL; }
            return (long)(h % 9000000000000000000UL) + 1;
        }

        public static ItemDrop.ItemData NewItem(string prefab, int stack)
        {
            var go = ObjectDB.instance.GetItemPrefab(prefab);
            if (go == null) return null;
            var item = go.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = stack;
            return item;
        }

        public static Recipe FindRecipe(string prefab)
        {
            foreach (var r in ObjectDB.instance.m_recipes) if (r.m_item.name == prefab) return r;
            return null;
        }

        public static T FindStation<T>(string name) where T : Component
        {
            var go = GameObject.Find(name);
            return go != null ? go.GetComponent<T>() : null;
        }

        private static GameObject Prefab(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(_prefabs.transform, false);
            return go;
        }

        private static void Effect(string name, float volume)
        {
            var go = Prefab(name);
            go.AddComponent<ZSFX>().m_volumeModifier = volume;
            ZNetScene.instance.m_prefabs.Add(go);
        }

        private static ItemDrop Drop(string prefab) => ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>();
        private static Piece.Requirement Need(string prefab, int amount) => new Piece.Requirement { m_resItem = Drop(prefab), m_amount = amount };
        private static ItemConversion Turn(string from, string to) => new ItemConversion { m_from = Drop(from), m_to = Drop(to) };

        private static void PieceOf(string name, bool icon, params Piece.Requirement[] needs)
        {
            var piece = Prefab(name).AddComponent<Piece>();
            piece.m_name = "$" + name;
            piece.m_icon = icon ? new Sprite(name + "_icon") : null;
            piece.m_resources = needs;
            ZNetScene.instance.m_prefabs.Add(piece.gameObject);
        }

        private static void RecipeOf(string prefab, int amount, params Piece.Requirement[] needs)
            => ObjectDB.instance.m_recipes.Add(new Recipe { m_item = Drop(prefab), m_amount = amount, m_resources = needs });

        private static T Station<T>(string name) where T : Component => new GameObject(name).AddComponent<T>();
    }
}
