/*
 * Maps text ids to small numbers counting up from 1, giving a repeated id its first number and 0
 * to a null or empty id; numbers map back to ids by search.
 */
using System.Collections.Generic;

namespace Briritor.LiveMap
{
    /// <summary>
    /// Short numbers standing in for text ids, handed out in order from 1 (0 for no id).
    /// </summary>
    internal sealed class Ids
    {
        private readonly Dictionary<string, int> _numbers = new Dictionary<string, int>();
        private int _next = 1;

        internal int Of(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return 0;
            }
            if (_numbers.TryGetValue(id, out int number))
            {
                return number;
            }
            // A new id takes the next number: after "a" got 1 and "b" got 2, "c" gets 3.
            number = _next++;
            _numbers[id] = number;
            return number;
        }

        internal string IdOf(int number)
        {
            // This is a linear scan, and a number never handed out (0 included) gives null.
            foreach (KeyValuePair<string, int> pair in _numbers)
            {
                if (pair.Value == number)
                {
                    return pair.Key;
                }
            }
            return null;
        }
    }
}
