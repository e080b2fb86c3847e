using System;

namespace VoiceRadio
{
    /// <summary>
    /// Makes a clean, full-range mic signal sound like a handheld radio.
    /// </summary>
    /// <remarks>
    /// What makes it sound like a radio and not just a filtered mic:
    /// <list type="bullet">
    /// <item>Two cascaded <b>high-passes around 300-520 Hz</b>, by style. This thins the voice out and also
    /// takes out the rumble and the wind.</item>
    /// <item>Two cascaded <b>low-passes around 2.4-3.4 kHz</b>.</item>
    /// <item>A <b>presence peak around 1.8 kHz</b>, which keeps the narrow band intelligible.</item>
    /// <item>A <b>levelling gain</b>, so voices close to and far from the mic come out alike.</item>
    /// <item><b>Hiss and crackle</b> while the static is on, scaled by <see cref="StaticGain"/>.</item>
    /// <item>A <b>tanh soft clip after the filter</b>, harder for the rougher styles.</item>
    /// </list>
    /// </remarks>
    internal sealed class RadioEffect
    {
        private readonly int _fs;
        private Biquad _hp1, _hp2, _lp1, _lp2, _peak;
        private float _env;
        private uint _rng;

        // Tunnel fading: target 0..1, eased sample by sample.
        private float _tunnelTarget;
        private float _tunnel;
        private bool _tunnelJump;

        // Signal dropouts and flutter while tunnel fading is actually applied.
        private int _signalHold;
        private float _signal = 1f;
        private float _signalTarget = 1f;
        private double _flutter;

        private readonly float _tunnelEase;
        private readonly float _signalEase;

        private float _drive = 2.4f;

        private float _outGain = 0.75f;

        private float _hiss = 0.01f;
        private float _crackleChance = 0.00025f;
        private bool _staticOn = true;

        /// <summary>
        /// Level of the mod's own sound effects: the key-up click, roger beep and tail, and what the
        /// picker plays. 0 to 2.
        /// </summary>
        private float _sfxGain = 1f;

        public float SfxGain
        {
            get => _sfxGain;
            // NaN fails every comparison and would pass through unclamped, so it falls back to the
            // neutral level.
            set => _sfxGain = float.IsNaN(value) ? 1f : value < 0 ? 0 : value > 2 ? 2 : value;
        }

        /// <summary>
        /// Multiplies the hiss and crackle written on top of the voice. 0 to 2.
        /// </summary>
        private float _staticGain = 1f;

        public float StaticGain
        {
            get => _staticGain;
            set => _staticGain = float.IsNaN(value) ? 1f : value < 0 ? 0 : value > 2 ? 2 : value;
        }

        /// <summary>Scales a sound effect by its level, kept within -1..1.</summary>
        private float Sfx(float x)
        {
            // At unity the sample is returned as it came, without the clamp.
            if (_sfxGain == 1) return x;
            x *= _sfxGain;
            return x > 1 ? 1 : x < -1 ? -1 : x;
        }

        public RadioEffect(int sampleRate, uint seed = 0x9E3779B9u)
        {
            _fs = sampleRate;
            // xorshift32 stays at zero forever once its state is zero, so a zero seed is replaced.
            _rng = seed == 0 ? 0x9E3779B9u : seed;
            // One-pole easing towards the tunnel target with a 0.3 s time constant. At 16 kHz that
            // is 4800 samples, giving a coefficient of about 0.00021 per sample.
            _tunnelEase = 1 - (float)Math.Exp(-1.0 / (0.3 * _fs));
            // The same easing for the signal strength inside the tunnel, with a 12 ms time
            // constant. At 16 kHz that is 192 samples, about 0.0052 per sample.
            _signalEase = 1 - (float)Math.Exp(-1.0 / (0.012 * _fs));
            // Configure builds the filters. The Biquad fields are null until it runs, so it must
            // come before any Process or Render call.
            Configure(1, true);
        }

