using System.Collections.Generic;

namespace ThorsKist
{
    /// <summary>
    /// Counting and taking by name, straight from an inventory's own items.
    ///
    /// Inventory.CountItems and RemoveItem(string, ...) are patched to reach into the Kist, so
    /// the patches and the server use these instead (inside CraftContext.EnterRaw) and never
    /// call back into themselves.
    /// </summary>
    public static class KistStock
    {
        /// <summary>
        /// How many of the named item the inventory holds, over all its stacks. A quality of -1
        /// matches any quality; a null inventory or an empty name gives 0.
        /// </summary>
        public static int Count(Inventory inv, string name, int quality)
        {
            if (inv == null || string.IsNullOrEmpty(name)) return 0;
            List<ItemDrop.ItemData> items = inv.GetAllItems();
            if (items == null) return 0;

            int total = 0;
            foreach (ItemDrop.ItemData item in items)
            {
                if (item == null || item.m_shared == null || item.m_shared.m_name != name) continue;
                if (quality != -1 && item.m_quality != quality) continue;
                total += item.m_stack;
            }
            return total;
        }

        /// <summary>
        /// Removes up to amount of the named item, matched as in Count, stack by stack in the
        /// inventory's own order. Never takes more than there is; a stack that runs out leaves the
        /// inventory.
        /// </summary>
        public static void Take(Inventory inv, string name, int amount, int quality)
        {
            if (inv == null || string.IsNullOrEmpty(name) || amount <= 0) return;
            List<ItemDrop.ItemData> items = inv.GetAllItems();
            if (items == null) return;

            // A copy, since emptied stacks are removed from the real list as we go.
            int left = amount;
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(items))
            {
                if (left <= 0) break;
                if (item == null || item.m_shared == null || item.m_shared.m_name != name) continue;
                if (quality != -1 && item.m_quality != quality) continue;
                if (item.m_stack <= 0) continue;

                int take = item.m_stack < left ? item.m_stack : left;
                left -= take;
                // The one-argument RemoveItem is not patched, so this stays a plain removal.
                if (take >= item.m_stack) inv.RemoveItem(item);
                else item.m_stack -= take;
            }
        }
    }
}
