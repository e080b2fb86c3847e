/*
 * Checks SpeechLine's WAV reader on built files, and runs WindowsSpeech against a shell script put
 * in place of PowerShell so the speech path runs without a speech engine. The script part needs a
 * Unix shell.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace VoiceRadio.Tests
{
    public class SpeechLineTests
    {
        /// <summary>
        /// Builds a PCM WAV with a 44-byte header: the RIFF size is 36 plus the data bytes, then a
        /// 16-byte fmt chunk with format 1 and the data chunk. Samples are written as 16-bit shorts
        /// whatever bits says.
        /// </summary>
        private static byte[] Wav(short channels, int rate, short bits, short[] data)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + data.Length * 2); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            w.Write(16); w.Write((short)1); w.Write(channels); w.Write(rate); w.Write(rate * channels * bits / 8);
            w.Write((short)(channels * bits / 8)); w.Write(bits);
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(data.Length * 2);
            foreach (short s in data) w.Write(s);
            return ms.ToArray();
        }

        [Fact]
        public void ReadWavMixesStereoToMono()
        {
            float[] mono = SpeechLine.ReadWav(Wav(2, 22050, 16, new short[] { 1000, 3000, -32768, -32768 }), out int rate, out string problem);
            Assert.Null(problem);
            Assert.Equal(22050, rate);
            // Each frame's two channels are summed and divided by 65536: 1000 + 3000 gives
            // 4000/65536, and two -32768 give exactly -1.
            Assert.Equal(new[] { 4000 / 65536f, -1f }, mono);
        }

        [Fact]
        public void ReadWavTellsWhatIsWrong()
        {
            Assert.Null(SpeechLine.ReadWav(Wav(1, 16000, 8, new short[] { 1 }), out _, out string eightBit));
            Assert.Contains("16-bit", eightBit);
            Assert.Null(SpeechLine.ReadWav(Encoding.ASCII.GetBytes("<html>nope</html>"), out _, out string notWav));
            Assert.NotNull(notWav);
        }

        // WindowsSpeech runs whatever stands for PowerShell with SpeechLine's arguments; the
        // test's own script copies a prepared wav to the name the request file gives, or fails.
        private static SpeechLine Run(string script)
        {
            string dir = Directory.CreateTempSubdirectory("vr-speech").FullName;
            File.WriteAllBytes(Path.Combine(dir, "said.wav"), Wav(1, 8000, 16, new short[] { 0, 16384, -16384, 0 }));
            string shell = Path.Combine(dir, "powershell");
            // The script finds the request file name among its arguments by pattern and keeps it
            // in req for the test's own lines.
            File.WriteAllText(shell, "#!/bin/sh\nreq=$(echo \"$@\" | grep -o 'voiceradio-speech-[0-9a-f]*.txt')\n" + script.Replace("DIR", dir) + "\n");
            File.SetUnixFileMode(shell, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            WindowsSpeech.PowerShell = shell;
            var line = new SpeechLine(3, "Dispatch", "Hello", "");
            WindowsSpeech.Make(line);
            Directory.Delete(dir, true);
            return line;
        }

        [Fact]
        public void SpeechRunGivesSamplesOrItsError()
        {
            // The first line of the request file names the output wav, and what the script prints
            // on stdout is taken as the voice used.
            SpeechLine said = Run("cp DIR/said.wav \"$(head -n 1 \"$req\")\" && echo Test Voice");
            Assert.Equal(SpeechStep.Waiting, said.Step);
            // The four samples written at 8000 Hz come back as eight.
            Assert.Equal(8, said.Samples.Length);
            Assert.Equal("Test Voice", said.VoiceUsed);

            SpeechLine failed = Run("echo 'No voice here' >&2; exit 1");
            Assert.Equal(SpeechStep.Failed, failed.Step);
            Assert.Null(failed.Samples);
            // The script's standard error text is appended to the fixed failure message.
            Assert.Equal("Windows' text-to-speech failed: No voice here", failed.Error);
        }
    }
}
