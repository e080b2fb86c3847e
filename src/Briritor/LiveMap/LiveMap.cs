/*
 * Declares enums and plain structs with public fields and no behavior, so the range and meaning of
 * every value rests with the code that fills them.
 */
namespace Briritor.LiveMap;

internal enum DefectKind
{
    HotBox,
    HotWheel,
    Dragging
}

/// <summary>
/// Being a struct, it is copied on assignment, and Name starts as null.
/// </summary>
internal struct DetectorCar
{
    public int Id;
    public int Train;
    public int Axles;
    public double Fx;
    public double Fz;
    public double Rx;
    public double Rz;
    public double Length;
    public bool Hotbox;
    public bool Handbrake;
    public bool Derailed;
    public string Name;
}

internal enum MapKind
{
    /// <summary>
    /// As the zero member, None is what an unset MapKind field holds.
    /// </summary>
    None,
    Car,
    Switch,
    Signal,
    Station,
    Player,
    Waypoint,
    Place,
    Sign,
    Slow
}

internal enum ShareStatus
{
    Waiting,
    Sharing,
    Unlinked,
    WrongKey,
    Refused,
    OtherSave,
    Unreachable
}

internal enum TipLineKind
{
    Line,
    Warn,
    Heading,
    Train,
    State,
    Gauge
}

internal struct TrackSpot
{
    public int Segment;
    public double T;
    public double X;
    public double Z;
    public double Heading;
}
