namespace Briritor.LiveMap
{
    // What the map's own controls show this frame, set by the window and drawn by the painter.
    internal sealed class MapChromeState
    {
        public string Following;            // the followed train's name, or null
        public bool LayersOpen;
        public bool SearchFocused;
        public bool SearchHover;
        public string SearchText;
        public int Hover = -1;              // the round button under the mouse, -1 for none
    }
}
