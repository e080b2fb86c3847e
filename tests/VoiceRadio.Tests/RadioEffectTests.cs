/*
 * Runs tones through RadioEffect at 16 kHz and measures their RMS to check the voice band filter
 * and the static.
 */
using System;
using Xunit;

namespace VoiceRadio.Tests
{
    public class RadioEffectTests
    {
        /// <summary>
        /// RMS from index from to the end; a start of 4000 skips the first quarter second of a
        /// 16000-sample tone.
        /// </summary>
        private static double Rms(float[] x, int from)
        {
            double sum = 0;
            for (int i = from; i < x.Length; i++) sum += x[i] * x[i];
            return Math.Sqrt(sum / (x.Length - from));
        }

        private static float[] Tone(double hz, int n)
        {
            var x = new float[n];
            // An amplitude of 0.3 gives an input RMS of about 0.212, so the check for above 0.3 at
            // 1 kHz means the effect adds gain.
            for (int i = 0; i < n; i++) x[i] = 0.3f * (float)Math.Sin(2 * Math.PI * hz * i / 16000);
            return x;
        }

        [Fact]
        public void VoiceBandPassesAndTheRestIsCut()
        {
            var inBand = Tone(1000, 16000);
            var low = Tone(60, 16000);
            var fx = new RadioEffect(16000);
            fx.Configure(0, false);
            fx.ProcessVoice(inBand, 0, inBand.Length);
            // Reset comes between the runs, before the 60 Hz tone goes through the same effect.
            fx.Reset();
            fx.ProcessVoice(low, 0, low.Length);
            Assert.True(Rms(inBand, 4000) > 0.3, "1 kHz should come through");
            Assert.True(Rms(low, 4000) < Rms(inBand, 4000) / 10, "60 Hz should be cut");
            foreach (float s in inBand) Assert.InRange(s, -0.85f, 0.85f);
        }

        [Fact]
        public void StaticOffIsSilentOnSilence()
        {
            var fx = new RadioEffect(16000);
            var quiet = new float[8000];
            fx.Configure(1, false);
            fx.ProcessVoice(quiet, 0, quiet.Length);
            Assert.Equal(0, Rms(quiet, 0));
            fx.Configure(1, true);
            fx.ProcessVoice(quiet, 0, quiet.Length);
            Assert.True(Rms(quiet, 0) > 0, "hiss with the static on");
        }
    }
}
