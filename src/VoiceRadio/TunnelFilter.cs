using UnityEngine;

namespace VoiceRadio
{
    /// <summary>
    /// The echo of a tunnel on a nearby voice, on the object of its AudioSource. <see cref="Target"/>
    /// (0..1, <see cref="TunnelShape.Echo"/>) is how much; the filter eases toward it over about a
    /// quarter of a second, so walking through a portal doesn't click.
    /// </summary>
    internal sealed class TunnelFilter : MonoBehaviour
    {
        public float Target;

        // Reflections off the walls, in seconds, and how loud each comes back.
        private static readonly float[] Taps = { 0.043f, 0.089f, 0.157f, 0.241f };
        private static readonly float[] TapGains = { 0.45f, 0.35f, 0.25f, 0.18f };

        /// <summary>How much of the echo goes round again, for the tail.</summary>
        private const float Feedback = 0.35f;

        private const float Wet = 0.7f;

        private int _rate = 48000;
        private float _amount;
        private float[] _delay;
        private int _channels;
        private int _pos;

        private void Awake()
        {
            _rate = AudioSettings.outputSampleRate;
        }

        private void OnAudioFilterRead(float[] data, int channels)
        {
            int frames = (int)(Taps[Taps.Length - 1] * _rate) + 1;
            if (_delay == null || _channels != channels)
            {
                _delay = new float[frames * channels];
                _channels = channels;
                _pos = 0;
            }
            float target = Mathf.Clamp01(Target);
            float ease = 1f / (0.25f * _rate);
            for (int i = 0; i + channels <= data.Length; i += channels)
            {
                _amount += (target - _amount) * ease;
                for (int c = 0; c < channels; c++)
                {
                    float echo = 0f;
                    for (int t = 0; t < Taps.Length; t++)
                    {
                        int back = (_pos - (int)(Taps[t] * _rate) + frames) % frames;
                        echo += _delay[back * channels + c] * TapGains[t];
                    }
                    // The line always runs, so the echo is there at once when a voice goes into a tunnel.
                    _delay[_pos * channels + c] = data[i + c] + echo * Feedback;
                    data[i + c] += echo * _amount * Wet;
                }
                _pos = (_pos + 1) % frames;
            }
        }
    }
}
