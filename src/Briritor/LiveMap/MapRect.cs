namespace Briritor.LiveMap
{
    // A box in map pixels, for the chrome's buttons and the labels' claimed ground.
    internal readonly struct MapRect
    {
        public readonly float X, Y, W, H;

        public MapRect(float x, float y, float w, float h)
        {
            X = x;
            Y = y;
            W = w;
            H = h;
        }

        // The left and top edges are inside, the right and bottom ones outside.
        public bool Contains(float x, float y) => x >= X && x < X + W && y >= Y && y < Y + H;

        // Whether another box overlaps this one. Boxes that only touch don't.
        public bool Hits(float x, float y, float w, float h) => x < X + W && x + w > X && y < Y + H && y + h > Y;
    }
}
