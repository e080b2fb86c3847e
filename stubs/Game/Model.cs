// Stands in for the game's rolling stock (namespaces Model, Model.Definition, Model.Definition.Data,
// RollingStock) and its train controller (Game.State): cars and locomotives coupled in sets, each
// set standing on the track graph and moved along it at the speed the host gives it, and the
// controller that lists them and throws switches. The game's physics isn't rebuilt.
using System.Collections.Generic;
using KeyValue.Runtime;
using Model.Definition;
using RollingStock;
using Track;
using UnityEngine;

namespace Model
{
    // Its flags say which kind of car it is.
    public class CarType
    {
        private readonly string _kind;

        internal CarType(string kind) { _kind = kind ?? ""; }

        public bool IsTender => _kind == "tender";
        public bool IsCaboose => _kind == "caboose";
        public bool IsCoach => _kind == "coach";
        public bool IsBaggage => _kind == "baggage";
        public bool IsMaintenanceOfWay => _kind == "mow";
        public bool IsFreight => !(IsTender || IsCaboose || IsCoach || IsBaggage || IsMaintenanceOfWay || IsLocomotive);
        internal bool IsLocomotive => _kind == "steam" || _kind == "diesel";
    }

    // Cars coupled together, from end A to end B, standing on the track with end A's coupler at
    // the front location; a positive velocity runs end A first.
    public class CarSet
    {
        internal readonly List<Car> cars = new List<Car>();
        internal Location front;
        internal float velocity;
        // Metres between couplers.
        internal const float Gap = 1f;

        internal void Place(Graph graph)
        {
            float back = 0f;
            foreach (Car car in cars)
            {
                car.frontLocation = graph.LocationByMoving(front, -back, false, true);
                car.rearLocation = graph.LocationByMoving(front, -(back + car.carLength), false, true);
                Vector3 a = graph.GetPosition(car.frontLocation), b = graph.GetPosition(car.rearLocation);
                car.LastBodyPosition = new[] { a, b };
                car.transform.position = Helpers.WorldTransformer.GameToWorld((a + b) * 0.5f);
                back += car.carLength + Gap;
            }
        }

        // Moves the set along the track; it stops where either end would run off the track.
        internal void Tick(Graph graph, float dt)
        {
            if (velocity == 0f) return;
            float step = velocity * dt;
            Location moved = graph.LocationByMoving(front, step, false, true);
            bool blocked = Vector3.Distance(graph.GetPosition(front), graph.GetPosition(moved)) < Mathf.Abs(step) * 0.5f;
            try { if (!blocked) graph.LocationByMoving(moved, -Length(), false, false); }
            catch (System.InvalidOperationException) { blocked = true; }
            if (blocked)
            {
                velocity = 0f;
                return;
            }
            front = moved;
            Place(graph);
        }

        private float Length()
        {
            float length = 0f;
            foreach (Car car in cars) length += car.carLength + Gap;
            return length - Gap;
        }
    }

    public class Car : MonoBehaviour
    {
        public enum LogicalEnd { A }

        public string id;
        public float carLength;
        public CarSet set;
        public CarAirSystem air = new CarAirSystem();
        public string trainCrewId;
        private TruckDefinition _truckDefinition;

        internal Location frontLocation;
        internal Location rearLocation;
        internal CarType carType;

        public static bool WearFeature { get; internal set; } = true;

        public string DisplayName { get; internal set; }
        public bool IsInBardo { get; internal set; }
        public Vector3[] LastBodyPosition { get; internal set; }
        public CarType CarType => carType;
        public CarDefinitionInfo DefinitionInfo { get; internal set; }
        public CarDefinition Definition { get; internal set; }
        public bool IsDerailed { get; internal set; }
        public bool HasHotbox { get; internal set; }
        public bool EnableOiling { get; internal set; }
        public float Oiled { get; internal set; } = 1f;
        public bool EnableCondition { get; internal set; }
        public float Condition { get; internal set; } = 1f;
        public float RepairCap { get; internal set; } = 1f;
        public float velocity => set != null ? set.velocity : 0f;
        public KeyValueObject KeyValueObject => GetComponent<KeyValueObject>();

