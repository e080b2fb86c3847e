/*
 * Checks the JSON bodies sent to the hub and the small readers beside them. These cover push and
 * control bodies, finding a key in pasted text, comparing save names, reading a switch code,
 * taking new talk pieces and the retry backoff.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using VoiceRadio.Hub;
using Xunit;

namespace VoiceRadio.Tests
{
    public class HubMapWireTests
    {
        [Fact]
        public void PushAndControlBodiesAreJsonTheHubReads()
        {
            // The quotes in the save name must survive escaping. The state string is embedded as
            // an object, the version gets the railcom- prefix, and a push carries no control.
            JObject push = JObject.Parse(HubMapWire.Body("My \"save\"", "0.6", state: "{\"t\":1}", offline: true, talk: false));
            Assert.Equal("My \"save\"", (string)push["save"]);
            Assert.Equal("railcom-0.6", (string)push["version"]);
            Assert.True((bool)push["offline"]);
            Assert.False((bool)push["talk"]);
            Assert.Equal(1, (int)push["state"]["t"]);
            Assert.Null(push["control"]);

            var done = new List<HubMapWire.Done> { new HubMapWire.Done { Id = 7, Ok = false, Reason = "not host" } };
            var acks = new List<KeyValuePair<int, string>> { new KeyValuePair<int, string>(3, "Ann") };
            // A failed done entry keeps its reason but has no "at".
            JObject control = JObject.Parse(HubMapWire.ControlBody("s", "0.6", true, 12, done, talk: true, heard: 40, acks: acks));
            Assert.Equal(12, (long)control["after"]);
            Assert.Equal(40, (long)control["heard"]);
            Assert.Equal("not host", (string)control["done"][0]["reason"]);
            Assert.Null(control["done"][0]["at"]);
            Assert.Equal("Ann", (string)control["acks"][0]["by"]);
        }

        [Fact]
        public void KeysSavesAndCodes()
        {
            string key = "rhm_" + new string('a', 32);
            // The key is found inside surrounding text, while the same key with one more character
            // (33 after the prefix) is not taken as a key.
            Assert.Equal(key, HubMapWire.FindKey("paste: " + key + " thanks"));
            Assert.Null(HubMapWire.FindKey(key + "b"));
            // Save names match regardless of case, but two null names never match.
            Assert.True(HubMapWire.SameSave("My Road", "my road"));
            Assert.False(HubMapWire.SameSave("My Road", "My Road 2"));
            Assert.False(HubMapWire.SameSave(null, null));
            // "left" with no switch word reads as signal 2 and switch −1; an unknown switch word
            // or no words at all are refused.
            Assert.True(HubMapWire.ReadCode("left", null, out int signal, out int sw) && signal == 2 && sw == -1);
            Assert.False(HubMapWire.ReadCode("left", "sideways", out _, out _));
            Assert.False(HubMapWire.ReadCode(null, null, out _, out _));
        }

        [Fact]
        public void TalkTakesNewPiecesOfKnownTalksOnce()
        {
            var talks = new Dictionary<string, HubMapWire.TalkAbout>
            {
                ["a"] = new HubMapWire.TalkAbout { Name = "Dispatch" },
                ["b"] = new HubMapWire.TalkAbout { Name = "Dispatch", End = true },
            };
            var pieces = new List<HubMapWire.TalkPiece>
            {
                new HubMapWire.TalkPiece { Number = 4, Audio = "old", Talk = "a" },
                new HubMapWire.TalkPiece { Number = 5, Audio = "x", Talk = "a" },
                new HubMapWire.TalkPiece { Number = 6, Audio = "y", Talk = "unknown" },
                new HubMapWire.TalkPiece { Number = 7, Talk = "b" },
            };
            var play = new List<HubMapWire.TalkPiece>();
            var ended = new List<string>();
            // After 4 and up to 7, piece 4 is skipped as old, 5 is played, 6 belongs to an unknown
            // talk, and 7 has no audio but ends talk b; the call returns 7.
            Assert.Equal(7, HubMapWire.TakeTalk(4, 7, pieces, talks, play, ended));
            Assert.Equal(new[] { "x" }, play.ConvertAll(p => p.Audio));
            Assert.Equal(new[] { "b" }, ended);
            // Not subscribed: nothing taken, and the outputs are cleared.
            Assert.Equal(7, HubMapWire.TakeTalk(-1, 7, pieces, talks, play, ended));
            Assert.Empty(play);
            Assert.Empty(ended);
            // No wait at zero failures, 30 at nine.
            Assert.Equal(0f, HubMapWire.Backoff(0));
            Assert.Equal(30f, HubMapWire.Backoff(9));
        }
    }
}
