using KeyValue.Runtime;

namespace VoiceRadio
{
    // Wire protocol between clients and the relay. Voice packets carry a 12 byte header followed by the payload.
    //
    // [0] 'R' 'V'      magic
    // [2] version      packets with another version are dropped
    // [3] type
    // [4] mode         0 = yardspeak, a place, 1 = radio
    // [5] channel
    // [6] codec        0 is steam, 1 is adpcm (radio only)
    // [7] flags        bit0 = start, a new transmission
    // [8] seq          per sender, 16 bit, wraps. lets the receiver put packets back in order and know when one is missing
    // [10] txId        one id for the whole transmission
    // [12] payload     voice, uninterpreted, already compressed by whatever the codec is
    internal static class Protocol
    {
        /// <summary>
        /// TryParse drops anything whose first three bytes differ from these, so raising
        /// WireVersion cuts off every peer still on the old value.
        /// </summary>
        public const byte Magic0 = (byte)'R', Magic1 = (byte)'V', WireVersion = 1;
        public const byte TypeHello = 1, TypeVoice = 2, TypeEnd = 3, TypeKeepAlive = 4;
        public const byte TypeModVoice = 5, TypeModEnd = 6;
        public const byte TypeWebVoice = 7, TypeWebEnd = 8;
        public const byte TypePlan = 9;      // the channel plan, detector channel first then the nine names, and whether radio is on the hub
        public const byte TypeNotice = 10;  // a switch or code line notice
        public const byte TypeOrder = 11;   // a written order, to one person, or to everyone nearby with none
        public const byte TypeOrderAck = 12;// someone took it
        public const byte ModeProximity = 0, ModeRadio = 1;
        public const byte CodecSteam = 0, CodecAdpcm16 = 1;
        public const byte FlagStart = 0x01;
        public const int VoiceHeaderSize = 12;
        public const int MaxNameBytes = 48;

        // the name at the start of a mod voice packet tells the receiver who's talking

        // hello is the channel, whether a reply is wanted, then the player name and the mod version
        private static void Header(byte[] buf, byte type)
        {
            buf[0] = Magic0; buf[1] = Magic1; buf[2] = WireVersion; buf[3] = type;
        }

        /// <summary>
        /// Returns 0 and writes nothing when the payload length is negative or header plus payload
        /// won't fit. Seq and txId go low byte first, so seq 0x1234 is written as 0x34, 0x12.
        /// </summary>
        public static int WriteVoice(byte[] buf, byte mode, byte channel, byte codec, byte flags, ushort seq, ushort txId, byte[] payload, int payloadLength)
        {
            if (payloadLength < 0 || VoiceHeaderSize + payloadLength > buf.Length) return 0;
            Header(buf, TypeVoice);
            buf[4] = mode; buf[5] = channel; buf[6] = codec; buf[7] = flags;
            buf[8] = (byte)(seq & 0xFF); buf[9] = (byte)(seq >> 8);
            buf[10] = (byte)(txId & 0xFF); buf[11] = (byte)(txId >> 8);
            System.Buffer.BlockCopy(payload, 0, buf, VoiceHeaderSize, payloadLength);
            return VoiceHeaderSize + payloadLength;
        }

        public static int WriteEnd(byte[] buf, byte mode, byte channel, ushort seq, ushort txId)
            => WriteControl(buf, TypeEnd, mode, channel, seq, txId);

        // mod voice is always radio and adpcm, with the sender's name ahead of the payload
        public static int WriteModVoice(byte[] buf, byte channel, byte flags, ushort seq, ushort txId, string name, byte[] payload, int payloadLength)
        {
            // The check reserves one length byte plus a full 48-byte name whatever the real name
            // length. An empty payload is refused because TryParse rejects a mod voice packet with
            // nothing after the name.
            if (payloadLength <= 0 || (VoiceHeaderSize + 1 + MaxNameBytes + payloadLength) > buf.Length) return 0;
            // WriteControl zeroes codec and flags, so both are set again after it.
            WriteControl(buf, TypeModVoice, ModeRadio, channel, seq, txId);
            buf[6] = CodecAdpcm16;
            buf[7] = flags;
            int pos = VoiceHeaderSize;
            pos = WriteShortString(buf, pos, name ?? "", MaxNameBytes);
            System.Buffer.BlockCopy(payload, 0, buf, pos, payloadLength);
            return pos + payloadLength;
        }

