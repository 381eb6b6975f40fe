// Stand-in for the game's own types that src/ uses (player, inventory, items, GUI, map, effects,
// input). Not the game's code: plain working versions written from how src/ calls them. The methods
// that src/ patches are declared here, on the types the patches name, and kept from inlining.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// Models the player's inventory as a list of items that each carry a grid slot. Adding an item
/// first tops up stacks with the same name and quality, then fills free slots in row order.
/// Crafting and building count materials with Inventory.CountItems and pay for them through
/// Player.ConsumeResources. ObjectDB.instance must be set before Inventory.Load, because each saved
/// item is rebuilt from its named prefab, and an item with no matching prefab is skipped.
/// MessageHud.Say prints nothing until a MessageHud has run Awake.
/// </summary>
public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6,
            Chest = 7, Ammo = 9, Customization = 10, Legs = 11, Hands = 12, Trophy = 13,
            TwoHandedWeapon = 14, Torch = 15, Misc = 16, Shoulder = 17, Utility = 18, Tool = 19,
            Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22, AmmoNonEquipable = 23, Trinket = 24,
        }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public bool m_questItem;
            public Sprite m_icon;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();
        public Sprite GetIcon() => m_shared.m_icon;

        /// <summary>Prefab name, stack, quality, slot: what Inventory.Load needs to rebuild the item.</summary>
        public void Save(ZPackage pkg)
        {
            // Only the prefab name, stack, quality and slot are written here. The game also saves
            // durability, equipped state and crafter, so those values are lost when an inventory
            // is saved and loaded here.
            pkg.Write(m_dropPrefab != null ? m_dropPrefab.name : "");
            pkg.Write(m_stack);
            pkg.Write(m_quality);
            pkg.Write(m_gridPos);
        }
    }

    /// <summary>Leaves an item on the ground.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        // This makes an empty object named after the prefab, not a copy of the prefab, and it
        // ignores the rotation. The game spawns the item's drop prefab in the world.
        var go = new GameObject(item.m_dropPrefab != null ? item.m_dropPrefab.name : "item");
        go.transform.position = position;
        var drop = go.AddComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        System.Console.WriteLine("Dropped " + amount + " x " + Localization.Text(item.m_shared.m_name) + " at " + position);
        return drop;
    }
}

/// <summary>A grid of width × height slots.</summary>
public class Inventory
{
    private const int Version = 109;
    private readonly string m_name;
    private readonly int m_width;
    private readonly int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (var it in m_inventory)
            if (it.m_gridPos.x == x && it.m_gridPos.y == y) return it;
        return null;
    }

    private static bool Same(ItemDrop.ItemData a, ItemDrop.ItemData b) => a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality;

    private int FreeSlots() => m_width * m_height - m_inventory.Count;

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack < 0) stack = item.m_stack;
        int room = FreeSlots() * item.m_shared.m_maxStackSize;
        foreach (var it in m_inventory)
            if (Same(it, item)) room += Math.Max(0, it.m_shared.m_maxStackSize - it.m_stack);
        return room >= stack;
    }

    /// <summary>Tops up stacks of the same item and quality, then fills the first free slots.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item, item.m_stack)) return false;
        int left = item.m_stack;
        foreach (var it in m_inventory)
        {
            if (left == 0) break;
            if (!Same(it, item)) continue;
            int n = Math.Min(left, it.m_shared.m_maxStackSize - it.m_stack);
            if (n <= 0) continue;
            it.m_stack += n;
            left -= n;
        }
        while (left > 0)
        {
            var slot = FirstFree();
            var put = item.Clone();
            put.m_stack = Math.Min(left, item.m_shared.m_maxStackSize);
            put.m_gridPos = slot;
            put.m_equipped = false;
            m_inventory.Add(put);
            left -= put.m_stack;
        }
        return true;
    }

    private Vector2i FirstFree()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var it in m_inventory.ToArray())
        {
            if (amount <= 0) break;
            if (it.m_shared.m_name != name || (itemQuality >= 0 && it.m_quality != itemQuality)) continue;
            int n = Math.Min(amount, it.m_stack);
            it.m_stack -= n;
            amount -= n;
            if (it.m_stack <= 0) m_inventory.Remove(it);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int n = 0;
        foreach (var it in m_inventory)
            if (it.m_shared.m_name == name && (quality < 0 || it.m_quality == quality)) n += it.m_stack;
        return n;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveItem(string name, bool matchWorldLevel = true)
    {
        foreach (var it in m_inventory)
            if (it.m_shared.m_name == name) return true;
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false)
    {
        foreach (var it in m_inventory)
            if ((isPrefabName ? it.m_dropPrefab.name : it.m_shared.m_name) == name && (quality < 0 || it.m_quality == quality)) return it;
        return null;
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(Version);
        pkg.Write(m_inventory.Count);
        foreach (var it in m_inventory) it.Save(pkg);
    }

    /// <summary>Replaces the contents; each item is rebuilt from the ObjectDB prefab named on the wire, in its own slot.</summary>
    public void Load(ZPackage pkg)
    {
        pkg.ReadInt();
        int count = pkg.ReadInt();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            string prefab = pkg.ReadString();
            int stack = pkg.ReadInt();
            int quality = pkg.ReadInt();
            var pos = pkg.ReadVector2i();
            var go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            if (go == null)
            {
                System.Console.WriteLine("[Warning:Game] " + m_name + ": no item prefab '" + prefab + "'; dropped from the load.");
                continue;
            }
            var item = go.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = stack;
            item.m_quality = quality;
            item.m_gridPos = pos;
            m_inventory.Add(item);
        }
    }
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public Sprite m_icon;
    public Requirement[] m_resources = new Requirement[0];

    /// <summary>One material of a recipe or piece: an item, how many, and of which quality (-1: any).</summary>
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_quality = -1;
        public string Name => m_resItem.m_itemData.m_shared.m_name;
    }
}

