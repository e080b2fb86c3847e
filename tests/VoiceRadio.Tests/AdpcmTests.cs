/*
 * Tests the ADPCM codec. A tone is encoded in ten 320-sample blocks with one running state and
 * must decode back within an RMS bound. One block must also decode alone to the same samples as
 * the full stream.
 */
using System;
using Xunit;

namespace VoiceRadio.Tests
{
    public class AdpcmTests
    {
        // Ten 320-sample frames of a 440 Hz tone, encoded one after another with one running state.
        private static byte[] EncodeTone(float[] tone)
        {
            int block = Adpcm.EncodedSize(320);
            var wire = new byte[block * 10];
            var state = default(Adpcm.State);
            for (int f = 0; f < 10; f++)
                Assert.Equal(block, Adpcm.Encode(tone, f * 320, 320, ref state, wire, f * block));
            return wire;
        }

        private static float[] Tone()
        {
            var tone = new float[3200];
            for (int i = 0; i < tone.Length; i++) tone[i] = 0.5f * (float)Math.Sin(2 * Math.PI * 440 * i / 16000);
            return tone;
        }

        [Fact]
        public void ToneComesBackThroughBlocksEndToEnd()
        {
            var tone = Tone();
            var back = new float[4000];
            // Decode returns 3200, not 4000: the count follows the ten input blocks, not the room
            // in the buffer.
            Assert.Equal(3200, Adpcm.Decode(EncodeTone(tone), 0, 10 * Adpcm.EncodedSize(320), back, back.Length));
            double err = 0;
            for (int i = 0; i < 3200; i++) err += (back[i] - tone[i]) * (back[i] - tone[i]);
            // 0.025 RMS is 5% of the tone's 0.5 amplitude.
            Assert.True(Math.Sqrt(err / 3200) < 0.025, "error " + Math.Sqrt(err / 3200));
        }

        [Fact]
        public void OneFrameDecodesAloneAndStopsAtMax()
        {
            var wire = EncodeTone(Tone());
            int block = Adpcm.EncodedSize(320);
            var all = new float[3200];
            var one = new float[320];
            Adpcm.Decode(wire, 0, wire.Length, all, all.Length);
            // Block 6 starts at sample 6 × 320 = 1920, so decoding it alone must match samples
            // 1920 to 2239 of the full decode, with nothing taken from earlier blocks.
            Assert.Equal(320, Adpcm.Decode(wire, 6 * block, block, one, one.Length));
            Assert.Equal(all[1920..2240], one);
            // The last argument caps output, so 100 samples come back though the buffer holds
            // 3200.
            Assert.Equal(100, Adpcm.Decode(wire, 0, wire.Length, all, 100));
        }
    }
}
