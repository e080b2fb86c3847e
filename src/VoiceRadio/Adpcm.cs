using System;

namespace VoiceRadio
{
    /// <summary>
    /// IMA-style 4-bit ADPCM for the 16 kHz mono radio voice (<see cref="Protocol.CodecAdpcm16"/>).
    /// </summary>
    /// <remarks>
    /// Each Encode call writes one block: the predictor (16 bit, low byte first) and the step index it
    /// starts from, a spare byte, then two samples a byte, low nibble first. A 320-sample frame is
    /// 4 + 160 = 164 bytes. The encoder's state runs on from frame to frame, but every block carries
    /// its own start, so Decode keeps nothing between calls and a frame dropped by the gate or the
    /// network costs only itself. Decode reads several such blocks laid end to end.
    /// </remarks>
    internal static class Adpcm
    {
        public const int HeaderBytes = 4;
        public const int FrameSamples = 320;

        /// <summary>Where a stream stands between blocks: the last sample and the step index.</summary>
        public struct State
        {
            public int Predictor;
            public int Index;
        }

        private static readonly int[] IndexTable = { -1, -1, -1, -1, 2, 4, 6, 8, -1, -1, -1, -1, 2, 4, 6, 8 };

        private static readonly int[] StepTable =
        {
            7, 8, 9, 10, 11, 12, 13, 14, 16, 17, 19, 21, 23, 25, 28, 31, 34, 37, 41, 45,
            50, 55, 60, 66, 73, 80, 88, 97, 107, 118, 130, 143, 157, 173, 190, 209, 230, 253, 279, 307,
            337, 371, 408, 449, 494, 544, 598, 658, 724, 796, 876, 963, 1060, 1166, 1282, 1411, 1552, 1707, 1878, 2066,
            2272, 2499, 2749, 3024, 3327, 3660, 4026, 4428, 4871, 5358, 5894, 6484, 7132, 7845, 8630, 9493, 10442, 11487, 12635, 13899,
            15289, 16818, 18500, 20350, 22385, 24623, 27086, 29794, 32767
        };

        public static int EncodedSize(int samples)
        {
            return HeaderBytes + (samples + 1) / 2;
        }

        /// <summary>Encodes count samples (-1..1) as one block at dst[dstOffset]; returns the bytes written.</summary>
        public static int Encode(float[] src, int offset, int count, ref State state, byte[] dst, int dstOffset)
        {
            int pred = Math.Clamp(state.Predictor, short.MinValue, short.MaxValue);
            int index = Math.Clamp(state.Index, 0, 88);
            dst[dstOffset] = (byte)(pred & 0xFF);
            dst[dstOffset + 1] = (byte)((pred >> 8) & 0xFF);
            dst[dstOffset + 2] = (byte)index;
            dst[dstOffset + 3] = 0;
            int pos = dstOffset + HeaderBytes;
            for (int i = 0; i < count; i++)
            {
                int sample = (int)Math.Round(Math.Clamp(src[offset + i], -1f, 1f) * 32767f);
                int step = StepTable[index];
                int diff = sample - pred;
                int nibble = 0;
                if (diff < 0) { nibble = 8; diff = -diff; }
                // The delta is built exactly as Step rebuilds it, so both ends track the same predictor.
                if (diff >= step) { nibble |= 4; diff -= step; }
                if (diff >= step >> 1) { nibble |= 2; diff -= step >> 1; }
                if (diff >= step >> 2) nibble |= 1;
                Step(nibble, ref pred, ref index);
                if ((i & 1) == 0) dst[pos] = (byte)nibble;
                else dst[pos++] |= (byte)(nibble << 4);
            }
            state.Predictor = pred;
            state.Index = index;
            return EncodedSize(count);
        }

        /// <summary>
        /// Decodes the blocks in src[offset..offset+length) into dst as -1..1; returns the samples written,
        /// at most max. A block is a frame's worth of bytes, the last one may be shorter.
        /// </summary>
        public static int Decode(byte[] src, int offset, int length, float[] dst, int max)
        {
            int blockBytes = EncodedSize(FrameSamples);
            int end = offset + length;
            int written = 0;
            for (int block = offset; block + HeaderBytes < end && written < max; block += blockBytes)
            {
                int pred = (short)(src[block] | (src[block + 1] << 8));
                int index = Math.Min((int)src[block + 2], 88);
                int stop = Math.Min(end, block + blockBytes);
                for (int pos = block + HeaderBytes; pos < stop && written < max; pos++)
                {
                    Step(src[pos] & 0x0F, ref pred, ref index);
                    dst[written++] = pred / 32768f;
                    if (written == max) break;
                    Step(src[pos] >> 4, ref pred, ref index);
                    dst[written++] = pred / 32768f;
                }
            }
            return written;
        }

        private static void Step(int nibble, ref int pred, ref int index)
        {
            int step = StepTable[index];
            int delta = step >> 3;
            if ((nibble & 4) != 0) delta += step;
            if ((nibble & 2) != 0) delta += step >> 1;
            if ((nibble & 1) != 0) delta += step >> 2;
            pred = Math.Clamp((nibble & 8) != 0 ? pred - delta : pred + delta, short.MinValue, short.MaxValue);
            index = Math.Clamp(index + IndexTable[nibble], 0, 88);
        }
    }
}
