// Stand-in for the game's stations that take fuel or input out of the user's inventory: smelters and
// kilns, fires, cooking stations and fermenters. Not the game's code: one interaction each, looking
// through Inventory.HaveItem or GetItem, then taking one with RemoveItem(name, amount, quality, worldLevelBased).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>What a station turns one item into.</summary>
public class ItemConversion
{
    public ItemDrop m_from;
    public ItemDrop m_to;

    /// <summary>Takes one of the first input the user has (or of the one named by prefab) into the station,
    /// or says there is none.</summary>
    public static ItemConversion TakeOne(Player user, List<ItemConversion> conversions, string prefab, Component station)
    {
        var inv = user.GetInventory();
        foreach (var c in conversions)
        {
            if (prefab != null && c.m_from.name != prefab) continue;
            var item = inv.GetItem(c.m_from.m_itemData.m_shared.m_name);
            if (item == null) continue;
            inv.RemoveItem(item.m_shared.m_name, 1, -1, true);
            MessageHud.Say("$msg_added " + item.m_shared.m_name + " (" + station.name + ")");
            return c;
        }
        ItemConversion wanted = null;
        foreach (var c in conversions) if (wanted == null && (prefab == null || c.m_from.name == prefab)) wanted = c;
        MessageHud.Say(wanted != null ? "$msg_donthaveany " + wanted.m_from.m_itemData.m_shared.m_name : "$msg_wontwork");
        return null;
    }
}

public class Smelter : MonoBehaviour
{
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public int m_queued;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnAddOre(Player user, string prefab)
    {
        if (ItemConversion.TakeOne(user, m_conversion, prefab, this) == null) return false;
        m_queued++;
        return true;
    }
}

public class Fireplace : MonoBehaviour
{
    public ItemDrop m_fuelItem;
    public int m_fuel;
    public int m_maxFuel = 10;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Player user, bool hold, bool alt)
    {
        string fuel = m_fuelItem.m_itemData.m_shared.m_name;
        var inv = user.GetInventory();
        if (!inv.HaveItem(fuel))
        {
            MessageHud.Say("$msg_donthaveany " + fuel);
            return false;
        }
        if (m_fuel >= m_maxFuel)
        {
            MessageHud.Say("$msg_cantaddmore " + fuel);
            return false;
        }
        inv.RemoveItem(fuel, 1, -1, true);
        m_fuel++;
        MessageHud.Say("$msg_added " + fuel + " (" + name + ", fuel " + m_fuel + "/" + m_maxFuel + ")");
        return true;
    }
}

public class CookingStation : MonoBehaviour
{
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public int m_cooking;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnUseItem(Player user, string prefab)
    {
        if (ItemConversion.TakeOne(user, m_conversion, prefab, this) == null) return false;
        m_cooking++;
        return true;
    }
}

public class Fermenter : MonoBehaviour
{
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public string m_content = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(Player user, string prefab)
    {
        if (m_content.Length > 0)
        {
            MessageHud.Say("$msg_itsbusy");
            return false;
        }
        var c = ItemConversion.TakeOne(user, m_conversion, prefab, this);
        if (c == null) return false;
        m_content = c.m_from.m_itemData.m_shared.m_name;
        return true;
    }
}
