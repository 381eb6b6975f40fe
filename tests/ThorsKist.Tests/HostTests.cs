/*
 * Each test starts one or two host processes on a free loopback port, drives them with typed
 * commands (keys, clicks, give, move, wait, map, inv) and checks their console lines with Expect
 * and their screen text with ScreenShows or ScreenWhere. Most start from Pair, Invited or Hird,
 * where Alice hosts and founds "Ravens" and Bob joins. The using blocks quit or kill the processes
 * at the end of each test.
 */
using System.IO;
using Xunit;

namespace ThorsKist.Tests
{
    /// <summary>The jobs of several players: the README's host program, two processes joined over loopback.</summary>
    public class HostTests
    {
        [Fact]
        public void ModEnableFalseLoadsNothingAndTheConfigFixUpRunsOnce()
        {
            string cfg = null;
            // The config is written before the host starts: disabled, at configVersion 0, with the
            // older deposit effect, so the test shows the fix-up still runs while nothing else
            // loads.
            using (var alice = new HostProcess("host Alice", Session.FreePort(), dir =>
                   {
                       cfg = Path.Combine(dir, "BepInEx", "config", Main.GUID + ".cfg");
                       Directory.CreateDirectory(Path.GetDirectoryName(cfg));
                       File.WriteAllText(cfg, "[General]\nmodEnable = false\nconfigVersion = 0\n[Feedback]\ndepositVfxPrefab = vfx_Potion_health_medium\n");
                   }))
            {
                alice.Expect("ThorsKist disabled by config.");
                Assert.Contains("deposit effect moved from the red health potion to the blue eitr one", alice.Output());
                alice.Send("key F3", "key Tab");
                alice.Expect("Inventory opened.");
                // An empty screen means the Kist drew nothing even with the inventory open.
                Assert.Equal("", alice.Screen());
                alice.Quit();
                // Checked after Quit, so all output up to the exit has been collected.
                Assert.DoesNotContain("routed RPCs registered", alice.Output());
            }
            // Read only after the process has exited, so the rewritten file is complete.
            string text = File.ReadAllText(cfg);
            Assert.Contains("configVersion = 1", text);
            Assert.Contains("depositVfxPrefab = vfx_Potion_eitr_minor", text);
            Assert.Contains("modEnable = false", text);
        }

        [Fact]
        public void AnInviteAwaitsAReplyAndAcceptingJoinsTheHird()
        {
            var (alice, bob) = HostProcess.Invited();
            using (alice)
            using (bob)
            {
                alice.ScreenShows("Bob  awaiting reply");
                Assert.Contains("Alice invites you to join \"Ravens\".", bob.ScreenShows("[Accept]  [Decline]"));
                bob.Send("click Accept");
                alice.Expect("Bob has joined the hird.");
                bob.Expect("Bob has joined the hird.");
                Assert.Contains("MEMBERS (2)", alice.ScreenShows("\nBob  [Remove]"));
            }
        }

        [Fact]
        public void DecliningRemovesTheInviteOnBothSides()
        {
            var (alice, bob) = HostProcess.Invited();
            using (alice)
            using (bob)
            {
                bob.Send("click Decline");
                // Both conditions are needed: the invitation must be gone and the found-a-hird
                // panel back.
                bob.ScreenWhere(s => !s.Contains("INVITATION") && s.Contains("FOUND A HIRD"), "lost the invitation");
                alice.ScreenWhere(s => !s.Contains("awaiting reply") && s.Contains("Bob  [Invite]"), "lost the invite");
            }
        }

        [Fact]
        public void TheFounderRemovesAMemberWhoIsTold()
        {
            var (alice, bob) = HostProcess.Hird();
            using (alice)
            using (bob)
            {
                alice.Send("click Remove @ Bob");
                alice.Expect("Bob was removed from the hird.");
                bob.ScreenShows("FOUND A HIRD");
                Assert.Contains("MEMBERS (1)", alice.ScreenShows("Bob  [Invite]"));
            }
        }

