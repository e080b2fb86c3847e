using System;
using System.IO;
using System.Text;
using Xunit;

namespace VoiceRadio.Tests
{
    public class SpeechLineTests
    {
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
    }
}
