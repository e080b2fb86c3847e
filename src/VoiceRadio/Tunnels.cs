/*
 * Reads the game's track graph, samples each finished tunnel segment's Bezier curve into runs of
 * points, and reports how deep inside a tunnel a position is, measured as straight-line distance
 * to the nearest portal. Refresh polls at most every ten seconds. It fingerprints the graph by
 * identity, segment count and a hash of tunnel construction states, and rebuilds a TunnelShape
 * only when that fingerprint changes. Build adds one run per segment and then calls SetPortals,
 * which must come last because it fills depths only for runs already added. LocalDepth and
 * WorldDepth query the published shape, where -1 means not in a tunnel, and RadioLoss, Echo and
 * Either turn a depth into 0..1 amounts.
 */
using System;
using System.Collections.Generic;
using Track;
using UnityEngine;

namespace VoiceRadio
{
    /// The path through the tunnels as runs of points. Each point knows how far
    /// it is from the nearest portal, and each run keeps a bounding box so a
    /// lookup skips runs that are far away.
    internal sealed class TunnelShape
    {
        /// <summary>
        /// Horizontal radius around a track point: Depth compares squared XZ distance with
        /// Reach*Reach, and pads each run's bounding box by it.
        /// </summary>
        public const float Reach = 4.5f;
        /// <summary>
        /// A point counts only when the query height lies from Below under it to Above over it.
        /// </summary>
        public const float Below = 3f;
        public const float Above = 7f;
        /// <summary>
        /// Depth every point gets from AddRun, and again from SetPortals when there are no portals.
        /// </summary>
        public const float UnknownDepth = 20f;
        private readonly List<Run> _runs = new List<Run>();
        /// <summary>
        /// Total points across all runs, kept in step with AddRun and Clear.
        /// </summary>
        private int _points;

        public int Count { get { return _points; } }
        public int Runs { get { return _runs.Count; } }

        public void Clear()
        {
            _runs.Clear();
            _points = 0;
        }

        /// One unbroken run of tunnel: the points in order, packed x, y, z.
        /// The runs aren't joined end to end.
        public void AddRun(float[] xyz, int count)
        {
            if (xyz == null || count <= 0)
                return;
            // Clamps to whole xyz triples, so a 10-float array with count 5 adds 3 points.
            if (count > xyz.Length / 3)
                count = xyz.Length / 3;

            // Bounds start inverted so the first point sets all four.
            Run run = new Run {
                P = new float[count * 3],
                Depth = new float[count],
                MinX = float.MaxValue,
                MaxX = float.MinValue,
                MinZ = float.MaxValue,
                MaxZ = float.MinValue
            };
            // Copies the values, so the caller may reuse its buffer; Build refills one buffer for
            // every segment.
            Array.Copy(xyz, run.P, count * 3);
            for (int i = 0; i < count; i++) {
                float px = xyz[i * 3];
                float pz = xyz[i * 3 + 2];
                if (px < run.MinX) run.MinX = px;
                if (px > run.MaxX) run.MaxX = px;
                if (pz < run.MinZ) run.MinZ = pz;
                if (pz > run.MaxZ) run.MaxZ = pz;
                run.Depth[i] = UnknownDepth;
            }
            _runs.Add(run);
            _points += count;
        }

        /// How far each point is from the nearest portal.
        public void SetPortals(IList<float[]> portals)
        {
            // Brute force over every point and every portal, comparing squared distances and
            // taking one square root per point.
            foreach (Run run in _runs) {
                for (int i = 0; i < run.Depth.Length; i++) {
                    float nearest = float.MaxValue;
                    // A null or empty portal list leaves nearest at MaxValue, so the point keeps
                    // UnknownDepth.
                    if (portals != null) {
                        foreach (float[] portal in portals) {
                            float dx = run.P[i * 3] - portal[0];
                            float dy = run.P[i * 3 + 1] - portal[1];
                            float dz = run.P[i * 3 + 2] - portal[2];
                            float d = dx * dx + dy * dy + dz * dz;
                            if (d < nearest)
                                nearest = d;
                        }
                    }
                    run.Depth[i] = nearest == float.MaxValue
                        ? UnknownDepth : (float)Math.Sqrt(nearest);
                }
            }
        }

