/*
 * Exercises the live map's web sharing against an HttpListener site on a free loopback port. The
 * constructor starts that site, whose background Serve thread queues each request's path and body
 * and replies with whatever _answer gives for the path. It then writes settings aimed at the site,
 * loads the world and creates the shared Courier. Each test swaps in its own _answer, adds a
 * component to _web and calls Next, which steps frames until a request arrives, so requests are
 * checked one by one in the order they were sent.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Briritor.LiveMap;
using StandIn;
using UnityEngine;
using Xunit;

namespace VoiceRadio.Tests
{
    // Publisher, Courier, Remote and WebTalk built directly (RailWeb itself has closed), against a
    // site of the test's own on 127.0.0.1, in the stand-in world of stubs/world.json.
    [Collection("Live map")]
    public class WebShareTests : IDisposable
    {
        private readonly HttpListener _site = new HttpListener();
        /// <summary>
        /// Filled by the Serve thread and drained by Next on the test thread, hence a concurrent
        /// queue.
        /// </summary>
        private readonly ConcurrentQueue<(string Path, string Body)> _asked = new ConcurrentQueue<(string, string)>();
        private readonly GameObject _web = new GameObject("web");
        /// <summary>
        /// Volatile because tests replace it while the Serve thread reads it; the default answers
        /// "{}" to every path.
        /// </summary>
        private volatile Func<string, string> _answer = path => "{}";

        public WebShareTests()
        {
            // Starting a listener on port 0 finds a free port, and it is stopped so HttpListener
            // can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            _site.Prefixes.Add(url);
            _site.Start();
            new Thread(Serve) { IsBackground = true }.Start();
            string dir = Directory.CreateTempSubdirectory().FullName;
            LiveMapMod.Directory = dir;
            // The push URL sits under /map/api/, the path that every request the tests check goes
            // to.
            File.WriteAllText(Path.Combine(dir, "settings.json"), "{\"url\":\"" + url + "map/api/push.php\",\"key\":\"" + new string('K', 30) +
                "\",\"compress\":false,\"webControl\":true,\"webTalk\":true}");
            Settings.Load(dir, null);
            // As the host does between worlds: what Snapshot kept of another world goes.
            Snapshot.Forget();
            World.Load(WorldFile(), "Ada");
            Courier.Create();
        }

        /// <summary>
        /// CallerFilePath gives this source file's path at compile time, so the world file is found
        /// two folders up in stubs whatever the working directory is.
        /// </summary>
        internal static string WorldFile([CallerFilePath] string here = "") => Path.Combine(Path.GetDirectoryName(here), "..", "..", "stubs", "world.json");

        private void Serve()
        {
            while (_site.IsListening)
            {
                HttpListenerContext c;
                // GetContext throws once Dispose closes the site, which ends the thread.
                try { c = _site.GetContext(); }
                catch (Exception) { return; }
                string path = c.Request.Url.AbsolutePath;
                _asked.Enqueue((path, new StreamReader(c.Request.InputStream).ReadToEnd()));
                byte[] reply = Encoding.UTF8.GetBytes(_answer(path));
                c.Response.OutputStream.Write(reply, 0, reply.Length);
                c.Response.Close();
            }
        }

        // Frames run until the site is asked something.
        private (string Path, string Body) Next()
        {
            // Stepping frames lets the components run and send, and 15 seconds without a request
            // fails the test.
            DateTime until = DateTime.UtcNow.AddSeconds(15);
            while (DateTime.UtcNow < until)
            {
                if (_asked.TryDequeue(out var ask)) return ask;
                Frames.Step();
                Thread.Sleep(10);
            }
            throw new TimeoutException("the site wasn't asked");
        }

        // One picture through the Courier, so the site has named the railroad.
        private void Shared()
        {
            Courier.Shared.Send(new Batch { State = "{}" });
            Next();
        }

        public void Dispose()
        {
            UnityEngine.Object.Destroy(_web);
            Courier.DestroyShared();
            World.Unload();
            Frames.Step();
            // Closed last, after the frame step has carried out the Destroy calls, and closing
            // also ends Serve.
            _site.Close();
        }

        [Fact]
        public void PublisherSendsTheTrackOnceAndSaysOfflineOnLeaving()
        {
            int version = Snapshot.TrackVersion();
            // Echoing the current track version tells the Publisher the site already holds this
            // track.
            _answer = path => "{\"ok\":true,\"track\":" + version + ",\"railroad\":\"whistle-creek\"}";
            _web.AddComponent<Publisher>();
            var first = Next();
            Assert.Equal("/map/api/push.php", first.Path);
            Assert.Contains("name=\"track\"", first.Body);
            Assert.Contains("\"kind\":\"state\",\"online\":true", first.Body);
            Assert.Contains("name=\"details\"", first.Body);
            // The site has this version of the track now, so the next picture goes without it.
            Assert.DoesNotContain("name=\"track\"", Next().Body);
            Assert.Equal(ShareStatus.Sharing, Courier.Shared.Status);
            UnityEngine.Object.Destroy(_web);
            Assert.Contains("\"online\":false", Next().Body);
        }

        [Fact]
        public void RemoteThrowsTheSwitchTheWebsiteAsksFor()
        {
            int version = Snapshot.TrackVersion();
            int asks = 0;
            // Every other path gets ok and the railroad name, the first commands ask returns
            // command 7 to set switch 0 to 1 at the current version, and later asks return
            // nothing.
            _answer = path => !path.EndsWith("/commands.php") ? "{\"ok\":true,\"railroad\":\"whistle-creek\"}"
                : ++asks == 1 ? "{\"cmds\":[{\"id\":7,\"sw\":0,\"to\":1,\"tv\":" + version + ",\"by\":\"Ann\"}]}" : "{}";
            Shared();
            _web.AddComponent<Remote>();
            Assert.Equal("/map/api/commands.php", Next().Path);
            // The next ask says how the turn went.
            Assert.Contains("results=" + Uri.EscapeDataString("[{\"id\":7,\"ok\":true}]"), Next().Body);
            Assert.True(Snapshot.SwitchNode(0, version).isThrown);
        }

        [Fact]
        public void WebTalkPlaysWhatIsSaidOnTheWebsite()
        {
            var tone = new float[320];
            // 320 samples of a sine at amplitude 0.3, encoded to ADPCM into a buffer sized by
            // Adpcm.EncodedSize.
            for (int i = 0; i < tone.Length; i++) tone[i] = 0.3f * (float)Math.Sin(i * 0.2);
            var bytes = new byte[Adpcm.EncodedSize(320)];
            var state = new Adpcm.State();
            Adpcm.Encode(tone, 0, 320, ref state, bytes, 0);
            int asks = 0;
            // The first talk ask gets last 5, and later asks get piece 6 with the audio and piece
            // 7 with none, both of talk t1, which the site marks as ended.
            _answer = path => !path.EndsWith("/talk.php") ? "{\"ok\":true,\"railroad\":\"whistle-creek\"}"
                : ++asks == 1 ? "{\"last\":5}"
                : "{\"pieces\":[[6,\"" + Convert.ToBase64String(bytes) + "\",\"t1\"],[7,null,\"t1\"]],\"talks\":{\"t1\":{\"name\":\"Ann\",\"end\":true}},\"last\":7}";
            var heard = new List<string>();
            WebVoice.AddHandler = (talk, name, channel, samples, count) => heard.Add(talk + " " + name + " " + count);
            WebVoice.EndHandler = talk => heard.Add(talk + " ended");
            try
            {
                Shared();
                _web.AddComponent<WebTalk>();
                // The second ask reports 5 from the site's last and receives the pieces, and a
                // third ask comes only after they were handled.
                Assert.Contains("heard=-1", Next().Body);
                Assert.Contains("heard=5", Next().Body);
                Next();
                Assert.Equal(new[] { "t1 Ann 320", "t1 ended" }, heard);
            }
            finally
            {
                WebVoice.AddHandler = null;
                WebVoice.EndHandler = null;
            }
        }

        [Fact]
        public void CourierLeavesTheRadioOutWhileSharingItIsOff()
        {
            _answer = path => "{\"ok\":true}";
            var voice = new float[3200];
            Radio.Start("test");
            try
            {
                // The same radio voice goes out once with sharing off and once with it on, and
                // only the second request should carry a radio part.
                foreach (bool share in new[] { false, true })
                {
                    Settings.Current.shareRadio = share;
                    RadioTap.SendOn(Radio.Channel, "Ann", voice, voice.Length);
                    Courier.Shared.Send(new Batch { State = "{}" });
                    Assert.Equal(share, Next().Body.Contains("name=\"radio\""));
                }
            }
            finally
            {
                Radio.Stop("test");
            }
        }
    }
}
