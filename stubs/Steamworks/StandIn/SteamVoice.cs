// Stand-in for Steam voice: a recording reads the host's microphone WAV in real time from its
// start, looping, and the "compressed" voice is plain 16-bit PCM, mono, 16 kHz, low byte first.
// DecompressVoice hands it back at the asked rate.
using System;
using System.Diagnostics;
using Steamworks;

namespace StandIn
{
    internal sealed class SteamVoice
    {
        internal const int Rate = 16000;

        private readonly float[] _mic;
        private readonly Stopwatch _clock = new Stopwatch();
        private bool _recording;
        private long _stoppedAt;
        private long _taken;

        internal SteamVoice(string micWav)
        {
            // Real Steam voice records from the system microphone. In this stub, with no WAV path
            // there is no audio at all, so Available and Read report k_EVoiceResultNoData while
            // recording and k_EVoiceResultNotRecording after Stop.
            if (!string.IsNullOrEmpty(micWav)) _mic = Wav.ReadMono(micWav, Rate);
        }

        private long Heard => (long)(_clock.Elapsed.TotalSeconds * Rate);

        internal void Start()
        {
            lock (this)
            {
                if (_recording) return;
                _recording = true;
                _taken = 0;
                _clock.Restart();
            }
        }

        // What was said up to here can still be read; after it the voice is NotRecording.
        internal void Stop()
        {
            lock (this)
            {
                if (!_recording) return;
                _recording = false;
                _stoppedAt = Heard;
                _clock.Stop();
            }
        }

        internal EVoiceResult Available(out uint bytes)
        {
            lock (this)
            {
                long left = Left();
                bytes = left > 0 ? (uint)Math.Min(left * 2, int.MaxValue) : 0u;
                return left > 0 ? EVoiceResult.k_EVoiceResultOK : Nothing();
            }
        }

        internal EVoiceResult Read(byte[] dest, uint destSize, out uint written)
        {
            lock (this)
            {
                written = 0;
                long left = Left();
                if (left <= 0) return Nothing();
                int n = (int)Math.Min(left, Math.Min(destSize, (uint)dest.Length) / 2);
                if (n == 0) return EVoiceResult.k_EVoiceResultBufferTooSmall;
                for (int i = 0; i < n; i++)
                {
                    short v = (short)Math.Clamp(_mic[(_taken + i) % _mic.Length] * 32768f, short.MinValue, short.MaxValue);
                    dest[2 * i] = (byte)v;
                    dest[2 * i + 1] = (byte)(v >> 8);
                }
                _taken += n;
                written = (uint)(2 * n);
                return EVoiceResult.k_EVoiceResultOK;
            }
        }

        private long Left() => _mic == null || _mic.Length == 0 ? 0 : (_recording ? Heard : _stoppedAt) - _taken;

        private EVoiceResult Nothing() => _recording ? EVoiceResult.k_EVoiceResultNoData : EVoiceResult.k_EVoiceResultNotRecording;

        internal static EVoiceResult Decompress(byte[] src, uint srcBytes, byte[] dest, uint destSize, out uint written, uint rate)
        {
            written = 0;
            if (srcBytes % 2 != 0 || srcBytes > src.Length) return EVoiceResult.k_EVoiceResultDataCorrupted;
            long inSamples = srcBytes / 2, outSamples = inSamples * rate / Rate;
            // As Steam does, a short buffer is told the size it needs.
            written = (uint)(outSamples * 2);
            if (written > destSize || written > dest.Length) return EVoiceResult.k_EVoiceResultBufferTooSmall;
            for (long i = 0; i < outSamples; i++)
            {
                double at = (double)i * Rate / rate;
                long k = (long)at;
                int a = Sample(src, k), b = k + 1 < inSamples ? Sample(src, k + 1) : a;
                short v = (short)Math.Round(a + (b - a) * (at - k));
                dest[2 * i] = (byte)v;
                dest[2 * i + 1] = (byte)(v >> 8);
            }
            return EVoiceResult.k_EVoiceResultOK;
        }

        private static short Sample(byte[] pcm, long k) => (short)(pcm[2 * k] | (pcm[2 * k + 1] << 8));
    }
}
