/*
 * Pushes a ramp into StreamPlayer at volume 2 and reads it back across two pushes.
 */
using Xunit;

namespace VoiceRadio.Tests
{
    public class StreamPlayerTests
    {
        [Fact]
        public void GivesBackPushedSamplesInOrderWithGain()
        {
            var player = new StreamPlayer(null, "Radio test", false);
            var pcm = new float[1000];
            for (int i = 0; i < pcm.Length; i++) pcm[i] = i / 4000f;
            player.Push(pcm, 1000, 0f);
            player.SetVolume(2f);
            var heard = new float[600];
            player.Read(heard);
            Assert.Equal(new float[600], heard);    // still gathering the first 0.1 s
            player.Push(pcm, 1000, 0.05f);
            player.Read(heard);
            Assert.Equal(0.25f, heard[500]);
            player.Read(heard);
            // Indices 300 and 399 are samples 900 and 999 doubled, 0.225 and 0.24975 times 2;
            // index 400 starts the second push at 0.
            Assert.Equal(new[] { 0.45f, 0.4995f, 0f, 0.0005f }, new[] { heard[300], heard[399], heard[400], heard[401] });
            Assert.Equal(1f, player.Source.volume);
            player.Destroy();
        }
    }
}
