using System;
using System.Collections.Generic;
using System.IO;
using Model;
using Model.Ops;
using Newtonsoft.Json;
using UnityEngine;

namespace Briritor.LiveMap
{
    // The railroad's news, kept in its own news.json:
    //   arrive / depart  a train comes to a stop at a place (a town or a station), and again
    //                    when it leaves,
    //   spot             rail cars left at a spot - batched, and a lot spotted together is told
    //                    as "30 cars spotted",
    //   hotbox           a journal bearing has overheated,
    //   derail           a car jumps the track,
    //   join / leave     a player comes or goes,
    //   fuel             an engine runs low on fuel,
    //   weather          the weather's gone, or come, or turned,
    //   online           the railroad came up.
    internal static class News
    {
        /// <summary>
        /// The file keeps the last 30 items. Each upload sends only the newest 15, so older items
        /// live on disk only.
        /// </summary>
        internal const string FileName = "news.json";
        private const int Keep = 30;          // kept on disk
        private const int SendCount = 15;

        // When a train counts as having come to a stop: under this speed, for this long.
        private const float StopSeconds = 12f;

        // A train counts as having left a place when it gets this much past its edge.
        private const float LeaveMargin = 60f;

        // Stations (passenger stops) reach further than anything else - a platform can run
        // the length of the town.
        private const float StationReach = 120f;

        // A train that comes BACK to the spot it left (shunting, or a station track further
        // down) within this long is the same visit, not a second arrival and departure.
        private const float ComeBackSeconds = 180f;

        // A spot's report waits for the cars to stop arriving - a consist's cars appear
        // over a scan or two, and they're all one report.
        private const float SpotQuietSeconds = 20f;

        // A player who stops being seen for this long has left.
        private const float PlayerGoneSeconds = 10f;

        // The weather has to HOLD for this long before it's reported, so a cloud rolling
        // over doesn't flicker between "rain" and "dry" - and the first weather ever seen
        // (start of game) is taken as the weather's state, not news.
        private const float WeatherSteadySeconds = 120f;

        /// <summary>
        /// Saves are throttled: End writes at most once per 10 seconds, and only while something
        /// new is unsaved.
        /// </summary>
        private const float SaveEverySeconds = 10f;
        /// <summary>
        /// The stations and areas are re-read at most once a minute, and the cached list is used in
        /// between.
        /// </summary>
        private const float PlacesEverySeconds = 60f;

        // A fuel or coal gauge counts as low once, and comes back into the news only after
        // it's been put back to at least this.
        private const int FuelLow = 15;
        /// <summary>
        /// Between FuelLow and FuelOk (16-29) a gauge neither reports nor re-arms. So a gauge
        /// hovering around 15 is told once, not on every wobble.
        /// </summary>
        private const int FuelOk = 30;

        private static List<Place> _places;
        private static float _placesAt;

        /// <summary>
        /// Oldest first. Trimming always drops from the front, and Write walks it from the back.
        /// </summary>
        private static readonly List<Item> Items = new List<Item>();
        private static readonly Dictionary<int, TrainWatch> Trains = new Dictionary<int, TrainWatch>();
        private static readonly Dictionary<string, CarWatch> Cars = new Dictionary<string, CarWatch>();
        private static readonly Dictionary<string, SpotGroup> Spots = new Dictionary<string, SpotGroup>();
        private static readonly Dictionary<string, float> Players = new Dictionary<string, float>();   // player name, last seen
        private static readonly HashSet<string> LowFuel = new HashSet<string>();                       // car "id|gauge" currently low

        /// <summary>
        /// Reused each pass. The gone keys are collected first and removed after, because a
        /// dictionary can't be changed while it's being enumerated.
        /// </summary>
        private static readonly List<int> TrainsGone = new List<int>();
        private static readonly List<string> CarsGone = new List<string>();

