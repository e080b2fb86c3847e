/*
 * Tests the hub side. CareerTracker turns locomotive positions and car sightings into a session
 * tally. HubLink pairs by a code approved on a hub site started locally. HubMaps shares a map,
 * carries out a switch command posted to the site and refuses commands it cannot run. The site
 * gets a free loopback port per test and is driven by form posts. Until steps frames so the
 * components' per-frame work advances. Each test destroys its objects, unloads the world and stops
 * the site in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Briritor.LiveMap;
using Network;
using Newtonsoft.Json.Linq;
using StandIn;
using UnityEngine;
using VoiceRadio.Hub;
using Xunit;

namespace VoiceRadio.Tests
{
    public class HubTests
    {
        [Fact]
        public void TrackerCountsMilesATrainAndADeliveredCar()
        {
            var tracker = new CareerTracker();
            // Ten positions 100 m apart in x give nine gaps, so 900 m.
            for (int i = 0; i <= 9; i++) tracker.Look(1, true, true, "L1", i * 100.0, 0, double.NaN);
            tracker.SeeCar("c1", "Town", false, true, 10);
            tracker.SeeCar("c1", "Town", true, false, 300);
            // The repeated arrival at 301 must not count the car a second time.
            tracker.SeeCar("c1", "Town", true, false, 301);

            Assert.Equal(900, tracker.Session.Meters, 6);
            Assert.Equal(1, tracker.Session.Trains);
            Assert.Equal(1, tracker.Session.Cars);
            Assert.Equal(10, tracker.Session.DutySeconds);
            // 900 m / 1609.344 ≈ 0.55923 miles, written with four decimals.
            Assert.Contains("\"miles\":0.5592,", tracker.Book.Next(() => "batch-0001").ToJson("0.6"));
        }

        [Fact]
        public void JumpsOtherLocosAndLateOrWrongArrivalsCountNothing()
        {
            var tracker = new CareerTracker();
            tracker.Look(1, true, true, "L1", 0, 0, double.NaN);
            tracker.Look(1, true, true, "L1", 500, 0, double.NaN);   // a jump: no distance, but the fix moves
            tracker.Look(1, true, true, "L1", 600, 0, double.NaN);   // 100 m from the new fix
            tracker.Look(1, true, true, "L2", 700, 0, double.NaN);   // another locomotive starts afresh
            tracker.Look(1, true, false, "L2", 750, 0, double.NaN);  // off duty drops the fix
            tracker.Look(1, true, true, "L2", 800, 0, double.NaN);
            // Of these moves only 500 to 600 counts: the jump, the switch of locomotive and the
            // off-duty look all restart the fix.
            Assert.Equal(100, tracker.Session.Meters, 6);

            tracker.SeeCar("c1", "Town", false, true, 0);
            tracker.SeeCar("c1", "Mill", true, false, 10);           // arrived somewhere else: still watched
            tracker.SeeCar("c2", "Town", false, true, 0);
            // 601 s is just past the ten-minute limit of 600 s.
            tracker.SeeCar("c2", "Town", true, false, 601);          // over ten minutes since seen in the train
            tracker.SeeCar("c3", "Town", true, false, 5);            // never watched
            Assert.Equal(0, tracker.Session.Cars);
            tracker.SeeCar("c1", "Town", true, false, 20);
            Assert.Equal(1, tracker.Session.Cars);
        }

        private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

        // Frames run until the condition holds, for 15 s at most.
        private static void Until(Func<bool> done)
        {
            DateTime until = DateTime.UtcNow.AddSeconds(15);
            // Each pass checks the deadline, steps one frame and sleeps 10 ms, so a stuck
            // condition fails after 15 s rather than hanging.
            while (!done()) { Assert.True(DateTime.UtcNow < until, "timed out"); Frames.Step(); Thread.Sleep(10); }
        }

        // The hub site's stand-in on a free port of 127.0.0.1, and a client for its pages.
        private static (Microsoft.AspNetCore.Builder.WebApplication Site, HttpClient Http) StartSite()
        {
            // Port 0 lets the system pick a free port, which is read back and released so the site
            // can bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var site = HubSite.Site.Build(new[] { "--urls", url });
            site.StartAsync().Wait();
            return (site, new HttpClient { BaseAddress = new Uri(url) });
        }

        private static string Post(HttpClient http, string path, params string[] form)
        {
            var fields = new Dictionary<string, string>();
            // The form arguments alternate name and value.
            for (int i = 0; i < form.Length; i += 2) fields[form[i]] = form[i + 1];
            return http.PostAsync(path, new FormUrlEncodedContent(fields)).Result.Content.ReadAsStringAsync().Result;
        }

        [Fact]
        public void LinkShowsACodeAndConnectsOnceApprovedButNotAfterCancel()
        {
            var (site, http) = StartSite();
            // Set before HubLink.Start and cleared in finally, so later tests do not inherit this
            // site.
            Environment.SetEnvironmentVariable("RAILCOM_HUB_SITE", http.BaseAddress.ToString());
            var root = new GameObject("hub");
            try
            {
                var link = HubLink.Start(root, Directory.CreateTempSubdirectory().FullName);
                // True while the private _request field is set, meaning a check is in flight.
                Func<bool> checking = () => typeof(HubLink).GetField("_request", Private).GetValue(link) != null;
                link.Connect();
                Until(() => link.Now == HubLink.State.Showing);
                // Posting the shown code with a name approves the link on the site.
                Post(http, "/link", "code", link.Code, "name", "Ann");
                // Cancelled while the check that would connect is on its way: its answer is ignored.
                Until(checking);
                link.Cancel();
                Until(() => !checking());
                Assert.Equal(HubLink.State.Off, link.Now);

                link.Connect();
                Until(() => link.Now == HubLink.State.Showing);
                // Four characters, a dash and four more, from A to Z and 2 to 9.
                Assert.Matches("^[A-Z2-9]{4}-[A-Z2-9]{4}$", link.Code);
                Post(http, "/link", "code", link.Code, "name", "Ann");
                Until(() => link.Now == HubLink.State.Connected);
                Assert.Equal("Ann", link.Name);
            }
            finally
            {
                UnityEngine.Object.Destroy(root);
                Frames.Step();
                Environment.SetEnvironmentVariable("RAILCOM_HUB_SITE", null);
                site.StopAsync().Wait();
            }
        }

        [Fact]
        public void MapThrowsTheSwitchAskedForAndReportsItDone()
        {
            var (site, http) = StartSite();
            var root = new GameObject("maps");
            try
            {
                Snapshot.Forget();
                World.Load(WebShareTests.WorldFile(), "Ada");
                // The new map's reply carries the key to paste and the map's page path.
                var made = JObject.Parse(Post(http, "/maps/new", "name", "Yard"));
                var maps = HubMaps.Start(root, null, http.BaseAddress.ToString().TrimEnd('/'));
                // PasteKey reads the clipboard, so the key is put there first.
                GUIUtility.systemCopyBuffer = (string)made["key"];
                maps.PasteKey();
                maps.WorldLoaded();
                HubMaps.Map map = Assert.Single(maps.List);
                Until(() => map.Now == HubMaps.Standing.Sharing);
                // Control is enabled before the command is posted, so the map acts on it.
                maps.SetControl(map, true);
                Post(http, (string)made["page"] + "/switch", "sw", "0", "to", "reversed", "by", "Sam");
                // The page shows the command as done only after the game has answered it.
                Until(() => http.GetStringAsync((string)made["page"]).Result.Contains("done (at Alder)"));
                Assert.True(Snapshot.SwitchNode(0, Snapshot.TrackVersion()).isThrown);
            }
            finally
            {
                UnityEngine.Object.Destroy(root);
                World.Unload();
                Frames.Step();
                Notices.Clear();
                site.StopAsync().Wait();
            }
        }

        [Fact]
        public void MapCommandsAreRefusedWhenThisGameDoesNotHostOrCannotReadThem()
        {
            var root = new GameObject("maps");
            try
            {
                Snapshot.Forget();
                World.Load(WebShareTests.WorldFile(), "Ada");
                // As a client this game is not the host, so a valid switch command must fail.
                Multiplayer.Mode = ConnectionMode.Client;
                var maps = HubMaps.Start(root, null, "http://127.0.0.1:9");
                var map = new HubMaps.Map { Control = true };
                // The first command is well formed, while the second has a switch that is not a
                // number.
                typeof(HubMaps).GetMethod("RunCommands", Private).Invoke(maps, new object[] { map,
                    JArray.Parse("[{\"id\":1,\"sw\":0,\"to\":\"reversed\"},{\"id\":2,\"sw\":\"x\",\"to\":\"normal\"}]") });
                // Both are answered as failed and passed, so the poll moves on.
                Assert.Equal(new[] { "Only the host's game can set switches.", "The game couldn't read that command." }, map.Done.Select(d => d.Reason));
                Assert.DoesNotContain(map.Done, d => d.Ok);
                // LastCommand moves to the highest id answered, so the same commands are not run
                // again.
                Assert.Equal(2, map.LastCommand);
                Assert.False(Snapshot.SwitchNode(0, Snapshot.TrackVersion()).isThrown);
            }
            finally
            {
                UnityEngine.Object.Destroy(root);
                World.Unload();
                Frames.Step();
            }
        }
    }
}
