using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace ThorsKist
{
    /// <summary>
    /// Finds out whether another mod hooks the same methods, and says so once.
    ///
    /// A mod that wants to take over a method does it with a Harmony <c>Prefix</c> that
    /// returns <c>bool</c>, or rewrites it with a transpiler; those are the patches noted here.
    ///
    /// Scans on the first tick and again when the character first exists.
    /// </summary>
    public static class KistConflicts
    {
        /// <summary>What a patch on this method would put at risk, in the order it matters to a player.</summary>
        public enum Stake { Display, Deposit, Payment }

        public sealed class Conflict
        {
            public string Mod;
            public string Method;
            public bool Replaces;   // a bool prefix; otherwise a transpiler
            public Stake Stake;

            /// <summary>
            /// Mod and method together form the key, so a mod is reported once per method across
            /// scans.
            /// </summary>
            public string Key { get { return Mod + "|" + Method; } }
        }

        private static readonly List<Conflict> _found = new List<Conflict>();
        private static readonly HashSet<string> _seen = new HashSet<string>();
        private static int _scans;
        private static bool _sawPlayer;
        private static bool _told;

        /// <summary>True when at least one conflict may cost the player something, i.e. the dialog is worth showing.</summary>
        public static bool AnyWorthTelling
        {
            get
            {
                foreach (var c in _found) if (c.Stake != Stake.Display) return true;
                return false;
            }
        }

        /// <summary>
        /// The live list is returned, not a copy.
        /// </summary>
        public static IList<Conflict> All { get { return _found; } }

        /// <summary>
        /// Only the dialog flag is cleared; the conflicts found and the keys seen stay.
        /// </summary>
        public static void Reset() { _told = false; }

        public static void Tick()
        {
            // The first tick only scans; the dialog waits for a local player.
            if (_scans == 0)
            {
                _scans++;
                Scan();
                return;
            }
            else if (!_sawPlayer && Player.m_localPlayer != null)
            {
                _sawPlayer = true;
                Scan(); // mods that initialise late patch lazily
            }

            // The dialog appears once, and only for conflicts whose stake is above Display.
            if (_told || !AnyWorthTelling || Player.m_localPlayer == null) return;
            _told = true;
            KistDialog.Show("THOR'S KIST - SHARED HOOKS", Report());
        }

        // ---------------- the scan ----------------

        /// <summary>
        /// Our own seams, by declaring type. Enumerated rather than named one at a time so
        /// the stake table below is the only place a method's meaning is written down.
        /// </summary>
        private static IEnumerable<MethodBase> Seams()
        {
            var h = Main.HarmonyInstance;
            if (h == null) yield break;
            IEnumerable<MethodBase> ours;
            try { ours = h.GetPatchedMethods(); }
            catch (Exception e)
            {
                Main.Log.LogWarning("ThorsKist: could not list our own patches: " + e.Message);
                yield break;
            }

            foreach (var m in ours)
            {
                if (m == null || m.DeclaringType == null) continue;
                var t = m.DeclaringType;
                // Only patched methods on these three types are checked for other owners.
                if (t == typeof(Inventory) || t == typeof(Player) || t == typeof(InventoryGui))
                    yield return m;
            }
        }

        private static Stake StakeOf(MethodBase m)
        {
            switch (m.Name)
            {
                // Methods that count or take items decide whether a cost is really charged, which
                // ranks them highest.
                case "ConsumeResources":
                case "CountItems":
                case "RemoveItem":
                case "HaveItem":
                case "GetItem":
                    return Stake.Payment;
                case "DoCrafting":
                    return Stake.Display;
                case "OnSelectedItem":
                    return Stake.Deposit;
            }
            // Any method not listed here is treated as Display.
            return Stake.Display;
        }

        private static void Scan()
        {
            int seams = 0;
            foreach (var m in Seams())
            {
                seams++;
                string method = (m.DeclaringType != null ? m.DeclaringType.Name + "." : "") + m.Name;
                Patches info;
                try { info = Harmony.GetPatchInfo(m); }
                catch (Exception e)
                {
                    Main.Log.LogWarning("ThorsKist: could not read patches on " + method + ": " + e.Message);
                    continue;
                }
                if (info == null) continue;

                var stake = StakeOf(m);

                foreach (var p in info.Prefixes)
                {
                    if (p.owner == Main.GUID) continue;            // our own, never a conflict
                    var patch = p.PatchMethod;
                    if (patch == null) continue;
                    // Only a bool prefix can skip the original, so void prefixes are not noted.
                    if (patch.ReturnType != typeof(bool)) continue;          // logs its inputs, does not take over
                    Note(p, method, stake, true);
                }
                foreach (var p in info.Transpilers)
                {
                    if (p.owner == Main.GUID) continue;
                    Note(p, method, stake, false);
                }
            }
            Main.Log.LogInfo("ThorsKist: conflict scan looked at " + seams + " crafting seam(s), found " + _found.Count + " conflict(s).");
        }

        private static void Note(Patch p, string method, Stake stake, bool replaces)
        {
            var c = new Conflict { Mod = ModName(p), Method = method, Replaces = replaces, Stake = stake };
            // Conflicts that were already seen are ignored, so a second scan adds only new ones.
            if (!_seen.Add(c.Key)) return;
            _found.Add(c);

            string how = replaces ? "may take over " : "rewrites ";
            string msg = "ThorsKist: " + c.Mod + " " + how + method;

            if (stake == Stake.Payment)
                Main.Log.LogWarning(msg + " -- if it does, the Kist can be counted toward a cost and never charged for it.");
            else if (stake == Stake.Deposit)
                Main.Log.LogWarning(msg + " -- if it does, an Alt-click deposit may not reach the Kist. Crafting is unaffected.");
            else
                Main.Log.LogInfo(msg + " -- Kist amounts on screen may be wrong; payment is unaffected.");
        }

        private static string ModName(Patch p)
        {
            // Tried in turn: plugin name by key or GUID, then the assembly that declares the
            // patch, then the raw owner, then a fixed label.
            string owner = p.owner;
            try
            {
                foreach (var kv in Chainloader.PluginInfos)
                    if (kv.Value != null && kv.Value.Metadata != null
                        && (kv.Key == owner || kv.Value.Metadata.GUID == owner))
                        return kv.Value.Metadata.Name;
            }
            catch { }

            // Fall back to the assembly that declares the patch method.
            try
            {
                var d = p.PatchMethod;
                if (d != null && d.DeclaringType != null)
                {
                    string asm = d.DeclaringType.Assembly.GetName().Name;
                    if (!string.IsNullOrEmpty(asm)) return asm;
                }
            }
            catch { }

            if (!string.IsNullOrEmpty(owner)) return owner;
            return "another mod";
        }

        // ---------------- the one-time dialog ----------------

        public static string Report()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("Another mod hooks the same game code Thor's Kist uses.\n");
            sb.Append("<i>This is a heads-up, not a fault. It may never affect you.</i>\n");

            Section(sb, Stake.Payment, "Could affect crafting",
                "If it takes over, the Kist may be counted toward a recipe and never charged for it. Setting <b>craftFromKist = false</b> stops the Kist offering materials it cannot charge for.");

            Section(sb, Stake.Deposit, "Could affect depositing",
                "If it takes over, an Alt-click may not reach the Kist. Crafting is unaffected, and the Kist window still deposits normally.");

            sb.Append("\nThe log line <b>\"Kist paid ...\"</b> appears whenever the vault actually pays, ");
            sb.Append("so you can always tell a real problem from materials simply coming from elsewhere.");
            return sb.ToString();
        }

        private static void Section(System.Text.StringBuilder sb, Stake stake, string heading, string consequence)
        {
            bool any = false;
            foreach (var c in _found)
            {
                if (c.Stake != stake) continue;
                if (!any) { sb.Append("\n<b>").Append(heading).Append("</b>\n"); any = true; }
                sb.Append("   ").Append(c.Mod).Append(' ')
                  .Append(c.Replaces ? "may take over " : "rewrites ").Append(c.Method)
                  .Append('\n');
            }
            // The consequence line follows only when the section had at least one entry; Display
            // conflicts never get a section.
            if (any) sb.Append("   ").Append(consequence).Append('\n');
        }
    }
}
