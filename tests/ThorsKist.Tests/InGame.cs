/*
 * Test harness that runs the plug-in inside the test process and lets tests act as a player. Log
 * replaces the console and keeps every finished line in one shared list, so a test takes a mark
 * and later reads only what was printed after it. Session.Load builds the world, the plug-in and
 * Alice once per process. Each Session then points saves at its own folder, resets settings,
 * Alice's position and inventory, starts a server and waits for the plug-in's load message;
 * Dispose shuts the server down again. The static helpers step frames, press keys, click on-screen
 * text and count items.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BepInEx;
using GameStandIn;
using ThorsKist;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ThorsKist.Tests
{
    /// <summary>Everything written to the console, line by line, so a test can read what the player saw.</summary>
    public sealed class Log : TextWriter
    {
        /// <summary>
        /// Static, so every Log instance appends to the same list, while each instance keeps only
        /// its own unfinished line. All access goes through a lock on this list.
        /// </summary>
        private static readonly List<string> Lines = new List<string>();
        private readonly StringBuilder _line = new StringBuilder();
        public override Encoding Encoding => Encoding.UTF8;

        /// <summary>
        /// The base TextWriter routes string and array writes through here one char at a time. A
        /// line enters the list only at '\n', and '\r' is dropped, so CRLF and LF output give the
        /// same lines. Text with no trailing newline stays invisible to Since.
        /// </summary>
        public override void Write(char value)
        {
            lock (Lines)
            {
                if (value == '\n') { Lines.Add(_line.ToString()); _line.Clear(); }
                else if (value != '\r') _line.Append(value);
            }
        }

        /// <summary>
        /// With 10 lines stored, Mark returns 10; after two more lines, Since(10) returns just
        /// those two, joined with '\n'.
        /// </summary>
        public static int Mark() { lock (Lines) return Lines.Count; }
        public static string Since(int mark) { lock (Lines) return string.Join("\n", Lines.Skip(mark)); }
    }

    /// <summary>
    /// The plug-in loaded in this test process the way the host loads it, with Alice as the local
    /// player who also hosts. Each test runs in a Session of its own: a fresh save folder, the session
    /// started, and at the end shut down, which resets the plug-in's state as a world shutdown does.
    /// </summary>
    public sealed class Session : IDisposable
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "thorskist-tests-" + Environment.ProcessId);
        public static Player Alice { get; private set; }
        public static int LoadMark;
        private static bool _loaded;
        public readonly string SaveDir;
        public readonly int Mark;

        /// <summary>
        /// Runs once per process. The console is redirected first so the plug-in's load messages
        /// are captured, and LoadMark records where they begin. The config path is set before Main
        /// is added so its settings file is written under Root.
        /// </summary>
        public static void Load()
        {
            if (_loaded) return;
            _loaded = true;
            System.Console.SetOut(new Log());
            LoadMark = Log.Mark();
            Paths.ConfigPath = Path.Combine(Root, "config");
            World.Create(Path.Combine(Root, "save"));
            new GameObject(Main.GUID).AddComponent<Main>();
            Alice = World.SpawnPlayer("Alice");
        }

        public Session(int minHirdSize = 1, string saveDir = null)
        {
            Load();
            // A new folder per session unless saveDir names an earlier one, which is how a test
            // reloads a vault it saved.
            SaveDir = saveDir ?? Path.Combine(Root, "save-" + Guid.NewGuid().ToString("N"));
            Utils.SaveDataPath = SaveDir;
            Main.MinHirdSize.Value = minHirdSize;
            Main.CraftFromKist.Value = true;
            Main.KistRows.Value = 64;
            Alice.transform.position = Vector3.zero;
            // ToList copies the items first, because removing from the inventory while enumerating
            // it would change the collection under the loop.
            foreach (var it in Alice.GetInventory().GetAllItems().ToList()) Alice.GetInventory().RemoveItem(it);
            Mark = Log.Mark();
            ZNet.instance.StartServer(FreePort(), 7);
            try
            {
                // Either message shows the plug-in has finished reading or refusing the vault. If
                // the wait fails, the server is shut down before rethrowing, so the next test does
                // not start against a running one.
                Until(() => Seen("vault file") || Seen("ThorsKist: loaded"));
                Frames(10);
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            if (KistUI.IsOpen) KistUI.Close();
            ZNet.instance.Shutdown();
            Frames(3);
        }

        public static int FreePort()
        {
            // Port 0 lets the OS pick a free port. The listener is stopped at once and only the
            // number is kept.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public bool Seen(string text) => Log.Since(Mark).Contains(text);

        public static void Frames(int n)
        {
            // Each frame advances game time by 1/30 s and sleeps 2 ms of real time.
            for (int i = 0; i < n; i++) { UnityEngine.Frames.Step(1f / 30f); Thread.Sleep(2); }
        }

        public static void Until(Func<bool> done, float seconds = 10f)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!done())
            {
                // On timeout the test fails and shows up to the last 40 log lines. Math.Max keeps
                // the start at 0 when fewer lines exist.
                Assert.True(DateTime.UtcNow < end, "timed out; the log says:\n" + Log.Since(Math.Max(0, Log.Mark() - 40)));
                Frames(1);
            }
        }

        public void Found(string name = "Ravens")
        {
            KistClient.CreateHird(name);
            Until(() => KistClient.InHird);
        }

        public static ItemDrop.ItemData Give(string prefab, int n)
        {
            var item = World.NewItem(prefab, n);
            Assert.True(Alice.GetInventory().AddItem(item));
            // AddItem may merge into an existing stack, so the last stack of that prefab is
            // returned rather than the new object.
            return Alice.GetInventory().GetAllItems().Last(i => i.m_dropPrefab.name == prefab);
        }

        /// <summary>Alt + left click on the first stack of that item in Alice's inventory.</summary>
        public static void AltClick(string prefab)
        {
            var item = Alice.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == prefab);
            Input.Hold(KeyCode.LeftAlt);
            InventoryGui.instance.OnSelectedItem(InventoryGui.instance.m_playerGrid, item, item.m_gridPos);
            Input.Release(KeyCode.LeftAlt);
        }

        /// <summary>Puts that many into the Kist through the deposit the window's Alt-click uses.</summary>
        public void Store(string prefab, int n)
        {
            int before = InKist(prefab);
            Give(prefab, n);
            AltClick(prefab);
            // Waits until the Kist holds exactly n more: with 5 stored and n = 3, it waits for 8.
            Until(() => InKist(prefab) == before + n);
        }

        public static int InKist(string prefab) => KistClient.Kist == null ? 0
            : KistClient.Kist.GetAllItems().Where(i => i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

        public static int Carried(string prefab) => Alice.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

        public static void Press(KeyCode key) { Input.Press(key); Frames(2); }

        public static void Click(string label, string row = null)
        {
            var hit = ScreenText.Find(label, row);
            Assert.True(hit != null, "no \"" + label + "\" on screen:\n" + ScreenText.Dump());
            // Anything that is not a Button is cast to an input field and focused, so any other
            // kind of hit makes the cast throw.
            if (hit is Button b) b.Click(); else ((TMPro.TMP_InputField)hit).ActivateInputField();
            Frames(2);
        }

        public static string Screen() => ScreenText.Dump();

        /// <summary>The rows of the Kist list, top to bottom, as shown.</summary>
        public static List<string> KistRows() => ScreenText.Lines().Select(l => l.ToString()).Where(l => l.EndsWith("[1]") || l.EndsWith("(1)")).ToList();
    }
}
