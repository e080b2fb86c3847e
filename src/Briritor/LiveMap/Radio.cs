using System;
using System.Collections.Generic;
using UnityEngine;
using VoiceRadio;

namespace Briritor.LiveMap
{
    // What the radio carries, for the map's messages: who is keyed on the channel the map
    // listens to, and what they said, as pieces of ADPCM in the same shape as the hub's talk
    // answer (HubMapWire.TalkPiece): {"pieces":[[number, base64, talk], ...],
    // "talks":{talk: {"name", "end"}}, "last": number}. A talk is one keying of one speaker; it
    // ends on a silent piece whose talk says "end".
    //
    // It listens through RadioTap's channel events while anyone runs it (the website share
    // as "web", the hub's maps as "hub"), and its runner calls Update each frame.
    internal static class Radio
    {
        // 0.2 s a piece: ten ADPCM frames of 320 samples.
        private const int PieceSamples = 3200;

        // A speaker heard nothing from for this long has let go of the key without saying so.
        private const float QuietSeconds = 3f;

        // At most a minute of pieces waits to be taken; older ones go first.
        private const int MostPieces = 300;

        private sealed class Line
        {
            internal int Channel;
            internal string Name;
            internal string Talk;
            internal float[] Samples = new float[PieceSamples];
            internal int Count;
            internal Adpcm.State State;
            internal float LastHeard;
        }

        private struct Piece
        {
            internal long Number;
            internal string Audio;     // null for the silent piece that ends a talk
            internal string Talk;
        }

        private static readonly HashSet<string> Owners = new HashSet<string>();
        private static readonly Dictionary<string, Line> Lines = new Dictionary<string, Line>();
        private static readonly List<Piece> Pieces = new List<Piece>();
        private static readonly Dictionary<string, string> TalkNames = new Dictionary<string, string>();
        private static readonly HashSet<string> TalksEnded = new HashSet<string>();
        private static readonly List<Line> Gone = new List<Line>();
        private static readonly byte[] Encoded = new byte[Adpcm.EncodedSize(Adpcm.FrameSamples) * (PieceSamples / Adpcm.FrameSamples)];
        /// <summary>
        /// Piece numbers start from the clock, so a new session's pieces still come after the
        /// last session's for a listener that remembers what it heard.
        /// </summary>
        private static long _number;
        private static long _session;
        private static int _talks;
        private static bool _hooked;

        internal static bool Hooked => _hooked;

        // The channel whose talk is kept; 0 means the one this player is tuned to.
        internal static int ListenChannel { get; set; }

        // The channel the map shows.
        internal static int Channel => ListenChannel > 0 ? ListenChannel : RadioTap.Channel;

        // The hub's maps take the radio while one hears it; the website share leaves it to them.
        internal static bool HubOwns { get; set; }

        // Someone is keyed on the channel.
        internal static bool Active
        {
            get
            {
                int channel = Channel;
                foreach (Line line in Lines.Values)
                    if (line.Channel == channel) return true;
                return false;
            }
        }

        // Something heard waits for Take.
        internal static bool Pending => Pieces.Count > 0;

        internal static void Start(string owner)
        {
            Owners.Add(owner ?? "");
            if (_hooked) return;
            _hooked = true;
            if (_session == 0) _number = _session = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            RadioTap.ChannelKeyed += OnKeyed;
            RadioTap.ChannelAudio += OnAudio;
        }

        // The last owner to stop unhooks it, and what was waiting is dropped.
        internal static void Stop(string owner)
        {
            Owners.Remove(owner ?? "");
            if (!_hooked || Owners.Count > 0) return;
            _hooked = false;
            RadioTap.ChannelKeyed -= OnKeyed;
            RadioTap.ChannelAudio -= OnAudio;
            Lines.Clear();
            Pieces.Clear();
            TalkNames.Clear();
            TalksEnded.Clear();
        }

