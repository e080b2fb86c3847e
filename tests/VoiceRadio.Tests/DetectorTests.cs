/*
 * Tests detectors that watch passing trains. A new detector is named after a town or place near
 * it. A train is reported once it has fully passed, and the report is turned into recorded word
 * clips and text. A detector can also take its name from the mileposts of a loaded world.
 */
using System.Collections.Generic;
using Briritor.LiveMap;
using StandIn;
using Xunit;

namespace VoiceRadio.Tests
{
    /// <summary>
    /// xUnit runs tests in the same collection one at a time, which keeps the shared live-map state
    /// from being touched by two tests at once.
    /// </summary>
    [Collection("Live map")]
    public class DetectorTests
    {
        [Fact]
        public void ADetectorIsNamedForTheTownOrPlaceNearIt()
        {
            var towns = new[] { new MapTown { Name = "Elm", X = 0, Z = 0, Radius = 100 } };
            var places = new[] { new MapPlace { Name = "Mill", X = 5000, Z = 0 } };
            var taken = new List<DetectorPoint> { new DetectorPoint { Name = "elm" } };
            // (10, 0) is inside Elm's radius of 100, and "elm" is already taken, so the name gets
            // a number; the match ignores case.
            Assert.Equal("Elm 2", DetectorPlacing.NameFor(10, 0, towns, places, taken));
            // (5100, 0) is 100 from Mill and outside Elm's radius, and Mill is free, so it is used
            // as is.
            Assert.Equal("Mill", DetectorPlacing.NameFor(5100, 0, towns, places, taken));
            // Far from both, the fallback name is numbered after the one detector already taken.
            Assert.Equal("Detector 2", DetectorPlacing.NameFor(20000, 0, towns, places, taken));
        }

        [Fact]
        public void APassingTrainWithAHotBoxIsCalledOutInRecordedWords()
        {
            var detectors = new List<DetectorPoint> { new DetectorPoint { Name = "Elm", X = 0, Z = 0, Milepost = 12.3 } };
            var speed = new Dictionary<int, double> { [1] = 20 };
            var hot = new DetectorCar { Id = 1, Train = 1, Axles = 4, Length = 15, Hotbox = true, Name = "GATX 1", Fx = -5, Rx = 10 };
            var cold = new DetectorCar { Id = 2, Train = 1, Axles = 4, Length = 15, Name = "GATX 2", Fx = -5, Rx = 10 };
            var watch = new DetectorWatch();
            Assert.Empty(watch.Update(0, detectors, new[] { hot }, speed));
            hot.Fx = 12; hot.Rx = 27;
            Assert.Empty(watch.Update(1, detectors, new[] { hot, cold }, speed));
            // Clear of the detector for more than three seconds: the train has passed.
            DetectorReport report = Assert.Single(watch.Update(5, detectors, new DetectorCar[0], speed));
            // Two cars of 4 axles give 8, though the hot car was seen in both updates.
            Assert.Equal(8, report.Axles);
            // Only the car flagged Hotbox yields a defect.
            Assert.Equal(DefectKind.HotBox, Assert.Single(report.Defects).Kind);

            List<string> words = DetectorVoice.Fit("Test Railroad", report);
            // The spoken form opens with the alarm_tone clip and names the defect with the hotbox
            // clip.
            Assert.Equal("alarm_tone", words[0]);
            Assert.Contains("hotbox", words);
            Assert.True(DetectorVoice.Seconds(words) > 0);
            Assert.Contains("Hot box", DetectorWatch.Words("Test Railroad", report));
        }

        [Fact]
        public void ADetectorBetweenMilepostsReadsItsMileFromThem()
        {
            // The snapshot and milepost state are forgotten before and after, so this world does
            // not carry into other tests.
            Snapshot.Forget();
            DetectorMileposts.Forget();
            // stubs/world.json has mile 0.0 near (5, 0) and 0.5 near (805, 0) along one track.
            World.Load(WebShareTests.WorldFile(), "Ada");
            try
            {
                var point = new DetectorPoint { X = 550, Z = 0 };
                Assert.True(DetectorMileposts.Name(point, DetectorMileposts.Track(), new DetectorPoint[0], true));
                // (550, 0) lies between mile 0.0 at x 5 and 0.5 at x 805: (550 − 5) / 800 × 0.5 ≈
                // 0.34, shown as MP 0.3.
                Assert.Equal("MP 0.3", point.Name);
                // Another at the same mile is told apart by its track.
                var beside = new DetectorPoint { X = 552, Z = 3 };
                Assert.True(DetectorMileposts.Name(beside, DetectorMileposts.Track(), new[] { point }, false));
                // Since a detector already holds MP 0.3, the second one's name adds its track
                // number.
                Assert.Equal("MP 0.3 track 2", beside.Name);
            }
            finally
            {
                World.Unload();
                Frames.Step();
                Snapshot.Forget();
                DetectorMileposts.Forget();
            }
        }
    }
}