        [Fact]
        public void AFounderWhoLeavesHandsTheHirdToTheNextMember()
        {
            var (alice, bob) = HostProcess.Hird();
            using (alice)
            using (bob)
            {
                // The 1.5 second wait comes before map is printed, so the test expects the Ravens
                // pin to be on Bob's map by then.
                bob.Send("wait 1.5", "map");
                bob.Expect("Pin \"Ravens\"");
                alice.Send("click Leave hird");
                alice.ScreenShows("FOUND A HIRD");
                Assert.Contains("Bob  (founder)", bob.ScreenShows("MEMBERS (1)"));
                // Only output after leaving counts, so the "No pins." must come from the map
                // printed now.
                alice.Mark();
                alice.Send("wait 1.5", "map");
                alice.Expect("No pins.");
            }
        }

        [Fact]
        public void RenamingReachesEveryMemberAndOnlyTheFounderHasIt()
        {
            var (alice, bob) = HostProcess.Hird();
            using (alice)
            using (bob)
            {
                alice.Send("click Name this hird...", "type Wolves", "click Rename");
                bob.Expect("\"Ravens\" is now \"Wolves\".");
                alice.Expect("\"Ravens\" is now \"Wolves\".");
                bob.ScreenShows("THOR'S KIST  —  WOLVES");
                bob.Send("wait 1.5", "map");
                bob.Expect("Pin \"Wolves\"");
                Assert.DoesNotContain("[Rename]", bob.Screen());
            }
        }

        [Fact]
        public void DisbandingWaitsForAnEmptyKistThenEndsTheHirdForEveryone()
        {
            var (alice, bob) = HostProcess.Hird();
            using (alice)
            using (bob)
            {
                // Alice Alt-clicks her 5 wood into the Kist, so the first Disband is refused with
                // one stack still inside; after she takes All and waits 1 second, the second
                // Disband ends the hird on both screens.
                alice.Send("give Wood 5", "hold LeftAlt", "clickitem Wood", "release LeftAlt", "click Disband");
                alice.Expect("Empty the Kist before disbanding -- 1 stack(s) would be destroyed.");
                alice.Send("click KIST");
                alice.ScreenShows("Wood  x5");
                alice.Send("click All @ Wood", "wait 1", "click HIRD", "click Disband");
                alice.ScreenShows("FOUND A HIRD");
                bob.ScreenShows("FOUND A HIRD");
            }
        }

        [Fact]
        public void ReanchoringNeedsTheHirdGatheredAndCostsTheFounder()
        {
            var (alice, bob) = HostProcess.Hird();
            using (alice)
            using (bob)
            {
                // Alice stands at x = 50 and Bob at x = 200, 150 m apart, over the 100 m limit, so
                // the anchor button shows only in parentheses; Bob then moves to x = 10, 40 m from
                // her, and the button becomes clickable.
                alice.Send("give SurtlingCore 30", "move 50 0", "click KIST", "click HIRD");
                bob.Send("move 200 0");
                alice.ScreenShows("Bob is 150m away. Everyone must be within 100m.");
                Assert.Contains("(Anchor Kist to this location)", alice.Screen());
                bob.Send("move 10 0");
                alice.ScreenShows("[Anchor Kist to this location]");
                // From here on, the checks see only lines caused by the anchor click.
                alice.Mark();
                alice.Send("click Anchor Kist to this location");
                // 30 cores minus the 25 taken leaves the 5 that inv must list below.
                alice.Expect("The Kist took 25 Surtling core.");
                alice.Expect("Spawned sfx_frozenking_doubleslam_explosion at (50.0, 0.0, 0.0) volume 1.5");
                bob.Expect("Spawned vfx_trollsnow_groundslam at (50.0, 0.0, 0.0)");
                alice.Send("inv", "wait 1.5", "map");
                alice.Expect("SurtlingCore x5");
                alice.Expect("Pin \"Ravens\" at (50.0, 0.0, 0.0)");
            }
        }

