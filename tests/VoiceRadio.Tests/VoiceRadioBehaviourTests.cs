/*
 * Checks that a host's plan and notice, sent over loopback UDP, take effect on a joined player.
 * Call and Get reach private members by reflection, and Player builds a behaviour with its own
 * temporary directory and session kind. The host's two packets are caught on player 2's socket and
 * handed to a second behaviour: the notice first, then the plan, then the notice again. This shows
 * that the notice counts only once the plan is in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using StandIn;
using UnityEngine;
using Xunit;

namespace VoiceRadio.Tests
{
    [Collection("Steam")]
    public class VoiceRadioBehaviourTests
    {
        private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

        private static object Call(object o, string name, params object[] args) => o.GetType().GetMethod(name, Private).Invoke(o, args);

        private static T Get<T>(object o, string name) => (T)o.GetType().GetField(name, Private).GetValue(o);

        private static VoiceRadioBehaviour Player(string session)
        {
            var b = new GameObject("radio").AddComponent<VoiceRadioBehaviour>();
            b.Init(Directory.CreateTempSubdirectory().FullName);
            // The session string is the only thing that differs between the host and the joined
            // behaviour.
            typeof(VoiceRadioBehaviour).GetField("_sessionKind", Private).SetValue(b, session);
            return b;
        }

        // The host (player 1) sends its plan and a notice over Steam; player 2's socket catches them
        // and its behaviour takes them in.
        [Fact]
        public void HostsPlanAndNoticeReachAJoinedPlayer()
        {
            using var socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            using var spare = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            // Binding port 0 lets the system pick a free loopback port, and the socket is then
            // closed so the host can take that port.
            int hostPort = ((IPEndPoint)spare.Client.LocalEndPoint).Port;
            spare.Dispose();
            // Player 1, the host, gets the freed port, and player 2 gets the socket that stays
            // open, so whatever the host sends to player 2 lands on it.
            SteamHost.Configure(1, "Host", new Dictionary<ulong, int> { { 1, hostPort }, { 2, ((IPEndPoint)socket.Client.LocalEndPoint).Port } }, null);
            VoiceRadioBehaviour host = Player("Multiplayer (host)"), joined = null;
            try
            {
                Call(host, "EnsureSteam", 0f);
                Get<Dictionary<ulong, Peer>>(host, "_peers")[2] = new Peer(2, false) { InRoster = true, HasMod = true };
                // Index 1 here is what the joined side reads as RadioTap.ChannelName(2), so "Road"
                // is asserted for channel 2.
                Get<VoiceSettings>(host, "_settings").channelNames[1] = "Road";
                Get<VoiceSettings>(host, "_settings").detectorChannel = 4;
                Notices.HostRadioOnHub = Notices.HostTalkOnHub = true;
                Notices.HostRadioChannel = 3;
                Call(host, "UpdatePlan", 0f);
                Notices.Switch("Ann", "Main St", true, true, true);
                Call(host, "SendNotices");
                // Drops whatever the host side put in Shown, so the checks below see only what the
                // joined player shows.
                Notices.Shown.Clear();

                var got = new List<byte[]>();
                // Receive throws after 2000 ms of silence instead of blocking the test forever.
                socket.Client.ReceiveTimeout = 2000;
                var from = new IPEndPoint(IPAddress.Any, 0);
                while (got.Count < 2) got.Add(socket.Receive(ref from)[12..]);

                // Made last, so RadioTap answers for the joined player.
                joined = Player("Multiplayer");
                var hostPeer = new Peer(1, false) { InRoster = true };
                // A notice from anyone but the host whose plan is followed is not shown.
                Call(joined, "HandlePacket", hostPeer, got[1], got[1].Length, 0f);
                Assert.Empty(Notices.Shown);

                Call(joined, "HandlePacket", hostPeer, got[0], got[0].Length, 0f);
                Assert.Equal("Road", RadioTap.ChannelName(2));
                Assert.Equal(4, RadioTap.DetectorChannel);
                Assert.True(Notices.RadioOnHub && Notices.TalkOnHub);
                Assert.Equal(3, Notices.RadioOnHubChannel);

                Call(joined, "HandlePacket", hostPeer, got[1], got[1].Length, 0f);
                Notices.Notice shown = Assert.Single(Notices.Shown);
                Assert.Equal(("Ann", "Main St", true, true), (shown.Who, shown.Place, shown.Near, shown.Reversed));
            }
            finally
            {
                host.Shutdown();
                joined?.Shutdown();
                // Notices holds statics, so these are reset even when an assert fails.
                Notices.Clear();
                Notices.HostRadioOnHub = Notices.HostTalkOnHub = false;
                Notices.HostRadioChannel = 0;
            }
        }
    }
}
