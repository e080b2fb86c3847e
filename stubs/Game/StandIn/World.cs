// Part of the stand-in for the game: loads a world file (stubs/world.json) into the game's
// objects, moves its trains each frame, and tells the host who plays. The first player in the
// file hosts; a file with one player is a game alone.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Game;
using Game.Messages;
using Game.Mow;
using Game.State;
using Game.Weather;
using Helpers;
using KeyValue.Runtime;
using Map.Runtime.MaskComponents;
using Model;
using Model.AI;
using Model.Definition;
using Model.Definition.Data;
using Model.Ops;
using Network;
using Newtonsoft.Json.Linq;
using TMPro;
using Track;
using Track.Signals;
using UI;
using UnityEngine;
using UnityEngine.InputSystem;

namespace StandIn
{
    internal sealed class WorldPlayer
    {
        internal string Name;
        internal ulong SteamId;
        internal int Port;
        internal Vector3 Position;
    }

    internal static class World
    {
        private static GameObject _root;
        private static readonly List<WorldPlayer> _players = new List<WorldPlayer>();
        private static readonly Dictionary<string, CarSet> _trains = new Dictionary<string, CarSet>(StringComparer.OrdinalIgnoreCase);

        // Everyone in the world file, the host first.
        internal static IReadOnlyList<WorldPlayer> Players => _players;
        internal static WorldPlayer Local { get; private set; }

        internal static void Load(string path, string playerName)
        {
            if (_root != null) Unload();
            JObject file = JObject.Parse(File.ReadAllText(path));
            _root = new GameObject("World");
            try
            {
                LoadPlayers(file, playerName);
                LoadSession(file);
                Graph graph = LoadTrack(file);
                LoadOps(file, graph);
                LoadCtc(file["ctc"] as JObject, graph);
                LoadScenery(file);
                LoadTrains(file, graph);
                LoadInput();
                CTCPanelController.Shared?.Refresh();
            }
            catch
            {
                Unload();
                throw;
            }
        }

        internal static void Unload()
        {
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _root = null;
            _players.Clear();
            _trains.Clear();
            Local = null;
            Graph.Shared = null;
            TrainController.Shared = null;
            OpsController.Shared = null;
            StateManager.Shared = null;
            TrackConditionController.Shared = null;
            SignController.Shared = null;
            CTCPanelController.Shared = null;
            GameInput.Shared = null;
            CarLoadLibrary.loads.Clear();
            Multiplayer.Mode = ConnectionMode.Singleplayer;
        }

        // The game's clock runs, the trains move, and the CTC panel follows the track.
        internal static void Tick(float dt)
        {
            if (_root == null) return;
            TimeWeather.seconds += dt;
            Graph graph = Graph.Shared;
            foreach (CarSet set in TrainController.Shared.sets) set.Tick(graph, dt);
            CTCPanelController.Shared?.Refresh();
        }

        // Sets a train running at this speed along its heading (negative backs it); the train is
        // named by its name in the file or by any of its cars' ids or names.
        internal static bool Move(string train, float mph)
        {
            CarSet set = Find(train);
            if (set == null) return false;
            set.velocity = mph / 2.23694f;
            return true;
        }

        private static CarSet Find(string train)
        {
            if (_root == null || string.IsNullOrEmpty(train)) return null;
            if (_trains.TryGetValue(train, out CarSet named)) return named;
            return TrainController.Shared.sets.FirstOrDefault(s => s.cars.Any(c =>
                string.Equals(c.id, train, StringComparison.OrdinalIgnoreCase) || string.Equals(c.DisplayName, train, StringComparison.OrdinalIgnoreCase)));
        }

