using VoiceRadio.Hub;
using Xunit;

namespace VoiceRadio.Tests
{
    public class HubTests
    {
        [Fact]
        public void TrackerCountsMilesATrainAndADeliveredCar()
        {
            var tracker = new CareerTracker();
            for (int i = 0; i <= 9; i++) tracker.Look(1, true, true, "L1", i * 100.0, 0, double.NaN);
            tracker.SeeCar("c1", "Town", false, true, 10);
            tracker.SeeCar("c1", "Town", true, false, 300);
            tracker.SeeCar("c1", "Town", true, false, 301);

            Assert.Equal(900, tracker.Session.Meters, 6);
            Assert.Equal(1, tracker.Session.Trains);
            Assert.Equal(1, tracker.Session.Cars);
            Assert.Equal(10, tracker.Session.DutySeconds);
            Assert.Contains("\"miles\":0.5592,", tracker.Book.Next(() => "batch-0001").ToJson("0.6"));
        }

        [Fact]
        public void JumpsOtherLocosAndLateOrWrongArrivalsCountNothing()
        {
            var tracker = new CareerTracker();
            tracker.Look(1, true, true, "L1", 0, 0, double.NaN);
            tracker.Look(1, true, true, "L1", 500, 0, double.NaN);   // a jump: no distance, but the fix moves
            tracker.Look(1, true, true, "L1", 600, 0, double.NaN);   // 100 m from the new fix
            tracker.Look(1, true, true, "L2", 700, 0, double.NaN);   // another locomotive starts afresh
            tracker.Look(1, true, false, "L2", 750, 0, double.NaN);  // off duty drops the fix
            tracker.Look(1, true, true, "L2", 800, 0, double.NaN);
            Assert.Equal(100, tracker.Session.Meters, 6);

            tracker.SeeCar("c1", "Town", false, true, 0);
            tracker.SeeCar("c1", "Mill", true, false, 10);           // arrived somewhere else: still watched
            tracker.SeeCar("c2", "Town", false, true, 0);
            tracker.SeeCar("c2", "Town", true, false, 601);          // over ten minutes since seen in the train
            tracker.SeeCar("c3", "Town", true, false, 5);            // never watched
            Assert.Equal(0, tracker.Session.Cars);
            tracker.SeeCar("c1", "Town", true, false, 20);
            Assert.Equal(1, tracker.Session.Cars);
        }
    }
}
