using System;
using System.Text;
using System.Text.RegularExpressions;

namespace VoiceRadio
{
    /// <summary>
    /// One line of text for Windows to say on the radio. <see cref="WindowsSpeech"/> makes the sound on a
    /// pool thread and hands it to <see cref="Complete"/>; the game's thread reads <see cref="Step"/>.
    /// </summary>
    internal sealed class SpeechLine
    {
        public readonly int Channel;
        public readonly string Speaker;
        public readonly string Text;
        public readonly string Voice;

        /// <summary>The temp files are this with .txt (the request) and .wav (the sound).</summary>
        public readonly string FileName = "voiceradio-speech-" + Guid.NewGuid().ToString("N");

        private readonly object _lock = new object();
        private SpeechStep _step;
        private float[] _samples;
        private string _error;
        private string _voiceUsed = "";

        /// <param name="voice">A voice's name, empty for Windows' default.</param>
        public SpeechLine(int channel, string speaker, string text, string voice)
        {
            Channel = channel;
            Speaker = speaker ?? "";
            Text = text ?? "";
            Voice = voice ?? "";
        }

        /// <summary>Making until Complete; the game's thread moves a Waiting line on to Send.</summary>
        public SpeechStep Step
        {
            get { lock (_lock) return _step; }
            set { lock (_lock) _step = value; }
        }

        /// <summary>The sound at <see cref="ModLine.Rate"/>, mono, once the line is Waiting.</summary>
        public float[] Samples { get { lock (_lock) return _samples; } }

        /// <summary>Why the line Failed.</summary>
        public string Error { get { lock (_lock) return _error; } }

        /// <summary>The voice Windows spoke with, as the command printed it.</summary>
        public string VoiceUsed { get { lock (_lock) return _voiceUsed; } }

        /// <summary>Three lines: the wav to write, the voice, and what to say, on one line.</summary>
        public string RequestFile()
        {
            string say = Text.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ');
            string voice = Voice.Replace('\r', ' ').Replace('\n', ' ');
            return FileName + ".wav\n" + voice + "\n" + say + "\n";
        }

        /// <summary>
        /// PowerShell, started in the temp folder, reads the request file and has System.Speech write the
        /// wav at 16 kHz, 16-bit mono. A voice that isn't installed leaves Windows' default. It prints the
        /// voice it used.
        /// </summary>
        public string PowerShellArguments()
        {
            return "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"" +
                "$ErrorActionPreference = 'Stop'; Add-Type -AssemblyName System.Speech; " +
                "$r = [IO.File]::ReadAllLines((Join-Path (Get-Location) '" + FileName + ".txt'), [Text.Encoding]::UTF8); " +
                "$s = New-Object System.Speech.Synthesis.SpeechSynthesizer; " +
                "if ($r[1]) { try { $s.SelectVoice($r[1]) } catch { } }; " +
                "$f = New-Object System.Speech.AudioFormat.SpeechAudioFormatInfo 16000, 'Sixteen', 'Mono'; " +
                "$s.SetOutputToWaveFile((Join-Path (Get-Location) $r[0]), $f); " +
                "$s.Speak($r[2]); $s.SetOutputToNull(); Write-Output $s.Voice.Name; $s.Dispose()\"";
        }

        /// <summary>
        /// The sound is ready (any rate, brought to 16 kHz here) or, with samples null, problem
        /// says why not. Called on a pool thread.
        /// </summary>
        public void Complete(float[] samples, int rate, string problem, string stdout)
        {
            float[] pcm = samples == null ? null : Resample(samples, rate, ModLine.Rate);
            lock (_lock)
            {
                _voiceUsed = (stdout ?? "").Trim();
                _samples = pcm;
                _error = pcm == null ? problem ?? "Windows made no sound." : null;
                _step = pcm == null ? SpeechStep.Failed : SpeechStep.Waiting;
            }
        }

        private static float[] Resample(float[] x, int from, int to)
        {
            if (from == to || from <= 0) return x;
            var y = new float[(int)((long)x.Length * to / from)];
            for (int i = 0; i < y.Length; i++)
            {
                double at = (double)i * from / to;
                int k = (int)at;
                float b = k + 1 < x.Length ? x[k + 1] : x[k];
                y[i] = x[k] + (b - x[k]) * (float)(at - k);
            }
            return y;
        }

        /// <summary>
        /// The first line of PowerShell's error output that says something. Redirected, PowerShell may
        /// write its errors as CLIXML; then it is the first error record's text.
        /// </summary>
        public static string FirstError(string stderr)
        {
            if (string.IsNullOrWhiteSpace(stderr)) return "it gave no reason.";
            Match xml = Regex.Match(stderr, "<S S=\"Error\">(.*?)</S>");
            if (xml.Success) stderr = xml.Groups[1].Value.Replace("_x000D_", "").Replace("_x000A_", "\n");
            foreach (string line in stderr.Split('\n'))
            {
                string t = line.Trim();
                if (t.Length == 0 || t.StartsWith("#< CLIXML", StringComparison.Ordinal)) continue;
                return t.Length > 200 ? t.Substring(0, 200) : t;
            }
            return "it gave no reason.";
        }

        /// <summary>
        /// A mono or stereo 16-bit PCM wav as mono samples, -1..1. On anything else it returns null and
        /// problem says what is wrong; otherwise problem is null.
        /// </summary>
        public static float[] ReadWav(byte[] wav, out int rate, out string problem)
        {
            rate = 0;
            problem = null;
            if (wav == null || wav.Length < 12 || Encoding.ASCII.GetString(wav, 0, 4) != "RIFF" || Encoding.ASCII.GetString(wav, 8, 4) != "WAVE")
            {
                problem = "Windows' voice file isn't a wav.";
                return null;
            }
            int count = 0, bits = 0;
            for (int pos = 12; pos + 8 <= wav.Length;)
            {
                string id = Encoding.ASCII.GetString(wav, pos, 4);
                long size = BitConverter.ToUInt32(wav, pos + 4);
                pos += 8;
                if (id == "fmt " && pos + 16 <= wav.Length)
                {
                    count = BitConverter.ToUInt16(wav, pos + 2);
                    rate = BitConverter.ToInt32(wav, pos + 4);
                    bits = BitConverter.ToUInt16(wav, pos + 14);
                }
                else if (id == "data")
                {
                    if (bits != 16 || rate <= 0)
                    {
                        problem = "Windows' voice file isn't 16-bit PCM.";
                        return null;
                    }
                    if (count != 1 && count != 2)
                    {
                        problem = "Windows' voice file has " + count + " channels.";
                        return null;
                    }
                    int frames = (int)(Math.Min(size, wav.Length - pos) / (2 * count));
                    var samples = new float[frames];
                    for (int i = 0; i < frames; i++)
                    {
                        int at = pos + 2 * count * i;
                        samples[i] = count == 1 ? BitConverter.ToInt16(wav, at) / 32768f
                            : (BitConverter.ToInt16(wav, at) + BitConverter.ToInt16(wav, at + 2)) / 65536f;
                    }
                    return samples;
                }
                pos += (int)Math.Min(size + (size & 1), wav.Length);
            }
            problem = "Windows' voice file has no sound in it.";
            return null;
        }
    }
}
