/*
 * Runs the example host program as a child dotnet process for one player, writes typed command
 * lines to its standard input, and collects every stdout and stderr line into one list that is
 * locked because the output handlers run on other threads. Expect and Output look only at lines
 * from the mark onward; Screen sends "screen" plus a numbered zero-length wait and returns the
 * lines echoed between those two prompts. Pair, Invited and Hird each build on the one before, so
 * a test can start from an invited or already joined hird. Dispose quits the process, or kills it
 * if quitting fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace ThorsKist.Tests
{
    /// <summary>The README's host program in a process of its own, fed typed lines; what it prints is kept.</summary>
    public sealed class HostProcess : IDisposable
    {
        private static readonly string Repo = FindRepo();
        /// <summary>
        /// The parent folder of the test output folder: ".../bin/Debug/&lt;framework&gt;/" is
        /// trimmed to ".../bin/Debug/&lt;framework&gt;", whose parent is "Debug", so Host.dll and
        /// OtherPlugin.dll are looked for under the same configuration as the tests.
        /// </summary>
        private static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent.Name;
        private readonly Process _p;
        private readonly List<string> _lines = new List<string>();
        /// <summary>
        /// Index into _lines where Expect and Output start; earlier lines are ignored until Mark
        /// moves it.
        /// </summary>
        private int _mark;
        /// <summary>
        /// Counter that keeps each Screen call's end tag unique.
        /// </summary>
        private int _screens;
        public readonly string Dir;

        private static string FindRepo()
        {
            var d = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(d.FullName, "example", "Host"))) d = d.Parent;
            return d.FullName;
        }

        public static string OtherPlugin => Path.Combine(Repo, "tests", "OtherPlugin", "bin", Configuration, "netstandard2.1", "OtherPlugin.dll");

        /// <summary>Starts `Host MODE [NAME] --dir D --port P`; <paramref name="prepare"/> may lay files into D first.</summary>
        public HostProcess(string args, int port, Action<string> prepare = null)
        {
            // A fresh game folder for every process; BepInEx/plugins exists before prepare runs,
            // so prepare can copy plug-ins or write a config there.
            Dir = Path.Combine(Session.Root, "game-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Dir, "BepInEx", "plugins"));
            prepare?.Invoke(Dir);
            var psi = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            psi.ArgumentList.Add(Path.Combine(Repo, "example", "Host", "bin", Configuration, "net10.0", "Host.dll"));
            // Split on single spaces, so a mode or player name here cannot itself contain a space.
            foreach (var a in args.Split(' ')) psi.ArgumentList.Add(a);
            foreach (var a in new[] { "--dir", Dir, "--port", port.ToString() }) psi.ArgumentList.Add(a);
            _p = Process.Start(psi);
            // A null Data marks the end of the stream and is dropped; stderr lines go into the
            // same list with a prefix, so Expect finds them too.
            _p.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
            _p.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_lines) _lines.Add("stderr: " + e.Data); };
            _p.BeginOutputReadLine();
            _p.BeginErrorReadLine();
        }

        public static (HostProcess alice, HostProcess bob) Pair(Action<string> prepareBob = null)
        {
            // Both processes share one port; Alice must be listening before Bob starts, and
            // waiting for "Bob joined." means the server has registered Bob before any test acts.
            int port = Session.FreePort();
            var alice = new HostProcess("host Alice", port);
            alice.Expect("Server listening");
            var bob = new HostProcess("join Bob", port, prepareBob);
            bob.Expect("Connected to the server.");
            alice.Expect("Bob joined.");
            return (alice, bob);
        }

        /// <summary>Alice founds Ravens and invites Bob; both windows are open on the HIRD tab, Bob's showing the invitation.</summary>
        public static (HostProcess alice, HostProcess bob) Invited()
        {
            var (alice, bob) = Pair();
            alice.Send("key F3", "click HIRD", "click Name your hird...", "type Ravens", "click Found");
            alice.Expect("Hird \"Ravens\" founded.");
            alice.ScreenShows("Bob  [Invite]");
            alice.Send("click Invite @ Bob");
            bob.Send("key F3", "click HIRD");
            bob.ScreenShows("[Accept]");
            return (alice, bob);
        }

        /// <summary>As Invited, and Bob accepts.</summary>
        public static (HostProcess alice, HostProcess bob) Hird()
        {
            var (alice, bob) = Invited();
            bob.Send("click Accept");
            alice.Expect("Bob has joined the hird.");
            // Screen ends every line with "\n", so this matches a line ending in "Bob" with
            // nothing after it, unlike "Bob  [Invite]".
            bob.ScreenShows("Bob\n");
            return (alice, bob);
        }

        public void Send(params string[] lines)
        {
            foreach (var l in lines) _p.StandardInput.WriteLine(l);
            // Flushed so the commands reach the child at once instead of waiting in the writer's
            // buffer.
            _p.StandardInput.Flush();
        }

        /// <summary>From here on: what Expect and Output look at.</summary>
        public void Mark() { lock (_lines) _mark = _lines.Count; }

        public string Output() { lock (_lines) return string.Join("\n", _lines.Skip(_mark)); }

        /// <summary>
        /// Polls every 30 ms and returns the first matching line at or after the mark; the mark is
        /// not moved, so a second Expect for the same text finds the same line again unless Mark is
        /// called in between. On timeout the assertion fails with all output since the mark.
        /// </summary>
        public string Expect(string text, int seconds = 15)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                lock (_lines)
                    for (int i = _mark; i < _lines.Count; i++)
                        if (_lines[i].Contains(text)) return _lines[i];
                Assert.True(DateTime.UtcNow < end, "no \"" + text + "\" in:\n" + Output());
                Thread.Sleep(30);
            }
        }

        /// <summary>What the screen shows now.</summary>
        public string Screen()
        {
            // a wait of no time, numbered, marks where the screen ends
            string tag = "wait 0.0000" + ++_screens;
            // For _screens = 3 the tag is "wait 0.00003"; the child echoes each command as "> "
            // plus the line, so the screen text lies between "> screen" and "> wait 0.00003".
            Send("screen", tag);
            int from;
            lock (_lines) from = _lines.Count;
            var end = DateTime.UtcNow.AddSeconds(15);
            while (true)
            {
                lock (_lines)
                {
                    int stop = _lines.FindIndex(from, l => l == "> " + tag);
                    if (stop >= 0)
                    {
                        // Searches backward from the tag's echo for the nearest "> screen"; an
                        // empty screen gives an empty string.
                        int start = _lines.FindLastIndex(stop, l => l == "> screen");
                        return string.Concat(_lines.Skip(start + 1).Take(stop - start - 1).Select(l => l + "\n"));
                    }
                }
                Assert.True(DateTime.UtcNow < end, "the screen never came");
                Thread.Sleep(30);
            }
        }

        /// <summary>Looks at the screen until it shows that text.</summary>
        public string ScreenShows(string text) => ScreenWhere(s => s.Contains(text), "showed \"" + text + "\"");

        /// <summary>
        /// Takes a new Screen roughly every 200 ms until ok accepts it, failing after 15 seconds
        /// with the last screen seen.
        /// </summary>
        public string ScreenWhere(Func<string, bool> ok, string what)
        {
            var end = DateTime.UtcNow.AddSeconds(15);
            while (true)
            {
                string s = Screen();
                if (ok(s)) return s;
                Assert.True(DateTime.UtcNow < end, "the screen never " + what + ":\n" + s);
                Thread.Sleep(200);
            }
        }

        public void Quit()
        {
            Send("quit");
            // After 15 seconds without exiting, the whole process tree is killed; the second,
            // untimed WaitForExit also waits for the redirected output handlers to finish, so
            // Output sees every last line.
            if (!_p.WaitForExit(15000)) _p.Kill(true);
            _p.WaitForExit();
        }

        public void Dispose()
        {
            // Nothing to do when a test has already called Quit; if Quit throws, the process is
            // killed instead.
            if (_p.HasExited) return;
            try { Quit(); } catch (Exception) { _p.Kill(true); }
        }
    }
}
