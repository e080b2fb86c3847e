using System;
using System.Collections.Generic;
using System.Reflection;
using Game.State;
using Model;
using UnityEngine;
using VoiceRadio;
using Track.Signals;

namespace Briritor.LiveMap
{
    // Makes the detectors talk on the radio. This happens only for a player alone or for the host.
    // Each report is said in the detectors' recorded voice. When those clips aren't there, Windows' text-to-speech says the words.
    internal sealed class DetectorCaller : MonoBehaviour
    {
        /// <summary>
        /// Seconds between passes: 0.2 gives five passes a second. Unscaled time is used, so a
        /// pause or a changed time scale doesn't change the pace.
        /// </summary>
        private const float Every = 0.2f;
        /// <summary>
        /// A report that has waited longer than this many seconds is dropped without being said.
        /// </summary>
        private const float SayWithin = 30f;

        private float _next;
        private readonly DetectorWatch _watch = new DetectorWatch();
        private readonly List<DetectorCar> _cars = new List<DetectorCar>();
        /// <summary>
        /// Miles per hour by train number. ReadCars refills this on every pass.
        /// </summary>
        private readonly Dictionary<int, double> _mph = new Dictionary<int, double>();
        /// <summary>
        /// Car ids get small numbers in the order they're first seen, counting from 1. Nothing is
        /// ever removed, so a car keeps its number while this component lives.
        /// </summary>
        private readonly Dictionary<string, int> _numbers = new Dictionary<string, int>();
        // Axle counts by car id, worked out once per car.
        private readonly Dictionary<string, int> _axles = new Dictionary<string, int>();
        /// <summary>
        /// No detector version has been seen yet.
        /// </summary>
        private int _version = -1;
        private bool _warnedVoice;
        private bool _warnedOff;
        private readonly Queue<Line> _say = new Queue<Line>();

        /// <summary>
        /// One report waiting its turn. Clips may be null. At is when it was queued, and Say uses
        /// it for the age check.
        /// </summary>
        private struct Line
        {
            public string Speaker;
            public string Words;
            public List<string> Clips;
            public float At;
        }