        private static int _seq;
        private static string _railroad;
        private static bool _loaded;
        private static bool _started;       // in THIS session - the first batch is news the game came up with everything underway
        private static bool _quiet;         // the first sighting of a train/car/player after (re)starting - noted, not reported
        private static bool _fuelPrimed;    // the first gauges pass marks the engines already running low without a journey
        private static bool _playersPrimed; // the first player list just says who's there - not "X joined the game"
        private static bool _dirty;
        private static float _savedAt;
        private static float _now;
        /// <summary>
        /// -1 means the game clock isn't known yet. Items stamped with it go out as null game time.
        /// </summary>
        private static double _gameSeconds = -1;

        private static string _weather;           // the weather, as currently reported
        private static string _weatherNext;       // what it might have become
        private static float _weatherNextSince;

        /// <summary>
        /// Null when the mod has no directory. Then Restore reads nothing and Save writes nothing.
        /// </summary>
        private static string FilePath =>
            !string.IsNullOrEmpty(LiveMapMod.Directory) ? Path.Combine(LiveMapMod.Directory, FileName) : null;

        /// <summary>
        /// Serialized to news.json by field name, so renaming a field loses that value in files
        /// already saved.
        /// </summary>
        internal sealed class Item
        {
            public int s;                 // sequence, within the list
            public double g = -1;         // game time, seconds
            public long m;                // real UTC, milliseconds
            public string k;              // the kind of news
            public string t;              // the line of text
            public int? x, z;             // world position - for "go"ing to it on the map
            public int tr;                // train number (0 when not about a train)
            public int c;                 // lead car number (0 when not about one)
        }

        internal sealed class Saved
        {
            public string railroad;
            public int seq;
            public List<Item> items;
        }

        // A train between being stopped at a place and moving again.
        private sealed class TrainWatch
        {
            internal bool Seen;
            internal bool Moved;       // moving at least once since it last stopped - so a train that was ALREADY at a town when watching began isn't "arriving"
            internal Place At;         // where it's counted as stopped, null while moving or loose in the yard
            internal bool BackAgain;   // this stop is the same visit as one it just left: no second arrive/depart
            internal string LeftName;  // what it just left - a train round the corner turning back is the same visit
            internal string LeftTown;  // ...where, failing that: one building off into the street counts as the same spot
            internal float LeftAt;
            internal float StoppedSince = -1;
        }

        // A car as last seen: its train, its troubles, and where it's spotted.
        private sealed class CarWatch
        {
            internal bool Seen;
            internal Car Car;
            internal int Number;
            internal int Train;
            internal string TrainName;
            internal bool Hotbox;
            internal bool Derailed;
            internal string SpottedAt;
        }

        // What's left where, so a report of several is one line, not thirty.
        private sealed class SpotGroup
        {
            internal float Last;                  // last time a car was left here
            internal readonly HashSet<string> Cars = new HashSet<string>();
            internal readonly Dictionary<string, BaseLocomotive> By = new Dictionary<string, BaseLocomotive>();   // whose train, per car - the report's credited once per train
        }

        // ---- the places -------------------------------------------------------------------

        private sealed class Place
        {
            internal string Name;
            internal Vector3 At;
            internal float Reach;       // how close counts as there
            internal bool Station;
            internal string Town;       // the town this station's in, if there is one - see Places()
        }