        /// <summary>
        /// Chooses the radio voice. The style decides where the two corners sit and how hard the clip is.
        /// </summary>
        public void Configure(int style, bool staticOn)
        {
            double low, high, presenceDb;
            switch (style)
            {
                case 0: // modern full-duplex: a clean narrow band and very little grain
                    low = 300; high = 3400; presenceDb = 3; _drive = 1.5f; _hiss = 0.004f; _outGain = 0.85f;
                    break;
                case 2: // shortwave: thin, rough, crackly
                    low = 520; high = 2400; presenceDb = 7; _drive = 4.2f; _hiss = 0.022f; _outGain = 0.62f;
                    break;
                default: // analogue PMR446
                    low = 380; high = 2900; presenceDb = 5; _drive = 2.4f; _hiss = 0.011f; _outGain = 0.75f;
                    break;
            }

            // Crackle is part of the radio noise, so the on-off switch in the menu controls it.
            _crackleChance = staticOn ? (style == 2 ? 0.0006f : 0.00025f) : 0f;
            // With the static off there is no hiss either.
            if (!staticOn)
            {
                _hiss = 0f;
            }

            _staticOn = staticOn;
            // Turning the radio noise off also turns the tunnel off.
            if (!staticOn) StopTunnel();

            // Fresh filters with empty state, so restyling mid-stream restarts the filter memory.
            _hp1 = Biquad.HighPass(_fs, low, 0.707);
            _hp2 = Biquad.HighPass(_fs, low, 0.707);
            _lp1 = Biquad.LowPass(_fs, high, 0.707);
            _lp2 = Biquad.LowPass(_fs, high, 0.707);
            _peak = Biquad.Peak(_fs, 1800, 1.1, presenceDb);
            // The levelling restarts from silence. Its first samples get the maximum gain of 3.
            _env = 0f;
        }

        /// <summary>Clears the filter state, for a new stream or after stopping.</summary>
        public void Reset()
        {
            _hp1.Reset(); _hp2.Reset(); _lp1.Reset(); _lp2.Reset(); _peak.Reset();
            _env = 0f;
            // The next SetTunnel then lands on its value directly instead of easing from wherever
            // the last stream left off.
            _tunnelJump = true;
        }

        /// <summary>
        /// Sets how hard the signal is in the tunnel, 0 in the open to 1 in the middle of the tunnel.
        /// The filtering eases towards it sample by sample so the transition and the dropouts are smooth
        /// rather than audible steps.
        /// </summary>
        public void SetTunnel(float amount)
        {
            // The tunnel only exists with the static on. NaN and negatives count as open air.
            if (!_staticOn || float.IsNaN(amount) || amount < 0) amount = 0;
            else if (amount > 1) amount = 1;
            _tunnelTarget = amount;
            if (_tunnelJump)
            {
                // the first call after a reset lands without easing, so a transmission starting in
                // a tunnel never opens with a moment of unfiltered audio.
                _tunnelJump = false;
                _tunnel = amount;
                // Landing in the open also clears any dropout left over from before.
                if (amount <= 0) StopTunnel();
            }
        }

        /// <summary>How much tunnel filtering is applied right now, after easing. 0 in the open.</summary>
        public float Tunnel => _tunnel;

        /// <summary>Tunnel off: the signal is back at full strength.</summary>
        private void StopTunnel()
        {
            _tunnelTarget = _tunnel = 0;
            _signal = _signalTarget = 1;
            _signalHold = 0;
        }

        private float TunnelSample(float x)
        {
            _tunnel += (_tunnelTarget - _tunnel) * _tunnelEase;
            // Exponential easing never reaches exactly zero. Snapping below 0.002 lets the check
            // in ProcessVoice stop calling this once the tunnel has faded.
            if (_tunnelTarget <= 0 && _tunnel < 0.002f)
            {
                StopTunnel();
                return x;
            }

            float t = _tunnel;

            // Weak signal comes in bursts of a fraction of a second. A burst is either a hard dropout
            // (rare, further in), a dip to a fraction (more common), or a small wobble.
            if (--_signalHold <= 0)
            {
                float roll = Rand() * 0.5f + 0.5f;
                float shape = Rand() * 0.5f + 0.5f;
                // Dropout odds are 0.32·t²: 32% of bursts at t=1, 8% at t=0.5. The dip branch
                // takes what is left below 0.6·t: 28% at t=1, 22% at t=0.5.
                if (roll < 0.32f * t * t)
                {
                    // a dropout: the voice falls to the floor and the hiss takes over.
                    _signalTarget = 0.02f;
                    // A dropout lasts 50 ms at the edge, up to 270 ms deep in.
                    _signalHold = (int)(_fs * (0.05f + 0.22f * shape * t));
                }
                else if (roll < 0.6f * t)
                {
                    // a dip: in and out, weaker near the middle, and the static comes up out of it.
                    _signalTarget = 1 - t * (0.30f + 0.55f * shape);
                    // At t=1 a dip sits between 0.70 and 0.15 of full strength for 80 to 380 ms.
                    _signalHold = (int)(_fs * (0.08f + 0.30f * shape));
                }
                else
                {
                    // otherwise a small wobble with the static at a moderate level.
                    _signalTarget = 1 - 0.15f * t * shape;
                    _signalHold = (int)(_fs * (0.12f + 0.40f * shape));
                }
            }

            // a flutter, faster and deeper further into the tunnel
            _flutter += (9.0 + 5.0 * t) / _fs;
            if (_flutter >= 1) _flutter -= 1;
            // The gain swings between 1 and 1-0.3·t, so 0.7 at its lowest in the middle of the
            // tunnel.
            float wobble = 1 - 0.30f * t * (float)(0.5 + 0.5 * Math.Sin(Math.Tau * _flutter));

            _signal += (_signalTarget - _signal) * _signalEase;
            float s = _signal * wobble;

            // a weak signal is mostly static: the voice drops and the hiss takes over. The x*s is linear
            // (never adds energy); the extra hiss is what makes it sit behind the voice.
            float noise = t * (0.025f + 0.2f * (1 - s));
            x = x * s + Rand() * noise;

            // occasional clicks, more of them further in
            if (Rand() * 0.5f + 0.5f < 0.0025f * t) x += Rand() * 0.5f;
            return x;
        }