        /// <summary>
        /// This field is read by reflection. When it isn't found, this and the property below are
        /// null, and Axles keeps its default.
        /// </summary>
        private static readonly FieldInfo TruckField = typeof(Car).GetField("_truckDefinition", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly PropertyInfo AxlesProperty = TruckField?.FieldType.GetProperty("NumberOfAxles");

        // When the milepost naming is next tried, and for which save.
        private float _nextNaming;
        private string _namingFor;
        private bool _warnedNaming;

        void Update()
        {
            float now = Time.unscaledTime;
            if (now < _next) return;
            _next = now + Every;
            try
            {
                // Say comes first, so a report queued by Watch goes out on the next pass at the
                // earliest. A failure in Say skips Watch for that pass.
                Say(now);
                Watch(now);
            }
            catch (Exception e)
            {
                // Try again in a while: this runs five times a second, and a failure that repeats must not
                // be logged every one of them.
                _next = now + 5f;
                LiveMapMod.Log?.Error(e, "Live map: talking detectors had a problem");
            }
        }

        // Only a player alone or the host watches the detectors.
        private void Watch(float now)
        {
            string role = Snapshot.Role();
            if (!Snapshot.InGame || (role != "alone" && role != "host") || !Detectors.On)
            {
                // The watch is reset whenever watching stops, so it starts afresh when watching
                // resumes.
                _watch.Reset();
                return;
            }
            List<DetectorPoint> points = Detectors.Current;
            if (Detectors.Version != _version)
            {
                _watch.Reset();          // the detectors changed: start watching afresh
            }
            // Named after the check, and its version taken as seen: a rename changes no detector,
            // so a train over one stays in the watch.
            Rename(now, points);
            _version = Detectors.Version;
            // Without detectors the cars aren't read at all.
            if (points.Count == 0) return;
            ReadCars();
            List<DetectorReport> reports = _watch.Update(now, points, _cars, _mph);
            if (reports.Count == 0) return;
            string railroad = Snapshot.RailroadName();
            foreach (DetectorReport report in reports)
            {
                string words = DetectorWatch.Words(railroad, report);
                LiveMapMod.Log?.Info("Live map: " + words);
                _say.Enqueue(new Line
                {
                    Speaker = DetectorWatch.Speaker(report.Detector),
                    Words = words,
                    Clips = DetectorVoice.Fit(railroad, report),
                    At = now,
                });
                // Keep no more than ten reports waiting.
                if (_say.Count > 10) _say.Dequeue();
            }
        }

        // Names the detectors by milepost. The first try comes five seconds after a save opens.
        // After that it tries every fifteen seconds while any detector has no name.
        // If the track couldn't be read, it waits a minute before trying again.
        private void Rename(float now, List<DetectorPoint> points)
        {
            string save = Snapshot.SaveName() ?? "";
            if (_namingFor != save) { _namingFor = save; _nextNaming = now + 5f; DetectorMileposts.Forget(); }
            if (now < _nextNaming) return;
            // This is set before the work, so the fifteen seconds hold whether or not anything is
            // left to name. A failure below lengthens the wait to a minute.
            _nextNaming = now + 15f;
            bool any = false;
            foreach (DetectorPoint point in points) if (point.Milepost == null) { any = true; break; }
            if (!any) return;                                // this save is already named: nothing to read the track for
            try
            {
                MapTrack table = DetectorMileposts.Track();
                int renamed = 0;
                foreach (DetectorPoint point in points)
                    if (point.Milepost == null)
                    {
                        string was = point.Name;
                        if (DetectorMileposts.Name(point, table, points, false))
                        {
                            renamed++;
                            LiveMapMod.Log?.Info("Live map: the detector at " + was + " is " + point.Name + " now");
                        }
                    }
                // Detectors.Changed is called only when at least one detector got a new name.
                if (renamed > 0) Detectors.Changed();
            }
            catch (Exception e)
            {
                _nextNaming = now + 60f;         // the track isn't readable yet, or at all: look again in a minute
                // Logged once for the life of this component. Later failures only wait.
                if (_warnedNaming) return;
                _warnedNaming = true;
                LiveMapMod.Log?.Warning("Live map: couldn't name detectors by milepost yet: " + e.Message);
            }
        }

        /// <summary>
        /// Says at most one report per pass, oldest first. A report that can't go out yet stays at
        /// the head and holds back the rest.
        /// </summary>
        private void Say(float now)
        {
            // Whether talk is on or off, things said too long ago are forgotten, so that switching it on doesn't start
            // with a stale list.
            while (_say.Count > 0 && now - _say.Peek().At > SayWithin)
            {
                _say.Dequeue();
                LiveMapMod.Log?.Info("Live map: a detector's report wasn't said: the radio stayed busy");
            }
            if (_say.Count == 0) return;
            // Nothing to say it with: the recorded voice is missing and Windows' voice isn't there.
            if (!DetectorVoice.Ready && !RadioTap.CanSpeakText)
            {
                if (!_warnedVoice)
                {
                    _warnedVoice = true;
                    LiveMapMod.Log?.Warning("Live map: detectors can't talk here: their recorded voice is missing and there's no Windows text-to-speech");
                }
                // Reports are thrown away, not held, while nothing can say them.
                _say.Clear();
                return;
            }
            if (!RadioTap.ModVoicesOn)
            {
                if (!_warnedOff)
                {
                    _warnedOff = true;
                    LiveMapMod.Log?.Info("Live map: detectors are quiet: Voices from other mods is off in RailCom (F9, Radio)");
                }
                _say.Clear();
                return;
            }
            // Voices are on again, so turning them off later logs the notice once more.
            _warnedOff = false;
            int channel = RadioTap.DetectorChannel;
            // A busy or unusable channel leaves the queue as it is. Reports that wait past
            // SayWithin are dropped at the top of Say.
            if (!RadioTap.CanTransmitOn(channel)) return;
            Line line = _say.Peek();
            // The detector's recorded voice, transmitted under the detector's name.
            float[] voice = line.Clips == null ? null : DetectorVoice.Line(line.Clips, out _);
            if (voice != null && voice.Length > 0)
            {
                _say.Dequeue();
                RadioTap.TransmitOn(channel, line.Speaker, voice, voice.Length);
                RadioTap.TransmitEnd(line.Speaker);
                return;
            }
            // Otherwise Windows' voice says the words.
            if (!RadioTap.CanSpeakText) { _say.Dequeue(); return; }
            // The report leaves the queue only once the radio has taken it.
            if (RadioTap.TransmitTextOn(channel, line.Speaker, line.Words, DetectorWatch.Voice))
                _say.Dequeue();
            // Otherwise the reports stayed queued, and the next call to Say says them.
        }

        /// <summary>
        /// Rebuilds _cars and _mph from each locomotive's coupled group, so cars reached from no
        /// locomotive aren't listed. A car is listed once, under the first locomotive whose group
        /// reaches it. The other locomotives of that group are then skipped.
        /// </summary>
        private void ReadCars()
        {
            _cars.Clear();
            _mph.Clear();
            TrainController tc = TrainController.Shared;
            if (tc == null) return;
            // 1 m/s is 2.23694 mph, so 10 m/s gives about 22.4 mph.
            float mphPerMps = 2.23694f;
            var handled = new HashSet<Car>();
            foreach (Car car in tc.Cars)
            {
                BaseLocomotive loco = car as BaseLocomotive;
                if (loco == null || loco.IsInBardo || handled.Contains(loco)) continue;
                List<Car> group = Snapshot.Coupled(loco);
                // The loco itself always belongs to its group, even if the coupled list leaves it
                // out.
                if (!group.Contains(loco)) group.Add(loco);
                // The whole train is one number here, the lowest number among its locomotives, and it moves at the loco's speed.
                int train = 0;
                foreach (Car member in group)
                    if (member is BaseLocomotive)
                    {
                        int locomotive = Number(member.id);
                        // Locos numbered 7 and 3 make train 3. Numbers follow first-seen order, so
                        // a train keeps its number while that loco stays in it.
                        if (locomotive > 0 && (train == 0 || locomotive < train)) train = locomotive;
                    }
                // This happens only when no locomotive in the group has an id.
                if (train == 0) continue;
                _mph[train] = Math.Abs(loco.velocity) * mphPerMps;
                foreach (Car member in group)
                {
                    // A car is marked handled even when it's then skipped for being in bardo or
                    // having no position.
                    if (member == null || !handled.Add(member) || member.IsInBardo) continue;
                    Vector3[] p = member.LastBodyPosition;
                    if (p == null || p.Length < 2) continue;
                    _cars.Add(new DetectorCar
                    {
                        Id = Number(member.id),
                        Train = train,
                        Axles = Axles(member),
                        Fx = p[0].x, Fz = p[0].z,
                        Rx = p[1].x, Rz = p[1].z,
                        Length = member.carLength,
                        Hotbox = member.HasHotbox,
                        Handbrake = member.air != null && member.air.handbrakeApplied,
                        Derailed = member.IsDerailed,
                        Name = member.DisplayName,
                    });
                }
            }
        }

        private int Number(string id)
        {
            // 0 means no id. Any real id gets 1 or more.
            if (string.IsNullOrEmpty(id)) return 0;
            int n;
            if (!_numbers.TryGetValue(id, out n)) { n = _numbers.Count + 1; _numbers[id] = n; }
            return n;
        }

        private int Axles(Car car)
        {
            // Cars without an id share one cached count. The fallback of 4 is cached too, so a
            // failed read isn't tried again.
            string id = car.id ?? "";
            int cached;
            if (_axles.TryGetValue(id, out cached)) return cached;
            int axles = 4;                      // the common case
            try
            {
                int steam = car is SteamLocomotive ? SteamAxles(car.Definition) : 0;
                object truck = TruckField?.GetValue(car);
                // A steam count from 1 to 24 wins. Otherwise a truck count from 1 to 8 is doubled,
                // as for two trucks a car: 2 gives 4 and 3 gives 6. Anything else keeps 4.
                if (steam > 0 && steam <= 24) axles = steam;
                else if (truck != null && AxlesProperty != null)
                {
                    object value = AxlesProperty.GetValue(truck);
                    if (value is int && (int)value > 0 && (int)value <= 8) axles = (int)value * 2;
                }
            }
            catch (Exception) { }
            _axles[id] = axles;
            return axles;
        }

        // A steam loco's axles come from its definition: its own wheelsets, plus those of every engine set.
        // The result is 0 when the definition lists none.
        private static int SteamAxles(object definition)
        {
            if (definition == null) return 0;
            Type type = definition.GetType();
            int axles = SumAxles(type.GetProperty("Wheelsets")?.GetValue(definition));
            var engines = type.GetProperty("EngineSets")?.GetValue(definition) as System.Collections.IEnumerable;
            if (engines != null)
                foreach (object engine in engines)
                    if (engine != null) axles += SumAxles(engine.GetType().GetProperty("Wheelsets")?.GetValue(engine));
            return axles;
        }

        /// <summary>
        /// A count outside 1 to 12, a null entry or a missing property adds nothing.
        /// </summary>
        private static int SumAxles(object wheelsets)
        {
            int axles = 0;
            var list = wheelsets as System.Collections.IEnumerable;
            if (list == null) return 0;
            foreach (object wheelset in list)
            {
                if (wheelset == null) continue;
                object number = wheelset.GetType().GetProperty("NumberOfAxles")?.GetValue(wheelset);
                if (number is int && (int)number > 0 && (int)number <= 12) axles += (int)number;
            }
            return axles;
        }
    }
}