        // Where a train is, told as a town rather than a point: the stations first (a
        // passenger stop is more specific than the town it's in), then the areas.
        // Nothing there -> no place -> no arrival.
        private static List<Place> Places()
        {
            // _now comes from Begin, so this cache is only as fresh as the last scan.
            if (_places != null && _now - _placesAt < PlacesEverySeconds) return _places;
            List<Place> list = new List<Place>();
            OpsController ops = OpsController.Shared;
            try
            {
                PassengerStop[] stops = ops != null ? ops.AllPassengerStops : null;
                if (stops != null)
                    foreach (PassengerStop stop in stops)
                    {
                        // One stop failing to read skips just that stop, not the whole list.
                        try
                        {
                            if (stop == null || !stop.IsEnabledReachable) continue;
                            IIndustryTrackDisplayable shown = stop;
                            if (string.IsNullOrEmpty(shown.DisplayName)) continue;
                            list.Add(new Place { Name = shown.DisplayName, At = shown.CenterPoint, Reach = StationReach, Station = true });
                        }
                        catch (Exception) { }
                    }
            }
            catch (Exception) { }
            try
            {
                if (ops != null && ops.Areas != null)
                    foreach (Area area in ops.Areas)
                    {
                        try
                        {
                            if (area == null || string.IsNullOrEmpty(area.name)) continue;
                            // Areas reach at least 60, however small their radius.
                            list.Add(new Place { Name = area.name, At = area.Position, Reach = Math.Max(60f, area.radius), Station = false });
                        }
                        catch (Exception) { }
                    }
            }
            catch (Exception) { }
            // A station's name is the station's OWN. Where a town's area covers the station,
            // the station also remembers that town's name.
            foreach (Place station in list)
            {
                if (!station.Station) continue;
                // The town is picked by relative distance, d / Reach, among the towns whose reach
                // covers the station. Example: 50 into a radius-100 town (0.5) beats 40 into a
                // radius-60 town (0.67).
                float best = float.MaxValue;
                foreach (Place town in list)
                {
                    if (town.Station) continue;
                    float dx = station.At.x - town.At.x, dz = station.At.z - town.At.z;
                    float d = (float)Math.Sqrt(dx * dx + dz * dz);
                    if (d > town.Reach) continue;
                    if (d / town.Reach >= best) continue;
                    best = d / town.Reach;
                    station.Town = town.Name;
                }
            }
            _places = list;
            _placesAt = _now;
            return list;
        }

        // Called once per scan, BEFORE the news scans, with the game clock and the
        // railroad: the saved list goes back on when the session does - IF it's the same
        // railroad.
        internal static void Begin(float now, double gameSeconds, string railroad)
        {
            _now = now;
            _gameSeconds = gameSeconds;
            // Quiet until End has finished the first pass of this session; Begin on the next scan
            // clears it.
            _quiet = !_started;
            if (!_started) Restore(railroad ?? "", gameSeconds);
        }

        private static void Restore(string railroad, double gameSeconds)
        {
            // The file is read once per process. Later restarts reuse the in-memory list and only
            // re-check the railroad.
            if (!_loaded)
            {
                _loaded = true;
                try
                {
                    string path = FilePath;
                    if (path != null && File.Exists(path))
                    {
                        Saved saved = JsonConvert.DeserializeObject<Saved>(File.ReadAllText(path));
                        if (saved != null && saved.items != null)
                        {
                            _railroad = saved.railroad ?? "";
                            // The sequence never goes back, so the map can still tell new items
                            // from ones it has seen.
                            _seq = Math.Max(_seq, saved.seq);
                            foreach (Item item in saved.items)
                                if (item != null && !string.IsNullOrEmpty(item.t)) Items.Add(item);
                        }
                    }
                }
                catch (Exception e)
                {
                    LiveMapMod.Log?.Warning("Live map: couldn't read news.json, starting a new news list (" + e.Message + ")");
                    // A file that fails halfway leaves nothing half-loaded.
                    Items.Clear();
                }
            }
            // Another railroad's news is dropped. Marking dirty rewrites the file under the new
            // name.
            if (_railroad != railroad)
            {
                Items.Clear();
                _railroad = railroad;
                _dirty = true;
            }
            // News stamped AFTER the game's own clock is a different playthrough peeking in:
            // drop it rather than showing tomorrow's news today.
            if (gameSeconds >= 0) Items.RemoveAll(item => item.g > gameSeconds + 60);
            // Last session's trains and cars are gone: what's kept is just news.
            foreach (Item item in Items) { item.tr = 0; item.c = 0; _seq = Math.Max(_seq, item.s); }
            // Trimmed again here, since the saved list may hold more than Keep.
            if (Items.Count > Keep) Items.RemoveRange(0, Items.Count - Keep);
        }

