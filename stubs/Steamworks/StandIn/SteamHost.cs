// Stand-in for the Steam client: one player per process, set up by the host. Peer-to-peer packets
// travel as UDP datagrams on 127.0.0.1 to the port of each player: [sender id, 8 bytes][channel,
// 4 bytes][data], low byte first. A packet from a peer with no open session is held and raises a
// P2PSessionRequest_t at the next SteamAPI.RunCallbacks; if the callbacks don't accept the peer,
// its held packets are dropped. Sending to a peer opens the session from this side.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Steamworks;

namespace StandIn
{
    internal static class SteamHost
    {
        private static SteamClient s_client;

        /// <summary>Steam is up for this player from here on. ports gives each player's UDP port; micWav
        /// is what the microphone hears (null: nothing).</summary>
        internal static void Configure(ulong localId, string name, IDictionary<ulong, int> ports, string micWav)
        {
            var client = new SteamClient(localId, name, ports, micWav);
            var old = s_client;
            s_client = client;
            old?.Dispose();
        }

        // Steamworks.NET throws this way when Steam was never started.
        internal static SteamClient Check()
        {
            return s_client ?? throw new InvalidOperationException("Steamworks is not initialized.");
        }

        internal static void RunCallbacks() => s_client?.RunCallbacks();

        /// <summary>The datagram that carries one packet from a player.</summary>
        internal static byte[] Datagram(ulong from, int channel, byte[] data, int length)
        {
            var datagram = new byte[12 + length];
            BitConverter.TryWriteBytes(new Span<byte>(datagram, 0, 8), from);
            BitConverter.TryWriteBytes(new Span<byte>(datagram, 8, 4), channel);
            Buffer.BlockCopy(data, 0, datagram, 12, length);
            return datagram;
        }
    }

    internal sealed class SteamClient : IDisposable
    {
        private struct Packet
        {
            public ulong From;
            public int Channel;
            public byte[] Data;
        }

        internal readonly ulong LocalId;
        internal readonly string Name;
        internal readonly SteamVoice Voice;
        private readonly Dictionary<ulong, int> _ports;
        private readonly Socket _socket;
        private readonly byte[] _datagram = new byte[65536];
        private readonly List<Packet> _inbox = new List<Packet>();
        private readonly List<Packet> _held = new List<Packet>();
        private readonly HashSet<ulong> _open = new HashSet<ulong>();
        private readonly List<ulong> _requests = new List<ulong>();

        internal SteamClient(ulong localId, string name, IDictionary<ulong, int> ports, string micWav)
        {
            LocalId = localId;
            Name = name ?? "";
            _ports = new Dictionary<ulong, int>(ports ?? new Dictionary<ulong, int>());
            Voice = new SteamVoice(micWav);
            if (_ports.TryGetValue(localId, out int port))
            {
                _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                _socket.Bind(new IPEndPoint(IPAddress.Loopback, port));
            }
        }

        internal bool Send(ulong to, byte[] data, int length, int channel)
        {
            if (_socket == null || !_ports.TryGetValue(to, out int port) || length < 0 || length > _datagram.Length - 12) return false;
            lock (this) _open.Add(to);
            try
            {
                _socket.SendTo(SteamHost.Datagram(LocalId, channel, data, length), new IPEndPoint(IPAddress.Loopback, port));
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        internal bool Available(out uint size, int channel)
        {
            lock (this)
            {
                Pump();
                int at = _inbox.FindIndex(p => p.Channel == channel);
                size = at < 0 ? 0u : (uint)_inbox[at].Data.Length;
                return at >= 0;
            }
        }

        internal bool Read(byte[] dest, uint destSize, out uint size, out ulong from, int channel)
        {
            lock (this)
            {
                Pump();
                size = 0;
                from = 0;
                int at = _inbox.FindIndex(p => p.Channel == channel);
                if (at < 0) return false;
                var packet = _inbox[at];
                _inbox.RemoveAt(at);
                size = (uint)Math.Min(packet.Data.Length, Math.Min(destSize, (uint)dest.Length));
                Buffer.BlockCopy(packet.Data, 0, dest, 0, (int)size);
                from = packet.From;
                return true;
            }
        }

        internal bool Accept(ulong peer)
        {
            lock (this) _open.Add(peer);
            return true;
        }

        // The mod is the only user of peer-to-peer here, so closing its channel ends the session:
        // the peer's next packet asks again.
        internal bool Close(ulong peer, int channel)
        {
            lock (this)
            {
                _inbox.RemoveAll(p => p.From == peer && p.Channel == channel);
                return _open.Remove(peer);
            }
        }

        internal void RunCallbacks()
        {
            ulong[] requests;
            lock (this)
            {
                Pump();
                requests = _requests.ToArray();
                _requests.Clear();
            }
            foreach (ulong peer in requests)
            {
                Callback<P2PSessionRequest_t>.Dispatch(new P2PSessionRequest_t { m_steamIDRemote = new CSteamID(peer) });
                lock (this)
                {
                    if (_open.Contains(peer)) _inbox.AddRange(_held.FindAll(p => p.From == peer));
                    _held.RemoveAll(p => p.From == peer);
                }
            }
        }

        // Takes in whatever datagrams have arrived.
        private void Pump()
        {
            if (_socket == null) return;
            EndPoint sender = new IPEndPoint(IPAddress.Any, 0);
            while (_socket.Available > 0)
            {
                int n;
                try { n = _socket.ReceiveFrom(_datagram, ref sender); }
                catch (SocketException) { break; }
                if (n < 12) continue;
                var packet = new Packet
                {
                    From = BitConverter.ToUInt64(_datagram, 0),
                    Channel = BitConverter.ToInt32(_datagram, 8),
                    Data = new byte[n - 12]
                };
                Buffer.BlockCopy(_datagram, 12, packet.Data, 0, n - 12);
                if (_open.Contains(packet.From))
                {
                    _inbox.Add(packet);
                    continue;
                }
                _held.Add(packet);
                if (!_requests.Contains(packet.From)) _requests.Add(packet.From);
            }
        }

        public void Dispose()
        {
            _socket?.Dispose();
            Voice.Stop();
        }
    }
}
