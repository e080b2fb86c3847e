/*
 * Feeds one compact track message to MapModel.ReadTrack and checks what lands in MapTrack. It
 * covers coordinates divided by the scale, grade, length, shared nodes and bounds, and switch legs
 * along with a malformed switch kept as null. It also covers delta-coded block lines and a town's
 * radius.
 */
using Briritor.LiveMap;
using Xunit;

namespace VoiceRadio.Tests
{
    public class MapModelTests
    {
        [Fact]
        public void TrackMessageReadsIntoTheModel()
        {
            // Two straight segments meeting at (1000,0) shipped at scale 10, a switch there with
            // offset legs, a malformed switch keeping its slot, a delta-coded block and a town.
            const string json = @"{""name"":""Test Road"",""version"":3,""scale"":10,
              ""seg"":[[0,0,300,0,700,0,1000,0,0,0,0,25,5],[1000,0,1300,0,1700,0,2000,0,0,0,0]],
              ""sw"":[[1000,0,1,0,1,[100,0,200,0],[100,10]],[1]],
              ""blk"":[[""B1"",[[10,20,5,-3]]]],
              ""towns"":[[""Alpha"",500,0,300]]}";
            var model = new MapModel();
            model.ReadTrack(json);
            MapTrack t = model.Track;

            Assert.Equal("Test Road", t.Name);
            Assert.Equal(2, t.Segments.Count);
            // At scale 10 the end at x 1000 becomes 100.
            Assert.Equal(100, t.Segments[0].Bx);
            Assert.Equal(0.5, t.Segments[0].Grade);
            Assert.Equal(100, t.Segments[0].Length, 6);
            // The shared end is one node listing both segments.
            Assert.Equal(new[] { 0, 1 }, t.Nodes[t.Segments[0].KeyB]);
            // The far end at x 2000 divides to 200, giving bounds 0, 0 to 200, 0.
            Assert.Equal(new double[] { 0, 0, 200, 0 }, t.Bounds);

            Assert.Equal(2, t.Switches.Count);
            // The malformed switch [1] stays in its slot as null, so later switch indexes keep
            // their places.
            Assert.Null(t.Switches[1]);
            MapSwitch s = t.Switches[0];
            Assert.True(s.Ctc);
            // The switch point (1000, 0) scales to (100, 0). Its normal leg offsets [100, 0, 200,
            // 0] scale to +10 and +20, giving 110 and 120. The reverse offset [100, 10] gives
            // (110, 1).
            Assert.Equal(new double[] { 100, 0, 110, 0, 120, 0 }, s.Normal);
            Assert.Equal(new double[] { 100, 0, 110, 1 }, s.Reverse);
            Assert.Same(t.Segments[1], s.ReverseTrack);

            // The first point (10, 20) scales to (1, 2); the next is the delta (5, −3) added to
            // it, (15, 17), which scales to (1.5, 1.7).
            Assert.Equal(new double[] { 1, 2, 1.5, 1.7 }, t.Blocks[0].Lines[0], new Tol());
            // The town radius of 300 scales to 30.
            Assert.Equal(30, t.Towns[0].Radius);
        }

        /// <summary>
        /// Compares doubles within 1e-9. The hash is constant so that values counted as equal
        /// always hash alike.
        /// </summary>
        private sealed class Tol : System.Collections.Generic.IEqualityComparer<double>
        {
            public bool Equals(double a, double b) => System.Math.Abs(a - b) < 1e-9;
            public int GetHashCode(double x) => 0;
        }
    }
}
