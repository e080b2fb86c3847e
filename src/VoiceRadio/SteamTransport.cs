using System;
using System.Collections.Generic;
using Steamworks;

namespace VoiceRadio
{
    /// <summary>
    /// The radio's packets over Steam peer-to-peer, on a channel of its own so they never mix with the
    /// game's. A session is accepted only from a player the callback names.
    /// </summary>
    internal sealed class SteamTransport : IDisposable
    {
        /// <summary>The game's own traffic keeps the low channels.</summary>
        public const int Channel = 7;

        /// <summary>The most packets one Receive call hands on.</summary>
        public const int MostPerCall = 64;

        private Func<ulong, bool> _acceptSession;
        private Callback<P2PSessionRequest_t> _sessionRequest;
        private byte[] _buffer = new byte[16384];
        private readonly HashSet<ulong> _sessions = new HashSet<ulong>();

        public ulong LocalId { get; private set; }

        public string Error { get; private set; }

        public bool Init(Func<ulong, bool> acceptSession)
        {
            _acceptSession = acceptSession;
            try
            {
                LocalId = SteamUser.GetSteamID().m_SteamID;
                if (LocalId == 0)
                {
                    Error = "Steam isn't logged in";
                    return false;
                }
                _sessionRequest = Callback<P2PSessionRequest_t>.Create(OnSessionRequest);
                return true;
            }
            catch (Exception ex)
            {
                Error = "Steam isn't available (" + ex.GetType().Name + ": " + ex.Message + ")";
                return false;
            }
        }

        private void OnSessionRequest(P2PSessionRequest_t request)
        {
            ulong id = request.m_steamIDRemote.m_SteamID;
            // Left unanswered, the request is refused and Steam drops the peer's packets.
            if (_acceptSession(id) && SteamNetworking.AcceptP2PSessionWithUser(request.m_steamIDRemote)) _sessions.Add(id);
        }

        /// <summary>receipt: sent reliably, in order, for packets that must arrive (hello, plan, ends).</summary>
        public bool Send(ulong id, byte[] buffer, int length, bool receipt)
        {
            if (_sessionRequest == null || id == 0 || length <= 0) return false;
            _sessions.Add(id);
            return SteamNetworking.SendP2PPacket(new CSteamID(id), buffer, (uint)length,
                receipt ? EP2PSend.k_EP2PSendReliable : EP2PSend.k_EP2PSendUnreliable, Channel);
        }

        /// <summary>Hands on up to <see cref="MostPerCall"/> waiting packets and returns how many; the
        /// buffer is reused, so onPacket must be done with it when it returns.</summary>
        public int Receive(Action<ulong, byte[], int> onPacket)
        {
            if (_sessionRequest == null) return 0;
            int count = 0;
            while (count < MostPerCall && SteamNetworking.IsP2PPacketAvailable(out uint size, Channel))
            {
                if (size > _buffer.Length) _buffer = new byte[size];
                if (!SteamNetworking.ReadP2PPacket(_buffer, (uint)_buffer.Length, out uint read, out CSteamID from, Channel)) break;
                count++;
                onPacket(from.m_SteamID, _buffer, (int)read);
            }
            return count;
        }

        /// <summary>Closes only the radio's channel, so the game's own session with the player stays.</summary>
        public void CloseSession(ulong id)
        {
            if (_sessionRequest == null) return;
            _sessions.Remove(id);
            SteamNetworking.CloseP2PChannelWithUser(new CSteamID(id), Channel);
        }

        public void Dispose()
        {
            if (_sessionRequest == null) return;
            foreach (ulong id in _sessions)
            {
                // Steam may already be down when the mod shuts down.
                try { SteamNetworking.CloseP2PChannelWithUser(new CSteamID(id), Channel); }
                catch (Exception) { }
            }
            _sessions.Clear();
            _sessionRequest.Dispose();
            _sessionRequest = null;
        }
    }
}
