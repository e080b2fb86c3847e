// Stand-in for Steamworks.NET: the members the mod calls, with the library's names and signatures.
// The Steam client behind them is StandIn.SteamHost: the host names the local player, each player's
// port and the microphone WAV. Callbacks are dispatched in SteamAPI.RunCallbacks, which the game
// (here the host) calls every frame.
using System;
using System.Collections.Generic;
using StandIn;

namespace Steamworks
{
    public struct CSteamID
    {
        public ulong m_SteamID;

        public CSteamID(ulong id) { m_SteamID = id; }
    }

    public enum EVoiceResult
    {
        k_EVoiceResultOK = 0,
        k_EVoiceResultNotInitialized = 1,
        k_EVoiceResultNotRecording = 2,
        k_EVoiceResultNoData = 3,
        k_EVoiceResultBufferTooSmall = 4,
        k_EVoiceResultDataCorrupted = 5,
        k_EVoiceResultRestricted = 6,
    }

    public enum EP2PSend
    {
        k_EP2PSendUnreliable = 0,
        k_EP2PSendReliable = 2,
    }

    // Raised when the first packet of a peer with no open session arrives.
    public struct P2PSessionRequest_t
    {
        public CSteamID m_steamIDRemote;
    }

    public sealed class Callback<T> : IDisposable where T : struct
    {
        public delegate void DispatchDelegate(T param);

        private static readonly List<Callback<T>> s_registered = new List<Callback<T>>();
        private readonly DispatchDelegate m_Func;

        private Callback(DispatchDelegate func) { m_Func = func; }

        public static Callback<T> Create(DispatchDelegate func)
        {
            var callback = new Callback<T>(func);
            lock (s_registered) s_registered.Add(callback);
            return callback;
        }

        public void Dispose()
        {
            lock (s_registered) s_registered.Remove(this);
        }

        internal static void Dispatch(T param)
        {
            Callback<T>[] now;
            lock (s_registered) now = s_registered.ToArray();
            foreach (var callback in now) callback.m_Func(param);
        }
    }

    internal static class SteamAPI
    {
        internal static void RunCallbacks() => SteamHost.RunCallbacks();
    }

    public static class SteamUser
    {
        public static CSteamID GetSteamID() => new CSteamID(SteamHost.Check().LocalId);

        public static void StartVoiceRecording() => SteamHost.Check().Voice.Start();

        public static void StopVoiceRecording() => SteamHost.Check().Voice.Stop();

        public static EVoiceResult GetAvailableVoice(out uint pcbCompressed) => SteamHost.Check().Voice.Available(out pcbCompressed);

        // The "compressed" voice is plain 16-bit PCM at 16 kHz; bWantCompressed changes nothing.
        public static EVoiceResult GetVoice(bool bWantCompressed, byte[] pDestBuffer, uint cbDestBufferSize, out uint nBytesWritten)
            => SteamHost.Check().Voice.Read(pDestBuffer, cbDestBufferSize, out nBytesWritten);

        public static EVoiceResult DecompressVoice(byte[] pCompressed, uint cbCompressed, byte[] pDestBuffer, uint cbDestBufferSize,
            out uint nBytesWritten, uint nDesiredSampleRate)
        {
            SteamHost.Check();
            return SteamVoice.Decompress(pCompressed, cbCompressed, pDestBuffer, cbDestBufferSize, out nBytesWritten, nDesiredSampleRate);
        }
    }

    public static class SteamFriends
    {
        public static string GetPersonaName() => SteamHost.Check().Name;
    }

    public static class SteamNetworking
    {
        /// <summary>
        /// The send type is ignored here, so reliable and unreliable packets are handled alike; in
        /// Steamworks an unreliable packet may be dropped, while a reliable one is delivered in
        /// order.
        /// </summary>
        public static bool SendP2PPacket(CSteamID steamIDRemote, byte[] pubData, uint cubData, EP2PSend eP2PSendType, int nChannel = 0)
            => SteamHost.Check().Send(steamIDRemote.m_SteamID, pubData, (int)cubData, nChannel);

        public static bool IsP2PPacketAvailable(out uint pcubMsgSize, int nChannel = 0)
            => SteamHost.Check().Available(out pcubMsgSize, nChannel);

        public static bool ReadP2PPacket(byte[] pubDest, uint cubDest, out uint pcubMsgSize, out CSteamID psteamIDRemote, int nChannel = 0)
        {
            bool read = SteamHost.Check().Read(pubDest, cubDest, out pcubMsgSize, out ulong from, nChannel);
            psteamIDRemote = new CSteamID(from);
            return read;
        }

        public static bool AcceptP2PSessionWithUser(CSteamID steamIDRemote) => SteamHost.Check().Accept(steamIDRemote.m_SteamID);

        public static bool CloseP2PChannelWithUser(CSteamID steamIDRemote, int nChannel) => SteamHost.Check().Close(steamIDRemote.m_SteamID, nChannel);
    }
}