        /// The depth of the nearest piece of tunnel within reach of this point,
        /// or -1 when there is none.
        public float Depth(float x, float y, float z)
        {
            if (float.IsNaN(x) || float.IsNaN(y) || float.IsNaN(z))
                return -1f;

            float nearest = float.MaxValue;
            float depth = -1f;
            foreach (Run run in _runs) {
                // Whole runs whose padded XZ box misses the query are skipped without touching
                // their points.
                if (x < run.MinX - Reach || x > run.MaxX + Reach
                    || z < run.MinZ - Reach || z > run.MaxZ + Reach) {
                    continue;
                }

                float[] p = run.P;
                for (int i = 0; i < run.Depth.Length; i++) {
                    float dx = x - p[i * 3];
                    float dz = z - p[i * 3 + 2];
                    float d = dx * dx + dz * dz;
                    // Skips points outside reach or no closer than the best so far; a point 3
                    // units away horizontally gives d = 9, under 20.25, and passes.
                    if (d > Reach * Reach || d >= nearest)
                        continue;
                    float dy = y - p[i * 3 + 1];
                    // The height test runs after the distance test, so only points at a fitting
                    // height can become the nearest.
                    if (dy < -Below || dy > Above)
                        continue;
                    nearest = d;
                    depth = run.Depth[i];
                }
            }
            // Depth of the horizontally nearest point that passed both tests, or -1.
            return depth;
        }

        public static float RadioLoss(float depth)
        {
            // A -1 "no tunnel" depth gives no loss.
            if (depth < 0f)
                return 0f;
            // Linear in depth and capped at 1: depth 14 gives 0.4, and 35 or more gives 1.
            float t = depth / 35f;
            return t > 1f ? 1f : t;
        }

        public static float Echo(float depth)
        {
            if (depth < 0f)
                return 0f;
            // Starts above zero at a portal, with depth 0 giving about 0.29, and reaches 1 at
            // depth 10.
            float t = (depth + 4f) / 14f;
            return t > 1f ? 1f : t;
        }

        public static float Either(float a, float b)
        {
            // Combines two 0..1 amounts like independent chances: 0.5 and 0.5 give 0.75.
            return 1f - (1f - a) * (1f - b);
        }

        private sealed class Run
        {
            public float[] P;
            public float[] Depth;
            public float MinX;
            public float MaxX;
            public float MinZ;
            public float MaxZ;
        }
    }

    /// What the railroad actually is, read through the game: the tunnels are
    /// Track.Graph segments flagged Tunnel, and a knot shared between a tunnel
    /// segment and open track is a portal. The path through each tunnel
    /// segment is sampled along its curve.
    internal static class Tunnels
    {
        /// <summary>
        /// Target gap between samples; it stays below Reach so a query between two samples still
        /// finds one.
        /// </summary>
        private const float PointSpacing = 3f;
        private const float CheckEvery = 10f;
        private const int NeedsPortals = 128;
        /// <summary>
        /// Replaced whole by Build, Reset or a fatal error and never changed after it is published,
        /// so readers see either the old shape or the new one.
        /// </summary>
        private static TunnelShape _shape = new TunnelShape();
        private static object _graph;
        /// <summary>
        /// Together with _graph and _tunnelState, this is the fingerprint of the last successful
        /// build.
        /// </summary>
        private static int _segments = -1;
        private static int _tunnelState;
        private static float _nextCheck;
        /// <summary>
        /// Set once by a missing-member or type-load error; Reset does not clear it.
        /// </summary>
        private static bool _broken;
        private static float _localBackoffUntil;

        public static int Pieces { get { return _shape.Runs; } }

