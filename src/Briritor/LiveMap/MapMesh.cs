/*
 * Collects colored 2D triangles into growable parallel vertex arrays and an index array, and
 * records the draw order as batches that point either at index ranges or at text labels. The
 * public shape methods (rectangles, discs, rings, glows, rounded boxes, strokes) check color and
 * size, reserve capacity with Room, append vertices with V and append triangles with T. T always
 * extends the last shape batch, so shapes and labels stay in their call order. Stroke splits
 * dashed polylines and passes each piece to Line, which builds the stroke geometry. Bezier
 * flattens cubic curves into point lists for Stroke, and MapColor packs and unpacks the ABGR
 * colors.
 */
using System;
using System.Collections.Generic;

namespace Briritor.LiveMap
{
    internal sealed class MapMesh
    {
        public float[] X = new float[4096];
        public float[] Y = new float[4096];
        public uint[] C = new uint[4096]; // ABGR
        public int[] I = new int[8192];
        public int Vertices, Indices;
        public readonly List<MapBatch> Batches = new List<MapBatch>();
        public readonly List<MapLabel> Labels = new List<MapLabel>();
        /// <summary>
        /// Two separate scratch lists are needed: Stroke collects dash pieces in _on while Line
        /// rebuilds its point list in _clean, so Line can run mid-dash without wiping the piece it
        /// is reading.
        /// </summary>
        private readonly List<float> _on = new List<float>(64);
        private readonly List<float> _clean = new List<float>(64);

        public void Clear()
        {
            // Only the counters reset; the arrays keep their grown capacity for the next frame.
            Vertices = Indices = 0;
            Batches.Clear();
            Labels.Clear();
        }

        /// <summary>
        /// Starts a shape batch only when needed. An empty trailing shape batch is reused and just
        /// retagged. A non-empty shape batch is extended when both it and the request are
        /// overlap-allowed. Otherwise a new batch starts at the current index count.
        /// </summary>
        public void Batch(bool noOverlap)
        {
            MapBatch last = Batches.Count > 0 ? Batches[Batches.Count - 1] : null;
            if (last != null && !last.Text && last.Count == 0)
            {
                last.NoOverlap = noOverlap;
                return;
            }

            if (last != null && !last.Text && !noOverlap && !last.NoOverlap)
                return;

            Batches.Add(new MapBatch { Start = Indices, NoOverlap = noOverlap });
        }

        /// <summary>
        /// Null labels and labels with empty text are dropped. An empty trailing shape batch is
        /// removed first so it does not sit between two text runs, and consecutive labels share one
        /// text batch.
        /// </summary>
        public void Label(MapLabel label)
        {
            if (label == null || string.IsNullOrEmpty(label.Text))
                return;

            MapBatch last = Batches.Count > 0 ? Batches[Batches.Count - 1] : null;
            if (last != null && !last.Text && last.Count == 0)
            {
                Batches.RemoveAt(Batches.Count - 1);
                last = Batches.Count > 0 ? Batches[Batches.Count - 1] : null;
            }

            if (last == null || !last.Text)
            {
                // For text batches Start and Count count labels in Labels, not entries in I.
                last = new MapBatch { Start = Labels.Count, Text = true };
                Batches.Add(last);
            }

            Labels.Add(label);
            last.Count++;
        }

        /// <summary>
        /// Returns the batch that the next triangle belongs to, opening a new shape batch when the
        /// list is empty or ends in a text batch.
        /// </summary>
        private MapBatch ShapeBatch()
        {
            MapBatch last = Batches.Count > 0 ? Batches[Batches.Count - 1] : null;
            if (last == null || last.Text)
            {
                last = new MapBatch { Start = Indices };
                Batches.Add(last);
            }

            return last;
        }

