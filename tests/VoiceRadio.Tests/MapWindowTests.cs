/*
 * Drives the in-game map the way a world load starts it. LoadWorld initialises LiveMapHost with a
 * per-test mods folder, loads the world and raises WorldLoaded; each test then steps frames, feeds
 * keys and clicks, and reads what GuiLoop drew and the InGameMap's private fields. Dispose unloads
 * the map and the world and steps a frame, so each test starts from no map. The shared collection
 * keeps these static hosts from running in parallel with the other Live map tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Briritor.LiveMap;
using Railroader.Modding;
using StandIn;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace VoiceRadio.Tests
{
    // The in-game map as a world load starts it (LiveMapHost), in the stand-in world of
    // stubs/world.json.
    [Collection("Live map")]
    public class MapWindowTests : IDisposable
    {
        /// <summary>
        /// Records every message so tests can read the log; errors get an ERROR prefix, which the
        /// tests check for.
        /// </summary>
        private sealed class Log : IModLogger
        {
            public readonly List<string> Lines = new List<string>();
            public void Info(string message) => Lines.Add(message);
            public void Warning(string message) => Lines.Add(message);
            public void Error(string message) => Lines.Add("ERROR " + message);
            public void Error(Exception e, string message) => Lines.Add("ERROR " + message + ": " + e);
        }

        private readonly Log _log = new Log();
        /// <summary>
        /// A fresh temporary folder for each test instance serves as the game's mods folder.
        /// </summary>
        private readonly string _mods = Directory.CreateTempSubdirectory("vr-mods").FullName;

        /// <summary>
        /// Init with the log and folder comes before the world load, and WorldLoaded, which starts
        /// the map, comes last.
        /// </summary>
        private void LoadWorld(string modDir)
        {
            LiveMapHost.Init(_log, modDir, false);
            Snapshot.Forget();
            World.Load(WebShareTests.WorldFile(), "Ada");
            LiveMapHost.WorldLoaded();
        }

        public void Dispose()
        {
            LiveMapHost.WorldUnloaded();
            World.Unload();
            Frames.Step();
        }

        /// <summary>
        /// Reads a private InGameMap field by name, so renaming that field makes these tests fail
        /// with a null reference rather than a compile error.
        /// </summary>
        private static T Field<T>(object map, string name) =>
            (T)typeof(InGameMap).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(map);

        [Fact]
        public void TheKeyOpensTheWindowAndItsFramePaintsTheWorldsCars()
        {
            LoadWorld(Path.Combine(_mods, "VoiceRadio"));
            Frames.Step();
            // Before the key is pressed, no window title is drawn.
            Assert.DoesNotContain(GuiLoop.Drawn, d => d.Text == "Whistle Creek Railroad");

            Keys.Down(Key.F8);
            Frames.Step();
            Keys.Up(Key.F8);
            var map = UnityEngine.Object.FindObjectsByType<InGameMap>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)[0];
            var painter = Field<MapPainter>(map, "_painter");
            // Steps frames until the painter's model holds the five cars, giving up after ten
            // seconds of real time; one more frame then paints them.
            for (DateTime until = DateTime.UtcNow.AddSeconds(10); painter.Model.Cars.Count < 5 && DateTime.UtcNow < until;) Frames.Step();
            Frames.Step();

            Assert.Contains(GuiLoop.Drawn, d => d.Kind == "Label" && d.Text == "Whistle Creek Railroad");
            Assert.Contains(GuiLoop.Drawn, d => d.Kind == "Label" && d.Text == "Day 3, 08:30 · Cloudy");
            // Each car of the train is a pink stroke from its front to its rear.
            var view = Field<MapView>(map, "_view");
            MapMesh moving = painter.Moving;
            Assert.Equal(5, painter.Model.Cars.Count);
            foreach (MapCar car in painter.Model.Cars.Values)
                foreach (var (x, y) in new[] { (view.SX(car.Fx), view.SY(car.Fz)), (view.SX(car.Rx), view.SY(car.Rz)) })
                {
                    int at = 0;
                    while (at < moving.Vertices && !(moving.C[at] == MapColor.Pink && Math.Abs(moving.X[at] - x) < 5 && Math.Abs(moving.Y[at] - y) < 5)) at++;
                    Assert.True(at < moving.Vertices, "car " + car.Id + " isn't painted");
                }
            Assert.DoesNotContain(_log.Lines, l => l.StartsWith("ERROR"));
        }

        /// <summary>
        /// Holds the key for one frame and releases it for another, so the map sees a full press.
        /// </summary>
        private static void Press(Key key)
        {
            Keys.Down(key);
            Frames.Step();
            Keys.Up(key);
            Frames.Step();
        }

        /// <summary>
        /// Presses the left button at the rectangle's centre through both the pointer and GUI
        /// input, with one frame for the press and one for the release.
        /// </summary>
        private static void Click(Rect rect)
        {
            StandIn.Pointer.Move(rect.center.x, rect.center.y);
            StandIn.Pointer.Button(0, true);
            GuiInput.MouseDown(rect.center.x, rect.center.y);
            Frames.Step();
            StandIn.Pointer.Button(0, false);
            GuiInput.MouseUp(rect.center.x, rect.center.y);
            Frames.Step();
        }

        [Fact]
        public void ClosedWithTheCrossWhileSearchingTheKeyStillOpensIt()
        {
            LoadWorld(Path.Combine(_mods, "VoiceRadio"));
            Frames.Step();
            Press(Key.F8);
            // The cross is clicked while the search field holds typed text, and F8 must still open
            // the window afterwards.
            Click(GuiLoop.Drawn.Last(d => d.Kind == "TextField").Rect);
            GuiInput.Type("Alder");
            Frames.Step();
            Click(GuiLoop.Drawn.Last(d => d.Text == "×").Rect);
            Assert.DoesNotContain(GuiLoop.Drawn, d => d.Kind == "Window");

            Press(Key.F8);
            Assert.Contains(GuiLoop.Drawn, d => d.Kind == "Window");
        }

        [Fact]
        public void TheOldLiveMapsFilesComeOverOnceAndItsCodeLoadedKeepsTheMapOff()
        {
            string ours = Path.Combine(_mods, "VoiceRadio"), old = Path.Combine(_mods, "LiveMap");
            Directory.CreateDirectory(old);
            // The Info.json id marks the folder as the old mod's, and each of the four files
            // carries the key F6, so copies can be recognised.
            File.WriteAllText(Path.Combine(old, "Info.json"), "{\"Id\":\"briritor/live-map\"}");
            string[] names = { "map.json", "news.json", "today.json", "settings.json" };
            foreach (string name in names) File.WriteAllText(Path.Combine(old, name), "{\"mapKey\":\"F6\"}");
            LoadWorld(ours);
            // Every file is copied into the LiveMap folder under ours, and the copied settings
            // take effect.
            foreach (string name in names) Assert.Equal("{\"mapKey\":\"F6\"}", File.ReadAllText(Path.Combine(ours, "LiveMap", name)));
            Assert.Equal("F6", Settings.Current.mapKey);

            // The next load finds settings here and brings nothing over again.
            File.WriteAllText(Path.Combine(old, "settings.json"), "{\"mapKey\":\"F4\"}");
            LiveMapHost.WorldUnloaded();
            LiveMapHost.WorldLoaded();
            Assert.Equal("F6", Settings.Current.mapKey);
            Assert.True(LiveMapHost.Running);

            // With the old mod's code loaded too, a world load starts no map and says why.
            LiveMapHost.WorldUnloaded();
            // A type named Briritor.LiveMap.LiveMapMod in an assembly called LiveMap makes the old
            // mod's code look loaded.
            AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("LiveMap"), AssemblyBuilderAccess.Run)
                .DefineDynamicModule("LiveMap").DefineType("Briritor.LiveMap.LiveMapMod").CreateType();
            FieldInfo seen = typeof(LiveMapHost).GetField("_separateMod", BindingFlags.Static | BindingFlags.NonPublic);
            // Setting _separateMod to null lets this load see the type defined above; the finally
            // restores false so that later loads in this collection are not held back by it.
            seen.SetValue(null, null);
            try
            {
                LiveMapHost.WorldLoaded();
                Assert.False(LiveMapHost.Running);
                Assert.Contains(_log.Lines, l => l.Contains("the separate Live Map mod is loaded too"));
            }
            finally { seen.SetValue(null, false); }
        }
    }
}
