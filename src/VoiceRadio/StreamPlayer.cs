using System;
using UnityEngine;

namespace VoiceRadio
{
    /// <summary>
    /// Plays one stream of 16 kHz mono voice through an AudioSource on a child object of its own. Push
    /// adds to a jitter buffer; the streamed clip's reader takes from it on the audio thread.
    /// </summary>
    internal sealed class StreamPlayer
    {
        public const int Rate = 16000;

        /// <summary>0.1 s is gathered before playing starts, and again after the buffer runs dry.</summary>
        public const int Prebuffer = 1600;

        /// <summary>The buffer holds 1 s; beyond that the oldest samples make way.</summary>
        private const int Capacity = 16000;

        /// <summary>Less than a prebuffer (a beep, the end of a call) plays once nothing more has come for this long.</summary>
        private const float Settle = 0.1f;

        /// <summary>The source stops after this long with nothing pushed, and starts again on the next push.</summary>
        private const float IdleStop = 2f;

        private readonly GameObject _object;
        private readonly AudioClip _clip;
        private readonly float[] _ring = new float[Capacity];
        private readonly object _lock = new object();
        private int _head, _count;
        private bool _flowing;
        private float _gain = 1f;
        private float _lastPush = -999f;

        public AudioSource Source { get; }

        /// <param name="spatial">3D, fading out with distance, for the nearby voice; 2D for the radio.</param>
        public StreamPlayer(Transform parent, string name, bool spatial)
        {
            _object = new GameObject(name);
            _object.transform.SetParent(parent, false);
            Source = _object.AddComponent<AudioSource>();
            Source.playOnAwake = false;
            Source.loop = true;
            Source.spatialBlend = spatial ? 1f : 0f;
            if (spatial)
            {
                Source.rolloffMode = AudioRolloffMode.Linear;
                Source.dopplerLevel = 0f;
            }
            _clip = AudioClip.Create(name, Rate, 1, Rate, true, Read);
            Source.clip = _clip;
        }

        /// <summary>Copies count samples into the buffer.</summary>
        public void Push(float[] pcm, int count, float now)
        {
            lock (_lock)
            {
                for (int i = 0; i < count; i++)
                {
                    _ring[(_head + _count) % Capacity] = pcm[i];
                    if (_count < Capacity) _count++;
                    else _head = (_head + 1) % Capacity;
                }
            }
            _lastPush = now;
            if (Source != null && !Source.isPlaying) Source.Play();
        }

        /// <summary>0..4: up to 1 it is the source's volume, above 1 the samples are raised.</summary>
        public void SetVolume(float volume)
        {
            if (Source != null) Source.volume = Mathf.Clamp01(volume);
            _gain = Mathf.Max(1f, volume);
        }

        public void Tick(float now)
        {
            lock (_lock)
            {
                if (!_flowing && _count > 0 && now - _lastPush > Settle) _flowing = true;
            }
            if (Source != null && Source.isPlaying && _count == 0 && now - _lastPush > IdleStop) Source.Stop();
        }

        // The clip's reader, on the audio thread. A dry buffer gives silence and gathers again.
        internal void Read(float[] data)
        {
            lock (_lock)
            {
                if (!_flowing && _count >= Prebuffer) _flowing = true;
                int n = _flowing ? Math.Min(_count, data.Length) : 0;
                for (int i = 0; i < n; i++)
                    data[i] = Mathf.Clamp(_ring[(_head + i) % Capacity] * _gain, -1f, 1f);
                _head = (_head + n) % Capacity;
                _count -= n;
                Array.Clear(data, n, data.Length - n);
                if (n < data.Length) _flowing = false;
            }
        }

        public void Destroy()
        {
            if (_object != null) UnityEngine.Object.Destroy(_object);
            if (_clip != null) UnityEngine.Object.Destroy(_clip);
        }
    }
}