        [Fact]
        public void ADepositShowsForEveryMemberWithTheEffectForTheOthers()
        {
            var (alice, bob) = HostProcess.Hird();
            using (alice)
            using (bob)
            {
                bob.Send("click KIST");
                // Alice deposits all 30 wood from (3, 0, 4); Bob, already looking at the Kist,
                // sees it arrive and hears the effect at her spot.
                alice.Send("give Wood 30", "move 3 4", "hold LeftAlt", "clickitem Wood", "release LeftAlt", "inv");
                alice.Expect("The inventory is empty.");
                bob.Expect("Spawned sfx_lootspawn at (3.0, 0.0, 4.0) volume 1.5");
                bob.ScreenShows("Wood  x30");
                alice.Send("click KIST");
                alice.ScreenShows("Wood  x30");
            }
        }

        [Fact]
        public void TakingMovesItemsToTheInventoryAndShrinksTheKistForEveryone()
        {
            var (alice, bob) = HostProcess.Hird();
            using (alice)
            using (bob)
            {
                alice.Send("click KIST", "give Wood 30", "hold LeftAlt", "clickitem Wood", "release LeftAlt");
                bob.Send("click KIST");
                bob.ScreenShows("Wood  x30");
                // Bob takes 10 and then 1, so the Kist drops from 30 to 19 for Alice and Bob holds
                // 11.
                bob.Send("click 10 @ Wood", "click 1 @ Wood");
                alice.ScreenShows("Wood  x19");
                bob.Send("inv");
                bob.Expect("Wood x11");
                bob.Expect("Spawned sfx_pickup");
            }
        }

        [Fact]
        public void AnotherPluginOnTheSameSeamsIsLoggedAndShownOnce()
        {
            // OtherPlugin is copied in before start; each of its two patched methods must give its
            // own warning line, and one dialog lists both.
            using var alice = new HostProcess("host Alice", Session.FreePort(), dir =>
                File.Copy(HostProcess.OtherPlugin, Path.Combine(dir, "BepInEx", "plugins", "OtherPlugin.dll")));
            alice.Expect("Greedy Crafter may take over Inventory.RemoveItem -- if it does, the Kist can be counted toward a cost and never charged for it.");
            alice.Expect("Greedy Crafter may take over InventoryGui.OnSelectedItem -- if it does, an Alt-click deposit may not reach the Kist.");
            string dialog = alice.ScreenShows("THOR'S KIST - SHARED HOOKS");
            Assert.Contains("Could affect crafting", dialog);
            Assert.Contains("Could affect depositing", dialog);
            Assert.Contains("[OK]", dialog);
            alice.Send("key Escape");
            // Escape closes the dialog, leaving nothing on screen.
            Assert.Equal("", alice.Screen());
        }

        [Fact]
        public void TheRosterFollowsPlayersComingAndGoing()
        {
            var (alice, bob) = HostProcess.Pair();
            using (alice)
            {
                alice.Send("key F3", "click HIRD", "click Found");
                alice.ScreenShows("Bob  [Invite]");
                // Once Bob's process ends, the server logs his leaving and the invite roster
                // empties.
                bob.Quit();
                alice.Expect("Bob left.");
                alice.ScreenShows("Nobody else is online who could join a hird.");
            }
        }

        [Fact]
        public void ADiagnosticFromOtherCodeReachesTheServerLog()
        {
            int port = Session.FreePort();
            using var alice = new HostProcess("host Alice", port);
            alice.Expect("Server listening");
            // Only Bob loads OtherPlugin; its F9 report is printed on his console and must also
            // reach Alice's server log tagged with his name.
            using var bob = new HostProcess("join Bob", port, dir =>
                File.Copy(HostProcess.OtherPlugin, Path.Combine(dir, "BepInEx", "plugins", "OtherPlugin.dll")));
            bob.Expect("Connected to the server.");
            bob.Send("key F9");
            bob.Expect("ThorsKist: greedy crafter checking in");
            alice.Expect("ThorsKist DIAG [Bob] greedy crafter checking in");
        }
    }
}
