/*
 * Paints a live railway map in two passes. RenderLayer fills the Still mesh with water, track and
 * names for an area twice the view's span. Frame refills the Moving mesh on every call with
 * occupied blocks, switches, signals, signs, station badges, cars, waypoints, players and the
 * on-screen chrome. LayerCovers and LayerCurrent compare the saved position, scale, StaticVersion
 * and layer key to tell the caller whether the stored layer can still be shown. Labels claim boxes
 * as they are placed so that later ones avoid them, and Pick, Gone and TargetPoint hit-test the
 * same positions the drawing uses. The scratch lists _pts, _paths and _later are shared between
 * helpers, so each path must be stroked before the next helper refills them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Briritor.LiveMap
{
    // What the map looks like, drawn into whatever mesh the renderer hands over.
    // The painter decides what to draw, in what order, and what to leave out at
    // this zoom; the mesh decides how.
    internal sealed class MapPainter
    {
        // Below these scales (screen pixels per metre) a feature is too small to
        // be read and is left out.
        public const double SwitchScale = 0.5;
        /// <summary>
        /// Zooming in brings features in this order: zone pills from 0.1, signals from 0.12, signs
        /// from 0.15, place labels and station badges from 0.16, and switches from 0.5.
        /// </summary>
        public const double SignalScale = 0.12;
        public const double SignScale = 0.15;
        public const double PlaceLabelScale = 0.16;
        public const double ZoneLabelScale = 0.1;

        // From this many screen pixels a car is drawn as a body of its own
        // rather than as part of its train's line.
        public const float CarModePx = 9f;

        // Below this a car's reporting mark is noise.
        public const float CarLabelPx = 70f;

        // How much the backing layer is rendered beyond the view on each side so
        // a pan reveals more map instead of empty space. The renderer produces
        // whole pixels, so the span is rounded up.
        public const float LayerMargin = 0.5f;

        /// <summary>
        /// Metres in a statute mile and in a foot. The first ScaleSteps values are multiples of
        /// Foot, for example 50 × 0.3048 = 15.24.
        /// </summary>
        public const double Mile = 1609.344;
        public const double Foot = 0.3048;

        /// <summary>
        /// Read without a null check by drawing, picking and the layer tests, so it must be set
        /// before any of them run. A null Track inside it is handled by the methods that test for
        /// it.
        /// </summary>
        public MapModel Model;
        /// <summary>
        /// Layers.Key() is compared with the copy saved by RenderLayer, so any change that alters
        /// the key makes the stored layer stale.
        /// </summary>
        public MapLayers Layers = new();

        // What a string of text would measure, for labels the painter lays out
        // itself. The renderer supplies the metrics of its own font; this is the
        // fallback.
        public Func<string, float, int, bool, float> Measure = (text, size, weight, display) => text.Length * size * (weight >= 700 ? 0.6f : 0.55f);

        // Whether a timed effect is running, so the map keeps repainting.
        public bool Animating { get; private set; }

        // Everything that does not move, drawn once and redrawn only when the
        // view, the data or the layers change.
        public readonly MapMesh Still = new();
        /// <summary>
        /// The StaticVersion the layer was painted from. LayerCovers and LayerCurrent compare it
        /// with the model's present value.
        /// </summary>
        private int _layerVersion = -1;
        /// <summary>
        /// Copies of the view's X, Z and Scale at paint time. LayerPlacement uses them to shift and
        /// stretch the layer into the current view.
        /// </summary>
        public double LayerX;
        public double LayerZ;
        public double LayerScale;
        /// <summary>
        /// Layer size in pixels: twice v.W and v.H, rounded up.
        /// </summary>
        public float LayerW;
        public float LayerH;
        /// <summary>
        /// Set by RenderLayer, and nothing in this class sets it back to false. Staleness is caught
        /// by the version and key comparisons instead.
        /// </summary>
        public bool LayerValid;
        /// <summary>
        /// The Layers.Key() string the layer was painted with.
        /// </summary>
        private string _layerLayers;
        /// <summary>
        /// Boxes claimed by the layer's labels, in the layer's own pixel space. Frame shifts them
        /// by the layer's placement before the moving labels test against them.
        /// </summary>
        public readonly List<MapRect> StillTaken = new();

        // Everything redrawn every frame.
        public readonly MapMesh Moving = new();
        /// <summary>
        /// Boxes claimed during the current frame. Frame starts a new list, DrawTrainNames swaps it
        /// for a copy with the train names added, and player labels then add their own boxes.
        /// </summary>
        private List<MapRect> _frameLabels = new();
        /// <summary>
        /// Shared scratch points as x, y pairs. DrawRivers, Leg, Strokes, Outline and others clear
        /// and refill it, so each path is stroked before the next helper runs.
        /// </summary>
        private readonly List<float> _pts = new(256);
        /// <summary>
        /// One reusable point list per segment slot. Path grows this to the largest group seen and
        /// never shrinks it; StrokeGroup reads only the first list.Count entries.
        /// </summary>
        private readonly List<List<float>> _paths = new();
        /// <summary>
        /// Labels held back until Flush, so their text is emitted after every shape of the same
        /// pass rather than beneath shapes drawn later in that loop.
        /// </summary>
        private readonly List<MapLabel> _later = new();

        /// <summary>
        /// Indexed by the aspect digit a signal reports, in step with AspectColors. Both arrays
        /// must keep the same length and order.
        /// </summary>
        public static readonly string[] AspectNames =
        {
            "Stop", "Approach", "Clear", "Diverging approach", "Diverging clear", "Restricting",
        };

        public static readonly uint[] AspectColors =
        {
            MapColor.Red, MapColor.Amber, MapColor.Green, MapColor.Amber, MapColor.Green, MapColor.Red,
        };

        /// <summary>
        /// Pairs of metres and caption in rising order. DrawScale relies on that order to keep the
        /// last step that fits.
        /// </summary>
        private static readonly (double, string)[] ScaleSteps =
        {
            (15.24, "50 ft"), (30.48, "100 ft"), (76.2, "250 ft"), (152.4, "500 ft"),
            (304.8, "1,000 ft"), (402.336, "¼ mile"), (804.672, "½ mile"), (1609.344, "1 mile"),
            (3218.688, "2 miles"), (8046.72, "5 miles"), (16093.44, "10 miles"), (40233.6, "25 miles"),
        };

        /// <summary>
        /// The lower bound is tested first, so if lo is above hi the result is lo.
        /// </summary>
        private static double Clamp(double v, double lo, double hi)
        {
            if (v < lo) return lo;
            if (v > hi) return hi;
            return v;
        }

        // Main, ordinary and narrow track widths in pixels at this scale.
        public static (float, float, float) TrackWidths(double s)
        {
            // The boost grows by 0.3 px per doubling of scale above 0.05, capped at 1.4. At 0.05
            // or below it is 0, giving (2.6, 1.5, 1.2). At 0.2 it is log2(4) × 0.3 = 0.6, giving
            // (3.2, 1.86, 1.5). The cap is reached near Scale 1.27.
            var a = (float) Clamp(Math.Log(s / 0.05, 2) * 0.3, 0, 1.4);
            // Main track gets the full boost, ordinary track 60% of it and narrow track 50%, so
            // main stays widest at every scale.
            return (2.6f + a, 1.5f + a * 0.6f, 1.2f + a * 0.5f);
        }

        public static uint SpeedColor(int limit)
        {
            // Bands are inclusive at the top: 0 or less is Dim, 1 to 10 Red, 11 to 20 Amber, 21 to
            // 30 Cyan, 31 to 40 Green, and anything above 40 Moon.
            if (limit <= 0) return MapColor.Dim;
            if (limit <= 10) return MapColor.Red;
            if (limit <= 20) return MapColor.Amber;
            if (limit <= 30) return MapColor.Cyan;
            if (limit <= 40) return MapColor.Green;
            return MapColor.Moon;
        }

        public static uint GradeColor(double? grade)
        {
            // A null grade gets Dim. Otherwise only the magnitude counts, so 1.2 and -1.2 both
            // give Cyan. Bands are half-open, so exactly 2 is Orange.
            if (grade == null) return MapColor.Dim;
            var a = Math.Abs(grade.Value);
            if (a < 0.5) return MapColor.Track;
            if (a < 1) return MapColor.Green;
            if (a < 1.5) return MapColor.Cyan;
            if (a < 2) return MapColor.Amber;
            if (a < 3) return MapColor.Orange;
            return MapColor.Red;
        }

        /// <summary>
        /// True only when the stored layer was painted at exactly this scale, from the current
        /// StaticVersion and layer key, and its rectangle, placed as LayerPlacement would place it,
        /// still encloses the whole view.
        /// </summary>
        public bool LayerCovers(MapView v)
        {
            if (!LayerValid || LayerScale != v.Scale || _layerVersion != Model.StaticVersion
                || _layerLayers != Layers.Key()) return false;
            // Right after RenderLayer with the same view, LayerW is about 2 × v.W, so offX is
            // -v.W/2 and offX + LayerW is 1.5 × v.W. The test then holds until (v.X - LayerX) ×
            // Scale passes half of v.W either way; offY behaves the same with Z.
            var offX = (float) ((LayerX - v.X) * v.Scale + (v.W - LayerW) / 2);
            var offY = (float) ((v.H - LayerH) / 2 + (v.Z - LayerZ) * v.Scale);
            return offX <= 0 && offY <= 0 && offX + LayerW >= v.W && offY + LayerH >= v.H;
        }

        /// <summary>
        /// Unlike LayerCovers, this ignores scale and position. It can be true while the layer has
        /// to be stretched or no longer fills the view.
        /// </summary>
        public bool LayerCurrent => LayerValid && _layerVersion == Model.StaticVersion
            && _layerLayers == Layers.Key();

        // Where the layer lands by the view now. The scale is the same only
        // while LayerCovers holds, and then the offsets are whole pixels.
        public void LayerPlacement(MapView v, out float offX, out float offY, out float ratio)
        {
            // A LayerScale of zero, as before any layer exists, gives ratio 1 instead of dividing
            // by zero. A ratio of 2 draws the layer at twice its painted size.
            ratio = LayerScale > 0 ? (float) (v.Scale / LayerScale) : 1;
            // With ratio 1 this is the same offX as LayerCovers computes. For any ratio, the
            // layer's centre lands at (LayerX - v.X) × Scale from the middle of v.W, so it stays
            // on the world point it was painted around.
            offX = (float) ((LayerX - v.X) * v.Scale + v.W / 2f - LayerW / 2f * ratio);
            offY = (float) (v.H / 2f - LayerH / 2f * ratio + (v.Z - LayerZ) * v.Scale);
        }

        // Draw the static half of the map - water, track and names - over the
        // layer's margined view.
        public void RenderLayer(MapView v)
        {
            // Twice v.W and v.H, rounded up to whole pixels, which leaves half a view of margin on
            // each side, the LayerMargin of 0.5.
            var w = (float) Math.Ceiling(v.W * 2);
            var h = (float) Math.Ceiling(v.H * 2);
            // Stored before the null-track return, so a map with no track still yields a valid
            // layer that LayerCovers accepts.
            LayerX = v.X;
            LayerZ = v.Z;
            LayerScale = v.Scale;
            LayerW = w;
            LayerH = h;
            LayerValid = true;
            _layerVersion = Model.StaticVersion;
            _layerLayers = Layers.Key();
            // StillTaken is cleared together with the mesh, so label boxes from an earlier layer
            // cannot block names in the new one.
            Still.Clear();
            StillTaken.Clear();
            if (Model.Track == null) return;
            // A view with the layer's size, so the drawing helpers cull and lay out against the
            // enlarged area rather than the screen.
            var full = new MapView { X = v.X, Z = v.Z, Scale = v.Scale, W = w, H = h };
            var s = v.Scale;
            // The layer's span in the view's units: half of w and h, divided by Scale, on either
            // side of the centre.
            var x0 = v.X - w / 2 / s;
            var x1 = v.X + w / 2 / s;
            var z0 = v.Z - h / 2 / s;
            var z1 = v.Z + h / 2 / s;
            // Call order is paint order: water under track, and names over both.
            DrawRivers(full, x0, x1, z0, z1);
            DrawTrack(full, x0, x1, z0, z1);
            DrawNames(full);
        }

        private void DrawRivers(MapView v, double x0, double x1, double z0, double z1)
        {
            if (!Layers.rivers) return;
            foreach (var river in Model.Track.Rivers)
            {
                // Rivers lying wholly outside the layer's span, by their X0, X1, Z0 and Z1, are
                // skipped.
                if (river.X1 < x0 || river.X0 > x1 || river.Z1 < z0 || river.Z0 > z1) continue;
                _pts.Clear();
                // Points alternate between the two coordinates. The i + 1 bound ignores an odd
                // trailing value.
                for (var i = 0; i + 1 < river.Points.Length; i += 2)
                {
                    _pts.Add(v.SX(river.Points[i]));
                    _pts.Add(v.SY(river.Points[i + 1]));
                }
                Still.Batch(true);
                // Width × Scale, but at least 1.6 pixels, so a narrow river still shows; a Width
                // of 20 at Scale 0.05 gives 1, which is raised to 1.6.
                Still.Stroke(_pts, (float) Math.Max(1.6, river.Width * v.Scale), MapColor.Water, true, null);
            }
        }

        // Screen paths for the segments, straight where a segment is too short
        // on screen for its curve to show.
        private void Path(MapView v, List<MapSeg> list, float dy)
        {
            while (_paths.Count < list.Count) _paths.Add(new List<float>(16));
            // Four pixels in view units. At Scale 0.1 this is 40, so a segment whose X1 - X0 plus
            // Z1 - Z0 is under 40 is drawn as one straight piece with no curve points.
            var near = 4 / v.Scale;
            for (var i = 0; i < list.Count; i++)
            {
                var q = list[i];
                var pts = _paths[i];
                pts.Clear();
                if (q.X1 - q.X0 + q.Z1 - q.Z0 < near)
                {
                    pts.Add(v.SX(q.Ax));
                    pts.Add(v.SY(q.Az) + dy);
                    pts.Add(v.SX(q.Bx));
                    pts.Add(v.SY(q.Bz) + dy);
                }
                else
                {
                    // dy is added to every y, so a whole group can be offset at once, as Engraved
                    // does for its shadow.
                    MapMesh.Bezier(pts, v.SX(q.Ax), v.SY(q.Az) + dy, v.SX(q.P1x), v.SY(q.P1z) + dy,
                        v.SX(q.P2x), v.SY(q.P2z) + dy, v.SX(q.Bx), v.SY(q.Bz) + dy, true);
                }
            }
        }

        private void StrokeGroup(MapView v, List<MapSeg> list, uint color, float width,
                                 float alpha = 1, float[] dash = null, float dy = 0)
        {
            if (list.Count == 0) return;
            Path(v, list, dy);
            // An alpha below 1 is folded into the colour. Batch is then passed true whenever the
            // resulting colour's top byte is below 255.
            var col = alpha < 1 ? MapColor.Alpha(color, alpha) : color;
            Still.Batch(col >> 24 < 255);
            for (var i = 0; i < list.Count; i++)
                Still.Stroke(_paths[i], width, col, true, dash);
        }

        // Track with a shadow under it, except for minor track at the widest
        // zooms.
        private void Engraved(MapView v, List<MapSeg> list, uint color, float width, bool main)
        {
            if (list.Count == 0) return;
            // Below Scale 0.03, minor track skips its shadow; main track keeps it at every scale.
            if (v.Scale < 0.03 && !main)
            {
                StrokeGroup(v, list, color, width);
                return;
            }
            // The shadow goes first. It is 0.8 px wider and offset by +1 in y, so once the
            // coloured stroke covers it, a thin dark edge shows on one side of the line.
            StrokeGroup(v, list, MapColor.Shadow, width + 0.8f, 1, null, 1);
            StrokeGroup(v, list, color, width);
        }

        private void DrawTrack(MapView v, double x0, double x1, double z0, double z1)
        {
            // Segments are sorted into style groups, and each group is then stroked in one pass.
            var main = new List<MapSeg>();
            var other = new List<MapSeg>();
            var narrow = new List<MapSeg>();
            var amber = new List<MapSeg>();
            var hazy = new List<MapSeg>();
            var cased = new List<MapSeg>();
            var dashed = new List<MapSeg>();
            var dotted = new List<MapSeg>();
            foreach (var q in Model.Track.Segments)
            {
                if (q.X1 < x0 || q.X0 > x1 || q.Z1 < z0 || q.Z0 > z1) continue;
                // States 1 and 2 win over everything else, and such segments join no other group,
                // so they get no casing.
                if (q.State == 1) dotted.Add(q);
                else if (q.State == 2) dashed.Add(q);
                else
                {
                    // Flag 2 takes precedence over Kind, and Kinds 1 and 2 over flag 4. Flag 1 is
                    // tested separately, so a segment can sit both in a style group and in cased.
                    if ((q.Flags & 2) != 0) hazy.Add(q);
                    else if (q.Kind == 1) main.Add(q);
                    else if (q.Kind == 2) amber.Add(q);
                    else if ((q.Flags & 4) != 0) narrow.Add(q);
                    else other.Add(q);
                    if ((q.Flags & 1) != 0) cased.Add(q);
                }
            }
            var w = TrackWidths(v.Scale);
            // Lowest layers first: dotted and dashed segments, then the dark casing 5 px wider
            // than main track, then the faint red underlay for restricted track. The ordinary
            // track strokes then sit on top.
            StrokeGroup(v, dotted, MapColor.Dim, w.Item2 * 0.9f, 0.8f, new[] { 1.2f, 4.5f });
            StrokeGroup(v, dashed, MapColor.Haze, w.Item2, 0.8f, new[] { 6f, 5f });
            StrokeGroup(v, cased, MapColor.Shadow, w.Item1 + 5);
            var slow = new List<MapSeg>();
            if (Layers.restrictions && Model.Restricted.Count > 0)
            {
                // Only the five styled groups are searched, so restricted segments in state 1 or 2
                // get no red highlight.
                foreach (var group in new[] { main, other, narrow, amber, hazy })
                {
                    foreach (var q in group)
                    {
                        if (Model.Restricted.ContainsKey(q.Index)) slow.Add(q);
                    }
                }
            }
            // 7 px wider than main track at 32% alpha, forming a halo that shows on both sides of
            // the track stroked later.
            if (slow.Count > 0) StrokeGroup(v, slow, MapColor.Red, w.Item1 + 7, 0.32f);
            if (Layers.track != "type")
            {
                // One group per colour and width, narrowest first, then in the
                // order the groups were met.
                var groups = new Dictionary<(uint, float), List<MapSeg>>();
                var order = new List<(uint, float)>();
                // Groups are visited narrowest kind first, so at equal width the first-met order
                // favours narrow, then ordinary, then amber, then main.
                foreach (var group in new[] { narrow, other, amber, main })
                {
                    foreach (var q in group)
                    {
                        // Colour comes from grade or speed, width from kind. Different kinds with
                        // the same width and colour share one group; for example, Kind 2 and
                        // ordinary track at 30 mph both land in (Cyan, Item2).
                        var width = q.Kind == 1 ? w.Item1 : (q.Flags & 4) != 0 ? w.Item3 : w.Item2;
                        var key = (
                            Layers.track == "grade" ? GradeColor(q.Grade) : SpeedColor(Model.SpeedOf(q)), width);
                        if (!groups.TryGetValue(key, out var list))
                        {
                            groups[key] = list = new List<MapSeg>();
                            order.Add(key);
                        }
                        list.Add(q);
                    }
                }
                // Sorted by width ascending, with ties by first appearance, so wider strokes draw
                // over narrower ones. main is passed false, so in speed and grade modes even main
                // track loses its shadow below Scale 0.03.
                foreach (var key in order.Select((k, i) => (k, i)).OrderBy(e => e.k.Item2)
                             .ThenBy(e => e.i).Select(e => e.k))
                    Engraved(v, groups[key], key.Item1, key.Item2, false);
            }
            else
            {
                // Type mode uses fixed colours per group. Main is drawn last and is the only group
                // that keeps its shadow at the widest zooms.
                Engraved(v, narrow, MapColor.Haze, w.Item3, false);
                Engraved(v, other, MapColor.TrackSide, w.Item2, false);
                Engraved(v, amber, MapColor.Amber, w.Item2, false);
                Engraved(v, main, MapColor.Track, w.Item1, true);
            }
            // Flag 2 segments are drawn over all the others as dashes at main width.
            if (hazy.Count > 0) StrokeGroup(v, hazy, MapColor.Haze, w.Item1, 1, new[] { 4f, 3.5f });
            // The red dashes come last, so restricted track reads on top of its own colour. They
            // are at least 1.6 px wide, otherwise 60% of main width.
            if (slow.Count > 0)
                StrokeGroup(v, slow, MapColor.Red, Math.Max(1.6f, w.Item1 * 0.6f), 1, new[] { 5f, 4f });
        }

        /// <summary>
        /// Shared by VisibleSwitches, Pick and Gone, so a switch can be picked only where it is
        /// drawn.
        /// </summary>
        public bool SwitchesShown(MapView v) =>
            Layers.switches && Model.Track != null && Model.Track.Switches.Count > 0
            && v.Scale >= SwitchScale;

        // The fill behind the chrome's round buttons.
        private static readonly uint RoundFill = MapColor.Rgba(0x11, 0x0a, 0x28, 0.86f);

        public bool SignalsShown(MapView v) =>
            Layers.signals && Model.Track != null && Model.Track.Signals.Count > 0
            && v.Scale >= SignalScale;

        public bool SignsShown(MapView v) =>
            Layers.restrictions && Model.Signs.Count > 0 && v.Scale >= SignScale;

        /// <summary>
        /// The order of the Draw calls is the paint order: blocks lowest, players above cars,
        /// chrome last. Animating is reset here and set again by any timed effect drawn in this
        /// frame.
        /// </summary>
        public void Frame(MapView v, double nowMs, MapTarget hover, MapTarget pinned,
                          int follow, MapChromeState chrome)
        {
            Moving.Clear();
            Animating = false;
            if (Model.Track != null)
            {
                // Reset before any moving label claims ground.
                _frameLabels = new List<MapRect>();
                // The layer's labels claimed their ground; the movers see the
                // same boxes shifted by where the layer lands in this frame.
                if (LayerValid)
                {
                    // The ratio is discarded, so the layer's boxes move with the layer but are not
                    // stretched when the zoom differs.
                    LayerPlacement(v, out var offX, out var offY, out _);
                    foreach (var r in StillTaken)
                        _frameLabels.Add(new MapRect(r.X + offX, r.Y + offY, r.W, r.H));
                }
                // A pinned target takes precedence over the hovered one for highlights. Cars and
                // train names receive both separately.
                var picked = pinned ?? hover;
                DrawBlocks(v);
                DrawSwitches(v, picked);
                DrawSignals(v, picked);
                DrawSigns(v, picked);
                DrawStations(v, picked);
                DrawCars(v, nowMs, hover, pinned, follow);
                DrawWaypoints(v, picked, follow);
                DrawPlayers(v, nowMs, picked);
            }
            // Chrome is drawn even when no track is loaded.
            if (chrome != null) DrawChrome(v, chrome, nowMs);
        }

        // Blocks the signalling reports occupied, as a wide glow along their
        // track.
        private void DrawBlocks(MapView v)
        {
            if (!Layers.signals) return;
            // One character per block. Without any '1' there is nothing to glow, so the loop is
            // skipped.
            var held = Model.Blocks();
            if (held == null || held.IndexOf('1') < 0) return;
            var snap = Model.Track.Blocks;
            // A 40 px margin keeps glows whose ends run off the view.
            ViewBox(v, 40, out var x0, out var x1, out var z0, out var z1);
            // At least 7 px, otherwise 6 px wider than main track; main width 3.2 gives 9.2.
            var width = Math.Max(7f, TrackWidths(v.Scale).Item1 + 6);
            Moving.Batch(true);
            for (var i = 0; i < snap.Count; i++)
            {
                var b = snap[i];
                // held is read at the same index as Track.Blocks, and null blocks are skipped.
                if (b == null || held[i] != '1' || b.X1 < x0 || b.X0 > x1 || b.Z1 < z0 || b.Z0 > z1) continue;
                foreach (var line in b.Lines)
                {
                    _pts.Clear();
                    for (var j = 0; j + 1 < line.Length; j += 2)
                    {
                        _pts.Add(v.SX(line[j]));
                        _pts.Add(v.SY(line[j + 1]));
                    }
                    Moving.Stroke(_pts, width, MapColor.Rgba(0xff, 0x6b, 0x82, 0.42f), true, null);
                }
            }
        }

        private (uint, float) TrackStyle(
            MapSeg q, (float, float, float) w)
        {
            // Mirrors DrawTrack's styling for a single segment, so switch legs match the track
            // they stand for. In speed or grade mode, a state-0 segment without flag 2 takes its
            // colour from GradeColor or SpeedColor and its width from its kind.
            if (Layers.track != "type" && q != null && q.State == 0 && (q.Flags & 2) == 0)
            {
                return (
                    Layers.track == "grade" ? GradeColor(q.Grade) : SpeedColor(Model.SpeedOf(q)),
                    q.Kind == 1 ? w.Item1 : (q.Flags & 4) != 0 ? w.Item3 : w.Item2);
            }
            if (q != null && q.State == 0 && (q.Flags & 2) == 0)
            {
                if (q.Kind == 1) return (MapColor.Track, w.Item1);
                if (q.Kind == 2) return (MapColor.Amber, w.Item2);
                if ((q.Flags & 4) != 0) return (MapColor.Haze, w.Item3);
            }
            // A flag 2 segment gets Haze at main width, like DrawTrack's dashed overlay. A null
            // segment, a non-zero State, or plain ordinary track in type mode falls through to
            // TrackSide at ordinary width.
            if (q != null && (q.Flags & 2) != 0) return (MapColor.Haze, w.Item1);
            return (MapColor.TrackSide, w.Item2);
        }

        private static MapLabel Text(
            string text, float x, float y, float size, uint color, int weight,
            bool center, bool display = false, uint outline = 0, float outlineWidth = 0)
        {
            return new MapLabel
            {
                Text = text, X = x, Y = y, Size = size, Color = color, Weight = weight,
                Center = center, Display = display, Outline = outline,
                OutlineWidth = outlineWidth,
            };
        }

        // A label fits if it overlaps nothing already placed; one that fits
        // also stakes its ground so the others do not pile in under it.
        private static bool Fits(List<MapRect> taken, float x, float y, float w, float h)
        {
            foreach (var b in taken)
            {
                if (b.Hits(x, y, w, h)) return false;
            }
            taken.Add(new MapRect(x, y, w, h));
            return true;
        }

        public static void Background(MapMesh mesh, float w, float h)
        {
            // A Night fill over w by h, then two faint tinted glows: one anchored at the right
            // part of the top edge, the other at the bottom-left corner.
            mesh.Batch(false);
            mesh.Rect(0, 0, w, h, MapColor.Night);
            mesh.Glow(w * 0.92f, 0, w * 0.6f, h * 0.55f, MapColor.Rgba(0xff, 0xc3, 0x5c, 0.07f), 0.7f);
            mesh.Glow(0, h, w * 0.7f, h * 0.6f, MapColor.Rgba(0xf0, 0x28, 0x7f, 0.11f), 0.7f);
        }

        private bool Pill(MapMesh mesh, List<MapRect> taken, float x, float y, string text, uint color,
                          bool filled, float size, List<MapLabel> labels)
        {
            // With the fallback Measure, "Slow 10 mph" is 11 characters at size 11 and weight 800:
            // 11 × 11 × 0.6 = 72.6, plus 12 of padding, gives a pill 84.6 px wide.
            var w = Measure(text, size, 800, false) + 12;
            // The claimed box is 18 px tall, a pixel taller than the 17 px capsule drawn. A pill
            // that does not fit is not drawn at all.
            if (!Fits(taken, x - w / 2, y - 9, w, 18)) return false;
            // A radius of 8.5 on a 17 px box rounds the ends fully. Filled pills use the colour as
            // fill with Ink text; unfilled ones use a Night fill with the colour for both border
            // and text.
            mesh.RoundBox(x - w / 2, y - 8.5f, w, 17, 8.5f, filled ? color : MapColor.Night,
                1.5f, filled ? MapColor.Ink : color);
            // The text goes into labels rather than the mesh, for the caller to Flush after its
            // loop.
            labels.Add(Text(text, x, y + 0.5f, size, filled ? MapColor.Ink : color, 800, true));
            return true;
        }

        private void Flush(MapMesh mesh)
        {
            foreach (var label in _later) mesh.Label(label);
            _later.Clear();
        }

        private void DrawNames(MapView v)
        {
            var s = v.Scale;
            var taken = StillTaken;
            // The order of these blocks sets label priority, since Fits keeps the first claim:
            // slow-run pills, then town names, then zone pills, then place names.
            if (Layers.restrictions && s >= 0.02)
            {
                Still.Batch(false);
                foreach (var run in Model.SlowRuns)
                {
                    var x = v.SX(run.X);
                    var y = v.SY(run.Z);
                    // Culled in pixels with some slack, so a pill centred just off the edge can
                    // still show its visible part.
                    if (x < -60 || y < -20 || x > v.W + 60 || y > v.H + 20) continue;
                    // Raised 14 px from the run's point.
                    Pill(Still, taken, x, y - 14, "Slow " + run.Mph + " mph", MapColor.Red, true, 11, _later);
                }
                Flush(Still);
            }
            // Grows 1.6 points per doubling of scale above 0.04, from 13 up to 19; Scale 0.16
            // gives 13 + 2 × 1.6 = 16.2. The Max with 0.01 keeps the log finite when the scale is
            // zero.
            var townSize = (float) Clamp(13 + Math.Log(Math.Max(s, 0.01) / 0.04, 2) * 1.6, 13, 19);
            if (Layers.names)
            {
                foreach (var town in Model.Track.Towns)
                {
                    var x = v.SX(town.X);
                    var y = v.SY(town.Z);
                    // Wide side slack, because a town name extends both ways from its centre.
                    if (x < -200 || y < -50 || x > v.W + 200 || y > v.H + 50) continue;
                    var w = Measure(town.Name, townSize, 750, true);
                    // The claimed box pads the name by 4 px on each side and 3 px above and below.
                    // Town names go straight to the mesh rather than through _later, so they are
                    // emitted before the zone and place shapes that follow.
                    if (Fits(taken, x - w / 2 - 4, y - townSize / 2 - 3, w + 8, townSize + 6))
                        Still.Label(Text(town.Name, x, y, townSize, town.Open ? MapColor.Moon : MapColor.Dim,
                            750, true, true, MapColor.Night, 2.5f));
                }
            }
            // Zone pills appear only in speed mode, where their SpeedColor colours match the
            // track.
            if (Layers.track == "speed" && s >= ZoneLabelScale)
            {
                Still.Batch(false);
                foreach (var zone in Model.Zones)
                {
                    var x = v.SX(zone.X);
                    var y = v.SY(zone.Z);
                    if (x < -40 || y < -20 || x > v.W + 40 || y > v.H + 20) continue;
                    Pill(Still, taken, x, y, zone.Mph.ToString(CultureInfo.InvariantCulture),
                        SpeedColor(zone.Mph), false, 10.5f, _later);
                }
                Flush(Still);
            }
            // Below PlaceLabelScale, place markers are left out as well as their names.
            if (s < PlaceLabelScale) return;
            Still.Batch(false);
            foreach (var place in Model.Track.Places)
            {
                // Stations follow the stations layer; every other place kind follows the
                // industries layer.
                if (place.Kind == (int) PlaceKind.Station ? !Layers.stations : !Layers.industries) continue;
                var x = v.SX(place.X);
                var y = v.SY(place.Z);
                // The slack is uneven: 150 px on the left, because the name sits to the right of
                // the marker, and 20 px elsewhere.
                if (x < -150 || y < -20 || x > v.W + 20 || y > v.H + 20) continue;
                // Industry places are amber, stations cyan and any other kind pink. The marker
                // shape is chosen separately: a disc for a station, a diamond for an interchange,
                // a rounded square otherwise.
                var col = place.Kind == (int) PlaceKind.Industry ? MapColor.Amber : place.Kind == (int) PlaceKind.Station ? MapColor.Cyan : MapColor.Pink;
                if (place.Kind == (int) PlaceKind.Station) Still.Disc(x, y, 3.4f, col);
                else if (place.Kind == (int) PlaceKind.Interchange) Still.Quad(x, y - 4.2f, x + 4.2f, y, x, y + 4.2f, x - 4.2f, y, col);
                else Still.RoundRect(x - 3.2f, y - 3.2f, 6.4f, 6.4f, 1.6f, col);
                // The marker is drawn whether or not its name fits; only the name depends on Fits.
                // Names wait in _later, so all markers are emitted before any name.
                var w = Measure(place.Name, 12.5f, 600, false);
                if (Fits(taken, x + 7, y - 8, w + 4, 16))
                    _later.Add(Text(place.Name, x + 8, y, 12.5f, MapColor.Haze, 600, false,
                        outline: MapColor.Night, outlineWidth: 2));
            }
            Flush(Still);
        }

        /// <summary>
        /// Inclusive on every edge.
        /// </summary>
        private static bool InBox(double x0, double x1, double z0, double z1, double x, double z) =>
            x >= x0 && x <= x1 && z >= z0 && z <= z1;

        // The world box the view shows, widened by a margin in screen pixels.
        private static void ViewBox(MapView v, float marginPx, out double x0, out double x1,
                                    out double z0, out double z1)
        {
            // The pixel margin becomes view units by dividing by Scale: 40 px at Scale 0.2 is 200.
            var m = marginPx / v.Scale;
            x0 = v.WX(0) - m;
            x1 = v.WX(v.W) + m;
            z0 = v.WZ(v.H) - m;
            z1 = v.WZ(0) + m;
        }

        /// <summary>
        /// Returns indices rather than switches, so DrawSwitches can read the state string at the
        /// same position and Pick can report the index.
        /// </summary>
        private List<int> VisibleSwitches(MapView v)
        {
            var list = new List<int>();
            if (!SwitchesShown(v)) return list;
            // The same 24 px margin widening as ViewBox gives. A switch counts when its X0 to X1
            // and Z0 to Z1 ranges overlap the widened box, not only when its centre is inside.
            var m = 24 / v.Scale;
            var x0 = v.WX(0) - m;
            var x1 = v.WX(v.W) + m;
            var z0 = v.WZ(v.H) - m;
            var z1 = v.WZ(0) + m;
            for (var i = 0; i < Model.Track.Switches.Count; i++)
            {
                var sw = Model.Track.Switches[i];
                // Null entries are skipped, so a gap in the switch list reaches neither
                // DrawSwitches nor Pick.
                if (sw != null && sw.X1 >= x0 && sw.X0 <= x1 && sw.Z1 >= z0 && sw.Z0 <= z1) list.Add(i);
            }
            return list;
        }

        private void Leg(MapView v, double[] points)
        {
            _pts.Clear();
            for (var i = 0; i + 1 < points.Length; i += 2)
            {
                _pts.Add(v.SX(points[i]));
                _pts.Add(v.SY(points[i + 1]));
            }
        }

        private void DrawSwitches(MapView v, MapTarget picked)
        {
            var vis = VisibleSwitches(v);
            if (vis.Count == 0) return;
            // One character per switch, with '1' selecting Reverse. When this is null the legs are
            // left alone and every knob is Dim.
            var states = Model.Switches();
            var widths = TrackWidths(v.Scale);

            if (states != null)
            {
                // The leg the switch is not set to is muted with a dark casing,
                // then the leg it is set to is drawn over in its own track style.
                Moving.Batch(true);
                foreach (var i in vis)
                {
                    var sw = Model.Track.Switches[i];
                    var reverse = states[i] == '1';
                    // The leg that is not set: Normal when the switch is reversed, Reverse
                    // otherwise. It is stroked 2.5 px wider than TrackStyle gives for its segment,
                    // in a dark translucent colour.
                    var leg = reverse ? sw.Normal : sw.Reverse;
                    // Fewer than four numbers means fewer than two points, so there is nothing to
                    // stroke.
                    if (leg.Length < 4) continue;
                    Leg(v, leg);
                    Moving.Stroke(_pts, TrackStyle(reverse ? sw.NormalTrack : sw.ReverseTrack, widths).Item2 + 2.5f,
                        MapColor.Rgba(0x14, 0x0c, 0x2e, 0.8f), false, null);
                }
                // A second pass after every muted leg, so no casing from another switch lands on a
                // set leg.
                Moving.Batch(false);
                foreach (var i in vis)
                {
                    var sw = Model.Track.Switches[i];
                    var reverse = states[i] == '1';
                    var leg = reverse ? sw.Reverse : sw.Normal;
                    if (leg.Length < 4) continue;
                    var style = TrackStyle(reverse ? sw.ReverseTrack : sw.NormalTrack, widths);
                    Leg(v, leg);
                    Moving.Stroke(_pts, style.Item2, style.Item1, true, null);
                }
            }

            var idx = picked != null && picked.Kind == MapKind.Switch ? picked.Index : -1;
            // The knob radius grows with scale between 4 and 6. At SwitchScale 0.5 it is 3.85,
            // raised to 4, and it reaches 6 at Scale 4.8.
            var r = (float) Clamp(3.6 + v.Scale * 0.5, 4, 6);
            Moving.Batch(false);
            foreach (var i in vis)
            {
                var sw = Model.Track.Switches[i];
                var x = v.SX(sw.X);
                var y = v.SY(sw.Z);
                // A picked switch gets a Moon ring 4 px beyond the knob. The knob is a Night disc
                // 0.75 px larger than its coloured centre, leaving a 1.5 px rim: Red for '1',
                // Green otherwise, Dim without states.
                if (i == idx) Moving.Ring(x, y, r + 4, 2f, MapColor.Moon);
                Moving.Disc(x, y, r + 0.75f, MapColor.Night);
                Moving.Disc(x, y, r - 0.75f, states == null ? MapColor.Dim
                    : states[i] == '1' ? MapColor.Red : MapColor.Green);
            }
        }

        /// <summary>
        /// 2.06 at SignalScale, raised to 2.6, growing to 4 at Scale 4.
        /// </summary>
        private static float SignalRadius(MapView v) =>
            (float) Clamp(2 + v.Scale * 0.5, 2.6, 4f);

        // Hit test, drawing and pick agree by going through SignalPoint.
        public static void SignalPoint(MapView v, MapSignal g, out float x, out float y)
        {
            // Without a heading, the signal sits on its own point. With one, it is pushed r + 3.5
            // px along the heading in degrees, where 0 is +x and 90 is +y; r of 2.6 and a heading
            // of 90 move it 6.1 px in y.
            x = v.SX(g.X);
            y = v.SY(g.Z);
            if (g.Heading == null) return;
            var a = g.Heading.Value * Math.PI / 180;
            var off = SignalRadius(v) + 3.5f;
            x += (float) Math.Cos(a) * off;
            y += (float) Math.Sin(a) * off;
        }

        private void DrawSignals(MapView v, MapTarget picked)
        {
            if (!SignalsShown(v)) return;
            var aspects = Model.Signals();
            ViewBox(v, 20, out var x0, out var x1, out var z0, out var z1);
            var idx = picked != null && picked.Kind == MapKind.Signal ? picked.Index : -1;
            var r = SignalRadius(v);
            Moving.Batch(false);
            for (var i = 0; i < Model.Track.Signals.Count; i++)
            {
                var g = Model.Track.Signals[i];
                if (g == null || !InBox(x0, x1, z0, z1, g.X, g.Z)) continue;
                SignalPoint(v, g, out var x, out var y);
                // Each character is the aspect digit. '0' to '5' index AspectColors; anything
                // else, or a null string, counts as unknown and is drawn Dim without the halo.
                var aspect = aspects != null ? aspects[i] - '0' : -1;
                var known = aspect >= 0 && aspect < AspectColors.Length;
                var col = known ? AspectColors[aspect] : MapColor.Dim;
                // A square of side 2r + 4 with corner radius r + 2 is a full circle, used as the
                // dark backing. A picked signal gets a 2 px Moon edge.
                Moving.RoundBox(x - r - 2, y - r - 2, r * 2 + 4, r * 2 + 4, r + 2, MapColor.Ink,
                    i == idx ? 2 : 1, i == idx ? MapColor.Moon : MapColor.Dim);
                if (known) Moving.Disc(x, y, r + 2.2f, MapColor.Alpha(col, 0.3f));
                Moving.Disc(x, y, r, col);
            }
        }

        // The short text on a sign's board: R for kind g, the speed (at most
        // three characters) for a restriction, ! for anything else.
        public static string SignLabel(MapSign g)
        {
            if (g.Kind == "g") return "R";
            if (g.Kind != "r") return "!";
            // Mph takes precedence over Text. A speed of 25 gives "25", a Text of "1234" is cut to
            // "123", and with neither the board is empty.
            var t = g.Mph != null ? g.Mph.Value.ToString(CultureInfo.InvariantCulture) : g.Text ?? "";
            return t.Length > 3 ? t.Substring(0, 3) : t;
        }

        private void DrawSigns(MapView v, MapTarget picked)
        {
            if (!SignsShown(v)) return;
            ViewBox(v, 30, out var x0, out var x1, out var z0, out var z1);
            var idx = picked != null && picked.Kind == MapKind.Sign ? picked.Index : -1;
            Moving.Batch(false);
            for (var i = 0; i < Model.Signs.Count; i++)
            {
                var g = Model.Signs[i];
                if (!InBox(x0, x1, z0, z1, g.X, g.Z)) continue;
                var x = v.SX(g.X);
                var y = v.SY(g.Z);
                var label = SignLabel(g);
                // Three-character boards use smaller text, so they fit the box.
                var size = label.Length > 2 ? 8.5f : 10f;
                // Boards are at least 16 px wide. Signs neither test nor claim label space.
                var w = Math.Max(16, Measure(label, size, 800, false) + 8);
                var fill = g.Kind == "r" ? MapColor.Amber
                    : g.Kind == "g" ? MapColor.Green : MapColor.Haze;
                Moving.RoundBox(x - w / 2, y - 8, w, 16, 3.5f, fill,
                    i == idx ? 2.5f : 1.5f, i == idx ? MapColor.Moon : MapColor.Ink);
                _later.Add(Text(label, x, y + 0.5f, size, MapColor.Ink, 800, true));
            }
            // Flushed after every board, so board text sits above boards from nearby signs.
            Flush(Moving);
        }

        public bool StationsShown(MapView v) =>
            Layers.stations && Model.Stations.Count > 0 && v.Scale >= PlaceLabelScale;

        private void DrawStations(MapView v, MapTarget picked)
        {
            if (!StationsShown(v)) return;
            ViewBox(v, 40, out var x0, out var x1, out var z0, out var z1);
            var idx = picked != null && picked.Kind == MapKind.Station ? picked.Index : -1;
            Moving.Batch(false);
            for (var i = 0; i < Model.Stations.Count; i++)
            {
                var st = Model.Stations[i];
                // A station with a Total of 0 gets no badge, and Pick uses the same test for the
                // badge's offset.
                if (st.Total == 0) continue;
                if (!InBox(x0, x1, z0, z1, st.X, st.Z)) continue;
                var x = v.SX(st.X);
                // The badge floats 15 px above the station point.
                var y = v.SY(st.Z) - 15;
                // "N0" with the invariant culture groups thousands with commas, so 12345 reads
                // "12,345".
                var t = st.Total.ToString("N0", CultureInfo.InvariantCulture);
                // As wide as the text plus 12 px, and at least 20 px.
                var w = Math.Max(20, Measure(t, 11.5f, 750, false) + 12);
                Moving.RoundBox(x - w / 2, y - 8, w, 16, 8, MapColor.Ink,
                    i == idx ? 2f : 1.4f, i == idx ? MapColor.Moon : MapColor.Cyan);
                _later.Add(Text(t, x, y + 0.5f, 11.5f, MapColor.Cyan, 750, true));
            }
            Flush(Moving);
        }

        public bool PlayersShown() => Layers.players && Model.Players.Count > 0;

        private void DrawPlayers(MapView v, double nowMs, MapTarget picked)
        {
            if (!PlayersShown()) return;
            ViewBox(v, 80, out var x0, out var x1, out var z0, out var z1);
            // Players are matched by Name, not by index.
            var who = picked != null && picked.Kind == MapKind.Player ? picked.Name : null;
            Moving.Batch(false);
            foreach (var p in Model.Players)
            {
                if (!InBox(x0, x1, z0, z1, p.X, p.Z)) continue;
                var x = v.SX(p.X);
                var y = v.SY(p.Z);
                // A non-zero train places the player on that train. Such a player keeps the
                // marker, but the name goes with the train's label.
                Model.PlayerPlace(p, out var train);
                var onAir = Model.OnAir.Contains(p.Name);
                // A player on the air sends out two expanding rings.
                if (onAir)
                {
                    foreach (var phase in new[] { 0d, 0.5 })
                    {
                        // Each ring runs a 1.1 s cycle, and the second is half a cycle behind. At
                        // nowMs 550, one ring has t = 0.5 (radius 16, alpha 0.45) and the other t
                        // = 0 (radius 9, alpha 0.9).
                        var t = (nowMs / 1100 + phase) % 1;
                        Moving.Ring(x, y, (float) (9 + t * 14), 2.5f,
                            MapColor.Rgba(0xff, 0xc3, 0x5c, (float) (0.9 * (1 - t))));
                    }
                    Animating = true;
                }
                Moving.Disc(x, y, 10, onAir ? MapColor.Rgba(0xff, 0xc3, 0x5c, 0.22f)
                    : MapColor.Rgba(0xf6, 0xf1, 0xff, 0.16f));
                // The highlighted player gets a thicker Pink rim. An edge of 2.5 puts the rim disc
                // at 6.25 and the core at 3.75.
                var edge = p.Name == who ? 2.5f : 2f;
                Moving.Disc(x, y, 5 + edge / 2, p.Name == who ? MapColor.Pink : MapColor.Night);
                Moving.Disc(x, y, 5 - edge / 2, onAir ? MapColor.Amber : MapColor.Moon);
                // A player riding a train is named with the train instead.
                if (train != 0) continue;
                var w = Measure(p.Name, 12.5f, 700, false);
                // Four spots in turn: right of the marker at y - 10 and y + 10, then the same two
                // on the left. The left spots are moved back by the name's width, so the text ends
                // 11 px from the marker.
                var spots = new[]
                {
                    (x + 11, y - 10),
                    (x + 11, y + 10),
                    (x - 11 - w, y - 10),
                    (x - 11 - w, y + 10),
                };
                // If every spot is taken, the first is used anyway, so a player not riding a train
                // is always named.
                var at = spots[0];
                foreach (var c in spots)
                {
                    if (_frameLabels.Any(r => r.Hits(c.Item1, c.Item2 - 8, w, 16))) continue;
                    at = c;
                    break;
                }
                // Claims its box, so later player labels in this loop avoid it.
                _frameLabels.Add(new MapRect(at.Item1, at.Item2 - 8, w, 16));
                _later.Add(Text(p.Name, at.Item1, at.Item2, 12.5f, MapColor.Moon, 700, false,
                    outline: MapColor.Night, outlineWidth: 2));
            }
            Flush(Moving);
        }

        private Dictionary<int, List<string>> RidersByTrain()
        {
            var riders = new Dictionary<int, List<string>>();
            // Empty while players are hidden, so train names then carry no crew.
            if (!PlayersShown()) return riders;
            foreach (var p in Model.Players)
            {
                Model.PlayerPlace(p, out var train);
                if (train == 0) continue;
                if (!riders.TryGetValue(train, out var names))
                    riders[train] = names = new List<string>();
                names.Add(p.Name);
            }
            return riders;
        }

        public IEnumerable<MapTrain> WaypointTrains()
        {
            if (!Layers.waypoints) return Enumerable.Empty<MapTrain>();
            return Model.Trains.Where(t => t.Waypoint != null);
        }

        private void DrawWaypoints(MapView v, MapTarget picked, int follow)
        {
            ViewBox(v, 60, out var x0, out var x1, out var z0, out var z1);
            // int.MinValue marks no waypoint picked, the same sentinel Pick uses for no train.
            var idx = picked != null && picked.Kind == MapKind.Waypoint ? picked.Index : int.MinValue;
            Moving.Batch(false);
            foreach (var t in WaypointTrains())
            {
                // Waypoint holds the two coordinates at [0] and [1], the same pair Pick and
                // TargetPoint read.
                if (!InBox(x0, x1, z0, z1, t.Waypoint[0], t.Waypoint[1])) continue;
                var x = v.SX(t.Waypoint[0]);
                var y = v.SY(t.Waypoint[1]);
                // A flag on a pole standing on the waypoint.
                Moving.Segment(x, y, x, y - 18, 3.5f, MapColor.Night);
                // A 1.8 px pole over a 3.5 px Night one gives it a dark edge. Moon marks the
                // picked waypoint.
                Moving.Segment(x, y, x, y - 18, 1.8f, t.Id == idx ? MapColor.Moon : MapColor.Haze);
                // The flag triangle at the pole top, then its outline traced as a closed path
                // through the same three corners.
                Moving.Tri(x + 1, y - 18, x + 13, y - 14, x + 1, y - 10, MapColor.Amber);
                _pts.Clear();
                _pts.Add(x + 1); _pts.Add(y - 18);
                _pts.Add(x + 13); _pts.Add(y - 14);
                _pts.Add(x + 1); _pts.Add(y - 10);
                _pts.Add(x + 1); _pts.Add(y - 18);
                Moving.Stroke(_pts, 1.2f, MapColor.Night, false, null);
                Moving.Disc(x, y, 2.6f, MapColor.Amber);
                // Names appear from Scale 0.08, or at any scale for the picked or followed train.
                if (v.Scale >= 0.08 || t.Id == idx || t.Id == follow)
                    _later.Add(Text(t.Name, x + 16, y - 14, 12, MapColor.Amber, 700, false,
                        outline: MapColor.Night, outlineWidth: 2));
            }
            Flush(Moving);
        }

        public uint ConditionColor(int id)
        {
            // A null condition gives Dim. Otherwise MapInfo.Fair and MapInfo.Worn split it into
            // Green, Amber and Red, each band inclusive at its lower bound.
            var p = Model.ConditionOf(id);
            if (p == null) return MapColor.Dim;
            return p.Value >= MapInfo.Fair ? MapColor.Green
                : p.Value >= MapInfo.Worn ? MapColor.Amber : MapColor.Red;
        }

        public static uint CarColor(MapCar car)
        {
            // Special kinds get fixed colours. Any other kind uses the car's own Color through
            // MapColor.Hex, with Plain as the fallback.
            switch ((CarKind) car.Kind)
            {
                case CarKind.Locomotive: return MapColor.Amber;
                case CarKind.Tender: return MapColor.Tender;
                case CarKind.Passenger: return MapColor.Passenger;
                case CarKind.Caboose: return MapColor.Caboose;
                case CarKind.MaintenanceOfWay: return MapColor.Mow;
                default: return MapColor.Hex(car.Color, MapColor.Plain);
            }
        }

        /// <summary>
        /// A car with both ends already run through SX and SY, so drawing and hit testing compute
        /// them once per call.
        /// </summary>
        private struct ScreenCar
        {
            public MapCar Car;
            public float Fx;
            public float Fy;
            public float Rx;
            public float Ry;
        }
        /// <summary>
        /// Reused by every ScreenCars call, and a later call refills it. A returned list must not
        /// be relied on after the next one, including the call made inside HitCar.
        /// </summary>
        private readonly List<ScreenCar> _visible = new();

        private List<ScreenCar> ScreenCars(MapView v)
        {
            _visible.Clear();
            foreach (var c in Model.Cars.Values)
            {
                var fx = v.SX(c.Fx);
                var fy = v.SY(c.Fz);
                var rx = v.SX(c.Rx);
                var ry = v.SY(c.Rz);
                // Kept when its span comes within 40 px of the 0 to v.W and 0 to v.H range on both
                // axes.
                if (Math.Max(fx, rx) < -40 || Math.Min(fx, rx) > v.W + 40) continue;
                if (Math.Max(fy, ry) < -40 || Math.Min(fy, ry) > v.H + 40) continue;
                _visible.Add(new ScreenCar { Car = c, Fx = fx, Fy = fy, Rx = rx, Ry = ry });
            }
            return _visible;
        }

        // A car drawn as the line between its two ends.
        private void Strokes(List<ScreenCar> list, float width, uint color)
        {
            foreach (var c in list)
            {
                _pts.Clear();
                _pts.Add(c.Fx); _pts.Add(c.Fy); _pts.Add(c.Rx); _pts.Add(c.Ry);
                Moving.Stroke(_pts, width, color, true, null);
            }
        }

        private void DrawCars(MapView v, double nowMs, MapTarget hover, MapTarget pinned, int follow)
        {
            // Scale as a float, used as pixels per metre for car sizes.
            var pps = (float) v.Scale;
            var visible = ScreenCars(v);
            // Bodies appear when 14 × pps ≥ 9, that is from Scale of about 0.643; below that, cars
            // are lines.
            var bodies = 14f * pps >= CarModePx;
            // Cars with a train id go in one list and those with 0 in the other.
            var inTrain = visible.Where(c => c.Car.Train != 0).ToList();
            var loose = visible.Where(c => c.Car.Train == 0).ToList();
            var byCondition = Layers.cars == "condition";
            // Cars in no train are dim lines while the cars are too small for
            // bodies.
            if (!bodies && loose.Count > 0)
            {
                Moving.Batch(false);
                Strokes(loose, 3f, MapColor.Dim);
            }
            if (inTrain.Count > 0)
            {
                if (!bodies)
                {
                    Moving.Batch(true);
                    // Line mode adds a broad outer glow first; at pps 0.3 its width is max(16,
                    // 12.93) = 16 px.
                    Strokes(inTrain, Math.Max(16, 3.1f * pps + 12), MapColor.Rgba(0xf0, 0x28, 0x7f, 0.28f));
                }
                // A pink glow and line along every car in a train.
                var w = bodies ? Math.Max(5, 3.1f * pps) + 5 : Math.Max(6, 3.1f * pps);
                // w is the width of the train line. At pps 0.3 in line mode it is 6 px; at pps 1
                // in body mode it is max(5, 3.1) + 5 = 10 px. A glow 14 or 10 px wider goes under
                // the line. In body mode the line is only 42% pink, so bodies drawn later stand
                // out on it.
                Moving.Batch(true);
                Strokes(inTrain, w + (bodies ? 10 : 14),
                    MapColor.Rgba(0xf0, 0x28, 0x7f, bodies ? 0.1f : 0.16f));
                Moving.Batch(true);
                Strokes(inTrain, w,
                    MapColor.Alpha(MapColor.Pink, bodies ? 0.42f : 1f));
            }
            // Condition colouring in line mode strokes every visible car again in its condition
            // colour, grouped by colour, over the pink train lines.
            if (byCondition && !bodies && visible.Count > 0)
            {
                Moving.Batch(false);
                foreach (var g in visible.GroupBy(c => ConditionColor(c.Car.Id)))
                    Strokes(g.ToList(), Math.Max(3, 2.2f * pps), g.Key);
            }
            if (bodies)
            {
                // Each car as a rounded body at least as long as the game says
                // it is, with a shadow under it.
                var h = Math.Max(5, 3.1f * pps);
                // h is the body thickness, at least 5 px. side is the corner radius: a third of h,
                // at most 2.
                var side = Math.Min(2f, h / 3f);
                Moving.Batch(false);
                foreach (var e in visible)
                {
                    var dx = e.Fx - e.Rx;
                    var dy = e.Fy - e.Ry;
                    var len = (float) Math.Sqrt(dx * dx + dy * dy);
                    // Ends closer than 0.01 px give no direction, so the car is skipped.
                    if (len < 0.01f) continue;
                    // The body spans at least 90% of Len × pps. A Len of 12 at pps 2 yields at
                    // least 21.6 px, even if the two ends lie closer together.
                    var aimed = Math.Max(len, (float) (e.Car.Len * pps * 0.9));
                    var nx = dx / len;
                    var ny = dy / len;
                    var cx = (e.Fx + e.Rx) / 2;
                    var cy = (e.Fy + e.Ry) / 2;
                    var col = byCondition ? ConditionColor(e.Car.Id) : CarColor(e.Car);
                    // A shadow a pixel larger under a fill a pixel smaller, both centred on the
                    // midpoint and turned along (nx, ny).
                    Moving.RoundRectAt(cx, cy, nx, ny, aimed + 1, h + 1, side + 0.5f, MapColor.Shadow);
                    Moving.RoundRectAt(cx, cy, nx, ny, aimed - 1, h - 1,
                        Math.Max(0, side - 0.5f), col);
                }
            }
            Moving.Batch(false);
            // Lamps are drawn only for locomotives in a train; a locomotive with Train 0 gets
            // none.
            foreach (var c in inTrain)
            {
                if (c.Car.Kind != (int) CarKind.Locomotive) continue;
                // A lamp at the front of each locomotive.
                var r = bodies ? Math.Max(2.5f, 1.2f * pps) : Math.Max(4.8f, 1.8f * pps);
                Moving.Disc(c.Fx, c.Fy, r * 2.4f, MapColor.Rgba(0xff, 0xc3, 0x5c, bodies ? 0.16f : 0.16f));
                Moving.Disc(c.Fx, c.Fy, r * 1.5f, MapColor.Rgba(0xff, 0xc3, 0x5c, 0.22f));
                Moving.Disc(c.Fx, c.Fy, r, bodies ? MapColor.Rgba(0xff, 0xf4, 0xd6, 1f) : MapColor.Amber);
            }
            // A car with a problem gets a pulsing ring sized to its length, red
            // and faster for level 2, amber otherwise.
            foreach (var c in visible)
            {
                var level = Model.ProblemLevel(c.Car);
                if (level == 0) continue;
                // a swings between 0 and 1 on a sine. Level 2 has a period of 2π × 150, about 942
                // ms; other levels about 1885 ms. Alpha therefore runs from 0.3 to 1.
                var a = 0.5 + 0.5 * Math.Sin(nowMs / (level == 2 ? 150d : 300d));
                // Radius is 0.62 × Len × pps, using 12 when Len is not positive, kept between 9
                // and 46. A Len of 12 at pps 2 gives 14.88.
                var d = (float) Clamp((c.Car.Len > 0 ? c.Car.Len : 12) * pps * 0.62, 9, 46);
                Moving.Ring((c.Fx + c.Rx) / 2, (c.Fy + c.Ry) / 2, d, 2.5f,
                    MapColor.Alpha(level == 2 ? MapColor.Red : MapColor.Amber, (float) (0.3 + 0.7 * a)));
                Animating = true;
            }
            // Reporting marks need bodies, 14 × pps ≥ 70 (pps ≥ 5), and the names layer.
            if (bodies && 14 * pps >= CarLabelPx && Layers.names) DrawCarNumbers(v, visible);
            // Train names are placed inside DrawCars, so in Frame they claim ground before
            // waypoint and player labels.
            DrawTrainNames(v, hover, pinned, follow);
        }

        private void DrawCarNumbers(MapView v, List<ScreenCar> visible)
        {
            foreach (var e in visible)
            {
                if (e.Car.Train == e.Car.Id) continue; // the loco carries the train's name.
                var info = Model.Info(e.Car.Id);
                // Cars without info, or without a name, get no mark.
                if (info == null || string.IsNullOrEmpty(info.Name)) continue;
                var dx = e.Fx - e.Rx;
                var dy = e.Fy - e.Ry;
                var len = (float) Math.Sqrt(dx * dx + dy * dy);
                // For a zero-length car, len falls back to 1 to avoid dividing by zero. The offset
                // then comes out near zero and the mark sits on the midpoint.
                if (len < 0.001f) len = 1;
                // The normal to the car, turned to the upper side of the screen.
                var ox = -dy / len;
                var oy = dx / len;
                // Flipped so oy is never positive, which puts the label on the side of smaller y.
                if (oy > 0) { ox = -ox; oy = -oy; }
                // Placed 4 px beyond max(9, 3.1 × Scale). These marks neither test nor claim label
                // space.
                var gap = Math.Max(9, 3.1f * (float) v.Scale) + 4;
                Moving.Label(Text(info.Name, (e.Fx + e.Rx) / 2 + ox * gap, (e.Fy + e.Ry) / 2 + oy * gap,
                    11.5f, MapColor.Haze, 600, true, outline: MapColor.Night, outlineWidth: 1.75f));
            }
        }

        // Which trains get their names placed first: the followed train, then
        // the one under the cursor or pinned.
        private int Rank(MapTrain t, MapTarget hover, MapTarget pinned, int follow)
        {
            // Following wins over hover and pin, even when the followed train is also hovered.
            if (t.Id == follow) return 2;
            if (hover != null && hover.Kind == MapKind.Car && hover.Train == t.Id) return 1;
            if (pinned != null && pinned.Kind == MapKind.Car
                && Model.Cars.TryGetValue(pinned.Index, out var pc) && pc.Train == t.Id) return 1;
            return 0;
        }

        private void DrawTrainNames(MapView v, MapTarget hover, MapTarget pinned, int follow)
        {
            if (Model.Trains.Count == 0 || !Layers.names) return;
            // A copy, so the train labels claim ground on their own list, which then replaces
            // _frameLabels.
            var taken = new List<MapRect>(_frameLabels);
            var riders = RidersByTrain();
            // OrderByDescending is stable, so trains of equal rank keep Model.Trains order, and
            // the followed train claims space first.
            foreach (var t in Model.Trains.OrderByDescending(t => Rank(t, hover, pinned, follow)))
            {
                var lead = Model.LeadOf(t);
                if (lead == null) continue;
                var x = v.SX(lead.Fx);
                var y = v.SY(lead.Fz);
                // Trains whose lead point lies more than 60 px beyond the sides, or 30 px beyond
                // the top or bottom, are not named.
                if (x < -60 || y < -30 || x > v.W + 60 || y > v.H + 30) continue;
                var dx = x - v.SX(lead.Rx);
                var dy = y - v.SY(lead.Rz);
                var len = (float) Math.Sqrt(dx * dx + dy * dy);
                if (len < 0.001f) len = 1;
                // The normal to the lead car, turned to the upper side of the
                // screen.
                var ox = -dy / len;
                var oy = dx / len;
                if (oy > 0) { ox = -ox; oy = -oy; }
                riders.TryGetValue(t.Id, out var crew);
                // Rider names follow the train's name after " · ", joined by commas.
                var name = crew != null ? t.Name + " · " + string.Join(", ", crew) : t.Name;
                // Distance from the lead point, at least 14 px; at Scale 1 it is max(14, 15.1) =
                // 15.1.
                var gap = Math.Max(14, 3.1f * (float) v.Scale + 12);
                var w = Measure(name, 13.5f, 700, false) + 8;
                // Three tries: along the flipped normal, on the opposite side, and ahead along the
                // lead car's direction. The last is pushed a further half the label width, so the
                // label clears the point.
                var candidates = new[]
                {
                    (x + ox * gap, y + oy * gap),
                    (x - ox * gap, y - oy * gap),
                    (x + dx / len * (gap + w / 2), y + dy / len * (gap + w / 2)),
                };
                // A ranked or crewed train is named even where nothing fits.
                var wanted = Rank(t, hover, pinned, follow) > 0 || crew != null;
                (float, float)? at = null;
                foreach (var c in candidates)
                {
                    // Boxes are 18 px tall and centred on the candidate, the same box claimed
                    // below.
                    if (taken.Any(r => r.Hits(c.Item1 - w / 2, c.Item2 - 9, w, 18)))
                        continue;
                    at = c;
                    break;
                }
                // A forced placement still claims its box, so later labels avoid it.
                if (at == null && wanted) at = candidates[0];
                if (at == null) continue;
                taken.Add(new MapRect(at.Value.Item1 - w / 2, at.Value.Item2 - 9, w, 18));
                Moving.Label(Text(name, at.Value.Item1, at.Value.Item2, 13.5f,
                    t.Id == follow ? MapColor.Amber : MapColor.Moon, 700, true,
                    outline: MapColor.Night, outlineWidth: 2));
            }
            _frameLabels = taken;
        }

        private void DrawChrome(MapView v, MapChromeState chrome, double nowMs)
        {
            // Four round buttons, with boxes from MapChrome.Button. Button 3 shows an open state
            // while LayersOpen is set, and open takes precedence over hover.
            for (var i = 0; i < 4; i++)
            {
                var b = MapChrome.Button(i);
                var cx = b.X + b.W / 2;
                var cy = b.Y + b.H / 2;
                var open = i == 3 && chrome.LayersOpen;
                var hot = chrome.Hover == i;
                uint fill = 0;
                var ring = MapColor.LineStrong;
                var ink = MapColor.Moon;
                if (open)
                {
                    fill = MapColor.Rgba(0xff, 0xc3, 0x5c, 0.14f);
                    ring = MapColor.Rgba(0xff, 0xc3, 0x5c, 0.7f);
                    ink = MapColor.Amber;
                }
                else if (hot)
                {
                    fill = MapColor.Rgba(0xf0, 0x28, 0x7f, 0.12f);
                    ring = MapColor.Rgba(0xf0, 0x28, 0x7f, 0.65f);
                }
                // A base disc in RoundFill, an optional tint over it, a one-pixel ring half a
                // pixel inside the edge, then the icon.
                Moving.Batch(true);
                Moving.Disc(cx, cy, b.W / 2, RoundFill);
                if (fill != 0)
                {
                    Moving.Batch(true);
                    Moving.Disc(cx, cy, b.W / 2, fill);
                }
                Moving.Batch(true);
                Moving.Ring(cx, cy, b.W / 2 - 0.5f, 1, ring);
                Moving.Batch(false);
                Icon(i, cx, cy, ink);
            }

            var search = MapChrome.Search(v);
            var edge = chrome.SearchFocused ? MapColor.Rgba(0xf0, 0x28, 0x7f, 0.8f)
                : chrome.SearchHover ? MapColor.Rgba(0xf0, 0x28, 0x7f, 0.5f) : MapColor.LineStrong;
            Moving.Batch(true);
            Moving.RoundRect(search.X, search.Y, search.W, search.H, search.H / 2, MapColor.Rgba(0x11, 0x0a, 0x28, 0.9f));
            Outline(search.X, search.Y, search.W, search.H, search.H / 2, edge);
            // The magnifying glass.
            var gx = search.X + 15;
            var gy = search.Y + 12;
            const float k = 0.9f;
            // The glass is drawn on the icon grid scaled by k: a ring centred 7.65 px in on both
            // axes, with a handle from 11.7 to 15.3 px along the diagonal.
            Moving.Ring(gx + 8.5f * k, gy + 8.5f * k, 5.5f * k, 2 * k, MapColor.Dim);
            _pts.Clear();
            _pts.Add(gx + 13 * k);
            _pts.Add(gy + 13 * k);
            _pts.Add(gx + 17 * k);
            _pts.Add(gy + 17 * k);
            Moving.Stroke(_pts, 2 * k, MapColor.Dim, true, null);
            // The placeholder shows only while the search text is empty.
            if (string.IsNullOrEmpty(chrome.SearchText))
                Moving.Label(Text("Find a train, car or station", search.X + 42, search.Y + search.H / 2, 15,
                    MapColor.Dim, 500, false));

            if (!string.IsNullOrEmpty(chrome.Following))
            {
                var text = "Following " + chrome.Following;
                var tw = Measure(text, 15, 600, false);
                // Pill width: 35 px for the dot and gap, then the text, then 18 px of padding.
                var w = 35 + tw + 18;
                var x = v.W / 2 - w / 2;
                // Centred on v.W. If the pill would start left of the search box's right edge plus
                // 8 px, it moves just below the search box instead of sitting at y 16.
                var y = x < search.X + search.W + 8 ? search.Y + search.H + 10 : 16f;
                Moving.Batch(true);
                Moving.RoundRect(x, y, w, 42, 21, MapColor.Rgba(0x0c, 0x07, 0x1e, 0.8f));
                Outline(x, y, w, 42, 21, MapColor.Rgba(0xff, 0xc3, 0x5c, 0.34f));
                // The dot sits 19 px in from the pill's left and is vertically centred, with two
                // faint halos; the text starts 35 px in.
                var dotX = x + 14 + 5;
                var dotY = y + 21;
                Moving.Batch(true);
                Moving.Disc(dotX, dotY, 15, MapColor.Rgba(0xff, 0xc3, 0x5c, 0.12f));
                Moving.Batch(true);
                Moving.Disc(dotX, dotY, 9, MapColor.Rgba(0xff, 0xc3, 0x5c, 0.16f));
                Moving.Batch(false);
                Moving.Disc(dotX, dotY, 5, MapColor.Amber);
                Moving.Label(Text(text, x + 14 + 10 + 11, dotY, 15, MapColor.Moon, 600, false));
            }
            DrawKeys(v);
            DrawScale(v);
        }

        // A one-pixel rounded-rectangle border.
        private void Outline(float x, float y, float w, float h, float r, uint color)
        {
            _pts.Clear();
            // Nine points per quarter arc at radius r - 0.5, so the one-pixel line stays inside
            // the fill's edge. The corners are taken with the angle rising through all four
            // quarters.
            const int steps = 8;
            for (var corner = 0; corner < 4; corner++)
            {
                var cx = corner == 0 || corner == 3 ? x + w - r : x + r;
                var cy = corner < 2 ? y + h - r : y + r;
                var start = corner * Math.PI / 2;
                for (var i = 0; i <= steps; i++)
                {
                    var a = start + Math.PI / 2 * i / steps;
                    _pts.Add(cx + (float) Math.Cos(a) * (r - 0.5f));
                    _pts.Add(cy + (float) Math.Sin(a) * (r - 0.5f));
                }
            }
            // The first point is appended again, so the path ends where it began.
            _pts.Add(_pts[0]);
            _pts.Add(_pts[1]);
            Moving.Batch(true);
            Moving.Stroke(_pts, 1, color, false, null);
            Moving.Batch(false);
        }

        // The chrome buttons' icons, drawn on a 20-unit grid.
        private void Icon(int which, float cx, float cy, uint color)
        {
            const float k = 0.9f;
            // The grid origin is 9 px before the centre: the grid's middle, 10 units × 0.9 = 9 px,
            // lands on (cx, cy).
            var ox = cx - 9;
            var oy = cy - 9;

            void Line(float width, bool round, float[] p)
            {
                _pts.Clear();
                for (var i = 0; i + 1 < p.Length; i += 2)
                {
                    _pts.Add(ox + p[i] * k);
                    _pts.Add(oy + p[i + 1] * k);
                }
                Moving.Stroke(_pts, width * k, color, round, null);
            }

            switch (which)
            {
                // Shapes by index: 0 a plus, 1 a horizontal bar, 2 four corner brackets, 3 a
                // diamond with two chevrons beneath it.
                case 0:
                    Line(2, true, new[] { 10f, 4f, 10f, 16f });
                    Line(2, true, new[] { 4f, 10f, 16f, 10f });
                    return;
                case 1:
                    Line(2, true, new[] { 4f, 10f, 16f, 10f });
                    return;
                case 2:
                    Line(1.8f, true, new[] { 3f, 7f, 3f, 3f, 7f, 3f });
                    Line(1.8f, true, new[] { 13f, 3f, 17f, 3f, 17f, 7f });
                    Line(1.8f, true, new[] { 17f, 13f, 17f, 17f, 13f, 17f });
                    Line(1.8f, true, new[] { 7f, 17f, 3f, 17f, 3f, 13f });
                    return;
                case 3:
                    Line(1.7f, true, new[] { 10f, 2.8f, 17.4f, 6.6f, 10f, 10.4f, 2.6f, 6.6f, 10f, 2.8f, 17.4f, 6.6f });
                    Line(1.7f, true, new[] { 2.6f, 10.1f, 10f, 13.9f, 17.4f, 10.1f });
                    Line(1.7f, true, new[] { 2.6f, 13.6f, 10f, 17.4f, 17.4f, 13.6f });
                    return;
                default:
                    return;
            }
        }

        private void DrawKeys(MapView v)
        {
            // Each key is a title, a list of coloured entries and an optional trailing unit.
            var keys =
                new List<(string, List<(string, uint)>, string)>();
            if (Layers.track == "speed")
                keys.Add(("Speed limit", new List<(string, uint)>
                {
                    new("10", MapColor.Red), new("20", MapColor.Amber), new("30", MapColor.Cyan),
                    new("40", MapColor.Green), new("45+", MapColor.Moon),
                }, "mph"));
            if (Layers.track == "grade")
                keys.Add(("Grade", new List<(string, uint)>
                {
                    new("level", MapColor.Moon), new("0.5%", MapColor.Green), new("1%", MapColor.Cyan),
                    new("1.5%", MapColor.Amber), new("2%", MapColor.Orange), new("3%+", MapColor.Red),
                }, null));
            if (Layers.cars == "condition")
                keys.Add(("Condition", new List<(string, uint)>
                {
                    new("under 30%", MapColor.Red), new("30 to 60%", MapColor.Amber),
                    new("60% and up", MapColor.Green),
                }, null));
            // Keys stack upward from 50 px above v.H, with the last key lowest. Each is 34 px
            // tall, with 6 px between.
            var top = v.H - 50;
            for (var r = keys.Count - 1; r >= 0; r--)
            {
                var (name, entries, tail) = keys[r];
                var nameW = Measure(name, 12, 600, false);
                // The width sums the pieces in drawing order: 11 px of left padding, the title and
                // 3 px, then for each entry a 5 px gap plus text plus 12 px of chip, then an
                // optional 5 px gap and unit, then 11 px of right padding.
                var w = 11 + nameW + 3;
                foreach (var e in entries) w += 5 + Measure(e.Item1, 12, 750, false) + 12;
                if (tail != null) w += 5 + Measure(tail, 12, 600, false);
                w += 11;
                var y = top - 34;
                Moving.Batch(true);
                Moving.RoundRect(16, y, w, 34, 12, MapColor.Rgba(0x11, 0x0a, 0x28, 0.82f));
                Outline(16, y, w, 34, 12, MapColor.LineStrong);
                var mid = y + 17;
                var x = 27f;
                _later.Add(Text(name, x, mid, 12, MapColor.Haze, 600, false));
                x += nameW + 3;
                foreach (var (text, col) in entries)
                {
                    x += 5;
                    var tw = Measure(text, 12, 750, false) + 12;
                    Moving.RoundRect(x, mid - 9, tw, 18, 6, col);
                    _later.Add(Text(text, x + tw / 2, mid, 12, MapColor.Ink, 750, true));
                    x += tw;
                }
                if (tail != null)
                    _later.Add(Text(tail, x + 5, mid, 12, MapColor.Haze, 600, false));
                Flush(Moving);
                top = y - 6;
            }
        }

        private void DrawScale(MapView v)
        {
            // Keeps the last, largest step whose bar is at most 130 px, falling back to the first
            // step if even that is longer. At Scale 0.5, 500 ft gives 76.2 px and 1,000 ft gives
            // 152.4, so the bar reads 500 ft and is 76 px long.
            var step = ScaleSteps[0];
            foreach (var s in ScaleSteps)
                if (s.Item1 * v.Scale <= 130) step = s;
            var w = (float) Math.Round(step.Item1 * v.Scale);
            var y = v.H - 16;
            var label = y - 6.25f;
            // Tick tops sit 25.5 px above y, the bar 5.5 px below the tick tops, and the caption
            // is centred 6.25 px above y.
            var tickTop = y - 12.5f - 6 - 7;
            Moving.Batch(false);
            Moving.Rect(16, tickTop, 1.5f, 7, MapColor.Haze);
            Moving.Rect(16 + w - 1.5f, tickTop, 1.5f, 7, MapColor.Haze);
            Moving.Rect(16, tickTop + 5.5f, w, 1.5f, MapColor.Haze);
            Moving.Label(Text(step.Item2, 16, label, 12.5f, MapColor.Haze, 600, false));
        }

        // Picking.
        private static float Dist(float x0, float y0, float x1, float y1) =>
            (float) Math.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0));

        private static float DistanceToLine(float px, float py, float x0, float y0, float x1, float y1)
        {
            var dx = x1 - x0;
            var dy = y1 - y0;
            var l2 = dx * dx + dy * dy;
            // The point is projected onto the segment, clamped to 0 to 1, so beyond either end the
            // nearer end is measured. A zero-length segment measures to its first point.
            var t = l2 > 0 ? (float) Clamp(((px - x0) * dx + (py - y0) * dy) / l2, 0, 1) : 0;
            return Dist(px, py, x0 + t * dx, y0 + t * dy);
        }

        public MapCar HitCar(MapView v, float px, float py, float radius)
        {
            MapCar best = null;
            // Only cars strictly closer than radius count, and the nearest wins.
            var bestD = radius;
            // Goes through ScreenCars, so it refills _visible and applies the same culling as
            // drawing.
            foreach (var sc in ScreenCars(v))
            {
                var d = DistanceToLine(px, py, sc.Fx, sc.Fy, sc.Rx, sc.Ry);
                if (d >= bestD) continue;
                bestD = d;
                best = sc.Car;
            }
            return best;
        }

        public bool PlacesShown(MapView v) =>
            Layers.industries && Model.Track != null && Model.Track.Places.Count > 0
            && v.Scale >= PlaceLabelScale;

        // What is under the cursor, tried in order: cars, players, waypoints,
        // signals, switches, stations, signs, places, slow runs; within each
        // kind the nearest wins.
        public MapTarget Pick(MapView v, float px, float py)
        {
            if (Model.Track == null) return null;
            // Each kind returns as soon as it finds a hit, so a car within 10 px beats a nearer
            // player. Pick radii in pixels: cars 10, players and waypoints 11, signals, switches
            // and places 9, stations 12, signs 10, slow runs 7.
            var car = HitCar(v, px, py, 10);
            if (car != null) return new MapTarget { Kind = MapKind.Car, Index = car.Id, Train = car.Train, X = px, Y = py };
            if (PlayersShown())
            {
                string who = null;
                var bestP = 11f;
                foreach (var p in Model.Players)
                {
                    var d = Dist(v.SX(p.X), v.SY(p.Z), px, py);
                    if (d >= bestP) continue;
                    bestP = d;
                    who = p.Name;
                }
                if (who != null) return new MapTarget { Kind = MapKind.Player, Name = who, X = px, Y = py };
            }
            // Waypoints are tested whether or not they lie inside the view.
            var waypoints = WaypointTrains().ToList();
            var bestT = 11f;
            int train = int.MinValue;
            foreach (var t in waypoints)
            {
                var bx = v.SX(t.Waypoint[0]);
                var by = v.SY(t.Waypoint[1]);
                // The flag as well as the mark on the track.
                var d = Math.Min(Dist(bx, by, px, py), Dist(bx + 6, by - 14, px, py));
                if (d >= bestT) continue;
                bestT = d;
                train = t.Id;
            }
            if (train != int.MinValue) return new MapTarget { Kind = MapKind.Waypoint, Index = train, X = px, Y = py };
            if (SignalsShown(v))
            {
                var si = -1;
                var bestS = 9f;
                ViewBox(v, 20, out var sx0, out var sx1, out var sz0, out var sz1);
                for (var i = 0; i < Model.Track.Signals.Count; i++)
                {
                    var sg = Model.Track.Signals[i];
                    if (sg == null || !InBox(sx0, sx1, sz0, sz1, sg.X, sg.Z)) continue;
                    // SignalPoint gives the offset position the signal is drawn at, not its own
                    // point.
                    SignalPoint(v, sg, out var x, out var y);
                    var d = Dist(x, y, px, py);
                    if (d >= bestS) continue;
                    bestS = d;
                    si = i;
                }
                if (si >= 0) return new MapTarget { Kind = MapKind.Signal, Index = si, X = px, Y = py };
            }
            var sw = -1;
            var bestW = 9f;
            // The same set of switches DrawSwitches draws.
            foreach (var i in VisibleSwitches(v))
            {
                var p = Model.Track.Switches[i];
                var d = Dist(v.SX(p.X), v.SY(p.Z), px, py);
                if (d >= bestW) continue;
                bestW = d;
                sw = i;
            }
            if (sw >= 0) return new MapTarget { Kind = MapKind.Switch, Index = sw, X = px, Y = py };
            if (StationsShown(v))
            {
                var st = -1;
                var bestSt = 12f;
                for (var i = 0; i < Model.Stations.Count; i++)
                {
                    var p = Model.Stations[i];
                    var bx = v.SX(p.X);
                    var by = v.SY(p.Z);
                    // A station counts by its point or, when it has a badge, by the badge 15 px
                    // above, whichever is nearer.
                    var d = Math.Min(Dist(bx, by, px, py), p.Total > 0 ? Dist(bx, by - 15, px, py) : float.MaxValue);
                    if (d >= bestSt) continue;
                    bestSt = d;
                    st = i;
                }
                if (st >= 0) return new MapTarget { Kind = MapKind.Station, Index = st, X = px, Y = py };
            }
            if (SignsShown(v))
            {
                var gi = -1;
                var bestG = 10f;
                ViewBox(v, 30, out var gx0, out var gx1, out var gz0, out var gz1);
                for (var i = 0; i < Model.Signs.Count; i++)
                {
                    var p = Model.Signs[i];
                    if (!InBox(gx0, gx1, gz0, gz1, p.X, p.Z)) continue;
                    var d = Dist(v.SX(p.X), v.SY(p.Z), px, py);
                    if (d >= bestG) continue;
                    bestG = d;
                    gi = i;
                }
                if (gi >= 0) return new MapTarget { Kind = MapKind.Sign, Index = gi, X = px, Y = py };
            }
            if (PlacesShown(v))
            {
                var pl = -1;
                var bestP2 = 9f;
                ViewBox(v, 20, out var x0, out var x1, out var z0, out var z1);
                for (var i = 0; i < Model.Track.Places.Count; i++)
                {
                    var p = Model.Track.Places[i];
                    // Station places are skipped here; stations are picked through Model.Stations
                    // above.
                    if (p.Kind != (int) PlaceKind.Station && InBox(x0, x1, z0, z1, p.X, p.Z))
                    {
                        var d = Dist(v.SX(p.X), v.SY(p.Z), px, py);
                        if (d >= bestP2) continue;
                        bestP2 = d;
                        pl = i;
                    }
                }
                if (pl >= 0) return new MapTarget { Kind = MapKind.Place, Index = pl, X = px, Y = py };
            }
            if (Layers.restrictions && Model.SlowRuns.Count > 0)
            {
                var run = -1;
                var bestR = 7f;
                // Each step of a run, followed along its curve in twelve pieces.
                for (var i = 0; i < Model.SlowRuns.Count; i++)
                {
                    foreach (var seg in Model.SlowRuns[i].Run)
                    {
                        float prevX = 0;
                        float prevY = 0;
                        // Thirteen samples at k/12 give twelve straight pieces per segment, and
                        // the distance to each piece is measured.
                        for (var k = 0; k <= 12; k++)
                        {
                            var t = MapModel.BezierAt(seg.Segment, k / 12.0);
                            float x = v.SX(t[0]);
                            float y = v.SY(t[1]);
                            if (k > 0)
                            {
                                var d = DistanceToLine(px, py, prevX, prevY, x, y);
                                if (d < bestR)
                                {
                                    bestR = d;
                                    run = i;
                                }
                            }
                            prevX = x;
                            prevY = y;
                        }
                    }
                }
                if (run >= 0) return new MapTarget { Kind = MapKind.Slow, Index = run, X = px, Y = py };
            }
            return null;
        }

        // Whether a saved target is still there to be followed to.
        public bool Gone(MapView v, MapTarget t)
        {
            // A null target is never reported as gone.
            if (t == null) return false;
            switch (t.Kind)
            {
                case MapKind.Car:
                    // Cars must still be in Model.Cars. Switches, signals, stations and places are
                    // checked only against their layer and scale tests, not their index.
                    return !Model.Cars.ContainsKey(t.Index);
                case MapKind.Switch:
                    return !SwitchesShown(v);
                case MapKind.Signal:
                    return !SignalsShown(v);
                case MapKind.Station:
                    return !StationsShown(v);
                case MapKind.Player:
                    return !PlayersShown() || Model.Players.All(p => p.Name != t.Name);
                case MapKind.Waypoint:
                    return !Layers.waypoints || !Model.TrainById.TryGetValue(t.Index, out var tw) || tw.Waypoint == null;
                case MapKind.Place:
                    return !PlacesShown(v);
                case MapKind.Sign:
                    // Signs and slow runs also check the index against the current list length.
                    return !SignsShown(v) || t.Index >= Model.Signs.Count;
                case MapKind.Slow:
                    return !Layers.restrictions || t.Index >= Model.SlowRuns.Count;
                default:
                    return false;
            }
        }

        // Where a target is right now, for a callout to point at.
        public bool TargetPoint(MapView v, MapTarget target, out float x, out float y)
        {
            // x and y are zeroed first, so a false return leaves (0, 0).
            x = y = 0;
            if (target == null || Model.Track == null) return false;
            switch (target.Kind)
            {
                case MapKind.Car:
                    if (!Model.Cars.TryGetValue(target.Index, out var c)) return false;
                    // A car is located at the midpoint of its two ends, the same point its problem
                    // ring uses.
                    x = v.SX((c.Fx + c.Rx) / 2);
                    y = v.SY((c.Fz + c.Rz) / 2);
                    return true;
                case MapKind.Switch:
                    if (target.Index < 0 || target.Index >= Model.Track.Switches.Count
                        || Model.Track.Switches[target.Index] == null) return false;
                    x = v.SX(Model.Track.Switches[target.Index].X);
                    y = v.SY(Model.Track.Switches[target.Index].Z);
                    return true;
                case MapKind.Signal:
                    if (target.Index < 0 || target.Index >= Model.Track.Signals.Count
                        || Model.Track.Signals[target.Index] == null) return false;
                    // Signals resolve to their drawn, offset position through SignalPoint.
                    SignalPoint(v, Model.Track.Signals[target.Index], out x, out y);
                    return true;
                case MapKind.Station:
                    if (target.Index < 0 || target.Index >= Model.Stations.Count) return false;
                    x = v.SX(Model.Stations[target.Index].X);
                    y = v.SY(Model.Stations[target.Index].Z);
                    return true;
                case MapKind.Player:
                    // The first player with that name; players are identified by name throughout.
                    var p = Model.Players.FirstOrDefault(q => q.Name == target.Name);
                    if (p == null) return false;
                    x = v.SX(p.X);
                    y = v.SY(p.Z);
                    return true;
                case MapKind.Waypoint:
                    if (!Model.TrainById.TryGetValue(target.Index, out var t) || t.Waypoint == null) return false;
                    x = v.SX(t.Waypoint[0]);
                    y = v.SY(t.Waypoint[1]);
                    return true;
                case MapKind.Place:
                    if (target.Index < 0 || target.Index >= Model.Track.Places.Count) return false;
                    x = v.SX(Model.Track.Places[target.Index].X);
                    y = v.SY(Model.Track.Places[target.Index].Z);
                    return true;
                case MapKind.Sign:
                    if (target.Index < 0 || target.Index >= Model.Signs.Count) return false;
                    x = v.SX(Model.Signs[target.Index].X);
                    y = v.SY(Model.Signs[target.Index].Z);
                    return true;
                case MapKind.Slow:
                    if (target.Index < 0 || target.Index >= Model.SlowRuns.Count) return false;
                    x = v.SX(Model.SlowRuns[target.Index].X);
                    y = v.SY(Model.SlowRuns[target.Index].Z);
                    return true;
                default:
                    return false;
            }
        }
    }
}
