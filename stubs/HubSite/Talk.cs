// Stands in for the hub web site's dispatcher talk: a WAV file becomes the pieces a map's control
// answer carries (HubMaps.HearTalk): 16 kHz mono, 0.2 s a piece, ten ADPCM frames of 320 samples
// each in base64, encoded with the mod's own VoiceRadio.Adpcm.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using VoiceRadio;

namespace HubSite
{
    internal static class Talk
    {
        internal const int Rate = 16000;
        internal const int PieceSamples = 3200;

        /// <summary>The talk's pieces of audio in order, or an exception saying why the WAV won't read.</summary>
        internal static List<string> Pieces(byte[] wav)
        {
            float[] samples = Read(wav);
            var pieces = new List<string>();
            var state = new Adpcm.State();
            var block = new byte[Adpcm.EncodedSize(Adpcm.FrameSamples) * (PieceSamples / Adpcm.FrameSamples)];
            var frame = new float[Adpcm.FrameSamples];
            for (int at = 0; at < samples.Length; at += PieceSamples)
            {
                int written = 0;
                for (int f = at; f < Math.Min(samples.Length, at + PieceSamples); f += Adpcm.FrameSamples)
                {
                    // The last frame is padded with silence to a whole one.
                    Array.Clear(frame);
                    Array.Copy(samples, f, frame, 0, Math.Min(Adpcm.FrameSamples, samples.Length - f));
                    written += Adpcm.Encode(frame, 0, Adpcm.FrameSamples, ref state, block, written);
                }
                pieces.Add(Convert.ToBase64String(block, 0, written));
            }
            return pieces;
        }

        /// <summary>PCM (8, 16, 24 or 32 bit) or 32-bit float, any channels and rate, as 16 kHz mono.</summary>
        private static float[] Read(byte[] wav)
        {
            if (wav.Length < 12 || Encoding.ASCII.GetString(wav, 0, 4) != "RIFF" || Encoding.ASCII.GetString(wav, 8, 4) != "WAVE")
                throw new InvalidDataException("That isn't a WAV file.");
            int format = 0, channels = 0, rate = 0, bits = 0, dataAt = -1, dataBytes = 0;
            for (int at = 12; at + 8 <= wav.Length;)
            {
                string id = Encoding.ASCII.GetString(wav, at, 4);
                int size = BitConverter.ToInt32(wav, at + 4);
                if (id == "fmt " && at + 24 <= wav.Length)
                {
                    format = BitConverter.ToUInt16(wav, at + 8);
                    channels = BitConverter.ToUInt16(wav, at + 10);
                    rate = BitConverter.ToInt32(wav, at + 12);
                    bits = BitConverter.ToUInt16(wav, at + 22);
                    // WAVE_FORMAT_EXTENSIBLE names the real format in its sub-format's first two bytes.
                    if (format == 0xFFFE && at + 34 <= wav.Length) format = BitConverter.ToUInt16(wav, at + 32);
                }
                else if (id == "data") { dataAt = at + 8; dataBytes = Math.Min(size < 0 ? int.MaxValue : size, wav.Length - dataAt); break; }
                at += 8 + size + (size & 1);
            }
            if (dataAt < 0 || channels < 1 || rate < 1 || !(format == 1 && (bits == 8 || bits == 16 || bits == 24 || bits == 32) || format == 3 && bits == 32))
                throw new InvalidDataException("Only PCM or 32-bit float WAV files are read.");
            int width = bits / 8, frames = dataBytes / (width * channels);
            var mono = new float[frames];
            for (int i = 0; i < frames; i++)
            {
                float sum = 0f;
                for (int c = 0; c < channels; c++)
                {
                    int p = dataAt + (i * channels + c) * width;
                    sum += format == 3 ? BitConverter.ToSingle(wav, p)
                        : bits == 8 ? (wav[p] - 128) / 128f
                        : bits == 16 ? BitConverter.ToInt16(wav, p) / 32768f
                        : bits == 24 ? ((wav[p] | wav[p + 1] << 8 | wav[p + 2] << 16) << 8 >> 8) / 8388608f
                        : BitConverter.ToInt32(wav, p) / 2147483648f;
                }
                mono[i] = sum / channels;
            }
            if (rate == Rate) return mono;
            // Straight-line resampling is plenty for a voice on the radio.
            var output = new float[(int)((long)frames * Rate / rate)];
            for (int i = 0; i < output.Length; i++)
            {
                double from = (double)i * rate / Rate;
                int a = (int)from;
                int b = Math.Min(a + 1, frames - 1);
                output[i] = (float)(mono[a] + (mono[b] - mono[a]) * (from - a));
            }
            return output;
        }
    }
}