        public static int WriteModEnd(byte[] buf, byte channel, ushort seq, ushort txId)
            => WriteControl(buf, TypeModEnd, ModeRadio, channel, seq, txId);

        // same layout as mod voice, only the type differs
        public static int WriteWebVoice(byte[] buf, byte channel, byte flags, ushort seq, ushort txId, string name, byte[] payload, int payloadLength)
        {
            // When WriteModVoice returns 0 the buffer is untouched, so the type byte is only
            // patched on success.
            int n = WriteModVoice(buf, channel, flags, seq, txId, name, payload, payloadLength);
            if (n > 0) buf[3] = TypeWebVoice;
            return n;
        }

        public static int WriteWebEnd(byte[] buf, byte channel, ushort seq, ushort txId)
            => WriteControl(buf, TypeWebEnd, ModeRadio, channel, seq, txId);

        // header only, no payload
        public static int WriteKeepAlive(byte[] buf, byte mode, byte channel, ushort seq, ushort txId)
            => WriteControl(buf, TypeKeepAlive, mode, channel, seq, txId);

        /// <summary>
        /// Needs a buffer of at least 12 bytes. Codec and flags are always 0 here.
        /// </summary>
        private static int WriteControl(byte[] buf, byte type, byte mode, byte channel, ushort seq, ushort txId)
        {
            Header(buf, type);
            buf[4] = mode; buf[5] = channel; buf[6] = 0; buf[7] = 0;
            buf[8] = (byte)(seq & 0xFF); buf[9] = (byte)(seq >> 8);
            buf[10] = (byte)(txId & 0xFF); buf[11] = (byte)(txId >> 8);
            return VoiceHeaderSize;
        }

        /// <summary>
        /// At most 6 + 1 + 48 + 1 + 16 = 72 bytes, and the buffer must hold that.
        /// </summary>
        public static int WriteHello(byte[] buf, byte channel, bool wantReply, string name, string version)
        {
            Header(buf, TypeHello);
            buf[4] = channel; buf[5] = (byte)(wantReply ? 1 : 0);
            int pos = 6;
            pos = WriteShortString(buf, pos, name ?? "", MaxNameBytes);
            pos = WriteShortString(buf, pos, version ?? "", 16);
            return pos;
        }

        // byte 4 is the detector channel, byte 5 the hub flags, byte 6 the count, then the nine channel names in order
        public static int WritePlan(byte[] buf, int detectorChannel, System.Collections.Generic.IList<string> names,
            bool radioOnHub = false, int radioChannel = 0, bool talkOnHub = false)
        {
            Header(buf, TypePlan);
            // A detector channel outside 1..9 is written as 1, the same fallback TryParse uses. In
            // the flag byte, radio on with talk and channel 3 gives 1 | 2 | 0x30 = 0x33. With
            // radio off the whole byte is 0 and talk and channel are dropped.
            buf[4] = (byte)((detectorChannel >= 1 && detectorChannel <= ChannelPlan.Channels) ? detectorChannel : 1);
            // bit 0 is the radio flag, bit 1 is whether talk goes over the hub too, bits 4 and up are the radio channel
            buf[5] = (byte)((radioOnHub ? 1 : 0) | (radioOnHub && talkOnHub ? 2 : 0)
                | (radioOnHub && radioChannel >= 1 && radioChannel <= ChannelPlan.Channels ? radioChannel << 4 : 0));
            // The count is always nine, with blank names sent as zero-length strings. The largest
            // plan is 7 + 9 * 49 = 448 bytes.
            buf[6] = ChannelPlan.Channels;
            int pos = 7;
            for (int n = 1; n <= ChannelPlan.Channels; n++)
                pos = WriteShortString(buf, pos, ChannelPlan.CleanName(ChannelPlan.Name(names, n)), MaxNameBytes);
            return pos;
        }

