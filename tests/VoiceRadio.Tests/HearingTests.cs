/*
 * Drives a receiving VoiceRadioBehaviour through its private packet handler with a voice packet
 * built by Protocol.WriteVoice. Radio voice from a known peer must be refused until that peer is
 * in the roster. It must then be heard as the key-up followed by the voice through a RadioEffect
 * seeded from the peer id. Voice on another channel must reach only RadioTap.ChannelAudio, tagged
 * with its channel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace VoiceRadio.Tests
{
    // A player hearing another: a voice packet as it arrives from Steam, taken in by the receiving
    // player's behaviour.
    [Collection("Steam")]
    public class HearingTests
    {
        /// <summary>
        /// Private instance members, reached by reflection for the peer table and the packet
        /// handler.
        /// </summary>
        private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

        /// <summary>
        /// One encoded frame, filled once by the static constructor and shared by every test.
        /// </summary>
        private static readonly byte[] Payload = new byte[Adpcm.EncodedSize(Adpcm.FrameSamples)];

        /// <summary>
        /// A 0.4-amplitude sine, encoded from a fresh state, so the payload is the same for each
        /// run.
        /// </summary>
        static HearingTests()
        {
            var voice = new float[Adpcm.FrameSamples];
            for (int i = 0; i < voice.Length; i++) voice[i] = 0.4f * (float)Math.Sin(i * 0.3);
            var state = new Adpcm.State();
            Adpcm.Encode(voice, 0, voice.Length, ref state, Payload, 0);
        }

        // Ben's behaviour with Ada (id 2) known to it, and Ada's radio voice on the given channel.
        private static (VoiceRadioBehaviour ben, Peer ada, byte[] packet, int length) Setup(byte channel)
        {
            var ben = new GameObject("radio").AddComponent<VoiceRadioBehaviour>();
            ben.Init(Directory.CreateTempSubdirectory().FullName);
            var ada = new Peer(2, false) { HasMod = true };
            ((Dictionary<ulong, Peer>)typeof(VoiceRadioBehaviour).GetField("_peers", Private).GetValue(ben))[2] = ada;
            var packet = new byte[2048];
            // WriteVoice returns the packet's length, which Receive hands on with the buffer.
            return (ben, ada, packet, Protocol.WriteVoice(packet, 1, channel, 1, 1, 0, 7, Payload, Payload.Length));
        }

        private static void Receive(VoiceRadioBehaviour b, byte[] packet, int length) =>
            typeof(VoiceRadioBehaviour).GetMethod("OnPacket", Private).Invoke(b, new object[] { 2UL, packet, length });

        [Fact]
        public void RadioVoiceFromARosterPlayerComesOutOfTheRadioWithTheEffect()
        {
            var (ben, ada, packet, length) = Setup(1);
            try
            {
                // Not in the roster: refused.
                Receive(ben, packet, length);
                // A peer outside the roster gets no radio at all.
                Assert.Null(ada.Radio);

                ada.InRoster = true;
                Receive(ben, packet, length);
                ada.Radio.Tick(1f);
                var heard = new float[4000];
                ada.Radio.Read(heard);

                // The key-up, then the voice through the radio effect of Ada's own seed.
                var fx = new RadioEffect(16000, 2u ^ 0x5A5A5A5Au);
                fx.Configure(1, true);
                var expected = new float[4000];
                // RenderKeyUp writes the key-up from index 0 and returns its length k; the decoded
                // voice is then placed and processed starting at k.
                int k = fx.RenderKeyUp(expected, 0);
                var voice = new float[Adpcm.FrameSamples];
                int n = Adpcm.Decode(Payload, 0, Payload.Length, voice, voice.Length);
                Array.Copy(voice, 0, expected, k, n);
                fx.SetTunnel(0f);
                fx.ProcessVoice(expected, k, n);
                // The comparison covers all 4000 samples, so everything past the key-up and voice
                // must be zero in what was heard too.
                Assert.Equal(expected, heard);
            }
            finally { ben.Shutdown(); }
        }

        [Fact]
        public void RadioVoiceOnAnotherChannelReachesOnlyTheTapsChannelEvent()
        {
            var (ben, ada, packet, length) = Setup(3);
            ada.InRoster = true;
            var channels = new List<int>();
            int untagged = 0;
            Action<int, string, float[], int> onChannel = (c, who, pcm, count) => channels.Add(c);
            Action<string, float[], int> onAudio = (who, pcm, count) => untagged++;
            // These are static events, so the handlers are removed in finally to keep them out of
            // later tests.
            RadioTap.ChannelAudio += onChannel;
            RadioTap.Audio += onAudio;
            try
            {
                Receive(ben, packet, length);
                // The key-up and the voice, on channel 3 only; nothing to Ben's radio on channel 1.
                Assert.Equal(new[] { 3, 3 }, channels);
                Assert.Equal(0, untagged);
                Assert.Null(ada.Radio);
            }
            finally
            {
                RadioTap.ChannelAudio -= onChannel;
                RadioTap.Audio -= onAudio;
                ben.Shutdown();
            }
        }
    }
}
