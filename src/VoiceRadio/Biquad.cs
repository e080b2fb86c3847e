/*
 * Makes second-order low-pass, high-pass and peaking filters from a sample rate, a frequency in
 * the same units and a Q, then filters float samples one at a time. Each instance keeps its own
 * delay state across Process calls, and Reset clears it.
 */
using System;

namespace VoiceRadio
{
    // Plain transposed direct form II biquad. Coefficients are normalised to a0 = 1 at construction, process() is the only hot path.
    internal sealed class Biquad
    {
        private double _b0, _b1, _b2, _a1, _a2;
        /// <summary>
        /// The two delay values carried from one Process call to the next.
        /// </summary>
        private double _z1, _z2;

        private static Biquad Make(double b0, double b1, double b2, double a0, double a1, double a2)
            => new Biquad { _b0 = b0 / a0, _b1 = b1 / a0, _b2 = b2 / a0, _a1 = a1 / a0, _a2 = a2 / a0 };

        public static Biquad LowPass(double fs, double f0, double q)
        {
            double w0 = 2 * Math.PI * f0 / fs, cos = Math.Cos(w0), alpha = Math.Sin(w0) / (2 * q);
            return Make((1 - cos) / 2, 1 - cos, (1 - cos) / 2, 1 + alpha, -2 * cos, 1 - alpha);
        }

        public static Biquad HighPass(double fs, double f0, double q)
        {
            double w0 = 2 * Math.PI * f0 / fs, cos = Math.Cos(w0), alpha = Math.Sin(w0) / (2 * q);
            return Make((1 + cos) / 2, -(1 + cos), (1 + cos) / 2, 1 + alpha, -2 * cos, 1 - alpha);
        }

        public static Biquad Peak(double fs, double f0, double q, double gainDb)
        {
            // a is 10^(gain/40), the square root of the linear gain, so +6 dB gives a ≈ 1.41 and
            // the response at f0 is a², about 2.
            double a = Math.Pow(10, gainDb / 40), w0 = 2 * Math.PI * f0 / fs, cos = Math.Cos(w0), alpha = Math.Sin(w0) / (2 * q);
            return Make(1 + alpha * a, -2 * cos, 1 - alpha * a, 1 + alpha / a, -2 * cos, 1 - alpha / a);
        }

        public float Process(float x)
        {
            // The output y must be computed first because both state updates feed it back, so
            // these three lines only work in this order.
            double y = _b0 * x + _z1;
            _z1 = _b1 * x - _a1 * y + _z2;
            _z2 = _b2 * x - _a2 * y;
            return (float)y;
        }

        public void Reset() { _z1 = 0; _z2 = 0; }
    }
}
