/*
 * Tests SteamTransport over SteamHost's loopback routing, where each Steam id maps to a UDP port
 * and SteamHost.Datagram builds the bytes sent between them. Sending to player 3 must work, while
 * on receive only player 2 passes the accept filter.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using StandIn;
using Steamworks;
using Xunit;

namespace VoiceRadio.Tests
{
    [Collection("Steam")]
    public class SteamTransportTests
    {
        // This process is player 1; a bare socket plays the others, who all send from one port.
        [Fact]
        public void SendsToAPeerAndHearsOnlyAcceptedOnes()
        {
            using var others = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            using var spare = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            int mine = ((IPEndPoint)spare.Client.LocalEndPoint).Port, theirs = ((IPEndPoint)others.Client.LocalEndPoint).Port;
            spare.Dispose();
            SteamHost.Configure(1, "One", new Dictionary<ulong, int> { { 1, mine }, { 2, theirs }, { 3, theirs } }, null);
            var transport = new SteamTransport();
            // The accept callback lets only id 2 be heard.
            Assert.True(transport.Init(id => id == 2));
            try
            {
                // Only the first two bytes are sent, as the count of 2 says.
                Assert.True(transport.Send(3, new byte[] { 7, 8, 9 }, 2, receipt: true));
                others.Client.ReceiveTimeout = 2000;
                var from = new IPEndPoint(IPAddress.Any, 0);
                Assert.Equal(SteamHost.Datagram(1, SteamTransport.Channel, new byte[] { 7, 8 }, 2), others.Receive(ref from));

                var to = new IPEndPoint(IPAddress.Loopback, mine);
                others.Send(SteamHost.Datagram(4, SteamTransport.Channel, new byte[] { 4 }, 1), to);
                others.Send(SteamHost.Datagram(2, SteamTransport.Channel, new byte[] { 2, 2 }, 2), to);
                var heard = new List<string>();
                // Polls for up to two seconds, running callbacks before each Receive, until
                // anything is heard.
                for (int i = 0; i < 200 && heard.Count == 0; i++)
                {
                    System.Threading.Thread.Sleep(10);
                    SteamAPI.RunCallbacks();
                    transport.Receive((id, data, n) => heard.Add(id + ":" + BitConverter.ToString(data, 0, n)));
                }
                // Player 4's packet is dropped, and player 2's arrives as its id and bytes.
                Assert.Equal(new[] { "2:02-02" }, heard);
            }
            finally
            {
                transport.Dispose();
            }
        }
    }
}
