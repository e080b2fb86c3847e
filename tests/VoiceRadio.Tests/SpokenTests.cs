/*
 * Runs a detector report through the host's DetectorCaller and VoiceRadioBehaviour, with private
 * state set by reflection, and catches what the radio sends to the other player on a loopback
 * socket. The host is player 1 in Multiplayer (host) mode, with player 2 added as a peer who has
 * the mod. The Line queued for the caller is built from DetectorWatch and DetectorVoice. The test
 * then drives UpdateModLine on its own clock until the mod line ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Briritor.LiveMap;
using StandIn;
using UnityEngine;
using Xunit;

namespace VoiceRadio.Tests
{
    [Collection("Steam")]
    public class SpokenTests
    {
        /// <summary>
        /// Binding flags for the private instance members read and set below.
        /// </summary>
        private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

        // The host's detector caller says a report in the recorded voice; the radio's handlers send it
        // to the other player as mod-voice packets on the detector channel, then its end.
        [Fact]
        public void ADetectorReportGoesOutOnTheDetectorChannel()
        {
            using var socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            // The spare socket is bound only to get a free port and is then closed, leaving that
            // port for player 1.
            using var spare = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            int hostPort = ((IPEndPoint)spare.Client.LocalEndPoint).Port;
            spare.Dispose();
            SteamHost.Configure(1, "Host", new Dictionary<ulong, int> { { 1, hostPort }, { 2, ((IPEndPoint)socket.Client.LocalEndPoint).Port } }, null);
            var host = new GameObject("radio").AddComponent<VoiceRadioBehaviour>();
            host.Init(Directory.CreateTempSubdirectory().FullName);
            var caller = new GameObject("detectors").AddComponent<DetectorCaller>();
            try
            {
                typeof(VoiceRadioBehaviour).GetField("_sessionKind", Private).SetValue(host, "Multiplayer (host)");
                host.OnWorldLoaded();
                typeof(VoiceRadioBehaviour).GetMethod("EnsureSteam", Private).Invoke(host, new object[] { 0f });
                ((Dictionary<ulong, Peer>)typeof(VoiceRadioBehaviour).GetField("_peers", Private).GetValue(host))[2] = new Peer(2, false) { InRoster = true, HasMod = true };
                ((VoiceSettings)typeof(VoiceRadioBehaviour).GetField("_settings", Private).GetValue(host)).detectorChannel = 4;

                var report = new DetectorReport { Detector = new DetectorPoint { Name = "Elm", Milepost = 12.3 }, Axles = 8, Mph = 20, Feet = 60 };
                object line = Activator.CreateInstance(typeof(DetectorCaller).GetNestedType("Line", BindingFlags.NonPublic));
                line.GetType().GetField("Speaker").SetValue(line, DetectorWatch.Speaker(report.Detector));
                line.GetType().GetField("Words").SetValue(line, DetectorWatch.Words("Test Railroad", report));
                List<string> clips = DetectorVoice.Fit("Test Railroad", report);
                line.GetType().GetField("Clips").SetValue(line, clips);
                object queue = typeof(DetectorCaller).GetField("_say", Private).GetValue(caller);
                // The line goes straight into the private _say queue, and Say at time 0 takes it,
                // which the empty-queue check confirms.
                queue.GetType().GetMethod("Enqueue").Invoke(queue, new[] { line });
                typeof(DetectorCaller).GetMethod("Say", Private).Invoke(caller, new object[] { 0f });
                Assert.Empty((IEnumerable)queue);
                // Read as it goes, so no datagram is lost to a full socket.
                var sent = new List<Protocol.Message>();
                var from = new IPEndPoint(IPAddress.Any, 0);
                float start = Time.unscaledTime;
                // Time advances by 0.1 s a step, for at most 300 steps, until _modLine is null
                // once the whole report has gone out.
                for (float now = start; now < start + 30f && typeof(VoiceRadioBehaviour).GetField("_modLine", Private).GetValue(host) != null; now += 0.1f)
                {
                    typeof(VoiceRadioBehaviour).GetMethod("UpdateModLine", Private).Invoke(host, new object[] { now });
                    while (socket.Available > 0)
                    {
                        // The first 12 bytes of each datagram are SteamHost's framing and are cut
                        // off before parsing.
                        byte[] got = socket.Receive(ref from)[12..];
                        Assert.True(Protocol.TryParse(got, got.Length, out Protocol.Message m));
                        sent.Add(m);
                    }
                }
                Assert.All(sent, m => Assert.Equal(4, m.Channel));
                Assert.Equal(Protocol.TypeModEnd, sent[^1].Type);
                var voice = sent.GetRange(0, sent.Count - 1);
                Assert.All(voice, m => Assert.Equal((Protocol.TypeModVoice, "Elm detector"), (m.Type, m.Name)));
                DetectorVoice.Line(clips, out int samples);
                // Each voice packet carries 320 samples, so the count is the sample count rounded
                // up: 1000 samples would need (1000 + 319) / 320 = 4 packets.
                Assert.Equal((samples + 319) / 320, voice.Count);
            }
            finally
            {
                host.Shutdown();
                // Shutdown and destroying the caller's object run even when an assertion fails, so
                // no radio or caller outlives the test.
                UnityEngine.Object.Destroy(caller.gameObject);
            }
        }
    }
}
