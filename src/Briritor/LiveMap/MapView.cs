namespace Briritor.LiveMap
{
    // Where the map looks and how close: the centre (X, Z) in map metres, the scale in screen
    // pixels per metre, and the size of the view in pixels. Screen y runs down while map z runs
    // up, so SY turns the axis over.
    internal sealed class MapView
    {
        public double X, Z;
        public double Scale = 1;
        public float W, H;

        public float SX(double x) => (float)((x - X) * Scale + W / 2);

        public float SY(double z) => (float)(H / 2 - (z - Z) * Scale);

        // The map point under a screen pixel: SX and SY undone.
        public double WX(float px) => X + (px - W / 2) / Scale;

        public double WZ(float py) => Z + (H / 2 - py) / Scale;
    }
}
