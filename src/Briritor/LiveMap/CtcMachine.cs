/*
 * Builds a cached, sorted picture of the CTC panel and turns it into track JSON, short state
 * strings and lever requests. Load scans the scene's interlockings, builders and panel groups into
 * two static lists, and it rebuilds them only after Forget or when the version passed in changes.
 * Most entry points call Load first, so callers must pass the same version they use elsewhere.
 * Interlockings are sorted by id, and each column points into that list by index, so the indexes
 * written by WriteTrack match those returned by InterlockingOf. States lists lamps in the same
 * per-column order in which WriteTrack lists lamp colours.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using KeyValue.Runtime;
using TMPro;
using Track;
using Track.Signals;
using UnityEngine;

namespace Briritor.LiveMap
{
    // The game's CTC machine, read column by column off its panel: the levers, the lamps and the interlockings they work.
    internal static class CtcMachine
    {
        /// <summary>
        /// One panel group tied to a known interlocking, holding the facts read off it. Store is
        /// the nearest KeyValueObject above the group, inactive ones included, and every knob and
        /// lamp value is read from it or written to it.
        /// </summary>
        internal sealed class Column
        {
            internal CTCPanelGroup Group;
            internal CTCInterlocking Interlocking;
            internal int InterlockingIndex;
            internal KeyValueObject Store;
            internal bool HasSwitch;
            internal bool HasSignal;
            internal string SwitchNumber;
            internal string SignalNumber;
            internal string LeftLabel;
            internal string RightLabel;
            /// <summary>
            /// The number of switch lamps at the front of Lamps; every lamp after them is a signal
            /// lamp.
            /// </summary>
            internal int SwitchLamps;
            /// <summary>
            /// The builder's start number times 1000 plus the element's position, or int.MaxValue
            /// when no builder lists the interlocking.
            /// </summary>
            internal int Order;
            internal readonly List<CTCPanelLamp> Lamps = new List<CTCPanelLamp>();
        }

        private static int _version;
        private static bool _loaded;
        private static List<CTCInterlocking> _interlockings = new List<CTCInterlocking>();
        private static List<Column> _columns = new List<Column>();

        /// <summary>
        /// These are null when the game has no such private field, and then Exists and Label fall
        /// back or give nothing.
        /// </summary>
        private static readonly FieldInfo SwitchKnobExists = typeof(CTCPanelGroup).GetField("_switchKnobExists", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo SignalKnobExists = typeof(CTCPanelGroup).GetField("_signalKnobExists", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo LeftLabelField = typeof(CTCPanelKnob).GetField("leftLabel", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo RightLabelField = typeof(CTCPanelKnob).GetField("rightLabel", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Clears the loaded flag, so the next Load rebuilds whatever version it is given.
        /// </summary>
        internal static void Forget()
        {
            _loaded = false;
            _interlockings = new List<CTCInterlocking>();
            _columns = new List<Column>();
        }

        internal static void Load(int version)
        {
            // A rebuild happens only when nothing is cached or the version differs from the one
            // cached.
            if (_loaded && _version == version) return;
            // Both lists are built in locals and published together at the end, so readers never
            // see half a rebuild.
            var interlockings = new List<CTCInterlocking>();
            var columns = new List<Column>();
            try
            {
                IReadOnlyDictionary<string, CTCInterlocking> all = CTCPanelController.Shared?.AllInterlockings;
                if (all != null)
                    foreach (CTCInterlocking interlocking in all.Values)
                        if (interlocking != null && !string.IsNullOrEmpty(interlocking.id)) interlockings.Add(interlocking);
                // The ordinal sort by id gives each interlocking a fixed index, and the dictionary
                // below maps each id back to that index.
                interlockings.Sort((a, b) => string.CompareOrdinal(a.id, b.id));
                var index = new Dictionary<string, int>();
                for (int i = 0; i < interlockings.Count; i++) index[interlockings[i].id] = i;
                // Panel order: the builder's start number, then the element's place on it.
                var order = new Dictionary<string, int>();
                foreach (CTCPanelBuilder builder in UnityEngine.Object.FindObjectsByType<CTCPanelBuilder>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                {
                    if (builder == null || builder.elements == null) continue;
                    for (int p = 0; p < builder.elements.Count; p++)
                    {
                        string id = builder.elements[p].interlocking != null ? builder.elements[p].interlocking.id : null;
                        // The first builder found claims an id, and later ones are ignored. For
                        // example, start number 3 and position 7 give 3007. Builders come back
                        // unsorted, so when two builders list the same id, which one wins is not
                        // fixed.
                        if (!string.IsNullOrEmpty(id) && !order.ContainsKey(id)) order[id] = builder.startNumber * 1000 + p;
                    }
                }
                foreach (CTCPanelGroup group in UnityEngine.Object.FindObjectsByType<CTCPanelGroup>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                {
                    int at;
                    // Groups with no interlocking id, or whose interlocking isn't among those read
                    // above, get no column.
                    if (group == null || string.IsNullOrEmpty(group.interlockingId) || !index.TryGetValue(group.interlockingId, out at)) continue;
                    var column = new Column
                    {
                        Group = group,
                        Interlocking = interlockings[at],
                        InterlockingIndex = at,
                        Store = group.GetComponentInParent<KeyValueObject>(true),
                        HasSwitch = Exists(group, group.switchKnob, SwitchKnobExists),
                        HasSignal = Exists(group, group.signalKnob, SignalKnobExists),
                        SwitchNumber = group.switchKnob != null ? group.switchKnob.displayNumber : null,
                        SignalNumber = group.signalKnob != null ? group.signalKnob.displayNumber : null,
                        LeftLabel = Label(group.signalKnob, LeftLabelField),
                        RightLabel = Label(group.signalKnob, RightLabelField),
                    };
                    CTCPanelColumnPrefab prefab = group.GetComponent<CTCPanelColumnPrefab>();
                    if (prefab != null)
                    {
                        if (prefab.switchLamps != null)
                            foreach (CTCPanelLamp lamp in prefab.switchLamps)
                                if (lamp != null) column.Lamps.Add(lamp);
                        // The count is taken between the two loops, so it counts only the non-null
                        // switch lamps. A group without the prefab has no lamps and a count of 0.
                        column.SwitchLamps = column.Lamps.Count;
                        if (prefab.signalLamps != null)
                            foreach (CTCPanelLamp lamp in prefab.signalLamps)
                                if (lamp != null) column.Lamps.Add(lamp);
                    }
                    int place;
                    column.Order = order.TryGetValue(group.interlockingId, out place) ? place : int.MaxValue;
                    columns.Add(column);
                }
                // Columns sort by panel order, then by the first number that parses, then by
                // interlocking id. Two unlisted columns numbered "12" and "5" both have
                // int.MaxValue, so the numbers decide and 5 comes first, where a string comparison
                // would put "12" first.
                columns.Sort((a, b) =>
                {
                    if (a.Order != b.Order) return a.Order.CompareTo(b.Order);
                    int byNumber = Number(a).CompareTo(Number(b));
                    return byNumber == 0 ? string.CompareOrdinal(a.Interlocking.id, b.Interlocking.id) : byNumber;
                });
            }
            catch (Exception e)
            {
                // A failure still publishes empty lists and marks this version as loaded, so the
                // scene is read again only after a version change or Forget.
                LiveMapMod.Log?.Warning("Live map: couldn't read the CTC machine: " + e.Message);
                interlockings = new List<CTCInterlocking>();
                columns = new List<Column>();
            }
            _interlockings = interlockings;
            _columns = columns;
            _version = version;
            _loaded = true;
        }

        internal static int Count(int version)
        {
            Load(version);
            return _columns.Count;
        }

        internal static int InterlockingOf(CTCSignal signal, int version)
        {
            Load(version);
            try
            {
                CTCInterlocking interlocking = signal != null ? signal.Interlocking : null;
                // The interlocking's position in the sorted list, or -1 when the signal is null,
                // the interlocking isn't listed, or reading it throws.
                return interlocking != null ? _interlockings.IndexOf(interlocking) : -1;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// Writes "ctc": {"il": [[id, name], ...], "col": [...]}. Each column is [interlocking
        /// index, switch number, signal number, has switch, has signal, switch lamp colours, signal
        /// lamp colours, [switch indexes], left label, right label]. With no columns, nothing is
        /// written and the key is missing.
        /// </summary>
        internal static void WriteTrack(JsonOut j, int version, Func<TrackNode, int> switchIndex)
        {
            Load(version);
            if (_columns.Count == 0) return;
            j.Name("ctc").Obj().Name("il").Arr();
            foreach (CTCInterlocking interlocking in _interlockings)
            {
                string name = null;
                // A display name that throws or is empty is replaced by the id.
                try { name = interlocking.displayName; }
                catch (Exception) { }
                j.Arr().Val(interlocking.id).Val(string.IsNullOrEmpty(name) ? interlocking.id : name).EndArr();
            }
            j.EndArr().Name("col").Arr();
            foreach (Column column in _columns)
            {
                j.Arr().Val(column.InterlockingIndex).Val(column.SwitchNumber ?? "").Val(column.SignalNumber ?? "")
                    .Val(column.HasSwitch ? 1 : 0).Val(column.HasSignal ? 1 : 0)
                    .Val(Colours(column, 0, column.SwitchLamps)).Val(Colours(column, column.SwitchLamps, column.Lamps.Count));
                j.Arr();
                try
                {
                    // Switches that switchIndex maps below 0 are left out. An exception cuts the
                    // list short, but the inner array is still closed.
                    if (column.Group.switches != null)
                        foreach (TrackNode node in column.Group.switches)
                        {
                            int at = node != null ? switchIndex(node) : -1;
                            if (at >= 0) j.Val(at);
                        }
                }
                catch (Exception) { }
                j.EndArr().Val(column.LeftLabel ?? "").Val(column.RightLabel ?? "").EndArr();
            }
            j.EndArr().EndObj();
        }

        /// <summary>
        /// Returns false with null strings when there is no controller or no columns. Mode is 1 in
        /// CTC and 0 otherwise.
        /// </summary>
        internal static bool States(int version, out int mode, out string levers, out string lamps)
        {
            Load(version);
            mode = 0;
            levers = lamps = null;
            CTCPanelController controller = CTCPanelController.Shared;
            if (controller == null || _columns.Count == 0) return false;
            mode = controller.SystemMode == SystemMode.CTC ? 1 : 0;
            // Two characters per column, switch lever then signal lever, with '-' for a lever the
            // column lacks.
            char[] knobs = new char[_columns.Count * 2];
            // The capacity is only a guess at five lamps per column. The list grows as needed.
            var lit = new List<char>(_columns.Count * 5);
            for (int i = 0; i < _columns.Count; i++)
            {
                Column column = _columns[i];
                // A switch lever reads 0 or 1 and a signal lever 0 to 2. Anything outside that
                // range becomes '0'. A stored signal value of 2 gives '2', and 3 gives '0'.
                knobs[i * 2] = column.HasSwitch ? Digit(Read(column.Store, column.Group.switchKnob), 1) : '-';
                knobs[i * 2 + 1] = column.HasSignal ? Digit(Read(column.Store, column.Group.signalKnob), 2) : '-';
                // One '1' or '0' per lamp, in the same order that Colours wrote them in
                // WriteTrack.
                foreach (CTCPanelLamp lamp in column.Lamps)
                    lit.Add(Lit(column.Store, lamp) ? '1' : '0');
            }
            levers = new string(knobs);
            lamps = new string(lit.ToArray());
            return true;
        }

        internal static Column At(int index, int version)
        {
            Load(version);
            // Out-of-range indexes give null rather than throwing.
            if (index < 0 || index >= _columns.Count) return null;
            return _columns[index];
        }

        internal static bool HasMachine(int version)
        {
            // Count, and so Load, runs only when a controller exists.
            return CTCPanelController.Shared != null && Count(version) > 0;
        }

        // Sets the column's levers, then codes its interlocking: null when the game took it, otherwise why not.
        internal static string Code(Column column, int? signal, int? setting)
        {
            // Code doesn't call Load. It works on whatever columns were loaded last.
            CTCPanelController controller = CTCPanelController.Shared;
            if (controller == null) return "This railroad has no CTC machine.";
            if (controller.SystemMode != SystemMode.CTC) return "The machine is on ABS in the game.";
            if (column.Store == null) return "The game couldn't reach that lever.";
            // The lever values are written before the interlocking is asked, so they stay set even
            // when coding fails.
            if (setting.HasValue && column.HasSwitch)
                column.Store[CTCKeys.Knob(column.Group.switchKnob.knobId)] = Value.Int(setting.Value);
            if (signal.HasValue && column.HasSignal)
                column.Store[CTCKeys.Knob(column.Group.signalKnob.knobId)] = Value.Int(signal.Value);
            var switches = new List<(TrackNode, SwitchSetting)>();
            CTCInterlocking.CodeFailureReason reason = default;
            // Every column sharing this interlocking adds its switches, each at its own column's
            // switch lever. This column's switch lever is read back after the write above, so a
            // new setting takes part.
            foreach (Column other in _columns)
            {
                if (other.Interlocking != column.Interlocking || other.Group.switches == null) continue;
                SwitchSetting position = (SwitchSetting)Read(other.Store, other.Group.switchKnob);
                foreach (TrackNode node in other.Group.switches)
                    switches.Add((node, position));
            }
            // The direction is read back from the store, so when no signal value is given the
            // lever's current position is used.
            SignalDirection direction = (SignalDirection)Read(column.Store, column.Group.signalKnob);
            if (column.Interlocking.Code(direction, switches, ref reason)) return null;
            // Failure reasons the game adds later fall through to the generic message.
            switch (reason)
            {
                case CTCInterlocking.CodeFailureReason.Occupied:
                    return "A train is in the way.";
                case CTCInterlocking.CodeFailureReason.NoRoute:
                    return "No route lined that way.";
                case CTCInterlocking.CodeFailureReason.TrafficDirection:
                    return "Traffic is set against it.";
                default:
                    return "The interlocking didn't take it.";
            }
        }

        /// <summary>
        /// Falls back to the id when the display name is empty, and gives null when reading it
        /// throws.
        /// </summary>
        internal static string Name(Column column)
        {
            try
            {
                string name = column.Interlocking.displayName;
                return string.IsNullOrEmpty(name) ? column.Interlocking.id : name;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Gives 0 for a missing store, knob or knob id, or when the read throws. For switches and
        /// signals, 0 is also the first setting.
        /// </summary>
        private static int Read(KeyValueObject store, CTCPanelKnob knob)
        {
            if (store == null || knob == null || string.IsNullOrEmpty(knob.knobId)) return 0;
            try
            {
                Value value = store[CTCKeys.Knob(knob.knobId)];
                return value.IntValue;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// The lamp's mode chooses the key, and the lamp is lit when the stored int equals its
        /// filter value. Unknown modes, a missing target or a failed read all leave it dark.
        /// </summary>
        private static bool Lit(KeyValueObject store, CTCPanelLamp lamp)
        {
            if (store == null || string.IsNullOrEmpty(lamp.targetId)) return false;
            try
            {
                string key;
                switch (lamp.mode)
                {
                    case CTCPanelLamp.Mode.BlockTrafficFilter:
                        key = CTCKeys.BlockTrafficFilter(lamp.targetId);
                        break;
                    case CTCPanelLamp.Mode.SwitchPosition:
                        key = CTCKeys.SwitchPosition(lamp.targetId);
                        break;
                    case CTCPanelLamp.Mode.BlockOccupancy:
                        key = CTCKeys.BlockOccupancy(lamp.targetId);
                        break;
                    case CTCPanelLamp.Mode.InterlockingDirection:
                        key = CTCKeys.InterlockingDirection(lamp.targetId);
                        break;
                    default:
                        return false;
                }
                return store[key].IntValue == lamp.filterValue;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Keeps a lever value to one digit. With a most of 1, a value of 1 gives '1', and -1 or 2
        /// give '0'.
        /// </summary>
        private static char Digit(int value, int most)
        {
            if (value < 0 || value > most) return '0';
            return (char)('0' + value);
        }

        /// <summary>
        /// One letter per lamp in the range from (inclusive) to (exclusive). Red, green and yellow
        /// become R, G and Y, and any other colour becomes W. Math.Max gives an empty string when
        /// to is below from.
        /// </summary>
        private static string Colours(Column column, int from, int to)
        {
            char[] colours = new char[Math.Max(0, to - from)];
            for (int i = from; i < to; i++)
            {
                switch (column.Lamps[i].color)
                {
                    case CTCPanelLamp.Color.Red: colours[i - from] = 'R'; break;
                    case CTCPanelLamp.Color.Green: colours[i - from] = 'G'; break;
                    case CTCPanelLamp.Color.Yellow: colours[i - from] = 'Y'; break;
                    default: colours[i - from] = 'W'; break;
                }
            }
            return new string(colours);
        }

        /// <summary>
        /// The group's private flag decides when it can be read. When the field is missing or the
        /// read throws, the knob's own active state decides.
        /// </summary>
        private static bool Exists(CTCPanelGroup group, CTCPanelKnob knob, FieldInfo flag)
        {
            if (knob == null) return false;
            try
            {
                if (flag != null) return (bool)flag.GetValue(group);
            }
            catch (Exception) { }
            return knob.gameObject.activeSelf;
        }

        /// <summary>
        /// Returns the label's trimmed text, or null when the knob, field or label is missing, the
        /// text is empty, or the read throws.
        /// </summary>
        private static string Label(CTCPanelKnob knob, FieldInfo field)
        {
            if (knob == null || field == null) return null;
            try
            {
                TMP_Text label = field.GetValue(knob) as TMP_Text;
                string text = label != null ? label.text : null;
                return string.IsNullOrEmpty(text) ? null : text.Trim();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The switch number is tried before the signal number. Columns with neither parseable get
        /// int.MaxValue and sort after every numbered one.
        /// </summary>
        private static int Number(Column column)
        {
            foreach (string text in new[] { column.SwitchNumber, column.SignalNumber })
            {
                int number;
                if (int.TryParse(text, out number)) return number;
            }
            return int.MaxValue;
        }
    }
}
