using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ThorsKist
{
    [BepInPlugin(GUID, MODNAME, VERSION)]
    [BepInProcess("valheim.exe")]
    [BepInProcess("valheim_server.exe")]
    public class Main : BaseUnityPlugin
    {
        public const string MODNAME = "Thor's Kist";
        public const string AUTHOR = "zalsatec";
        public const string GUID = AUTHOR + "_ThorsKist";
        public const string VERSION = "0.8.5";

        public static Main Instance;
        public static ManualLogSource Log;
        private static Harmony _harmony;

        public static Harmony HarmonyInstance { get { return _harmony; } }

        public static ConfigEntry<bool> ModEnable;
        public static ConfigEntry<int> ConfigVersion;
        public static ConfigEntry<KeyboardShortcut> DepositModifier;
        public static ConfigEntry<KeyboardShortcut> OpenKistKey;
        public static ConfigEntry<bool> UnlimitedRange;
        public static ConfigEntry<float> DepositRadius;
        public static ConfigEntry<float> TakeRadius;
        public static ConfigEntry<float> CraftRadius;
        public static ConfigEntry<float> AnchorRadius;
        public static ConfigEntry<bool> CraftFromKist;
        public static ConfigEntry<int> KistRows;
        public static ConfigEntry<bool> DepositSound;
        public static ConfigEntry<bool> DepositVfx;
        public static ConfigEntry<string> DepositSfxPrefab;
        public static ConfigEntry<string> DepositVfxPrefab;
        public static ConfigEntry<bool> TakeSound;
        public static ConfigEntry<float> DepositVolume;
        public static ConfigEntry<float> TakeVolume;
        public static ConfigEntry<bool> AnchorEffects;
        public static ConfigEntry<string> AnchorSfxPrefab;
        public static ConfigEntry<string> AnchorVfxPrefab;
        public static ConfigEntry<string> AnchorFallVfxPrefab;
        public static ConfigEntry<float> AnchorVolume;
        public static ConfigEntry<float> AnchorDropHeight;
        public static ConfigEntry<float> AnchorDropSeconds;
        public static ConfigEntry<bool> MapPin;
        public static ConfigEntry<string> MapPinPrefab;
        public static ConfigEntry<float> UiScale;
        public static ConfigEntry<int> ScrollRowsPerNotch;
        public static ConfigEntry<SortMode> KistSortMode;
        public static ConfigEntry<int> MinHirdSize;
        public static ConfigEntry<string> AnchorCostPrefab;
        public static ConfigEntry<int> AnchorCostAmount;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            ModEnable = Config.Bind("General", "modEnable", true, "Master switch. False disables every part of Thor's Kist.");
            ConfigVersion = Config.Bind("General", "configVersion", 0, "Internal. Lets the mod correct settings whose defaults changed. Do not edit.");

            DepositModifier = Config.Bind("Keys", "depositModifier", new KeyboardShortcut(KeyCode.LeftAlt),
                "Hold this while LEFT-CLICKING an item in your inventory to send it to the Kist.");
            OpenKistKey = Config.Bind("Keys", "openKist", new KeyboardShortcut(KeyCode.F3),
                "Opens and closes the Kist window.");

            UnlimitedRange = Config.Bind("Range", "unlimitedRange", false,
                "True ignores every radius below -- the Kist reaches the whole world.");
            DepositRadius = Config.Bind("Range", "depositRadius", 100f,
                new ConfigDescription("Metres from the Kist anchor within which you may deposit.", new AcceptableValueRange<float>(1f, 100000f)));
            TakeRadius = Config.Bind("Range", "takeRadius", 100f,
                new ConfigDescription("Metres from the Kist anchor within which you may take.", new AcceptableValueRange<float>(1f, 100000f)));
            CraftRadius = Config.Bind("Range", "craftRadius", 100f,
                new ConfigDescription("Metres from the Kist anchor within which crafting stations, smelters, kilns, fires and fermenters may draw on the Kist.", new AcceptableValueRange<float>(1f, 100000f)));
            AnchorRadius = Config.Bind("Range", "anchorRadius", 100f,
                new ConfigDescription("Every hird member who is online must be within this many metres of the new spot before the Kist can be re-anchored. Server-side setting: only the host's value counts.", new AcceptableValueRange<float>(1f, 100000f)));

            CraftFromKist = Config.Bind("Crafting", "craftFromKist", true,
                "Let crafting stations, the build hammer and repairs consume materials straight out of the Kist. Also covers feeding smelters, kilns, fireplaces, cooking stations and fermenters.");

            KistRows = Config.Bind("Vault", "kistRows", 64,
                new ConfigDescription("Rows of 8 slots in the vault. 64 rows = 512 stacks. Server-side setting.", new AcceptableValueRange<int>(4, 256)));

            DepositSound = Config.Bind("Feedback", "depositSound", true, "Play a sound when you store an item.");
            DepositVfx = Config.Bind("Feedback", "depositVfx", true, "Show an effect when you store an item.");
            DepositSfxPrefab = Config.Bind("Feedback", "depositSfxPrefab", "sfx_lootspawn",
                "Name of the game sound prefab played on deposit. Any prefab in ZNetScene works.");
            DepositVfxPrefab = Config.Bind("Feedback", "depositVfxPrefab", "vfx_Potion_eitr_minor",
                "Name of the game effect prefab shown on deposit. Any prefab in ZNetScene works. The eitr effect is blue; vfx_Potion_health_medium is red and vfx_Potion_stamina_medium yellow.");
            TakeSound = Config.Bind("Feedback", "takeSound", true, "Play the usual pickup sound when an item arrives from the Kist.");
            DepositVolume = Config.Bind("Feedback", "depositVolume", 1.5f,
                new ConfigDescription("Multiplies the deposit sound's volume.", new AcceptableValueRange<float>(0.1f, 10f)));
            TakeVolume = Config.Bind("Feedback", "takeVolume", 4f,
                new ConfigDescription("Multiplies the pickup sound's volume. The vanilla pickup effect is quiet by design because you are usually standing on the item.", new AcceptableValueRange<float>(0.1f, 10f)));
            AnchorEffects = Config.Bind("Feedback", "anchorEffects", true, "Play the slam when a hird is founded or its Kist is re-anchored.");
            AnchorSfxPrefab = Config.Bind("Feedback", "anchorSfxPrefab", "sfx_frozenking_doubleslam_explosion", "Sound prefab for the Kist landing.");
            AnchorVfxPrefab = Config.Bind("Feedback", "anchorVfxPrefab", "vfx_trollsnow_groundslam", "Effect prefab for the impact where the Kist lands.");
            AnchorFallVfxPrefab = Config.Bind("Feedback", "anchorFallVfxPrefab", "vfx_Potion_eitr_minor",
                "Effect prefab that falls from the sky before the impact.");
            AnchorVolume = Config.Bind("Feedback", "anchorVolume", 1.5f,
                new ConfigDescription("Multiplies the anchor slam's volume.", new AcceptableValueRange<float>(0.1f, 10f)));
            AnchorDropHeight = Config.Bind("Feedback", "anchorDropHeight", 12f,
                new ConfigDescription("How far above the ground the Kist starts its fall, in metres.", new AcceptableValueRange<float>(1f, 60f)));
            AnchorDropSeconds = Config.Bind("Feedback", "anchorDropSeconds", 0.45f,
                new ConfigDescription("How long the fall takes.", new AcceptableValueRange<float>(0.05f, 3f)));

            MapPin = Config.Bind("Interface", "mapPin", true,
                "Mark the Kist on your map. The pin follows the hird and cannot be deleted by hand.");
            MapPinPrefab = Config.Bind("Interface", "mapPinPrefab", "piece_chest_wood",
                "Build piece whose icon the Kist pin borrows. Any prefab with a Piece component works -- piece_chest_treasure, piece_chest_blackmetal and piece_chest_barrel are all real alternatives.");
            UiScale = Config.Bind("Interface", "uiScale", 1f,
                new ConfigDescription("Scales the Kist window's text and rows. Below 1 fits more on screen.", new AcceptableValueRange<float>(0.6f, 1.6f)));
            ScrollRowsPerNotch = Config.Bind("Interface", "scrollRowsPerNotch", 5,
                new ConfigDescription("How many rows one notch of the mouse wheel moves the item list.", new AcceptableValueRange<int>(1, 25)));
            KistSortMode = Config.Bind("Interface", "sortMode", SortMode.Name,
                "How the Kist list is ordered. Set from the buttons in the window; stored here so it survives between sessions. Name is A-Z, Quantity puts the biggest hoards first, Progression runs Meadows to Deep North, and Category groups wood with wood and ore with ore.");

            AnchorCostPrefab = Config.Bind("Server", "anchorCostPrefab", "SurtlingCore",
                "Item the founder must carry and spend to re-anchor the Kist. A prefab name, not a display name. Empty means free. Server-side setting: only the host's value counts.");
            AnchorCostAmount = Config.Bind("Server", "anchorCostAmount", 25,
                new ConfigDescription("How many of anchorCostPrefab a re-anchor costs. Server-side setting.", new AcceptableValueRange<int>(0, 999)));
            MinHirdSize = Config.Bind("Server","minHirdSize",2,
                new ConfigDescription("How many members a hird needs before its Kist unlocks. The point of a hird is that it is shared, so the default is 2. Server-side setting: only the host's value counts.", new AcceptableValueRange<int>(1, 10)));

            MigrateConfig();
            if (!ModEnable.Value)
            {
                Log.LogInfo("ThorsKist disabled by config.");
                return;
            }

            _harmony = new Harmony(GUID);
            _harmony.PatchAll(Assembly.GetExecutingAssembly());
            Log.LogInfo("ThorsKist " + VERSION + " loaded.");
        }

        // BepInEx keeps a loaded .cfg as-is, so changing a default in code does not reach players already holding one.
        // Each change that has hurt anyone gets a numbered fix-up here instead.
        private void MigrateConfig()
        {
            if (ConfigVersion.Value >= 1) return;

            if (ConfigVersion.Value < 1 && DepositVfxPrefab.Value == "vfx_Potion_health_medium")
            {
                DepositVfxPrefab.Value = "vfx_Potion_eitr_minor";
                Log.LogInfo("ThorsKist: deposit effect moved from the red health potion to the blue eitr one.");
            }

            ConfigVersion.Value = 1;
            Config.Save();
        }

        private void Update()
        {
            if (!ModEnable.Value) return;
            StationScope.FrameReset();
            KistConflicts.Tick();
            KistDialog.Tick();
            KistUI.Tick();
            KistClient.Tick();
            KistMap.Tick();
        }

        private void OnDestroy()
        {
            if (_harmony != null) _harmony.UnpatchSelf();
        }
    }

    public static class CraftContext
    {
        private static int _depth;
        private static int _reentry;

        public static bool Active { get { return _depth > 0 && _reentry == 0 && KistClient.CanCraft; } }

        public static void Push() { _depth++; }
        public static void Pop()  { if (_depth > 0) _depth--; }

        // For the few of our own calls that want the player's inventory as it really is.
        public static void EnterRaw() { _reentry++; }
        public static void ExitRaw()  { if (_reentry > 0) _reentry--; }

        public static bool IsPlayerInventory(Inventory inv)
        {
            Player p = Player.m_localPlayer;
            return p != null && inv != null && inv == p.GetInventory();
        }

        // Settles every draw recorded since the last call. Called at the end of each recipe so one bill's
        // worth of small takes from the Kist becomes one message rather than one per resource.
        public static void FlushDraws()
        {
            if (PendingDraws.Count == 0) return;

            System.Text.StringBuilder sb = new System.Text.StringBuilder("ThorsKist: Kist paid");
            for (int i = 0; i < PendingDraws.Count; i++)
                sb.Append(i == 0 ? " " : ", ").Append(PendingDraws[i].Amount).Append(" x ").Append(PendingDraws[i].Name);
            Main.Log.LogInfo(sb.ToString());

            KistClient.ReportCraftConsume(new List<CraftDraw>(PendingDraws));
            PendingDraws.Clear();
        }

        public static void Record(string name, int amount, int quality)
        {
            foreach (CraftDraw d in PendingDraws)
                if (d.Name == name && d.Quality == quality) { d.Amount += amount; return; }

            PendingDraws.Add(new CraftDraw { Name = name, Amount = amount, Quality = quality });
        }

        public static readonly List<CraftDraw> PendingDraws = new List<CraftDraw>();
    }

    [HarmonyPatch]
    public static class Patches_CraftScope
    {
        [HarmonyPatch(typeof(Player), "HaveRequirementItems")]
        [HarmonyPrefix] public static void HaveItemsPre()  { CraftContext.Push(); }
        [HarmonyPatch(typeof(Player), "HaveRequirementItems")]
        [HarmonyPostfix] public static void HaveItemsPost() { CraftContext.Pop(); }

        [HarmonyPatch(typeof(Player), "HaveRequirements", new[] { typeof(Piece), typeof(Player.RequirementMode) })]
        [HarmonyPrefix] public static void HavePiecePre()  { CraftContext.Push(); }
        [HarmonyPatch(typeof(Player), "HaveRequirements", new[] { typeof(Piece), typeof(Player.RequirementMode) })]
        [HarmonyPostfix] public static void HavePiecePost() { CraftContext.Pop(); }

        [HarmonyPatch(typeof(Player), "GetFirstRequiredItem")]
        [HarmonyPrefix] public static void FirstReqPre()  { CraftContext.Push(); }
        [HarmonyPatch(typeof(Player), "GetFirstRequiredItem")]
        [HarmonyPostfix] public static void FirstReqPost() { CraftContext.Pop(); }

        [HarmonyPatch(typeof(InventoryGui), "SetupRequirement")]
        [HarmonyPrefix] public static void SetupReqPre()  { CraftContext.Push(); }
        [HarmonyPatch(typeof(InventoryGui), "SetupRequirement")]
        [HarmonyPostfix] public static void SetupReqPost() { CraftContext.Pop(); }

        // DoCrafting's own can-craft check runs before ConsumeResources, so it needs the same eyes.
        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        [HarmonyPriority(Priority.First)]
        [HarmonyPrefix] public static void DoCraftingPre()  { CraftContext.Push(); }
        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        [HarmonyPostfix] public static void DoCraftingPost() { CraftContext.Pop(); CraftContext.FlushDraws(); }

        [HarmonyPatch(typeof(Player), "ConsumeResources")]
        [HarmonyPrefix] public static void ConsumePre()  { CraftContext.Push(); }
        [HarmonyPatch(typeof(Player), "ConsumeResources")]
        [HarmonyPostfix] public static void ConsumePost() { CraftContext.Pop(); CraftContext.FlushDraws(); }
    }

    [HarmonyPatch(typeof(Inventory), "CountItems")]
    public static class Patches_CountItems
    {
        [HarmonyPostfix]
        public static void Postfix(Inventory __instance, string name, int quality, bool matchWorldLevel, ref int __result)
        {
            if (!CraftContext.Active) return;
            if (!CraftContext.IsPlayerInventory(__instance)) return;

            Inventory kist = KistClient.Kist;
            if (kist == null) return;

            CraftContext.EnterRaw();
            try { __result += KistStock.Count(kist, name, quality); }
            finally { CraftContext.ExitRaw(); }
        }
    }

    [HarmonyPatch(typeof(Inventory), "RemoveItem",
        new[] { typeof(string), typeof(int), typeof(int), typeof(bool) })]
    public static class Patches_RemoveItem
    {
        [HarmonyPrefix]
        public static void Prefix(Inventory __instance, string name, ref int amount, int itemQuality, bool worldLevelBased, out int __state)
        {
            __state = 0;
            if (!CraftContext.Active) return;
            if (!CraftContext.IsPlayerInventory(__instance)) return;
            if (KistClient.Kist == null) return;

            CraftContext.EnterRaw();
            int own;
            try { own = __instance.CountItems(name, itemQuality, worldLevelBased); }
            finally { CraftContext.ExitRaw(); }

            if (amount <= own) return;

            __state = amount - own;
            amount = own;
        }

        [HarmonyPostfix]
        public static void Postfix(Inventory __instance, string name, int itemQuality, int __state)
        {
            if (__state <= 0) return;

            Inventory kist = KistClient.Kist;
            if (kist == null) return;

            CraftContext.EnterRaw();
            try
            {
                int inKist = KistStock.Count(kist, name, itemQuality);
                int take = __state < inKist ? __state : inKist;
                if (take <= 0)
                {
                    Main.Log.LogWarning("ThorsKist: needed " + __state + " x " + name +
                        " (quality " + itemQuality + ") from the Kist, but it holds none that match -- nothing charged.");
                    return;
                }

                KistStock.Take(kist, name, take, itemQuality);
                CraftContext.Record(name, take, itemQuality);
            }
            finally { CraftContext.ExitRaw(); }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
    public static class Patches_Deposit
    {
        [HarmonyPriority(Priority.First)]
        [HarmonyPrefix]
        public static bool Prefix(InventoryGrid grid, ItemDrop.ItemData item, ItemDrop.ItemData ___m_dragItem)
        {
            if (!Main.ModEnable.Value) return true;
            if (item == null) return true;
            if (!Main.DepositModifier.Value.IsPressed()) return true;
            if (___m_dragItem != null) return true;

            Player p = Player.m_localPlayer;
            if (p == null) return true;
            Inventory inv = p.GetInventory();
            if (grid == null || grid.GetInventory() != inv) return true;

            if (!KistClient.InHird)
            {
                KistClient.Message("You have no hird. Press " + Main.OpenKistKey.Value.MainKey + " to found one.");
                return false;
            }
            if (!KistClient.KistUnlocked)
            {
                KistClient.Message("The Kist stays shut until the hird has " + KistClient.MinHirdSize + " members.");
                return false;
            }
            if (!KistClient.InRange(Main.DepositRadius.Value))
            {
                KistClient.Message("Too far from the Kist (" + Mathf.RoundToInt(KistClient.DistanceToAnchor) + "m of " + Mathf.RoundToInt(Main.DepositRadius.Value) + "m).");
                return false;
            }
            if (item.m_shared.m_questItem)
            {
                KistClient.Message("$msg_cantstoreitem");
                return false;
            }

            if (item.m_equipped) p.UnequipItem(item, false);

            if (KistClient.Deposit(inv, item, item.m_stack)) KistFx.Deposit();
            return false;
        }
    }

    // While the Kist window or one of its dialogs is up, report every game input as idle.
    [HarmonyPatch]
    public static class Patches_Input
    {
        [HarmonyPatch(typeof(StoreGui), "IsVisible"), HarmonyPostfix]
        public static void StoreGuiVisible(ref bool __result)
        {
            if (Blocked) __result = true;
        }

        private static bool Blocked { get { return KistUI.BlocksGameInput || KistDialog.IsOpen; } }

        [HarmonyPatch(typeof(ZInput), "GetButton", new[] { typeof(string) })]        [HarmonyPostfix] public static void Button(ref bool __result)        { if (Blocked) __result = false; }
        [HarmonyPatch(typeof(ZInput), "GetButtonDown", new[] { typeof(string) })]    [HarmonyPostfix] public static void ButtonDown(ref bool __result)    { if (Blocked) __result = false; }
        [HarmonyPatch(typeof(ZInput), "GetButtonUp", new[] { typeof(string) })]      [HarmonyPostfix] public static void ButtonUp(ref bool __result)      { if (Blocked) __result = false; }

        [HarmonyPatch(typeof(ZInput), "GetMouseButton", new[] { typeof(int) })]      [HarmonyPostfix] public static void MouseButton(ref bool __result)     { if (Blocked) __result = false; }
        [HarmonyPatch(typeof(ZInput), "GetMouseButtonDown", new[] { typeof(int) })]  [HarmonyPostfix] public static void MouseButtonDown(ref bool __result) { if (Blocked) __result = false; }
        [HarmonyPatch(typeof(ZInput), "GetMouseButtonUp", new[] { typeof(int) })]    [HarmonyPostfix] public static void MouseButtonUp(ref bool __result)   { if (Blocked) __result = false; }

        [HarmonyPatch(typeof(ZInput), "GetKey", new[] { typeof(KeyCode), typeof(bool) })]     [HarmonyPostfix] public static void Key(ref bool __result)     { if (Blocked) __result = false; }
        [HarmonyPatch(typeof(ZInput), "GetKeyDown", new[] { typeof(KeyCode), typeof(bool) })] [HarmonyPostfix] public static void KeyDown(ref bool __result) { if (Blocked) __result = false; }
        [HarmonyPatch(typeof(ZInput), "GetKeyUp", new[] { typeof(KeyCode), typeof(bool) })]   [HarmonyPostfix] public static void KeyUp(ref bool __result)   { if (Blocked) __result = false; }

        [HarmonyPatch(typeof(ZInput), "GetRadialTap")]              [HarmonyPostfix] public static void RadialTap(ref bool __result)    { if (Blocked) __result = false; }
        [HarmonyPatch(typeof(ZInput), "GetRadialMultiTap")]         [HarmonyPostfix] public static void RadialMultiTap(ref bool __result) { if (Blocked) __result = false; }

        [HarmonyPatch(typeof(ZInput), "GetMouseDelta")]             [HarmonyPostfix] public static void MouseDelta(ref Vector2 __result) { if (Blocked) __result = Vector2.zero; }
        [HarmonyPatch(typeof(ZInput), "GetMouseScrollWheel")]       [HarmonyPostfix] public static void ScrollWheel(ref float __result)  { if (Blocked) __result = 0f; }

        [HarmonyPatch(typeof(ZInput), "GetJoyLeftStick")]   [HarmonyPostfix] public static void JoyLeft(ref Vector2 __result)  { if (Blocked) __result = Vector2.zero; }
        [HarmonyPatch(typeof(ZInput), "GetJoyRightStick")]  [HarmonyPostfix] public static void JoyRight(ref Vector2 __result) { if (Blocked) __result = Vector2.zero; }
        [HarmonyPatch(typeof(ZInput), "GetJoyLeftStickX")]  [HarmonyPostfix] public static void JoyLeftX(ref float __result)   { if (Blocked) __result = 0f; }
        [HarmonyPatch(typeof(ZInput), "GetJoyLeftStickY")]  [HarmonyPostfix] public static void JoyLeftY(ref float __result)   { if (Blocked) __result = 0f; }
        [HarmonyPatch(typeof(ZInput), "GetJoyRightStickX")] [HarmonyPostfix] public static void JoyRightX(ref float __result)  { if (Blocked) __result = 0f; }
        [HarmonyPatch(typeof(ZInput), "GetJoyRightStickY")] [HarmonyPostfix] public static void JoyRightY(ref float __result)  { if (Blocked) __result = 0f; }
        [HarmonyPatch(typeof(ZInput), "GetJoyLTrigger")]    [HarmonyPostfix] public static void JoyLTrigger(ref float __result) { if (Blocked) __result = 0f; }
        [HarmonyPatch(typeof(ZInput), "GetJoyRTrigger")]    [HarmonyPostfix] public static void JoyRTrigger(ref float __result) { if (Blocked) __result = 0f; }
    }

    [HarmonyPatch]
    public static class Patches_Map
    {
        [HarmonyPatch(typeof(Minimap), "RemovePin", new[] { typeof(Minimap.PinData) })]
        [HarmonyPrefix]
        public static bool BlockRemovingKistPin(Minimap.PinData pin)
        {
            return !KistMap.IsProtected(pin);
        }

        // Drop the cached pin so the next Tick finds the current one.
        [HarmonyPatch(typeof(Minimap), "ClearPins")]
        [HarmonyPostfix]
        public static void OnPinsCleared()
        {
            KistMap.Forget();
        }
    }

    [HarmonyPatch]
    public static class Patches_Net
    {
        [HarmonyPatch(typeof(ZRoutedRpc), MethodType.Constructor, new[] { typeof(bool) })]
        [HarmonyPostfix]
        public static void RegisterRpcs(ZRoutedRpc __instance)
        {
            __instance.Register<ZPackage>(Wire.RpcToServer, KistServer.OnMessage);
            __instance.Register<ZPackage>(Wire.RpcToClient, KistClient.OnMessage);
            Main.Log.LogInfo("ThorsKist: routed RPCs registered.");
        }

        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        [HarmonyPrefix]
        public static void OnShutdown()
        {
            KistServer.Reset();
            KistClient.Reset();
            KistSort.Reset();
            KistConflicts.Reset();
        }

        [HarmonyPatch(typeof(ZNet), "Disconnect")]
        [HarmonyPostfix]
        public static void OnPeerLost()
        {
            KistServer.BroadcastRoster();
        }
    }
}