        // switchover notice. who threw it, near is whether they were close by, reversed is the new state
        public static int WriteSwitchNotice(byte[] buf, string who, string place, bool near, bool reversed)
        {
            Header(buf, TypeNotice);
            // Kind 1 is a switchover. Bit 0 of the next byte is reversed, bit 1 is near.
            buf[4] = 1;
            buf[5] = (byte)((reversed ? 1 : 0) | (near ? 2 : 0));
            int pos = 6;
            pos = WriteShortString(buf, pos, who ?? "", MaxNameBytes);
            pos = WriteShortString(buf, pos, place ?? "", MaxNameBytes);
            return pos;
        }

        // same for the code line. setting is which way a beacon was set, 0 or 1, or -1 when unknown
        public static int WriteCodeNotice(byte[] buf, string who, string place, int signal, int setting)
        {
            Header(buf, TypeNotice);
            buf[4] = 2;
            // A signal outside 0..2 is sent as 3, which the reader turns back into -1. Bit 2 means
            // the setting is known and bit 3 that it is 1, so signal 1 with setting 1 gives 1 | 4
            // | 8 = 13.
            buf[5] = (byte)(((signal >= 0 && signal <= 2) ? signal : 3) | (setting >= 0 ? 4 : 0) | (setting == 1 ? 8 : 0));
            int pos = 6;
            pos = WriteShortString(buf, pos, who ?? "", MaxNameBytes);
            pos = WriteShortString(buf, pos, place ?? "", MaxNameBytes);
            return pos;
        }

        /// <summary>
        /// State must be 1..3 and at most four locos are sent, or the reader drops the order.
        /// Number keeps only its low 16 bits, so 65537 reads back as 1, and a number that wraps to
        /// 0 is rejected. The largest order is 8 + 49 + 251 + 49 + 49 + 4 * 65 = 666 bytes.
        /// </summary>
        public static int WriteOrder(byte[] buf, int number, byte state, string to, string text, string by, string ackBy, System.Collections.Generic.IList<string> locos)
        {
            Header(buf, TypeOrder);
            int count = locos == null ? 0 : System.Math.Min(Orders.MostLocos, locos.Count);
            buf[4] = state;
            buf[5] = (byte)(number & 0xFF); buf[6] = (byte)((number >> 8) & 0xFF);
            buf[7] = (byte)count;
            int pos = 8;
            pos = WriteShortString(buf, pos, to ?? "", MaxNameBytes);
            // 250 bytes at most, a longer text is cut off here rather than throw
            pos = WriteShortString(buf, pos, text ?? "", Orders.MaxTextBytes);
            pos = WriteShortString(buf, pos, by ?? "", MaxNameBytes);
            pos = WriteShortString(buf, pos, ackBy ?? "", MaxNameBytes);
            for (int n = 0; n < count; n++) pos = WriteShortString(buf, pos, locos[n] ?? "", 64);
            return pos;
        }

        public static int WriteOrderAck(byte[] buf, int number, string by)
        {
            Header(buf, TypeOrderAck);
            // Same 16-bit number, low byte first, so it has to match the order's wrapped number.
            buf[4] = (byte)(number & 0xFF); buf[5] = (byte)((number >> 8) & 0xFF);
            return WriteShortString(buf, 6, by ?? "", MaxNameBytes);
        }

        private static int WriteShortString(byte[] buf, int pos, string s, int maxBytes)
        {
            // One length byte and then UTF-8, so maxBytes must stay at or under 255. With "é" (C3
            // A9) and a limit of 1, byte 1 is a continuation byte, so n drops to 0 and an empty
            // string is written.
            var bytes = System.Text.Encoding.UTF8.GetBytes(s);
            // never cut a character in half, the reader decodes what it gets
            int n = System.Math.Min(bytes.Length, maxBytes);
            while (n > 0 && n < bytes.Length && (bytes[n] & 0xC0) == 0x80) n--;
            buf[pos++] = (byte)n;
            System.Buffer.BlockCopy(bytes, 0, buf, pos, n);
            return pos + n;
        }

        /// <summary>
        /// False when the length byte is missing or the string runs past len, and s is then empty.
        /// </summary>
        private static bool ReadShortString(byte[] buf, int len, ref int pos, out string s)
        {
            s = "";
            if (pos >= len) return false;
            var n = buf[pos++];
            if (pos + n > len) return false;
            s = System.Text.Encoding.UTF8.GetString(buf, pos, n);
            pos += n;
            return true;
        }

