// The host program: plays the game's part for the plug-in. It loads every plug-in in the game folder's
// BepInEx/plugins the way BepInEx does, runs about 30 frames a second, starts or joins a session over
// loopback TCP, and carries a player's input, typed one line at a time. What stands in for the game
// and the engine is in stubs/; this only sets it going.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using GameStandIn;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Out = System.Console;

// Stands the game up around the plug-ins and then drives it. Arguments pick the mode and options,
// the plug-in folder is prepared, every BepInPlugin class in it is created, and the session is
// started or joined. A background thread queues standard-input lines. The main loop takes at most
// one line per pass, and none while a wait is pending, but steps all frames at roughly 30 a
// second. Do handles input, screen and map commands and hands anything else to PlayerCommand,
// which needs the player that only host and join create.
string mode = args.Length > 0 ? args[0] : "";
// && binds tighter than ||, so this rejects any unknown mode, and also host or join without a NAME
// argument: "host" alone fails, "server" alone passes.
if (mode != "server" && mode != "host" && mode != "join" || mode != "server" && args.Length < 2)
{
    Out.WriteLine("usage: Host server --dir D [--port P] [--world W]\n" +
                  "       Host host NAME --dir D [--port P] [--world W]\n" +
                  "       Host join NAME --dir D [--port P] [--address A]");
    return 2;
}
string playerName = mode == "server" ? null : args[1];
string Opt(string key, string fallback)
{
    int i = Array.IndexOf(args, key);
    // The first occurrence of the key wins; a key given as the last argument, with no value after
    // it, falls back to the default.
    return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
}
string dir = Path.GetFullPath(Opt("--dir", "game"));
int port = int.Parse(Opt("--port", "2456"), CultureInfo.InvariantCulture);

// The game folder: BepInEx/config, BepInEx/plugins and the save folder.
Paths.ConfigPath = Path.Combine(dir, "BepInEx", "config");
Paths.PluginPath = Path.Combine(dir, "BepInEx", "plugins");
Directory.CreateDirectory(Paths.ConfigPath);
Directory.CreateDirectory(Paths.PluginPath);
string built = Path.Combine(AppContext.BaseDirectory, "plugin", "ThorsKist.dll");
string placed = Path.Combine(Paths.PluginPath, "ThorsKist.dll");
// Copies only when the built file exists and the placed one is missing or older, so a placed copy
// with a newer write time is kept.
if (File.Exists(built) && (!File.Exists(placed) || File.GetLastWriteTimeUtc(built) > File.GetLastWriteTimeUtc(placed)))
    File.Copy(built, placed, true);

World.Create(Path.Combine(dir, "save"));
// As BepInEx does: each plug-in class on its own object, and listed in Chainloader.PluginInfos.
foreach (string dll in Directory.GetFiles(Paths.PluginPath, "*.dll"))
{
    Type[] types;
    // A partly loadable assembly still offers the types that did load; any other failure skips
    // that file and goes on to the next.
    try { types = Assembly.LoadFrom(dll).GetTypes(); }
    catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
    catch (Exception e) { Out.WriteLine("Could not load " + dll + ": " + e.Message); continue; }
    foreach (Type t in types)
    {
        var meta = t.GetCustomAttribute<BepInPlugin>();
        if (meta == null || t.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(t)) continue;
        var info = new PluginInfo { Metadata = meta, Location = dll };
        // A second plug-in with the same GUID replaces the first in the dictionary, though both
        // are still created.
        Chainloader.PluginInfos[meta.GUID] = info;
        // Instance is set only after AddComponent returns, so code reading PluginInfos while the
        // component is being created finds the entry without it.
        info.Instance = (BaseUnityPlugin)new GameObject(meta.GUID).AddComponent(t);
    }
}

