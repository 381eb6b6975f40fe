/*
 * xUnit tests that drive the loaded plug-in through one player, each inside its own Session. They
 * cover loading and settings, the Kist window with its sort, search and scroll, founding and
 * managing a hird, deposits and takes with their refusals, and crafting, building and stations
 * paying from the Kist. They also cover the map pin, saving and reloading the vault, effects, and
 * a protocol mismatch. Most tests act through KistClient or simulated input and then wait with
 * Until for a log line or a change in the Kist, because replies arrive over later frames rather
 * than at once.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using GameStandIn;
using HarmonyLib;
using TMPro;
using UnityEngine;
using Xunit;
using static ThorsKist.Tests.Session;

namespace ThorsKist.Tests
{
    /// <summary>The jobs one player can do, with the plug-in loaded in this process and Alice hosting.</summary>
    public class PluginTests
    {
        [Fact]
        public void LoadingWritesEverySettingAndPatchesTheGame()
        {
            // Load does nothing if an earlier test already ran it. The load message is still
            // found, because the log list is shared and LoadMark points at where loading began.
            Load();
            string cfg = File.ReadAllText(Path.Combine(Paths.ConfigPath, Main.GUID + ".cfg"));
            foreach (var key in new[] { "modEnable", "configVersion", "depositModifier", "openKist", "unlimitedRange", "depositRadius",
                         "takeRadius", "craftRadius", "anchorRadius", "craftFromKist", "kistRows", "depositSound", "depositVfx",
                         "depositSfxPrefab", "depositVfxPrefab", "takeSound", "depositVolume", "takeVolume", "anchorEffects",
                         "anchorSfxPrefab", "anchorVfxPrefab", "anchorFallVfxPrefab", "anchorVolume", "anchorDropHeight",
                         "anchorDropSeconds", "mapPin", "mapPinPrefab", "uiScale", "scrollRowsPerNotch", "sortMode",
                         "anchorCostPrefab", "anchorCostAmount", "minHirdSize" })
                Assert.Contains("\n" + key + " = ", cfg);
            Assert.Contains("## Master switch. False disables every part of Thor's Kist.", cfg);
            Assert.Contains("configVersion = 1", cfg);

            // Each entry is the declaring type, a dot and the method name, so a patched
            // constructor shows up as "ZRoutedRpc..ctor".
            var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
            foreach (var seam in new[] { "Inventory.CountItems", "Inventory.RemoveItem", "Inventory.HaveItem", "InventoryGui.OnSelectedItem",
                         "Player.ConsumeResources", "Smelter.OnAddOre", "Minimap.RemovePin", "ZRoutedRpc..ctor", "ZNet.Shutdown" })
                Assert.Contains(seam, patched);
            Assert.Contains("ThorsKist 0.8.5 loaded.", Log.Since(LoadMark));
        }

        [Fact]
        public void TheWindowOpensOnF3ClosesOnEscOrXAndIdlesTheGameInput()
        {
            using var s = new Session();
            Press(KeyCode.F3);
            Click("KIST");
            string screen = Screen();
            foreach (var part in new[] { "THOR'S KIST", "No hird", "[KIST]", "[HIRD]", "<Search the Kist...: >" }) Assert.Contains(part, screen);

            // While the window is open, Tab must not reach the game; the same key opens the
            // inventory once the window is closed.
            int m = Log.Mark();
            Press(KeyCode.Tab);
            Assert.DoesNotContain("Inventory opened.", Log.Since(m));

            Click("Search the Kist...");
            TMP_InputField.Focused.Type("wood");
            Frames(2);
            // The first Escape only leaves the search field, which is shown empty again, and the
            // window stays open. The second Escape closes the window and leaves nothing on screen.
            Press(KeyCode.Escape);
            Assert.True(KistUI.IsOpen);
            Assert.Contains("<Search the Kist...: >", Screen());
            Press(KeyCode.Escape);
            Assert.False(KistUI.IsOpen);
            Assert.Equal("", Screen());

            Press(KeyCode.Tab);
            Assert.Contains("Inventory opened.", Log.Since(m));
            Press(KeyCode.F3);
            Click("X");
            Assert.False(KistUI.IsOpen);
        }

        [Fact]
        public void FoundingAHirdAnchorsItAtThePlayerWithASlamAndAPin()
        {
            // A minimum of 2 members leaves a one-member hird locked, which the screen reports.
            // The anchor is taken from Alice's position at founding, and the effect is spawned
            // there.
            using var s = new Session(minHirdSize: 2);
            Alice.transform.position = new Vector3(12f, 0f, -7f);
            Press(KeyCode.F3);
            Click("HIRD");
            Click("Found");
            Until(() => KistClient.InHird);
            Assert.Equal("Alice's hird", KistClient.Hird.Name);
            Assert.Equal(Alice.GetPlayerID(), KistClient.Hird.OwnerId);
            Assert.True(KistClient.Hird.Anchor == new Vector3(12f, 0f, -7f));
            Until(() => s.Seen("Spawned sfx_frozenking_doubleslam_explosion at (12.0, 0.0, -7.0) volume 1.5"));
            Until(() => Minimap.instance.m_pins.Any(p => p.m_name == "Alice's hird"));
            Assert.Contains("Locked — needs 2 members (1 so far)", Screen());
        }

        [Fact]
        public void TheServerDeniesWhatTheFounderMayNotDo()
        {
            using var s = new Session();
            // A 45-character name comes back cut to 40.
            s.Found(new string('x', 45));
            Assert.Equal(40, KistClient.Hird.Name.Length);

            // Each request below is refused or answered with a log line. Only the reply to the
            // last one is waited for, and the rest are checked after it has appeared. The second
            // invite to the same id is the duplicate case.
            KistClient.CreateHird("Again");
            KistClient.Invite(Alice.GetPlayerID(), "Alice");
            KistClient.Invite(424242L, "Ghost");
            KistClient.Invite(424242L, "Ghost");
            KistClient.Kick(Alice.GetPlayerID());
            KistClient.RenameHird("   ");
            Until(() => s.Seen("A hird needs a name."));
            foreach (var said in new[] { "You already belong to a hird.", "Alice is already in your hird.", "Invited Ghost.",
                         "Ghost has already been invited.", "Disband the hird instead." })
                Assert.True(s.Seen(said), said);

            s.Store("Wood", 1);
            KistClient.Leave();
            KistClient.Disband();
            // Leaving and disbanding are both refused with the same message while the Kist holds
            // one stack. The split yields 3 parts exactly when the message appears twice, and
            // Alice stays in the hird.
            Until(() => Log.Since(s.Mark).Split("Empty the Kist before disbanding -- 1 stack(s) would be destroyed.").Length == 3);
            Assert.True(KistClient.InHird);
        }

        [Fact]
        public void DepositsThatMayNotGoAreRefusedAndNothingIsLost()
        {
            using var s = new Session(minHirdSize: 2);
            // Four rows make the Kist small enough to fill with the stone deposit further down.
            Main.KistRows.Value = 4;
            s.Found();
            Give("Wood", 5);
            AltClick("Wood");
            Until(() => s.Seen("The Kist stays shut until the hird has 2 members."));

            // Lowering the minimum does not unlock the Kist by itself; RequestState fetches fresh
            // state until KistUnlocked is true.
            Main.MinHirdSize.Value = 1;
            KistClient.RequestState();
            Until(() => KistClient.KistUnlocked);
            Give("CryptKey", 1);
            AltClick("CryptKey");
            Assert.True(s.Seen("That item can't be stored"));
            // 500 m is outside the 100 m deposit range that the refusal message reports.
            Alice.transform.position = new Vector3(500f, 0f, 0f);
            AltClick("Wood");
            Assert.True(s.Seen("Too far from the Kist (500m of 100m)."));
            Alice.transform.position = Vector3.zero;

            // 32 stacks of 50 stone (1,600) fill this Kist, so the next Wood deposit is refused as
            // full. All 5 wood and the key stay with Alice.
            KistClient.Deposit(Alice.GetInventory(), World.NewItem("Stone", 32 * 50), 32 * 50);
            Until(() => InKist("Stone") == 1600);
            AltClick("Wood");
            Until(() => s.Seen("The Kist is full."));
            Until(() => Carried("Wood") == 5);
            Assert.Equal(1, Carried("CryptKey"));
        }

        [Fact]
        public void ADepositTheServerNeverAnswersComesBackAfterFifteenSeconds()
        {
            using var s = new Session();
            s.Found();
            Give("Wood", 5);
            var rpc = ZRoutedRpc.instance;
            // With the routed RPC instance gone for just the click, the deposit leaves Alice's
            // inventory but never reaches the server. The wait of 20 s leaves room beyond the
            // fifteen-second return.
            ZRoutedRpc.instance = null;
            AltClick("Wood");
            ZRoutedRpc.instance = rpc;
            Assert.Equal(0, Carried("Wood"));
            Until(() => s.Seen("The Kist did not answer. Your items were returned."), 20f);
            Assert.Equal(5, Carried("Wood"));
        }

        [Fact]
        public void TakingAStaleRowIsRefusedAndWhatDoesNotFitIsDropped()
        {
            using var s = new Session();
            s.Found();
            s.Store("Wood", 30);
            var slot = KistClient.Kist.GetAllItems()[0].m_gridPos;
            // The slot holds wood, so asking for stone there is refused as a stale row.
            KistClient.Take(slot, "$item_stone", 1);
            Until(() => s.Seen("That item is already gone."));

            // 1,600 stone fill Alice's inventory, so the 10 wood taken cannot fit and are dropped.
            // The Kist still goes from 30 to 20.
            Give("Stone", 32 * 50);
            KistClient.Take(slot, "$item_wood", 10);
            Until(() => s.Seen("Dropped 10 x Wood at"));
            Assert.True(s.Seen("Your inventory is full"));
            Until(() => InKist("Wood") == 20);
        }

        /// <summary>
        /// Refreshes the client's copy of the Kist and steps 15 frames, so counts are read after
        /// the server's charge.
        /// </summary>
        private static void Resync()
        {
            KistClient.RequestState();
            Frames(15);
        }

        /// <summary>
        /// Storing 20 and carrying 2 gives the 22 shown against the 5 the club needs. Alice's 2 are
        /// used first and the Kist pays the other 3, so 20 − 3 = 17 remain.
        /// </summary>
        [Fact]
        public void ACraftPaysFromThePlayerFirstThenTheKistAndTheServerCharges()
        {
            using var s = new Session();
            s.Found();
            s.Store("Wood", 20);
            Give("Wood", 2);
            int m = Log.Mark();
            InventoryGui.instance.Craft(World.FindRecipe("Club"));
            Assert.Contains("  Wood 22/5", Log.Since(m));
            Assert.Contains("ThorsKist: Kist paid 3 x $item_wood", Log.Since(m));
            Assert.Equal(0, Carried("Wood"));
            Assert.Equal(1, Carried("Club"));
            Resync();
            Assert.Equal(17, InKist("Wood"));

            // Claiming 30 against the 17 left is logged as 13 short, and the Kist is emptied
            // rather than going negative.
            KistClient.ReportCraftConsume(new List<CraftDraw> { new CraftDraw { Name = "$item_wood", Amount = 30 } });
            Until(() => s.Seen("craft consume short by 13 x $item_wood"));
            Until(() => InKist("Wood") == 0);
        }

        [Fact]
        public void BuildingDrawsOnTheKistOnlyWithinCraftRadius()
        {
            using var s = new Session();
            s.Found();
            s.Store("Wood", 12);
            var chest = ZNetScene.instance.GetPrefab("piece_chest_wood").GetComponent<Piece>();
            // At 150 m, and then with CraftFromKist off, Alice has no wood of her own, so both
            // placements fail.
            Alice.transform.position = new Vector3(0f, 0f, 150f);
            Assert.False(Alice.PlacePiece(chest));
            Alice.transform.position = Vector3.zero;
            Main.CraftFromKist.Value = false;
            Assert.False(Alice.PlacePiece(chest));
            Main.CraftFromKist.Value = true;
            int m = Log.Mark();
            // The chest costs 10 wood from the Kist, leaving 12 − 10 = 2.
            Assert.True(Alice.PlacePiece(chest));
            Assert.Contains("ThorsKist: Kist paid 10 x $item_wood", Log.Since(m));
            Resync();
            Assert.Equal(2, InKist("Wood"));
        }

        [Fact]
        public void EveryStationIsFedFromTheKistWhenThePlayerHasNone()
        {
            using var s = new Session();
            s.Found();
            // Three of each are stored. The kiln and the fire each take one wood, so wood ends at
            // 1, while ore, meat and mead base each end at 2.
            foreach (var prefab in new[] { "CopperOre", "Wood", "RawMeat", "MeadBaseHealthMinor" }) s.Store(prefab, 3);
            int m = Log.Mark();
            Assert.True(World.FindStation<Smelter>("smelter").OnAddOre(Alice, null));
            Assert.True(World.FindStation<Smelter>("kiln").OnAddOre(Alice, null));
            Assert.True(World.FindStation<Fireplace>("fire").Interact(Alice, false, false));
            Assert.True(World.FindStation<CookingStation>("cookingstation").OnUseItem(Alice, null));
            Assert.True(World.FindStation<Fermenter>("fermenter").AddItem(Alice, null));
            string log = Log.Since(m);
            foreach (var paid in new[] { "Kist paid 1 x $item_copperore", "Kist paid 1 x $item_wood", "Kist paid 1 x $item_meat_raw", "Kist paid 1 x $item_mead_hp_minor_base" })
                Assert.Contains(paid, log);
            Resync();
            Assert.Equal(new[] { 2, 1, 2, 2 }, new[] { InKist("CopperOre"), InKist("Wood"), InKist("RawMeat"), InKist("MeadBaseHealthMinor") });
        }

        [Fact]
        public void StationsSayThePlayerHasNoneOutOfRangeOrWithCraftFromKistOff()
        {
            using var s = new Session();
            s.Found();
            s.Store("Wood", 3);
            // Out of range and with CraftFromKist off, both stations behave as if Alice has no
            // wood. Each prints the same centre message, and the Kist keeps all 3.
            Alice.transform.position = new Vector3(0f, 0f, 150f);
            Assert.False(World.FindStation<Fireplace>("fire").Interact(Alice, false, false));
            Alice.transform.position = Vector3.zero;
            Main.CraftFromKist.Value = false;
            Assert.False(World.FindStation<Smelter>("kiln").OnAddOre(Alice, "Wood"));
            Main.CraftFromKist.Value = true;
            Assert.Contains("[Center] You don't have any Wood\n[Center] You don't have any Wood", Log.Since(s.Mark));
            Resync();
            Assert.Equal(3, InKist("Wood"));
        }

        [Fact]
        public void AStationScopeLeftOpenClosesWithTheFrame()
        {
            using var s = new Session();
            s.Found();
            s.Store("Wood", 5);
            // A null conversion entry makes OnAddOre throw partway through its work.
            var broken = new GameObject("broken").AddComponent<Smelter>();
            broken.m_conversion.Add(null);
            Assert.ThrowsAny<System.Exception>(() => broken.OnAddOre(Alice, null));
            // Alice carries no wood, so this 5 is the Kist's wood still counted as hers by the
            // scope the throw left open. One frame later the count is back to 0.
            Assert.Equal(5, Alice.GetInventory().CountItems("$item_wood"));
            Frames(1);
            Assert.Equal(0, Alice.GetInventory().CountItems("$item_wood"));
            Object.Destroy(broken.gameObject);
        }

        /// <summary>
        /// Rows are the name, two spaces, and further fields, so the text before the first double
        /// space is the item name.
        /// </summary>
        private static List<string> Names() => KistRows().Select(r => r.Split("  ")[0]).ToList();

        [Fact]
        public void TheKistSortsByEachModeReversesOnASecondPressAndSavesTheChoice()
        {
            using var s = new Session();
            s.Found();
            s.Store("Wood", 30);
            s.Store("Stone", 5);
            s.Store("CopperOre", 10);
            s.Store("TrophyDeer", 1);
            Press(KeyCode.F3);
            Click("KIST");
            // Quantity orders 30, 10, 5, 1, largest first.
            Click("Quantity");
            Assert.Equal(new[] { "Wood", "Copper ore", "Stone", "Deer trophy" }, Names());
            Click("Name");
            Assert.Equal(new[] { "Copper ore", "Deer trophy", "Stone", "Wood" }, Names());
            Click("Progression");
            Assert.Equal(new[] { "Deer trophy  x1  Meadows", "Stone  x5  Meadows", "Wood  x30  Meadows", "Copper ore  x10  Black Forest" },
                KistRows().Select(r => r.Substring(0, r.IndexOf("  [")).Trim()));
            Click("Category");
            Assert.Equal(new[] { "Wood  x30  Wood", "Stone  x5  Stone", "Copper ore  x10  Ore & Metal", "Deer trophy  x1  Trophy" },
                KistRows().Select(r => r.Substring(0, r.IndexOf("  ["))));
            // Pressing the active mode again reverses it, shows "^" by the mode's name, and writes
            // the mode to the config file.
            Click("Category");
            Assert.Equal(new[] { "Deer trophy", "Copper ore", "Stone", "Wood" }, Names());
            Assert.Contains("[Category ^]", Screen());
            Assert.Contains("sortMode = Category", File.ReadAllText(Path.Combine(Paths.ConfigPath, Main.GUID + ".cfg")));
            // Puts the sort back to Name, so later tests in this process do not start from the
            // reversed Category order.
            Click("Name");
        }

        [Fact]
        public void SearchingShowsTheRowsWhoseNameHoldsTheText()
        {
            using var s = new Session();
            s.Found();
            s.Store("Wood", 30);
            s.Store("FineWood", 5);
            s.Store("Stone", 5);
            Press(KeyCode.F3);
            Click("KIST");
            Click("Search the Kist...");
            // Upper-case "WOOD" still matches "Fine wood" and "Wood". The footer counts matching
            // stacks against all stacks, 2 of 3.
            TMP_InputField.Focused.Type("WOOD");
            Frames(2);
            Assert.True(Names().SequenceEqual(new[] { "Fine wood", "Wood" }), Screen());
            Assert.Contains("2 of 3 stacks", Screen());
            // Typing adds to the text, which makes "woodx"; that matches no row, and the empty
            // message quotes it.
            TMP_InputField.Focused.Type("x");
            Frames(2);
            Assert.Empty(KistRows());
            Assert.Contains("Nothing here matches \"woodx\".", Screen());
        }

        [Fact]
        public void TheWheelScrollsRowsPerNotchWithinTheList()
        {
            using var s = new Session();
            s.Found();
            foreach (var prefab in new[] { "Amber", "Barley", "BeechSeeds", "Bloodbag", "Coal", "Coins", "CopperOre", "DeerHide" }) s.Store(prefab, 1);
            // Eight single items plus 3,000 stone as 60 stacks make the list longer than the rows
            // shown.
            KistClient.Deposit(Alice.GetInventory(), World.NewItem("Stone", 60 * 50), 60 * 50);
            Until(() => InKist("Stone") == 3000);
            Press(KeyCode.F3);
            Click("KIST");
            var top = KistRows();
            Assert.True(top.Count < KistClient.Kist.NrOfItems());
            Input.Scroll(-1f);
            Frames(2);
            // One notch down moves the view by 5 rows, so the old sixth row becomes the first.
            Assert.Equal(top[5], KistRows()[0]);
            Input.Scroll(1f);
            Frames(2);
            Assert.Equal(top[0], KistRows()[0]);
            Input.Scroll(-3f);
            Frames(2);
            // Scrolling far past the end stops at the bottom. There the last row is stone, and the
            // view still shows as many rows as at the top.
            for (int i = 0; i < 10; i++) { Input.Scroll(-3f); Frames(1); }
            var bottom = KistRows();
            Assert.Equal(Screen().Split('\n').Last(l => l.EndsWith("[1]")), bottom.Last());
            Assert.StartsWith("Stone", bottom.Last());
            Assert.Equal(top.Count, bottom.Count);
        }

        [Fact]
        public void ThePinCannotBeRemovedByHandAndFollowsTheHird()
        {
            using var s = new Session();
            Alice.transform.position = new Vector3(30f, 0f, 40f);
            s.Found("Ravens");
            Until(() => Minimap.instance.m_pins.Any(p => p.m_name == "Ravens"));
            var pin = Minimap.instance.m_pins.Single(p => p.m_name == "Ravens");
            Assert.True(pin.m_pos == new Vector3(30f, 0f, 40f));
            Assert.Equal("piece_chest_wood_icon", pin.m_icon.name);
            // Removing the pin by hand leaves it in the list.
            Minimap.instance.RemovePin(pin);
            Assert.Contains(pin, Minimap.instance.m_pins);

            // Renaming replaces the pin with one bearing the new name. With the Kist empty,
            // leaving removes the hird's pin altogether.
            KistClient.RenameHird("Wolves");
            Until(() => Minimap.instance.m_pins.Any(p => p.m_name == "Wolves") && !Minimap.instance.m_pins.Contains(pin));
            KistClient.Leave();
            Until(() => Minimap.instance.m_pins.Count == 0);
        }

        [Fact]
        public void TheVaultIsSavedInTheSaveFolderAndLoadedBack()
        {
            string save;
            using (var s = new Session())
            {
                s.Found();
                s.Store("Wood", 12);
                save = s.SaveDir;
            }
            // Closing the first session wrote the vault into the save folder's ThorsKist
            // subfolder.
            string file = Path.Combine(save, "ThorsKist", "kist_7.dat");
            Assert.True(File.Exists(file));
            using (var s = new Session(saveDir: save))
            {
                Until(() => InKist("Wood") == 12);
                Assert.True(s.Seen("ThorsKist: loaded 1 hird(s)"));
            }

            // A vault placed under the config folder is moved into the new session's save folder
            // on load, and the old copy is gone.
            string legacy = Path.Combine(Paths.ConfigPath, "ThorsKist");
            Directory.CreateDirectory(legacy);
            File.Move(file, Path.Combine(legacy, "kist_7.dat"));
            byte[] good;
            using (var s = new Session())
            {
                Until(() => InKist("Wood") == 12);
                Assert.True(s.Seen("moved the vault out of BepInEx/config"));
                good = File.ReadAllBytes(Path.Combine(s.SaveDir, "ThorsKist", "kist_7.dat"));
                Assert.True(File.Exists(Path.Combine(s.SaveDir, "ThorsKist", "kist_7.dat")));
                Assert.False(File.Exists(Path.Combine(legacy, "kist_7.dat")));
            }

            string odd = Path.Combine(Root, "save-odd");
            Directory.CreateDirectory(Path.Combine(odd, "ThorsKist"));
            var pkg = new ZPackage();
            // The first bad file holds only a protocol number of 2. The second is a good vault
            // with its last 6 bytes cut off.
            pkg.Write(2);
            // A file that is refused, or breaks off, is kept aside when the first save writes over it.
            foreach (var (bad, said) in new[] { (pkg.GetArray(), "vault file is protocol 2, this build speaks 1. Refusing to load it."),
                         (good[..^6], "could not load the vault file") })
            {
                File.WriteAllBytes(Path.Combine(odd, "ThorsKist", "kist_7.dat"), bad);
                using (var s = new Session(saveDir: odd))
                {
                    Assert.True(s.Seen(said));
                    s.Found();
                }
                // Founding and closing the session saves over the bad file, and the refused bytes
                // are kept unchanged beside it with a ".refused" suffix.
                Assert.Equal(bad, File.ReadAllBytes(Path.Combine(odd, "ThorsKist", "kist_7.dat.refused")));
            }
        }

        [Fact]
        public void EffectsPlayWhereTheyHappenAtTheirVolumeAndAMissingOneWarnsOnce()
        {
            using var s = new Session();
            s.Found();
            // Founding spawns the slam at the anchor. A deposit spawns sound and effect 1 m above
            // it, and a take spawns the pickup sound at Alice's feet at volume 1.
            Until(() => s.Seen("Spawned vfx_trollsnow_groundslam at (0.0, 0.0, 0.0)"));
            s.Store("Wood", 12);
            Until(() => s.Seen("Spawned sfx_lootspawn at (0.0, 1.0, 0.0) volume 1.5"));
            Assert.True(s.Seen("Spawned vfx_Potion_eitr_minor at (0.0, 1.0, 0.0)"));
            KistClient.Take(KistClient.Kist.GetAllItems()[0].m_gridPos, "$item_wood", 2);
            Until(() => s.Seen("Spawned sfx_pickup at (0.0, 0.0, 0.0) volume 1"));

            // Two deposits with an unknown sound prefab produce the warning only once. The real
            // prefab is restored afterwards.
            Main.DepositSfxPrefab.Value = "sfx_nowhere";
            s.Store("Stone", 1);
            s.Store("Stone", 1);
            Main.DepositSfxPrefab.Value = "sfx_lootspawn";
            Assert.Single(Log.Since(s.Mark).Split('\n'), l => l.Contains("no prefab named 'sfx_nowhere'"));
        }

        [Fact]
        public void AMismatchedProtocolIsToldNotParsedAndShutdownResetsEverything()
        {
            using (var s = new Session())
            {
                s.Found();
                // A package that starts with protocol 3 followed by one byte. The client reports
                // the mismatch without reading further and keeps its hird.
                var bad = new ZPackage();
                bad.Write(3);
                bad.Write((byte)0);
                KistClient.OnMessage(0L, new ZPackage(bad.GetArray()));
                Assert.True(s.Seen("Thor's Kist: version mismatch with the server."));
                Assert.True(KistClient.InHird);
                // Given the same package, the server sends the mismatch notice back to this
                // client.
                KistServer.OnMessage(ZNet.GetUID(), new ZPackage(bad.GetArray()));
                Until(() => s.Seen("Your Thor's Kist version does not match the server's."));
            }
            // Shutdown at the end of the session clears the client's hird and Kist.
            Assert.False(KistClient.InHird);
            Assert.Null(KistClient.Kist);
        }
    }
}