        /// <summary>
        /// One shape for every packet type. Fields a type doesn't use stay at their defaults.
        /// </summary>
        public struct Message
        {
            public byte Type, Mode, Channel, Codec, Flags;
            public ushort Seq, TxId;
            // where the payload starts in the original buffer, and how long it is
            public int PayloadOffset, PayloadLength;
            public string Name, Version;
            // hello only, the sender asks for a reply
            public bool WantReply;
            // plan only, nine names in order, some blank
            public string[] Names;
            // plan only, the channel the detector listens on
            public int DetectorChannel;
            // notice and order, the place, or empty
            public string Place;
            public bool Near, Reversed;
            // notice only, 1 switchover, 2 code. Signal is 0/1/2 or -1, Setting is where a set beacon was (0/1), -1 when unknown
            public byte NoticeKind;
            public int Signal, Setting;
            // order and order ack
            public int Number;
            public string Text, AckBy;
            public string[] Locos;
        }

        /// <summary>
        /// len is the count of valid bytes and may be less than buf.Length. On false, m can still
        /// be partly filled and should not be used.
        /// </summary>
        public static bool TryParse(byte[] buf, int len, out Message m)
        {
            m = default;
            if (buf == null || len < 4) return false;
            if (buf[0] != Magic0 || buf[1] != Magic1 || buf[2] != WireVersion) return false;
            m.Type = buf[3];
            switch (m.Type)
            {
                case TypeVoice:
                case TypeEnd:
                case TypeKeepAlive:
                {
                    if (len < VoiceHeaderSize) return false;
                    m.Mode = buf[4]; m.Channel = buf[5];
                    m.Codec = buf[6]; m.Flags = buf[7];
                    m.Seq = (ushort)(buf[8] | (buf[9] << 8));
                    m.TxId = (ushort)(buf[10] | (buf[11] << 8));
                    m.PayloadOffset = VoiceHeaderSize;
                    // End and keep-alive may have an empty payload, but a voice packet needs at
                    // least one byte.
                    m.PayloadLength = len - VoiceHeaderSize;
                    // two modes, yardspeak (0) and radio (1)
                    if (m.Mode > ModeRadio) return false;
                    if (m.Type == TypeVoice && m.PayloadLength <= 0) return false;
                    return true;
                }
                case TypeModVoice:
                case TypeModEnd:
                case TypeWebVoice:
                case TypeWebEnd:
                {
                    if (len < VoiceHeaderSize) return false;
                    m.Mode = buf[4]; m.Channel = buf[5];
                    m.Codec = buf[6]; m.Flags = buf[7];
                    m.Seq = (ushort)(buf[8] | (buf[9] << 8));
                    m.TxId = (ushort)(buf[10] | (buf[11] << 8));
                    if (m.Mode != ModeRadio) return false;
                    // End packets carry no name, so parsing stops before the name is read.
                    if (m.Type == TypeModEnd || m.Type == TypeWebEnd) return true;
                    int pos = VoiceHeaderSize;
                    // Any codec but adpcm is refused, matching the writer, which always sets it.
                    if (m.Codec != CodecAdpcm16 || !ReadShortString(buf, len, ref pos, out string name)) return false;
                    m.Name = CleanName(name);
                    m.PayloadOffset = pos;
                    m.PayloadLength = len - pos;
                    return m.PayloadLength > 0;
                }
                case TypePlan:
                {
                    if (len < 7) return false;
                    m.DetectorChannel = (buf[4] >= 1 && buf[4] <= ChannelPlan.Channels) ? buf[4] : 1;
                    m.Flags = buf[5];
                    int n = buf[6];
                    // More than nine names is refused. Fewer fills the rest with empty names.
                    if (n > ChannelPlan.Channels) return false;
                    var names = new string[ChannelPlan.Channels];
                    int pos = 7;
                    for (int i = 0; i < ChannelPlan.Channels; i++)
                    {
                        string t = "";
                        if (i < n && !ReadShortString(buf, len, ref pos, out t)) return false;
                        names[i] = ChannelPlan.CleanName(t);
                    }
                    m.Names = names;
                    return true;
                }
                case TypeNotice:
                {
                    // Eight bytes is the smallest notice: the six fixed bytes plus two empty
                    // strings.
                    if (len < 8 || (buf[4] != 1 && buf[4] != 2)) return false;
                    m.NoticeKind = buf[4];
                    m.Flags = buf[5];
                    if (buf[4] == 1)
                    {
                        m.Reversed = (buf[5] & 1) != 0;
                        m.Near = (buf[5] & 2) != 0;
                        m.Signal = m.Setting = -1;
                    }
                    else
                    {
                        int s = buf[5] & 3;
                        m.Signal = (s == 3) ? -1 : s;
                        m.Setting = (buf[5] & 4) != 0 ? ((buf[5] & 8) != 0 ? 1 : 0) : -1;
                        // reversed follows the beacon setting for a code notice
                        m.Reversed = m.Setting == 1;
                    }
                    int pos = 6;
                    if (!ReadShortString(buf, len, ref pos, out string who)
                        || !ReadShortString(buf, len, ref pos, out string place)) return false;
                    m.Name = CleanName(who);
                    m.Place = CleanName(place);
                    return m.Name.Length > 0;
                }
                case TypeOrder:
                {
                    // Twelve bytes is the smallest order: eight fixed bytes plus four length
                    // bytes. The state is kept in Flags and the addressee lands in Place.
                    if (len < VoiceHeaderSize || buf[4] < Orders.Active || buf[4] > Orders.Cancelled || buf[7] > Orders.MostLocos) return false;
                    m.Flags = buf[4];
                    m.Number = buf[5] | (buf[6] << 8);
                    int count = buf[7];
                    int pos = 8;
                    if (!ReadShortString(buf, len, ref pos, out string place) || !ReadShortString(buf, len, ref pos, out string text)
                        || !ReadShortString(buf, len, ref pos, out string who) || !ReadShortString(buf, len, ref pos, out string ackWho)) return false;
                    var locos = new string[count];
                    for (int i = 0; i < count; i++)
                        if (!ReadShortString(buf, len, ref pos, out locos[i])) return false;
                    m.Place = CleanName(place);
                    m.Text = Orders.CleanText(text, 240);
                    m.Name = CleanName(who);
                    m.AckBy = CleanName(ackWho);
                    m.Locos = locos;
                    // Number 0 is never a valid order.
                    return m.Number > 0;
                }
                case TypeOrderAck:
                {
                    if (len < 7) return false;
                    m.Number = buf[4] | (buf[5] << 8);
                    int pos = 6;
                    if (!ReadShortString(buf, len, ref pos, out string who)) return false;
                    m.Name = CleanName(who);
                    return m.Number > 0;
                }
                case TypeHello:
                {
                    if (len < 7) return false;
                    // The channel is taken as sent, with no range check.
                    m.Channel = buf[4];
                    m.WantReply = (buf[5] & 1) != 0;
                    int pos = 6;
                    if (!ReadShortString(buf, len, ref pos, out string name)) return false;
                    // The version is optional. A hello that ends after the name still parses, with
                    // an empty Version.
                    ReadShortString(buf, len, ref pos, out string version);
                    m.Name = CleanName(name);
                    m.Version = CleanName(version);
                    return true;
                }
                default:
                    return false;
            }
        }

        // remove any angle brackets, so a name isn't read as markup, and any
        // control characters, which include ESC and ANSI escapes
        public static string CleanName(string s)
        {
            // Null and empty both give an empty string. At most 32 UTF-16 units survive the
            // filter, and trimming comes after the cap, so the result can be shorter than 32.
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new System.Text.StringBuilder(s.Length);
            foreach (char c in s)
            {
                if (char.IsControl(c) || c == '<' || c == '>') continue;
                sb.Append(c);
                if (sb.Length >= 32) break;
            }
            // a character cut off at the cap loses its other half, write it off with it
            if (sb.Length > 0 && char.IsHighSurrogate(sb[sb.Length - 1])) sb.Length--;
            return sb.ToString().Trim();
        }
    }
}