Player player = playerName != null ? World.SpawnPlayer(playerName) : null;
// Join always has a player here, because the usage check demands a name for it.
if (mode == "join") ZNet.instance.Connect(Opt("--address", "127.0.0.1"), port, player.GetPlayerID(), playerName);
else ZNet.instance.StartServer(port, World.StableId(Opt("--world", "Midgard")));

var lines = new BlockingCollection<string>();
// Reading on its own thread keeps a blocking ReadLine from holding up frames. End of input queues
// quit, so piped scripts end the loop, and IsBackground lets the process exit while a read is
// still pending.
new Thread(() =>
{
    string l;
    while ((l = Out.ReadLine()) != null) lines.Add(l);
    lines.Add("quit");
}) { IsBackground = true }.Start();

var clock = Stopwatch.StartNew();
double last = 0, waitUntil = 0;
while (true)
{
    double now = clock.Elapsed.TotalSeconds;
    // While a wait runs, typed lines stay queued but frames keep stepping; at most one line is
    // handled per pass.
    if (now >= waitUntil && lines.TryTake(out string line))
    {
        line = line.Trim();
        if (line.Length > 0) Out.WriteLine("> " + line);
        if (line == "quit") break;
        // A command that throws, such as one with a bad number or key name, is reported and leaves
        // waitUntil as it was.
        try { waitUntil = now + Do(line); }
        catch (Exception e) { Out.WriteLine("! " + e.Message); }
    }
    Frames.Step((float)(now - last));
    last = now;
    // Sleeps out the rest of a 1/30 s frame: a pass that took 0.010 s sleeps about 0.023 s, and an
    // overlong pass sleeps not at all, with nothing caught up.
    double rest = 1.0 / 30 - (clock.Elapsed.TotalSeconds - now);
    if (rest > 0) Thread.Sleep(TimeSpan.FromSeconds(rest));
}
ZNet.instance.Shutdown();
Frames.DestroyAll();
return 0;

// One typed line; returns how many seconds to wait before the next.
double Do(string line)
{
    string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (w.Length == 0) return 0;
    string rest = line.Substring(w[0].Length).Trim();
    switch (w[0])
    {
        case "key": Input.Press(Key(rest)); break;
        case "hold": Input.Hold(Key(rest)); break;
        case "release": Input.Release(Key(rest)); break;
        case "scroll": Input.Scroll(float.Parse(rest, CultureInfo.InvariantCulture)); break;
        // The returned seconds become waitUntil in the main loop; 0 or less lets the next line run
        // on the next pass.
        case "wait": return double.Parse(rest, CultureInfo.InvariantCulture);
        case "screen": Out.Write(ScreenText.Dump()); break;
        case "click":
        {
            // "click Label @ Where" splits at the first " @ " into the label and a second string
            // handed to Find; without it, Find gets only the label and null.
            int at = rest.IndexOf(" @ ", StringComparison.Ordinal);
            var hit = ScreenText.Find(at < 0 ? rest : rest.Substring(0, at), at < 0 ? null : rest.Substring(at + 3));
            if (hit is Button b) { if (!b.Click()) Out.WriteLine("(not clickable)"); }
            else if (hit is TMP_InputField f) f.ActivateInputField();
            else Out.WriteLine("Nothing on screen is labelled \"" + rest + "\".");
            break;
        }
        case "type":
            if (TMP_InputField.Focused != null) TMP_InputField.Focused.Type(rest);
            else Out.WriteLine("No field has focus.");
            break;
        case "map":
            foreach (var pin in Minimap.instance.m_pins)
                Out.WriteLine("Pin \"" + pin.m_name + "\" at " + pin.m_pos + " icon " + (pin.m_icon != null ? pin.m_icon.name : "none"));
            if (Minimap.instance.m_pins.Count == 0) Out.WriteLine("No pins.");
            break;
        case "unpin":
        {
            var pin = Minimap.instance.m_pins.FirstOrDefault(p => p.m_name == rest);
            if (pin == null) { Out.WriteLine("No pin named \"" + rest + "\"."); break; }
            Minimap.instance.RemovePin(pin);
            // Checks the list afterwards rather than assuming RemovePin worked, so a pin that
            // stays is reported.
            Out.WriteLine(Minimap.instance.m_pins.Contains(pin) ? "The pin stays." : "Pin removed.");
            break;
        }
        default:
            PlayerCommand(w, rest);
            break;
    }
    return 0;
}