        // A train together - its consist coupled: where it's stopped counts as an arrival,
        // leaving it a departure.
        internal static void SeeTrain(int number, BaseLocomotive lead, int mph, List<Car> consist)
        {
            bool first = !Trains.TryGetValue(number, out TrainWatch watch);
            if (first) { watch = new TrainWatch(); Trains[number] = watch; }
            watch.Seen = true;
            string name = lead.DisplayName;
            // A train's first sighting, or any sighting in the quiet first pass, updates state
            // without making news.
            bool noteOnly = _quiet || first;

            if (watch.At != null)
            {
                float gap = Distance(consist, watch.At.At);
                // Leaving means the NEAREST car is past reach plus margin. For a station that's
                // 120 + 60 = 180. A gap of -1 (no positions yet) never counts as leaving.
                if (gap >= 0 && gap > watch.At.Reach + LeaveMargin)
                {
                    if (!noteOnly && !watch.BackAgain) Add("depart", name + " left " + watch.At.Name, Middle(lead), number, 0);
                    // On a same-visit stop, LeftAt isn't renewed, so the come-back window still
                    // runs from the first departure.
                    if (!watch.BackAgain)
                    {
                        watch.LeftName = watch.At.Name;
                        watch.LeftTown = watch.At.Station ? watch.At.Town : watch.At.Name;
                        watch.LeftAt = _now;
                    }
                    watch.At = null;
                    watch.BackAgain = false;
                }
            }
            // mph is whole numbers. 3 and up is moving and clears the stop clock. 1-2 is creeping.
            // Only 0 counts as stopped.
            if (mph >= 3) { watch.Moved = true; watch.StoppedSince = -1; return; }
            if (mph >= 1) return;                 // creeping isn't stopping - and doesn't reset the clock

            if (watch.StoppedSince < 0) watch.StoppedSince = _now;
            if (watch.At != null) return;

            if (noteOnly)
            {
                // At may come back null here. Moved = false makes even a train stopped at no place
                // move once before it can arrive anywhere.
                watch.At = PlaceOf(consist);      // already stopped when watching began: noted, not reported
                watch.Moved = false;
                return;
            }
            // An arrival needs both a move since the last stop and 12 seconds fully stopped.
            if (!watch.Moved || _now - watch.StoppedSince < StopSeconds) return;
            Place place = PlaceOf(consist);
            if (place == null) return;            // mid-line, or in the yard: not at a place
            watch.At = place;
            watch.Moved = false;
            // It counts as the same visit within 180 seconds of leaving, either at the very place
            // it left, or at a town area matching the town left. So a station in town T, then town
            // T's area, is one visit. A different station in the same town is a new arrival.
            watch.BackAgain = _now - watch.LeftAt < ComeBackSeconds &&
                              (watch.LeftName == place.Name || (!place.Station && place.Name == watch.LeftTown));
            if (watch.BackAgain) return;          // nipped back (a station track further down, or shunting): not a second arrival
            Add("arrive", place.Station ? name + " arrived at " + place.Name : name + " arrived in " + place.Name, Middle(lead), number, 0);
            // Only called for arrivals that made the news.
            Today.Arrived(lead);
        }

        // ---- players ----------------------------------------------------------------------