public class Recipe
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class EffectList
{
    public List<GameObject> m_prefabs = new List<GameObject>();
    public bool HasEffects() => m_prefabs.Count > 0;

    /// <summary>
    /// The parent, scale, variant and parentId arguments are ignored here, while the game uses them
    /// to place and attach the effects.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent, float scale, int variant, ZDOID parentId)
    {
        var made = new GameObject[m_prefabs.Count];
        for (int i = 0; i < made.Length; i++) made[i] = UnityEngine.Object.Instantiate(m_prefabs[i], basePos, baseRot);
        return made;
    }
}

public class ZSFX : MonoBehaviour
{
    public float m_volumeModifier = 1f;
    public float GetVolumeModifier() => m_volumeModifier;
    public void SetVolumeModifier(float v) => m_volumeModifier = v;
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }

    public long m_playerID;
    public string m_playerName = "";
    public EffectList m_pickupEffects = new EffectList();
    private readonly Inventory m_inventory = new Inventory("Inventory", null, 8, 4);

    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public Inventory GetInventory() => m_inventory;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;
    /// <summary>
    /// This only clears the flag, and triggerEquipEffects is ignored. The game also removes the
    /// item's visuals from the character.
    /// </summary>
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true) { if (item != null) item.m_equipped = false; }

    private bool Enough(Piece.Requirement r) => m_inventory.CountItems(r.Name, r.m_quality, true) >= r.m_amount;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirementItems(Recipe piece)
    {
        foreach (var r in piece.m_resources) if (!Enough(r)) return false;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        // The IsKnown and CanAlmostBuild modes always pass here, while the game checks them
        // against what the player has.
        if (mode != RequirementMode.CanBuild) return true;
        foreach (var r in piece.m_resources) if (!Enough(r)) return false;
        return true;
    }

    /// <summary>The first material of the recipe the player is short of, or null.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Piece.Requirement GetFirstRequiredItem(Recipe recipe)
    {
        foreach (var r in recipe.m_resources) if (!Enough(r)) return r;
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality)
    {
        foreach (var r in requirements) m_inventory.RemoveItem(r.Name, r.m_amount, itemQuality, true);
    }

    /// <summary>Places a build piece at the player's feet, paying its materials.</summary>
    public bool PlacePiece(Piece piece)
    {
        if (!HaveRequirements(piece, RequirementMode.CanBuild))
        {
            MessageHud.Say("$msg_missingrequirement " + piece.m_name);
            return false;
        }
        ConsumeResources(piece.m_resources, 0, -1);
        UnityEngine.Object.Instantiate(piece.gameObject, transform.position, Quaternion.identity);
        MessageHud.Say("Built " + piece.m_name);
        return true;
    }
}

