/*
 * Tests CareerBook, which closes a stretch of counted work into a batch waiting to be sent. It
 * checks a save and load round trip that skips malformed lines. It also checks the rules for an
 * empty stretch, the cap on waiting batches and the order in which they leave.
 */
using VoiceRadio.Hub;
using Xunit;

namespace VoiceRadio.Tests
{
    public class CareerTests
    {
        [Fact]
        public void BookSavesAndLoadsBack()
        {
            var book = new CareerBook();
            // 3218.688 m is exactly 2 miles (2 × 1609.344), which the batch JSON must show as
            // "miles":2.
            book.Counting.Meters = 3218.688;
            book.Counting.Cars = 2;
            book.CountingSeconds = 90;
            int n = 0;
            book.Close(() => "batch-000" + (++n));
            book.Counting.DutySeconds = 12.5;
            book.CountingSeconds = 12.5;

            // The appended batch line with a bad id and the torn line must both be dropped on
            // load, leaving the one real batch.
            CareerBook back = CareerBook.Load(book.Save() + "b,bad id,1,1,1,1,1,1\nc,torn");
            Assert.Single(back.Waiting);
            Assert.Equal("batch-0001", back.Waiting[0].Id);
            Assert.Equal(90, back.Waiting[0].Seconds);
            Assert.Equal(2, back.Waiting[0].Tally.Cars);
            Assert.Contains("\"miles\":2,", back.Waiting[0].ToJson("0.6"));
            Assert.Equal(12.5, back.Counting.DutySeconds);
            Assert.Equal(12.5, back.CountingSeconds);
        }

        [Fact]
        public void EmptyStretchIsNotQueuedAndOldestGoFirst()
        {
            var book = new CareerBook();
            book.CountingSeconds = 30;
            Assert.Null(book.Next(() => "never-used"));
            Assert.Equal(0, book.CountingSeconds);
            for (int i = 0; i < CareerBook.MaxWaiting + 3; i++)
            {
                book.Counting.Trains = 1;
                book.Close(() => "batch-" + i.ToString("D4"));
            }
            Assert.Equal(CareerBook.MaxWaiting, book.Waiting.Count);
            // Of MaxWaiting + 3 closed batches the three oldest are dropped, so batch-0003 goes
            // first. Next leaves it queued until Sent removes it.
            Assert.Equal("batch-0003", book.Next(() => "x").Id);
            book.Sent("batch-0003");
            Assert.Equal("batch-0004", book.Next(() => "x").Id);
        }
    }
}
