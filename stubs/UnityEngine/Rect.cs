// Stand-in for Unity's Rect and RectOffset: a plain rectangle (x, y from the top left in GUI
// space) and the four edge widths that GUI styles use for padding, margins and borders.
using System;

namespace UnityEngine
{
    public struct Rect : IEquatable<Rect>
    {
        private float _x, _y, _w, _h;

        public Rect(float x, float y, float width, float height) { _x = x; _y = y; _w = width; _h = height; }

        public static Rect zero => new Rect(0f, 0f, 0f, 0f);

        public float x { get => _x; set => _x = value; }
        public float y { get => _y; set => _y = value; }
        public float width { get => _w; set => _w = value; }
        public float height { get => _h; set => _h = value; }

        public float xMax { get => _x + _w; set => _w = value - _x; }
        public float yMax { get => _y + _h; set => _h = value - _y; }

        public Vector2 position { get => new Vector2(_x, _y); set { _x = value.x; _y = value.y; } }
        public Vector2 center => new Vector2(_x + _w / 2f, _y + _h / 2f);

        // Inclusive of the min edges, exclusive of the max ones.
        public bool Contains(Vector2 point) => point.x >= _x && point.x < xMax && point.y >= _y && point.y < yMax;

        public bool Equals(Rect other) => _x == other._x && _y == other._y && _w == other._w && _h == other._h;
        public override bool Equals(object other) => other is Rect r && Equals(r);
        public override int GetHashCode() => HashCode.Combine(_x, _y, _w, _h);
        public override string ToString() => $"(x:{_x:F2}, y:{_y:F2}, width:{_w:F2}, height:{_h:F2})";
    }

    public class RectOffset
    {
        internal int left { get; set; }
        internal int right { get; set; }
        internal int top { get; set; }
        internal int bottom { get; set; }

        internal RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left; this.right = right; this.top = top; this.bottom = bottom;
        }

        internal int horizontal => left + right;
        internal int vertical => top + bottom;

        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);

        public override string ToString() => $"RectOffset (l:{left} r:{right} t:{top} b:{bottom})";
    }
}
