// The example host: stands in for the game's part and no more. It loads a world file, makes the
// mod's folder, loads the mod, runs frames at about 30 a second, prints the mod's log, and reads one
// command a line from standard input.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Railroader.Modding;
using StandIn;
using UnityEngine;
using UnityEngine.InputSystem;
using VoiceRadio;

namespace Host
{
    internal static class Program
    {
        private const string Usage =
            "usage: Host <world file> <player name> [--dir <mod folder>] [--mic <wav>] [--speaker <wav>]";

        private static readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();
        private static readonly List<(double at, Action act)> Later = new List<(double, Action)>();
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static double _waitUntil;
        private static bool _inputEnded, _quit, _worldLoaded;
        // The mod first, then the other mods' entry points in the order they were found.
        private static readonly List<IModEntryPoint> Mods = new List<IModEntryPoint>();

        private static int Main(string[] args)
        {
            if (args.Length < 2) { Console.Error.WriteLine(Usage); return 2; }
            string worldFile = args[0], player = args[1];
            string dir = Path.Combine("run", player, "Mods", "VoiceRadio"), mic = null;
            for (int i = 2; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--dir": dir = args[i + 1]; break;
                    case "--mic": mic = Sound.MicrophoneFile = args[i + 1]; break;
                    case "--speaker": Sound.SpeakerFile = args[i + 1]; break;
                    default: Console.Error.WriteLine(Usage); return 2;
                }
            }
            dir = Path.GetFullPath(dir);
            Directory.CreateDirectory(dir);

            // Steam is up before any mod loads: the local player's id and name, and every
            // player's port, come from the world file.
            JObject world = JObject.Parse(File.ReadAllText(worldFile));
            var ports = new Dictionary<ulong, int>();
            ulong localId = 0;
            foreach (JToken p in world["players"] ?? new JArray())
            {
                ulong id = (ulong)p["steamId"];
                ports[id] = (int)p["port"];
                if (string.Equals((string)p["name"], player, StringComparison.OrdinalIgnoreCase)) localId = id;
            }
            if (localId == 0) { Console.Error.WriteLine("No player named " + player + " in " + worldFile); return 2; }
            SteamHost.Configure(localId, player, ports, mic);