        // The players seen this scan, by display name.
        internal static void SeePlayers(List<string> names)
        {
            foreach (string name in names)
            {
                if (string.IsNullOrEmpty(name)) continue;
                // Before the first list is in, everyone present is just recorded.
                if (!Players.ContainsKey(name) && _playersPrimed) Add("join", name + " joined the game", null, 0, 0);
                Players[name] = _now;
            }
            // Gone for good - missing for a while: one that's momentarily off the list isn't
            // a departure.
            List<string> away = new List<string>();
            // A name missing for more than 10 seconds is dropped and reported, primed or not.
            foreach (KeyValuePair<string, float> player in Players)
                if (_now - player.Value > PlayerGoneSeconds) away.Add(player.Key);
            foreach (string name in away)
            {
                Players.Remove(name);
                Add("leave", name + " left the game", null, 0, 0);
            }
            _playersPrimed = true;
        }

        // The weather, as the map reads it. The first reading is the state the game started
        // in - kept, not reported; every change after it has to hold for a couple of minutes
        // first, so a passing cloud doesn't list a storm then a clear spell.
        internal static void SeeWeather(string name)
        {
            if (string.IsNullOrEmpty(name)) return;
            string kind = WeatherKind(name);
            // Until the first pass ends, whatever's read is taken as the state, with no news.
            if (_weather == null || _quiet) { _weather = kind; return; }
            // Going back to the current weather cancels the pending change.
            if (kind == _weather) { _weatherNext = null; return; }
            // A new candidate restarts the 120-second clock, so weather flipping between two kinds
            // never reports.
            if (kind != _weatherNext) { _weatherNext = kind; _weatherNextSince = _now; return; }
            if (_now - _weatherNextSince < WeatherSteadySeconds) return;
            string was = _weather;
            _weather = kind;
            _weatherNext = null;
            Add("weather", WeatherNews(was, kind), null, 0, 0);
        }

        // The kind of weather, whatever the preset is called: read from the words in its name.
        internal static string WeatherKind(string name)
        {
            // The order of the checks matters. "thunderstorm rain" is storm, and "snow showers" is
            // snow before "shower" is seen as rain. Anything unmatched is dry.
            string lower = name.ToLowerInvariant();
            if (lower.Contains("thunder") || lower.Contains("storm")) return "storm";
            if (lower.Contains("snow") || lower.Contains("flurr") || lower.Contains("blizzard") || lower.Contains("sleet")) return "snow";
            if (lower.Contains("rain") || lower.Contains("drizzle") || lower.Contains("shower")) return "rain";
            if (lower.Contains("fog") || lower.Contains("mist")) return "fog";
            return "dry";
        }

        // Told by WHAT it became, not "weather changed".
        private static string WeatherNews(string was, string now)
        {
            switch (now)
            {
                case "storm": return "A thunderstorm rolled in";
                case "snow": return was == "rain" || was == "storm" ? "The rain turned to snow" : "It started to snow";
                case "rain": return was == "snow" ? "The snow turned to rain" : was == "storm" ? "The storm passed, but it's still raining" : "It started to rain";
                case "fog": return "Fog rolled in";
                // Reached only when the new kind is dry. The old kind differs from the new one, so
                // the last branch only ever follows fog.
                default:
                    switch (was)
                    {
                        case "rain": return "The rain stopped";
                        case "snow": return "The snow stopped";
                        case "storm": return "The storm passed";
                        default: return "The fog lifted";
                    }
            }
        }

        // ---- cars -------------------------------------------------------------------------

