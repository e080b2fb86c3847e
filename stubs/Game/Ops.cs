// Stands in for the game's operations classes (namespaces Model.Ops, Model.Ops.Definition,
// Model.Ops.Timetable, Model.AI): towns (areas) with their industries and passenger stops, the cars'
// loads and waybills, the timetable and the engineer's orders. Plain holders of the world file's
// data; StandIn.World builds them.
using System.Collections.Generic;
using KeyValue.Runtime;
using Track;
using UnityEngine;

namespace Model.Ops
{
    public interface IIndustryTrackDisplayable
    {
        string DisplayName { get; }
        Vector3 CenterPoint { get; }
        IEnumerable<TrackSpan> TrackSpans { get; }
    }

    // A place on the track where cars are worked: an industry's track.
    public class IndustryComponent : MonoBehaviour, IIndustryTrackDisplayable
    {
        internal string identifier;
        internal string displayName;
        internal Vector3 center;

        public bool IsVisible { get; internal set; } = true;
        public bool IsAnySpanReachable { get; internal set; } = true;
        public string DisplayName => displayName;
        public Vector3 CenterPoint => center;
        public IEnumerable<TrackSpan> TrackSpans => GetComponents<TrackSpan>();
    }

    public class Interchange : IndustryComponent
    {
        public bool Disabled { get; internal set; }
    }

    public class PassengerStop : MonoBehaviour, IIndustryTrackDisplayable
    {
        public struct WaitingInfo
        {
            public int Total;
        }

        public string identifier;
        internal string displayName;
        internal Vector3 center;

        public bool IsEnabledReachable { get; internal set; } = true;
        // Passengers waiting here, by the stop they are bound for.
        public Dictionary<string, WaitingInfo> Waiting { get; } = new Dictionary<string, WaitingInfo>();

        string IIndustryTrackDisplayable.DisplayName => displayName;
        Vector3 IIndustryTrackDisplayable.CenterPoint => center;
        IEnumerable<TrackSpan> IIndustryTrackDisplayable.TrackSpans => GetComponents<TrackSpan>();
    }

    public class Industry : MonoBehaviour
    {
        internal readonly List<IIndustryTrackDisplayable> displayables = new List<IIndustryTrackDisplayable>();

        public string DisplayName { get; internal set; }
        public bool IsEnabledReachable { get; internal set; } = true;
        public IEnumerable<IIndustryTrackDisplayable> TrackDisplayables => displayables;
    }

    // A town: its name is its object's name.
    public class Area : MonoBehaviour
    {
        public float radius;
        public Color tagColor;

        internal readonly List<Industry> industries = new List<Industry>();

        public Vector3 Position { get; internal set; }
        public IEnumerable<Industry> Industries => industries;
    }

    // Where a waybill sends a car.
    public struct OpsCarPosition
    {
        internal IIndustryTrackDisplayable target;
    }

    public struct CarLoadInfo
    {
        public string LoadId;
        public float Quantity;
    }

    public static class CarOpsExtensions
    {
        public static CarLoadInfo? GetLoadInfo(this Car car, int slotIndex)
        {
            if (car == null || slotIndex < 0 || slotIndex >= car.loads.Count) return null;
            return new CarLoadInfo { LoadId = car.loads[slotIndex].Key, Quantity = car.loads[slotIndex].Value };
        }
    }

    public static class CarLoadLibrary
    {
        internal static readonly Dictionary<string, Definition.Load> loads = new Dictionary<string, Definition.Load>();

        public static bool TryGetLoad(string identifier, out Definition.Load load)
        {
            load = null;
            return identifier != null && loads.TryGetValue(identifier, out load);
        }
    }

    public class OpsController : MonoBehaviour
    {
        public static OpsController Shared { get; internal set; }

        internal readonly List<Area> areas = new List<Area>();
        internal readonly List<PassengerStop> stops = new List<PassengerStop>();

        public IEnumerable<Area> Areas => areas;
        public PassengerStop[] AllPassengerStops => stops.ToArray();

