/*
 * Writes each packet kind into a buffer with Protocol's writers and parses it back with TryParse,
 * checking that the fields return and that short, altered or foreign buffers are refused.
 */
using Xunit;

namespace VoiceRadio.Tests
{
    public class ProtocolTests
    {
        [Fact]
        public void VoicePacketsReadBack()
        {
            var buf = new byte[256];
            byte[] payload = { 9, 8, 7 };
            // Each writer returns the packet length, which TryParse takes as its count.
            int n = Protocol.WriteVoice(buf, Protocol.ModeRadio, 4, Protocol.CodecAdpcm16, Protocol.FlagStart, 0x1234, 77, payload, 3);
            Assert.True(Protocol.TryParse(buf, n, out Protocol.Message m));
            Assert.Equal((Protocol.TypeVoice, Protocol.ModeRadio, (byte)4, (ushort)0x1234, (ushort)77), (m.Type, m.Mode, m.Channel, m.Seq, m.TxId));
            // The payload is found in the same buffer through PayloadOffset and PayloadLength.
            Assert.Equal(payload, buf[m.PayloadOffset..(m.PayloadOffset + m.PayloadLength)]);
            // A voice packet with no payload, a third mode and a foreign header are refused.
            Assert.False(Protocol.TryParse(buf, Protocol.VoiceHeaderSize, out _));
            // Byte 4 holds the mode here.
            buf[4] = 2;
            Assert.False(Protocol.TryParse(buf, n, out _));
            buf[0] = (byte)'X';
            Assert.False(Protocol.TryParse(buf, n, out _));

            n = Protocol.WriteWebVoice(buf, 2, 0, 1, 2, "Dispatch <b>", payload, 3);
            Assert.True(Protocol.TryParse(buf, n, out m));
            Assert.Equal(Protocol.TypeWebVoice, m.Type);
            // The angle brackets are dropped from the sender name.
            Assert.Equal("Dispatch b", m.Name);
            Assert.Equal(3, m.PayloadLength);
            // With no payload, the writer writes nothing and returns 0.
            Assert.Equal(0, Protocol.WriteModVoice(buf, 2, 0, 1, 2, "x", payload, 0));
        }

        [Fact]
        public void HelloPlanNoticeAndOrderReadBack()
        {
            var buf = new byte[1024];
            Assert.True(Protocol.TryParse(buf, Protocol.WriteHello(buf, 3, true, "Ada", "0.6.25"), out Protocol.Message m));
            Assert.Equal(("Ada", "0.6.25", true, (byte)3), (m.Name, m.Version, m.WantReply, m.Channel));

            int n = Protocol.WritePlan(buf, 12, new[] { "Yard", "Main" }, radioOnHub: true, radioChannel: 2);
            Assert.True(Protocol.TryParse(buf, n, out m));
            Assert.Equal(1, m.DetectorChannel);
            // The plan reads back as nine names, with empty strings after the two given.
            Assert.Equal(new[] { "Yard", "Main", "", "", "", "", "", "", "" }, m.Names);

            Assert.True(Protocol.TryParse(buf, Protocol.WriteSwitchNotice(buf, "Ada", "Alder", true, true), out m));
            Assert.Equal((1, "Ada", "Alder", true, true), (m.NoticeKind, m.Name, m.Place, m.Near, m.Reversed));
            Assert.True(Protocol.TryParse(buf, Protocol.WriteCodeNotice(buf, "Ada", "Alder", 2, 1), out m));
            // A switch notice reads back as kind 1, and a code notice as kind 2 with its signal
            // and setting.
            Assert.Equal((2, 2, 1), (m.NoticeKind, m.Signal, m.Setting));

            n = Protocol.WriteOrder(buf, 5, 1, "Ben", "Take the boxcar to Birch", "Ada", "", new[] { "L1" });
            Assert.True(Protocol.TryParse(buf, n, out m));
            Assert.Equal((5, "Ben", "Take the boxcar to Birch", "Ada"), (m.Number, m.Place, m.Text, m.Name));
            Assert.Equal(new[] { "L1" }, m.Locos);
            // A count one byte short of the written length fails to parse.
            Assert.False(Protocol.TryParse(buf, n - 1, out _));
            Assert.True(Protocol.TryParse(buf, Protocol.WriteOrderAck(buf, 5, "Ben"), out m));
            Assert.Equal((Protocol.TypeOrderAck, 5, "Ben"), (m.Type, m.Number, m.Name));
        }
    }
}