        // Known cars: what's still where it was, what's left, and what the cars this pass
        // say about themselves (a hotbox, a derailment).
        internal static void SeeCar(Car car, int number, int train, BaseLocomotive lead, string spottedAt)
        {
            string id = car.id;
            if (string.IsNullOrEmpty(id)) return;
            bool first = !Cars.TryGetValue(id, out CarWatch watch);
            if (first) { watch = new CarWatch(); Cars[id] = watch; }
            watch.Seen = true;
            watch.Car = car;
            watch.Number = number;
            watch.Train = train;
            watch.TrainName = lead != null ? lead.DisplayName : null;
            // Conditions already present at a car's first sighting are recorded, not reported.
            // Hotbox and derail are told only on the change from false to true.
            bool quiet = _quiet || first;

            bool hotbox = car.HasHotbox;
            if (hotbox && !watch.Hotbox && !quiet) Add("hotbox", "Hotbox on " + car.DisplayName + InTrain(watch), Middle(car), train, number);
            watch.Hotbox = hotbox;
            bool derailed = car.IsDerailed;
            if (derailed && !watch.Derailed && !quiet) Add("derail", car.DisplayName + InTrain(watch) + " derailed", Middle(car), train, number);
            watch.Derailed = derailed;

            // Moving away from a spot takes the car out of its old group; a group emptied this way
            // is dropped unreported.
            if (spottedAt != watch.SpottedAt)
            {
                if (watch.SpottedAt != null && Spots.TryGetValue(watch.SpottedAt, out SpotGroup from))
                {
                    from.Cars.Remove(id);
                    from.By.Remove(id);
                    if (from.Cars.Count == 0) Spots.Remove(watch.SpottedAt);
                }
                watch.SpottedAt = spottedAt;
                // A car already sitting at a spot when watching began keeps its spot but joins no
                // group, so it's never reported as spotted.
                if (spottedAt != null && !quiet)
                {
                    if (!Spots.TryGetValue(spottedAt, out SpotGroup into))
                    {
                        into = new SpotGroup();
                        Spots[spottedAt] = into;
                    }
                    into.Cars.Add(id);
                    into.By[id] = lead;
                    // Each newly left car pushes the report back. The group reports 20 seconds
                    // after its LAST car arrived.
                    into.Last = _now;
                }
            }
        }

        // End of a pass: the cars and trains that weren't seen this pass are gone; a spot
        // that's been quiet for a while is reported.
        internal static void End()
        {
            TrainsGone.Clear();
            foreach (KeyValuePair<int, TrainWatch> pair in Trains)
            {
                if (!pair.Value.Seen) TrainsGone.Add(pair.Key);
                pair.Value.Seen = false;
            }
            foreach (int number in TrainsGone) Trains.Remove(number);
            CarsGone.Clear();
            foreach (KeyValuePair<string, CarWatch> pair in Cars)
            {
                if (!pair.Value.Seen) CarsGone.Add(pair.Key);
                pair.Value.Seen = false;
            }
            foreach (string id in CarsGone)
            {
                CarWatch watch = Cars[id];
                if (watch.SpottedAt != null && Spots.TryGetValue(watch.SpottedAt, out SpotGroup from))
                {
                    from.Cars.Remove(id);
                    if (from.Cars.Count == 0) Spots.Remove(watch.SpottedAt);
                }
                Cars.Remove(id);
            }

            List<string> done = null;
            foreach (KeyValuePair<string, SpotGroup> pair in Spots)
            {
                if (_now - pair.Value.Last < SpotQuietSeconds) continue;
                (done ?? (done = new List<string>())).Add(pair.Key);
            }
            if (done != null)
                foreach (string where in done)
                {
                    // Taken out of Spots before reporting, so each group reports once.
                    SpotGroup group = Spots[where];
                    Spots.Remove(where);
                    ReportSpotted(where, group);
                }

            // "online" goes in after the first pass has primed everything. Reset clears _started,
            // so it is told again after a reset.
            if (!_started)
            {
                _started = true;
                Add("online", "The railroad came online", null, 0, 0);
            }
            if (_dirty && _now - _savedAt >= SaveEverySeconds) Save();
        }

