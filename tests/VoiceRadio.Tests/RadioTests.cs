/*
 * Sends two talkers through RadioTap on different channels and checks what Radio keeps and hands
 * on. Only the listened channel is buffered, Take drains its JSON once, and the hub's
 * HubMapWire.TakeTalk and Adpcm.Decode turn that JSON back into the spoken samples. Start and Stop
 * with the same key bracket the run, and the finally restores channel 0.
 */
using System;
using System.Collections.Generic;
using Briritor.LiveMap;
using Newtonsoft.Json.Linq;
using VoiceRadio.Hub;
using Xunit;

namespace VoiceRadio.Tests
{
    [Collection("Live map")]
    public class RadioTests
    {
        [Fact]
        public void TakeHoldsWhatWasSaidOnTheListenedChannelOnly()
        {
            var voice = new float[3200];
            for (int i = 0; i < voice.Length; i++) voice[i] = 0.3f * (float)Math.Sin(i * 0.1);
            Radio.ListenChannel = 3;
            Radio.Start("test");
            try
            {
                RadioTap.KeyOn(3, "Ann", true);
                RadioTap.SendOn(3, "Ann", voice, voice.Length);
                RadioTap.KeyOn(5, "Bob", true);
                RadioTap.SendOn(5, "Bob", voice, voice.Length);
                Assert.Equal(new[] { "Ann" }, Radio.OnAir());
                RadioTap.KeyOn(3, "Ann", false);
                RadioTap.KeyOn(5, "Bob", false);

                JObject heard = JObject.Parse(Radio.Take());
                // A second Take right after returns null, because nothing new was said.
                Assert.Null(Radio.Take());
                // Ann's voice and the silent piece that ends her talk; nothing of Bob's.
                var pieces = new List<HubMapWire.TalkPiece>();
                foreach (JArray p in heard["pieces"])
                    pieces.Add(new HubMapWire.TalkPiece { Number = (long)p[0], Audio = (string)p[1] ?? "", Talk = (string)p[2] });
                Assert.Equal(2, pieces.Count);
                Assert.Equal("Ann", (string)heard["talks"][pieces[0].Talk]["name"]);

                // The hub's talk reader takes it as it is: one piece to play, one talk ended.
                var talks = new Dictionary<string, HubMapWire.TalkAbout> { [pieces[0].Talk] = new HubMapWire.TalkAbout { Name = "Ann", End = (bool)heard["talks"][pieces[0].Talk]["end"] } };
                var play = new List<HubMapWire.TalkPiece>();
                var ended = new List<string>();
                // Reading from number 0 up to the reported last one, TakeTalk queues the one piece
                // to play and lists the talk as ended.
                HubMapWire.TakeTalk(0, (long)heard["last"], pieces, talks, play, ended);
                Assert.Single(play);
                Assert.Equal(new[] { pieces[0].Talk }, ended);
                byte[] bytes = Convert.FromBase64String(play[0].Audio);
                var back = new float[4000];
                // Decoding yields all 3200 samples into the larger buffer, and sample 1000 comes
                // back within 0.02.
                Assert.Equal(voice.Length, Adpcm.Decode(bytes, 0, bytes.Length, back, back.Length));
                Assert.InRange(back[1000], voice[1000] - 0.02f, voice[1000] + 0.02f);
            }
            finally
            {
                Radio.Stop("test");
                Radio.ListenChannel = 0;
            }
        }
    }
}
