/*
 * Loads the mod and a world through their lifecycle hooks, then checks that the radio behaviour,
 * hub maps and live map each exist once and that nothing was logged as an error. It then unloads
 * everything and checks that those objects are gone and that settings were saved. Context serves
 * as both mod context and logger and keeps every line so the asserts can search them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Railroader.Modding;
using StandIn;
using UnityEngine;
using Xunit;

// The mod, the live map and the stand-ins keep statics (one process is one player), so the tests
// run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VoiceRadio.Tests
{
    public class VoiceRadioModTests
    {
        private sealed class Context : IModContext, IModLogger
        {
            public readonly List<string> Lines = new List<string>();
            /// <summary>
            /// A new temporary directory each run, so the settings.json checked at the end was
            /// written by this run.
            /// </summary>
            public string ModDirectory { get; } = Directory.CreateTempSubdirectory("vr-mod").FullName;
            public IModLogger Log => this;
            public void Info(string message) => Lines.Add(message);
            public void Warning(string message) => Lines.Add(message);
            /// <summary>
            /// Only errors get the "ERROR " prefix the asserts look for, while Info and Warning
            /// lines pass.
            /// </summary>
            public void Error(string message) => Lines.Add("ERROR " + message);
            public void Error(Exception e, string message) => Lines.Add("ERROR " + message + ": " + e);
        }

        /// <summary>
        /// Inactive objects are counted too, and only objects with these two names are kept.
        /// </summary>
        private static T[] Live<T>() where T : UnityEngine.Object =>
            Array.FindAll(UnityEngine.Object.FindObjectsByType<T>(FindObjectsInactive.Include, FindObjectsSortMode.None),
                o => o.name == "VoiceRadioMod" || o.name == "Briritor Live Map");

        [Fact]
        public void ModAndWorldLoadAndUnload()
        {
            var context = new Context();
            var mod = new VoiceRadioMod();
            mod.OnModLoad(context);
            World.Load(WebShareTests.WorldFile(), "Ada");
            mod.OnWorldLoad();
            for (int i = 0; i < 5; i++) Frames.Step();

            Assert.Single(Live<VoiceRadioBehaviour>());
            Assert.Single(Live<VoiceRadio.Hub.HubMaps>());
            Assert.Single(Live<Briritor.LiveMap.InGameMap>());
            Assert.DoesNotContain(context.Lines, l => l.StartsWith("ERROR"));

            mod.OnWorldUnload();
            mod.OnModUnload();
            // Unity's Destroy takes effect at the end of a frame, so one step is needed before the
            // objects vanish.
            Frames.Step();
            World.Unload();
            Assert.Empty(Live<VoiceRadioBehaviour>());
            Assert.Empty(Live<Briritor.LiveMap.InGameMap>());
            Assert.True(File.Exists(Path.Combine(context.ModDirectory, "settings.json")));
            Assert.DoesNotContain(context.Lines, l => l.StartsWith("ERROR"));
        }
    }
}