        private void Room(int vertices, int indices)
        {
            // Capacity doubles, or grows to the exact need if that is larger. For example, with
            // 4096 slots, 4090 used and 10 requested, the new size is max(8192, 4100) = 8192.
            if (Vertices + vertices > X.Length)
            {
                int size = Math.Max(X.Length * 2, Vertices + vertices);
                Array.Resize(ref X, size);
                Array.Resize(ref Y, size);
                Array.Resize(ref C, size);
            }

            if (Indices + indices > I.Length)
                Array.Resize(ref I, Math.Max(I.Length * 2, Indices + indices));
        }

        /// <summary>
        /// Appends one vertex without a bounds check; callers must have reserved it through Room.
        /// Returns the new vertex's index.
        /// </summary>
        private int V(float x, float y, uint c)
        {
            X[Vertices] = x;
            Y[Vertices] = y;
            C[Vertices] = c;
            return Vertices++;
        }

        private void T(int a, int b, int c)
        {
            I[Indices++] = a;
            I[Indices++] = b;
            I[Indices++] = c;
            // Each triangle adds three indices to the current shape batch's Count.
            ShapeBatch().Count += 3;
        }

        public void Tri(float x0, float y0, float x1, float y1, float x2, float y2, uint c)
        {
            // The top byte is alpha, so fully transparent shapes add nothing.
            if ((c >> 24) == 0)
                return;

            Room(3, 3);
            int a = V(x0, y0, c), b = V(x1, y1, c), d = V(x2, y2, c);
            T(a, b, d);
        }

        public void Quad(float x0, float y0, float x1, float y1, float x2, float y2, float x3, float y3, uint c)
        {
            if ((c >> 24) == 0)
                return;

            Room(4, 6);
            int a = V(x0, y0, c), b = V(x1, y1, c), d = V(x2, y2, c), e = V(x3, y3, c);
            T(a, b, d);
            T(a, d, e);
        }

        public void Rect(float x, float y, float w, float h, uint c)
        {
            Quad(x, y, x + w, y, x + w, y + h, x, y + h, c);
        }

        public void Gradient(float x, float y, float w, float h, uint top, uint bottom)
        {
            // Skipped only when both colors are fully transparent, because one visible end still
            // shows through the interpolation.
            if ((top | bottom) >> 24 == 0)
                return;

            Room(4, 6);
            // The top two vertices take the top color and the bottom two the bottom color, so the
            // color blends vertically.
            int a = V(x, y, top), b = V(x + w, y, top), c = V(x + w, y + h, bottom), d = V(x, y + h, bottom);
            T(a, b, c);
            T(a, c, d);
        }

        /// <summary>
        /// Circle tessellation grows with radius and is clamped to 8..48 sides. For r = 1 it gives
        /// ceil(1.6) + 6 = 8; for r = 10 it gives 16 + 6 = 22; for r = 30 it gives 54, clamped to
        /// 48.
        /// </summary>
        private static int Sides(float r)
        {
            return Math.Max(8, Math.Min(48, (int)Math.Ceiling(r * 1.6f) + 6));
        }

        public void Disc(float cx, float cy, float r, uint c)
        {
            if (r <= 0.05f || (c >> 24) == 0)
                return;

            // A triangle fan from a center vertex uses s + 1 vertices and 3s indices. The modulo
            // closes the last wedge back to the first rim vertex.
            int s = Sides(r);
            Room(s + 1, s * 3);
            int center = V(cx, cy, c);
            int start = Vertices;
            for (int i = 0; i < s; i++)
            {
                double a = i * Math.PI * 2 / s;
                V(cx + (float)Math.Cos(a) * r, cy + (float)Math.Sin(a) * r, c);
            }

            for (int i = 0; i < s; i++)
                T(center, start + i, start + (i + 1) % s);
        }