        public static void Reset()
        {
            _shape = new TunnelShape();
            _graph = null;
            _segments = -1;
            _tunnelState = 0;
            _nextCheck = 0f;
            _localBackoffUntil = 0f;
        }

        /// Rebuild when the game loads another railroad or lays more track;
        /// nothing per frame.
        public static void Refresh(float now)
        {
            if (_broken || now < _nextCheck)
                return;
            // Set before Check runs, so a failing read also waits the full interval before it
            // retries.
            _nextCheck = now + CheckEvery;

            try {
                Check();
            } catch (Exception ex) {
                if (ex is MissingMemberException || ex is TypeLoadException) {
                    _broken = true;
                    _shape = new TunnelShape();
                    Log.Warn("Couldn't read the railroad's tunnels (the game may have updated), "
                             + "so tunnel sounds are off: " + ex.GetType().Name + ": " + ex.Message);
                } else {
                    Log.WarnOnce("tunnels-read",
                                 "Couldn't read the railroad's tunnels this time, trying again shortly: "
                                 + ex.GetType().Name + ": " + ex.Message);
                }
            }
        }

        private static void Check()
        {
            Track.Graph graph = Track.Graph.Shared;
            if (graph == null) {
                // The railroad went away, so the old shape is dropped.
                if (_graph != null)
                    Reset();
                return;
            }

            int count = 0;
            // Running hash of every tunnel segment's construction state in enumeration order, so
            // finishing a tunnel triggers a rebuild even when the segment count stays the same.
            int state = 17;
            foreach (Track.TrackSegment s in graph.Segments) {
                count++;
                if (s == null || (s.flags & Track.TrackSegment.Flags.Tunnel) == 0)
                    continue;
                state = state * 31 + (int)s.ConstructionState;
            }

            if (object.ReferenceEquals(graph, _graph) && count == _segments
                && state == _tunnelState) {
                return;
            }

            // The fingerprint is stored only after Build returns, so a build that throws is
            // retried on the next check.
            Build(graph);
            _graph = graph;
            _segments = count;
            _tunnelState = state;
        }

        /// "Buildable" in the game's own code: a tunnel still being built isn't one.
        private static bool IsTunnel(Track.TrackSegment segment)
        {
            // The NeedsPortals value is tested as a bit mask on the construction state.
            return (segment.flags & Track.TrackSegment.Flags.Tunnel) != 0
                && ((int)segment.ConstructionState & NeedsPortals) == 0;
        }

