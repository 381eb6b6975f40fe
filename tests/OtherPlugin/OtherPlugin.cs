using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace OtherPlugin
{
    /// <summary>Another plug-in: it takes over two of the Kist's seams with bool prefixes, and on F9
    /// reports a diagnostic through the Kist.</summary>
    [BepInPlugin("test.greedy", "Greedy Crafter", "1.0")]
    public class Greedy : BaseUnityPlugin
    {
        private void Awake()
        {
            var h = new Harmony("test.greedy");
            var prefix = new HarmonyMethod(typeof(Greedy), nameof(Pass));
            h.Patch(AccessTools.Method(typeof(Inventory), "RemoveItem", new[] { typeof(string), typeof(int), typeof(int), typeof(bool) }), prefix);
            h.Patch(AccessTools.Method(typeof(InventoryGui), "OnSelectedItem"), prefix);
        }

        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.F9)) ThorsKist.KistClient.ReportDiag("greedy crafter checking in");
        }

        public static bool Pass() => true;
    }
}
