using System.Collections.Generic;

namespace Briritor.LiveMap
{
    // One train as the map sees it.
    internal sealed class MapTrain
    {
        public int Id, Speed, CarCount, Units, Feet, MaxMph;
        public string Name, Mode, To, Crew, Symbol;
        public int[] Grade, Ids;
        public double[] Waypoint;
    }

    // One player as the map sees it.
    internal sealed class MapPlayer
    {
        public string Name;
        public double X, Z;
    }

    // One car as the map sees it.
    internal sealed class MapCarInfo
    {
        public string Name;
        public string Model;
        public string Load;
        public string Destination;
        public string Warning;
        public string BillTo;
        public int WarningCode;
        public bool Arrived;

        /// <summary>
        /// Starts at -1, not 0, so a car whose condition was never set differs from one set to
        /// zero.
        /// </summary>
        public int Condition = -1;
        public int RepairCap = 100;

        /// <summary>
        /// The list itself can't be replaced, only filled; pairs keep insertion order and, unlike a
        /// dictionary, allow a repeated gauge name.
        /// </summary>
        public readonly List<KeyValuePair<string, double>> Gauges = new List<KeyValuePair<string, double>>();
    }

    // One station as the map sees it.
    internal sealed class MapStation
    {
        public string Name;
        public double X, Z;
        public int Total;
        public readonly List<KeyValuePair<string, int>> Going = new List<KeyValuePair<string, int>>();
    }

    // One sign as the map sees it.
    internal sealed class MapSign
    {
        public string Kind, Text;
        /// <summary>
        /// May be null; check HasValue before reading it.
        /// </summary>
        public int? Mph;
        public double X, Z;
    }

    // One segment of run a slow order covers.
    internal sealed class MapStep
    {
        public MapSeg Segment;
        public bool Back;
    }

    // One sign that sits on a slow order.
    internal sealed class MapZone
    {
        public int Mph;
        public double X, Z;
    }

    // One slow order.
    internal sealed class MapSlow
    {
        /// <summary>
        /// Not created here, so it stays null until assigned.
        /// </summary>
        public List<MapStep> Run;
        public int Mph, Posted, Built;
        public int? Condition;
        public double Length;
        public double X, Z;
    }
}
