using System;
using System.Collections.Generic;

namespace Briritor.LiveMap
{
    // One track run, already laid out in the map's coordinates.
    internal sealed class MapSeg
    {
        public double Ax, Az;
        public double P1x, P1z, P2x, P2z;
        public double Bx, Bz;
        public int State, Kind, Flags, Limit, Curve, Index;
        public double? Grade;
        public long KeyA, KeyB;
        public double X0, X1, Z0, Z1;
        public double Length;
    }

    internal sealed class MapSwitch
    {
        public double X, Z;                   // Where the switch is, in map coordinates.
        public bool Ctc;
        public double[] Normal, Reverse;      // The two tracks it points at, as map coordinates.
        public MapSeg NormalTrack, ReverseTrack;
        public double X0, X1, Z0, Z1;
    }

    internal sealed class MapBlock
    {
        public string Id;
        public List<double[]> Lines = new List<double[]>();
        public double X0, X1, Z0, Z1;
    }

    internal sealed class MapSignal
    {
        public string Id, Name;
        public double X, Z;
        public double? Heading;
    }

    internal sealed class MapTown
    {
        public string Name, Color;
        public double X, Z, Radius;
        public bool Open;
    }

    // A named place along the track. Kind is 0 industry, 1 passenger station or 2 interchange.
    internal sealed class MapPlace
    {
        public string Name, Town;
        public double X, Z;
        /// <summary>
        /// Kind 1 places are left out of search while the station list has entries.
        /// </summary>
        public int Kind;
    }

    internal sealed class MapRiver
    {
        public double[] Points;
        public double Width;
        public double X0, X1, Z0, Z1;
    }

    // The whole track layout, in map coordinates.
    internal sealed class MapTrack
    {
        public string Name;
        public int Version;
        public double[] Bounds;
        public readonly List<MapSeg> Segments = new List<MapSeg>();
        public readonly Dictionary<long, List<int>> Nodes = new Dictionary<long, List<int>>();
        public readonly List<MapSwitch> Switches = new List<MapSwitch>();
        public readonly List<MapBlock> Blocks = new List<MapBlock>();
        public readonly List<MapSignal> Signals = new List<MapSignal>();
        public readonly List<MapRiver> Rivers = new List<MapRiver>();
        public readonly List<MapTown> Towns = new List<MapTown>();
        public readonly List<MapPlace> Places = new List<MapPlace>();
    }

    // One car between updates, with its front and rear points in map coordinates and its own colour.
    internal sealed class MapCar
    {
        public int Id;
        /// <summary>
        /// This indexes MapModel.Kinds for display. Kinds 1 and 2 are treated as locomotives, which
        /// give gauge readouts and no load text.
        /// </summary>
        public int Kind;
        /// <summary>
        /// 0 means the car is in no train. A lead car's Id equals its train's id.
        /// </summary>
        public int Train;
        public string Color;
        public double Len;
        /// <summary>
        /// A train is placed at its lead car's front, and search places a car at the midpoint of
        /// these two points.
        /// </summary>
        public double Fx, Fz, Rx, Rz;   // Front and rear, in map coordinates.
    }
}
