// Stand-in for the sound device's output: every playing AudioSource (its clip, streamed through the
// clip's reader or read from its data, and its one-shots) is resampled to the output rate, run through
// the OnAudioFilterRead of the behaviours on its GameObject, given its volume, mute and distance to
// the AudioListener, and mixed into the host's speaker WAV file (Sound.SpeakerFile), in blocks of
// 1024 sample frames as the frame loop's real time comes due. The output is 16-bit stereo at
// AudioSettings.outputSampleRate (Unity's default speaker mode is stereo); both channels carry the
// same mix, as there is no panning. With no speaker file or no listener nothing is heard: the
// playheads only move on, and no reader or filter runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace StandIn
{
    internal static class Mixer
    {
        internal const int Channels = 2;
        internal const int Block = 1024;

        private static readonly float[] s_mix = new float[Block * Channels];
        private static readonly float[] s_source = new float[Block * Channels];
        private static readonly byte[] s_bytes = new byte[Block * Channels * 2];
        private static readonly Dictionary<Type, MethodInfo> s_filters = new Dictionary<Type, MethodInfo>();
        private static double s_due;
        private static WavOut s_out;

        // The frame loop's real time moves on: every whole block that is due is mixed.
        internal static void Run(double seconds)
        {
            int rate = AudioSettings.outputSampleRate;
            s_due += seconds * rate;
            while (s_due >= Block)
            {
                s_due -= Block;
                MixBlock(rate);
            }
        }

        private static void MixBlock(int rate)
        {
            string path = Sound.SpeakerFile;
            if (s_out?.Path != path)
            {
                s_out?.Dispose();
                s_out = path is null ? null : new WavOut(path, rate, Channels);
            }
            Transform listener = Listener();
            bool live = s_out is not null && listener is not null;
            Array.Clear(s_mix);
            foreach (var s in Sound.Sources)
            {
                if (s.destroyed || !s.isActiveAndEnabled) continue;
                Array.Clear(s_source);
                bool playing = false;
                if (s.Head is not null)
                {
                    if (s.Head.Clip == null || s.Head.Clip != s.clip) s.Head = null;
                    else
                    {
                        playing = true;
                        if (!s.Head.Mix(s_source, Block, rate, 1f, s.loop, live)) s.Head = null;
                    }
                }
                for (int i = s.Shots.Count - 1; i >= 0; i--)
                {
                    var shot = s.Shots[i];
                    if (shot.Head.Clip == null) { s.Shots.RemoveAt(i); continue; }
                    playing = true;
                    if (!shot.Head.Mix(s_source, Block, rate, shot.Volume, false, live)) s.Shots.RemoveAt(i);
                }
                if (!playing || !live) continue;
                RunFilters(s.gameObject);
                float gain = s.mute ? 0f : s.volume * Distance(s, listener);
                for (int i = 0; i < s_mix.Length; i++) s_mix[i] += s_source[i] * gain;
            }
            if (s_out is null) return;
            for (int i = 0; i < s_mix.Length; i++)
            {
                short v = (short)Math.Round(Math.Clamp(s_mix[i], -1f, 1f) * 32767f);
                s_bytes[2 * i] = (byte)v;
                s_bytes[2 * i + 1] = (byte)(v >> 8);
            }
            s_out.Write(s_bytes);
        }

        // The first enabled AudioListener on an active object; Unity plays nothing without one.
        private static Transform Listener()
        {
            foreach (var go in GameObject.All.ToArray())
                if (!go.destroyed && go.activeInHierarchy)
                    foreach (var c in go.components)
                        if (c is AudioListener l && l.enabled && !l.destroyed) return l.transform;
            return null;
        }

        // Unity's rolloff, blended by spatialBlend: full volume up to minDistance, then linear down to
        // nothing at maxDistance, or logarithmic (minDistance / distance) held from maxDistance on.
        // A custom curve can't be set here, so Custom falls back to logarithmic.
        private static float Distance(AudioSource s, Transform listener)
        {
            float blend = Mathf.Clamp01(s.spatialBlend);
            if (blend == 0f) return 1f;
            float d = Vector3.Distance(s.transform.position, listener.position);
            float min = Math.Max(s.minDistance, 1e-6f), max = Math.Max(s.maxDistance, min);
            float att;
            if (d <= min) att = 1f;
            else if (s.rolloffMode == AudioRolloffMode.Linear) att = max > min ? Math.Max(0f, (max - d) / (max - min)) : 0f;
            else att = min / Math.Min(d, max);
            return 1f - blend + blend * att;
        }

        // OnAudioFilterRead(float[] data, int channels) of each enabled behaviour on the object, in order.
        private static void RunFilters(GameObject go)
        {
            foreach (var c in go.components.ToArray())
            {
                if (c is not MonoBehaviour mb || !mb.enabled || mb.destroyed) continue;
                var m = Filter(mb.GetType());
                if (m is null) continue;
                try { m.Invoke(mb, new object[] { s_source, Channels }); }
                catch (TargetInvocationException e) when (e.InnerException is not null) { Debug.LogException(e.InnerException); }
            }
        }

        private static MethodInfo Filter(Type type)
        {
            if (s_filters.TryGetValue(type, out var found)) return found;
            for (var t = type; t is not null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                found = t.GetMethod("OnAudioFilterRead", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, new[] { typeof(float[]), typeof(int) }, null);
                if (found is not null) break;
            }
            return s_filters[type] = found;
        }

        // A 16-bit PCM WAV file whose header counts what has been written after every block, so it
        // can be read while it grows.
        private sealed class WavOut : IDisposable
        {
            internal readonly string Path;
            private readonly FileStream _file;
            private uint _dataBytes;

            internal WavOut(string path, int rate, int channels)
            {
                Path = path;
                _file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                var w = new BinaryWriter(_file);
                w.Write("RIFF"u8); w.Write(36u); w.Write("WAVE"u8);
                w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)channels);
                w.Write(rate); w.Write(rate * channels * 2); w.Write((short)(channels * 2)); w.Write((short)16);
                w.Write("data"u8); w.Write(0u);
                w.Flush();
            }

            internal void Write(byte[] bytes)
            {
                _file.Seek(0, SeekOrigin.End);
                _file.Write(bytes);
                _dataBytes += (uint)bytes.Length;
                _file.Seek(4, SeekOrigin.Begin);
                _file.Write(BitConverter.GetBytes(36 + _dataBytes));
                _file.Seek(40, SeekOrigin.Begin);
                _file.Write(BitConverter.GetBytes(_dataBytes));
                _file.Flush();
            }

            public void Dispose() => _file.Dispose();
        }
    }

    // One clip playing on a source: where it is, in sample frames at the clip's rate, and for a
    // streamed clip the frames its reader has given that are still to play.
    internal sealed class Playhead
    {
        internal readonly AudioClip Clip;
        private double _position;
        private float[] _fetched = new float[0];
        private long _fetchedFrom;
        private int _fetchedFrames;

        internal Playhead(AudioClip clip) { Clip = clip; }

        private bool Streamed => Clip.Stream && Clip.Reader is not null;

        // Adds the next `frames` output frames of the clip, times gain, to the interleaved stereo
        // buffer, resampled linearly; with `live` false it only moves on. False once a clip that
        // doesn't loop has played out (a streamed one too, after its length).
        internal bool Mix(float[] buffer, int frames, int rate, float gain, bool loop, bool live)
        {
            double step = (double)Clip.frequency / rate;
            if (live)
            {
                if (Streamed) Fetch((long)(_position + (frames - 1) * step) + 2);
                int ch = Clip.channels;
                double pos = _position;
                for (int f = 0; f < frames; f++, pos += step)
                {
                    long i0 = (long)pos;
                    float t = (float)(pos - i0);
                    for (int c = 0; c < Mixer.Channels; c++)
                    {
                        int cc = Math.Min(c, ch - 1);
                        buffer[f * Mixer.Channels + c] += gain * (Read(i0, cc, loop) * (1f - t) + Read(i0 + 1, cc, loop) * t);
                    }
                }
            }
            _position += frames * step;
            if (_position < Clip.samples) return true;
            if (!loop) return false;
            if (!Streamed) _position %= Clip.samples;
            return true;
        }

        private float Read(long frame, int ch, bool loop)
        {
            if (Streamed)
            {
                long at = frame - _fetchedFrom;
                return at >= 0 && at < _fetchedFrames ? _fetched[at * Clip.channels + ch] : 0f;
            }
            if (!loop && frame >= Clip.samples) return 0f;
            return Clip.Sample((int)(frame % Clip.samples), ch);
        }

        // Drops the frames already played and asks the reader for those up to `end` (left out).
        private void Fetch(long end)
        {
            int ch = Clip.channels;
            long keepFrom = Math.Max(_fetchedFrom, (long)_position);
            int keep = (int)Math.Max(0, _fetchedFrom + _fetchedFrames - keepFrom);
            int need = (int)Math.Max(0, end - (keepFrom + keep));
            var next = new float[(keep + need) * ch];
            if (keep > 0) Array.Copy(_fetched, (int)(keepFrom - _fetchedFrom) * ch, next, 0, keep * ch);
            if (need > 0)
            {
                var data = new float[need * ch];
                try { Clip.Reader(data); }
                catch (Exception e) { Debug.LogException(e); Array.Clear(data); }
                Array.Copy(data, 0, next, keep * ch, data.Length);
            }
            _fetched = next;
            _fetchedFrom = keepFrom;
            _fetchedFrames = keep + need;
        }
    }
}
