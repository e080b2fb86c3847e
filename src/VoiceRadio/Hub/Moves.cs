using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace VoiceRadio.Hub
{
    // The pulse's change-set. Each car's front and rear axle grid cells, and each
    // train's speed --- the numbers the offline rule needs (docs/HUB.md). A
    // collection, not fields and not a train: the hub keeps exactly the set a send
    // carries.
    //
    // Every change queues once; a body naming nothing is not sent at all. Removal
    // needs no wire message --- a car the hub still holds when a train stops arriving
    // in full is gone, and that is what forgetting kills.
    internal sealed class Moves
    {
        /// <summary>
        /// This holds the last-sent axle cells per car, [fx,fz,rx,rz], so an unchanged car is not
        /// queued again.
        /// </summary>
        private readonly Dictionary<int, int[]> _cars = new Dictionary<int, int[]>();
        private readonly Dictionary<int, int> _speeds = new Dictionary<int, int>();

        // in change order --- a client may apply them as they arrive
        private readonly List<int[]> _changedCars = new List<int[]>();
        private readonly List<int[]> _changedSpeeds = new List<int[]>();

        internal void Reset()
        {
            // Known values are cleared too, so the next pulse queues every car and speed as a
            // change.
            _cars.Clear();
            _speeds.Clear();
            _changedCars.Clear();
            _changedSpeeds.Clear();
        }

        internal void Begin()
        {
            // Only the queue is cleared. Known values stay, so unchanged cars and speeds are not
            // resent.
            _changedCars.Clear();
            _changedSpeeds.Clear();
        }

        internal bool Car(int id, int fx, int fz, int rx, int rz)
        {
            if (_cars.TryGetValue(id, out int[] have) && have[0] == fx && have[1] == fz && have[2] == rx && have[3] == rz)
                return false;
            // A car seen for the first time gets its array here. After that the same array is
            // updated in place.
            if (have == null) { have = new int[4]; _cars[id] = have; }
            have[0] = fx; have[1] = fz; have[2] = rx; have[3] = rz;
            // The queued entry is a fresh copy. A car moving twice before Begin queues twice, and
            // applying in order leaves the later cells.
            _changedCars.Add(new[] { id, fx, fz, rx, rz });
            return true;
        }

        internal void Speed(int id, int mph)
        {
            if (_speeds.TryGetValue(id, out int have) && have == mph) return;
            _speeds[id] = mph;
            _changedSpeeds.Add(new[] { id, mph });
        }

        internal void Forget(int id)
        {
            // Only position memory is dropped, so if the car comes back with the same cells it
            // still queues as a change. Its speed entry is kept.
            _cars.Remove(id);
        }

        internal int Count => _changedCars.Count + _changedSpeeds.Count;

        internal string Json(long sentMs)
        {
            // Null means there is nothing to send this pulse.
            if (Count == 0) return null;
            var b = new StringBuilder(32 + _changedCars.Count * 32 + _changedSpeeds.Count * 12);
            // The shape is {"t":ms,"c":[[id,fx,fz,rx,rz],...],"s":[[id,mph],...]}, for example
            // {"t":5,"c":[[7,1,2,1,3]],"s":[]}.
            b.Append("{\"t\":").Append(sentMs.ToString(CultureInfo.InvariantCulture)).Append(",\"c\":[");
            for (int i = 0; i < _changedCars.Count; i++)
            {
                int[] c = _changedCars[i];
                if (i > 0) b.Append(',');
                b.Append('[');
                Num(b, c[0]).Append(',');
                Num(b, c[1]).Append(',');
                Num(b, c[2]).Append(',');
                Num(b, c[3]).Append(',');
                Num(b, c[4]).Append(']');
            }
            b.Append("],\"s\":[");
            for (int i = 0; i < _changedSpeeds.Count; i++)
            {
                int[] s = _changedSpeeds[i];
                if (i > 0) b.Append(',');
                b.Append('[');
                Num(b, s[0]).Append(',');
                Num(b, s[1]).Append(']');
            }
            b.Append("]}");
            return b.ToString();
        }

        private static StringBuilder Num(StringBuilder b, int value)
        {
            return b.Append(value.ToString(CultureInfo.InvariantCulture));
        }
    }
}