        // The car's waybill: where it goes, and whether it stands on that track now.
        public bool TryGetDestinationInfo(Car car, out string name, out bool arrived, out Vector3 position, out OpsCarPosition destination)
        {
            name = null;
            arrived = false;
            position = default;
            destination = default;
            if (car == null || string.IsNullOrEmpty(car.waybillTo)) return false;
            IIndustryTrackDisplayable target = Find(car.waybillTo);
            if (target == null) return false;
            name = target.DisplayName;
            position = target.CenterPoint;
            destination.target = target;
            HashSet<TrackSegment> track = new HashSet<TrackSegment>();
            foreach (TrackSpan span in target.TrackSpans) track.UnionWith(span.GetSegments());
            arrived = car.OnAny(track);
            return true;
        }

        public Area AreaForCarPosition(OpsCarPosition position)
        {
            foreach (Area area in areas)
                foreach (Industry industry in area.industries)
                    if (position.target != null && industry.displayables.Contains(position.target)) return area;
            return null;
        }

        private IIndustryTrackDisplayable Find(string identifier)
        {
            foreach (Area area in areas)
                foreach (Industry industry in area.industries)
                    foreach (IIndustryTrackDisplayable shown in industry.displayables)
                        if ((shown as IndustryComponent)?.identifier == identifier || (shown as PassengerStop)?.identifier == identifier)
                            return shown;
            return null;
        }
    }
}

namespace Model.Ops.Definition
{
    public class Load
    {
        public string description;
    }
}

namespace Model.Ops.Timetable
{
    public enum TimetableTimeType { Arrival, Departure }

    public enum TimetableDirection { West, East }

    public enum TimetableTrainClass { First, Second, Third, Extra }

    public enum TimetableTrainType { Passenger, Freight, Mixed, Work }

    public class TimetableStation
    {
        public string code;
        public string name;
        public PassengerStop passengerStop;

        public string DisplayName { get; internal set; }
    }

    public class TimetableBranch
    {
        public List<TimetableStation> stations = new List<TimetableStation>();
    }

    public class Timetable
    {
        public struct Entry
        {
            public string Station;
            // Minutes after midnight.
            public int? ArrivalTime;
            internal int DepartureTime;
        }

        public class Train
        {
            public string Name;
            public TimetableDirection Direction;
            public TimetableTrainClass TrainClass;
            public TimetableTrainType TrainType;
            public List<Entry> Entries = new List<Entry>();

            // Seconds after midnight of the entry's arrival or departure.
            public bool TryGetAbsoluteTimeForEntry(int index, TimetableTimeType type, out int seconds)
            {
                seconds = 0;
                if (index < 0 || index >= Entries.Count) return false;
                int? minutes = type == TimetableTimeType.Arrival ? Entries[index].ArrivalTime : Entries[index].DepartureTime;
                if (!minutes.HasValue) return false;
                seconds = minutes.Value * 60;
                return true;
            }
        }

        public Dictionary<string, Train> Trains { get; } = new Dictionary<string, Train>();
    }

    public class TimetableController : MonoBehaviour
    {
        public static TimetableController Shared { get; internal set; }

        public List<TimetableBranch> branches = new List<TimetableBranch>();

        public Timetable Current { get; internal set; }
    }
}

namespace Model.AI
{
    public enum AutoEngineerMode { Off = 0, Road = 1, Yard = 2, Waypoint = 3 }

    public struct OrderWaypoint
    {
        public string LocationString;
    }

    public struct Orders
    {
        public AutoEngineerMode Mode;
        public int MaxSpeedMph;
        public OrderWaypoint? Waypoint;
    }

    // The engineer's orders as a locomotive's key-value store keeps them.
    public class AutoEngineerPersistence
    {
        internal const string ModeKey = "ae.mode", MaxSpeedKey = "ae.maxSpeedMph", WaypointKey = "ae.waypoint";
        private readonly KeyValueObject _store;

        public AutoEngineerPersistence(KeyValueObject keyValueObject) { _store = keyValueObject; }

        public Orders Orders
        {
            get
            {
                string waypoint = _store[WaypointKey].StringValue;
                return new Orders
                {
                    Mode = (AutoEngineerMode)_store[ModeKey].IntValue,
                    MaxSpeedMph = _store[MaxSpeedKey].IntValue,
                    Waypoint = string.IsNullOrEmpty(waypoint) ? (OrderWaypoint?)null : new OrderWaypoint { LocationString = waypoint },
                };
            }
        }
    }
}
