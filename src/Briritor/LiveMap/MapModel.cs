/*
 * Holds the live map, filled from three JSON feeds: ReadTrack builds the static layout, ReadState
 * refreshes car positions, trains, players and the switch, block and signal state strings, and
 * ReadDetails refreshes per-car details, stations, signs, posted track classes and restrictions.
 * Each feed divides its coordinates by its own scale value. The state strings are handed out only
 * through Switches, Blocks and Signals, which check that they match the loaded track version and
 * element count. BuildRuns derives speed-zone markers and slow-order runs from the track plus
 * posted classes; ReadTrack always reruns it, ReadDetails only when classes or restrictions
 * changed, and both then bump StaticVersion. The remaining helpers answer per-car, per-train and
 * per-player questions for the text layer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Briritor.LiveMap
{
    // The map's data, and anything worth doing to it between refreshes.
    internal sealed class MapModel
    {
        // --- track ---

        public const int Freight = 0;
        public const int Locomotive = 1;
        public const int Tender = 2;
        public const int Passenger = 3;
        public const int Caboose = 4;
        public const int Maintenance = 5;
        /// <summary>
        /// Indexed by the car kind constants above; a Kind outside 0 to 5 has no name here, and
        /// callers fall back to "Car".
        /// </summary>
        public static readonly string[] Kinds = { "Freight car", "Locomotive", "Tender", "Passenger car", "Caboose", "Work car" };

        /// <summary>
        /// Accepts only JSON numbers; a missing token, a string such as "5", or any other type
        /// gives the fallback.
        /// </summary>
        private static double Num(JToken t, double fallback = 0) => t == null ? fallback : t.Type == JTokenType.Float || t.Type == JTokenType.Integer ? t.Value<double>() : fallback;
        /// <summary>
        /// Floats are rounded, so 2.6 reads as 3; non-numeric tokens give the fallback.
        /// </summary>
        private static int Int(JToken t, int fallback = 0) => t == null ? fallback : t.Type == JTokenType.Integer ? t.Value<int>() : t.Type == JTokenType.Float ? (int)Math.Round(t.Value<double>()) : fallback;
        private static bool IsNum(JToken t) => t != null && (t.Type == JTokenType.Float || t.Type == JTokenType.Integer);
        /// <summary>
        /// JSON null gives null; non-string tokens are turned into their text, so the number 7
        /// reads "7".
        /// </summary>
        private static string Str(JToken t) => t == null || t.Type == JTokenType.Null ? null : t.Type == JTokenType.String ? t.Value<string>() : t.ToString();
        private static JArray Arr(JToken t) => t as JArray;
        private static long Key(double x, double z)
        {
            // Node key from raw, unscaled coordinates rounded to whole numbers: x fills the high
            // 32 bits and z the low 32. The cast through uint keeps a negative z from
            // sign-extending over x, so (3, -1) gives (3 << 32) ^ 0xFFFFFFFF. Segment ends that
            // round to the same point share a key.
            return ((long)Math.Round(x) << 32) ^ (uint)(int)Math.Round(z);
        }

        public MapTrack Track;

        public void ReadTrack(string json)
        {
            // The new layout is built in a local and assigned to Track only at the end, so an
            // exception while parsing leaves the previous track in place.
            JObject data = JObject.Parse(json);
            // Coordinates are divided by the shipped scale, which is at least 1 and 10 when
            // missing: raw 1234 becomes 123.4.
            double scale = 1.0 / Math.Max(1.0, Num(data["scale"], 10));
            MapTrack track = new MapTrack { Name = Str(data["name"]) ?? "", Version = Int(data["version"], 0) };
            foreach (JToken token in Arr(data["seg"]) ?? new JArray())
            {
                JArray t = token as JArray;
                // Segments need 11 values; shorter ones are skipped, and Index is taken from the
                // list count, so it always equals the segment's position.
                if (t == null || t.Count < 11) continue;
                // Values 0 to 7 are the four Bézier control points; 11 to 13 are an optional
                // limit, a grade in tenths (15 becomes 1.5) and a curve speed. KeyA and KeyB use
                // the unscaled ends.
                MapSeg q = new MapSeg
                {
                    Ax = Num(t[0]) * scale, Az = Num(t[1]) * scale, P1x = Num(t[2]) * scale, P1z = Num(t[3]) * scale,
                    P2x = Num(t[4]) * scale, P2z = Num(t[5]) * scale, Bx = Num(t[6]) * scale, Bz = Num(t[7]) * scale,
                    State = Int(t[8]), Kind = Int(t[9]), Flags = Int(t[10]),
                    Limit = t.Count > 11 ? Int(t[11]) : 0,
                    Grade = t.Count > 12 && IsNum(t[12]) ? (double?)(Num(t[12]) / 10) : null,
                    Curve = t.Count > 13 ? Int(t[13]) : 0,
                    Index = track.Segments.Count,
                    KeyA = Key(Num(t[0]), Num(t[1])), KeyB = Key(Num(t[6]), Num(t[7])),
                };
                // A cubic Bézier lies inside the hull of its control points, so this box holds the
                // whole curve.
                q.X0 = Math.Min(Math.Min(q.Ax, q.P1x), Math.Min(q.P2x, q.Bx)); q.X1 = Math.Max(Math.Max(q.Ax, q.P1x), Math.Max(q.P2x, q.Bx));
                q.Z0 = Math.Min(Math.Min(q.Az, q.P1z), Math.Min(q.P2z, q.Bz)); q.Z1 = Math.Max(Math.Max(q.Az, q.P1z), Math.Max(q.P2z, q.Bz));
                double chord = Hypot(q.Bx - q.Ax, q.Bz - q.Az);
                double hull = Hypot(q.P1x - q.Ax, q.P1z - q.Az) + Hypot(q.P2x - q.P1x, q.P2z - q.P1z) + Hypot(q.Bx - q.P2x, q.Bz - q.P2z);
                // Length is estimated as the average of the chord and the control-polygon length:
                // chord 100 and polygon 120 give 110, and a straight, evenly spaced segment comes
                // out exact.
                q.Length = (chord + hull) / 2;
                track.Segments.Add(q);
            }
            foreach (JToken token in Arr(data["rivers"]) ?? new JArray())
            {
                JArray t = token as JArray;
                if (t == null || t.Count < 6) continue;
                // Points arrive as flat x, z, width triples; a trailing partial triple is ignored,
                // and at least two points are needed.
                int n = t.Count / 3;                     // x, z, width
                MapRiver r = new MapRiver { Points = new double[n * 2], X0 = double.MaxValue, X1 = double.MinValue, Z0 = double.MaxValue, Z1 = double.MinValue };
                List<double> widths = new List<double>();
                for (int i = 0; i < n; i++)
                {
                    double x = Num(t[i * 3]) * scale, z = Num(t[i * 3 + 1]) * scale;
                    r.Points[i * 2] = x; r.Points[i * 2 + 1] = z;
                    widths.Add(Num(t[i * 3 + 2]) * scale);
                    r.X0 = Math.Min(r.X0, x); r.X1 = Math.Max(r.X1, x); r.Z0 = Math.Min(r.Z0, z); r.Z1 = Math.Max(r.Z1, z);
                }
                widths.Sort();
                // The median width, upper middle for an even count: widths 4, 6, 9, 20 give 9. A
                // non-positive result falls back to 10.
                r.Width = widths.Count > 0 ? widths[widths.Count >> 1] : 10;
                if (r.Width <= 0) r.Width = 10;
                track.Rivers.Add(r);
            }
            foreach (JToken token in Arr(data["sw"]) ?? new JArray())
            {
                JArray t = token as JArray;
                // Malformed switches still take a null slot so list positions match the characters
                // of the switch state string.
                if (t == null || t.Count < 7) { track.Switches.Add(null); continue; }
                double sx = Num(t[0]) * scale, sz = Num(t[1]) * scale;
                // Leg points ship as offsets from the switch point, and each result starts with
                // the switch point itself: point (100, 50) and offsets [2, 0, 4, 1] at scale 0.1
                // give [100, 50, 100.2, 50, 100.4, 50.1].
                double[] Leg(JToken list)
                {
                    JArray p = list as JArray;
                    int n = p != null ? p.Count >> 1 : 0;
                    double[] v = new double[2 + n * 2];
                    v[0] = sx; v[1] = sz;                // the leg ships as offsets from its own point
                    for (int i = 0; i < n; i++) { v[2 + i * 2] = sx + Num(p[i * 2]) * scale; v[3 + i * 2] = sz + Num(p[i * 2 + 1]) * scale; }
                    return v;
                }
                // Bit 0 of the third value marks a CTC switch.
                MapSwitch s = new MapSwitch { X = sx, Z = sz, Ctc = (Int(t[2]) & 1) == 1, Normal = Leg(t[5]), Reverse = Leg(t[6]) };
                // Values 3 and 4 index the segments each leg runs onto; a missing or out-of-range
                // index leaves the reference null.
                int iN = Int(t[3], -1), iR = Int(t[4], -1);
                s.NormalTrack = iN >= 0 && iN < track.Segments.Count ? track.Segments[iN] : null;
                s.ReverseTrack = iR >= 0 && iR < track.Segments.Count ? track.Segments[iR] : null;
                // The box starts at the switch point and grows over every point of both legs.
                s.X0 = s.X1 = sx;
                s.Z0 = s.Z1 = sz;
                foreach (double[] leg in new[] { s.Normal, s.Reverse })
                {
                    for (int i = 0; i + 1 < leg.Length; i += 2)
                    {
                        s.X0 = Math.Min(s.X0, leg[i]); s.X1 = Math.Max(s.X1, leg[i]);
                        s.Z0 = Math.Min(s.Z0, leg[i + 1]); s.Z1 = Math.Max(s.Z1, leg[i + 1]);
                    }
                }
                track.Switches.Add(s);
            }
            foreach (JToken token in Arr(data["blk"]) ?? new JArray())
            {
                JArray t = token as JArray;
                // Null slots keep block positions aligned with the block state string.
                if (t == null || t.Count < 2) { track.Blocks.Add(null); continue; }
                MapBlock b = new MapBlock { Id = Str(t[0]), X0 = double.MaxValue, X1 = double.MinValue, Z0 = double.MaxValue, Z1 = double.MinValue };
                // Each line is delta-encoded: raw values are summed before scaling, so [10, 20, 5,
                // -3] gives the raw points (10, 20) and (15, 17). Lines under four values are
                // skipped; a block with no usable line keeps its inverted MaxValue/MinValue box.
                foreach (JToken lt in Arr(t[1]) ?? new JArray())
                {
                    JArray line = lt as JArray;
                    if (line == null || line.Count < 4) continue;
                    int n = line.Count >> 1;
                    double[] v = new double[n * 2];
                    double x = 0, z = 0;
                    for (int i = 0; i < n; i++)
                    {
                        x += Num(line[i * 2]); z += Num(line[i * 2 + 1]);
                        v[i * 2] = x * scale; v[i * 2 + 1] = z * scale;
                        b.X0 = Math.Min(b.X0, x * scale); b.X1 = Math.Max(b.X1, x * scale);
                        b.Z0 = Math.Min(b.Z0, z * scale); b.Z1 = Math.Max(b.Z1, z * scale);
                    }
                    b.Lines.Add(v);
                }
                track.Blocks.Add(b);
            }
            foreach (JToken token in Arr(data["sig"]) ?? new JArray())
            {
                JArray t = token as JArray;
                // Null slots keep signal positions aligned with the signal state string; the name
                // defaults to "Signal" and the heading is optional.
                if (t == null || t.Count < 4) { track.Signals.Add(null); continue; }
                track.Signals.Add(new MapSignal
                {
                    Id = Str(t[0]), Name = Str(t[1]) ?? "Signal",
                    X = Num(t[2]) * scale, Z = Num(t[3]) * scale,
                    Heading = t.Count > 4 && IsNum(t[4]) ? (double?)Num(t[4]) : null,
                });
            }
            foreach (JToken token in Arr(data["towns"]) ?? new JArray())
            {
                JArray t = token as JArray;
                // Malformed towns are dropped, not kept as null slots; a town is open only when
                // its sixth value is 1.
                if (t == null || t.Count < 4) continue;
                track.Towns.Add(new MapTown { Name = Str(t[0]) ?? "", X = Num(t[1]) * scale, Z = Num(t[2]) * scale, Radius = Num(t[3]) * scale,
                    Color = t.Count > 4 ? Str(t[4]) : null, Open = t.Count > 5 && Int(t[5]) == 1 });
            }
            foreach (JToken token in Arr(data["places"]) ?? new JArray())
            {
                JArray t = token as JArray;
                if (t == null || t.Count < 4) continue;
                // Place kind defaults to 0 when not shipped.
                track.Places.Add(new MapPlace { Name = Str(t[0]) ?? "", Town = Str(t[1]), X = Num(t[2]) * scale, Z = Num(t[3]) * scale,
                    Kind = t.Count > 4 ? Int(t[4]) : 0 });
            }
            JArray bounds = Arr(data["bounds"]);
            // Shipped bounds are used as given; otherwise they come from the segment boxes as min
            // x, min z, max x, max z. With neither, Bounds stays null.
            if (bounds != null && bounds.Count >= 4)
                track.Bounds = new[] { Num(bounds[0]) * scale, Num(bounds[1]) * scale, Num(bounds[2]) * scale, Num(bounds[3]) * scale };
            else if (track.Segments.Count > 0)
            {
                track.Bounds = new[] { double.MaxValue, double.MaxValue, double.MinValue, double.MinValue };
                foreach (MapSeg q in track.Segments)
                {
                    track.Bounds[0] = Math.Min(track.Bounds[0], q.X0); track.Bounds[1] = Math.Min(track.Bounds[1], q.Z0);
                    track.Bounds[2] = Math.Max(track.Bounds[2], q.X1); track.Bounds[3] = Math.Max(track.Bounds[3], q.Z1);
                }
            }
            // Indexes every segment under both end keys, so Nodes lists the segments touching each
            // point; RunsOf walks this graph.
            foreach (MapSeg q in track.Segments)
                foreach (long key in new[] { q.KeyA, q.KeyB })
                {
                    List<int> list;
                    if (!track.Nodes.TryGetValue(key, out list)) track.Nodes[key] = list = new List<int>();
                    list.Add(q.Index);
                }
            Track = track;
            // Posted and built classes and restrictions were cut for the old segment list, so they
            // are dropped before the runs are rebuilt; the next ReadDetails sets them again.
            PostedClasses = BuiltClasses = null; Restricted.Clear();
            BuildRuns();
            StaticVersion++;
        }

        // --- live state ---

        public string SwitchStates, BlockStates, SignalStates;
        public string PostedClasses, BuiltClasses;
        public int StaticVersion;
        public int StateTrackVersion = -1;
        public string Railroad = "", Day = "", Clock = "", Weather = "";
        public readonly Dictionary<int, MapCar> Cars = new Dictionary<int, MapCar>();
        public readonly List<MapTrain> Trains = new List<MapTrain>();
        public readonly Dictionary<int, MapTrain> TrainById = new Dictionary<int, MapTrain>();
        public readonly List<MapPlayer> Players = new List<MapPlayer>();
        public readonly HashSet<string> OnAir = new HashSet<string>(StringComparer.Ordinal);
        public void ReadState(string json)
        {
            JObject data = JObject.Parse(json);
            // Same scaling rule as ReadTrack, applied to car, waypoint and player positions.
            double scale = 1.0 / Math.Max(1.0, Num(data["scale"], 10));
            // the track version these states were taken against
            StateTrackVersion = Int(data["track"], -1);

            // Every update replaces these header strings, using empty text for missing ones.
            Railroad = Str(data["name"]) ?? ""; Day = Str(data["day"]) ?? ""; Clock = Str(data["clock"]) ?? ""; Weather = Str(data["wx"]) ?? "";
            // Existing MapCar objects are updated in place; any car absent from this feed, or
            // shipped with fewer than nine values, is removed afterwards.
            HashSet<int> seen = new HashSet<int>();
            foreach (JToken token in Arr(data["cars"]) ?? new JArray())
            {
                JArray t = token as JArray;
                if (t == null || t.Count < 9) continue;
                int id = Int(t[0]);
                MapCar c;
                if (!Cars.TryGetValue(id, out c)) Cars[id] = c = new MapCar { Id = id };
                c.Fx = Num(t[1]) * scale; c.Fz = Num(t[2]) * scale; c.Rx = Num(t[3]) * scale; c.Rz = Num(t[4]) * scale;
                c.Len = Num(t[5]) * scale; c.Kind = Int(t[6]); c.Color = Str(t[7]); c.Train = Int(t[8]);
                seen.Add(id);
            }
            foreach (int id in Cars.Keys.Where(id => !seen.Contains(id)).ToList()) Cars.Remove(id);

            // Trains are rebuilt each time; when two share an id both stay in the list and the
            // later one wins in TrainById.
            Trains.Clear(); TrainById.Clear();
            foreach (JToken token in Arr(data["trains"]) ?? new JArray())
            {
                JObject o = token as JObject;
                if (o == null) continue;
                MapTrain train = new MapTrain
                {
                    Id = Int(o["i"]), Name = Str(o["n"]) ?? "", Speed = Int(o["s"]), Mode = Str(o["m"]), CarCount = Int(o["c"]), Units = Int(o["u"]), Feet = Int(o["ft"]), To = Str(o["to"]),
                    MaxMph = Int(o["mx"]), Crew = Str(o["cw"]), Symbol = Str(o["tt"]),
                };
                JArray gr = Arr(o["gr"]);
                // The grade pair is kept only when its first value is numeric; GradeWords reads it
                // as tenths of a percent plus a value compared to 1.
                if (gr != null && gr.Count >= 2 && IsNum(gr[0])) train.Grade = new[] { Int(gr[0]), Int(gr[1]) };
                JArray ids = Arr(o["ids"]);
                // Car ids in coupled order, used by ConsistOf.
                if (ids != null) train.Ids = ids.Select(v => Int(v)).ToArray();
                JArray wp = Arr(o["wp"]);
                if (wp != null && wp.Count >= 2) train.Waypoint = new[] { Num(wp[0]) * scale, Num(wp[1]) * scale };
                Trains.Add(train);
                TrainById[train.Id] = train;
            }
            // The raw state strings are kept as shipped and checked only when read through
            // Switches, Blocks and Signals.
            SwitchStates = Str(data["sw"]); BlockStates = Str(data["bo"]); SignalStates = Str(data["sa"]);

            OnAir.Clear();
            JObject ra = data["ra"] as JObject;
            if (ra != null)
                foreach (JToken token in Arr(ra["on"]) ?? new JArray())
                {
                    string n = Str(token);
                    if (!string.IsNullOrEmpty(n)) OnAir.Add(n);
                }
            // The player list is replaced only when the feed has a "pl" array; without one the
            // previous players remain.
            JArray pl = data["pl"] as JArray;
            if (pl != null)
            {
                Players.Clear();
                foreach (JToken token in pl)
                {
                    JArray p = token as JArray;
                    if (p != null && p.Count >= 3 && !string.IsNullOrEmpty(Str(p[0])))
                        Players.Add(new MapPlayer { Name = Str(p[0]), X = Num(p[1]) * scale, Z = Num(p[2]) * scale });
                }
            }
        }

        // --- details ---

        public readonly Dictionary<int, MapCarInfo> Details = new Dictionary<int, MapCarInfo>();
        public readonly List<MapStation> Stations = new List<MapStation>();
        public readonly List<MapSign> Signs = new List<MapSign>();
        /// <summary>
        /// All details, stations and signs are replaced on each call; car ids are the JSON property
        /// names, and a name that is not an integer is skipped.
        /// </summary>
        public void ReadDetails(string json)
        {
            JObject data = JObject.Parse(json);
            double scale = 1.0 / Math.Max(1.0, Num(data["scale"], 10));
            Details.Clear();
            JObject cars = data["cars"] as JObject;
            if (cars != null)
                foreach (JProperty p in cars.Properties())
                {
                    int id;
                    if (!int.TryParse(p.Name, NumberStyles.Integer, CultureInfo.InvariantCulture, out id)) continue;
                    JArray line = p.Value as JArray;
                    if (line == null) continue;
                    // Slots: 0 name, 1 model, 2 load, 3 destination text, 4 warning text, 5
                    // warning code, 6 gauges, 7 bill-to, 8 arrived flag, 9 condition (-1 when
                    // absent), 10 repair cap (100 when absent).
                    MapCarInfo info = new MapCarInfo
                    {
                        Name = line.Count > 0 ? Str(line[0]) : null, Model = line.Count > 1 ? Str(line[1]) : null,
                        Load = line.Count > 2 ? Str(line[2]) : null, Destination = line.Count > 3 ? Str(line[3]) : null,
                        Warning = line.Count > 4 ? Str(line[4]) : null, WarningCode = line.Count > 5 ? Int(line[5]) : 0,
                        BillTo = line.Count > 7 ? Str(line[7]) : null, Arrived = line.Count > 8 && Int(line[8]) == 1,
                        Condition = line.Count > 9 && IsNum(line[9]) ? Int(line[9]) : -1,
                        RepairCap = line.Count > 10 && IsNum(line[10]) ? Int(line[10]) : 100,
                    };
                    if (line.Count > 6)
                    {
                        JArray gs = line[6] as JArray;
                        if (gs != null)
                            foreach (JToken token in gs)
                            {
                                JArray g = token as JArray;
                                // Each gauge is a name and a numeric value; a short pair is
                                // skipped.
                                if (g != null && g.Count >= 2) info.Gauges.Add(new KeyValuePair<string, double>(Str(g[0]) ?? "", Num(g[1])));
                            }
                    }
                    Details[id] = info;
                }
            Stations.Clear();
            foreach (JToken token in Arr(data["stations"]) ?? new JArray())
            {
                JArray t = token as JArray;
                if (t == null || t.Count < 4) continue;
                MapStation s = new MapStation { Name = Str(t[0]) ?? "", X = Num(t[1]) * scale, Z = Num(t[2]) * scale, Total = Int(t[3]) };
                if (t.Count > 4)
                {
                    JArray going = t[4] as JArray;
                    if (going != null)
                        foreach (JToken item in going)
                        {
                            JArray g = item as JArray;
                            // Each destination pair is a place name and a passenger count.
                            if (g != null && g.Count >= 2) s.Going.Add(new KeyValuePair<string, int>(Str(g[0]) ?? "", Int(g[1])));
                        }
                }
                Stations.Add(s);
            }
            Signs.Clear();
            foreach (JToken token in Arr(data["ps"]) ?? new JArray())
            {
                JArray t = token as JArray;
                if (t == null || t.Count < 5) continue;
                // Signs need five values; Mph stays null when the third value is not a number.
                Signs.Add(new MapSign { Kind = Str(t[0]) ?? "", Text = Str(t[1]) ?? "", Mph = IsNum(t[2]) ? (int?)Int(t[2]) : null, X = Num(t[3]) * scale, Z = Num(t[4]) * scale });
            }

            // The classes and restrictions are flattened to a string before and after the update,
            // e.g. "3312|4=25;7=" (a null speed prints empty), so the runs are rebuilt only when
            // something changed.
            string before = PostedClasses + "|" + string.Join(";", Restricted.Select(r => r.Key + "=" + r.Value));
            // one digit per segment, kept only for the track version and segment count it was cut for
            string posted = Str(data["pc"]);
            // Classes are accepted only for the loaded track version and with exactly one
            // character per segment.
            bool same = Track != null && Int(data["track"], -1) == Track.Version && posted != null && posted.Length == Track.Segments.Count;
            PostedClasses = same ? posted : null;
            string graded = Str(data["gc"]);
            // Built classes need the same length as the posted ones; otherwise they become "",
            // which Digit reads as 0 for every segment.
            BuiltClasses = same && graded != null && graded.Length == posted.Length ? graded : "";
            Restricted.Clear();
            if (same)
            {
                // Each entry is a segment index and an optional speed; a missing, non-numeric or
                // negative speed is kept as null, an out-of-range index is dropped, and a repeated
                // index keeps the last entry.
                JArray rs = data["rs"] as JArray;
                if (rs != null)
                    foreach (JToken token in rs)
                    {
                        JArray t = token as JArray;
                        if (t == null || t.Count < 1) continue;
                        int index = Int(t[0], -1);
                        if (index >= 0 && index < Track.Segments.Count)
                            Restricted[index] = t.Count > 1 && IsNum(t[1]) && Num(t[1]) >= 0 ? (int?)Int(t[1]) : null;
                    }
            }
            string after = PostedClasses + "|" + string.Join(";", Restricted.Select(r => r.Key + "=" + r.Value));
            if (before != after) { BuildRuns(); StaticVersion++; }  // the runs depend on the posted classes and restrictions
        }
        public string Switches()
        {
            // Blocks and Signals apply the same check: no string until a track is loaded, a state
            // has arrived for that track version, and it has one character per element.
            if (Track == null || SwitchStates == null || StateTrackVersion != Track.Version) return null;
            return SwitchStates.Length == Track.Switches.Count ? SwitchStates : null;
        }
        public string Blocks()
        {
            if (Track == null || BlockStates == null || StateTrackVersion != Track.Version) return null;
            return BlockStates.Length == Track.Blocks.Count ? BlockStates : null;
        }
        public string Signals()
        {
            if (Track == null || SignalStates == null || StateTrackVersion != Track.Version) return null;
            return SignalStates.Length == Track.Signals.Count ? SignalStates : null;
        }

        public static double Hypot(double x, double z) => Math.Sqrt(x * x + z * z);

        // The speed a track class allows; 0 for no class.
        public static int ClassSpeed(int c)
        {
            // Classes 1 to 5 allow 10, 25, 40, 60 and 80 mph; 6 and above allow 120.
            if (c <= 0) return 0;
            if (c == 1) return 10;
            if (c == 2) return 25;
            if (c == 3) return 40;
            if (c == 4) return 60;
            if (c == 5) return 80;
            return 120;
        }

        // One digit per segment; anything that is not a digit, or out of range, reads as 0.
        private static int Digit(string s, int index)
        {
            if (s == null || index < 0 || index >= s.Length) return 0;
            char c = s[index];
            return c >= '0' && c <= '9' ? c - '0' : 0;
        }

        public int SpeedOf(MapSeg q)
        {
            // The lowest of the segment limit, the curve speed and the posted class speed,
            // ignoring zeros: limit 45, curve 30 and class 4 (60) give 30. With none of them the
            // result is 0.
            int speed = int.MaxValue;
            if (q.Limit > 0) speed = q.Limit;
            if (q.Curve > 0) speed = Math.Min(speed, q.Curve);
            if (PostedClasses != null)
            {
                int c = ClassSpeed(Digit(PostedClasses, q.Index));
                if (c > 0) speed = Math.Min(speed, c);
            }
            return speed == int.MaxValue ? 0 : speed;
        }

        // A point on a segment's bezier curve.
        public static double[] BezierAt(MapSeg q, double t)
        {
            // Standard cubic Bernstein form: t = 0 gives the A end, t = 1 the B end.
            double s = 1 - t;
            return new[] { s * s * s * q.Ax + 3 * s * s * t * q.P1x + 3 * s * t * t * q.P2x + t * t * t * q.Bx,
                s * s * s * q.Az + 3 * s * s * t * q.P1z + 3 * s * t * t * q.P2z + t * t * t * q.Bz };
        }

        // The runs of track one eligibility holds for, read out of the node
        // graph: from any segment, walk both ways for as long as an unread
        // segment qualifies and belongs to the same run. Which way a segment
        // is ridden is remembered per step, so the callers walk its points in
        // travel direction.
        private List<List<MapStep>> RunsOf(Func<MapSeg, bool> eligible, Func<MapSeg, MapSeg, bool> sameRun)
        {
            // The seen flags are shared across runs, so each segment ends up in at most one run.
            // Each run grows forward from its first segment's B end, then backward from its A end.
            bool[] seen = new bool[Track.Segments.Count];
            List<List<MapStep>> runs = new List<List<MapStep>>();
            foreach (MapSeg q0 in Track.Segments)
            {
                if (seen[q0.Index] || !eligible(q0)) continue;
                seen[q0.Index] = true;
                List<MapStep> all = new List<MapStep> { new MapStep { Segment = q0, Back = false } };
                foreach (bool fwd in new[] { true, false })
                {
                    MapSeg cur = q0;
                    long key = fwd ? q0.KeyB : q0.KeyA;
                    while (Track.Nodes.TryGetValue(key, out List<int> touching))
                    {
                        // Candidates must be unread and eligible, and sameRun compares them with
                        // the run's first segment, not the previous one.
                        List<int> nexts = touching.Where(i => i != cur.Index && !seen[i] && eligible(Track.Segments[i]) && sameRun(q0, Track.Segments[i])).ToList();
                        if (nexts.Count == 0) break;
                        // prefer a segment of the same kind as the run's first
                        int pick = nexts.FirstOrDefault(i => Track.Segments[i].Kind == q0.Kind);
                        // FirstOrDefault gives 0 when nothing matches, so the pick is checked
                        // again before use; otherwise the first candidate is taken.
                        MapSeg q = Track.Segments[nexts.Contains(pick) && Track.Segments[pick].Kind == q0.Kind ? pick : nexts[0]];
                        seen[q.Index] = true;
                        // A segment whose B end sits at the shared node is entered from B and
                        // ridden backward; the walk then carries on from its other end.
                        bool back = q.KeyB == key;
                        if (fwd) all.Add(new MapStep { Segment = q, Back = back });
                        else all.Insert(0, new MapStep { Segment = q, Back = !back });
                        key = back ? q.KeyA : q.KeyB;
                        cur = q;
                    }
                }
                runs.Add(all);
            }
            return runs;
        }

        // The point a fraction of the way along a run, travel direction.
        private static double[] RunPoint(List<MapStep> run, double fraction)
        {
            // Walks the steps, taking off each length until the goal falls inside one. With
            // lengths 100 and 200 and fraction 0.5, the goal is 150, which lands at t = 0.25 on
            // the second step, reversed when that step is ridden backward. A zero-length segment
            // gives its midpoint, and the last step takes any remainder.
            double goal = run.Sum(step => step.Segment.Length) * fraction;
            for (int n = 0; n < run.Count; n++)
            {
                MapStep step = run[n];
                if (goal <= step.Segment.Length || n == run.Count - 1)
                {
                    double t = step.Segment.Length > 0 ? Math.Max(0, Math.Min(1, goal / step.Segment.Length)) : 0.5;
                    return BezierAt(step.Segment, step.Back ? 1 - t : t);
                }
                goal -= step.Segment.Length;
            }
            return BezierAt(run[0].Segment, 0.5);
        }

        public void BuildRuns()
        {
            // Both lists are always rebuilt from scratch; without a track they stay empty.
            Zones.Clear(); SlowRuns.Clear();
            if (Track == null) return;

            // speed zone markers along runs of one speed; short runs get none
            foreach (List<MapStep> run in RunsOf(q => q.State == 0 && (q.Flags & 2) == 0 && (q.Flags & 4) == 0 && q.Kind != 2 && SpeedOf(q) > 0,
                                                 (a, b) => SpeedOf(a) == SpeedOf(b)))
            {
                double length = run.Sum(step => step.Segment.Length);
                // Runs under 300 units get no marker; longer ones get one per 2,500 units, at
                // least one, spaced evenly: length 6,000 gives two markers, at a quarter and three
                // quarters of the run.
                if (length < 300) continue;
                int panels = Math.Max(1, (int)Math.Floor(length / 2500));
                for (int n = 0; n < panels; n++)
                {
                    double[] p = RunPoint(run, (n + 0.5) / panels);
                    // Every segment in the run has the first segment's speed, because sameRun
                    // compares each one with it.
                    Zones.Add(new MapZone { Mph = SpeedOf(run[0].Segment), X = p[0], Z = p[1] });
                }
            }

            // slow orders: runs of restricted segments
            if (PostedClasses == null) return;
            // Any touching restricted segments join into one slow-order run.
            foreach (List<MapStep> run in RunsOf(q => Restricted.ContainsKey(q.Index), (a, b) => true))
            {
                int? order = null;
                int posted = 9, built = 0;
                foreach (MapStep s in run)
                {
                    // Condition is the lowest restriction figure in the run; posted is the lowest
                    // non-zero class, or 9 when none; built is the highest built class.
                    int? r = Restricted[s.Segment.Index];
                    if (r != null && (order == null || r.Value < order.Value)) order = r;
                    int c = Digit(PostedClasses, s.Segment.Index);
                    posted = Math.Min(posted, c > 0 ? c : 9);
                    built = Math.Max(built, Digit(BuiltClasses, s.Segment.Index));
                }
                List<int> limits = run.Select(step => SpeedOf(step.Segment)).Where(v => v > 0).ToList();
                double[] mid = RunPoint(run, 0.5);
                // The run's speed is its lowest non-zero SpeedOf; with none, the posted class
                // speed, which is 120 for a posted value of 9.
                SlowRuns.Add(new MapSlow { Run = run, Mph = limits.Count > 0 ? limits.Min() : ClassSpeed(posted), Posted = posted, Built = built,
                    Condition = order, Length = run.Sum(step => step.Segment.Length), X = mid[0], Z = mid[1] });
            }
        }

        public MapCarInfo Info(int id)
        {
            MapCarInfo info;
            // Null when the details feed had no entry for the car.
            return Details.TryGetValue(id, out info) ? info : null;
        }
        public int ProblemLevel(MapCar car)
        {
            int problem = Info(car.Id)?.WarningCode ?? 0;
            // Warning codes map to levels: 1 and 4 give 2, 2 gives 1, and any other code 0.
            if (problem == 1 || problem == 4) return 2;   // hotbox, derailed
            if (problem == 2) return 1;                   // needs oil
            if (problem == 3)                             // handbrake dragging
            {
                // A dragging handbrake counts only on a car in a known train whose Speed is above 0.
                MapTrain t; return car.Train != 0 && TrainById.TryGetValue(car.Train, out t) && t.Speed > 0 ? 2 : 0;
            }
            return 0;
        }
        public string ProblemText(MapCar car)
        {
            switch (Info(car.Id)?.WarningCode ?? 0)
            {
                case 1: return "Hotbox";
                case 2: return "Needs oil";
                case 3: return "Handbrake dragging";
                case 4: return "Derailed";
                default: return "";
            }
        }

        /// <summary>
        /// Null both when there are no details and when no condition was shipped.
        /// </summary>
        public int? ConditionOf(int id)
        {
            MapCarInfo info = Info(id);
            return info == null || info.Condition < 0 ? (int?)null : info.Condition;
        }
        public string CarLabel(int id)
        {
            MapCarInfo info = Info(id);
            // Falls back to "A car" when the car has no name.
            return info == null || string.IsNullOrEmpty(info.Name) ? "A car" : info.Name;
        }
        // Where a car is billed to, and whether it has arrived there. False
        // when there is no waybill.
        public static bool WaybillOf(MapCarInfo info, out string name, out bool arrived)
        {
            name = null;
            arrived = false;
            if (info == null) return false;
            // A bill-to entry wins; otherwise the destination text is parsed by its prefix, so
            // "Spotted at Mill" gives "Mill", arrived, and "To Mill" gives "Mill", not yet
            // arrived.
            if (!string.IsNullOrEmpty(info.BillTo))
            {
                name = info.BillTo;
                arrived = info.Arrived;
                return true;
            }
            string d = info.Destination ?? "";
            if (d.StartsWith("Spotted at ", StringComparison.Ordinal)) { name = d.Substring(11); arrived = true; return true; }
            if (d.StartsWith("To ", StringComparison.Ordinal)) { name = d.Substring(3); return true; }
            return false;
        }
        // The car whose id the train carries.
        public MapCar LeadOf(MapTrain t)
        {
            MapCar lead;
            // The train's id is also the id of its lead car.
            return Cars.TryGetValue(t.Id, out lead) ? lead : null;
        }

        public bool TrainMiddle(int id, out double x, out double z)
        {
            // Averages the midpoints of every car in the train; false, with 0,0, when none are on
            // the map.
            x = z = 0;
            int n = 0;
            foreach (MapCar c in Cars.Values)
                if (c.Train == id) { x += (c.Fx + c.Rx) / 2; z += (c.Fz + c.Rz) / 2; n++; }
            if (n == 0) return false;
            x /= n; z /= n;
            return true;
        }

        // A train's cars, lead first: the shipped ids where there are any,
        // else the train's cars ordered by distance from the lead car.
        public List<int> ConsistOf(MapTrain t)
        {
            // When the lead's position lies past the middle the list is reversed: with five cars
            // and the lead at position 3 (3 > 2) it moves to position 1. A lead missing from the
            // list (position -1) changes nothing.
            List<int> cars;
            if (t.Ids != null && t.Ids.Length > 0)
                cars = t.Ids.Where(id => Cars.ContainsKey(id)).ToList();
            else
            {
                MapCar lead = LeadOf(t);
                // Without shipped ids, cars are ordered by distance from the lead's front point;
                // with no lead they keep dictionary order.
                cars = Cars.Values.Where(c => c.Train == t.Id)
                           .OrderBy(c => lead != null ? Hypot(c.Fx - lead.Fx, c.Fz - lead.Fz) : 0)
                           .Select(c => c.Id).ToList();
            }
            // the lead sits in the back half: turn the list round
            if (cars.IndexOf(t.Id) > (cars.Count - 1) / 2.0) cars.Reverse();
            return cars;
        }

        public string PlayerPlace(MapPlayer p, out int train)
        {
            train = 0;
            MapCar nearest = null;
            // A car counts only when the player is within 8 units of its ends, measured as
            // distance to its centre minus half its length; the closest such car wins.
            double best = 8;
            foreach (MapCar c in Cars.Values)
            {
                double d = Hypot((c.Fx + c.Rx) / 2 - p.X, (c.Fz + c.Rz) / 2 - p.Z) - c.Len / 2;
                if (d < best) { best = d; nearest = c; }
            }
            if (nearest != null && nearest.Train != 0)
            {
                MapTrain t;
                // train is set only when the player is riding a known train; otherwise it stays 0.
                if (TrainById.TryGetValue(nearest.Train, out t)) { train = t.Id; return "Riding " + t.Name; }
            }
            if (Track != null)
            {
                MapTown town = null;
                double townD = double.MaxValue;
                foreach (MapTown t in Track.Towns)
                {
                    double d = Hypot(t.X - p.X, t.Z - p.Z);
                    // The nearest town whose radius, or 600 when the radius is smaller, covers the
                    // player.
                    if (d < Math.Max(t.Radius, 600) && d < townD) { townD = d; town = t; }
                }
                if (town != null) return "In " + town.Name;
            }
            return "Out on the line";
        }

        public static string GradeWords(MapTrain t)
        {
            if (t.Grade == null) return "";
            double pct = Math.Abs(t.Grade[0]) / 10.0;
            string p = pct.ToString("0.0", CultureInfo.InvariantCulture) + "%";
            // Grade comes in tenths of a percent: 15 reads as 1.5%. The moving wording, used when
            // Grade[1] is 1 and Speed is above 0, starts at 0.3%; the standing wording starts at 0.5%.
            if (t.Grade[1] == 1 && t.Speed > 0)
            {
                if (pct < 0.3) return "";
                // The sign of the grade picks the wording: -12 while moving reads "going down
                // 1.2%". A level track never gets here, as it is below 0.3%.
                return t.Grade[0] > 0 ? "climbing " + p : "going down " + p;
            }
            return pct >= 0.5 ? "standing on a " + p + " grade" : "";
        }

        public static string Plural(int count, string one, string many) =>
            count.ToString("N0", CultureInfo.InvariantCulture) + " " + (count == 1 ? one : many);

        // A name lower-cased with everything but letters and digits dropped,
        // so differently written names still compare equal.
        public static string Fold(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            List<char> kept = new List<char>(text.Length);
            string t = text.ToLowerInvariant();
            for (int n = 0; n < t.Length; n++)
            {
                char c = t[n];
                // Only ASCII letters and digits survive, so "St. Louis" folds to "stlouis" and
                // accented letters are dropped.
                if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')) kept.Add(c);
            }
            return new string(kept.ToArray());
        }

        // The cars billed to a place, split into those already there and
        // those still coming, matched on folded names.
        public void IndustryCars(MapPlace place, List<int> spotted, List<int> coming)
        {
            string name = Fold(place.Name);
            foreach (KeyValuePair<int, MapCarInfo> p in Details)
            {
                string dest;
                bool arrived;
                if (!WaybillOf(p.Value, out dest, out arrived)) continue;
                string to = Fold(dest);
                // A car matches when the folded names are equal, or when the destination starts
                // with a place name longer than four characters: "Lumber Mill" matches "Lumber
                // Mill Spur", but "Mill" must match exactly.
                if (to != name && !(to.StartsWith(name, StringComparison.Ordinal) && name.Length > 4)) continue;
                (arrived ? spotted : coming).Add(p.Key);
            }
        }

        // Restricted segments by index, with the ordered speed where there is one.
        public readonly Dictionary<int, int?> Restricted = new Dictionary<int, int?>();

        // The speed zones and slow-order runs, re-cut only when the track or
        // a restriction changes rather than on every repaint.
        public readonly List<MapZone> Zones = new List<MapZone>();
        /// <summary>
        /// One entry per restricted run; it stays empty while no posted classes are loaded.
        /// </summary>
        public readonly List<MapSlow> SlowRuns = new List<MapSlow>();
    }
}