        private static void LoadPlayers(JObject file, string playerName)
        {
            foreach (JObject p in file["players"] ?? new JArray())
                _players.Add(new WorldPlayer
                {
                    Name = (string)p["name"],
                    SteamId = (ulong)p["steamId"],
                    Port = (int?)p["port"] ?? 0,
                    Position = V(p["position"]),
                });
            Local = _players.FirstOrDefault(p => string.Equals(p.Name, playerName, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException("No player " + playerName + " in the world file; it has " + string.Join(", ", _players.Select(p => p.Name)));
            Multiplayer.Mode = _players.Count == 1 ? ConnectionMode.Singleplayer
                : Local == _players[0] ? ConnectionMode.Host : ConnectionMode.Client;
        }

        private static void LoadSession(JObject file)
        {
            StateManager state = Add<StateManager>(_root);
            StateManager.Shared = state;
            state.RailroadName = (string)file["railroad"];
            state.Balance = (int?)file["balance"] ?? 0;
            string save = (string)file["save"] ?? state.RailroadName;
            state.SaveManager.RailroadPath = "saves/" + save;
            state.SaveManager.LoadedSaveSlug = save;
            JToken time = file["time"];
            TimeWeather.seconds = (((int?)time?["day"] ?? 1) - 1) * 86400d
                + TimeSpan.ParseExact((string)time?["clock"] ?? "08:00", @"hh\:mm", CultureInfo.InvariantCulture).TotalSeconds;
            TimeWeather.WeatherId = Array.IndexOf(WeatherSystem.Names, (string)file["weather"] ?? "Clear");
            foreach (JObject p in file["players"])
            {
                GameObject avatar = Child(_root, (string)p["name"]);
                Player player = avatar.AddComponent<Player>();
                player.steamId = (ulong)p["steamId"];
                avatar.transform.position = WorldTransformer.GameToWorld(V(p["position"]));
                state.PlayersManager.players.Add(player);
                if (!string.Equals(player.Name, Local.Name, StringComparison.OrdinalIgnoreCase)) continue;
                state.PlayersManager.LocalPlayer = player;
                // The game's camera, and so its ears, at the local player's head, looking north (+z).
                GameObject head = Child(avatar, "Main Camera");
                head.transform.localPosition = new Vector3(0f, 1.6f, 0f);
                head.AddComponent<Camera>();
                head.AddComponent<AudioListener>();
            }
            foreach (JObject s in file["playerSigns"] ?? new JArray())
            {
                SignController signs = SignController.Shared ?? (SignController.Shared = Add<SignController>(_root));
                signs.Add((string)s["id"], new PlayerSign { Kind = (string)s["kind"], Text = (string)s["text"], Mph = (int?)s["mph"], Position = V(s["pos"]) });
            }
        }

        private static Graph LoadTrack(JObject file)
        {
            Graph graph = Add<Graph>(_root);
            Graph.Shared = graph;
            TrackConditionController.Shared = Add<TrackConditionController>(_root);
            foreach (JObject n in file["nodes"])
            {
                float heading = (float?)n["heading"] ?? 0f;
                graph.nodes[(string)n["id"]] = new TrackNode { id = (string)n["id"], Position = V(n["pos"]), Rotation = Quaternion.Euler(0f, heading, 0f) };
            }
            foreach (JObject s in file["segments"])
                graph.Add(new TrackSegment
                {
                    id = (string)s["id"],
                    a = Node(graph, s["a"]),
                    b = Node(graph, s["b"]),
                    flags = (bool?)s["tunnel"] == true ? TrackSegment.Flags.Tunnel : TrackSegment.Flags.None,
                    ConstructionState = (TrackConstructionState)((int?)s["state"] ?? 0),
                    Available = (bool?)s["available"] ?? true,
                    EffectiveSpeedLimitMph = (int?)s["speed"] ?? 0,
                    PostedTrackClass = (int?)s["class"] ?? 0,
                    GradingClass = (int?)s["grading"] ?? 0,
                    Condition = (float?)s["condition"] ?? 1f,
                });
            foreach (JObject w in file["switches"] ?? new JArray())
            {
                TrackNode node = Node(graph, w["node"]);
                node.isThrown = (bool?)w["thrown"] == true;
                graph.AddSwitch(node, Segment(graph, w["enter"]), Segment(graph, w["normal"]), Segment(graph, w["reverse"]));
            }
            foreach (JObject m in file["mileposts"] ?? new JArray())
            {
                GameObject sign = Placed(graph, "Milepost " + (string)m["mileage"], m);
                MilePost post = sign.AddComponent<MilePost>();
                post.mileage = (float)m["mileage"];
                post.prefix = (string)m["prefix"] ?? "";
            }
            return graph;
        }

        private static void LoadOps(JObject file, Graph graph)
        {
            OpsController ops = Add<OpsController>(_root);
            OpsController.Shared = ops;
            foreach (JObject l in file["loads"] ?? new JArray())
                CarLoadLibrary.loads[(string)l["id"]] = new Model.Ops.Definition.Load { description = (string)l["description"] };
            foreach (JObject a in file["areas"] ?? new JArray())
            {
                GameObject town = Child(_root, (string)a["name"]);
                Area area = town.AddComponent<Area>();
                area.Position = V(a["pos"]);
                area.radius = (float?)a["radius"] ?? 200f;
                area.tagColor = Hex((string)a["color"]);
                ops.areas.Add(area);
                foreach (JObject i in a["industries"] ?? new JArray())
                {
                    GameObject place = Child(town, (string)i["name"]);
                    Industry industry = place.AddComponent<Industry>();
                    industry.DisplayName = (string)i["name"];
                    industry.IsEnabledReachable = (bool?)i["enabled"] ?? true;
                    area.industries.Add(industry);
                    foreach (JObject t in i["tracks"] ?? new JArray())
                    {
                        GameObject spot = Child(place, (string)t["name"]);
                        IndustryComponent track = (bool?)t["interchange"] == true ? spot.AddComponent<Interchange>() : spot.AddComponent<IndustryComponent>();
                        track.identifier = (string)t["id"];
                        track.displayName = (string)t["name"];
                        track.center = Center(Spans(graph, spot, t));
                        industry.displayables.Add(track);
                    }
                    foreach (JObject s in i["stops"] ?? new JArray())
                    {
                        GameObject spot = Child(place, (string)s["name"]);
                        PassengerStop stop = spot.AddComponent<PassengerStop>();
                        stop.identifier = (string)s["id"];
                        stop.displayName = (string)s["name"];
                        stop.center = Center(Spans(graph, spot, s));
                        foreach (JProperty bound in (s["waiting"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
                            stop.Waiting[bound.Name] = new PassengerStop.WaitingInfo { Total = (int)bound.Value };
                        industry.displayables.Add(stop);
                        ops.stops.Add(stop);
                    }
                }
            }
        }

        private static void LoadCtc(JObject ctc, Graph graph)
        {
            if (ctc == null) return;
            GameObject machine = Child(_root, "CTC");
            CTCPanelController controller = machine.AddComponent<CTCPanelController>();
            CTCPanelController.Shared = controller;
            controller.SystemMode = (string)ctc["mode"] == "ABS" ? SystemMode.ABS : SystemMode.CTC;
            foreach (JObject b in ctc["blocks"] ?? new JArray())
            {
                GameObject place = Child(machine, "Block " + (string)b["id"]);
                CTCBlock block = place.AddComponent<CTCBlock>();
                block.id = (string)b["id"];
                Spans(graph, place, b);
                controller.blocks[block.id] = block;
            }
            foreach (JObject i in ctc["interlockings"] ?? new JArray())
            {
                CTCInterlocking interlocking = Child(machine, "Interlocking " + (string)i["id"]).AddComponent<CTCInterlocking>();
                interlocking.id = (string)i["id"];
                interlocking.displayName = (string)i["name"];
                foreach (JToken id in i["switches"] ?? new JArray())
                {
                    TrackNode node = Node(graph, id);
                    node.IsCTCSwitch = true;
                    interlocking.switches.Add(node);
                }
                foreach (JToken id in i["blocks"] ?? new JArray())
                    interlocking.blocks.Add(controller.blocks[(string)id]);
                controller.interlockings[interlocking.id] = interlocking;
            }
            foreach (JObject s in ctc["signals"] ?? new JArray())
            {
                CTCSignal signal = Placed(graph, "Signal " + (string)s["id"], s).AddComponent<CTCSignal>();
                signal.transform.SetParent(machine.transform);
                signal.id = (string)s["id"];
                signal.DisplayName = (string)s["name"];
                signal.direction = Enum.Parse<SignalDirection>((string)s["direction"] ?? "None");
                signal.Interlocking = s["interlocking"] != null ? controller.interlockings[(string)s["interlocking"]] : null;
                signal.block = s["block"] != null ? controller.blocks[(string)s["block"]] : null;
            }
            JObject panel = ctc["panel"] as JObject;
            if (panel == null) return;
            GameObject board = Child(machine, "CTC Panel");
            KeyValueObject store = board.AddComponent<KeyValueObject>();
            controller.store = store;
            CTCPanelBuilder builder = board.AddComponent<CTCPanelBuilder>();
            builder.startNumber = (int?)panel["startNumber"] ?? 1;
            foreach (JObject c in panel["columns"] ?? new JArray())
            {
                CTCInterlocking interlocking = controller.interlockings[(string)c["interlocking"]];
                builder.elements.Add(new CTCPanelBuilder.Element { interlocking = interlocking });
                GameObject column = Child(board, "Column " + interlocking.id);
                CTCPanelGroup group = column.AddComponent<CTCPanelGroup>();
                group.interlockingId = interlocking.id;
                foreach (JToken id in c["switches"] ?? new JArray()) group.switches.Add(Node(graph, id));
                group.switchKnob = Knob(column, c["switchKnob"] as JObject);
                group.signalKnob = Knob(column, c["signalKnob"] as JObject);
                group.Knobs(group.switchKnob != null, group.signalKnob != null);
                if (group.switchKnob != null)
                    store[CTCKeys.Knob(group.switchKnob.knobId)] = Value.Int(group.switches.Any(n => n.isThrown) ? 1 : 0);
                CTCPanelColumnPrefab prefab = column.AddComponent<CTCPanelColumnPrefab>();
                Lamps(column, c["switchLamps"], prefab.switchLamps);
                Lamps(column, c["signalLamps"], prefab.signalLamps);
            }
        }

        private static CTCPanelKnob Knob(GameObject column, JObject k)
        {
            if (k == null) return null;
            GameObject place = Child(column, "Knob " + (string)k["id"]);
            CTCPanelKnob knob = place.AddComponent<CTCPanelKnob>();
            knob.knobId = (string)k["id"];
            knob.displayNumber = (string)k["number"];
            knob.Labels(Label(place, (string)k["left"]), Label(place, (string)k["right"]));
            return knob;
        }

        private static TMP_Text Label(GameObject knob, string text)
        {
            if (text == null) return null;
            TextMeshProUGUI label = Child(knob, "Label " + text).AddComponent<TextMeshProUGUI>();
            label.text = text;
            return label;
        }

        private static void Lamps(GameObject column, JToken list, List<CTCPanelLamp> into)
        {
            foreach (JObject l in list ?? new JArray())
            {
                CTCPanelLamp lamp = Child(column, "Lamp").AddComponent<CTCPanelLamp>();
                lamp.mode = Enum.Parse<CTCPanelLamp.Mode>((string)l["mode"]);
                lamp.targetId = (string)l["target"];
                lamp.filterValue = (int?)l["value"] ?? 0;
                lamp.color = Enum.Parse<CTCPanelLamp.Color>((string)l["color"] ?? "White");
                into.Add(lamp);
            }
        }

        private static void LoadScenery(JObject file)
        {
            foreach (JObject r in file["rivers"] ?? new JArray())
            {
                RiverPath river = Child(_root, "River").AddComponent<RiverPath>();
                foreach (JArray p in r["points"])
                    river.TransformedPoints.Add(new RiverPath.Point
                    {
                        position = WorldTransformer.GameToWorld(new Vector3((float)p[0], (float)p[1], (float)p[2])),
                        width = (float)p[3],
                    });
            }
        }

        private static void LoadTrains(JObject file, Graph graph)
        {
            TrainController trains = Add<TrainController>(_root);
            TrainController.Shared = trains;
            PlayersManager players = StateManager.Shared.PlayersManager;
            foreach (JObject t in file["trains"] ?? new JArray())
            {
                CarSet set = new CarSet { front = At(graph, t["at"]) };
                JObject crew = t["crew"] as JObject;
                if (crew != null)
                    players.crews[(string)crew["id"]] = new TrainCrew { Name = (string)crew["name"], TimetableSymbol = (string)crew["symbol"] };
                foreach (JObject c in t["cars"])
                {
                    Car car = NewCar(c);
                    car.set = set;
                    if (car is BaseLocomotive && crew != null) car.trainCrewId = (string)crew["id"];
                    set.cars.Add(car);
                    trains.cars.Add(car);
                }
                set.Place(graph);
                set.velocity = ((float?)t["mph"] ?? 0f) / 2.23694f;
                trains.sets.Add(set);
                if (t["name"] != null) _trains[(string)t["name"]] = set;
            }
            foreach (JObject p in file["players"])
                if (string.Equals((string)p["name"], Local.Name, StringComparison.OrdinalIgnoreCase) && p["locomotive"] != null)
                    trains.SelectedLocomotive = trains.cars.Find(c => c.id == (string)p["locomotive"]) as BaseLocomotive;
        }

        private static Car NewCar(JObject c)
        {
            string kind = (string)c["kind"] ?? "boxcar";
            GameObject body = Child(_root, (string)c["name"] ?? (string)c["id"]);
            Car car = kind == "steam" ? body.AddComponent<SteamLocomotive>() : kind == "diesel" ? body.AddComponent<BaseLocomotive>() : body.AddComponent<Car>();
            KeyValueObject store = body.AddComponent<KeyValueObject>();
            car.id = (string)c["id"];
            car.DisplayName = (string)c["name"] ?? car.id;
            car.carType = new CarType(kind);
            car.carLength = (float?)c["length"] ?? 12f;
            car.DefinitionInfo = new CarDefinitionInfo { Metadata = new CarMetadata { Name = (string)c["model"] } };
            CarDefinition definition = kind == "steam" ? new SteamLocomotiveDefinition
            {
                Wheelsets = (c["wheelsets"] ?? new JArray()).Select(n => new Wheelset((int)n)).ToList(),
            } : new CarDefinition();
            car.Definition = definition;
            car.Trucks((int?)c["trucks"] ?? 2);
            foreach (JObject s in c["slots"] ?? new JArray())
            {
                definition.LoadSlots.Add(new LoadSlot { RequiredLoadIdentifier = (string)s["requires"], capacity = (float?)s["capacity"] ?? 0f });
                car.loads.Add(new KeyValuePair<string, float>((string)s["load"], (float?)s["quantity"] ?? 0f));
            }
            car.waybillTo = (string)c["waybill"];
            car.IsInBardo = (bool?)c["bardo"] == true;
            car.IsDerailed = (bool?)c["derailed"] == true;
            car.HasHotbox = (bool?)c["hotbox"] == true;
            car.air.handbrakeApplied = (bool?)c["handbrake"] == true;
            car.EnableOiling = c["oiled"] != null;
            car.Oiled = (float?)c["oiled"] ?? 1f;
            car.EnableCondition = c["condition"] != null;
            car.Condition = (float?)c["condition"] ?? 1f;
            car.RepairCap = (float?)c["repairCap"] ?? 1f;
            if (c["orders"] is JObject orders)
            {
                store[AutoEngineerPersistence.ModeKey] = Value.Int((int)Enum.Parse<AutoEngineerMode>((string)orders["mode"] ?? "Off"));
                store[AutoEngineerPersistence.MaxSpeedKey] = Value.Int((int?)orders["maxMph"] ?? 0);
                if (orders["waypoint"] != null) store[AutoEngineerPersistence.WaypointKey] = Value.String((string)orders["waypoint"]);
            }
            return car;
        }

        // The game's own key bindings, so a key the mod picks can be checked against them.
        private static void LoadInput()
        {
            GameInput input = Add<GameInput>(_root);
            GameInput.Shared = input;
            InputActionAsset actions = new InputActionAsset();
            InputActionMap game = new InputActionMap("Game");
            game.AddAction("Horn", "<Keyboard>/h");
            game.AddAction("Bell", "<Keyboard>/b");
            game.AddAction("Map", "<Keyboard>/m");
            actions.AddActionMap(game);
            input.inputActions = actions;
        }

        private static T Add<T>(GameObject on) where T : Component => on.AddComponent<T>();

        private static GameObject Child(GameObject parent, string name)
        {
            GameObject child = new GameObject(name);
            child.transform.SetParent(parent.transform, false);
            return child;
        }

        // A thing standing beside the track: on a track marker when the file gives a spot on the
        // track ("at"), else at its own position ("pos").
        private static GameObject Placed(Graph graph, string name, JObject o)
        {
            GameObject thing = Child(_root, name);
            if (o["at"] != null)
            {
                TrackMarker marker = thing.AddComponent<TrackMarker>();
                marker.location = At(graph, o["at"]);
                thing.transform.position = WorldTransformer.GameToWorld(marker.PositionRotation.Value.Position);
            }
            else
            {
                thing.transform.position = WorldTransformer.GameToWorld(V(o["pos"]));
            }
            return thing;
        }

        private static TrackSpan[] Spans(Graph graph, GameObject on, JObject o)
        {
            TrackSpan span = on.AddComponent<TrackSpan>();
            foreach (JToken id in o["segments"] ?? new JArray()) span.segments.Add(Segment(graph, id));
            return new[] { span };
        }

        private static Vector3 Center(TrackSpan[] spans)
        {
            List<Vector3> points = spans.SelectMany(s => s.GetPoints()).ToList();
            if (points.Count == 0) return Vector3.zero;
            Vector3 sum = Vector3.zero;
            foreach (Vector3 p in points) sum += p;
            return sum / points.Count;
        }

        private static Location At(Graph graph, JToken at)
        {
            return new Location(Segment(graph, at["segment"]), (float?)at["distance"] ?? 0f,
                (string)at["end"] == "B" ? TrackSegment.End.B : TrackSegment.End.A);
        }

        private static TrackNode Node(Graph graph, JToken id)
        {
            return graph.nodes.TryGetValue((string)id, out TrackNode node) ? node : throw new InvalidDataException("No node " + id);
        }

        private static TrackSegment Segment(Graph graph, JToken id)
        {
            return graph.Segment((string)id) ?? throw new InvalidDataException("No segment " + id);
        }

        private static Vector3 V(JToken p)
        {
            return p == null ? Vector3.zero : new Vector3((float)p[0], (float)p[1], (float)p[2]);
        }

        private static Color Hex(string text)
        {
            if (string.IsNullOrEmpty(text) || text.Length != 7 || text[0] != '#') return Color.white;
            int rgb = int.Parse(text.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return new Color(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f);
        }
    }
}