public class InventoryGrid : MonoBehaviour
{
    public Inventory m_inventory;
    public Inventory GetInventory() => m_inventory;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public InventoryGrid m_playerGrid;
    private ItemDrop.ItemData m_dragItem;
    private Recipe m_craftRecipe;
    private bool m_visible;

    private void Awake() => instance = this;

    // The inventory key is read through ZInput, so whatever blocks the game's input blocks it too.
    private void Update()
    {
        if (Player.m_localPlayer == null || !ZInput.GetButtonDown("Inventory")) return;
        m_visible = !m_visible;
        System.Console.WriteLine(m_visible ? "Inventory opened." : "Inventory closed.");
    }

    /// <summary>A left click on a slot picks the item up to drag, or puts the dragged one back.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        if (m_dragItem == null && item != null)
        {
            m_dragItem = item;
            System.Console.WriteLine("Holding " + item.m_stack + " x " + Localization.Text(item.m_shared.m_name) + ".");
        }
        else if (m_dragItem != null)
        {
            System.Console.WriteLine("Put " + Localization.Text(m_dragItem.m_shared.m_name) + " back.");
            m_dragItem = null;
        }
    }

    /// <summary>Shows one material of the selected recipe with how many the player has.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool SetupRequirement(Piece.Requirement req, Player player)
    {
        int have = player.GetInventory().CountItems(req.Name, req.m_quality, true);
        System.Console.WriteLine("  " + Localization.Text(req.Name) + " " + have + "/" + req.m_amount);
        return have >= req.m_amount;
    }

    public void Craft(Recipe recipe)
    {
        m_craftRecipe = recipe;
        DoCrafting(Player.m_localPlayer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoCrafting(Player player)
    {
        var recipe = m_craftRecipe;
        if (recipe == null || player == null) return;
        System.Console.WriteLine("Crafting " + Localization.Text(recipe.m_item.m_itemData.m_shared.m_name) + ":");
        foreach (var r in recipe.m_resources) SetupRequirement(r, player);
        if (!player.HaveRequirementItems(recipe))
        {
            var missing = player.GetFirstRequiredItem(recipe);
            MessageHud.Say("$msg_missingrequirement " + (missing != null ? missing.Name : ""));
            return;
        }
        var made = recipe.m_item.m_itemData.Clone();
        made.m_stack = recipe.m_amount;
        if (!player.GetInventory().CanAddItem(made, made.m_stack))
        {
            MessageHud.Say("$msg_inventoryfull");
            return;
        }
        player.ConsumeResources(recipe.m_resources, 0, -1);
        player.GetInventory().AddItem(made);
        MessageHud.Say("Crafted " + made.m_stack + " x " + made.m_shared.m_name);
    }
}

public class StoreGui : MonoBehaviour
{
    /// <summary>
    /// This always returns false. The game reports whether the trader's store is open.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() => false;
}

/// <summary>The game's input layer, read from the same keys as UnityEngine.Input.</summary>
public static class ZInput
{
    private static KeyCode KeyOf(string name)
    {
        // The keys are fixed here, while the game reads them from rebindable button bindings.
        switch (name)
        {
            case "Inventory": return KeyCode.Tab;
            case "Use": return KeyCode.E;
            case "Jump": return KeyCode.Space;
            default: return Enum.TryParse(name, out KeyCode k) ? k : KeyCode.None;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)] public static bool GetButton(string name) => Input.GetKey(KeyOf(name));
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool GetButtonDown(string name) => Input.GetKeyDown(KeyOf(name));
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool GetButtonUp(string name) => Input.GetKeyUp(KeyOf(name));
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool GetMouseButton(int button) => Input.GetKey(KeyCode.Mouse0 + button);
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool GetMouseButtonDown(int button) => Input.GetKeyDown(KeyCode.Mouse0 + button);
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool GetMouseButtonUp(int button) => Input.GetKeyUp(KeyCode.Mouse0 + button);
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool GetKeyUp(KeyCode key, bool logWarning = true) => Input.GetKeyUp(key);
    /// <summary>
    /// Radial taps, mouse delta, joystick axes and triggers are fixed at false or zero here. The
    /// game reads them from the mouse and the gamepad.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool GetRadialTap() => false;
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool GetRadialMultiTap() => false;
    [MethodImpl(MethodImplOptions.NoInlining)] public static Vector2 GetMouseDelta() => Vector2.zero;
    [MethodImpl(MethodImplOptions.NoInlining)] public static float GetMouseScrollWheel() => Input.mouseScrollDelta.y;
    [MethodImpl(MethodImplOptions.NoInlining)] public static Vector2 GetJoyLeftStick() => Vector2.zero;
    [MethodImpl(MethodImplOptions.NoInlining)] public static Vector2 GetJoyRightStick() => Vector2.zero;
    [MethodImpl(MethodImplOptions.NoInlining)] public static float GetJoyLeftStickX() => 0f;
    [MethodImpl(MethodImplOptions.NoInlining)] public static float GetJoyLeftStickY() => 0f;
    [MethodImpl(MethodImplOptions.NoInlining)] public static float GetJoyRightStickX() => 0f;
    [MethodImpl(MethodImplOptions.NoInlining)] public static float GetJoyRightStickY() => 0f;
    [MethodImpl(MethodImplOptions.NoInlining)] public static float GetJoyLTrigger() => 0f;
    [MethodImpl(MethodImplOptions.NoInlining)] public static float GetJoyRTrigger() => 0f;
}

public class Minimap : MonoBehaviour
{
    public static Minimap instance;

    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
    }

    public readonly List<PinData> m_pins = new List<PinData>();

    private void Awake() => instance = this;

    /// <summary>
    /// The save, isChecked, ownerID and author arguments are ignored here. The game keeps them on
    /// the pin.
    /// </summary>
    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID, Splatform.PlatformUserID author)
    {
        var pin = new PinData { m_name = name, m_type = type, m_pos = pos, m_icon = new Sprite("mapicon_" + type.ToString().ToLowerInvariant()) };
        m_pins.Add(pin);
        return pin;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemovePin(PinData pin) => m_pins.Remove(pin);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ClearPins() => m_pins.Clear();
}

