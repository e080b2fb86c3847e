namespace Briritor.LiveMap;

/// <summary>
/// A named place's kind as the track message numbers it: 0 industry, 1 passenger stop, 2
/// interchange.
/// </summary>
internal enum PlaceKind
{
    Industry,
    Station,
    Interchange
}