        // Who is keyed on the channel now.
        internal static List<string> OnAir()
        {
            List<string> names = new List<string>();
            int channel = Channel;
            foreach (Line line in Lines.Values)
                if (line.Channel == channel && !names.Contains(line.Name)) names.Add(line.Name);
            return names;
        }

        // Ends the talks of speakers gone quiet without a key-up.
        internal static void Update()
        {
            float now = Time.unscaledTime;
            Gone.Clear();
            foreach (Line line in Lines.Values)
                if (now - line.LastHeard > QuietSeconds) Gone.Add(line);
            foreach (Line line in Gone) End(line);
        }

        // What was heard on the channel since the last Take, as one JSON value, or null.
        internal static string Take()
        {
            if (Pieces.Count == 0) return null;
            JsonOut j = new JsonOut(4096);
            j.Obj().Name("pieces").Arr();
            HashSet<string> talks = new HashSet<string>();
            foreach (Piece piece in Pieces)
            {
                j.Arr().Val(piece.Number).Val(piece.Audio).Val(piece.Talk).EndArr();
                talks.Add(piece.Talk);
            }
            j.EndArr().Name("talks").Obj();
            foreach (string talk in talks)
            {
                TalkNames.TryGetValue(talk, out string name);
                j.Name(talk).Obj().Name("name").Val(name ?? "").Name("end").Val(TalksEnded.Contains(talk)).EndObj();
            }
            j.EndObj().Name("last").Val(Pieces[Pieces.Count - 1].Number).EndObj();
            Pieces.Clear();
            // A finished talk is forgotten once taken; one still going keeps its name.
            foreach (string talk in TalksEnded) TalkNames.Remove(talk);
            TalksEnded.Clear();
            return j.ToString();
        }

        private static string KeyOf(int channel, string speaker) => channel + "\n" + speaker;

        private static void OnKeyed(int channel, string speaker, bool down)
        {
            Lines.TryGetValue(KeyOf(channel, speaker), out Line line);
            if (down) { if (line == null) Open(channel, speaker); }
            else if (line != null) End(line);
        }

        private static void OnAudio(int channel, string speaker, float[] samples, int count)
        {
            // Audio without a key-down (the tap hooked mid-call) opens the line as well.
            if (!Lines.TryGetValue(KeyOf(channel, speaker), out Line line)) line = Open(channel, speaker);
            line.LastHeard = Time.unscaledTime;
            for (int at = 0; at < count; )
            {
                int take = Math.Min(count - at, PieceSamples - line.Count);
                Array.Copy(samples, at, line.Samples, line.Count, take);
                line.Count += take;
                at += take;
                if (line.Count == PieceSamples) Flush(line);
            }
        }

        private static Line Open(int channel, string speaker)
        {
            Line line = new Line { Channel = channel, Name = speaker, Talk = "t" + _session + "-" + ++_talks, LastHeard = Time.unscaledTime };
            Lines[KeyOf(channel, speaker)] = line;
            return line;
        }

        // What the line holds becomes a piece, if its channel is the one listened to.
        private static void Flush(Line line)
        {
            int count = line.Count;
            line.Count = 0;
            if (count == 0 || line.Channel != Channel) return;
            int bytes = 0;
            for (int at = 0; at < count; at += Adpcm.FrameSamples)
                bytes += Adpcm.Encode(line.Samples, at, Math.Min(Adpcm.FrameSamples, count - at), ref line.State, Encoded, bytes);
            Add(line, Convert.ToBase64String(Encoded, 0, bytes));
        }

        private static void End(Line line)
        {
            Lines.Remove(KeyOf(line.Channel, line.Name));
            Flush(line);
            // A talk that said nothing on the channel needs no end.
            if (!TalkNames.ContainsKey(line.Talk)) return;
            Add(line, null);
            TalksEnded.Add(line.Talk);
        }

        private static void Add(Line line, string audio)
        {
            TalkNames[line.Talk] = line.Name;
            Pieces.Add(new Piece { Number = ++_number, Audio = audio, Talk = line.Talk });
            if (Pieces.Count > MostPieces) Pieces.RemoveAt(0);
        }
    }
}
