// Stands in for the game's signal classes (namespace Track.Signals): a small CTC machine of blocks,
// interlockings, signals and a panel of levers and lamps, and the players' signs. StandIn.World
// builds them from the world file and keeps the panel's lamps in step with the track.
using System;
using System.Collections.Generic;
using Game.State;
using KeyValue.Runtime;
using Model;
using TMPro;
using UnityEngine;

namespace Track.Signals
{
    public enum SystemMode { ABS, CTC }

    public enum SwitchSetting { Normal, Reversed }

    public enum SignalDirection { None, Right, Left }

    public enum SignalAspect { Stop, Approach, Clear }

    // The panel's keys in its key-value store.
    public static class CTCKeys
    {
        public static string Knob(string knobId) => "knob." + knobId;
        public static string BlockTrafficFilter(string blockId) => "traffic." + blockId;
        public static string SwitchPosition(string switchId) => "switch." + switchId;
        public static string BlockOccupancy(string blockId) => "occupied." + blockId;
        public static string InterlockingDirection(string interlockingId) => "direction." + interlockingId;
    }

    public class CTCPanelController : MonoBehaviour
    {
        public static CTCPanelController Shared { get; internal set; }

        internal readonly Dictionary<string, CTCBlock> blocks = new Dictionary<string, CTCBlock>();
        internal readonly Dictionary<string, CTCInterlocking> interlockings = new Dictionary<string, CTCInterlocking>();
        // The store the panel's levers and lamps are read from.
        internal KeyValueObject store;

        public IReadOnlyDictionary<string, CTCBlock> AllBlocks => blocks;
        public IReadOnlyDictionary<string, CTCInterlocking> AllInterlockings => interlockings;
        public SystemMode SystemMode { get; internal set; }

        // The lamps' sources: where the switches lie and which blocks are occupied. A signal drops
        // to stop once its block is occupied.
        internal void Refresh()
        {
            if (store == null) return;
            foreach (CTCInterlocking interlocking in interlockings.Values)
                foreach (TrackNode node in interlocking.switches)
                    store[CTCKeys.SwitchPosition(node.id)] = Value.Int(node.isThrown ? 1 : 0);
            foreach (CTCBlock block in blocks.Values)
                store[CTCKeys.BlockOccupancy(block.id)] = Value.Int(block.IsOccupied ? 1 : 0);
            foreach (CTCSignal signal in FindObjectsByType<CTCSignal>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (signal.block != null && signal.block.IsOccupied) signal.CurrentAspect = SignalAspect.Stop;
        }
    }

    public class CTCBlock : MonoBehaviour
    {
        public string id;

        // Occupied while any car's body stands on the block's track.
        public bool IsOccupied
        {
            get
            {
                TrainController trains = TrainController.Shared;
                if (trains == null) return false;
                HashSet<TrackSegment> track = new HashSet<TrackSegment>();
                foreach (TrackSpan span in GetComponentsInChildren<TrackSpan>(true))
                    track.UnionWith(span.GetSegments());
                foreach (Car car in trains.Cars)
                    if (car.OnAny(track)) return true;
                return false;
            }
        }
    }

    public class CTCInterlocking : MonoBehaviour
    {
        public enum CodeFailureReason { None, Occupied, NoRoute, TrafficDirection }

        public string id;
        public string displayName;

        internal readonly List<TrackNode> switches = new List<TrackNode>();
        internal readonly List<CTCBlock> blocks = new List<CTCBlock>();

        // Lines the switches as given and clears the signals that face the direction, unless a
        // car stands on the interlocking's track.
        public bool Code(SignalDirection direction, List<(TrackNode, SwitchSetting)> switchSettings, ref CodeFailureReason reason)
        {
            foreach (CTCBlock block in blocks)
                if (block.IsOccupied)
                {
                    reason = CodeFailureReason.Occupied;
                    return false;
                }
            foreach ((TrackNode node, SwitchSetting setting) in switchSettings)
                if (node != null) node.isThrown = setting == SwitchSetting.Reversed;
            foreach (CTCSignal signal in FindObjectsByType<CTCSignal>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (signal.Interlocking == this)
                    signal.CurrentAspect = direction != SignalDirection.None && signal.direction == direction ? SignalAspect.Clear : SignalAspect.Stop;
            CTCPanelController panel = CTCPanelController.Shared;
            if (panel != null && panel.store != null)
            {
                panel.store[CTCKeys.InterlockingDirection(id)] = Value.Int((int)direction);
                panel.Refresh();
            }
            reason = CodeFailureReason.None;
            return true;
        }
    }

    public class CTCSignal : MonoBehaviour
    {
        public string id;
        public SignalDirection direction;

        // The block the signal guards.
        internal CTCBlock block;

        public string DisplayName { get; internal set; }
        public SignalAspect CurrentAspect { get; internal set; }
        public CTCInterlocking Interlocking { get; internal set; }
    }

    public class CTCPanelBuilder : MonoBehaviour
    {
        public class Element
        {
            public CTCInterlocking interlocking;
        }

        public int startNumber;
        public List<Element> elements = new List<Element>();
    }

    public class CTCPanelKnob : MonoBehaviour
    {
        public string knobId;
        public string displayNumber;
        private TMP_Text leftLabel;
        private TMP_Text rightLabel;

        internal void Labels(TMP_Text left, TMP_Text right)
        {
            leftLabel = left;
            rightLabel = right;
        }
    }

    public class CTCPanelLamp : MonoBehaviour
    {
        public enum Mode { BlockTrafficFilter, SwitchPosition, BlockOccupancy, InterlockingDirection }

        public enum Color { White, Red, Green, Yellow }

        public Mode mode;
        public string targetId;
        public int filterValue;
        public Color color;
    }

    public class CTCPanelColumnPrefab : MonoBehaviour
    {
        public List<CTCPanelLamp> switchLamps = new List<CTCPanelLamp>();
        public List<CTCPanelLamp> signalLamps = new List<CTCPanelLamp>();
    }

    // One column of the panel: the levers that work one interlocking.
    public class CTCPanelGroup : MonoBehaviour
    {
        public string interlockingId;
        public CTCPanelKnob switchKnob;
        public CTCPanelKnob signalKnob;
        public List<TrackNode> switches = new List<TrackNode>();
        private bool _switchKnobExists;
        private bool _signalKnobExists;

        internal void Knobs(bool switchKnobExists, bool signalKnobExists)
        {
            _switchKnobExists = switchKnobExists;
            _signalKnobExists = signalKnobExists;
        }
    }

    // The signs players have put up, by id.
    public class SignController : MonoBehaviour
    {
        public static SignController Shared { get; internal set; }

        private readonly Dictionary<string, Game.Messages.PlayerSign> _playerSigns = new Dictionary<string, Game.Messages.PlayerSign>();

        internal void Add(string id, Game.Messages.PlayerSign sign) => _playerSigns[id] = sign;
    }
}
