using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using Model;
using RollingStock;

namespace Briritor.LiveMap
{
    /// <summary>One line of a tooltip: a state, a reading with a mark, or a condition gauge.</summary>
    internal sealed class TipLine { public TipLineKind Kind; public string Text; public uint Tone; public float Percent; public bool Empty; }

    /// <summary>
    /// A tooltip's contents, described rather than drawn.
    /// </summary>
    internal sealed class MapTip
    {
        public string Title;
        public string Model;
        public readonly List<TipLine> Lines = new List<TipLine>();

        public void Line(string text, TipLineKind kind = TipLineKind.Line)
        {
            // Null or empty text adds no line, while State and Gauge always add one.
            if (!string.IsNullOrEmpty(text)) Lines.Add(new TipLine { Kind = kind, Text = text });
        }

        public void State(string text, uint tone) => Lines.Add(new TipLine { Kind = TipLineKind.State, Text = text, Tone = tone });

        public void Gauge(string label, float percent, int level)
            => Lines.Add(new TipLine { Kind = TipLineKind.Gauge, Text = label, Percent = percent,
                Empty = level == 2, Tone = level == 2 ? MapColor.Red : level == 1 ? MapColor.Amber : MapColor.Green });
    }
}