        /// <summary>
        /// The center keeps the full color and the 64 rim vertices keep the same RGB with zero
        /// alpha, so the fan fades out toward an elliptical edge. The clear factor scales both
        /// radii.
        /// </summary>
        public void Glow(float cx, float cy, float rx, float ry, uint c, float clear = 1)
        {
            if ((c >> 24) == 0 || rx <= 0 || ry <= 0)
                return;

            Room(65, 192);
            int center = V(cx, cy, c), start = Vertices;
            uint outer = c & 0x00ffffff;
            for (int i = 0; i < 64; i++)
            {
                double a = i * Math.PI * 2 / 64;
                V(cx + (float)Math.Cos(a) * rx * clear, cy + (float)Math.Sin(a) * ry * clear, outer);
            }

            for (int i = 0; i < 64; i++)
                T(center, start + i, start + (i + 1) % 64);
        }

        public void Ring(float cx, float cy, float r, float width, uint c)
        {
            if (width <= 0 || (c >> 24) == 0)
                return;

            // The inner radius is clamped at 0, so a ring wider than its diameter becomes a filled
            // disc.
            float inner = Math.Max(0, r - width / 2), outer = r + width / 2;
            int s = Sides(outer);
            Room(s * 2, s * 6);
            // Inner and outer vertices alternate, so inner i is start + 2i and outer i is start +
            // 2i + 1; each side is a quad of two triangles.
            int start = Vertices;
            for (int i = 0; i < s; i++)
            {
                double a = i * Math.PI * 2 / s;
                float cos = (float)Math.Cos(a), sin = (float)Math.Sin(a);
                V(cx + cos * inner, cy + sin * inner, c);
                V(cx + cos * outer, cy + sin * outer, c);
            }

            for (int i = 0; i < s; i++)
            {
                int n = (i + 1) % s;
                T(start + i * 2, start + i * 2 + 1, start + n * 2 + 1);
                T(start + i * 2, start + n * 2 + 1, start + n * 2);
            }
        }

        public void Segment(float x0, float y0, float x1, float y1, float width, uint c)
        {
            // Zero-length segments are skipped because their direction cannot be normalized.
            float dx = x1 - x0, dy = y1 - y0, len = (float)Math.Sqrt(dx * dx + dy * dy);
            if (len < 1e-4f)
                return;

            // The perpendicular (-dy, dx) is scaled to half the width, so the quad is centered on
            // the segment.
            float nx = -dy / len * width / 2, ny = dx / len * width / 2;
            Quad(x0 + nx, y0 + ny, x1 + nx, y1 + ny, x1 - nx, y1 - ny, x0 - nx, y0 - ny, c);
        }

        /// <summary>
        /// The points list holds x, y pairs. dash holds alternating on and off lengths that repeat.
        /// Without a dash pattern of at least two entries, the whole polyline is one Line.
        /// </summary>
        public void Stroke(List<float> points, float width, uint c, bool round = true, float[] dash = null)
        {
            int n = points.Count / 2;
            if (n < 2 || width <= 0 || (c >> 24) == 0)
                return;

            if (dash == null || dash.Length < 2)
            {
                Line(points, 0, n, width, c, round);
                return;
            }

            List<float> seg = _on;
            seg.Clear();
            int d = 0;
            // left is the length still remaining in the current dash entry. Non-positive entries
            // become 0.01 so the inner loop always moves forward.
            float left = dash[0];
            if (left <= 0)
                left = 0.01f;
            bool on = true;
            seg.Add(points[0]);
            seg.Add(points[1]);
            for (int i = 1; i < n; i++)
            {
                float x0 = points[i * 2 - 2], y0 = points[i * 2 - 1];
                float x1 = points[i * 2], y1 = points[i * 2 + 1];
                float len = (float)Math.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0));
                float t = 0;
                // Example with dash {4, 2} along (0,0)→(10,0): cuts fall at 4 (drawn), then 6
                // (gap). At t = 6 the remaining 4 is not greater than left = 4, so the loop stops
                // with left = 0, and the final on-piece 6..10 is drawn after the loop.
                while (len - t > left)
                {
                    t += left;
                    float f = t / len;
                    float cx = x0 + (x1 - x0) * f, cy = y0 + (y1 - y0) * f;
                    seg.Add(cx);
                    seg.Add(cy);
                    if (on)
                        Line(seg, 0, seg.Count / 2, width, c, round);

                    // The cut point starts the next piece, so dashes and gaps meet with no spacing
                    // in between.
                    seg.Clear();
                    seg.Add(cx);
                    seg.Add(cy);
                    on = !on;
                    d = (d + 1) % dash.Length;
                    left = dash[d];
                    if (left <= 0)
                        left = 0.01f;
                }

