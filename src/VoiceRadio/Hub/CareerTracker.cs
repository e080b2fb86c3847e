using System;
using System.Globalization;

namespace VoiceRadio.Hub
{
    /// <summary>One stretch's numbers as they go to RailroaderHub. `batch` identifies the stretch, so one sent twice because its reply was lost can be recognised.</summary>
    public sealed class CareerBatch
    {
        /// <summary>
        /// Written into the JSON as it stands, so it must hold no quote or backslash. Load only
        /// takes ids that pass IsId.
        /// </summary>
        public string Id;

        /// <summary>Whole seconds the game was running during the stretch.</summary>
        public int Seconds;

        /// <summary>
        /// This is the exact international mile, so 3218.688 m is sent as "miles":2.
        /// </summary>
        public const double MetersPerMile = 1609.344;

        public CareerTally Tally = new CareerTally();

        /// <summary>
        /// Built by hand with the invariant culture, so numbers always use a dot whatever the
        /// player's locale. For example, 2000 m goes out as "miles":1.2427, with at most four
        /// decimals and trailing zeros dropped.
        /// </summary>
        public string ToJson(string version)
        {
            var b = new System.Text.StringBuilder(192);
            b.Append("{\"batch\":\"").Append(Id).Append('"');
            b.Append(",\"seconds\":").Append(Seconds.ToString(CultureInfo.InvariantCulture));
            b.Append(",\"miles\":").Append((Tally.Meters / MetersPerMile).ToString("0.####", CultureInfo.InvariantCulture));
            // Math.Round sends a half to the even neighbour, so 2.5 s goes out as 2.
            b.Append(",\"dutySeconds\":").Append(Math.Round(Tally.DutySeconds).ToString(CultureInfo.InvariantCulture));
            b.Append(",\"trains\":").Append(Tally.Trains.ToString(CultureInfo.InvariantCulture));
            b.Append(",\"cars\":").Append(Tally.Cars.ToString(CultureInfo.InvariantCulture));
            b.Append(",\"nightShifts\":").Append(Tally.NightShifts.ToString(CultureInfo.InvariantCulture));
            b.Append(",\"version\":\"").Append(Clean(version)).Append("\"}");
            return b.ToString();
        }

