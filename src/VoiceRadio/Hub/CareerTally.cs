/*
 * Keeps one account's running totals. Add merges another tally into this one, and Copy takes a
 * detached snapshot. Fields writes the five values as one comma-separated text record, and
 * FromFields reads them back from a split array in the same order. Any value that is missing,
 * can't be read, isn't positive or is infinite comes back as zero.
 */
using System.Globalization;

namespace VoiceRadio.Hub
{
    /// <summary>
    /// One account's score: distance, time on duty, trains, cars and night shifts.
    /// </summary>
    public sealed class CareerTally
    {
        public double Meters;
        public double DutySeconds;
        public int Trains;
        public int Cars;
        public int NightShifts;

        public bool IsEmpty
        {
            // Amounts under 1 count as nothing, so a fraction of a metre or a second still leaves
            // the tally empty.
            get { return Meters < 1 && DutySeconds < 1 && Trains == 0 && Cars == 0 && NightShifts == 0; }
        }

        public void Add(CareerTally other)
        {
            if (other == null) return;
            Meters += other.Meters;
            DutySeconds += other.DutySeconds;
            Trains += other.Trains;
            Cars += other.Cars;
            NightShifts += other.NightShifts;
        }

        public CareerTally Copy()
        {
            return new CareerTally
            {
                Meters = Meters,
                DutySeconds = DutySeconds,
                Trains = Trains,
                Cars = Cars,
                NightShifts = NightShifts
            };
        }

        // Invariant culture, so a decimal comma never ends up in the middle of a
        // comma-separated record.
        internal string Fields()
        {
            return string.Join(",", new[]
            {
                Num(Meters), Num(DutySeconds), Num(Trains), Num(Cars), Num(NightShifts)
            });
        }

        /// <summary>
        /// Reads five entries in a row, starting at index at, in the order Fields writes them. The
        /// int casts truncate, so "3.7" trains becomes 3.
        /// </summary>
        internal static CareerTally FromFields(string[] parts, int at)
        {
            return new CareerTally
            {
                Meters = Parse(parts, at),
                DutySeconds = Parse(parts, at + 1),
                Trains = (int)Parse(parts, at + 2),
                Cars = (int)Parse(parts, at + 3),
                NightShifts = (int)Parse(parts, at + 4)
            };
        }

        internal static string Num(double value)
        {
            // At most three decimals are kept, and trailing zeros are dropped. For example,
            // 12.34567 gives "12.346" and 5.0 gives "5".
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        internal static double Parse(string[] parts, int at)
        {
            // Running past the end of the array gives zero, so a shorter record still loads with
            // its missing fields at zero.
            if (at >= parts.Length) return 0;
            double value;
            // The negated test also rejects NaN, which compares false with everything, so NaN,
            // zero and negative values all read as zero.
            if (!double.TryParse(parts[at], NumberStyles.Float,
                CultureInfo.InvariantCulture, out value) || !(value > 0) || double.IsInfinity(value))
            {
                return 0;
            }
            return value;
        }
    }
}
