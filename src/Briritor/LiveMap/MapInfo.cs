/*
 * Turns the live map model into the words the interface shows: the tooltip for whatever is under
 * the pointer, one summary row per train, the coupled cars of one train, and the search list. Each
 * entry point reads MapModel's tables and helpers (Info, ProblemLevel, LeadOf, ConsistOf,
 * IndustryCars) and builds fresh result objects. Gauge and condition percentages become levels 0,
 * 1 or 2, and LevelColor turns a level into green, amber or red, so tooltips and train rows colour
 * readouts the same way. Search folds the typed text and every candidate name with MapModel.Fold,
 * ranks the matches and returns at most eight.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Briritor.LiveMap
{
    // Everything about one thing on the map: its read-out, its tooltip and its search entry.
    // The same wording is shared by the tooltip, the search names and the details panel.
    internal static class MapInfo
    {
        /// <summary>
        /// Condition below 30 counts as worn: it colours red through ConditionLevel, and Trains
        /// lists such a car by name in the wear line.
        /// </summary>
        public const int Worn = 30;
        /// <summary>
        /// Condition from 30 up to just under 60 colours amber; 60 and above is green.
        /// </summary>
        public const int Fair = 60;

        /// <summary>
        /// Maps a train's Mode string to its display words; a mode missing from this table adds
        /// nothing to the train's meta line.
        /// </summary>
        static readonly Dictionary<string, string> Modes = new Dictionary<string, string>
        {
            { "Off", "Manual" }, { "Road", "Road mode" }, { "Yard", "Yard mode" }, { "Waypoint", "Waypoint mode" }
        };

        /// <summary>
        /// Tie-break for Search after the match rank: trains first, cars last, and any kind not
        /// listed sorts as 9.
        /// </summary>
        static readonly Dictionary<string, int> KindOrder = new Dictionary<string, int>
        {
            { "train", 0 }, { "player", 1 }, { "station", 2 }, { "town", 3 }, { "industry", 4 }, { "car", 5 }
        };

        /// <summary>
        /// Builds the count with invariant thousands grouping plus the singular or plural word,
        /// e.g. (1, "car", "cars") gives "1 car", (1200, ...) gives "1,200 cars", and zero takes
        /// the plural: "0 cars".
        /// </summary>
        public static string Plural(int count, string one, string many)
        {
            return count.ToString("N0", CultureInfo.InvariantCulture) + " " + (count == 1 ? one : many);
        }

        // Whole numbers keep their grouping ("2,660").
        static string N(int value)
        {
            return value.ToString("N0", CultureInfo.InvariantCulture);
        }

        // The level a 0..100 gauge should be coloured with.
        public static int GaugeLevel(double percent) { return percent < 15 ? 2 : percent < 35 ? 1 : 0; }
        /// <summary>
        /// Both level functions use strict less-than, so a gauge at 20 is level 1 (15 to under 35)
        /// and a condition of exactly 30 is level 1, not 2.
        /// </summary>
        public static int ConditionLevel(double percent) { return percent < Worn ? 2 : percent < Fair ? 1 : 0; }

        /// <summary>
        /// Any level other than 2 or 1, including out-of-range values, gets green.
        /// </summary>
        public static uint LevelColor(int level)
        {
            return level == 2 ? MapColor.Red : level == 1 ? MapColor.Amber : MapColor.Green;
        }

        // A straight line distance as plain words, in miles once it is more than a few hundred yards.
        public static string DistanceWords(double meters)
        {
            // MapPainter.Mile sets how many map units make a mile, so this is the distance in
            // miles.
            var miles = meters / MapPainter.Mile;
            // From 0.2 miles up: one decimal below 10 miles (3.46 gives "3.5 miles away"), a whole
            // number from 10 up (12.6 gives "13 miles away").
            if (miles >= 0.2)
                return (miles < 10 ? miles.ToString("0.0", CultureInfo.InvariantCulture) :
                    Math.Round(miles).ToString(CultureInfo.InvariantCulture)) + " miles away";
            // Shorter distances are in feet, rounded to the nearest 50 with a floor of 50: 130 ft
            // gives 2.6 fifties, rounded to 3, so "150 ft away". Math.Round rounds exact halves to
            // even, so 125 ft shows as "100 ft away".
            return N((int)Math.Max(50, Math.Round(meters / MapPainter.Foot / 50) * 50)) + " ft away";
        }

        // The tooltip for whatever is under the pointer.
        public static MapTip Tip(MapModel m, MapTarget target)
        {
            // No tooltip until a track is loaded; each case below also returns null when its index
            // or id no longer resolves, so a stale target shows nothing.
            if (target == null || m.Track == null) return null;
            var tip = new MapTip();
            switch (target.Kind)
            {
                case MapKind.Car: {
                    MapCar c;
                    if (!m.Cars.TryGetValue(target.Index, out c)) return null;
                    var d = m.Info(c.Id);
                    // Title falls back from the detail name, to the kind name when Kind indexes
                    // MapModel.Kinds, to plain "Car".
                    tip.Title = !string.IsNullOrEmpty(d != null ? d.Name : null) ? d.Name
                        : c.Kind >= 0 && c.Kind < MapModel.Kinds.Length ? MapModel.Kinds[c.Kind] : "Car";
                    tip.Model = d != null ? d.Model : null;
                    // The load line appears only when there are no gauges to show, or when no
                    // details exist at all.
                    if (d == null || d.Gauges.Count == 0) tip.Line(d != null ? d.Load : null);
                    if (d != null)
                    {
                        foreach (var g in d.Gauges)
                            tip.Gauge(g.Key, (float)g.Value, GaugeLevel(g.Value));
                        // Condition is -1 when the details feed did not ship one, so no condition
                        // gauge is drawn then.
                        if (d.Condition >= 0)
                        {
                            tip.Gauge("Condition", d.Condition, ConditionLevel(d.Condition));
                            // RepairCap defaults to 100 in ReadDetails, so this line appears only
                            // when a lower cap was shipped.
                            if (d.RepairCap < 100)
                                tip.Line(string.Format("Repairs can only bring it back to {0}%", d.RepairCap));
                        }
                        tip.Line(d.Destination);
                        // Warning code 3 at problem level 2 means a dragging handbrake on a train
                        // whose speed is above 0, which gets stronger wording; otherwise the
                        // shipped warning text is shown.
                        tip.Line(m.ProblemLevel(c) == 2 && d.WarningCode == 3 ? "Handbrake set while moving!" : d.Warning,
                            TipLineKind.Warn);
                    }
                    MapTrain train;
                    // Train 0 means the car is in no train.
                    if (c.Train != 0 && m.TrainById.TryGetValue(c.Train, out train))
                    {
                        var run = train.Speed > 0 ? string.Format("{0} mph", train.Speed) : "stopped";
                        // The lead car's id equals the train's id (see MapModel.LeadOf), so the
                        // lead gets the car count and the others name their train.
                        tip.Line(train.Id == c.Id ? "Leading " + Plural(train.CarCount, "car", "cars") + ", " + run :
                            "In " + train.Name + "'s train, " + run, TipLineKind.Train);
                    }
                    return tip;
                }
                case MapKind.Switch: {
                    // ReadTrack stores null for malformed switches so indices stay aligned with
                    // the switch state string; the null check covers those.
                    var sw = target.Index >= 0 && target.Index < m.Track.Switches.Count ? m.Track.Switches[target.Index] : null;
                    if (sw == null) return null;
                    // Switches() is null when the states are missing, were taken against another
                    // track version, or have the wrong length; then the state reads "Waiting for
                    // the game". A '1' is reversed and any other character normal.
                    var set = m.Switches();
                    tip.Title = sw.Ctc ? "CTC switch" : "Switch";
                    if (set == null) tip.State("Waiting for the game", MapColor.Dim);
                    else if (set[target.Index] == '1') tip.State("Reversed", MapColor.Red);
                    else tip.State("Normal", MapColor.Green);
                    return tip;
                }
                case MapKind.Signal: {
                    var sg = target.Index >= 0 && target.Index < m.Track.Signals.Count ? m.Track.Signals[target.Index] : null;
                    if (sg == null) return null;
                    var aspects = m.Signals();
                    // Subtracting 48, the code of '0', turns the state character into a digit: '2'
                    // gives aspect 2. A non-digit lands outside AspectNames and shows as waiting.
                    var aspect = aspects != null ? (int)aspects[target.Index] - 48 : -1;
                    // Unnamed or generically named signals are described as automatic block
                    // signals; any other name as dispatcher controlled.
                    var plain = string.IsNullOrEmpty(sg.Name) || sg.Name == "Intermediate" || sg.Name == "Signal";
                    tip.Title = plain ? "Signal" : sg.Name + " signal";
                    tip.Model = plain ? "Automatic block signal" : "Set by the dispatcher";
                    if (aspect >= 0 && aspect < MapPainter.AspectNames.Length)
                        tip.State(MapPainter.AspectNames[aspect], MapPainter.AspectColors[aspect]);
                    else tip.State("Waiting for the game", MapColor.Dim);
                    return tip;
                }
                case MapKind.Station: {
                    if (target.Index < 0 || target.Index >= m.Stations.Count) return null;
                    var s = m.Stations[target.Index];
                    tip.Title = s.Name;
                    // At most six destinations are listed and zero counts are skipped, but the
                    // overflow line counts every entry past six: nine destinations give "and 3
                    // more places".
                    tip.Model = s.Total > 0 ? Plural(s.Total, "passenger", "passengers") + " waiting" : "Nobody waiting right now";
                    foreach (var d in s.Going.Take(6))
                        if (d.Value > 0) tip.Line(string.Format("{0} to {1}", d.Value, d.Key));
                    if (s.Going.Count > 6) tip.Line(string.Format("and {0} more places", s.Going.Count - 6));
                    return tip;
                }
                case MapKind.Waypoint: {
                    MapTrain t;
                    // For waypoints the target's Index is a train id, not a list position.
                    if (!m.TrainById.TryGetValue(target.Index, out t) || t.Waypoint == null) return null;
                    tip.Title = t.Name + "'s waypoint";
                    tip.Model = t.MaxMph > 0 ? string.Format("Auto Engineer is driving it here, up to {0} mph", t.MaxMph) :
                        "Auto Engineer is driving it here";
                    var lead = m.LeadOf(t);
                    if (lead != null)
                        tip.Line(DistanceWords(MapModel.Hypot(t.Waypoint[0] - lead.Fx, t.Waypoint[1] - lead.Fz)) + " as the crow flies");
                    return tip;
                }
                case MapKind.Place: {
                    if (target.Index < 0 || target.Index >= m.Track.Places.Count) return null;
                    var p = m.Track.Places[target.Index];
                    tip.Title = p.Name;
                    tip.Model = (p.Kind == (int)PlaceKind.Interchange ? "Interchange" : "Industry") + (string.IsNullOrEmpty(p.Town) ? "" : " in " + p.Town);
                    var here = new List<int>();
                    var inbound = new List<int>();
                    // Fills the two lists with car ids whose waybill names this place, split by
                    // whether the car has arrived.
                    m.IndustryCars(p, here, inbound);
                    if (here.Count == 0 && inbound.Count == 0)
                    {
                        tip.Line("No cars spotted here or on the way");
                        return tip;
                    }
                    // Group writes nothing for an empty list, so only the non-empty heading of the
                    // two shows.
                    Group(m, tip, here, "Spotted here");
                    Group(m, tip, inbound, "On the way");
                    return tip;
                }
                case MapKind.Player: {
                    // Players are matched by name; the first match wins.
                    var player = m.Players.FirstOrDefault(q => q.Name == target.Name);
                    if (player == null) return null;
                    tip.Title = player.Name;
                    tip.Line(m.PlayerPlace(player, out _));
                    return tip;
                }
                case MapKind.Sign: {
                    if (target.Index < 0 || target.Index >= m.Signs.Count) return null;
                    var g = m.Signs[target.Index];
                    // Sign kind "r" is a speed restriction, using Mph or else the sign's text; "g"
                    // is resume speed; any other kind shows its text, or "Sign" when blank.
                    tip.Title = g.Kind == "r" ? "Speed restriction: " + (g.Mph.HasValue ? g.Mph.Value.ToString(CultureInfo.InvariantCulture) : g.Text) + " mph"
                        : g.Kind == "g" ? "Resume speed" : string.IsNullOrEmpty(g.Text) ? "Sign" : g.Text;
                    tip.Model = "Put up by a player";
                    return tip;
                }
                case MapKind.Slow: {
                    if (target.Index < 0 || target.Index >= m.SlowRuns.Count) return null;
                    var s = m.SlowRuns[target.Index];
                    tip.Title = string.Format("Slow order: {0} mph", s.Mph);
                    tip.Model = "Worn track";
                    // BuildRuns uses 9 for a run with no posted class, so the downgrade line
                    // appears only when a class was found.
                    if (s.Posted < 9)
                        tip.Line(string.Format("Down to class {0} until it's repaired", s.Posted));
                    if (s.Built > 0)
                        tip.Line(string.Format("Built for class {0} ({1} mph)", s.Built, MapModel.ClassSpeed(s.Built)));
                    if (s.Condition.HasValue) tip.Line(string.Format("Track condition {0}%", s.Condition.Value));
                    // Length is converted with 3.28084 feet per unit, then shown as miles from
                    // 5,280 ft: 2,000 gives 6,562 ft, shown as "1.2 miles of track".
                    var feet = (int)Math.Round(s.Length * 3.28084);
                    tip.Line(feet >= 5280 ? (feet / 5280.0).ToString("0.0", CultureInfo.InvariantCulture) + " miles of track" : N(feet) + " ft of track");
                    return tip;
                }
            }
            return null;
        }

        // One line per train for the train list: the weakest of several readouts, plus conditions.
        public static List<TrainRow> Trains(MapModel m)
        {
            // One pass over all cars fills three tables keyed by train id: lowest gauge readings,
            // problem cars, and condition totals.
            var gauges = new Dictionary<int, List<KeyValuePair<string, double>>>();
            var problems = new Dictionary<int, List<Tuple<int, string, string>>>();
            // Per train: the sum of shipped conditions, how many cars shipped one, and the (label,
            // condition) pairs below Worn.
            var wear = new Dictionary<int, (double, int, List<(string, int)>)>();
            foreach (var c in m.Cars.Values)
            {
                if (c.Train == 0) continue;
                var d = m.Info(c.Id);
                if (d != null && d.Condition >= 0)
                {
                    (double, int, List<(string, int)>) w;
                    // The tuple is a value, so the updated sum and count only take effect when it
                    // is stored back below; the list inside is shared.
                    if (!wear.TryGetValue(c.Train, out w)) w = (0.0, 0, new List<(string, int)>());
                    w.Item1 += d.Condition;
                    w.Item2++;
                    if (d.Condition < MapInfo.Worn) w.Item3.Add((m.CarLabel(c.Id), d.Condition));
                    wear[c.Train] = w;
                }
                // Only the locomotives say how the rest of the train is doing, so the weakest one wins.
                if ((c.Kind == MapModel.Locomotive || c.Kind == MapModel.Tender) && d != null)
                {
                    List<KeyValuePair<string, double>> list;
                    // For each gauge name the lowest reading across the train's locomotives and
                    // tenders is kept.
                    if (!gauges.TryGetValue(c.Train, out list)) gauges[c.Train] = list = new List<KeyValuePair<string, double>>();
                    foreach (var g in d.Gauges)
                    {
                        var i = list.FindIndex(l => l.Key == g.Key);
                        if (i < 0) list.Add(g);
                        else if (g.Value < list[i].Value) list[i] = g;
                    }
                }
                var level = m.ProblemLevel(c);
                if (level != 0)
                {
                    List<Tuple<int, string, string>> list;
                    if (!problems.TryGetValue(c.Train, out list)) problems[c.Train] = list = new List<Tuple<int, string, string>>();
                    // Each entry holds (level, problem text, car name or "a car").
                    list.Add(Tuple.Create(level, m.ProblemText(c), !string.IsNullOrEmpty(d != null ? d.Name : null) ? d.Name : "a car"));
                }
            }
            var rows = new List<TrainRow>();
            foreach (var t in m.Trains)
            {
                var row = new TrainRow
                {
                    Id = t.Id,
                    Name = t.Name,
                    Speed = t.Speed > 0 ? string.Format("{0} mph", t.Speed) : "Stopped",
                    Moving = t.Speed > 0,
                    To = string.IsNullOrEmpty(t.To) ? null : "To " + t.To
                };
                List<Tuple<int, string, string>> list;
                if (problems.TryGetValue(t.Id, out list) && list.Count > 0)
                {
                    // Sorts by level, highest first, so the warning names a level 2 car before a
                    // level 1 car.
                    list.Sort((a, b) => b.Item1.CompareTo(a.Item1));
                    // Three problem cars give e.g. "Hotbox: Engine 7, and 2 more cars in trouble".
                    row.Warn = list.Count == 1 ? list[0].Item2 + ": " + list[0].Item3 :
                        list[0].Item2 + ": " + list[0].Item3 + ", and " + Plural(list.Count - 1, "more car", "more cars") + " in trouble";
                    row.WarnTone = list[0].Item1 == 2 ? MapColor.Red : MapColor.Amber;
                }

                (double, int, List<(string, int)>) w;
                if (wear.TryGetValue(t.Id, out w) && w.Item3.Count > 0)
                {
                    // Lowest condition first, so the wear line quotes the worst car: "3 worn cars,
                    // down to 12%".
                    w.Item3.Sort((a, b) => a.Item2.CompareTo(b.Item2));
                    row.Wear = w.Item3.Count == 1 ? string.Format("{0} is worn ({1}%)", w.Item3[0].Item1, w.Item3[0].Item2) :
                        string.Format("{0} worn cars, down to {1}%", w.Item3.Count, w.Item3[0].Item2);
                }

                List<KeyValuePair<string, double>> lowest;
                // A train without a locomotive or tender that has details gets no readout gauges.
                if (gauges.TryGetValue(t.Id, out lowest))
                    foreach (var g in lowest)
                        row.Gauges.Add(new TipLine { Kind = TipLineKind.Gauge, Text = g.Key, Percent = (float)g.Value,
                            Tone = LevelColor(GaugeLevel(g.Value)), Empty = GaugeLevel(g.Value) == 2 });
                (double, int, List<(string, int)>) totals;
                if (wear.TryGetValue(t.Id, out totals) && totals.Item2 > 0)
                {
                    // Average over cars that shipped a condition: 80, 40 and 25 average to 48.3,
                    // rounded to 48, which is level 1 (amber).
                    var health = (int)Math.Round(totals.Item1 / totals.Item2);
                    var level = ConditionLevel(health);
                    row.Gauges.Add(new TipLine { Kind = TipLineKind.Gauge, Text = "Condition", Percent = health,
                        Tone = LevelColor(level), Empty = level == 2 });
                }

                var line = new List<string>();
                string mode;
                if (t.Mode != null && Modes.TryGetValue(t.Mode, out mode))
                    line.Add(t.MaxMph > 0 && t.Mode != "Off" ? string.Format("{0} up to {1} mph", mode, t.MaxMph) : mode);
                if (!string.IsNullOrEmpty(t.Crew)) line.Add(t.Crew);
                if (t.Units > 1) line.Add(Plural(t.Units, "locomotive", "locomotives"));
                // A train with a car count of 0 reads "Light engine".
                line.Add(t.CarCount > 0 ? Plural(t.CarCount, "car", "cars") : "Light engine");
                if (t.Feet > 0) line.Add(N(t.Feet) + " ft");
                var grade = MapModel.GradeWords(t);
                if (!string.IsNullOrEmpty(grade)) line.Add(grade);
                row.Meta = string.Join(", ", line);
                rows.Add(row);
            }
            return rows;
        }

        // The cars of one train for the detail view, in coupled order.
        public static List<ConsistRow> Consist(MapModel m, MapTrain t)
        {
            var rows = new List<ConsistRow>();
            // ConsistOf returns the cars lead first, so the rows come out in that order.
            foreach (var id in m.ConsistOf(t))
            {
                MapCar c;
                // The car may be gone from Cars; c stays null and the row falls back to "Car",
                // level 0 and no problem text.
                m.Cars.TryGetValue(id, out c);
                var d = m.Info(id);
                var kind = c != null && c.Kind >= 0 && c.Kind < MapModel.Kinds.Length ? MapModel.Kinds[c.Kind] : "Car";
                var title = !string.IsNullOrEmpty(d != null ? d.Name : null) ? d.Name : kind;
                if (!string.IsNullOrEmpty(d != null ? d.Model : null)) title += " · " + d.Model;
                // Locomotives and tenders show no load; a missing load becomes an empty string,
                // which the join below drops.
                var load = c != null && (c.Kind == MapModel.Locomotive || c.Kind == MapModel.Tender) ? "" : (d != null ? d.Load : null) ?? "";
                string dest;
                bool spotted;
                var waybill = MapModel.WaybillOf(d, out dest, out spotted) ?
                    (spotted ? "Spotted at " : "To ") + dest : "";
                rows.Add(new ConsistRow
                {
                    Id = id,
                    Title = title,
                    Line = string.Join(" · ",
                    new[] { load, waybill }.Where(s => !string.IsNullOrEmpty(s))),
                    Level = c != null ? m.ProblemLevel(c) : 0,
                    Problem = c != null ? m.ProblemText(c) : "",
                    Condition = m.ConditionOf(id)
                });
            }
            return rows;
        }

        // Everything the search box can find, with where to go when it is picked.
        public static List<SearchItem> SearchItems(MapModel m, bool players)
        {
            var items = new List<SearchItem>();
            foreach (var t in m.Trains)
            {
                var lead = m.LeadOf(t);
                // A train is placed at its lead car's front point, or at 0,0 when the lead car is
                // missing.
                items.Add(new SearchItem { Kind = "train", Name = t.Name, Detail = "Train, " + (t.Speed > 0 ? string.Format("{0} mph", t.Speed) : "stopped"), Index = t.Id,
                    X = lead != null ? lead.Fx : 0, Z = lead != null ? lead.Fz : 0 });
            }
            if (players)
                foreach (var player in m.Players)
                {
                    items.Add(new SearchItem { Kind = "player", Name = player.Name, Detail = "Player, " + m.PlayerPlace(player, out _).ToLowerInvariant(), X = player.X, Z = player.Z });
                }
            // Station entries carry their index in m.Stations.
            for (var i = 0; i < m.Stations.Count; i++)
                items.Add(new SearchItem { Kind = "station", Name = m.Stations[i].Name, Detail = m.Stations[i].Total > 0 ? "Station, " + Plural(m.Stations[i].Total, "passenger", "passengers") + " waiting" : "Station", Index = i, X = m.Stations[i].X, Z = m.Stations[i].Z });
            if (m.Track != null)
            {
                for (var i = 0; i < m.Track.Towns.Count; i++)
                    items.Add(new SearchItem { Kind = "town", Name = m.Track.Towns[i].Name, Detail = "Town", Index = i, X = m.Track.Towns[i].X, Z = m.Track.Towns[i].Z });
                for (var i = 0; i < m.Track.Places.Count; i++)
                {
                    var p = m.Track.Places[i];
                    // Station places are skipped whenever any live station exists, whatever their
                    // names; they are listed only when no station data has arrived.
                    if (p.Kind == (int)PlaceKind.Station && m.Stations.Count > 0) continue; // A named station is already listed.
                    var kind = p.Kind == (int)PlaceKind.Station ? "Station" : p.Kind == (int)PlaceKind.Interchange ? "Interchange" : "Industry";
                    // Places get negative indices, -1 - i, so place 0 is -1 and place 3 is -4,
                    // keeping them apart from the station indices above.
                    items.Add(new SearchItem { Kind = p.Kind == (int)PlaceKind.Station ? "station" : "industry", Name = p.Name, Detail =
                        string.IsNullOrEmpty(p.Town) ? kind : kind + ", " + p.Town, Index = -1 - i, X = p.X, Z = p.Z });
                }
            }
            foreach (var d in m.Details)
            {
                MapCar c;
                // Only cars that are on the map and have a non-empty name are searchable.
                if (!m.Cars.TryGetValue(d.Key, out c) || string.IsNullOrEmpty(d.Value.Name)) continue;
                MapTrain holder;
                // A car whose id is a known train's id and who belongs to that train is the lead,
                // already listed as the train itself.
                if (c.Train == d.Key && m.TrainById.ContainsKey(d.Key)) continue;
                var train = c.Train != 0 && m.TrainById.TryGetValue(c.Train, out holder) ? holder : null;
                items.Add(new SearchItem { Kind = "car", Name = d.Value.Name, Detail = train != null ? "Car in " + train.Name + "'s train" :
                    string.IsNullOrEmpty(d.Value.Destination) ? "Car" : d.Value.Destination,
                    Index = d.Key, X = (c.Fx + c.Rx) / 2, Z = (c.Fz + c.Rz) / 2 });
            }
            return items;
        }

        // Ranks the searchable things; a name that starts with the text is listed before one that contains it.
        public static List<SearchItem> Search(MapModel m, string text, bool players)
        {
            var query = MapModel.Fold(text);
            var found = new List<SearchItem>();
            // Text with no letters or digits folds to empty and finds nothing.
            if (query.Length == 0) return found;
            var scored = new List<Tuple<SearchItem, int>>();
            foreach (var item in SearchItems(m, players))
            {
                var name = MapModel.Fold(item.Name);
                var rank = -1;
                // Rank 0 when the folded whole name starts with the query, 1 when any word starts
                // with it, 2 when it appears anywhere. "st lo" folds to "stlo" and matches "St.
                // Louis" at rank 0; "lou" matches its word "louis" at rank 1.
                if (name.StartsWith(query, StringComparison.Ordinal)) rank = 0;
                else if (Words(item.Name).Any(w => w.StartsWith(query, StringComparison.Ordinal))) rank = 1;
                else if (name.Contains(query)) rank = 2;
                if (rank >= 0) scored.Add(Tuple.Create(item, rank));
            }
            // Ordered by rank, then by kind, then by name ignoring case; only the first eight are
            // kept.
            return scored.OrderBy(e => e.Item2).ThenBy(e => { int order; return KindOrder.TryGetValue(e.Item1.Kind, out order) ? order : 9; })
                .ThenBy(e => e.Item1.Name, StringComparer.OrdinalIgnoreCase).Take(8).Select(e => e.Item1).ToList();
        }

        /// <summary>
        /// Splits lower-cased text into runs of ASCII letters and digits, so "Rock-Creek 2" yields
        /// "rock", "creek", "2"; null yields nothing.
        /// </summary>
        static IEnumerable<string> Words(string text)
        {
            var word = new List<char>();
            foreach (var raw in (text ?? "").ToLowerInvariant())
            {
                var c = raw >= 'a' && raw <= 'z' || raw >= '0' && raw <= '9';
                if (c) word.Add(raw);
                else if (word.Count > 0) { yield return new string(word.ToArray()); word.Clear(); }
            }
            if (word.Count > 0) yield return new string(word.ToArray());
        }

        /// <summary>
        /// Writes a heading with the full count, up to five car lines, and an overflow line: seven
        /// ids give five cars and "and 2 more cars".
        /// </summary>
        static void Group(MapModel m, MapTip tip, List<int> ids, string words)
        {
            if (ids.Count == 0) return;
            tip.Line(string.Format("{0} ({1})", words, ids.Count), TipLineKind.Heading);
            foreach (var id in ids.Take(5))
            {
                MapCar c;
                MapTrain t;
                var train = m.Cars.TryGetValue(id, out c) && c.Train != 0 && m.TrainById.TryGetValue(c.Train, out t) ? t : null;
                // The train's name is added unless the car is that train's own lead car.
                tip.Line(train != null && train.Id != id ? m.CarLabel(id) + ", in " + train.Name + "'s train" : m.CarLabel(id));
            }
            if (ids.Count > 5) tip.Line("and " + Plural(ids.Count - 5, "more car", "more cars"));
        }
    }
}
