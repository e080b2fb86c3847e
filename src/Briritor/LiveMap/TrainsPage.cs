using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Model;
using RollingStock;
using Track;

namespace Briritor.LiveMap
{
    /// <summary>
    /// One row's worth of a train, as seen from when it was last worked out.
    /// </summary>
    internal sealed class TrainRow
    {
        public int Id;
        public string Name;
        public string Speed;
        public string Meta;
        public string To;
        public string Warn;
        public string Wear;
        public uint WarnTone;   // marker's colour
        public bool Moving;
        public readonly List<TipLine> Gauges = new List<TipLine>();
    }

    /// <summary>
    /// A consist with a problem, at the level of its worst one.
    /// </summary>
    internal sealed class ConsistRow
    {
        public int Id;
        public int Level;
        public string Title;
        public string Line;
        public string Problem;
        /// <summary>
        /// Null when the consist has no condition reading to show.
        /// </summary>
        public int? Condition;
    }
}
