// Equipment detectors: the spoken readout of a train crossing the device.
// Each car is tracked while it is over a detector, with its axles, length and
// whether it had a hot box, a set handbrake or was derailed. Once the train
// has been clear of the detector for a while, this produces the readout.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Briritor.LiveMap
{
    /// <summary>
    /// Update must get the detectors in the same order every round, because a passing is keyed by
    /// the detector's index in that list.
    /// </summary>
    internal sealed class DetectorWatch
    {
        // This close counts as being over the device.
        public const double Reach = 2.0;
        // A train clear of every detector for this long has passed.
        public const float ClearSeconds = 3f;
        // Below this speed a train counts as standing.
        public const double MovingMph = 1.0;
        // The most wheel defects a readout names one by one.
        public const int MostDefects = 3;
        public const string Voice = "Microsoft David Desktop";
        /// <summary>
        /// Car lengths are summed in metres and converted to feet only for the report.
        /// </summary>
        const double FeetPerMeter = 3.28084;

        /// <summary>
        /// One car's record within a passing; its defect flags stay set once any round sees them.
        /// </summary>
        sealed class Seen
        {
            public int Id;
            public int Axles;
            public double Length;
            public string Name;
            public bool Hotbox;
            public bool HotWheel;
            public bool Dragging;
        }

        /// <summary>
        /// One train over one detector; Last is the latest round any of its cars was over it, ById
        /// prevents counting a car twice and Order keeps the order the cars arrived in.
        /// </summary>
        sealed class Passing
        {
            public DetectorPoint Detector;
            public double MphSum;
            public double MaxMph;
            public int MphCount;
            public float Last;
            public readonly Dictionary<int, Seen> ById = new Dictionary<int, Seen>();
            public readonly List<Seen> Order = new List<Seen>();
        }

        readonly Dictionary<long, Passing> _passing = new Dictionary<long, Passing>();
        /// <summary>
        /// Each car's midpoint from the previous Update, keyed by car Id, which Ahead compares
        /// against.
        /// </summary>
        readonly Dictionary<int, double[]> _lastMiddles = new Dictionary<int, double[]>();
        readonly List<long> _done = new List<long>();
        /// <summary>
        /// Scratch list, cleared and refilled for each detector.
        /// </summary>
        readonly List<Arrival> _arrivals = new List<Arrival>();

        sealed class Arrival
        {
            public Passing Passing;
            public DetectorCar Car;
            public double Ahead;
        }

        public int Watching
        {
            get { return _passing.Count; }
        }

        /// <summary>
        /// Drops passings in progress without producing reports for them.
        /// </summary>
        public void Reset()
        {
            _passing.Clear();
            _lastMiddles.Clear();
        }

        // Records which trains are over which device right now, with the cars
        // each has accumulated so far, and returns the readouts for the trains
        // that have since gone.
        public List<DetectorReport> Update(float now,
            IList<DetectorPoint> detectors, IList<DetectorCar> cars, IDictionary<int, double> trainMph)
        {
            List<DetectorReport> done = new List<DetectorReport>();
            for (int d = 0; d < detectors.Count; d++)
            {
                var detector = detectors[d];
                _arrivals.Clear();
                for (int i = 0; i < cars.Count; i++)
                {
                    var car = cars[i];
                    // Cars whose Train is 0 are never counted.
                    if (car.Train == 0 || !Over(car, detector.X, detector.Z)) continue;
                    // Detector index in the high 32 bits and the train id's bits in the low 32;
                    // the uint cast stops a negative id from filling the high half. Detector 2 and
                    // train 7 give 0x0000000200000007.
                    long key = ((long)d << 32) | (uint)car.Train;
                    Passing passing;
                    if (!_passing.TryGetValue(key, out passing))
                    {
                        passing = new Passing { Detector = detector };
                        _passing[key] = passing;
                    }
                    double mph = 0;
                    // True only when trainMph has an entry for the train; mph stays 0 otherwise.
                    bool moving = trainMph != null && trainMph.TryGetValue(car.Train, out mph);
                    Seen seen;
                    if (!passing.ById.TryGetValue(car.Id, out seen))
                    {
                        // A car reporting no axles counts as having four.
                        seen = new Seen { Id = car.Id, Axles = car.Axles > 0 ? car.Axles : 4,
                            Length = CarLength(car), Name = car.Name ?? "" };
                        passing.ById[car.Id] = seen;
                        // Ahead is measured only when the car is first seen over this detector.
                        _arrivals.Add(new Arrival { Passing = passing, Car = car, Ahead = Ahead(car, detector) });
                    }
                    if (car.Hotbox) seen.Hotbox = true;
                    if (car.Derailed) seen.Dragging = true;
                    // A set handbrake counts as a hot wheel only while the train is reported at 1
                    // mph or more.
                    if (car.Handbrake && moving && mph >= MovingMph) seen.HotWheel = true;
                    if (moving)
                    {
                        // Samples under 1 mph are left out of the average but can still raise
                        // MaxMph.
                        if (mph >= MovingMph) { passing.MphSum += mph; passing.MphCount++; }
                        if (mph > passing.MaxMph) passing.MaxMph = mph;
                    }
                    passing.Last = now;
                }
                // Cars newly over the detector in this round are counted in
                // the order they reached it, the one furthest along first.
                _arrivals.Sort(delegate(Arrival x, Arrival y) { return y.Ahead.CompareTo(x.Ahead); });
                foreach (var arrival in _arrivals)
                    arrival.Passing.Order.Add(arrival.Passing.ById[arrival.Car.Id]);
            }
            // Where each car's middle was, so the next round can tell which
            // way it is moving.
            for (int i = 0; i < cars.Count; i++)
            {
                var car = cars[i];
                // Stored for every car after all detectors are handled, so Ahead in this round
                // still sees the previous round's midpoints.
                _lastMiddles[car.Id] = new double[2] { (car.Fx + car.Rx) / 2, (car.Fz + car.Rz) / 2 };
            }
            _done.Clear();
            foreach (var pair in _passing)
                if (now - pair.Value.Last > ClearSeconds) _done.Add(pair.Key);
            foreach (var key in _done)
            {
                var passing = _passing[key];
                _passing.Remove(key);
                // A finished train that never reached 1 mph is dropped without a report.
                if (passing.MaxMph < MovingMph || passing.Order.Count == 0) continue;
                done.Add(Report(passing));
            }
            // Entries of cars that have gone pile up; past four per current car plus 64 the map is
            // emptied, and the next round's arrivals score Ahead 0.
            if (_lastMiddles.Count > 4 * cars.Count + 64) _lastMiddles.Clear();
            return done;
        }

        static DetectorReport Report(Passing passing)
        {
            var report = new DetectorReport();
            report.Detector = passing.Detector;
            report.Cars = passing.Order.Count;
            // The mean of the moving samples, or MaxMph when there were none, rounded to a whole
            // mph.
            report.Mph = (int)Math.Round(passing.MphCount > 0 ? passing.MphSum / passing.MphCount : passing.MaxMph);
            double feet = 0;
            int axle = 0;
            foreach (var seen in passing.Order)
            {
                // Separate bits of one hash choose each detail: the low bits pick the hot box
                // axle, bits 4 up the hot wheel axle, and bits 8, 9 and 10 the sides.
                uint hash = Hash(seen.Name, seen.Id);
                // The axle and side are picked from the car's hash, so the
                // same car names the same wheel every pass.
                if (seen.Hotbox)
                    report.Defects.Add(new DetectorDefect { Kind = DefectKind.HotBox,
                        Axle = axle + 1 + (int)(hash % (uint)seen.Axles), Side = (int)((hash >> 8) & 1), Car = seen.Name });
                if (seen.HotWheel)
                {
                    // Hot wheels are placed on the car's rear half: with 4 axles leading is 2, so
                    // the axle is the car's third or fourth.
                    int leading = seen.Axles / 2;
                    report.Defects.Add(new DetectorDefect { Kind = DefectKind.HotWheel,
                        Axle = axle + 1 + leading + (int)((hash >> 4) % (uint)Math.Max(1, seen.Axles - leading)), Side = (int)((hash >> 9) & 1), Car = seen.Name });
                }
                if (seen.Dragging)
                    report.Defects.Add(new DetectorDefect { Kind = DefectKind.Dragging,
                        Axle = axle + 1, Side = (int)((hash >> 10) & 1), Car = seen.Name });
                axle += seen.Axles;
                feet += seen.Length;
            }
            // List.Sort isn't stable, so defects on the same axle may come out in either order.
            report.Defects.Sort(delegate(DetectorDefect x, DetectorDefect y) { return x.Axle.CompareTo(y.Axle); });
            report.Axles = axle;
            report.Feet = (int)Math.Round(feet * FeetPerMeter);
            return report;
        }

        // The car's reported length where it is plausible, otherwise the
        // distance between its ends plus a margin, or a default.
        static double CarLength(DetectorCar car)
        {
            // A reported length strictly between 1 and 80 is taken as it is.
            if (car.Length > 1 && car.Length < 80) return car.Length;
            double span = Math.Sqrt((car.Rx - car.Fx) * (car.Rx - car.Fx) + (car.Rz - car.Fz) * (car.Rz - car.Fz));
            // The end-to-end span plus 1.5, or 15 when the ends lie within 1 of each other.
            return span > 1 ? span + 1.5 : 15;
        }

        /// <summary>
        /// Dot product of the middle's offset from the detector with its move since the last round:
        /// positive once past the detector in the direction of travel, and scaled by the move, so
        /// it serves only for ordering.
        /// </summary>
        double Ahead(DetectorCar car, DetectorPoint detector)
        {
            // How far past the detector the car's middle is, along the way it
            // moved since the last round.
            double centreX = (car.Fx + car.Rx) / 2, centreZ = (car.Fz + car.Rz) / 2;
            double[] last;
            if (!_lastMiddles.TryGetValue(car.Id, out last)) return 0;
            double moveX = centreX - last[0], moveZ = centreZ - last[1];
            return (centreX - detector.X) * moveX + (centreZ - detector.Z) * moveZ;
        }

        /// <summary>
        /// Each character is xored in and then multiplied, so the result depends only on the text;
        /// cars with the same name share a hash, and a nameless car uses its id's digits.
        /// </summary>
        static uint Hash(string name, int id)
        {
            uint hash = 2166136261;
            string text = string.IsNullOrEmpty(name) ? id.ToString(CultureInfo.InvariantCulture) : name;
            for (int i = 0; i < text.Length; i++) { hash ^= text[i]; hash *= 16777619; }
            return hash;
        }

        // Whether the segment between the car's two ends passes within Reach
        // of the device.
        public static bool Over(DetectorCar car, double x, double z)
        {
            // The detector's point is projected onto the line from front to rear end and clamped
            // to that segment; ends closer than about 0.001 are tested at the front point.
            double dirX = car.Rx - car.Fx, dirZ = car.Rz - car.Fz;
            double length2 = dirX * dirX + dirZ * dirZ;
            double t = length2 > 1e-6
                ? ((x - car.Fx) * dirX + (z - car.Fz) * dirZ) / length2
                : 0;
            if (t < 0) t = 0;
            else if (t > 1) t = 1;
            double nearX = car.Fx + dirX * t - x;
            double nearZ = car.Fz + dirZ * t - z;
            return nearX * nearX + nearZ * nearZ <= Reach * Reach;
        }

        // The readout as text, in the order a real detector speaks it.
        public static string Words(string railroad, DetectorReport report)
        {
            var text = new StringBuilder();
            var detector = report.Detector;
            string railroadWords = RailroadWords(railroad);
            // An empty or fully stripped railroad name falls back to "Equipment detector. ".
            text.Append(railroadWords.Length == 0 ? "Equipment detector. " : railroadWords + " detector. ");
            text.Append(Where(detector)).Append(". ");
            var defects = report.Defects;
            if (defects.Count == 0) text.Append("No defects. ");
            else
            {
                text.Append("You have a defect. ");
                for (int i = 0; i < defects.Count && i < MostDefects; i++)
                    text.Append(Defect(defects[i], detector)).Append(". ");
                // With more than three defects the first three are named and the rest summed up as
                // excessive alarms.
                if (defects.Count > MostDefects) text.Append("Excessive alarms. ");
            }
            text.Append("Total axle ").Append(Digits(report.Axles)).Append(". ");
            if (report.Feet > 0) text.Append("Length of train ").Append(Digits(report.Feet)).Append(" feet. ");
            text.Append("Speed ").Append(Digits(report.Mph)).Append(". ");
            text.Append("Detector out.");
            return text.ToString();
        }

        // The highest level of brevity Clips knows; each level leaves more
        // of the readout out.
        public const int Briefest = 8;

        // The readout as a sequence of voice clips, with an alarm or entrance
        // tone in front; "." and ";" mark pauses of different length.
        public static List<string> Clips(string railroad, DetectorReport report, int brief)
        {
            // Brevity 1 and up end sentences with ";" instead of "."; 2 drops the length, 3 the
            // speed, 4 the axle count; 5 uses the entrance tone even with defects; 6 drops "you
            // have a defect"; 7 names two defects and 8 only one.
            var clips = new List<string>();
            var detector = report.Detector;
            var defects = report.Defects;
            string stop = brief >= 1 ? ";" : ".";
            clips.Add(defects.Count > 0 && brief < 5 ? "alarm_tone" : "entrance_tone");
            clips.Add(stop);
            var name = RailroadClips(railroad);
            clips.AddRange(name);
            // "detector" follows the railroad's letters unless the name resolved to its single
            // dedicated recording.
            if (name.Count != 1 || name[0] != "norfolk_southern") clips.Add("detector");
            clips.Add(",");
            if (detector.Milepost.HasValue)
            {
                clips.Add("milepost");
                clips.Add(",");
                // Letters gives one to three upper-case letters or nothing, each spoken as its own
                // clip.
                foreach (char letter in DetectorPlacing.Letters(detector.Prefix)) AddLetter(clips, letter);
                long whole;
                int tenths;
                Milepost(detector.Milepost.Value, out whole, out tenths);
                clips.AddRange(DigitClips(whole));
                clips.Add("point");
                clips.AddRange(DigitClips(tenths));
                clips.Add(stop);
            }
            clips.Add("track");
            clips.Add(",");
            // A track of 0 is spoken as 1.
            clips.AddRange(DigitClips(Math.Max(1, detector.Track)));
            clips.Add(stop);
            if (defects.Count == 0)
            {
                clips.Add("no_defects");
                clips.Add(stop);
            }
            else
            {
                if (brief < 6)
                {
                    clips.Add("you_have_a_defect");
                    clips.Add(stop);
                }
                int most = brief >= Briefest ? 1 : brief >= 7 ? 2 : MostDefects;
                for (int i = 0; i < defects.Count && i < most; i++)
                {
                    DefectClips(clips, defects[i], detector);
                    clips.Add(stop);
                }
                if (defects.Count > most)
                {
                    clips.Add("excessive_alarms");
                    clips.Add(stop);
                }
            }
            if (brief < 4)
            {
                clips.Add("total_axle");
                clips.Add(",");
                clips.AddRange(DigitClips(report.Axles));
                // These sections always end with ";" whatever the brevity.
                clips.Add(";");
            }
            if (brief < 2 && report.Feet > 0)
            {
                clips.Add("length_of_train");
                clips.Add(",");
                clips.AddRange(DigitClips(report.Feet));
                clips.Add("feet");
                clips.Add(";");
            }
            if (brief < 3)
            {
                clips.Add("speed");
                clips.Add(",");
                clips.AddRange(DigitClips(report.Mph));
                clips.Add(";");
            }
            clips.Add("detector");
            clips.Add("out");
            return clips;
        }

        // Where the readout places this detector: its milepost where known,
        // otherwise its name, then the track.
        internal static string Where(DetectorPoint detector)
        {
            // Milepost 12.3 with prefix "A" and track 0 gives "Milepost A 1 2 point 3. Track 1".
            string track = ". Track " + Digits(Math.Max(1, detector.Track));
            if (!detector.Milepost.HasValue) return (detector.Name ?? "").Trim() + track;
            var text = new StringBuilder("Milepost ");
            foreach (char letter in DetectorPlacing.Letters(detector.Prefix)) text.Append(letter).Append(' ');
            long whole;
            int tenths;
            Milepost(detector.Milepost.Value, out whole, out tenths);
            return text.Append(Digits(whole)).Append(" point ").Append(Digits(tenths)).Append(track).ToString();
        }

        // The milepost split into whole miles and the tenth.
        internal static void Milepost(double milepost, out long whole, out int tenth)
        {
            // 12.34 rounds to 12.3, giving whole 12 and tenth 3; the check below carries a tenth
            // that rounds to 10 into the next mile.
            var rounded = Math.Round(milepost, 1);
            whole = (long)Math.Floor(rounded);
            tenth = (int)Math.Round((rounded - whole) * 10);
            if (tenth == 10) { whole++; tenth = 0; }
        }

        internal static string Defect(DetectorDefect defect, DetectorPoint detector)
        {
            switch (defect.Kind)
            {
                // Any kind other than hot wheel or dragging is read as a hot box.
                case DefectKind.HotWheel:
                    return "Hot wheel, " + Side(detector, defect.Side) + " side, axle " + Digits(defect.Axle);
                case DefectKind.Dragging:
                    return "Dragging equipment, axle " + Digits(defect.Axle);
                default:
                    return "Hot box, " + Side(detector, defect.Side) + " side, axle " + Digits(defect.Axle);
            }
        }

        static void DefectClips(List<string> clips, DetectorDefect defect, DetectorPoint detector)
        {
            switch (defect.Kind)
            {
                case DefectKind.HotWheel: clips.Add("hot_wheel"); clips.Add(Side(detector, defect.Side)); clips.Add("side"); break;
                case DefectKind.Dragging: clips.Add("dragging_equipment"); break;
                default: clips.Add("hotbox"); clips.Add(Side(detector, defect.Side)); clips.Add("side"); break;
            }
            clips.Add(",");
            clips.Add("axle");
            clips.Add(",");
            clips.AddRange(DigitClips(defect.Axle));
        }

        // Which side of the train the wheel is on: north or south for a
        // detector whose heading runs roughly east-west (the default), east or
        // west otherwise.
        internal static string Side(DetectorPoint detector, int side)
        {
            // A missing heading counts as 90; headings from 45 up to but not including 135 give
            // north or south, all others east or west, and side 0 gives north or east.
            double heading = detector.Heading != null ? detector.Heading.Value : 90;
            bool northward = heading >= 45 && heading < 135;
            if (!northward)
                return side != 0 ? "west" : "east";
            return side != 0 ? "south" : "north";
        }

        // The railroad's name as spoken in the text readout: reporting marks
        // spaced out letter by letter, anything else without its ending.
        internal static string RailroadWords(string railroad)
        {
            string name = WithoutEnding(railroad);
            // "ABC Railway" loses its ending and, as two to five capitals, is read "A B C"; other
            // names are read as words.
            return Initials(name) ? string.Join(" ", name.ToCharArray().Select(c => c.ToString()).ToArray()) : name;
        }

        // The railroad's name as clips: the Norfolk Southern recording, the
        // letters of reporting marks, or else the initials of up to five words.
        internal static List<string> RailroadClips(string railroad)
        {
            var clips = new List<string>();
            string name = (railroad ?? "").Trim();
            // A name beginning with the one railroad that has its own recording returns just that
            // clip.
            if (name.StartsWith("Norfolk Southern", StringComparison.OrdinalIgnoreCase))
            {
                clips.Add("norfolk_southern");
                return clips;
            }
            string word = WithoutEnding(name);
            if (Initials(word))
            {
                foreach (char letter in word) AddLetter(clips, letter);
            }
            else
            {
                // The full name is split, ending included: "Lake and River Railroad" skips "and"
                // and gives l, r, r.
                foreach (string part in name.Split(new[] { ' ', '-', '&', '/', ',', '.', '_', '(', ')' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (clips.Count == 5) break;
                    switch (part.ToLowerInvariant())
                    {
                        case "of": case "co": case "the": case "and": case "inc": case "ltd": case "company": break;
                        // AddLetter drops anything but a letter or digit, so such a word adds
                        // nothing; at most five letters are kept.
                        default: AddLetter(clips, part[0]); break;
                    }
                }
            }
            return clips;
        }

        // The name without a trailing "Railway", "Railroad", "Company" and
        // the like.
        static string WithoutEnding(string railroad)
        {
            string name = (railroad ?? "").Trim();
            // Only the first matching ending is removed, so the longer endings are listed first;
            // the length check keeps short names whole, so "X Railway" stays as it is.
            foreach (string ending in new[] { " Railway Company", " Railroad Company", " Railways", " Railroads", " Railway", " Railroad", " Rail Road", " Company", " Co.", " Inc." })
                if (name.Length > ending.Length + 2 && name.EndsWith(ending, StringComparison.OrdinalIgnoreCase))
                { name = name.Substring(0, name.Length - ending.Length).Trim().TrimEnd(','); break; }
            return name;
        }

        static bool Initials(string name)
        {
            if (name.Length < 2 || name.Length > 5) return false;
            // Only upper-case ASCII letters qualify.
            foreach (char c in name) if (c < 'A' || c > 'Z') return false;
            return true;
        }

        static void AddLetter(List<string> clips, char c)
        {
            c = char.ToLowerInvariant(c);
            // The digit clips share their names with DigitClips, so a digit in a name is spoken
            // like a number.
            if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')) clips.Add(c.ToString());
        }

        // The speaker name for the device: its name, capped at 22 characters,
        // or "Detector" for a device without one.
        public static string Speaker(DetectorPoint detector)
        {
            string name = (detector.Name ?? "").Trim();
            if (name.Length > 22) name = name.Substring(0, 22).Trim();
            // A 30-character name is cut to 22 and trimmed before " detector" is added.
            return name.Length == 0 ? "Detector" : name + " detector";
        }

        internal static string Digits(long value)
        {
            // The sign is dropped and each digit spaced out: 120 gives "1 2 0".
            return string.Join(" ", Math.Abs(value).ToString(CultureInfo.InvariantCulture)
                .ToCharArray().Select(c => c.ToString()).ToArray());
        }

        // The same figure as spoken keys.
        internal static List<string> DigitClips(long value)
        {
            var clips = new List<string>();
            foreach (char c in Math.Abs(value).ToString(CultureInfo.InvariantCulture)) clips.Add(c.ToString());
            return clips;
        }
    }

    // The placed detectors of each save, kept in detectors.json:
    // {"saves": {"<save>": [{"name", "x", "z", "mp", "pre", "trk", "hdg"}, ...]}, "on": true}.
    // "mp", "pre", "trk" and "hdg" are optional.
    internal static class Detectors
    {
        static string FilePath
        {
            get { return Path.Combine(LiveMapMod.Directory ?? "", "detectors.json"); }
        }

        /// <summary>
        /// The whole parsed file, loaded once and changed in place; _save names the save whose list
        /// _current holds.
        /// </summary>
        static Newtonsoft.Json.Linq.JObject _file;
        static string _save;

        /// <summary>
        /// Goes up whenever the list changes or a different save is loaded.
        /// </summary>
        internal static int Version { get; private set; }

        internal static bool On
        {
            get
            {
                Load();
                // A file without "on" counts as on.
                return _file.Value<bool?>("on") ?? true;
            }
        }

        internal static List<DetectorPoint> Current
        {
            get
            {
                Load();
                string save = Snapshot.SaveName() ?? "";
                // Changing saves rereads that save's list from the loaded file; every edit is
                // written at once, so nothing unsaved is lost.
                if (save != _save)
                {
                    _save = save;
                    _current = Read(save);
                    Version++;
                }
                return _current;
            }
        }

        // Each returns null when the change is on disk, or the reason it
        // couldn't be written.
        internal static string SetOn(bool on)
        {
            Load();
            _file["on"] = on;
            return Save();
        }

        internal static string Add(DetectorPoint point)
        {
            // Current may switch to the running save's list before the point is added.
            Current.Add(point);
            Version++;
            return Write();
        }

        internal static string Remove(DetectorPoint point)
        {
            // A point not in the list changes nothing and writes nothing.
            if (!Current.Remove(point)) return null;
            Version++;
            return Write();
        }

        internal static string Changed()
        {
            Version++;
            return Write();
        }

        internal static string Clear()
        {
            var list = Current;
            if (list.Count == 0) return null;
            list.Clear();
            Version++;
            return Write();
        }

        static void Load()
        {
            if (_file != null) return;
            try
            {
                // A missing file starts an empty document; an unreadable one is logged and also
                // starts empty.
                _file = File.Exists(FilePath)
                    ? Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(FilePath))
                    : new Newtonsoft.Json.Linq.JObject();
            }
            catch (Exception e)
            {
                LiveMapMod.Log?.Warning("Live map: couldn't read " + FilePath + ", so detectors start empty: " + e.Message);
                _file = new Newtonsoft.Json.Linq.JObject();
            }
        }

        static List<DetectorPoint> Read(string save)
        {
            var list = new List<DetectorPoint>();
            var saves = _file["saves"] as Newtonsoft.Json.Linq.JObject;
            // A save with no entry, or one that isn't an array, reads as an empty list.
            var arr = saves != null ? saves[save] as Newtonsoft.Json.Linq.JArray : null;
            if (arr == null) return list;
            foreach (var token in arr)
            {
                var row = token as Newtonsoft.Json.Linq.JObject;
                if (row == null) continue;
                var x = row.Value<double?>("x");
                var z = row.Value<double?>("z");
                // Rows without numeric x and z are left out.
                if (x == null || z == null || double.IsNaN(x.Value) || double.IsNaN(z.Value)) continue;
                string name = row.Value<string>("name");
                var point = new DetectorPoint
                {
                    Name = string.IsNullOrWhiteSpace(name) ? "Detector" : name.Trim(),
                    X = x.Value,
                    Z = z.Value,
                };
                var milepost = Number(row["mp"]);
                // Mileages from 0 up to 100,000 are kept; prefix and track are read only alongside
                // one.
                if (milepost != null && milepost.Value >= 0 && milepost.Value < 100_000)
                {
                    point.Milepost = Math.Round(milepost.Value, 1);
                    var prefix = row["pre"] as Newtonsoft.Json.Linq.JValue;
                    point.Prefix = prefix != null && prefix.Type == Newtonsoft.Json.Linq.JTokenType.String
                        ? ((string)prefix ?? "").Trim() : "";
                    var track = Number(row["trk"]);
                    // Tracks from 0 up to 100 are truncated to whole numbers; anything else counts
                    // as 0.
                    point.Track = track != null && track.Value >= 0 && track.Value < 100
                        ? (int)track.Value : 0;
                }
                var heading = Number(row["hdg"]);
                if (heading != null && heading.Value >= 0 && heading.Value <= 360)
                    point.Heading = heading.Value % 180;

                list.Add(point);
                // At most 100 points are read for a save.
                if (list.Count >= 100) break;
            }
            return list;
        }

        static double? Number(Newtonsoft.Json.Linq.JToken token)
        {
            var v = token as Newtonsoft.Json.Linq.JValue;
            // Only JSON numbers count; the string "12" gives null.
            if (v == null || (v.Type != Newtonsoft.Json.Linq.JTokenType.Float && v.Type != Newtonsoft.Json.Linq.JTokenType.Integer)) return null;
            double d = Convert.ToDouble(v.Value, System.Globalization.CultureInfo.InvariantCulture);
            return double.IsNaN(d) || double.IsInfinity(d) ? (double?)null : d;
        }

        static string Write()
        {
            Load();
            var saves = _file["saves"] as Newtonsoft.Json.Linq.JObject;
            if (saves == null) { saves = new Newtonsoft.Json.Linq.JObject(); _file["saves"] = saves; }
            var arr = new Newtonsoft.Json.Linq.JArray();
            foreach (var point in _current)
            {
                var row = new Newtonsoft.Json.Linq.JObject();
                row["name"] = point.Name;
                row["x"] = Math.Round(point.X, 2);
                row["z"] = Math.Round(point.Z, 2);
                if (point.Milepost != null)
                {
                    row["mp"] = Math.Round(point.Milepost.Value, 1);
                    if (!string.IsNullOrEmpty(point.Prefix)) row["pre"] = point.Prefix;
                    // Written only above 1, so 0 and 1 both read back as 0.
                    if (point.Track > 1) row["trk"] = point.Track;
                }
                if (point.Heading != null)
                    row["hdg"] = Math.Round(point.Heading.Value, 1);
                arr.Add(row);
            }
            // Replaces this save's array and leaves every other save's as it was.
            saves[_save ?? ""] = arr;
            return Save();
        }

        // Writes the file through a temporary one.
        static string Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                // The full text goes to a temporary file first, so a failed write leaves the old
                // file in place.
                string tmp = FilePath + ".tmp";
                File.WriteAllText(tmp, _file.ToString(Newtonsoft.Json.Formatting.Indented));
                // File.Move doesn't overwrite, so the old file goes first.
                if (File.Exists(FilePath)) File.Delete(FilePath);
                File.Move(tmp, FilePath);
                return null;
            }
            catch (Exception e)
            {
                LiveMapMod.Log?.Warning("Live map: couldn't save " + FilePath + ": " + e.Message);
                return e.Message;
            }
        }

        /// <summary>
        /// Empty until Current reads a save.
        /// </summary>
        static List<DetectorPoint> _current = new List<DetectorPoint>();
    }

    // Remembered position, size, layers and visibility of the in-game map
    // panel, kept in map.json.
    internal sealed class MapPrefs
    {
        /// <summary>
        /// Json.NET maps these public fields to JSON keys of the same names.
        /// </summary>
        public float x, y, w, h;
        public MapLayers layers = new MapLayers();
        public bool panel = true;

        static string FilePath
        {
            get { return Path.Combine(LiveMapMod.Directory ?? "", "map.json"); }
        }

        public static MapPrefs Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    // A file that deserializes to null falls back to the defaults.
                    var prefs = Newtonsoft.Json.JsonConvert.DeserializeObject<MapPrefs>(File.ReadAllText(FilePath)) ?? new MapPrefs();
                    if (prefs.layers == null) prefs.layers = new MapLayers();
                    prefs.layers.Fix();
                    return prefs;
                }
            }
            catch (Exception e)
            {
                LiveMapMod.Log?.Warning("In-game map: couldn't read map.json (" + e.Message + "); starting fresh");
            }
            return new MapPrefs();
        }

        public void Save()
        {
            // Written in place, without the temporary file that Detectors.Save uses.
            try { File.WriteAllText(FilePath, Newtonsoft.Json.JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented)); }
            catch (Exception e) { LiveMapMod.Log?.Warning("In-game map: couldn't save map.json (" + e.Message + ")"); }
        }
    }
}