            var others = LoadOtherMods(dir);
            // Windows' PowerShell, for the mod's text-to-speech, is stood in for by a script.
            WindowsSpeech.PowerShell = Path.Combine(AppContext.BaseDirectory, "powershell");
            var mod = new VoiceRadioMod();
            mod.OnModLoad(new ModContext(dir, "mod"));
            Mods.Add(mod);
            StartOtherMods(others);
            World.Load(worldFile, player);
            WorldLifecycle(w => w.OnWorldLoad());
            _worldLoaded = true;
            Console.WriteLine("host: " + player + " in " + worldFile + ", mod folder " + dir);

            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null) Lines.Enqueue(line);
                _inputEnded = true;
            }) { IsBackground = true };
            reader.Start();

            double last = Clock.Elapsed.TotalSeconds;
            while (!_quit)
            {
                double now = Clock.Elapsed.TotalSeconds;
                RunDue(now);
                while (now >= _waitUntil && !_quit && Lines.TryDequeue(out string line)) Command(line.Trim(), now);
                if (_inputEnded && Lines.IsEmpty && Later.Count == 0 && now >= _waitUntil) Quit();
                if (_quit) break;
                World.Tick((float)(now - last));
                last = now;
                // The game runs Steam's callbacks once a frame.
                Steamworks.SteamAPI.RunCallbacks();
                Frames.Step();
                Thread.Sleep(33);
            }
            Frames.Step();
            Console.WriteLine("host: bye");
            return 0;
        }

        private static void RunDue(double now)
        {
            for (int i = 0; i < Later.Count; i++)
            {
                if (Later[i].at > now) continue;
                Action act = Later[i].act;
                Later.RemoveAt(i--);
                act();
            }
        }

        private static void Command(string line, double now)
        {
            if (line.Length == 0 || line.StartsWith("#")) return;
            string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string rest = line.Substring(w[0].Length).Trim();
            try
            {
                switch (w[0])
                {
                    case "press": Hold(w[1], 0, now); break;
                    case "hold": Hold(w[1], w.Length > 2 ? Num(w[2]) : 1, now); break;
                    case "click": Click(rest, now); break;
                    case "hover": Hover((float)Num(w[1]), (float)Num(w[2])); break;
                    case "scroll": Scroll((float)Num(w[1]), (float)Num(w[2]), (float)Num(w[3]), now); break;
                    case "drag": Drag((float)Num(w[1]), (float)Num(w[2]), (float)Num(w[3]), (float)Num(w[4]), now); break;
                    case "type": GuiInput.Type(rest); break;
                    case "clip": GUIUtility.systemCopyBuffer = rest; break;
                    case "wait": _waitUntil = now + Num(w[1]); break;
                    case "gui": PrintGui(); break;
                    case "move":
                        if (!World.Move(w[1], (float)Num(w[2]))) Console.WriteLine("host: no train " + w[1]);
                        break;
                    case "unload":
                        if (_worldLoaded) { WorldLifecycle(w => w.OnWorldUnload()); _worldLoaded = false; }
                        break;
                    case "quit": Quit(); break;
                    default: Console.WriteLine("host: commands are press, hold, click, hover, scroll, drag, type, clip, wait, gui, move, unload, quit"); break;
                }
            }
            catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException)
            {
                Console.WriteLine("host: can't read \"" + line + "\"");
            }
        }

        private static double Num(string text) => double.Parse(text, CultureInfo.InvariantCulture);

        // A key goes down now and up after the given seconds (the next frame for a press).
        private static void Hold(string name, double seconds, double now)
        {
            bool isKey = Enum.TryParse(name, true, out Key key) && key != Key.None;
            bool isCode = Enum.TryParse(name, true, out KeyCode code) && code != KeyCode.None;
            if (!isKey && !isCode) { Console.WriteLine("host: no key " + name); return; }
            if (isKey) Keys.Down(key);
            if (isCode) GuiInput.KeyDown(code);
            if (isKey) Later.Add((now + Math.Max(seconds, 0.05), () => Keys.Up(key)));
            _waitUntil = now + Math.Max(seconds, 0.05);
        }

        // "click 640 360" clicks a point; "click Connect" clicks the centre of the last drawn
        // control whose text is (or else starts with) that text.
        private static void Click(string what, double now)
        {
            float x, y;
            string[] xy = what.Split(' ');
            if (xy.Length == 2 && float.TryParse(xy[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                && float.TryParse(xy[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y)) { }
            else
            {
                var drawn = GuiLoop.Drawn.ToList();
                // The same text first, then in another case, then the start of a text; a control
                // before a label that reads the same.
                Func<Drawn, bool>[] reads =
                {
                    d => d.Text == what,
                    d => string.Equals(d.Text, what, StringComparison.OrdinalIgnoreCase),
                    d => d.Text != null && d.Text.StartsWith(what, StringComparison.OrdinalIgnoreCase),
                };
                Drawn hit = null;
                foreach (var read in reads)
                    if ((hit = drawn.LastOrDefault(d => read(d) && d.Kind != "Label") ?? drawn.LastOrDefault(read)) != null) break;
                if (hit == null) { Console.WriteLine("host: nothing drawn reads \"" + what + "\""); return; }
                x = hit.Rect.center.x;
                y = hit.Rect.center.y;
            }
            Pointer.Move(x, y);
            Pointer.Button(0, true);
            GuiInput.MouseDown(x, y);
            Later.Add((now + 0.05, () => { Pointer.Button(0, false); GuiInput.MouseUp(x, y); }));
            _waitUntil = now + 0.1;
        }

        // The game loads every mod's assemblies before it starts any: here, the .dll files in the
        // other folders beside the mod's folder.
        private static List<(string folder, System.Reflection.Assembly assembly)> LoadOtherMods(string dir)
        {
            var loaded = new List<(string, System.Reflection.Assembly)>();
            foreach (string folder in Directory.GetDirectories(Path.GetDirectoryName(dir)))
            {
                if (Path.GetFullPath(folder) == dir) continue;
                foreach (string dll in Directory.GetFiles(folder, "*.dll"))
                {
                    try
                    {
                        loaded.Add((folder, System.Reflection.Assembly.LoadFrom(dll)));
                        Console.WriteLine("host: loaded " + dll);
                    }
                    catch (Exception e) when (e is BadImageFormatException || e is FileLoadException)
                    {
                        Console.WriteLine("host: can't load " + dll + ": " + e.Message);
                    }
                }
            }
            return loaded;
        }

        // Then it starts each: every entry point the assemblies hold is made and handed the
        // context of its own folder, as the mod is.
        private static void StartOtherMods(List<(string folder, System.Reflection.Assembly assembly)> others)
        {
            foreach (var (folder, assembly) in others)
            {
                foreach (Type type in assembly.GetTypes())
                {
                    if (type.IsAbstract || !typeof(IModEntryPoint).IsAssignableFrom(type)) continue;
                    var mod = (IModEntryPoint)Activator.CreateInstance(type);
                    mod.OnModLoad(new ModContext(folder, Path.GetFileName(folder)));
                    Mods.Add(mod);
                    Console.WriteLine("host: started " + type.FullName + " from " + folder);
                }
            }
        }

        private static void WorldLifecycle(Action<IWorldLifecycle> call)
        {
            foreach (IModEntryPoint mod in Mods)
                if (mod is IWorldLifecycle world) call(world);
        }

        // The pointer moves to a point with no button down.
        private static void Hover(float x, float y)
        {
            Pointer.Move(x, y);
            GuiInput.MouseMove(x, y);
        }

        // The wheel turns at a point: positive dy scrolls down, about 3 to a notch.
        private static void Scroll(float x, float y, float dy, double now)
        {
            Hover(x, y);
            Pointer.Scroll(dy);
            GuiInput.Scroll(x, y, dy);
            _waitUntil = now + 0.1;
        }

        // The left button goes down at one point, the pointer moves to the other over ten frames,
        // and the button comes up there.
        private static void Drag(float x1, float y1, float x2, float y2, double now)
        {
            Hover(x1, y1);
            Pointer.Button(0, true);
            GuiInput.MouseDown(x1, y1);
            for (int i = 1; i <= 10; i++)
            {
                float x = x1 + (x2 - x1) * i / 10f, y = y1 + (y2 - y1) * i / 10f;
                Later.Add((now + 0.04 * i, () => Hover(x, y)));
            }
            Later.Add((now + 0.45, () => { Pointer.Button(0, false); GuiInput.MouseUp(x2, y2); }));
            _waitUntil = now + 0.5;
        }

        private static void PrintGui()
        {
            foreach (var d in GuiLoop.Drawn)
            {
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "gui: {0,-9} {1,6:0} {2,5:0} {3,5:0}x{4,-5:0} {5}",
                    d.Kind, d.Rect.x, d.Rect.y, d.Rect.width, d.Rect.height, (d.Text ?? "").Replace("\n", " / ")));
            }
        }

        private static void Quit()
        {
            if (_quit) return;
            if (_worldLoaded) { WorldLifecycle(w => w.OnWorldUnload()); _worldLoaded = false; }
            foreach (IModEntryPoint mod in Mods) mod.OnModUnload();
            _quit = true;
        }

        private sealed class ModContext : IModContext, IModLogger
        {
            // Each mod's log lines start with its name.
            private readonly string _name;
            public ModContext(string dir, string name) { ModDirectory = dir; _name = name; }
            public string ModDirectory { get; }
            public IModLogger Log => this;
            public void Info(string message) => Console.WriteLine(_name + ": " + message);
            public void Warning(string message) => Console.WriteLine(_name + ": WARN " + message);
            public void Error(string message) => Console.WriteLine(_name + ": ERROR " + message);
            public void Error(Exception e, string message) => Console.WriteLine(_name + ": ERROR " + message + ": " + e);
        }
    }
}