public class MessageHud : MonoBehaviour
{
    public static MessageHud instance;
    public enum MessageType { TopLeft = 1, Center = 2 }

    private void Awake() => instance = this;

    /// <summary>
    /// The message goes to the console, and amount, icon and hideAmount are ignored. The game shows
    /// the message on the HUD.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount, Sprite icon, bool hideAmount, bool localize)
        => System.Console.WriteLine("[" + type + "] " + (localize ? Localization.Text(text) : text));

    /// <summary>A centre message, as the game's own code shows one.</summary>
    public static void Say(string text)
    {
        if (instance != null) instance.ShowMessage(MessageType.Center, text, 0, null, false, true);
    }
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    private void Awake() => instance = this;
    /// <summary>
    /// This always returns false. The game reports whether the chat input has the keyboard.
    /// </summary>
    public bool HasFocus() => false;
}

public class Console : MonoBehaviour
{
    /// <summary>
    /// This always returns false. The game reports whether its console is open.
    /// </summary>
    public static bool IsVisible() => false;
}

/// <summary>Turns $tokens into words, from a table the world fills.</summary>
public class Localization
{
    public static Localization instance;
    private static readonly Regex Token = new Regex(@"\$[a-z0-9_]+");
    public readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    public string Localize(string text) => Token.Replace(text ?? "", m => m_words.TryGetValue(m.Value.Substring(1), out var w) ? w : m.Value);

    public static string Text(string text) => instance != null ? instance.Localize(text) : text;
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public readonly List<GameObject> m_items = new List<GameObject>();
    public readonly List<Recipe> m_recipes = new List<Recipe>();

    public GameObject GetItemPrefab(string name)
    {
        foreach (var go in m_items) if (go.name == name) return go;
        return null;
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public readonly List<GameObject> m_prefabs = new List<GameObject>();

    public GameObject GetPrefab(string name)
    {
        foreach (var go in m_prefabs) if (go.name == name) return go;
        return null;
    }
}

public static class FileHelpers
{
    public enum FileSource { Auto, Local, Legacy, Cloud }
}

public static class Utils
{
    /// <summary>The game's save folder; the host points it into the game folder.</summary>
    public static string SaveDataPath = "";
    /// <summary>
    /// The fileSource argument is ignored here, while the game returns a different folder for local
    /// and cloud saves.
    /// </summary>
    public static string GetSaveDataPath(FileHelpers.FileSource fileSource) => SaveDataPath;
}

namespace Splatform
{
    public struct PlatformUserID { }
}