        // A report of the cars that have arrived at a spot - one line, whether it's one car
        // being spotted or a train's worth of them.
        private static void ReportSpotted(string where, SpotGroup group)
        {
            int count = 0;
            float sx = 0, sz = 0;
            int near = 0;
            CarWatch first = null;
            foreach (string id in group.Cars)
            {
                // Cars that have gone or moved to another spot since joining are left out of the
                // count.
                if (!Cars.TryGetValue(id, out CarWatch watch) || watch.SpottedAt != where) continue;
                count++;
                first = watch;
                if (group.By.TryGetValue(id, out BaseLocomotive lead)) Today.Spotted(lead);
                Vector3? middle = Middle(watch.Car);
                if (middle == null) continue;
                sx += middle.Value.x;
                sz += middle.Value.z;
                near++;
            }
            if (count == 0) return;
            // The report's position is the average of the cars that have one, on the ground plane.
            Vector3? at = near > 0 ? new Vector3(sx / near, 0, sz / near) : (Vector3?)null;
            // One car is named and linked by its number. Several give only a count, with no car.
            if (count == 1)
                Add("spot", first.Car.DisplayName + " spotted at " + where, at, 0, first.Number);
            else
                Add("spot", count + " cars spotted at " + where, at, 0, 0);
        }

        private static string InTrain(CarWatch watch)
        {
            // Empty when there's no train name, or when the car's number equals the train number.
            if (string.IsNullOrEmpty(watch.TrainName) || watch.Train == watch.Number) return "";
            return " in " + watch.TrainName + "'s train";
        }

        // ---- low-fuel gauges --------------------------------------------------------------

        // The gauges, as each scan reads them: once low after they've been fine, told a
        // single time.
        internal static void SeeGauges(Car car, List<KeyValuePair<string, int>> gauges)
        {
            if (gauges == null || string.IsNullOrEmpty(car.id)) return;
            // The car may not have been seen by SeeCar. Then the car's own name is used and train
            // and car are 0.
            Cars.TryGetValue(car.id, out CarWatch watch);
            foreach (KeyValuePair<string, int> gauge in gauges)
            {
                string key = car.id + "|" + gauge.Key;
                if (gauge.Value >= FuelOk) { LowFuel.Remove(key); continue; }
                if (gauge.Value > FuelLow) continue;
                // Add fails when the gauge is already low, so it's told once per dip. Example: 40
                // -> 12 reports, 12 -> 20 -> 10 says nothing, 35 re-arms, 14 reports again. Gauges
                // low in the first pass are marked without news.
                if (!LowFuel.Add(key) || !_fuelPrimed) continue;
                string who = watch != null && !string.IsNullOrEmpty(watch.TrainName) ? watch.TrainName : car.DisplayName;
                Add("fuel", string.Format("{0} is low on {1} ({2}%)", who, gauge.Key.ToLowerInvariant(), gauge.Value),
                    Middle(car), watch != null ? watch.Train : 0, watch != null ? watch.Number : 0);
            }
        }

        // The first gauges pass is done: the engines running low then are noted, not news.
        internal static void GaugesDone() => _fuelPrimed = true;

        // ---- the model --------------------------------------------------------------------

        // "ev": one flat array per event, NEWEST first, and the most recent ones only:
        // [seq, gameSeconds, millis, kind, text, x, z, train, lead car]. The hash folds in
        // the sequence and the count - a fresh event IS a change.
        internal static void Write(JsonOut j, ref int hash)
        {
            j.Name("ev").Arr();
            int sent = 0;
            // Newest first, at most SendCount, whatever Items holds.
            for (int i = Items.Count - 1; i >= 0 && sent < SendCount; i--, sent++)
            {
                Item item = Items[i];
                j.Arr().Val(item.s);
                if (item.g >= 0) j.Val((long)item.g); else j.Null();  // gameSeconds, null when the game hasn't loaded yet
                j.Val(item.m).Val(item.k).Val(item.t);
                // Position goes out as a pair or as two nulls, never half.
                if (item.x != null && item.z != null) j.Val(item.x.Value).Val(item.z.Value); else j.Null().Null();
                j.Val(item.tr).Val(item.c).EndArr();
            }
            j.EndArr();
            // _seq changes with every new item. Count changes when a restore or a railroad switch
            // drops items without adding any.
            hash = Protocol.Mix(Protocol.Mix(hash, _seq), Items.Count);
        }