        private static void Build(Track.Graph graph)
        {
            TunnelShape shape = new TunnelShape();
            List<Track.TrackSegment> segments = new List<Track.TrackSegment>();
            HashSet<Track.TrackNode> tunnelNodes = new HashSet<Track.TrackNode>();
            foreach (Track.TrackSegment segment in graph.Segments) {
                if (segment == null || segment.a == null || segment.b == null || !IsTunnel(segment))
                    continue;
                segments.Add(segment);
                tunnelNodes.Add(segment.a);
                tunnelNodes.Add(segment.b);
            }

            // A knot where tunnel track meets open track: the tunnel's portal.
            HashSet<Track.TrackNode> portals = new HashSet<Track.TrackNode>();
            if (segments.Count > 0) {
                // Unfinished tunnel segments fail IsTunnel and count as open track here, so where
                // they meet finished tunnel the shared knot becomes a portal.
                foreach (Track.TrackSegment segment in graph.Segments) {
                    if (segment == null || IsTunnel(segment))
                        continue;
                    if (segment.a != null && tunnelNodes.Contains(segment.a))
                        portals.Add(segment.a);
                    if (segment.b != null && tunnelNodes.Contains(segment.b))
                        portals.Add(segment.b);
                }
            }

            float length = 0f;
            // Grows as needed and is shared by all segments; AddRun copies out of it.
            float[] buffer = new float[192];
            Vector3 p1 = default(Vector3);
            Vector3 p2 = default(Vector3);
            foreach (Track.TrackSegment segment in segments) {
                Vector3 p0 = segment.a.Position;
                Vector3 p3 = segment.b.Position;
                Track.TrackSegment.ComputeBezierHandles(p0, segment.a.Rotation, p3,
                    segment.b.Rotation, out p1, out p2);

                // Length of the control polygon, which is never shorter than the curve, so steps
                // computed from it keep samples at most PointSpacing apart.
                float estimate = Vector3.Distance(p0, p1) + Vector3.Distance(p1, p2)
                                 + Vector3.Distance(p2, p3);
                // Segments with NaN or implausibly long handles are left out.
                if (float.IsNaN(estimate) || estimate > 20000f)
                    continue;

                // Chord length, used only in the log line.
                length += Vector3.Distance(p0, p3);

                // The curve as one run of points per segment, so the walk's
                // step is never bigger than the reach it tests with.
                int steps = Mathf.Clamp(Mathf.CeilToInt(estimate / PointSpacing), 1, 4000) + 1;
                // Estimate 10 gives ceil(3.33) = 4, clamped to 1..4000, plus one, for 5 points; at
                // least 2 points, so steps - 1 is never zero.
                if (buffer.Length < steps * 3)
                    buffer = new float[steps * 3];

                for (int i = 0; i < steps; i++) {
                    // t runs from 0 to 1 inclusive, so the first and last points sit on the two
                    // knots.
                    float t = i / (float)(steps - 1);
                    float u = 1f - t;
                    // Standard cubic Bezier in Bernstein form.
                    Vector3 q = u * u * u * p0 + 3f * u * u * t * p1 + 3f * u * t * t * p2
                                + t * t * t * p3;
                    buffer[i * 3] = q.x;
                    buffer[i * 3 + 1] = q.y;
                    buffer[i * 3 + 2] = q.z;
                }
                shape.AddRun(buffer, steps);
            }

            List<float[]> portalPositions = new List<float[]>();
            foreach (Track.TrackNode node in portals) {
                Vector3 pos = node.Position;
                portalPositions.Add(new float[] { pos.x, pos.y, pos.z });
            }
            // Called only after every run is added, since it fills depths only for existing runs.
            shape.SetPortals(portalPositions);
            _shape = shape;

            if (segments.Count > 0) {
                Log.Info("Tunnels: " + segments.Count + (segments.Count == 1 ? " piece" : " pieces")
                         + " of tunnel track (about " + Mathf.RoundToInt(length) + " m), "
                         + portals.Count + (portals.Count == 1 ? " portal" : " portals"));
            }
        }

        /// Where the player is, as a depth below ground.
        public static float LocalDepth(float now)
        {
            // Skips lookups when there are no tunnels, or during the back-off after a failure.
            if (_shape.Runs == 0 || now < _localBackoffUntil)
                return -1f;

            try {
                return GameDepth(LocalGamePosition());
            } catch (Exception ex) {
                // After a failure, lookups stop for five seconds rather than throwing every frame.
                _localBackoffUntil = now + 5f;
                Log.WarnOnce("tunnel-local", "Couldn't tell where you are for tunnel sounds: "
                             + ex.GetType().Name);
                return -1f;
            }
        }

        private static Vector3 LocalGamePosition()
        {
            // Already in game coordinates, unlike the world position WorldDepth converts.
            return Game.State.StateManager.Shared.PlayersManager.LocalPlayer.GamePosition;
        }

        /// Where a player is, from their position in the world.
        public static float WorldDepth(Vector3 world)
        {
            if (_shape.Runs == 0)
                return -1f;

            try {
                // Converts world to game coordinates so the query matches the track positions the
                // shape was built from.
                return GameDepth(Helpers.WorldTransformer.WorldToGame(world));
            } catch (Exception ex) {
                Log.WarnOnce("tunnel-world", "Couldn't place a player for tunnel sounds: "
                             + ex.GetType().Name);
                return -1f;
            }
        }

        internal static float GameDepth(Vector3 game)
        {
            return _shape.Depth(game.x, game.y, game.z);
        }
    }
}