        private float Rand()
        {
            // xorshift32, cheaper and more deterministic than System.Random on an audio thread
            uint x = _rng;
            x ^= x << 13;
            x ^= x >> 17;
            x ^= x << 5;
            _rng = x;
            // The low 24 bits divided by 2^23 give 0..2, so the result is from -1 up to just under
            // 1.
            return ((x & 0xFFFFFF) / 8388608f) - 1f; // -1..1
        }

        private float Band(float x)
        {
            // Two identical stages at the same corner and Q double the slope of one.
            x = _hp1.Process(x);
            x = _hp2.Process(x);
            x = _peak.Process(x);
            x = _lp1.Process(x);
            x = _lp2.Process(x);
            return x;
        }

        private float Clip(float x)
        {
            // tanh keeps the output within ±_outGain, so shortwave never exceeds 0.62.
            return (float)Math.Tanh(x * _drive) * _outGain;
        }

        /// <summary>
        /// Applies the radio to a chunk of clean voice, in place.
        /// </summary>
        public void ProcessVoice(float[] buf, int offset, int count)
        {
            const double attackSeconds = 0.003;
            const double releaseSeconds = 0.150;
            // These follow _fs. At 16 kHz, attack is about 0.021 per sample and release about
            // 0.99958.
            float inAttack = 1 - (float)Math.Exp(-1.0 / (attackSeconds * _fs));
            float inRelease = (float)Math.Exp(-1.0 / (releaseSeconds * _fs));

            for (int n = offset; n < offset + count; n++)
            {
                float x = buf[n];

                float a = x < 0 ? -x : x;
                _env = a > _env ? _env + (a - _env) * inAttack : _env * inRelease;

                // Levels out words said close to the mic against ones said quietly, so the static and
                // the clip sit the same for every speaker.
                const float target = 0.32f;
                // The envelope floor of 0.05 stops silence being boosted without limit. Envelope
                // 0.16 gives gain 2, 0.05 would give 6.4 (capped at 3), and 0.64 gives the floor
                // of 0.5.
                float gain = target / (_env > 0.05f ? _env : 0.05f);
                if (gain > 3) gain = 3;
                else if (gain < 0.5f) gain = 0.5f;
                x *= gain;

                // The tunnel runs before the hiss and the band, so the dropouts and their noise
                // are filtered like the voice.
                if (_tunnelTarget > 0 || _tunnel > 0) x = TunnelSample(x);

                if (_hiss > 0)
                {
                    // Hiss is added before Band, so it is confined to the radio's pass band too.
                    x += Rand() * _hiss * _staticGain;
                    if (_crackleChance > 0 && Rand() * 0.5f + 0.5f < _crackleChance)
                    {
                        x += Rand() * 0.3f * _staticGain;
                    }
                }

                x = Band(x);
                x = Clip(x);
                buf[n] = x;
            }
        }

        /// <summary>
        /// Short click for a key-up. Band-limited through the same chain as the voice so it sounds like
        /// part of the transmission.
        /// </summary>
        public int RenderKeyUp(float[] dst, int offset)
        {
            // 45 ms, which is 720 samples at 16 kHz. It is cut short at the end of dst.
            int n = (int)(_fs * 0.045);
            if (offset + n > dst.Length) n = dst.Length - offset;
            for (int i = 0; i < n; i++)
            {
                float t = (float)i / n;
                float env = (1 - t) * (1 - t);
                float x = Rand() * 0.55f * env;
                dst[offset + i] = Sfx(Clip(Band(x)));
            }

            return n;
        }

