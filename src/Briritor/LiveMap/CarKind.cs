namespace Briritor.LiveMap;

/// <summary>
/// A car's kind as the state message numbers it (Snapshot.KindOf), so the numbers must stay in
/// this order.
/// </summary>
internal enum CarKind
{
    Freight,
    Locomotive,
    Tender,
    Passenger,
    Caboose,
    MaintenanceOfWay
}