        /// <summary>
        /// Null, or a value with every character stripped, gives an empty version rather than a
        /// failure.
        /// </summary>
        private static string Clean(string value)
        {
            var b = new System.Text.StringBuilder();
            string s = value ?? "";
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // Letters, digits, a version's dots and dashes. Nothing that could end the field and add another.
                if (char.IsLetterOrDigit(c) || c == '.' || c == '-' || c == '+' || c == '_') b.Append(c);
            }
            return b.ToString();
        }
    }

    /// <summary>
    /// Closed batches not yet acknowledged, plus the running tally. Waiting is oldest first, and
    /// index 0 is what Next hands out.
    /// </summary>
    public sealed class CareerBook
    {
        public readonly System.Collections.Generic.List<CareerBatch> Waiting = new System.Collections.Generic.List<CareerBatch>();
        public CareerTally Counting = new CareerTally();

        /// <summary>Time counted in the world since the last stretch closed.</summary>
        public double CountingSeconds;

        /// <summary>Only this many batches are kept waiting; the oldest go first.</summary>
        public const int MaxWaiting = 200;

        public const double MaxBatchSeconds = 60.0 * 60.0;

        public bool HasWaiting => Waiting.Count > 0;

        /// <summary>The oldest waiting batch, closing the running one first when nothing waits.</summary>
        public CareerBatch Next(Func<string> newId)
        {
            // Closing here means an idle queue sends everything counted so far. An empty tally
            // closes to nothing, and null comes back.
            if (Waiting.Count == 0) Close(newId);
            return Waiting.Count > 0 ? Waiting[0] : null;
        }

        /// <summary>Ends whatever is in progress and puts it in line to be sent.</summary>
        public void Close(Func<string> newId)
        {
            // An empty stretch is never queued, but its time is still dropped so the next batch
            // doesn't claim it.
            if (Counting.IsEmpty) { CountingSeconds = 0.0; return; }
            // Seconds are rounded and held to 1 s..24 h, so 0.4 becomes 1 and 90000 becomes 86400.
            // The tally object itself moves into the batch, which is why Counting is replaced
            // below rather than cleared.
            Waiting.Add(new CareerBatch { Id = newId(), Seconds = (int)Math.Max(1.0, Math.Min(60.0 * 60.0 * 24.0, Math.Round(CountingSeconds))), Tally = Counting });
            // Over the cap the oldest go first: with 203 waiting, the newest 200 stay.
            if (Waiting.Count > MaxWaiting) Waiting.RemoveRange(0, Waiting.Count - MaxWaiting);
            Counting = new CareerTally();
            CountingSeconds = 0.0;
        }

        public void Sent(string id)
        {
            // Matches by id, so a reply for a batch already dropped by the cap or by Clear changes
            // nothing.
            Waiting.RemoveAll(batch => batch.Id == id);
        }

        public void Clear()
        {
            Waiting.Clear();
            Counting = new CareerTally();
            CountingSeconds = 0.0;
        }

        // Letters, digits and dashes, 8 to 64 of them.
        internal static bool IsId(string id)
        {
            // Load applies the same rule, so a saved id comes back only if it fits. A Guid in "N"
            // form is 32 hex digits and passes.
            if (id == null) return false;
            if (id.Length < 8 || id.Length > 64) return false;
            foreach (char c in id)
                if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')
                    || c == '-')) return false;
            return true;
        }

        /// <summary>One line per waiting batch, then the running one. Ids never contain a comma and a count stays small, so plain lines.</summary>
        public string Save()
        {
            // Lines read "b,id,seconds,<tally>" and "c,countingSeconds,<tally>". Load accepts only
            // 8 and 7 fields, so Fields must give exactly five values.
            var b = new System.Text.StringBuilder();
            foreach (CareerBatch batch in Waiting) b.Append("b,").Append(batch.Id).Append(',').Append(batch.Seconds.ToString(CultureInfo.InvariantCulture)).Append(',').Append(batch.Tally.Fields()).Append('\n');
            b.Append("c,").Append(CareerTally.Num(CountingSeconds)).Append(',').Append(Counting.Fields()).Append('\n');
            return b.ToString();
        }

        /// <summary>A line that won't read is dropped on its own, not the rest of the file.</summary>
        public static CareerBook Load(string text)
        {
            var book = new CareerBook();
            if (string.IsNullOrEmpty(text)) return book;
            // Lines are matched by tag and field count, so a trailing empty line or a torn last
            // line is skipped. A second c line overwrites the first.
            foreach (string line in text.Split('\n'))
            {
                string[] f = line.Trim().Split(',');
                // Seconds get the same 1 s..24 h clamp as Close.
                if (f.Length == 8 && f[0] == "b" && IsId(f[1]))
                    book.Waiting.Add(new CareerBatch { Id = f[1], Seconds = (int)Math.Max(1.0, Math.Min(60.0 * 60.0 * 24.0, CareerTally.Parse(f, 2))), Tally = CareerTally.FromFields(f, 3) });
                else if (f.Length == 7 && f[0] == "c")
                { book.CountingSeconds = CareerTally.Parse(f, 1); book.Counting = CareerTally.FromFields(f, 2); }
            }
            // A file with too many batch lines is cut to the newest 200, as Close does.
            if (book.Waiting.Count > MaxWaiting) book.Waiting.RemoveRange(0, book.Waiting.Count - MaxWaiting);
            return book;
        }
    }

    /// <summary>Decides what counts, from what the game says, once a second.</summary>
    public sealed class CareerTracker
    {
        /// <summary>Half a mile; a locomotive that has moved this far counts as one train.</summary>
        private const double TrainMeters = 0.5 * CareerBatch.MetersPerMile;

        /// <summary>Over the fastest the game allows, so a jump counts nothing instead of the whole gap.</summary>
        private const double JumpMeters = 150.0;
        /// <summary>
        /// Lets a long tick pass more than JumpMeters: at the 10 s limit the ceiling is 600 m.
        /// </summary>
        private const double FastestMetersPerSecond = 60.0;

        /// <summary>Under a few centimetres is a locomotive standing, not one moving.</summary>
        private const double StillMeters = 0.05;

        /// <summary>Half an hour of one night on duty counts as a night shift.</summary>
        private const double NightShiftSeconds = 1800.0;

        /// <summary>Night is 8pm to 6am on the game clock.</summary>
        private const double NightStarts = 20.0 * 3600.0;
        private const double NightEnds = 6.0 * 3600.0;

        /// <summary>How long a car may go unseen and still count when it arrives.</summary>
        private const double CarSeconds = 10.0 * 60.0;

        /// <summary>
        /// Session and Book.Counting receive the same amounts. Everything else here is per-world
        /// state that LeftWorld wipes.
        /// </summary>
        public readonly CareerTally Session = new CareerTally();
        public CareerBook Book = new CareerBook();

        /// <param name="gameSeconds">Game time, or NaN before the clock has read — without it those moments count as plain time instead of a night shift.</param>
        public void Look(double seconds, bool inGame, bool onDuty, string loco, double? x, double? z, double gameSeconds)
        {
            // A zero, negative or NaN tick counts nothing, not even world time.
            if (seconds <= 0.0 || double.IsNaN(seconds)) return;
            seconds = Math.Min(seconds, 10.0); // never credit a scene load or a hang

            if (!inGame) { LeftWorld(); return; }

            // World time goes into the batch length even off duty, unlike DutySeconds.
            Book.CountingSeconds += seconds;

            // Dropping the fix makes the first position after returning to duty a fresh start,
            // instead of crediting the distance covered meanwhile.
            if (!onDuty || string.IsNullOrEmpty(loco)) { _haveFix = false; return; }

            Add(new CareerTally { DutySeconds = seconds });

            if (x != null && z != null)
            {
                // Distance is only measured between two fixes of the same locomotive. Switching
                // locomotives restarts from the new one's position.
                if (_haveFix && (loco == _loco))
                {
                    double dx = (double)x - _x, dz = (double)z - _z;
                    double flew = Math.Sqrt(dx * dx + dz * dz);
                    // In a 1 s tick, steps from 0.05 m to 150 m count. A longer step counts
                    // nothing, but the stored position still moves on below.
                    if (flew >= StillMeters && flew <= Math.Max(JumpMeters, FastestMetersPerSecond * seconds))
                    {
                        Add(new CareerTally { Meters = flew });
                        double total;
                        _locoMeters.TryGetValue(loco, out total);
                        total += flew;
                        _locoMeters[loco] = total;
                        // A locomotive counts once per world, when its running total first reaches
                        // 804.672 m. HashSet.Add returns false after that.
                        if (total >= TrainMeters && _trainsCounted.Add(loco)) Add(new CareerTally { Trains = 1 });
                    }
                }
                _loco = loco; _x = (double)x; _z = (double)z; _haveFix = true;
            }
            else _haveFix = false;

            if (double.IsNaN(gameSeconds) || double.IsInfinity(gameSeconds)) return;
            // Wraps into 0..86400 even for a negative time: -3600 gives 82800, which is night.
            double clock = ((gameSeconds % 86400.0) + 86400.0) % 86400.0;
            if (clock >= NightStarts || clock < NightEnds)
            {
                // Evening of one night to morning of the next is one shift.
                long night = (long)Math.Floor((gameSeconds - NightStarts) / 86400.0);
                double nightTotal;
                _nightSeconds.TryGetValue(night, out nightTotal);
                nightTotal += seconds;
                _nightSeconds[night] = nightTotal;
                // A night counts once, after 1800 s on duty inside it; those seconds need not be
                // continuous.
                if (nightTotal >= NightShiftSeconds && _nightsCounted.Add(night)) Add(new CareerTally { NightShifts = 1 });
            }
        }

        /// <summary>
        /// A car is watched while it is in the train with a destination. It counts when it shows as
        /// arrived at that same destination within CarSeconds of last being seen in the train.
        /// Arrivals of unwatched cars are ignored.
        /// </summary>
        public void SeeCar(string id, string destination, bool arrived, bool inTrain, double now)
        {
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(destination)) return;
            if (!arrived)
            {
                // Only cars in the train are stamped. A car seen elsewhere and not yet arrived
                // keeps its old stamp and ages out.
                if (inTrain) _cars[id] = new CarWatch { Destination = destination, Seen = now };
                return;
            }
            CarWatch watched;
            if (!_cars.TryGetValue(id, out watched) || watched.Destination != destination) return;
            // Removed whether or not it counts, so each arrival is judged once.
            _cars.Remove(id);
            // For example, last seen in the train at 100 s and arrived at 650 s: 550 ≤ 600, so it
            // counts.
            if (now - watched.Seen <= CarSeconds && _delivered.Add(id + "|" + destination)) Add(new CareerTally { Cars = 1 });
        }

        /// <summary>
        /// Returns a copy, so the caller can look cars up while SeeCar removes entries.
        /// </summary>
        public System.Collections.Generic.List<string> Watched() => new System.Collections.Generic.List<string>(_cars.Keys);

        public void Expire(double now)
        {
            System.Collections.Generic.List<string> stale = null;
            foreach (System.Collections.Generic.KeyValuePair<string, CarWatch> pair in _cars)
                if (now - pair.Value.Seen > CarSeconds) (stale ?? (stale = new System.Collections.Generic.List<string>())).Add(pair.Key);
            if (stale != null) foreach (string id in stale) _cars.Remove(id);
        }

        /// <summary>
        /// _delivered is kept, so a car already counted for a destination doesn't count again after
        /// the world reloads.
        /// </summary>
        public void LeftWorld()
        {
            _haveFix = false; _loco = null;
            _locoMeters.Clear(); _trainsCounted.Clear();
            _nightSeconds.Clear(); _nightsCounted.Clear();
            _cars.Clear();
        }

        private void Add(CareerTally amount)
        {
            Book.Counting.Add(amount);
            Session.Add(amount);
        }

        private struct CarWatch { public string Destination; public double Seen; }

        private string _loco;
        private double _x, _z;
        private bool _haveFix;

        private readonly System.Collections.Generic.Dictionary<string, double> _locoMeters = new System.Collections.Generic.Dictionary<string, double>();
        private readonly System.Collections.Generic.HashSet<string> _trainsCounted = new System.Collections.Generic.HashSet<string>();
        private readonly System.Collections.Generic.Dictionary<long, double> _nightSeconds = new System.Collections.Generic.Dictionary<long, double>();
        private readonly System.Collections.Generic.HashSet<long> _nightsCounted = new System.Collections.Generic.HashSet<long>();
        private readonly System.Collections.Generic.Dictionary<string, CarWatch> _cars = new System.Collections.Generic.Dictionary<string, CarWatch>();
        // car id + "|" + destination, so a car counts once per destination.
        private readonly System.Collections.Generic.HashSet<string> _delivered = new System.Collections.Generic.HashSet<string>();
    }
}
