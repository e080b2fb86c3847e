// Stands in for the game's track classes (namespace Track): the graph of segments and nodes with
// their curves, switches, spans, track markers and milepost signs. Plain holders of what the world
// file gives them (StandIn.World builds them); positions are game coordinates.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Track
{
    public enum TrackConstructionState
    {
        Complete = 0,
    }

    public class Turntable : MonoBehaviour
    {
    }

    public class TrackNode
    {
        public string id;
        public bool isThrown;
        public Turntable turntable;

        public Vector3 Position { get; internal set; }
        public Quaternion Rotation { get; internal set; }
        public bool IsDiamond { get; internal set; }
        public bool IsCTCSwitch { get; internal set; }
    }

    public class TrackSegment
    {
        [Flags]
        public enum Flags
        {
            None = 0,
            Tunnel = 2,
        }

        public enum End { A, B }

        public string id;
        public TrackNode a;
        public TrackNode b;
        public Flags flags;

        public TrackConstructionState ConstructionState { get; internal set; }
        public bool Available { get; internal set; } = true;
        public int EffectiveSpeedLimitMph { get; internal set; }
        public int PostedTrackClass { get; internal set; }

        internal int GradingClass;
        internal float Condition = 1f;

        // The curve sampled from a to b: points and the length run up to each.
        private const int Pieces = 24;
        private Vector3[] _points;
        private float[] _run;

        public static void ComputeBezierHandles(Vector3 a, Quaternion aRotation, Vector3 b, Quaternion bRotation, out Vector3 handleA, out Vector3 handleB)
        {
            // A third of the chord out along each end's heading, turned to face the other end.
            float reach = Vector3.Distance(a, b) / 3f;
            Vector3 outA = aRotation * Vector3.forward;
            if (Vector3.Dot(outA, b - a) < 0f) outA = -outA;
            Vector3 outB = bRotation * Vector3.forward;
            if (Vector3.Dot(outB, a - b) < 0f) outB = -outB;
            handleA = a + outA * reach;
            handleB = b + outB * reach;
        }

        public float GetLength()
        {
            Sample();
            return _run[Pieces];
        }

        public End EndForNode(TrackNode node)
        {
            if (node == a) return End.A;
            if (node == b) return End.B;
            throw new ArgumentException("Node " + node?.id + " isn't on segment " + id);
        }

        public TrackNode GetOtherNode(TrackNode node)
        {
            return node == a ? b : node == b ? a : null;
        }

        // The point this far from end a, and the way the curve runs there (towards b).
        internal Vector3 PointAt(float fromA, out Vector3 forward)
        {
            Sample();
            fromA = Mathf.Clamp(fromA, 0f, _run[Pieces]);
            int i = 1;
            while (i < Pieces && _run[i] < fromA) i++;
            float piece = _run[i] - _run[i - 1];
            float t = piece > 0f ? (fromA - _run[i - 1]) / piece : 0f;
            forward = _points[i] - _points[i - 1];
            return _points[i - 1] + forward * t;
        }

        internal Vector3[] Points()
        {
            Sample();
            return _points;
        }

        private void Sample()
        {
            if (_points != null) return;
            Vector3 p0 = a.Position, p3 = b.Position;
            ComputeBezierHandles(p0, a.Rotation, p3, b.Rotation, out Vector3 p1, out Vector3 p2);
            _points = new Vector3[Pieces + 1];
            _run = new float[Pieces + 1];
            for (int i = 0; i <= Pieces; i++)
            {
                float t = i / (float)Pieces, u = 1f - t;
                _points[i] = u * u * u * p0 + 3f * u * u * t * p1 + 3f * u * t * t * p2 + t * t * t * p3;
                if (i > 0) _run[i] = _run[i - 1] + Vector3.Distance(_points[i - 1], _points[i]);
            }
        }
    }

    public struct Location
    {
        internal readonly TrackSegment segment;
        // Metres from the end named, on the way to the other end.
        internal readonly float distance;
        internal readonly TrackSegment.End end;

        public Location(TrackSegment segment, float distance, TrackSegment.End end)
        {
            this.segment = segment;
            this.distance = distance;
            this.end = end;
        }

        internal float FromA => end == TrackSegment.End.A ? distance : segment.GetLength() - distance;

        internal Location Flipped => new Location(segment, segment.GetLength() - distance,
            end == TrackSegment.End.A ? TrackSegment.End.B : TrackSegment.End.A);
    }

    public class Graph : MonoBehaviour
    {
        public struct PositionRotation
        {
            public Vector3 Position;
            public Quaternion Rotation;
        }

        public static Graph Shared { get; internal set; }

        internal readonly List<TrackSegment> segments = new List<TrackSegment>();
        internal readonly Dictionary<string, TrackNode> nodes = new Dictionary<string, TrackNode>();
        private readonly Dictionary<TrackNode, List<TrackSegment>> _at = new Dictionary<TrackNode, List<TrackSegment>>();
        // Each switch's legs: entering, normal, reverse.
        private readonly Dictionary<TrackNode, TrackSegment[]> _switches = new Dictionary<TrackNode, TrackSegment[]>();

        public IEnumerable<TrackSegment> Segments => segments;

        internal void Add(TrackSegment segment)
        {
            segments.Add(segment);
            foreach (TrackNode node in new[] { segment.a, segment.b })
            {
                if (!_at.TryGetValue(node, out List<TrackSegment> list)) _at[node] = list = new List<TrackSegment>();
                list.Add(segment);
            }
        }

        internal void AddSwitch(TrackNode node, TrackSegment enter, TrackSegment normal, TrackSegment reverse)
        {
            _switches[node] = new[] { enter, normal, reverse };
        }

        internal TrackSegment Segment(string id) => segments.Find(s => s.id == id);

        public bool IsSwitch(TrackNode node) => node != null && _switches.ContainsKey(node);

        public bool DecodeSwitchAt(TrackNode node, out TrackSegment enter, out TrackSegment normal, out TrackSegment reverse)
        {
            enter = normal = reverse = null;
            if (node == null || !_switches.TryGetValue(node, out TrackSegment[] legs)) return false;
            enter = legs[0];
            normal = legs[1];
            reverse = legs[2];
            return true;
        }

        public IReadOnlyList<TrackSegment> SegmentsConnectedTo(TrackNode node)
        {
            return node != null && _at.TryGetValue(node, out List<TrackSegment> list) ? list : Array.Empty<TrackSegment>();
        }

        // Degrees of curve: the angle turned over 100 feet of the segment's arc.
        public float CurvatureOfSegment(TrackSegment segment)
        {
            float length = segment.GetLength();
            if (length < 0.01f) return 0f;
            segment.PointAt(0f, out Vector3 start);
            segment.PointAt(length, out Vector3 end);
            double turned = Math.Abs(Math.Atan2(end.x, end.z) - Math.Atan2(start.x, start.z)) * 180 / Math.PI;
            if (turned > 180) turned = 360 - turned;
            return (float)(turned * 30.48 / length);
        }

        public Vector3 GetPosition(Location location)
        {
            return location.segment.PointAt(location.FromA, out _);
        }

        // Positive distances go away from the location's end, through the nodes past it; negative
        // ones go back. At the end of the track it stops there, or throws when asked not to stop.
        public Location LocationByMoving(Location start, float distance, bool checkSwitchAgainstMovement, bool stopAtEndOfTrack)
        {
            if (distance < 0f)
                return LocationByMoving(start.Flipped, -distance, checkSwitchAgainstMovement, stopAtEndOfTrack).Flipped;
            TrackSegment segment = start.segment;
            TrackSegment.End end = start.end;
            float along = start.distance + distance;
            while (true)
            {
                float length = segment.GetLength();
                if (along <= length) return new Location(segment, along, end);
                TrackNode node = end == TrackSegment.End.A ? segment.b : segment.a;
                TrackSegment next = Next(node, segment);
                if (next == null)
                {
                    if (stopAtEndOfTrack) return new Location(segment, length, end);
                    throw new InvalidOperationException("End of track at node " + node.id);
                }
                along -= length;
                segment = next;
                end = next.EndForNode(node);
            }
        }

        // The segment a move along "from" goes on to through this node: a switch's points choose
        // from its entering leg, and its other legs lead back to it.
        internal TrackSegment Next(TrackNode node, TrackSegment from)
        {
            if (_switches.TryGetValue(node, out TrackSegment[] legs))
                return from == legs[0] ? (node.isThrown ? legs[2] : legs[1]) : legs[0];
            IReadOnlyList<TrackSegment> list = SegmentsConnectedTo(node);
            if (list.Count != 2) return null;
            return list[0] == from ? list[1] : list[0];
        }

        public bool TryGetLocationFromGamePoint(Vector3 point, float radius, out Location location)
        {
            location = default;
            float best = radius;
            bool found = false;
            foreach (TrackSegment segment in segments)
            {
                Vector3[] points = segment.Points();
                float run = 0f;
                for (int i = 0; i < points.Length; i++)
                {
                    if (i > 0) run += Vector3.Distance(points[i - 1], points[i]);
                    float d = Vector3.Distance(points[i], point);
                    if (d > best) continue;
                    best = d;
                    location = new Location(segment, run, TrackSegment.End.A);
                    found = true;
                }
            }
            return found;
        }

        // A location written as "segment id:metres from the end:A or B".
        public Location ResolveLocationString(string text)
        {
            string[] parts = text.Split(':');
            TrackSegment segment = Segment(parts[0]) ?? throw new ArgumentException("No segment " + parts[0]);
            float distance = parts.Length > 1 ? float.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture) : 0f;
            TrackSegment.End end = parts.Length > 2 && parts[2] == "B" ? TrackSegment.End.B : TrackSegment.End.A;
            return new Location(segment, distance, end);
        }

        internal PositionRotation PositionRotationAt(Location location)
        {
            Vector3 at = location.segment.PointAt(location.FromA, out Vector3 forward);
            if (location.end == TrackSegment.End.B) forward = -forward;
            return new PositionRotation { Position = at, Rotation = Heading(forward) };
        }

        internal static Quaternion Heading(Vector3 forward)
        {
            return Quaternion.Euler(0f, (float)(Math.Atan2(forward.x, forward.z) * 180 / Math.PI), 0f);
        }
    }

    // A stretch of track: whole segments, in order.
    public class TrackSpan : MonoBehaviour
    {
        internal readonly List<TrackSegment> segments = new List<TrackSegment>();

        public IEnumerable<TrackSegment> GetSegments() => segments;

        // The span's curve as points, each segment turned to carry on from where the last ended.
        public IReadOnlyCollection<Vector3> GetPoints()
        {
            List<Vector3> points = new List<Vector3>();
            foreach (TrackSegment segment in segments)
            {
                Vector3[] run = segment.Points();
                bool backwards = points.Count > 0
                    && Vector3.Distance(points[points.Count - 1], run[run.Length - 1]) < Vector3.Distance(points[points.Count - 1], run[0]);
                for (int i = 0; i < run.Length; i++)
                    points.Add(run[backwards ? run.Length - 1 - i : i]);
            }
            return points;
        }
    }

    // Something placed at a spot on the track.
    public class TrackMarker : MonoBehaviour
    {
        internal Location? location;

        public Graph.PositionRotation? PositionRotation =>
            location.HasValue && Graph.Shared != null ? Graph.Shared.PositionRotationAt(location.Value) : (Graph.PositionRotation?)null;
    }

    public class MilePost : MonoBehaviour
    {
        public float mileage;
        public string prefix;
    }
}
