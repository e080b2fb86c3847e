// Stand-in for the sound device under Unity's audio: the microphone and speaker files the host
// names, the live AudioSources (for the mixer), and a small WAV reader shared with the Steam stand-in.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace StandIn
{
    internal static class Sound
    {
        internal const string MicrophoneName = "Microphone";

        // The WAV file the microphone hears; null is silence.
        internal static string MicrophoneFile;

        // The WAV file the speakers play into (StandIn.Mixer); null is none.
        internal static string SpeakerFile;

        private static readonly List<AudioSource> s_sources = new List<AudioSource>();

        internal static void Add(AudioSource s) { lock (s_sources) s_sources.Add(s); }
        internal static void Remove(AudioSource s) { lock (s_sources) s_sources.Remove(s); }

        // Every AudioSource not destroyed, in the order they were made.
        internal static AudioSource[] Sources { get { lock (s_sources) return s_sources.ToArray(); } }

        // The frame loop's time has passed: the mixer plays it out.
        internal static void Advance(double seconds) => Mixer.Run(seconds);
    }

    internal static class Wav
    {
        // A PCM (8, 16, 24 or 32-bit) or float WAV file, mixed down to one channel and resampled
        // (linearly) to the given rate.
        internal static float[] ReadMono(string path, int rate)
        {
            byte[] b = File.ReadAllBytes(path);
            if (b.Length < 12 || b[0] != 'R' || b[1] != 'I' || b[2] != 'F' || b[3] != 'F' || b[8] != 'W' || b[9] != 'A' || b[10] != 'V' || b[11] != 'E')
                throw new InvalidDataException(path + " is not a WAV file");
            int format = 0, channels = 0, srcRate = 0, bits = 0, dataAt = -1, dataLen = 0;
            for (int p = 12; p + 8 <= b.Length;)
            {
                string id = System.Text.Encoding.ASCII.GetString(b, p, 4);
                int len = BitConverter.ToInt32(b, p + 4);
                if (id == "fmt ")
                {
                    format = BitConverter.ToUInt16(b, p + 8);
                    channels = BitConverter.ToUInt16(b, p + 10);
                    srcRate = BitConverter.ToInt32(b, p + 12);
                    bits = BitConverter.ToUInt16(b, p + 22);
                    if (format == 0xFFFE && len >= 26) format = BitConverter.ToUInt16(b, p + 32);
                }
                else if (id == "data") { dataAt = p + 8; dataLen = Math.Min(len < 0 ? int.MaxValue : len, b.Length - dataAt); break; }
                p += 8 + len + (len & 1);
            }
            if (dataAt < 0 || channels <= 0 || srcRate <= 0 || bits == 0) throw new InvalidDataException(path + " has no audio in it");
            int bytes = bits / 8, frames = dataLen / (bytes * channels);
            var mono = new float[frames];
            for (int f = 0; f < frames; f++)
            {
                float sum = 0f;
                for (int c = 0; c < channels; c++)
                {
                    int at = dataAt + (f * channels + c) * bytes;
                    sum += format == 3 ? (bytes == 8 ? (float)BitConverter.ToDouble(b, at) : BitConverter.ToSingle(b, at))
                        : bytes == 1 ? (b[at] - 128) / 128f
                        : bytes == 2 ? BitConverter.ToInt16(b, at) / 32768f
                        : bytes == 3 ? ((b[at] | b[at + 1] << 8 | (sbyte)b[at + 2] << 16) / 8388608f)
                        : BitConverter.ToInt32(b, at) / 2147483648f;
                }
                mono[f] = sum / channels;
            }
            if (srcRate == rate || frames == 0) return mono;
            int outCount = (int)((long)frames * rate / srcRate);
            var res = new float[outCount];
            for (int i = 0; i < outCount; i++)
            {
                double x = (double)i * srcRate / rate;
                int i0 = (int)x;
                int i1 = Math.Min(i0 + 1, frames - 1);
                float t = (float)(x - i0);
                res[i] = mono[i0] * (1f - t) + mono[i1] * t;
            }
            return res;
        }
    }
}