void PlayerCommand(string[] w, string rest)
{
    if (player == null) { Out.WriteLine("No player here: " + w[0] + "."); return; }
    var inv = player.GetInventory();
    switch (w[0])
    {
        case "move":
            // The typed x and z become the position with height 0; missing or bad numbers throw,
            // and the main loop reports it.
            player.transform.position = new Vector3(float.Parse(w[1], CultureInfo.InvariantCulture), 0f, float.Parse(w[2], CultureInfo.InvariantCulture));
            Out.WriteLine("At " + player.transform.position + ".");
            break;
        case "give":
        {
            // The count is optional and defaults to 1; NewItem returning null means the name is
            // unknown.
            var item = World.NewItem(w[1], w.Length > 2 ? int.Parse(w[2], CultureInfo.InvariantCulture) : 1);
            if (item == null) Out.WriteLine("No item " + w[1] + ".");
            else if (!inv.AddItem(item)) Out.WriteLine("No room for " + w[1] + ".");
            break;
        }
        case "inv":
            foreach (var it in inv.GetAllItems())
                Out.WriteLine(it.m_dropPrefab.name + " x" + it.m_stack + " q" + it.m_quality + " at " + it.m_gridPos.x + "," + it.m_gridPos.y);
            if (inv.NrOfItems() == 0) Out.WriteLine("The inventory is empty.");
            break;
        case "clickitem":
        {
            // Picks the first stack whose prefab name equals the text and clicks it at its own
            // grid slot.
            var item = inv.GetAllItems().FirstOrDefault(i => i.m_dropPrefab.name == rest);
            if (item == null) Out.WriteLine("No " + rest + " in the inventory.");
            else InventoryGui.instance.OnSelectedItem(InventoryGui.instance.m_playerGrid, item, item.m_gridPos);
            break;
        }
        case "craft":
        {
            var recipe = World.FindRecipe(rest);
            if (recipe == null) Out.WriteLine("No recipe for " + rest + ".");
            else InventoryGui.instance.Craft(recipe);
            break;
        }
        case "build":
        {
            var piece = ZNetScene.instance.GetPrefab(rest)?.GetComponent<Piece>();
            if (piece == null) Out.WriteLine("No piece " + rest + ".");
            else player.PlacePiece(piece);
            break;
        }
        case "feed":
        {
            string what = w.Length > 2 ? w[2] : null;
            // The same name is looked up for each station type. The first found, in the order
            // smelter, fireplace, cooking station, fermenter, is fed, and a fireplace is given no
            // item.
            var smelter = World.FindStation<Smelter>(w[1]);
            var fire = World.FindStation<Fireplace>(w[1]);
            var cook = World.FindStation<CookingStation>(w[1]);
            var ferment = World.FindStation<Fermenter>(w[1]);
            if (smelter != null) smelter.OnAddOre(player, what);
            else if (fire != null) fire.Interact(player, false, false);
            else if (cook != null) cook.OnUseItem(player, what);
            else if (ferment != null) ferment.AddItem(player, what);
            else Out.WriteLine("No station " + w[1] + " (smelter, kiln, fire, cookingstation, fermenter).");
            break;
        }
        default:
            Out.WriteLine("Unknown command " + w[0] + ".");
            break;
    }
}

// Case-insensitive, with Esc and Enter as extra names for Escape and Return; an unknown name
// throws ArgumentException, which the main loop reports.
static KeyCode Key(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name == "Esc" ? "Escape" : name == "Enter" ? "Return" : name, true);
