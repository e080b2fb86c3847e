using System;

namespace Briritor.LiveMap
{
    // Where the map's controls sit, in map pixels: the four round buttons in a row at the top
    // left (0 zoom in, 1 zoom out, 2 fit, 3 layers), the search box after them, and the layers
    // menu under the layers button. The painter draws them and the window takes clicks on them,
    // so both ask here.
    internal static class MapChrome
    {
        private const float Edge = 16f;
        private const float Round = 40f;
        private const float Gap = 8f;

        public static MapRect Button(int i) => new MapRect(Edge + i * (Round + Gap), Edge, Round, Round);

        // As wide as the view leaves room for, 360 at most and 120 at least.
        public static MapRect Search(MapView v)
        {
            float x = Edge + 4 * (Round + Gap) + 4;
            float w = Math.Max(120f, Math.Min(360f, v.W - x - Edge));
            return new MapRect(x, Edge, w, Round);
        }

        public static MapRect LayersMenu(MapView v)
        {
            MapRect button = Button(3);
            float w = Math.Max(160f, Math.Min(270f, v.W - button.X - Edge));
            return new MapRect(button.X, button.Y + button.H + Gap, w, Math.Max(0f, v.H - button.Y - button.H - Gap - Edge));
        }
    }
}