        /// <summary>
        /// Items, the sequence and the railroad survive a reset. The next Begin re-checks them
        /// against the railroad then in play.
        /// </summary>
        internal static void Reset()
        {
            if (_dirty) Save();
            Trains.Clear();
            Cars.Clear();
            Spots.Clear();
            Players.Clear();
            LowFuel.Clear();
            _places = null;
            _started = false;
            _fuelPrimed = false;
            _playersPrimed = false;
            _weather = null;
            _weatherNext = null;
        }

        private static void Add(string kind, string text, Vector3? at, int train, int car)
        {
            Item item = new Item
            {
                s = ++_seq,
                g = _gameSeconds,
                m = Snapshot.NowMs(),
                k = kind,
                t = text,
                tr = train,
                c = car,
            };
            if (at != null) { item.x = Snapshot.Tenths(at.Value.x); item.z = Snapshot.Tenths(at.Value.z); }
            Items.Add(item);
            // Trimmed on every add, so the list never holds more than Keep.
            if (Items.Count > Keep) Items.RemoveRange(0, Items.Count - Keep);
            _dirty = true;
            LiveMapMod.Log?.Info("Live map news: " + text);
        }

        internal static void Flush()
        {
            if (_dirty) Save();
        }

        internal static void Save()
        {
            // Cleared before writing. A failed write isn't retried until new news marks the list
            // dirty again.
            _dirty = false;
            _savedAt = _now;
            string path = FilePath;
            if (path == null) return;
            try
            {
                string json = JsonConvert.SerializeObject(new Saved { railroad = _railroad ?? "", seq = _seq, items = Items });
                // The new file is written aside and then moved in, so a failed write doesn't touch
                // the old news.json. File.Move won't replace an existing file, hence the delete
                // first.
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, json);
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
            }
            catch (Exception e)
            {
                LiveMapMod.Log?.Warning("Live map: couldn't save news.json (" + e.Message + ")");
            }
        }

        private static Vector3? Middle(Car car)
        {
            try
            {
                // The middle of the body's two ends. Anything missing or throwing gives null,
                // which callers skip.
                Vector3[] ends = car != null ? car.LastBodyPosition : null;
                if (ends == null || ends.Length < 2) return null;
                return (ends[0] + ends[1]) * 0.5f;
            }
            catch (Exception) { return null; }
        }

        // How far the nearest car of the consist is from a point (-1 when no car has a position yet).
        private static float Distance(List<Car> consist, Vector3 point)
        {
            float nearest = -1f;
            foreach (Car candidate in consist)
            {
                Vector3? at = Middle(candidate);
                if (at == null) continue;
                // Horizontal distance only; height is ignored.
                float dx = at.Value.x - point.x, dz = at.Value.z - point.z;
                float d = (float)Math.Sqrt(dx * dx + dz * dz);
                if (nearest < 0 || d < nearest) nearest = d;
            }
            return nearest;
        }

        // The closest place the consist is within reach of, preferring stations (a
        // passenger stop is the more specific answer where one covers the spot).
        private static Place PlaceOf(List<Car> consist)
        {
            Place best = null;
            float bestRatio = float.MaxValue;
            foreach (Place place in Places())
            {
                // Once a station is the best, areas aren't considered again.
                if (best != null && best.Station && !place.Station) continue;
                float d = Distance(consist, place.At);
                if (d < 0 || d > place.Reach) continue;
                float ratio = d / place.Reach;
                // A station displaces an area whatever the ratios: an area at 0.2 loses to a
                // station at 0.9. Like beats like only by a lower ratio.
                if (best != null && !(place.Station && !best.Station) && ratio >= bestRatio) continue;
                best = place;
                bestRatio = ratio;
            }
            return best;
        }
    }
}