        // What each load slot holds: the load's id and how much.
        internal readonly List<KeyValuePair<string, float>> loads = new List<KeyValuePair<string, float>>();
        // The industry track a waybill sends the car to.
        internal string waybillTo;

        internal void Trucks(int axles) => _truckDefinition = new TruckDefinition(axles);

        public IEnumerable<Car> EnumerateCoupled(LogicalEnd from)
        {
            if (set == null) yield break;
            for (int i = 0; i < set.cars.Count; i++)
                yield return set.cars[from == LogicalEnd.A ? i : set.cars.Count - 1 - i];
        }

        internal bool OnAny(HashSet<TrackSegment> track)
        {
            return !IsInBardo && set != null && (track.Contains(frontLocation.segment) || track.Contains(rearLocation.segment));
        }
    }

    public class BaseLocomotive : Car
    {
    }

    public class SteamLocomotive : BaseLocomotive
    {
    }
}

namespace Game.State
{
    using Model;

    public class TrainController : MonoBehaviour
    {
        public static TrainController Shared { get; internal set; }

        internal readonly List<Car> cars = new List<Car>();
        internal readonly List<CarSet> sets = new List<CarSet>();

        public IEnumerable<Car> Cars => cars;
        public BaseLocomotive SelectedLocomotive { get; internal set; }

        public bool TryGetCarForId(string carId, out Car car)
        {
            car = cars.Find(c => c.id == carId);
            return car != null;
        }

        // Throws the switch unless a car stands over its points.
        public bool TrySetSwitch(string switchId, bool thrown, string by, out string reason)
        {
            reason = null;
            Graph graph = Graph.Shared;
            if (graph == null || !graph.nodes.TryGetValue(switchId ?? "", out TrackNode node) || !graph.IsSwitch(node))
            {
                reason = "There is no such switch";
                return false;
            }
            foreach (Car car in cars)
            {
                Vector3[] body = car.LastBodyPosition;
                if (car.IsInBardo || body == null) continue;
                if (Vector3.Distance(body[0], node.Position) + Vector3.Distance(body[1], node.Position) < car.carLength + 2f)
                {
                    reason = "A car is on the switch";
                    return false;
                }
            }
            node.isThrown = thrown;
            Debug.Log("[Game] " + (by ?? "someone") + " threw switch " + node.id + (thrown ? " reversed" : " normal"));
            return true;
        }
    }
}

namespace Model.Definition
{
    public class CarDefinition
    {
        public List<Data.LoadSlot> LoadSlots { get; internal set; } = new List<Data.LoadSlot>();
    }

    public class SteamLocomotiveDefinition : CarDefinition
    {
        public List<Wheelset> Wheelsets { get; internal set; } = new List<Wheelset>();
        public List<EngineSet> EngineSets { get; internal set; } = new List<EngineSet>();
    }

    public class Wheelset
    {
        internal Wheelset(int axles) { NumberOfAxles = axles; }

        public int NumberOfAxles { get; }
    }

    public class EngineSet
    {
        public List<Wheelset> Wheelsets { get; internal set; } = new List<Wheelset>();
    }

    public class TruckDefinition
    {
        internal TruckDefinition(int axles) { NumberOfAxles = axles; }

        public int NumberOfAxles { get; }
    }

    public class CarDefinitionInfo
    {
        public CarMetadata Metadata { get; internal set; }
    }

    public class CarMetadata
    {
        public string Name { get; internal set; }
    }
}

namespace Model.Definition.Data
{
    public class LoadSlot
    {
        internal float capacity;

        public string RequiredLoadIdentifier { get; internal set; }

        // How much of the load the slot takes: its capacity, for the load it requires or any load
        // when it requires none.
        public float CalculateMaximumCapacity(string loadIdentifier, Car car)
        {
            return string.IsNullOrEmpty(RequiredLoadIdentifier) || RequiredLoadIdentifier == loadIdentifier ? capacity : 0f;
        }
    }
}

namespace RollingStock
{
    public class CarAirSystem
    {
        public bool handbrakeApplied;
    }
}
