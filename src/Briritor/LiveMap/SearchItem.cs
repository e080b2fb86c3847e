using System;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using Map.Runtime;
using Model;

namespace Briritor.LiveMap
{
    /// <summary>One result of the search box, to be clicked.</summary>
    internal sealed class SearchItem
    {
        public string Kind;
        public string Name;
        public string Detail;
        public int Index;
        /// <summary>
        /// Horizontal position only; no height is kept.
        /// </summary>
        public double X, Z;
    }
}
