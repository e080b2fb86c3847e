/*
 * Builds JSON text in a StringBuilder through chained calls. Obj and Arr open a container and push
 * a flag onto the stack, Name writes a quoted key and colon, the Val overloads and Null write
 * values, and EndObj and EndArr pop the flag. Every call that writes goes through Separate, which
 * puts the comma between siblings, so callers never write commas. Each Obj or Arr needs its
 * matching end, and ToString returns whatever has been written so far.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Briritor.LiveMap
{
    /// <summary>Writes JSON text by hand. Every number and piece of text is put through one of
    /// the Val overloads, which write it the way JavaScript reads it.</summary>
    internal sealed class JsonOut
    {
        private readonly StringBuilder _b;
        /// <summary>
        /// One flag per open container, true until that container's first member has been written.
        /// </summary>
        private readonly Stack<bool> _first = new Stack<bool>();
        /// <summary>
        /// Set by Name so that the value after it goes straight after the colon, with no comma.
        /// </summary>
        private bool _afterName;

        internal JsonOut(int capacity = 4096)
        {
            _b = new StringBuilder(capacity);
        }

        internal JsonOut Obj() { Separate(); _b.Append('{'); _first.Push(true); return this; }
        internal JsonOut EndObj() { _first.Pop(); _b.Append('}'); return this; }
        internal JsonOut Arr() { Separate(); _b.Append('['); _first.Push(true); return this; }
        internal JsonOut EndArr() { _first.Pop(); _b.Append(']'); return this; }

        internal JsonOut Name(string name)
        {
            Separate();
            Quote(name);
            _b.Append(':');
            _afterName = true;
            return this;
        }

        internal JsonOut Val(int value) { Separate(); _b.Append(value.ToString(CultureInfo.InvariantCulture)); return this; }
        internal JsonOut Val(long value) { Separate(); _b.Append(value.ToString(CultureInfo.InvariantCulture)); return this; }

        /// <summary>
        /// The default format keeps at most three decimals and drops trailing zeros: 2.5 writes
        /// 2.5, 1.23456 writes 1.235, and 3.0 writes 3.
        /// </summary>
        internal JsonOut Val(double value, string format = "0.###")
        {
            Separate();
            // NaN and infinity have no JSON form, so they're written as 0.
            if (double.IsNaN(value) || double.IsInfinity(value)) { _b.Append('0'); return this; }
            _b.Append(value.ToString(format, CultureInfo.InvariantCulture));
            return this;
        }

        internal JsonOut Val(bool value) { Separate(); _b.Append(value ? "true" : "false"); return this; }

        internal JsonOut Val(string value)
        {
            Separate();
            if (value == null) _b.Append("null");
            else Quote(value);
            return this;
        }

        internal JsonOut Null() { Separate(); _b.Append("null"); return this; }

        public override string ToString()
        {
            return _b.ToString();
        }

        /// <summary>
        /// The after-name case is checked first, so a value never gets its own comma. At top level
        /// nothing is written. Otherwise the first member flips its container's flag, and each
        /// later member gets a comma: Arr, Val(1), Val(2), EndArr gives [1,2].
        /// </summary>
        private void Separate()
        {
            if (_afterName) { _afterName = false; return; }
            if (_first.Count == 0) return;
            if (_first.Peek()) { _first.Pop(); _first.Push(false); return; }
            _b.Append(',');
        }

        private void Quote(string text)
        {
            _b.Append('"');
            foreach (char c in text)
            {
                switch (c)
                {
                    case '"': _b.Append("\\\""); break;
                    case '\\': _b.Append("\\\\"); break;
                    case '\n': _b.Append("\\n"); break;
                    case '\r': _b.Append("\\r"); break;
                    case '\t': _b.Append("\\t"); break;
                    // These are always written as \u escapes, so the text is also safe inside a
                    // <script> tag.
                    case '<': _b.Append("\\u003c"); break;
                    case '>': _b.Append("\\u003e"); break;
                    case '&': _b.Append("\\u0026"); break;
                    case '\u2028': _b.Append("\\u2028"); break;
                    case '\u2029': _b.Append("\\u2029"); break;
                    default:
                        if (c < 32) _b.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else _b.Append(c);
                        break;
                }
            }
            _b.Append('"');
        }
    }
}
