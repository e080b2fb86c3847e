// Part of the Unity stand-in: text measuring for IMGUI and fonts. No font file is read; each
// letter gets a plain width from its kind and the font size, so sizes and wrapping come out
// near what a proportional sans-serif face gives.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace StandIn
{
    internal static class GuiText
    {
        private static readonly Regex s_tags = new Regex(@"</?(b|i|size|color)(=[^>]*)?>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // What a style shows: rich-text tags are markup, not letters.
        internal static string Shown(string text, bool richText) =>
            string.IsNullOrEmpty(text) ? "" : richText ? s_tags.Replace(text, "") : text;

        // A letter's advance as a share of the font size.
        internal static float Share(char c)
        {
            if (c == ' ' || c == '\t') return 0.28f;
            if ("il.,:;'|!`".IndexOf(c) >= 0) return 0.26f;
            if ("fjrt()[]{}-\"/\\".IndexOf(c) >= 0) return 0.36f;
            if ("mwMW@%".IndexOf(c) >= 0) return 0.86f;
            if (char.IsDigit(c)) return 0.58f;
            if (char.IsUpper(c)) return 0.66f;
            return 0.54f;
        }

        internal static float Advance(char c, float size, FontStyle style) =>
            Share(c) * size * (style == FontStyle.Bold ? 1.07f : 1f);

        internal static float Width(string line, float size, FontStyle style)
        {
            float w = 0f;
            foreach (char c in line) w += Advance(c, size, style);
            return w;
        }

        internal static float LineHeight(float size) => (float)Math.Ceiling(size * 1.25f);

        // Greedy word wrap into lines no wider than width (a word wider than that stands alone).
        internal static List<string> Wrap(string text, float size, FontStyle style, float width)
        {
            var lines = new List<string>();
            foreach (string para in text.Split('\n'))
            {
                string line = "";
                foreach (string word in para.Split(' '))
                {
                    string tried = line.Length == 0 ? word : line + " " + word;
                    if (line.Length > 0 && Width(tried, size, style) > width) { lines.Add(line); line = word; }
                    else line = tried;
                }
                lines.Add(line);
            }
            return lines;
        }
    }
}
