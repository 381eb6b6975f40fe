using System;
using System.Collections.Generic;
using UnityEngine;

namespace ThorsKist
{
    /// <summary>
    /// Items travel between the server and a player as real inventory files, not as
    /// hand-picked fields.
    ///
    /// The game itself saves and loads inventories this way, so every field an item carries
    /// (quality, variant, durability and so on) survives the trip, including fields the game
    /// adds later.
    /// </summary>
    public static class ItemWire
    {
        // kept in step with Inventory.m_version
        private const int InventoryVersion = 109;

        /// <summary>A list of items as a small inventory file.</summary>
        public static void WriteItems(ZPackage pkg, List<ItemDrop.ItemData> items)
        {
            // The version is written first so Inventory.Load on the other side reads the stream in
            // the layout it expects.
            pkg.Write(InventoryVersion);
            // The count is written as a ushort, so a list longer than 65535 items would wrap.
            pkg.Write((ushort)items.Count);
            for (int i = 0; i < items.Count; i++) items[i].Save(pkg);
        }

        /// <summary>One item, as an inventory file.</summary>
        public static void WriteItem(ZPackage pkg, ItemDrop.ItemData item)
        {
            pkg.Write(InventoryVersion);
            // A single item uses the same layout as a list of one, so ReadItems reads both.
            pkg.Write((ushort)1);
            item.Save(pkg);
        }

        /// <summary>
        /// Reads an inventory file through a throwaway inventory and hands back its items.
        /// </summary>
        public static List<ItemDrop.ItemData> ReadItems(ZPackage pkg)
        {
            // The scratch inventory is 8 by 256 slots so a full received list fits before
            // GetAllItems copies it out.
            var scratch = new Inventory("tk_scratch", null, 8, 256);
            scratch.Load(pkg);
            return new List<ItemDrop.ItemData>(scratch.GetAllItems());
        }
    }
}
