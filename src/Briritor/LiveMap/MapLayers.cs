namespace Briritor.LiveMap
{
    // What the in-game map shows and how it colours the track and the cars, kept in map.json.
    // Newtonsoft reads and writes these fields by name, so renaming one loses it from saved files.
    internal sealed class MapLayers
    {
        public bool switches = true;
        public bool signals = true;
        public bool stations = true;
        public bool industries = true;
        public bool players = true;
        public bool waypoints = true;
        public bool names = true;
        public bool rivers = true;
        public bool restrictions = true;
        public string track = "type";       // "type", "speed" or "grade"
        public string cars = "dest";        // "dest" or "condition"

        // A colouring that is missing or unknown (an old or hand-edited file) goes back to its
        // default.
        public void Fix()
        {
            if (track != "type" && track != "speed" && track != "grade") track = "type";
            if (cars != "dest" && cars != "condition") cars = "dest";
        }

        // Changes whenever any layer does, so the painter knows its still layer is out of date.
        public string Key()
        {
            return (switches ? "1" : "0") + (signals ? "1" : "0") + (stations ? "1" : "0") + (industries ? "1" : "0") +
                   (players ? "1" : "0") + (waypoints ? "1" : "0") + (names ? "1" : "0") + (rivers ? "1" : "0") +
                   (restrictions ? "1" : "0") + "|" + track + "|" + cars;
        }
    }
}
