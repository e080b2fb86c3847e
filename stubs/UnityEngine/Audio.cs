// Stand-in for Unity's audio: AudioClip keeps its samples (or its PCM reader), AudioSource keeps
// its settings and plays clips on playheads that StandIn.Mixer moves on the real clock as it mixes
// them into the speaker file, and every live source is in StandIn.Sound.Sources for it. Microphone
// records from the WAV file the host names (StandIn.Sound.MicrophoneFile), in real time, into a
// looping clip.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioClip : Object
    {
        public delegate void PCMReaderCallback(float[] data);
        internal delegate void PCMSetPositionCallback(int position);

        private float[] _data;
        internal PCMReaderCallback Reader;
        internal PCMSetPositionCallback SetPosition;
        internal bool Stream;

        private AudioClip() { }

        public int samples { get; private set; }
        internal int channels { get; private set; }
        internal int frequency { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            Create(name, lengthSamples, channels, frequency, stream, null, null);

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback) =>
            Create(name, lengthSamples, channels, frequency, stream, pcmreadercallback, null);

        internal static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback, PCMSetPositionCallback pcmsetpositioncallback)
        {
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            var clip = new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                Stream = stream,
                Reader = pcmreadercallback,
                SetPosition = pcmsetpositioncallback,
                _data = new float[lengthSamples * channels],
            };
            // A clip made with a reader but not streamed is filled from the reader at once.
            if (!stream && pcmreadercallback is not null) pcmreadercallback(clip._data);
            return clip;
        }

        // Both wrap round the clip's end, offsetSamples counting sample frames.
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data is null || destroyed || (Stream && Reader is not null) || _data.Length == 0) return false;
            int start = Mod(offsetSamples * channels, _data.Length);
            for (int i = 0; i < data.Length; i++) data[i] = _data[(start + i) % _data.Length];
            return true;
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            if (data is null || destroyed || (Stream && Reader is not null) || _data.Length == 0) return false;
            int start = Mod(offsetSamples * channels, _data.Length);
            int count = Math.Min(data.Length, _data.Length);
            for (int i = 0; i < count; i++) _data[(start + i) % _data.Length] = data[i];
            return true;
        }

        // The stand-in's own reading: sample frame `frame`, channel `ch`, from the kept data.
        internal float Sample(int frame, int ch) => _data[Mod(frame, samples) * channels + Math.Min(ch, channels - 1)];

        private static int Mod(int a, int n) => ((a % n) + n) % n;
    }

    public sealed class AudioSource : Behaviour
    {
        // A clip started with PlayOneShot, and how far it has played.
        internal sealed class Shot
        {
            internal StandIn.Playhead Head;
            internal float Volume;
        }

        internal readonly List<Shot> Shots = new List<Shot>();
        // Every PlayOneShot call, in order, for the host to report.
        internal readonly List<(AudioClip clip, float volume)> ShotLog = new List<(AudioClip, float)>();
        // The main clip's playhead while it plays (StandIn.Mixer moves it); null when stopped.
        internal StandIn.Playhead Head;

        private AudioSource() { StandIn.Sound.Add(this); }

        public AudioClip clip { get; set; }
        public float volume { get => _volume; set => _volume = Mathf.Clamp01(value); }
        private float _volume = 1f;
        public bool mute { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public int priority { get; set; } = 128;
        public bool bypassReverbZones { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;

        public bool isPlaying => (Head is not null && clip != null && Head.Clip == clip) || Shots.Count > 0;

        public void Play()
        {
            if (clip == null) return;
            Head = new StandIn.Playhead(clip);
            clip.SetPosition?.Invoke(0);
        }

        public void Stop()
        {
            Head = null;
            Shots.Clear();
        }

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) return;
            ShotLog.Add((clip, volumeScale));
            Shots.Add(new Shot { Head = new StandIn.Playhead(clip), Volume = volumeScale });
        }

        internal override void TearDown(bool wasActive)
        {
            StandIn.Sound.Remove(this);
            base.TearDown(wasActive);
        }
    }

    public sealed class AudioListener : Behaviour
    {
        private AudioListener() { }
    }

    public static class AudioSettings
    {
        internal static int OutputSampleRate = 48000;

        public static int outputSampleRate => OutputSampleRate;
    }

    public static class Microphone
    {
        // One recording per device name (null is the default device).
        private sealed class Recording
        {
            internal AudioClip Clip;
            internal bool Loop;
            internal long StartTicks;
            internal long Written;      // sample frames written since the start
            internal float[] Source;    // the WAV, mono at the clip's rate
            internal int SourcePos;
        }

        private static readonly Stopwatch s_clock = Stopwatch.StartNew();
        private static readonly Dictionary<string, Recording> s_recordings = new Dictionary<string, Recording>();

        public static string[] devices => new[] { StandIn.Sound.MicrophoneName };

        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            if (lengthSec <= 0) throw new ArgumentException("Length of recording must be greater than zero seconds");
            if (frequency <= 0) throw new ArgumentException("Frequency must be greater than zero");
            if (deviceName is not null && deviceName.Length > 0 && deviceName != StandIn.Sound.MicrophoneName) return null;
            var clip = AudioClip.Create("Microphone", lengthSec * frequency, 1, frequency, false);
            var rec = new Recording
            {
                Clip = clip,
                Loop = loop,
                StartTicks = s_clock.ElapsedTicks,
                Source = StandIn.Sound.MicrophoneFile is null ? null : StandIn.Wav.ReadMono(StandIn.Sound.MicrophoneFile, frequency),
            };
            lock (s_recordings) s_recordings[Key(deviceName)] = rec;
            return clip;
        }

        public static void End(string deviceName)
        {
            lock (s_recordings) s_recordings.Remove(Key(deviceName));
        }

        // Where the recording is writing in the clip; what the file held up to now is in the clip.
        public static int GetPosition(string deviceName)
        {
            Recording rec;
            lock (s_recordings) if (!s_recordings.TryGetValue(Key(deviceName), out rec)) return 0;
            var clip = rec.Clip;
            if (clip == null) return 0;
            long due = (long)((s_clock.ElapsedTicks - rec.StartTicks) / (double)Stopwatch.Frequency * clip.frequency);
            if (!rec.Loop) due = Math.Min(due, clip.samples);
            long from = Math.Max(rec.Written, due - clip.samples);
            int count = (int)(due - from);
            if (count > 0)
            {
                var chunk = new float[count];
                for (int i = 0; i < count; i++)
                    chunk[i] = rec.Source is not null && rec.SourcePos < rec.Source.Length ? rec.Source[rec.SourcePos++] : 0f;
                clip.SetData(chunk, (int)(from % clip.samples));
            }
            rec.Written = due;
            return rec.Loop ? (int)(due % clip.samples) : (int)due;
        }

        private static string Key(string deviceName) => string.IsNullOrEmpty(deviceName) ? StandIn.Sound.MicrophoneName : deviceName;
    }
}
