/*
 * Turns the loaded game into three kinds of JSON text for a live map. TrackJson builds the fixed
 * network once for each value of TrackVersion: segments, switches, signal blocks, signals, towns,
 * industry places and rivers. StateJson builds the moving picture: cars, trains, clock, weather,
 * switch, block and signal states, and optional players, radio and news. It also returns a
 * signature mixed from the same values. DetailsJson adds slower car text, stations, the timetable,
 * track classes and player signs. The segment, switch, block and signal lists are cached per track
 * version, so position strings line up with the track message's arrays; Forget drops them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Map.Runtime.MaskComponents;
using Model;
using UnityEngine;
using Track;
using Track.Signals;
using Game;
using Game.State;
using Game.Mow;
using Game.Weather;
using Model.Ops;
using Model.Ops.Definition;
using Model.Ops.Timetable;
using Helpers;
using Game.Messages;
using Model.AI;
using Network;

namespace Briritor.LiveMap
{
    /// <summary>
    /// Reads the loaded game into the JSON snapshots the map receives: the track once per
    /// track version, the moving state often, and the car details less often.
    /// </summary>
    internal static class Snapshot
    {
        /// <summary>
        /// The last persona name read (null when none or on failure), and the unscaled time before
        /// which SteamName returns it without asking again.
        /// </summary>
        private static string _steamName;
        private static float _steamNameNext;
        /// <summary>The message protocol's format number.</summary>
        internal const int Format = 9;

        // Game metres are sent as whole tenths.
        internal const int Scale = 10;

        /// <summary>
        /// Unit factors for speed and length; CouplerGap is the metres counted between each pair of
        /// cars in a train's length, and SpottedValue scales the HSV value of a spotted car's
        /// colour.
        /// </summary>
        private const float
            MetersPerSecondToMph = 2.23694f,
            MetersToFeet = 3.28084f,
            CouplerGap = 1f,
            SpottedValue = 0.6f;

        /// <summary>
        /// These kind codes go out in each car row.
        /// </summary>
        private const int Freight = 0;
        private const int Locomotive = 1;
        private const int Tender = 2;
        private const int Passenger = 3;
        private const int Caboose = 4;
        private const int Maintenance = 5;

        private const int WaypointMode = 3;

        /// <summary>
        /// The Unix epoch in UTC, the zero point for NowMs.
        /// </summary>
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Unscaled time of the last StateJson call made with observe true and hub false;
        /// float.MinValue means no such call has happened yet.
        /// </summary>
        internal static float WebObservedAt = float.MinValue;

        /// <summary>
        /// True only when both the train controller and the track graph exist; the builders below
        /// dereference both without checking, so callers need this first.
        /// </summary>
        internal static bool InGame
        {
            get { return TrainController.Shared != null && Graph.Shared != null; }
        }

        /// <summary>
        /// Milliseconds since the Unix epoch in UTC, with the fraction dropped by the cast.
        /// </summary>
        internal static long NowMs()
        {
            return (long)(DateTime.UtcNow - Epoch).TotalMilliseconds;
        }

        /// <summary>
        /// Prefers the railroad path's last part with trailing slashes trimmed and any extension
        /// removed, then the loaded slot; null when neither gives text or reading throws.
        /// </summary>
        internal static string SaveName()
        {
            try
            {
                SaveManager saves = StateManager.Shared?.SaveManager;
                if (saves == null)
                    return null;
                string path = saves.RailroadPath;
                if (!string.IsNullOrEmpty(path))
                {
                    // For example "saves/Alpha/" trims to "saves/Alpha" and yields "Alpha".
                    string file = Path.GetFileNameWithoutExtension(path.TrimEnd('/', '\\'));
                    if (!string.IsNullOrEmpty(file))
                        return file;
                }
                string slug = saves.LoadedSaveSlug;
                return string.IsNullOrEmpty(slug) ? null : slug;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Maps the multiplayer mode to "alone", "host" or "joined"; any other mode, or an
        /// exception, gives null.
        /// </summary>
        internal static string Role()
        {
            try
            {
                switch (Multiplayer.Mode)
                {
                    case ConnectionMode.Singleplayer:
                        return "alone";
                    case ConnectionMode.Host:
                        return "host";
                    case ConnectionMode.Client:
                        return "joined";
                }
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// Reads the persona name at most once per period of unscaled time, so it keeps going while
        /// the game is paused. A found name is kept for 60 s; a blank result or a failure is
        /// retried after 10 s.
        /// </summary>
        internal static string SteamName()
        {
            float now = Time.unscaledTime;
            if (now < _steamNameNext)
                return _steamName;
            try
            {
                string name = PersonaName();
                _steamName = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
            }
            catch (Exception)
            {
                _steamName = null;
            }
            // For example, a name read at t = 100 is returned unchanged until t = 160; a failure
            // at t = 100 allows a retry at t = 110.
            _steamNameNext = now + (_steamName != null ? 60f : 10f);
            return _steamName;
        }

        // Kept apart so a missing Steam runtime only fails inside the caller's try.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string PersonaName()
        {
            return Steamworks.SteamFriends.GetPersonaName();
        }

        /// <summary>
        /// Metres to whole tenths, rounded to nearest; for example 12.34 becomes 123. NaN and
        /// infinities give 0 instead of reaching the int cast.
        /// </summary>
        internal static int Tenths(float meters)
        {
            if (float.IsNaN(meters) || float.IsInfinity(meters))
                return 0;
            return (int)Math.Round(meters * Scale);
        }

        /// <summary>
        /// Mixes every non-null segment's id, construction state, availability and both end
        /// positions cut to whole metres, then the count, reachable industries, Format and the CTC
        /// block and interlocking counts. A change in any of these normally gives a new value,
        /// which keys all the per-version caches below; changes under a metre at segment ends are
        /// not seen.
        /// </summary>
        internal static int TrackVersion()
        {
            int hash = -2128831035; // FNV-1 offset basis
            int count = 0;
            foreach (TrackSegment segment in Graph.Shared.Segments)
            {
                if (segment == null)
                    continue;
                count++;
                hash = Protocol.Mix(hash, Protocol.Fnv(segment.id));
                hash = Protocol.Mix(hash, (int)segment.ConstructionState);
                hash = Protocol.Mix(hash, segment.Available ? 1 : 0);
                if (segment.a != null)
                    hash = Protocol.Mix(Protocol.Mix(hash, (int)segment.a.Position.x), (int)segment.a.Position.z);
                if (segment.b != null)
                    hash = Protocol.Mix(Protocol.Mix(hash, (int)segment.b.Position.x), (int)segment.b.Position.z);
            }
            // The count is mixed after the loop, so an added or removed segment changes the value
            // even when its own terms happen to cancel.
            hash = Protocol.Mix(hash, count);
            hash = Protocol.Mix(hash, ReachableIndustries());
            hash = Protocol.Mix(hash, Format);
            // CTC panel counts are optional; if reading them throws, the hash keeps what it has so
            // far.
            try
            {
                hash = Protocol.Mix(hash, CTCPanelController.Shared?.AllBlocks?.Count ?? 0);
                hash = Protocol.Mix(hash, CTCPanelController.Shared?.AllInterlockings?.Count ?? 0);
            }
            catch (Exception) { }
            return hash;
        }

        /// <summary>
        /// Collects industry track first, which also fills places, then mainline track. It writes
        /// the header, then one row per entry of Segments(version) while recording each segment's
        /// row index in written. After that come bounds, switches, whose rows point at those
        /// indexes, blocks and signals, towns, places and rivers.
        /// </summary>
        internal static string TrackJson(int version)
        {
            List<PlaceInfo> places = new List<PlaceInfo>();
            HashSet<TrackSegment> industry = IndustryTrack(places);
            HashSet<TrackSegment> mainline = MainlineTrack();
            JsonOut json = new JsonOut(1048576);
            json.Obj().Name("v").Val(Format).Name("kind").Val("track").Name("version").Val(version)
                .Name("sent").Val(NowMs()).Name("scale").Val(Scale).Name("game").Val(Application.version)
                .Name("mod").Val(LiveMapMod.Version).Name("name").Val(RailroadName());
            // Bounds start inverted, so minX <= maxX holds only once at least one built segment
            // has widened them.
            int minX = int.MaxValue, minZ = int.MaxValue, maxX = int.MinValue, maxZ = int.MinValue;
            // Segment to its index in the "seg" array; filled for every row, failed ones too, so
            // indexes match row positions.
            Dictionary<TrackSegment, int> written = new Dictionary<TrackSegment, int>();
            json.Name("seg").Arr();
            foreach (TrackSegment segment in Segments(version))
            {
                // Each row holds 14 ints: start, first handle, second handle and end as x,z pairs
                // in tenths, then state, use, flags, speed limit, grade and curve speed.
                int ax, az, hax, haz, hbx, hbz, bx, bz, state, use, flags, limit, grade, curve;
                try
                {
                    Vector3 a = segment.a.Position;
                    Vector3 b = segment.b.Position;
                    TrackSegment.ComputeBezierHandles(a, segment.a.Rotation, b, segment.b.Rotation, out Vector3 handleA, out Vector3 handleB);
                    bool available = segment.Available;
                    // 0 built, 1 not available, 2 under construction
                    state = available && segment.ConstructionState == TrackConstructionState.Complete ? 0 : available ? 2 : 1;
                    // 0 plain, 1 mainline, 2 industry
                    use = industry.Contains(segment) ? 2 : mainline.Contains(segment) ? 1 : 0;
                    int bits = (int)segment.flags;
                    // Repacks four flag bits into the row's own order: bit 2 to 1, bit 8 to 2, bit
                    // 16 to 4 and bit 4 to 8. For example bits = 10 (2 and 8) gives 1 | 2 = 3.
                    flags = ((bits & 2) != 0 ? 1 : 0) | ((bits & 8) != 0 ? 2 : 0) | ((bits & 16) != 0 ? 4 : 0) | ((bits & 4) != 0 ? 8 : 0);
                    ax = Tenths(a.x);
                    az = Tenths(a.z);
                    hax = Tenths(handleA.x);
                    haz = Tenths(handleA.z);
                    hbx = Tenths(handleB.x);
                    hbz = Tenths(handleB.z);
                    bx = Tenths(b.x);
                    bz = Tenths(b.z);
                    limit = 0;
                    // Each optional value has its own try, so one unreadable property zeroes only
                    // that column; a negative limit is clamped to 0.
                    try { limit = Math.Max(0, segment.EffectiveSpeedLimitMph); }
                    catch (Exception) { }
                    // Grade in tenths of a percent.
                    grade = 0;
                    try
                    {
                        // Rise over the segment's length times 1000; for example 1.5 m of rise
                        // over 100 m gives 15, that is 1.5 %. Segments of 1 m or less keep 0
                        // rather than dividing by a tiny length.
                        float length = segment.GetLength();
                        if (length > 1f)
                            grade = Mathf.RoundToInt((b.y - a.y) / length * 1000f);
                    }
                    catch (Exception) { }
                    curve = 0;
                    // The graph's curvature in degrees, turned into a speed by CurveSpeedMph.
                    try { curve = CurveSpeedMph(Graph.Shared.CurvatureOfSegment(segment)); }
                    catch (Exception) { }
                }
                catch (Exception)
                {
                    // If the positions can't be read, a zero row with state 1 still goes out and
                    // takes an index, so the rows after it keep their positions. The continue also
                    // keeps it out of the bounds.
                    json.Arr().Val(0).Val(0).Val(0).Val(0).Val(0).Val(0).Val(0).Val(0).Val(1).Val(0).Val(0).Val(0).Val(0).Val(0).EndArr();
                    written[segment] = written.Count;
                    continue;
                }
                json.Arr().Val(ax).Val(az).Val(hax).Val(haz).Val(hbx).Val(hbz).Val(bx).Val(bz)
                    .Val(state).Val(use).Val(flags).Val(limit).Val(grade).Val(curve).EndArr();
                written[segment] = written.Count;
                // Bounds come only from the end points of built segments; handles and unbuilt
                // track are left out.
                if (state == 0)
                {
                    minX = Math.Min(minX, Math.Min(ax, bx));
                    minZ = Math.Min(minZ, Math.Min(az, bz));
                    maxX = Math.Max(maxX, Math.Max(ax, bx));
                    maxZ = Math.Max(maxZ, Math.Max(az, bz));
                }
            }
            json.EndArr();
            json.Name("bounds");
            // With no built segment the bounds are written as null.
            if (minX <= maxX)
                json.Arr().Val(minX).Val(minZ).Val(maxX).Val(maxZ).EndArr();
            else
                json.Null();
            // Must follow the segment loop, because switch rows look up leg indexes in written.
            WriteSwitches(json, version, written);
            WriteBlocksAndSignals(json, version);
            WriteTowns(json);
            json.Name("places").Arr();
            foreach (PlaceInfo place in places)
                json.Arr().Val(place.Name).Val(place.Town).Val(place.X).Val(place.Z).Val(place.Kind).EndArr();
            json.EndArr();
            WriteRivers(json);
            json.EndObj();
            return json.ToString();
        }

        /// <summary>
        /// One row per named area: name, centre and radius in tenths, tag colour as "#RRGGBB", and
        /// 1 when any of its industries is enabled and reachable. An area that throws while being
        /// read is left out.
        /// </summary>
        private static void WriteTowns(JsonOut j)
        {
            j.Name("towns").Arr();
            OpsController ops = OpsController.Shared;
            if (ops?.Areas != null)
            {
                foreach (Area area in ops.Areas)
                {
                    string name, color;
                    int x, z, radius, active;
                    try
                    {
                        if (area == null || string.IsNullOrEmpty(area.name))
                            continue;
                        name = area.name;
                        x = Tenths(area.Position.x);
                        z = Tenths(area.Position.z);
                        radius = Tenths(area.radius);
                        color = "#" + ColorUtility.ToHtmlStringRGB(area.tagColor);
                        active = area.Industries != null
                            && area.Industries.Any(industry => industry != null && industry.IsEnabledReachable) ? 1 : 0;
                    }
                    catch (Exception) { continue; }
                    j.Arr().Val(name).Val(x).Val(z).Val(radius).Val(color).Val(active).EndArr();
                }
            }
            j.EndArr();
        }

        /// <summary>
        /// Lists each river whose style is the default value as one flat array of x, z and width
        /// triples in tenths, with points moved from world to game coordinates. Widths under 0.5 m
        /// are raised to 0.5 m, that is 5, and rivers with fewer than two points are skipped.
        /// </summary>
        private static void WriteRivers(JsonOut j)
        {
            j.Name("rivers").Arr();
            try
            {
                foreach (RiverPath river in UnityEngine.Object.FindObjectsByType<RiverPath>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                {
                    if (river == null || river.style != default(RiverPath.RiverPathStyle))
                        continue;
                    List<RiverPath.Point> points = river.TransformedPoints;
                    if (points == null || points.Count < 2)
                        continue;
                    // The triples are all computed before anything is written, so an exception
                    // never leaves a half-written river array. Rivers already written stay, and
                    // the outer array is still closed.
                    int[] line = new int[points.Count * 3];
                    for (int i = 0; i < points.Count; i++)
                    {
                        Vector3 at = WorldTransformer.WorldToGame(points[i].position);
                        line[i * 3] = Tenths(at.x);
                        line[i * 3 + 1] = Tenths(at.z);
                        line[i * 3 + 2] = Tenths(Mathf.Max(0.5f, points[i].width));
                    }
                    j.Arr();
                    foreach (int v in line)
                        j.Val(v);
                    j.EndArr();
                }
            }
            catch (Exception) { }
            j.EndArr();
        }

        /// <summary>
        /// Logs a news or day feed failure only when its type and message differ from the last one
        /// logged, so one failure repeating on every update makes one warning.
        /// </summary>
        private static void NewsFailed(Exception exception)
        {
            string key = exception.GetType().Name + exception.Message;
            if (_newsProblem == key)
                return;
            _newsProblem = key;
            LiveMapMod.Log?.Warning("Live map: the news feed skipped an update (" + exception.GetType().Name + ": " + exception.Message + ")");
        }

        /// <summary>The town whose edge — or radius — a point is nearest; the places are game points.</summary>
        internal static string PlaceNear(Vector3 at, out bool near)
        {
            near = false;
            try
            {
                OpsController ops = OpsController.Shared;
                if (ops?.Areas == null)
                    return null;
                string name = null;
                float gap = float.MaxValue;
                foreach (Area area in ops.Areas)
                {
                    if (area == null || string.IsNullOrEmpty(area.name))
                        continue;
                    float dx = area.Position.x - at.x, dz = area.Position.z - at.z;
                    float edge = Mathf.Sqrt(dx * dx + dz * dz) - area.radius;
                    if (edge >= gap)
                        continue;
                    gap = edge;
                    name = area.name;
                }
                if (name == null || gap > 3200f)
                    return null;
                near = gap > 0f;
                return name;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// The track of the enabled, reachable industries, and the names of their places.
        /// </summary>
        private static HashSet<TrackSegment> IndustryTrack(List<PlaceInfo> places)
        {
            HashSet<TrackSegment> segments = new HashSet<TrackSegment>();
            HashSet<string> seen = new HashSet<string>();
            IEnumerable<Area> areas = OpsController.Shared?.Areas;
            if (areas == null)
                return segments;
            foreach (Area area in areas)
            {
                if (area?.Industries == null)
                    continue;
                foreach (Industry industry in area.Industries)
                {
                    try
                    {
                        if (industry == null || !industry.IsEnabledReachable)
                            continue;
                        foreach (IIndustryTrackDisplayable disp in industry.TrackDisplayables)
                        {
                            if (!IsAvailable(disp))
                                continue;
                            bool laid = false;
                            foreach (TrackSpan span in disp.TrackSpans ?? Enumerable.Empty<TrackSpan>())
                            {
                                if (span == null)
                                    continue;
                                foreach (TrackSegment s in span.GetSegments())
                                {
                                    if (s == null)
                                        continue;
                                    segments.Add(s);
                                    laid = true;
                                }
                            }
                            if (!laid)
                                continue;
                            // The key joins area and name, so equal names in different towns both
                            // get places.
                            string name = string.IsNullOrEmpty(disp.DisplayName) ? industry.DisplayName : disp.DisplayName;
                            if (string.IsNullOrEmpty(name) || !seen.Add(area.name + "|" + name))
                                continue;
                            Vector3 at = disp.CenterPoint;
                            // Kind codes as in PlaceInfo: a passenger stop is 1, an interchange 2,
                            // anything else 0.
                            int kind = disp is PassengerStop ? 1 : disp is Interchange ? 2 : 0;
                            places.Add(new PlaceInfo
                            {
                                Name = name, Town = area.name, X = Tenths(at.x), Z = Tenths(at.z), Kind = kind,
                            });
                        }
                    }
                    catch (Exception) { }
                }
            }
            return segments;
        }

        /// <summary>
        /// Interchanges must be visible, have a reachable span and not be disabled; industry
        /// components need only the first two; passenger stops use their own enabled-and-reachable
        /// test. Any other type, or an exception, counts as unavailable.
        /// </summary>
        private static bool IsAvailable(IIndustryTrackDisplayable track)
        {
            try
            {
                switch (track)
                {
                    case Interchange interchange:
                        return interchange.IsVisible && interchange.IsAnySpanReachable && !interchange.Disabled;
                    case IndustryComponent component:
                        return component.IsVisible && component.IsAnySpanReachable;
                    case PassengerStop stop:
                        return stop.IsEnabledReachable;
                    default:
                        return false;
                }
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// The running line's rails: the spans of the signal blocks that cover them.
        /// </summary>
        private static HashSet<TrackSegment> MainlineTrack()
        {
            // An exception stops the walk and returns the segments gathered up to then.
            HashSet<TrackSegment> segments = new HashSet<TrackSegment>();
            try
            {
                IReadOnlyDictionary<string, CTCBlock> blocks = CTCPanelController.Shared?.AllBlocks;
                if (blocks == null)
                    return segments;
                foreach (CTCBlock block in blocks.Values)
                {
                    if (block == null)
                        continue;
                    foreach (TrackSpan span in block.GetComponentsInChildren<TrackSpan>())
                        foreach (TrackSegment s in span.GetSegments())
                            if (s != null)
                                segments.Add(s);
                }
            }
            catch (Exception) { }
            return segments;
        }

        /// <summary>
        /// Drops the per-version caches, so the next call rebuilds them whatever version it passes.
        /// It also resets the CTC machine, news and day feeds.
        /// </summary>
        internal static void Forget()
        {
            _switches = null;
            _blocks = null;
            _signals = null;
            _segments = null;
            CtcMachine.Forget();
            News.Reset();
            Today.Reset();
        }

        /// <summary>
        /// X and Z are in tenths of a metre, like every coordinate sent.
        /// </summary>
        private sealed class PlaceInfo
        {
            internal string Name;
            internal string Town;
            internal int X;
            internal int Z;
            /// <summary>0 industry, 1 passenger stop, 2 interchange.</summary>
            internal int Kind;
        }

        /// <summary>
        /// A switch node with its normal and reverse legs; the entering leg is checked as built but
        /// not kept.
        /// </summary>
        private sealed class SwitchLegs
        {
            internal TrackNode Node;
            internal TrackSegment Normal;
            internal TrackSegment Reverse;
        }

        /// <summary>
        /// The switch list and the track version it was built for; the list order is the switch
        /// numbering used in every message.
        /// </summary>
        private static List<SwitchLegs> _switches;
        private static int _switchesVersion;

        /// <summary>
        /// Segments with both ends set, in graph order, for one track version; position i is row i
        /// of "seg" and character i of the "pc" and "gc" strings.
        /// </summary>
        private static List<TrackSegment> _segments;
        private static int _segmentsVersion;

        /// <summary>
        /// Returns the cached list while the version is unchanged, so TrackJson and
        /// WriteTrackClasses index the same list.
        /// </summary>
        private static List<TrackSegment> Segments(int version)
        {
            if (_segments != null && _segmentsVersion == version)
                return _segments;
            List<TrackSegment> list = new List<TrackSegment>();
            foreach (TrackSegment segment in Graph.Shared.Segments)
                if (segment != null && segment.a != null && segment.b != null)
                    list.Add(segment);
            _segments = list;
            _segmentsVersion = version;
            return list;
        }

        /// <summary>
        /// The speed a curve of the given degrees allows, rounded down to 5 mph with a 5 mph
        /// floor; 0 for straight track and for anything 100 mph or above.
        /// </summary>
        internal static int CurveSpeedMph(float degrees)
        {
            // The negated test also sends NaN to 0, since any comparison with NaN is false.
            if (!(degrees > 0.01f))
                return 0;
            // For example 10 degrees: 10^-0.57 is about 0.269, so raw is about 38.5. The larger of
            // 35.5 and 30.8 is 35.5, which falls to 35 mph. A gentle 0.5 degrees gives a raw of
            // about 212, which ends at or above 100 and is returned as 0.
            float raw = 143f * Mathf.Pow(degrees, -0.57f);
            float mph = Mathf.Max(5,
                Mathf.FloorToInt(Mathf.Max(raw - 3f, raw * 0.8f) / 5f) * 5);
            return mph >= 100f ? 0 : (int)mph;
        }

        /// <summary>
        /// Null, unavailable or incomplete segments all count as not built.
        /// </summary>
        private static bool Built(TrackSegment segment)
        {
            return segment != null && segment.Available && segment.ConstructionState == TrackConstructionState.Complete;
        }

        /// <summary>
        /// Every switch on the network whose three legs are built, turntables and diamonds left out,
        /// found once per track version.
        /// </summary>
        private static List<SwitchLegs> Switches(int version)
        {
            if (_switches != null && _switchesVersion == version)
                return _switches;
            Graph graph = Graph.Shared;
            List<SwitchLegs> list = new List<SwitchLegs>();
            HashSet<TrackNode> seen = new HashSet<TrackNode>();
            foreach (TrackSegment segment in graph.Segments)
            {
                if (segment == null)
                    continue;
                AddSwitch(graph, segment.a, seen, list);
                AddSwitch(graph, segment.b, seen, list);
            }
            _switches = list;
            _switchesVersion = version;
            return list;
        }

        private static void AddSwitch(Graph graph, TrackNode node, HashSet<TrackNode> seen, List<SwitchLegs> list)
        {
            // A node is marked seen before any test, so a rejected node is never tried again from
            // another segment.
            if (node == null || !seen.Add(node))
                return;
            try
            {
                if (node.turntable != null || node.IsDiamond || !graph.IsSwitch(node))
                    return;
                // The graph's own decoding gives the entering, normal and reverse legs; nodes it
                // can't decode are skipped.
                if (!graph.DecodeSwitchAt(node, out TrackSegment enter, out TrackSegment normal, out TrackSegment reverse))
                    return;
                if (!Built(enter) || !Built(normal) || !Built(reverse))
                    return;
                list.Add(new SwitchLegs { Node = node, Normal = normal, Reverse = reverse });
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Turns a switch index received from the map back into its node for the same version;
        /// out-of-range indexes give null.
        /// </summary>
        internal static TrackNode SwitchNode(int index, int version)
        {
            List<SwitchLegs> list = Switches(version);
            return index >= 0 && index < list.Count ? list[index].Node : null;
        }

        /// <summary>
        /// Each switch row holds position, a CTC flag, both legs' segment row indexes, which are -1
        /// when the leg has no row, and each leg's sampled shape. A switch that can't be measured
        /// is written as null instead, so later rows keep the same indexes as the switch list.
        /// </summary>
        private static void WriteSwitches(JsonOut j, int version, Dictionary<TrackSegment, int> written)
        {
            Graph graph = Graph.Shared;
            // Scratch buffers reused for every switch; SampleLegs clears them, and 80 fits the 40
            // steps of two values each.
            List<double> normal = new List<double>(80);
            List<double> reverse = new List<double>(80);
            List<SwitchLegs> list = Switches(version);
            int failed = 0;
            j.Name("sw").Arr();
            foreach (SwitchLegs s in list)
            {
                Vector3 at;
                int ctc, normalIndex, reverseIndex;
                double pivot;
                try
                {
                    at = s.Node.Position;
                    ctc = s.Node.IsCTCSwitch ? 1 : 0;
                    normalIndex = written.TryGetValue(s.Normal, out int n) ? n : -1;
                    reverseIndex = written.TryGetValue(s.Reverse, out int r) ? r : -1;
                    SampleLegs(graph, s, normal, reverse);
                    // The break point comes from SwitchShape, given both sampled legs and the
                    // length of each leg's unbranched run from the switch.
                    pivot = SwitchShape.BreakDistance(normal, reverse,
                        RunLength(graph, s.Node, s.Normal), RunLength(graph, s.Node, s.Reverse));
                }
                catch (Exception)
                {
                    j.Null();
                    failed++;
                    continue;
                }
                j.Arr().Val(Tenths(at.x)).Val(Tenths(at.z)).Val(ctc).Val(normalIndex).Val(reverseIndex);
                SwitchShape.WriteLeg(j, at.x, at.z, normal, pivot, Scale);
                SwitchShape.WriteLeg(j, at.x, at.z, reverse, pivot, Scale);
                j.EndArr();
            }
            j.EndArr();
            LiveMapMod.Log?.Info(failed == 0
                ? string.Format("Live map: track has {0} switches", list.Count)
                : string.Format("Live map: track has {0} switches ({1} couldn't be measured)", list.Count, failed));
        }

        /// <summary>
        /// Both legs walked outward from the points in 2 m steps, up to 40 steps, stopping once
        /// they have parted.
        /// </summary>
        private static void SampleLegs(Graph graph, SwitchLegs s, List<double> normalLeg, List<double> reverseLeg)
        {
            normalLeg.Clear();
            reverseLeg.Clear();
            Location np = new Location(s.Normal, 0f, s.Normal.EndForNode(s.Node));
            Location rp = new Location(s.Reverse, 0f, s.Reverse.EndForNode(s.Node));
            for (int i = 0; i < 40; i++)
            {
                np = graph.LocationByMoving(np, 2f, false, true);
                rp = graph.LocationByMoving(rp, 2f, false, true);
                Vector3 a = graph.GetPosition(np), b = graph.GetPosition(rp);
                normalLeg.Add(a.x);
                normalLeg.Add(a.z);
                reverseLeg.Add(b.x);
                reverseLeg.Add(b.z);
                if (SwitchShape.Separation(a.x, a.z, b.x, b.z) >= 2.56032)
                    break;
            }
        }

        /// <summary>
        /// Adds segment lengths along the leg while each far node joins exactly two segments. It
        /// stops at a dead end, at a junction, after 64 segments, or once 80 m is reached. The
        /// check follows the addition, so the result can pass 80: legs of 30, 30 and 40 m give 30,
        /// 60, then 100, which is returned.
        /// </summary>
        private static double RunLength(Graph graph, TrackNode from, TrackSegment leg)
        {
            double meters = 0;
            TrackNode node = from;
            TrackSegment t = leg;
            TrackSegment next;
            for (int steps = 0; t != null && steps < 64; t = next, steps++)
            {
                meters += t.GetLength();
                if (meters >= 80)
                    break;
                TrackNode other = t.GetOtherNode(node);
                if (other == null)
                    break;
                IReadOnlyList<TrackSegment> connected = graph.SegmentsConnectedTo(other);
                if (connected == null || connected.Count != 2)
                    break; // the leg's end or a junction
                node = other;
                // At a plain two-segment node, the next segment is whichever of the two is not the
                // current one.
                next = ReferenceEquals(connected[0], t) ? connected[1] : connected[0];
            }
            return meters;
        }

        /// <summary>
        /// One char per switch, normal or thrown.
        /// </summary>
        private static string SwitchStates(int version)
        {
            List<SwitchLegs> list = Switches(version);
            char[] s = new char[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                bool thrown = false;
                try { thrown = list[i].Node.isThrown; } catch (Exception) { }
                s[i] = thrown ? '1' : '0';
            }
            return new string(s);
        }

        // Blocks and signals, each sorted by id; both lists are fixed per track version.
        private static List<CTCBlock> _blocks;
        /// <summary>
        /// Version the block and signal lists were loaded for; both lists are rebuilt together.
        /// </summary>
        private static List<CTCSignal> _signals;
        private static int _signalsVersion;
        /// <summary>
        /// Type name plus message of the last logged news failure, compared by NewsFailed.
        /// </summary>
        private static string _newsProblem;

        /// <summary>
        /// Keeps blocks with an id from the CTC panel and signals with an id found in the scene,
        /// inactive ones included, each sorted by ordinal id so the order is the same on every
        /// load. A failure leaves that list empty or unsorted. The result is kept, empty or not,
        /// until the version changes or Forget runs.
        /// </summary>
        private static void LoadSignals(int version)
        {
            if (_blocks != null && _signals != null && _signalsVersion == version)
                return;
            List<CTCBlock> blocks = new List<CTCBlock>();
            List<CTCSignal> signals = new List<CTCSignal>();
            try
            {
                IReadOnlyDictionary<string, CTCBlock> all = CTCPanelController.Shared?.AllBlocks;
                if (all != null)
                    foreach (CTCBlock b in all.Values)
                        if (b != null && !string.IsNullOrEmpty(b.id))
                            blocks.Add(b);
                blocks.Sort((a, b) => string.CompareOrdinal(a.id, b.id));
            }
            catch (Exception) { }
            try
            {
                foreach (CTCSignal s in UnityEngine.Object.FindObjectsByType<CTCSignal>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                    if (s != null && !string.IsNullOrEmpty(s.id))
                        signals.Add(s);
                signals.Sort((a, b) => string.CompareOrdinal(a.id, b.id));
            }
            catch (Exception) { }
            _blocks = blocks;
            _signals = signals;
            _signalsVersion = version;
        }

        /// <summary>
        /// Writes "blk" as [id, [lines]] per cached block, then "sig" rows. After that come the CTC
        /// machine's track data and a log line with the counts.
        /// </summary>
        private static void WriteBlocksAndSignals(JsonOut j, int version)
        {
            LoadSignals(version);
            j.Name("blk").Arr();
            foreach (CTCBlock b in _blocks)
            {
                // Each span as a line: the first point whole, then deltas, repeats dropped.
                List<List<int>> lines = new List<List<int>>();
                try
                {
                    foreach (TrackSpan span in b.GetComponentsInChildren<TrackSpan>())
                    {
                        IReadOnlyCollection<Vector3> points = span?.GetPoints();
                        if (points == null || points.Count < 2)
                            continue;
                        List<int> line = new List<int>(points.Count * 2);
                        int lastX = 0, lastZ = 0;
                        foreach (Vector3 p in points)
                        {
                            int px = Tenths(p.x), pz = Tenths(p.z);
                            if (line.Count == 0)
                            {
                                line.Add(px);
                                line.Add(pz);
                            }
                            else
                            {
                                if (px == lastX && pz == lastZ)
                                    continue;
                                line.Add(px - lastX);
                                line.Add(pz - lastZ);
                            }
                            lastX = px;
                            lastZ = pz;
                        }
                        // A line needs a start and at least one real step; spans whose points all
                        // round to one place are dropped.
                        if (line.Count >= 4)
                            lines.Add(line);
                    }
                }
                catch (Exception) { lines.Clear(); }
                j.Arr().Val(b.id).Arr();
                foreach (List<int> line in lines)
                {
                    j.Arr();
                    foreach (int v in line)
                        j.Val(v);
                    j.EndArr();
                }
                j.EndArr().EndArr();
            }
            j.EndArr();
            j.Name("sig").Arr();
            int marked = 0, placed = 0, missed = 0;
            // Each signal row holds id, name, position, heading, interlocking and direction; a
            // signal that can't be placed is written as null, so indexes stay in step with the
            // "sa" string.
            foreach (CTCSignal sg in _signals)
            {
                string name;
                int x, z, heading, direction;
                try
                {
                    if (!TryPlaceSignal(sg, out Vector3 at, out Vector3 forward, out bool fromMarker))
                    { missed++; j.Null(); continue; }
                    if (fromMarker) marked++; else placed++;
                    x = Tenths(at.x);
                    z = Tenths(at.z);
                    // Degrees clockwise from +z toward +x, from -180 to 180; for example forward
                    // (1,0,0) gives 90.
                    heading = (int)Math.Round(Math.Atan2(forward.x, forward.z) * 180 / Math.PI);
                    name = sg.DisplayName;
                }
                catch (Exception) { missed++; j.Null(); continue; }
                direction = 0;
                // The direction is optional; if it can't be read, 0 is sent.
                try { direction = (int)sg.direction; }
                catch (Exception) { }
                j.Arr().Val(sg.id).Val(name).Val(x).Val(z).Val(heading)
                 .Val(CtcMachine.InterlockingOf(sg, version)).Val(direction).EndArr();
            }
            j.EndArr();
            try
            {
                // Route options carry nodes, not ids; they are written as indexes into the switch list.
                List<SwitchLegs> switches = Switches(version);
                Dictionary<TrackNode, int> places = new Dictionary<TrackNode, int>();
                // Node to switch index, so route options can be sent as indexes; nodes outside the
                // switch list map to -1.
                for (int k = 0; k < switches.Count; k++)
                    places[switches[k].Node] = k;
                CtcMachine.WriteTrack(j, version, node => places.TryGetValue(node, out int at) ? at : -1);
            }
            catch (Exception e)
            {
                LiveMapMod.Log?.Warning("Live map: couldn't list the CTC machine: " + e.Message);
            }
            LiveMapMod.Log?.Info(string.Format(
                "Live map: track has {0} signal blocks and {1} signals ({2} on their track markers, {3} found near the track, {4} left off)",
                _blocks.Count, _signals.Count, marked, placed, missed));
        }

        /// <summary>
        /// The signal's place: its track marker's point when it has one, else the nearest
        /// track point within 20 metres of its transform.
        /// </summary>
        private static bool TryPlaceSignal(CTCSignal signal, out Vector3 game, out Vector3 forward, out bool fromMarker)
        {
            // A track marker's position and rotation are used as they stand, with no conversion,
            // and count as marked.
            fromMarker = false;
            TrackMarker marker = signal.GetComponent<TrackMarker>();
            Graph.PositionRotation? on = marker != null ? marker.PositionRotation : null;
            if (on != null)
            {
                game = on.Value.Position;
                forward = on.Value.Rotation * Vector3.forward;
                fromMarker = true;
                return true;
            }
            // Without a marker, the transform is moved from world to game coordinates and snapped
            // to the nearest track point within 20. The heading still comes from the transform,
            // not from the track.
            Transform t = signal.transform;
            game = WorldTransformer.WorldToGame(t.position);
            forward = t.forward;
            Graph graph = Graph.Shared;
            if (graph == null || !graph.TryGetLocationFromGamePoint(game, 20f, out Location at))
                return false;
            game = graph.GetPosition(at);
            return true;
        }

        /// <summary>
        /// One character per cached block, '1' when occupied; one digit per cached signal for its
        /// aspect. Both follow the order of the "blk" and "sig" arrays for the same version.
        /// </summary>
        private static void SignalStates(int version, out string occupied, out string aspects)
        {
            LoadSignals(version);
            char[] o = new char[_blocks.Count];
            for (int i = 0; i < o.Length; i++)
            {
                bool lit = false;
                try
                {
                    if (_blocks[i] != null && _blocks[i].IsOccupied)
                        lit = true;
                }
                catch (Exception) { }
                o[i] = lit ? '1' : '0';
            }
            char[] a = new char[_signals.Count];
            for (int i = 0; i < a.Length; i++)
            {
                int v = 0;
                try
                {
                    if (_signals[i] != null)
                        v = (int)_signals[i].CurrentAspect;
                }
                catch (Exception) { }
                // The aspect is clamped to one digit: 12 gives '9' and a negative value gives '0'.
                a[i] = (char)('0' + Math.Max(0, Math.Min(9, v)));
            }
            occupied = new string(o);
            aspects = new string(a);
        }

        /// <summary>
        /// Reads every player before writing, so a failure while reading leaves out "pl" altogether
        /// rather than writing part of it. When observe is false the names are not passed to News.
        /// </summary>
        private static void WritePlayers(JsonOut j, ref int hash, bool observe = true)
        {
            List<KeyValuePair<string, Vector3>> players = new List<KeyValuePair<string, Vector3>>();
            try
            {
                IEnumerable<IPlayer> all = StateManager.Shared?.PlayersManager?.AllPlayers;
                if (all == null)
                    return;
                foreach (IPlayer player in all)
                {
                    if (player == null)
                        continue;
                    string name = player.Name;
                    if (!string.IsNullOrEmpty(name))
                        players.Add(new KeyValuePair<string, Vector3>(name, player.GamePosition));
                }
            }
            catch (Exception) { return; }
            j.Name("pl").Arr();
            List<string> names = new List<string>(players.Count);
            foreach (KeyValuePair<string, Vector3> player in players)
            {
                int x = Tenths(player.Value.x);
                int z = Tenths(player.Value.z);
                j.Arr().Val(player.Key).Val(x).Val(z).EndArr();
                // Position is mixed in whole metres, so a move that stays within the same metre
                // leaves the signature unchanged; for example 123 and 127 both mix as 12.
                hash = Protocol.Mix(Protocol.Mix(Protocol.Mix(hash, Protocol.Fnv(player.Key)), x / Scale), z / Scale);
                names.Add(player.Key);
            }
            j.EndArr();
            if (!observe)
                return;
            try { News.SeePlayers(names); }
            catch (Exception) { }
        }

        /// <summary>
        /// Writes "ra" with the channel, its name when one exists for a channel of 1 or more, and
        /// then the names on air or only their count. Names are written when the sharing setting is
        /// on or the caller asks for them, but they enter the hash either way.
        /// </summary>
        private static void WriteRadio(JsonOut j, ref int hash, bool names = false)
        {
            List<string> onAir;
            int channel;
            try
            {
                // If the radio can't be read, nothing is written and the hash is unchanged.
                onAir = Radio.OnAir();
                channel = Radio.Channel;
            }
            catch (Exception) { return; }
            j.Name("ra").Obj().Name("ch").Val(channel);
            try
            {
                string channelName = channel >= 1 ? VoiceRadio.RadioTap.ChannelName(channel) : "";
                if (!string.IsNullOrEmpty(channelName))
                    j.Name("cn").Val(channelName);
            }
            catch (Exception) { }
            if (Settings.Current.sharePlayers || names)
            {
                j.Name("on").Arr();
                foreach (string name in onAir)
                    j.Val(name);
                j.EndArr();
            }
            else
            {
                j.Name("n").Val(onAir.Count);
            }
            j.EndObj();
            hash = Protocol.Mix(hash, channel);
            foreach (string name in onAir)
                hash = Protocol.Mix(hash, Protocol.Fnv(name));
            hash = Protocol.Mix(hash, onAir.Count);
        }

        /// <summary>
        /// A first pass maps every stop's identifier to its display name, unreachable stops too, so
        /// waiting groups can name their destinations. The second pass writes each enabled,
        /// reachable stop as [name, x, z, total, [[destination, count]...]], leaving out groups of
        /// zero or fewer.
        /// </summary>
        private static void WriteStations(JsonOut j)
        {
            j.Name("stations").Arr();
            PassengerStop[] stops = null;
            try { stops = OpsController.Shared?.AllPassengerStops; }
            catch (Exception) { }
            if (stops != null)
            {
                Dictionary<string, string> names = new Dictionary<string, string>();
                foreach (PassengerStop stop in stops)
                {
                    try
                    {
                        if (stop != null && !string.IsNullOrEmpty(stop.identifier))
                            names[stop.identifier] = ((IIndustryTrackDisplayable)stop).DisplayName;
                    }
                    catch (Exception) { }
                }
                foreach (PassengerStop stop in stops)
                {
                    string name;
                    int x, z;
                    int total = 0;
                    List<KeyValuePair<string, int>> waiting = new List<KeyValuePair<string, int>>();
                    try
                    {
                        if (stop == null || !stop.IsEnabledReachable)
                            continue;
                        name = ((IIndustryTrackDisplayable)stop).DisplayName;
                        Vector3 at = ((IIndustryTrackDisplayable)stop).CenterPoint;
                        x = Tenths(at.x);
                        z = Tenths(at.z);
                        foreach (KeyValuePair<string, PassengerStop.WaitingInfo> group in stop.Waiting)
                        {
                            int count = group.Value.Total;
                            if (count <= 0)
                                continue;
                            total += count;
                            waiting.Add(new KeyValuePair<string, int>(
                                names.TryGetValue(group.Key, out string to) && !string.IsNullOrEmpty(to) ? to : group.Key, count));
                        }
                    }
                    catch (Exception) { continue; }
                    // Largest group first; List.Sort is not stable, so equal counts may come in
                    // any order.
                    waiting.Sort((a, b) => b.Value.CompareTo(a.Value));
                    j.Arr().Val(name).Val(x).Val(z).Val(total).Arr();
                    foreach (KeyValuePair<string, int> w in waiting)
                        j.Arr().Val(w.Key).Val(w.Value).EndArr();
                    j.EndArr().EndArr();
                }
            }
            j.EndArr();
        }

        /// <summary>
        /// Builds the frequent state message and its signature. When observe is true the news and
        /// day feeds are driven from it, and WebObservedAt is set unless hub is true. A moves
        /// dictionary lets train grades be signed without the day feed. The hub flag forces player
        /// and radio names and news output.
        /// </summary>
        internal static string StateJson(Ids ids, int trackVersion, double interval, out int signature, bool observe = true, Dictionary<string, Vector3> moves = null, bool hub = false)
        {
            if (observe && !hub)
                WebObservedAt = Time.unscaledTime;
            TrainController controller = TrainController.Shared;
            OpsController ops = OpsController.Shared;
            // One snapshot of non-null cars serves both the consist grouping and the car rows.
            List<Car> cars = controller.Cars.Where(car => car != null).ToList();
            List<BaseLocomotive> locomotives = new List<BaseLocomotive>();
            foreach (Car car in cars)
                if (car is BaseLocomotive locomotive && !locomotive.IsInBardo)
                    locomotives.Add(locomotive);
            // Sorting by display name, ignoring case, makes leadership stable: the first
            // locomotive of a coupled set leads, and the others are skipped once leadOf holds
            // them. For example, with "B 12" and "A 7" coupled, "A 7" leads.
            locomotives.Sort((x, y) => string.Compare(x.DisplayName, y.DisplayName, StringComparison.OrdinalIgnoreCase));
            Dictionary<Car, BaseLocomotive> leadOf = new Dictionary<Car, BaseLocomotive>();
            List<KeyValuePair<BaseLocomotive, List<Car>>> consists = new List<KeyValuePair<BaseLocomotive, List<Car>>>();
            foreach (BaseLocomotive locomotive in locomotives)
            {
                if (leadOf.ContainsKey(locomotive))
                    continue;
                List<Car> consist = Coupled(locomotive);
                // Coupled returns an empty list when the car has no set, so the locomotive is
                // added to stand alone.
                if (!consist.Contains(locomotive))
                    consist.Add(locomotive);
                // A car already claimed keeps its first leader.
                foreach (Car car in consist)
                    if (!leadOf.ContainsKey(car))
                        leadOf[car] = locomotive;
                consists.Add(new KeyValuePair<BaseLocomotive, List<Car>>(locomotive, consist));
            }

            // Every value that should count as a change is mixed in below, and the result becomes
            // the signature.
            int hash = 17;
            string railroad = RailroadName();
            // The clock is read once and feeds the news, the day number, the output and the hash.
            bool hasClock = TryClock(out string day, out string clock, out double gameSeconds);
            bool news = observe;
            if (news)
            {
                // If the news feed can't begin, it is turned off for this message; a failure is
                // logged once by NewsFailed.
                try { News.Begin(Time.unscaledTime, hasClock ? gameSeconds : -1d, railroad); }
                catch (Exception e)
                {
                    news = false;
                    NewsFailed(e);
                }
            }
            bool today = observe;
            if (today)
            {
                // Whole game days since zero; for example 200000 game seconds is day 2. Without a
                // clock, -1 is passed.
                try { Today.Begin(hasClock ? (int)Math.Floor(gameSeconds / 86400d) : -1, railroad, Time.unscaledTime); }
                catch (Exception e)
                {
                    today = false;
                    NewsFailed(e);
                }
            }

            JsonOut json = new JsonOut(65536);
            json.Obj().Name("v").Val(Format).Name("kind").Val("state").Name("online").Val(true).Name("sent").Val(NowMs())
                .Name("interval").Val(interval, "0.#").Name("track").Val(trackVersion).Name("scale").Val(Scale)
                .Name("name").Val(railroad).Name("game").Val(Application.version);
            if (hasClock)
            {
                json.Name("day").Val(day).Name("clock").Val(clock).Name("gt").Val(gameSeconds, "0.###");
                // Mixed in whole game minutes, so "gt" can change within a minute without changing
                // the signature.
                hash = Protocol.Mix(hash, (int)(gameSeconds / 60d));
            }

            json.Name("cars").Arr();
            // Each car row holds id, both body end points, length, kind code, freight colour or
            // null, and leader id, with 0 for no leader. Cars in bardo or with fewer than two body
            // points are left out. Length and kind are not hashed.
            foreach (Car car in cars)
            {
                int id, x0, z0, x1, z1, length, kind, lead;
                string color;
                string spottedAt = null;
                BaseLocomotive leader = null;
                try
                {
                    if (car.IsInBardo)
                        continue;
                    Vector3[] body = car.LastBodyPosition;
                    if (body == null || body.Length < 2)
                        continue;
                    kind = KindOf(car);
                    // Only freight gets a colour, and spottedAt is set only for a freight car that
                    // has arrived.
                    color = kind == Freight ? FreightColor(ops, car, out spottedAt) : null;
                    id = ids.Of(car.id);
                    lead = leadOf.TryGetValue(car, out leader) && leader != null ? ids.Of(leader.id) : 0;
                    x0 = Tenths(body[0].x);
                    z0 = Tenths(body[0].z);
                    x1 = Tenths(body[1].x);
                    z1 = Tenths(body[1].z);
                    length = Tenths(car.carLength);
                }
                catch (Exception) { continue; }
                json.Arr().Val(id).Val(x0).Val(z0).Val(x1).Val(z1).Val(length).Val(kind).Val(color).Val(lead).EndArr();
                hash = Protocol.Mix(hash, id);
                hash = Protocol.Mix(hash, x0);
                hash = Protocol.Mix(hash, z0);
                hash = Protocol.Mix(hash, x1);
                hash = Protocol.Mix(hash, z1);
                hash = Protocol.Mix(hash, lead);
                hash = Protocol.Mix(hash, Protocol.Fnv(color));
                if (news)
                {
                    try { News.SeeCar(car, id, lead, leader, spottedAt); }
                    catch (Exception e) { NewsFailed(e); }
                }
            }
            json.EndArr();

            json.Name("trains").Arr();
            // One object per consist, keyed by its lead locomotive's id. A consist that throws
            // while being read is left out.
            foreach (KeyValuePair<BaseLocomotive, List<Car>> train in consists)
            {
                string name, mode, destinations;
                int id, speed, count, feet, units;
                int maxMph = 0;
                int wx = 0;
                int wz = 0;
                int grade = 0;
                bool hasWaypoint = false;
                bool hasGrade = false;
                bool moving = false;
                string crew = null;
                string symbol = null;
                List<int> members;
                try
                {
                    BaseLocomotive lead = train.Key;
                    List<Car> consist = train.Value;
                    id = ids.Of(lead.id);
                    name = lead.DisplayName;
                    // Absolute speed converted to mph and rounded; for example 10 m/s gives 22
                    // mph.
                    speed = Mathf.RoundToInt(Mathf.Abs(lead.velocity) * MetersPerSecondToMph);
                    // Cars counts everything but locomotives and tenders; units counts
                    // locomotives.
                    count = consist.Count(car => !(car is BaseLocomotive) && !car.CarType.IsTender);
                    units = consist.Count(car => car is BaseLocomotive);
                    // Car lengths plus 1 m for each coupling, in feet: three 15 m cars give 45 + 2
                    // = 47 m, which is about 154 ft.
                    feet = Mathf.RoundToInt((consist.Sum(car => car.carLength) + CouplerGap * Math.Max(0, consist.Count - 1)) * MetersToFeet);
                    mode = ModeOf(lead);
                    destinations = Destinations(ops, consist);
                    members = consist.Select(car => ids.Of(car.id)).ToList();
                    // Max speed stays 0, and "mx" is left out, when the engineer mode is off.
                    ReadOrders(lead, out maxMph, out hasWaypoint, out wx, out wz);
                    TrainCrew trainCrew = CrewOf(consist);
                    if (trainCrew != null)
                    {
                        crew = string.IsNullOrEmpty(trainCrew.Name) ? null : trainCrew.Name;
                        symbol = string.IsNullOrEmpty(trainCrew.TimetableSymbol) ? null : trainCrew.TimetableSymbol;
                    }
                    // The grade uses the day feed's movement when that feed is on, and otherwise
                    // the caller's moves dictionary.
                    if (today || moves != null)
                        hasGrade = TrainGrade(lead, out grade, out moving, today ? null : moves);
                }
                catch (Exception) { continue; }
                json.Obj().Name("i").Val(id).Name("n").Val(name).Name("s").Val(speed).Name("m").Val(mode)
                    .Name("c").Val(count).Name("u").Val(units).Name("ft").Val(feet).Name("to").Val(destinations);
                if (maxMph > 0)
                    json.Name("mx").Val(maxMph);
                if (hasWaypoint)
                    json.Name("wp").Arr().Val(wx).Val(wz).EndArr();
                if (crew != null)
                    json.Name("cw").Val(crew);
                if (symbol != null)
                    json.Name("tt").Val(symbol);
                if (hasGrade)
                    json.Name("gr").Arr().Val(grade).Val(moving ? 1 : 0).EndArr();
                json.Name("ids").Arr();
                foreach (int member in members)
                    json.Val(member);
                json.EndArr();
                json.EndObj();
                hash = Protocol.Mix(hash, id);
                hash = Protocol.Mix(hash, speed);
                hash = Protocol.Mix(hash, Protocol.Fnv(mode));
                hash = Protocol.Mix(hash, Protocol.Fnv(destinations));
                // Count, units, length, member ids and the moving flag are not hashed, so changes
                // to them alone keep the signature.
                hash = Protocol.Mix(Protocol.Mix(Protocol.Mix(hash, maxMph), wx), wz);
                hash = Protocol.Mix(Protocol.Mix(hash, Protocol.Fnv(crew)), Protocol.Fnv(symbol));
                hash = Protocol.Mix(hash, grade);
                if (news)
                {
                    try { News.SeeTrain(id, train.Key, speed, train.Value); }
                    catch (Exception e) { NewsFailed(e); }
                }
            }
            json.EndArr();

            string weather = WeatherName();
            if (weather != null)
            {
                json.Name("wx").Val(weather);
                hash = Protocol.Mix(hash, Protocol.Fnv(weather));
                if (news)
                {
                    try { News.SeeWeather(weather); }
                    catch (Exception e) { NewsFailed(e); }
                }
            }
            // The balance is sent only when the player shares it.
            if (Settings.Current.shareBalance)
            {
                try
                {
                    int? balance = StateManager.Shared?.Balance;
                    if (balance.HasValue)
                    {
                        json.Name("bal").Val(balance.Value);
                        hash = Protocol.Mix(hash, balance.Value);
                    }
                }
                catch (Exception) { }
            }
            string switches = null;
            try { switches = SwitchStates(trackVersion); }
            catch (Exception) { }
            if (switches != null)
            {
                json.Name("sw").Val(switches);
                hash = Protocol.Mix(hash, Protocol.Fnv(switches));
            }
            if (Settings.Current.webControl)
            {
                json.Name("ctl").Val(1);
                // Fixed numbers are mixed for these flags, so turning a setting on or off changes
                // the signature.
                hash = Protocol.Mix(hash, 23665);
            }
            if (Settings.Current.webTalk)
            {
                json.Name("tk").Val(1);
                hash = Protocol.Mix(hash, 31260);
            }
            string occupied = null;
            string aspects = null;
            try { SignalStates(trackVersion, out occupied, out aspects); }
            catch (Exception) { }
            // Occupancy and aspects are written only as a pair.
            if (occupied != null)
            {
                json.Name("bo").Val(occupied).Name("sa").Val(aspects);
                hash = Protocol.Mix(Protocol.Mix(hash, Protocol.Fnv(occupied)), Protocol.Fnv(aspects));
            }
            try
            {
                if (CtcMachine.States(trackVersion, out int machine, out string levers, out string lamps))
                {
                    json.Name("cm").Val(machine).Name("ck").Val(levers).Name("cl").Val(lamps);
                    // The machine value is offset before mixing, and its levers and lamps are
                    // written only when CtcMachine reports true.
                    hash = Protocol.Mix(Protocol.Mix(Protocol.Mix(hash, machine + 15484), Protocol.Fnv(levers)), Protocol.Fnv(lamps));
                }
            }
            catch (Exception) { }
            // Players are written when sharing is on, and always for calls that don't observe or
            // come from the hub.
            if (Settings.Current.sharePlayers || !observe || hub)
                WritePlayers(json, ref hash, observe);
            if (Radio.Hooked)
                WriteRadio(json, ref hash, !observe || hub);
            // An observing call closes the news round and writes it; a non-observing hub call
            // writes the current news without a round.
            if (news)
            {
                try
                {
                    News.End();
                    News.Write(json, ref hash);
                }
                catch (Exception e) { NewsFailed(e); }
            }
            else if (hub)
            {
                try { News.Write(json, ref hash); }
                catch (Exception e) { NewsFailed(e); }
            }
            if (today)
            {
                try { Today.End(); }
                catch (Exception e) { NewsFailed(e); }
            }
            json.EndObj();
            // The signature covers only mixed values, so the sent time, interval and track version
            // do not affect it.
            signature = hash;
            return json.ToString();
        }

        /// <summary>
        /// The lead unit's grade in tenths of a percent, signed by its direction of travel when it
        /// is moving, else unsigned.
        /// </summary>
        private static bool TrainGrade(BaseLocomotive lead, out int grade, out bool moving, Dictionary<string, Vector3> moves = null)
        {
            grade = 0;
            moving = false;
            Vector3[] body = lead.LastBodyPosition;
            if (body == null || body.Length < 2)
                return false;
            Vector3 middle = (body[0] + body[1]) * 0.5f;
            Vector3 travel;
            if (moves == null)
            {
                travel = Today.SeeTrain(lead, middle);
            }
            else
            {
                // With a moves dictionary, travel is the change of the body's middle since the
                // last call for this id. A jump of 400 or more counts as no movement, and the new
                // middle is always stored for next time.
                travel = !string.IsNullOrEmpty(lead.id) && moves.TryGetValue(lead.id, out Vector3 before) && (middle - before).magnitude < 400f
                    ? middle - before
                    : Vector3.zero;
                if (!string.IsNullOrEmpty(lead.id))
                    moves[lead.id] = middle;
            }
            float dx = body[0].x - body[1].x;
            float dz = body[0].z - body[1].z;
            float run = (float)Math.Sqrt(dx * dx + dz * dz);
            if (run < 2f)
                return false;
            float slope = (body[0].y - body[1].y) / run;
            // Squared travel above 0.04, that is more than 0.2 m across the ground, counts as
            // moving.
            if (travel.x * travel.x + travel.z * travel.z > 0.04f)
            {
                moving = true;
                // A negative dot product means travel runs from body[0] toward body[1], so the
                // slope is flipped to read from the front.
                if (travel.x * dx + travel.z * dz < 0f)
                    slope = -slope;
            }
            else
            {
                slope = Math.Abs(slope);
            }
            grade = Mathf.RoundToInt(slope * 1000f);
            return true;
        }

        /// <summary>
        /// The "cars" object is keyed by car id as invariant text. Each value holds name, model,
        /// loads, destination text, warning text, warning code, gauges or null, destination name,
        /// arrived flag, condition and repair cap. Stations, timetable, track classes, player signs
        /// and the day summary follow it.
        /// </summary>
        internal static string DetailsJson(Ids ids, int trackVersion, bool observe = true, bool hub = false)
        {
            OpsController ops = OpsController.Shared;
            JsonOut json = new JsonOut(65536);
            json.Obj().Name("v").Val(Format).Name("kind").Val("details").Name("sent").Val(NowMs())
                .Name("track").Val(trackVersion).Name("cars").Obj();
            foreach (Car car in TrainController.Shared.Cars)
            {
                string key, name, model, loads, destination, warning;
                string destinationName = null;
                int code;
                int condition = -1;
                int repairCap = 100;
                bool arrived = false;
                List<KeyValuePair<string, int>> gauges;
                try
                {
                    if (car == null || car.IsInBardo)
                        continue;
                    key = ids.Of(car.id).ToString(CultureInfo.InvariantCulture);
                    name = car.DisplayName;
                    model = car.DefinitionInfo?.Metadata?.Name;
                    loads = Loads(car);
                    destination = car.CarType.IsFreight ? DestinationText(ops, car) : null;
                    // The freight destination is asked for twice: once for the display text and
                    // once for the bare name and arrived flag.
                    if (car.CarType.IsFreight && TryDestination(ops, car, out string to, out bool spotted, out Area _)
                        && !string.IsNullOrEmpty(to))
                    {
                        destinationName = to;
                        arrived = spotted;
                    }
                    code = WarningCode(car);
                    warning = WarningText(code);
                    // Gauges are read only for locomotives and tenders; other cars send null.
                    gauges = car is BaseLocomotive || car.CarType.IsTender ? Gauges(car) : null;
                    ReadCondition(car, out condition, out repairCap);
                }
                catch (Exception) { continue; }
                // Gauges reach the news feed only when observing, and GaugesDone closes that round
                // after the loop.
                if (gauges != null && observe)
                {
                    try { News.SeeGauges(car, gauges); }
                    catch (Exception e) { NewsFailed(e); }
                }
                json.Name(key).Arr().Val(name).Val(model).Val(loads).Val(destination).Val(warning).Val(code);
                if (gauges != null && gauges.Count > 0)
                {
                    json.Arr();
                    foreach (KeyValuePair<string, int> gauge in gauges)
                        json.Arr().Val(gauge.Key).Val(gauge.Value).EndArr();
                    json.EndArr();
                }
                else
                {
                    json.Null();
                }
                json.Val(destinationName).Val(arrived ? 1 : 0).Val(condition).Val(repairCap);
                json.EndArr();
            }
            json.EndObj();
            if (observe)
            {
                try { News.GaugesDone(); }
                catch (Exception) { }
            }
            WriteStations(json);
            WriteTimetable(json);
            WriteTrackClasses(json, trackVersion);
            WritePlayerSigns(json);
            if (observe || hub)
            {
                try { Today.Write(json, ids); }
                catch (Exception e) { NewsFailed(e); }
            }
            json.EndObj();
            return json.ToString();
        }

        /// <summary>
        /// Writes one digit per segment of Segments(version) for posted and graded class, so index
        /// i matches row i of "seg". "rs" lists each segment whose posted class is above 0 but
        /// below its graded class, with its condition in percent or -1 when unreadable.
        /// </summary>
        private static void WriteTrackClasses(JsonOut j, int version)
        {
            List<TrackSegment> list;
            try { list = Segments(version); }
            catch (Exception) { return; }
            Game.Mow.TrackConditionController sc = null;
            try { sc = Game.Mow.TrackConditionController.Shared; }
            catch (Exception) { }
            char[] posted = new char[list.Count], graded = new char[list.Count];
            List<KeyValuePair<int, int>> rough = new List<KeyValuePair<int, int>>();
            for (int i = 0; i < list.Count; i++)
            {
                int p = 0, g = 0;
                try
                {
                    p = list[i].PostedTrackClass;
                    // Without the condition controller the graded class stays 0, so no segment can
                    // qualify for "rs".
                    if (sc != null)
                        g = sc.GetGradingClass(list[i]);
                }
                catch (Exception) { }
                posted[i] = ClassDigit(p);
                graded[i] = ClassDigit(g);
                // For example, posted 2 with graded 4 is listed, while posted 0 is never listed.
                if (p > 0 && g > 0 && p < g)
                {
                    int state = -1;
                    try { state = Mathf.Clamp(Mathf.RoundToInt(sc.GetCondition(list[i]) * 100f), 0, 100); }
                    catch (Exception) { }
                    rough.Add(new KeyValuePair<int, int>(i, state));
                }
            }
            // One digit a segment for the posted and the graded class, and the segments posted
            // below their grading with their condition.
            j.Name("pc").Val(new string(posted)).Name("gc").Val(new string(graded));
            j.Name("rs").Arr();
            foreach (KeyValuePair<int, int> r in rough)
                j.Arr().Val(r.Key).Val(r.Value).EndArr();
            j.EndArr();
        }

        /// <summary>
        /// Zero and below give '0'; classes above 9 are capped, so 12 gives '9'.
        /// </summary>
        private static char ClassDigit(int trackClass)
        {
            return trackClass <= 0 ? '0' : (char)('0' + Math.Min(9, trackClass));
        }

        /// <summary>Signs placed by players; absent when they cannot be read.</summary>
        private static void WritePlayerSigns(JsonOut j)
        {
            System.Collections.Generic.IDictionary<string, PlayerSign> dict = null;
            try
            {
                // The private field is looked up only once; if it isn't found, the cached null
                // means signs are never written in this session.
                if (!_playerSignsLooked)
                {
                    _playerSignsLooked = true;
                    _playerSignsField = typeof(SignController).GetField("_playerSigns",
                        BindingFlags.Instance | BindingFlags.NonPublic);
                }
                SignController sc = SignController.Shared;
                if (_playerSignsField != null && sc != null)
                    dict = _playerSignsField.GetValue(sc) as System.Collections.Generic.IDictionary<string, PlayerSign>;
            }
            catch (Exception) { dict = null; }
            if (dict == null)
                return;
            j.Name("ps").Arr();
            foreach (System.Collections.Generic.KeyValuePair<string, PlayerSign> kv in dict)
            {
                PlayerSign ps = kv.Value;
                string kind;
                string text;
                int? mph;
                int x, z;
                try
                {
                    // Kind "SpeedRestriction" becomes "r", "SpeedResume" becomes "g", and every
                    // other kind "o"; a missing text is sent as an empty string.
                    kind = ps.Kind == "SpeedRestriction" ? "r"
                        : ps.Kind == "SpeedResume" ? "g" : "o";
                    text = ps.Text ?? "";
                    mph = ps.Mph;
                    x = Tenths(ps.Position.x);
                    z = Tenths(ps.Position.z);
                }
                catch (Exception) { continue; }
                j.Arr().Val(kind).Val(text);
                if (mph.HasValue)
                    j.Val(mph.Value);
                else
                    j.Null();
                j.Val(x).Val(z).EndArr();
            }
            j.EndArr();
        }

        /// <summary>
        /// Whether the field lookup has been done, and the field it found, which may be null.
        /// </summary>
        private static bool _playerSignsLooked;
        private static FieldInfo _playerSignsField;

        /// <summary>
        /// Cars coupled to the given car, enumerated from logical end A, with nulls dropped; empty
        /// when the car or its set is null.
        /// </summary>
        internal static List<Car> Coupled(Car car)
        {
            List<Car> set = new List<Car>();
            if (car == null || car.set == null)
                return set;
            foreach (Car c in car.EnumerateCoupled(Car.LogicalEnd.A))
                if (c != null)
                    set.Add(c);
            return set;
        }

        /// <summary>0 freight, 1 locomotive, 2 tender, 3 passenger, 4 caboose, 5 maintenance.</summary>
        private static int KindOf(Car car)
        {
            // Tests run in this order, so a car matching several types takes the first one:
            // locomotive, tender, caboose, coach or baggage, maintenance, then freight.
            if (car is BaseLocomotive)
                return Locomotive;
            CarType t = car.CarType;
            if (t.IsTender)
                return Tender;
            if (t.IsCaboose)
                return Caboose;
            if (t.IsCoach || t.IsBaggage)
                return Passenger;
            if (t.IsMaintenanceOfWay)
                return Maintenance;
            return Freight;
        }

        /// <summary>
        /// The engineer's orders: the maximum speed when any mode is on, and the waypoint's
        /// place in waypoint mode.
        /// </summary>
        private static void ReadOrders(BaseLocomotive locomotive, out int maxMph, out bool hasWaypoint, out int x, out int z)
        {
            maxMph = 0;
            hasWaypoint = false;
            x = 0;
            z = 0;
            try
            {
                AutoEngineerPersistence persistence = new AutoEngineerPersistence(locomotive.KeyValueObject);
                Orders orders = persistence.Orders;
                if (orders.Mode == AutoEngineerMode.Off)
                    return;
                maxMph = Math.Max(0, orders.MaxSpeedMph);
                if (orders.Mode != AutoEngineerMode.Waypoint || orders.Waypoint == null)
                    return;
                string spot = orders.Waypoint.Value.LocationString;
                if (string.IsNullOrEmpty(spot))
                    return;
                // The waypoint is stored as a location string and is resolved on the graph to a
                // game position.
                Location location = Graph.Shared.ResolveLocationString(spot);
                Vector3 at = Graph.Shared.GetPosition(location);
                x = Tenths(at.x);
                z = Tenths(at.z);
                hasWaypoint = true;
            }
            catch (Exception) { hasWaypoint = false; }
        }

        /// <summary>
        /// The engineer mode's enum name as text, such as "Off" or "Waypoint"; null when it can't
        /// be read.
        /// </summary>
        private static string ModeOf(BaseLocomotive locomotive)
        {
            try
            {
                AutoEngineerPersistence persistence = new AutoEngineerPersistence(locomotive.KeyValueObject);
                return persistence.Orders.Mode.ToString();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>The crew of the first locomotive in the consist that has one.</summary>
        private static TrainCrew CrewOf(List<Car> consist)
        {
            try
            {
                PlayersManager players = StateManager.Shared?.PlayersManager;
                if (players == null)
                    return null;
                foreach (Car car in consist)
                {
                    // Only locomotives carrying a crew id are looked up, in consist order.
                    if (!(car is BaseLocomotive) || string.IsNullOrEmpty(car.trainCrewId))
                        continue;
                    if (players.TrainCrewForId(car.trainCrewId, out TrainCrew crew) && crew != null)
                        return crew;
                }
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// Returns the weather's name, with "Unknown" or an empty name treated as no weather.
        /// </summary>
        private static string WeatherName()
        {
            try
            {
                string name = WeatherSystem.WeatherName(TimeWeather.WeatherId);
                return string.IsNullOrEmpty(name) || name == "Unknown" ? null : name;
            }
            catch (Exception) { return null; }
        }

        /// <summary>The loaded timetable: its stations with their places on the map when known, and each train with its departures in game seconds.</summary>
        private static void WriteTimetable(JsonOut j)
        {
            TimetableController tc;
            Timetable tt;
            try
            {
                tc = TimetableController.Shared;
                tt = tc != null ? tc.Current : null;
            }
            catch (Exception) { return; }
            if (tc == null || tt?.Trains == null || tt.Trains.Count == 0)
                return;

            List<object[]> stations = new List<object[]>();
            HashSet<string> codes = new HashSet<string>();
            try
            {
                foreach (TimetableBranch branch in tc.branches ?? new List<TimetableBranch>())
                {
                    if (branch?.stations == null)
                        continue;
                    foreach (TimetableStation st in branch.stations)
                    {
                        try
                        {
                            // Station codes are unique across branches; the first branch to list a
                            // code wins.
                            if (st == null || string.IsNullOrEmpty(st.code) || !codes.Add(st.code))
                                continue;
                            // The label is the display name, falling back to the station's name.
                            string label = !string.IsNullOrEmpty(st.DisplayName) ? st.DisplayName : st.name;
                            object x = null, z = null;
                            PassengerStop ps = st.passengerStop;
                            // A station with no passenger stop gets null coordinates.
                            if (ps != null)
                            {
                                Vector3 at = ((IIndustryTrackDisplayable)ps).CenterPoint;
                                x = Tenths(at.x);
                                z = Tenths(at.z);
                            }
                            stations.Add(new object[] { st.code, label, x, z });
                        }
                        catch (Exception) { }
                    }
                }
            }
            catch (Exception) { }

            List<object[]> trains = new List<object[]>();
            foreach (KeyValuePair<string, Timetable.Train> kv in tt.Trains)
            {
                try
                {
                    Timetable.Train train = kv.Value;
                    if (train?.Entries == null || string.IsNullOrEmpty(train.Name))
                        continue;
                    List<int[]> events = new List<int[]>();
                    List<string> names = new List<string>();
                    // An entry is kept only when its departure time resolves. Its arrival is -1
                    // when it has none or the time doesn't resolve. Names and events stay parallel
                    // lists.
                    for (int i = 0; i < train.Entries.Count; i++)
                    {
                        Timetable.Entry entry = train.Entries[i];
                        if (string.IsNullOrEmpty(entry.Station))
                            continue;
                        int arrival = -1;
                        if (entry.ArrivalTime.HasValue
                            && train.TryGetAbsoluteTimeForEntry(i, TimetableTimeType.Arrival, out int secArr))
                            arrival = secArr;
                        if (train.TryGetAbsoluteTimeForEntry(i, TimetableTimeType.Departure, out int secDep))
                        {
                            names.Add(entry.Station);
                            events.Add(new[] { arrival, secDep });
                        }
                    }
                    // Direction, class and type are sent as their enum numbers.
                    trains.Add(new object[] { train.Name, (int)train.Direction, (int)train.TrainClass, (int)train.TrainType, names, events });
                }
                catch (Exception) { }
            }

            j.Name("tt").Obj().Name("st").Arr();
            foreach (object[] st in stations)
            {
                j.Arr().Val((string)st[0]).Val((string)st[1]);
                if (st[2] != null)
                    j.Val((int)st[2]).Val((int)st[3]);
                else
                    j.Null().Null();
                j.EndArr();
            }
            j.EndArr().Name("tr").Arr();
            foreach (object[] tr in trains)
            {
                j.Arr().Val((string)tr[0]).Val((int)tr[1]).Val((int)tr[2]).Val((int)tr[3]).Arr();
                List<string> names = (List<string>)tr[4];
                List<int[]> events = (List<int[]>)tr[5];
                for (int i = 0; i < names.Count; i++)
                    j.Arr().Val(names[i]).Val(events[i][0]).Val(events[i][1]).EndArr();
                j.EndArr().EndArr();
            }
            j.EndArr().EndObj();
        }

        /// <summary>
        /// Day, clock and whole game seconds.
        /// </summary>
        private static bool TryClock(out string day, out string clock, out double gameSeconds)
        {
            day = null;
            clock = null;
            gameSeconds = 0d;
            try
            {
                GameDateTime now = TimeWeather.Now;
                day = now.DayString();
                clock = now.TimeString();
                // Fractions are dropped, so gameSeconds is a whole number of seconds.
                gameSeconds = Math.Floor(now.TotalSeconds);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>The railroad's name as the game's state manager holds it.</summary>
        internal static string RailroadName()
        {
            try
            {
                string name = StateManager.Shared?.RailroadName;
                return string.IsNullOrEmpty(name) ? null : name;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// The car's waybill destination, whether it has arrived there, and its area when known.
        /// </summary>
        private static bool TryDestination(OpsController ops, Car car, out string name, out bool arrived, out Area area)
        {
            name = null;
            arrived = false;
            area = null;
            if (ops == null)
                return false;
            OpsCarPosition position;
            if (!ops.TryGetDestinationInfo(car, out name, out arrived, out Vector3 _, out position))
                return false;
            try { area = ops.AreaForCarPosition(position); }
            catch (Exception) { /* the destination stands without its area */ }
            return true;
        }

        /// <summary>
        /// Counts enabled, reachable industries in every area for TrackVersion, so opening or
        /// closing an industry changes the track version.
        /// </summary>
        private static int ReachableIndustries()
        {
            int count = 0;
            IEnumerable<Area> areas = OpsController.Shared?.Areas;
            if (areas == null)
                return 0;
            foreach (Area area in areas)
                if (area?.Industries != null)
                    foreach (Industry industry in area.Industries)
                    {
                        try { if (industry != null && industry.IsEnabledReachable) count++; }
                        catch (Exception) { }
                    }
            return count;
        }

        /// <summary>
        /// The destination area's tag colour: brightened so its largest channel is 1 while the car
        /// is on its way, or with its value scaled by 0.6 once spotted. For example (0.5, 0.25, 0)
        /// en route becomes (1, 0.5, 0). An unknown area gives null, though spottedAt is still set.
        /// </summary>
        private static string FreightColor(OpsController ops, Car car, out string spottedAt)
        {
            spottedAt = null;
            string name;
            bool arrived;
            Area area;
            if (!car.CarType.IsFreight || !TryDestination(ops, car, out name, out arrived, out area))
                return null;
            if (arrived && !string.IsNullOrEmpty(name))
                spottedAt = name;
            if (area == null)
                return null;
            Color color = area.tagColor;
            if (!arrived)
            {
                // On its way: the area's colour at full brightness.
                float max = Mathf.Max(color.r, Mathf.Max(color.g, color.b));
                // An area colour near black has nothing to brighten, so white is used instead.
                color = max < 0.01f ? Color.white
                    : new Color(color.r / max, color.g / max, color.b / max);
            }
            else
            {
                // Spotted: the area's colour dimmed.
                Color.RGBToHSV(color, out float h, out float s, out float v);
                color = Color.HSVToRGB(h, s, v * SpottedValue);
            }
            return "#" + ColorUtility.ToHtmlStringRGB(color);
        }

        /// <summary>
        /// For example a car bound for "Mill" in area "Alpha" reads "To Mill, Alpha". If the
        /// destination name already contains the area name, ignoring case, the area is left off:
        /// "To Alpha Mill". Arrived cars read "Spotted at ...", and no destination gives "No
        /// waybill".
        /// </summary>
        private static string DestinationText(OpsController ops, Car car)
        {
            string name;
            bool arrived;
            Area area;
            if (!TryDestination(ops, car, out name, out arrived, out area) || string.IsNullOrEmpty(name))
                return "No waybill";
            bool qualified = area != null && !string.IsNullOrEmpty(area.name)
                && name.IndexOf(area.name, StringComparison.OrdinalIgnoreCase) < 0;
            return (arrived ? "Spotted at " : "To ") + name + (qualified ? ", " + area.name : "");
        }

        /// <summary>The consist's outstanding destinations, most cars first, at most three named.</summary>
        private static string Destinations(OpsController ops, List<Car> consist)
        {
            Dictionary<string, int> tally = new Dictionary<string, int>();
            foreach (Car car in consist)
            {
                string name;
                bool arrived;
                Area area;
                if (car is BaseLocomotive || !car.CarType.IsFreight
                    || !TryDestination(ops, car, out name, out arrived, out area) || arrived
                    || string.IsNullOrEmpty(name))
                    continue;
                tally[name] = tally.TryGetValue(name, out int n) ? n + 1 : 1;
            }
            if (tally.Count == 0)
                return null;
            List<string> lines = tally.OrderByDescending(pair => pair.Value)
                .Take(3)
                .Select(pair => pair.Value > 1 ? string.Format("{0} ({1})", pair.Key, pair.Value) : pair.Key)
                .ToList();
            if (tally.Count > 3)
                lines.Add(string.Format("+{0} more", tally.Count - 3));
            return string.Join(", ", lines);
        }

        /// <summary>
        /// Each load slot holding more than 0.001 is shown as its description, or its id when the
        /// load isn't found, plus a percent of capacity. For example 30 in a slot of 40 gives
        /// "75%". Slots with no capacity show the label alone. An empty freight car reads "Empty",
        /// other empty cars null.
        /// </summary>
        private static string Loads(Car car)
        {
            List<Model.Definition.Data.LoadSlot> slots = car.Definition?.LoadSlots;
            if (slots == null)
                return null;
            List<string> parts = new List<string>();
            for (int i = 0; i < slots.Count; i++)
            {
                CarLoadInfo? info = CarOpsExtensions.GetLoadInfo(car, i);
                if (info == null || string.IsNullOrEmpty(info.Value.LoadId) || info.Value.Quantity <= 0.001f)
                    continue;
                string id = info.Value.LoadId;
                Model.Ops.Definition.Load load;
                string label = CarLoadLibrary.TryGetLoad(id, out load) && load != null ? load.description : id;
                float capacity = slots[i].CalculateMaximumCapacity(id, car);
                parts.Add(capacity > 0f
                    ? string.Format("{0} {1}%", label,
                        Mathf.RoundToInt(Mathf.Clamp01(info.Value.Quantity / capacity) * 100))
                    : label);
            }
            if (parts.Count > 0)
                return string.Join(", ", parts);
            if (!car.CarType.IsFreight)
                return null;
            return "Empty";
        }

        /// <summary>
        /// The car's most urgent warning: derailed, hotbox, handbrake set, then low oil.
        /// </summary>
        private static int WarningCode(Car car)
        {
            // The numbers are not in urgency order: derailed is 4, hotbox 1, handbrake 3 and low
            // oil 2. The checks run in urgency order, so only the first match is reported.
            if (car.IsDerailed)
                return 4;
            if (car.HasHotbox)
                return 1;
            if (car.air != null && car.air.handbrakeApplied)
                return 3;
            // Low oil means oiling is enabled and the oiled level is under 0.25.
            if (car.EnableOiling && car.Oiled < 0.25f)
                return 2;
            return 0;
        }

        private static string WarningText(int code)
        {
            switch (code)
            {
                case 1: return "Hotbox!";
                case 2: return "Needs oil";
                case 3: return "Handbrake set";
                case 4: return "Derailed!";
                default: return null;
            }
        }

        /// <summary>Every load gauge this car has, in whole percents. Slots without a capacity stay off the list.</summary>
        private static List<KeyValuePair<string, int>> Gauges(Car car)
        {
            List<KeyValuePair<string, int>> gauges = new List<KeyValuePair<string, int>>();
            List<Model.Definition.Data.LoadSlot> slots = car.Definition?.LoadSlots;
            if (slots == null)
                return gauges;
            for (int i = 0; i < slots.Count; i++)
            {
                try
                {
                    CarLoadInfo? info = CarOpsExtensions.GetLoadInfo(car, i);
                    string id = info != null && !string.IsNullOrEmpty(info.Value.LoadId)
                        ? info.Value.LoadId
                        : slots[i].RequiredLoadIdentifier;
                    if (string.IsNullOrEmpty(id))
                        continue;
                    float capacity = slots[i].CalculateMaximumCapacity(id, car);
                    if (capacity <= 0f)
                        continue;
                    float quantity = info != null ? info.Value.Quantity : 0f;
                    Model.Ops.Definition.Load load;
                    string label = CarLoadLibrary.TryGetLoad(id, out load) && load != null
                        && !string.IsNullOrEmpty(load.description) ? load.description : id;
                    gauges.Add(new KeyValuePair<string, int>(label, Mathf.RoundToInt(Mathf.Clamp01(quantity / capacity) * 100)));
                }
                catch (Exception) { }
            }
            return gauges;
        }

        /// <summary>The condition in whole percents, and what a repair can at most restore.</summary>
        private static void ReadCondition(Car car, out int condition, out int repairCap)
        {
            condition = -1;
            repairCap = 100;
            try
            {
                if (!Car.WearFeature || !car.EnableCondition)
                    return;
                condition = Mathf.Clamp(Mathf.RoundToInt(car.Condition * 100f), 0, 100);
                repairCap = Mathf.Clamp(Mathf.RoundToInt(car.RepairCap * 100f), 0, 100);
            }
            catch (Exception)
            {
                condition = -1;
                repairCap = 100;
            }
        }

        /// <summary>
        /// Replaces only the first exact occurrence of the online-true text with online false. When
        /// the text isn't found, the input comes back unchanged.
        /// </summary>
        internal static string MarkOffline(string stateJson)
        {
            int at = stateJson.IndexOf("\"online\":true", StringComparison.Ordinal);
            if (at < 0)
                return stateJson;
            return stateJson.Substring(0, at) + "\"online\":false"
                + stateJson.Substring(at + "\"online\":true".Length);
        }
    }
}
