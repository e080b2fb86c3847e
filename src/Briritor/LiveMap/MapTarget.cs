namespace Briritor.LiveMap
{
    // One thing on the map that the cursor is over or that was clicked: its kind, its index in
    // the model's list (a car's id, a waypoint's train), the player's name, and the screen point
    // it was picked at.
    internal sealed class MapTarget
    {
        public MapKind Kind;
        public int Index;
        public int Train;
        public string Name;
        public float X, Y;

        // The same thing, wherever the cursor was on it. Null is never the same.
        public bool Same(MapTarget other)
        {
            return other != null && other.Kind == Kind && other.Index == Index && other.Name == Name;
        }
    }
}
