using HarmonyLib;

namespace ThorsKist
{
    /// <summary>
    /// Feeding a smelter, kiln, fire, cooking station or fermenter draws on the Kist the way a craft does:
    /// each interaction opens a scope, so the CountItems and RemoveItem patches see the Kist and record
    /// what it pays, and closing the scope reports that to the server.
    /// </summary>
    [HarmonyPatch]
    public static class StationScope
    {
        private static int _open;

        // A station that threw never reached its postfix; its scope ends with the frame.
        public static void FrameReset()
        {
            if (_open == 0) return;
            while (_open > 0) { _open--; CraftContext.Pop(); }
            CraftContext.FlushDraws();
        }

        private static void Open() { _open++; CraftContext.Push(); }

        private static void Close()
        {
            if (_open == 0) return;
            _open--;
            CraftContext.Pop();
            CraftContext.FlushDraws();
        }

        [HarmonyPatch(typeof(Smelter), "OnAddOre")]
        [HarmonyPrefix] public static void SmelterPre()  { Open(); }
        [HarmonyPatch(typeof(Smelter), "OnAddOre")]
        [HarmonyPostfix] public static void SmelterPost() { Close(); }

        [HarmonyPatch(typeof(Fireplace), "Interact")]
        [HarmonyPrefix] public static void FirePre()  { Open(); }
        [HarmonyPatch(typeof(Fireplace), "Interact")]
        [HarmonyPostfix] public static void FirePost() { Close(); }

        [HarmonyPatch(typeof(CookingStation), "OnUseItem")]
        [HarmonyPrefix] public static void CookPre()  { Open(); }
        [HarmonyPatch(typeof(CookingStation), "OnUseItem")]
        [HarmonyPostfix] public static void CookPost() { Close(); }

        [HarmonyPatch(typeof(Fermenter), "AddItem")]
        [HarmonyPrefix] public static void FermentPre()  { Open(); }
        [HarmonyPatch(typeof(Fermenter), "AddItem")]
        [HarmonyPostfix] public static void FermentPost() { Close(); }

        private static bool SeesKist(Inventory inv)
        {
            return _open > 0 && CraftContext.Active && CraftContext.IsPlayerInventory(inv) && KistClient.Kist != null;
        }

        // A station asks whether the player has any fuel before it takes one.
        [HarmonyPatch(typeof(Inventory), "HaveItem")]
        [HarmonyPostfix]
        public static void HaveItem(Inventory __instance, string name, ref bool __result)
        {
            if (__result || !SeesKist(__instance)) return;

            CraftContext.EnterRaw();
            try { __result = KistStock.Count(KistClient.Kist, name, -1) > 0; }
            finally { CraftContext.ExitRaw(); }
        }

        // ...or picks the stack it will take from; with none of the player's own, one of the Kist's.
        [HarmonyPatch(typeof(Inventory), "GetItem")]
        [HarmonyPostfix]
        public static void GetItem(Inventory __instance, string name, int quality, bool isPrefabName, ref ItemDrop.ItemData __result)
        {
            if (__result != null || isPrefabName || !SeesKist(__instance)) return;

            foreach (ItemDrop.ItemData it in KistClient.Kist.GetAllItems())
                if (it.m_shared.m_name == name && (quality < 0 || it.m_quality == quality)) { __result = it; return; }
        }
    }
}