                // The unused end of this segment is taken from the current dash, and the pattern
                // carries on into the next segment.
                left -= len - t;
                seg.Add(x1);
                seg.Add(y1);
            }

            if (on && seg.Count >= 4)
                Line(seg, 0, seg.Count / 2, width, c, round);
            else if (on && seg.Count == 2 && round)
                Disc(seg[0], seg[1], width / 2, c);
        }

        // Render consecutive vertices as one width-respecting polyline: bevelling
        // sharp joins preserves the stroke width (no miter spikes) and the end caps
        // coincide with the endpoint discs, so curves meet straight tails cleanly.
        private void Line(List<float> p, int start, int count, float width, uint c, bool round)
        {
            float half = width / 2;
            List<float> pts = _clean;
            pts.Clear();
            // Points closer than 0.001 units to the previous kept point are dropped, so every
            // remaining segment has a usable normal.
            for (int i = start; i < start + count; i++)
            {
                float x = p[i * 2], y = p[i * 2 + 1];
                if (pts.Count >= 2)
                {
                    float dx = x - pts[pts.Count - 2], dy = y - pts[pts.Count - 1];
                    if (dx * dx + dy * dy < 1e-6f)
                        continue;
                }

                pts.Add(x);
                pts.Add(y);
            }

            int n = pts.Count / 2;
            if (n < 2)
            {
                if (round && n == 1)
                    Disc(pts[0], pts[1], half, c);
                return;
            }

            // Reserves room for about two vertex pairs and four triangles per point, plus spare.
            Room(n * 4 + 4, n * 12 + 6);
            float pnx, pny;
            Normal(pts, 0, out pnx, out pny);
            int pl = V(pts[0] + pnx * half, pts[1] + pny * half, c);
            int pr = V(pts[0] - pnx * half, pts[1] - pny * half, c);
            for (int i = 1; i < n; i++)
            {
                float x = pts[i * 2], y = pts[i * 2 + 1];
                if (i == n - 1)
                {
                    // The last point reuses the previous segment's normal and closes the final
                    // quad pl, end, endr, pr.
                    int end = V(x + pnx * half, y + pny * half, c), endr = V(x - pnx * half, y - pny * half, c);
                    T(pl, end, endr);
                    T(pl, endr, pr);
                    break;
                }

                float nx, ny;
                Normal(pts, i, out nx, out ny);
                // The turn is gentle when cos > 0.6, which is a turn of under about 53 degrees.
                float bend = pnx * nx + pny * ny; // cos of the turn angle at this joint
                if (bend > 0.6f)
                {
                    // gentle corner of a drawn curve: a single in-polygon miter keeps
                    // the stroke a clean, constant width without a bevel seam
                    float mx = pnx + nx, my = pny + ny;
                    float ml = (float)Math.Sqrt(mx * mx + my * my);
                    mx /= ml;
                    my /= ml;
                    // Dividing by the cosine of the half turn angle keeps the stroke's width
                    // constant at the joint. The 0.5 floor limits the miter to twice the half
                    // width.
                    float scale = half / Math.Max(0.5f, mx * nx + my * ny);
                    int l = V(x + mx * scale, y + my * scale, c), r = V(x - mx * scale, y - my * scale, c);
                    T(pl, l, r);
                    T(pl, r, pr);
                    pl = l;
                    pr = r;
                }
                else
                {
                    // sharp turn: close away-gap triangles on the outside, smooth a
                    // bevel disc over the in-pocket seam on the thicker highlight
                    int l = V(x + pnx * half, y + pny * half, c), r = V(x - pnx * half, y - pny * half, c);
                    T(pl, l, r);
                    T(pl, r, pr);
                    if (width > 1.6f)
                        Disc(x, y, half, c);

                    // The Disc above uses vertices from the reserve made for the whole line, so
                    // the reserve is renewed before more vertices are added.
                    Room(n * 4 + 4, n * 12 + 6);
                    // A new vertex pair along the next segment's normal starts the following quad,
                    // and this gap at the outer corner is what the disc covers.
                    pl = V(x + nx * half, y + ny * half, c);
                    pr = V(x - nx * half, y - ny * half, c);
                }

                pnx = nx;
                pny = ny;
            }

            // The end discs are centered on the first and last points with the stroke's radius, so
            // they match the butt ends; thin lines skip them.
            if (round && width > 1.2f)
            {
                Disc(pts[0], pts[1], half, c);
                Disc(pts[(n - 1) * 2], pts[(n - 1) * 2 + 1], half, c);
            }
        }

        /// <summary>
        /// Returns the unit left-hand normal (-dy, dx) of the segment from point i to point i + 1,
        /// or (0, 1) when the segment has no length.
        /// </summary>
        private static void Normal(List<float> pts, int i, out float nx, out float ny)
        {
            float dx = pts[i * 2 + 2] - pts[i * 2], dy = pts[i * 2 + 3] - pts[i * 2 + 1];
            float lenV = (float)Math.Sqrt(dx * dx + dy * dy);
            if (lenV < 1e-6f)
            {
                nx = 0;
                ny = 1;
                return;
            }

            nx = -dy / lenV;
            ny = dx / lenV;
        }

        public void RoundRect(float x, float y, float w, float h, float r, uint c)
        {
            // The center and the axis (1, 0) make length run along x and width along y.
            RoundRectAt(x + w / 2, y + h / 2, 1, 0, w, h, r, c);
        }

        // rounded rectangle lying along a unit axis: long along u, short across
        // v; a u=1,v=0 shape is axis aligned regardless of w/h
        public void RoundRectAt(float cx, float cy, float ux, float uy, float length, float width, float r, uint c)
        {
            if (length <= 0 || width <= 0 || (c >> 24) == 0)
                return;

            // The radius is clamped to half the shorter side. Below 0.35 the corners would not
            // show, so a plain rotated quad is drawn.
            r = Math.Max(0, Math.Min(r, Math.Min(length, width) / 2));
            float hl = length / 2, hw = width / 2;
            if (r < 0.35f)
            {
                Quad(
                    cx + ux * hl - uy * hw, cy + uy * hl + ux * hw,
                    cx - ux * hl - uy * hw, cy - uy * hl + ux * hw,
                    cx - ux * hl + uy * hw, cy - uy * hl - ux * hw,
                    cx + ux * hl + uy * hw, cy + uy * hl - ux * hw, c);
                return;
            }

            // quarter arcs at each corner
            int q = Math.Max(2, Sides(r) / 4);
            // Example: r = 5 gives Sides = 14 and q = 3, so each corner arc has 4 vertices, for 16
            // rim vertices plus the center.
            Room(1 + (q + 1) * 4, (q + 1) * 4 * 3);
            int center = V(cx, cy, c);
            int start = Vertices;
            for (int section = 0; section < 4; section++)
            {
                // The sections go (+u,+v), (−u,+v), (−u,−v), (+u,−v), each sweeping its own
                // quarter of the circle, so the rim runs once around. The straight edges are the
                // fan wedges between the end of one arc and the start of the next.
                int su = section == 0 || section == 3 ? 1 : -1;
                int sv = section < 2 ? 1 : -1;
                float mu = su * (hl - r), mv = sv * (hw - r);
                double a0 = section * Math.PI / 2;
                for (int i = 0; i <= q; i++)
                {
                    double a = a0 + Math.PI / 2 * i / q;
                    float u = mu + (float)Math.Cos(a) * r, v = mv + (float)Math.Sin(a) * r;
                    // Local (u, v) maps to world as u·(ux, uy) + v·(−uy, ux).
                    V(cx + ux * u - uy * v, cy + uy * u + ux * v, c);
                }
            }

            int n = Vertices - start;
            for (int i = 0; i < n; i++)
                T(center, start + i, start + (i + 1) % n);
        }

        public void RoundBox(float x, float y, float w, float h, float r, uint fill, float line, uint stroke)
        {
            if (line > 0 && (stroke >> 24) != 0)
            {
                // the fill sits over the outline middle: along near-parallel edges
                // of a thin filament it changes nothing, and around joints and end
                // caps it paints the full line color where outer and inner corner
                // arcs overlap — so shape edges never show a darker double outline
                RoundRect(x - line / 2, y - line / 2, w + line, h + line, r + line / 2, stroke);
                // The inner box is inset by half a line on each side, so the visible outline is
                // about one line width wide.
                RoundRect(x + line / 2, y + line / 2, w - line, h - line, Math.Max(0, r - line / 2), fill);
                return;
            }

            RoundRect(x, y, w, h, r, fill);
        }

        /// <summary>
        /// Appends a flattened cubic curve from a to b to points. Pass first only for the first
        /// curve, because later curves start at the point already added.
        /// </summary>
        public static void Bezier(List<float> points, float ax, float ay, float p1x, float p1y, float p2x, float p2y, float bx, float by, bool first)
        {
            if (first)
            {
                points.Add(ax);
                points.Add(ay);
            }

            Subdivide(points, ax, ay, p1x, p1y, p2x, p2y, bx, by, 0);
        }

        private static void Subdivide(List<float> points, float ax, float ay, float p1x, float p1y, float p2x, float p2y, float bx, float by, int depth)
        {
            float dx = bx - ax, dy = by - ay;
            // d1 and d2 are each control point's distance from the chord multiplied by the chord
            // length, so the second test means the two distances together are at most 0.25 units.
            float d1 = Math.Abs((p1x - bx) * dy - (p1y - by) * dx);
            float d2 = Math.Abs((p2x - bx) * dy - (p2y - by) * dx);
            float span = dx * dx + dy * dy;
            // Recursion stops at depth 8 (at most 256 pieces), or after depth 2 once the chord is
            // shorter than 1 unit. Only the end point is appended, so the pieces join without
            // duplicate points.
            if (depth >= 8 || (d1 + d2) * (d1 + d2) <= 0.0625f * span || (span < 1 && depth > 2))
            {
                points.Add(bx);
                points.Add(by);
                return;
            }

            // De Casteljau split at t = 0.5: mx, my lies on the curve, and the m points are the
            // control points of the two halves.
            float m1x = (ax + p1x) / 2, m1y = (ay + p1y) / 2;
            float m2x = (p1x + p2x) / 2, m2y = (p1y + p2y) / 2;
            float m3x = (p2x + bx) / 2, m3y = (p2y + by) / 2;
            float m4x = (m1x + m2x) / 2, m4y = (m1y + m2y) / 2;
            float m5x = (m2x + m3x) / 2, m5y = (m2y + m3y) / 2;
            float mx = (m4x + m5x) / 2, my = (m4y + m5y) / 2;
            Subdivide(points, ax, ay, m1x, m1y, m4x, m4y, mx, my, depth + 1);
            Subdivide(points, mx, my, m5x, m5y, m3x, m3y, bx, by, depth + 1);
        }
    }

    internal sealed class MapBatch
    {
        public int Start, Count;
        public bool NoOverlap;
        public bool Text;
    }

    internal sealed class MapLabel
    {
        public string Text;
        public float X, Y, Size;
        public bool Display;
        public bool Center;
        public uint Color;
        public uint Outline;
        public float OutlineWidth;
        public int Weight = 400;
    }

    internal static class MapColor
    {
        /// <summary>
        /// Packs red into the low byte and alpha into the top byte. Components are masked to 8 bits
        /// and alpha is rounded and clamped, so Rgba(255, 0, 0, 0.5) gives 0x800000FF.
        /// </summary>
        public static uint Rgba(int r, int g, int b, float a = 1)
        {
            uint alpha = (uint)Math.Max(0, Math.Min(255, (int)Math.Round(a * 255)));
            return ((uint)(r & 255) | ((uint)(g & 255) << 8) | ((uint)(b & 255) << 16)) | (alpha << 24);
        }

        public static uint Hex(string hex, uint fallback)
        {
            // Accepts only #rrggbb or #rgb. Anything else, including text that is not hex and
            // throws FormatException, returns the fallback.
            if (string.IsNullOrEmpty(hex) || hex[0] != '#')
                return fallback;

            try
            {
                if (hex.Length == 7)
                    return Rgba(Convert.ToInt32(hex.Substring(1, 2), 16), Convert.ToInt32(hex.Substring(3, 2), 16), Convert.ToInt32(hex.Substring(5, 2), 16));

                if (hex.Length == 4)
                    return Rgba(Convert.ToInt32(hex.Substring(1, 1), 16) * 17, Convert.ToInt32(hex.Substring(2, 1), 16) * 17, Convert.ToInt32(hex.Substring(3, 1), 16) * 17);
            }
            catch (FormatException)
            {
            }

            return fallback;
        }

        public static uint Alpha(uint c, float a)
        {
            // Scales the existing alpha rather than replacing it, so alpha 255 with a = 0.5
            // becomes 128 while the RGB stays unchanged.
            uint alpha = (uint)Math.Max(0, Math.Min(255, (int)Math.Round((c >> 24) * a)));
            return (c & 0x00ffffff) | (alpha << 24);
        }

        public static int R(uint c) => (int)(c & 255);
        public static int G(uint c) => (int)((c >> 8) & 255);
        public static int B(uint c) => (int)((c >> 16) & 255);
        public static int A(uint c) => (int)(c >> 24 & 255);

        public static readonly uint Moon = Rgba(0xf6, 0xf1, 0xff);
        public static readonly uint Haze = Rgba(0xb4, 0xa9, 0xd3);
        public static readonly uint Dim = Rgba(0x8a, 0x7f, 0xb0);
        public static readonly uint Night = Rgba(0x14, 0x0c, 0x2e);
        public static readonly uint Night2 = Rgba(0x1d, 0x13, 0x42);
        public static readonly uint Night3 = Rgba(0x2a, 0x1d, 0x58);
        public static readonly uint Ink = Rgba(0x0d, 0x08, 0x22);
        public static readonly uint Pink = Rgba(0xf0, 0x28, 0x7f);
        public static readonly uint Amber = Rgba(0xff, 0xc3, 0x5c);
        public static readonly uint Cyan = Rgba(0x45, 0xd4, 0xf0);
        public static readonly uint Green = Rgba(0x4f, 0xe3, 0xa1);
        public static readonly uint Red = Rgba(0xff, 0x6b, 0x82);
        public static readonly uint Orange = Rgba(0xff, 0x9a, 0x5c);
        public static readonly uint Track = Rgba(0xf6, 0xf1, 0xff);
        public static readonly uint TrackSide = Rgba(0xd9, 0xd1, 0xf2);
        public static readonly uint Shadow = Rgba(0x0d, 0x08, 0x22, 0.75f);
        public static readonly uint Water = Rgba(0x45, 0xd4, 0xf0, 0.34f);
        public static readonly uint Plain = Rgba(0xb4, 0xa9, 0xd3);
        public static readonly uint Tender = Rgba(0xd9, 0x9a, 0x3d);
        public static readonly uint Passenger = Rgba(0x45, 0xd4, 0xf0);
        public static readonly uint Caboose = Rgba(0xff, 0x6b, 0x82);
        public static readonly uint Mow = Rgba(0x4f, 0xe3, 0xa1);
        public static readonly uint LineSoft = Rgba(0xc4, 0xb0, 0xff, 0.14f);
        public static readonly uint LineStrong = Rgba(0xc4, 0xb0, 0xff, 0.28f);
    }
}