        /// <summary>
        /// Synthesises the picker's preview: a key-up, a second and a quarter of a stand-in voice through
        /// the radio, then the tail.
        /// </summary>
        public int RenderPreview(float[] dst, int offset, bool rogerBeep)
        {
            int at = offset;
            at += RenderKeyUp(dst, at);

            int n = (int)(_fs * 1.25);
            if (at + n > dst.Length) n = dst.Length - at;
            if (n <= 0) return at - offset;

            // A stand-in voice: a sawtooth through two formant peaks under a four-per-second
            // syllable envelope.
            float[] voice = new float[n];
            double[] f1 = { 700, 450, 620, 380, 680 };
            double[] f2 = { 1150, 1800, 950, 2200, 1200 };
            double phase = 0;
            Biquad r1 = null, r2 = null;
            int current = -1;
            for (int i = 0; i < n; i++)
            {
                double seconds = (double)i / _fs;
                // At four syllables a second, 1.25 s gives syllables 0 to 4, one per formant pair.
                // The modulo only matters for longer clips.
                int syllable = (int)(seconds * 4);
                if (syllable != current)
                {
                    current = syllable;
                    // New filters for each syllable, so the resonance starts clean on each formant
                    // change.
                    r1 = Biquad.Peak(_fs, f1[syllable % f1.Length], 2.2, 16);
                    r2 = Biquad.Peak(_fs, f2[syllable % f2.Length], 2.8, 12);
                }

                // A voice near 118 Hz, with ±22 Hz vibrato at 0.8 Hz, falling 10 Hz over the clip.
                double pitch = 118 + (22 * Math.Sin(2 * Math.PI * 0.8 * seconds)) - (10 * (seconds / 1.25));
                phase += pitch / _fs;
                phase -= Math.Floor(phase);
                double within = (seconds * 4) - syllable;
                // Half a sine per syllable. The power of 0.7 widens its top so syllables sound
                // fuller.
                double syllableEnvelope = Math.Pow(Math.Max(0, Math.Sin(Math.PI * within)), 0.7);
                // The last 150 ms, from 1.1 s to 1.25 s, fades linearly to silence.
                if (seconds > 1.1) syllableEnvelope *= Math.Max(0, (1.25 - seconds) / 0.15);
                float source = (float)((phase * 2) - 1) * 0.5f + (Rand() * 0.03f);
                voice[i] = r2.Process(r1.Process((float)(source * syllableEnvelope))) * 0.08f;
            }

            // The preview goes through the same levelling, tunnel and static as a real voice. It
            // advances this instance's filters, envelope and noise state like one.
            ProcessVoice(voice, 0, n);
            // The stand-in voice follows the effects level, as the click and tail do.
            for (int i = 0; i < n; i++) dst[at + i] = Sfx(voice[i]);
            at += n;
            at += RenderTail(dst, at, rogerBeep);
            return at - offset;
        }

        /// <summary>
        /// The end of a transmission: an optional roger beep with a short gap, then a decaying burst of
        /// noise, all through the radio chain.
        /// </summary>
        public int RenderTail(float[] dst, int offset, bool rogerBeep)
        {
            int at = offset;

            if (rogerBeep)
            {
                int toneSamples = (int)(_fs * 0.085);
                for (int i = 0; i < toneSamples && at < dst.Length; i++, at++)
                {
                    float t = (float)i / _fs;
                    // A 4 ms ramp at both ends (64 samples at 16 kHz) keeps the beep's edges from
                    // clicking.
                    float ramp = Math.Min(1f, Math.Min(i, toneSamples - i) / (_fs * 0.004f));
                    float tone = (float)Math.Sin(2 * Math.PI * 1150 * t) * 0.32f * ramp;
                    // With the static off _hiss is zero, and the beep is a pure tone through the
                    // band.
                    dst[at] = Sfx(Clip(Band(tone + (Rand() * _hiss))));
                }

                int gapSamples = (int)(_fs * 0.020);
                for (int i = 0; i < gapSamples && at < dst.Length; i++, at++)
                {
                    dst[at] = Sfx(Clip(Band(Rand() * _hiss)));
                }
            }

            int holdSamples = (int)(_fs * 0.22);
            for (int i = 0; i < holdSamples && at < dst.Length; i++, at++)
            {
                float t = (float)i / holdSamples;
                float env = (float)Math.Pow(1 - t, 1.6f);
                // The first 3% (about 6.6 ms) ramps in, so the noise burst doesn't start with a
                // click.
                if (t < 0.03f) env *= t / 0.03f;
                float x = Rand() * 0.6f * env;
                dst[at] = Sfx(Clip(Band(x)));
            }

            return at - offset;
        }
    }
}
