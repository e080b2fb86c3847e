using System;
using System.Collections.Generic;

namespace VoiceRadio
{
    /// <summary>The parts of the tuner panel that catch a click.</summary>
    internal enum RadioPart
    {
        Antenna = 0, Knob = 1, Body = 2, Led = 3, Brand = 4, Collapse = 5, Close = 6,
        Lcd = 7, LcdCh = 8, LcdNumber = 9, LcdName = 10, LcdStatus = 11,
        Prev = 12, Next = 13, Key = 14,
    }

    /// <summary>One clickable box of the panel, in panel points with its own top-left at 0,0.</summary>
    internal struct RadioRect
    {
        public RadioPart Part;
        public int Index;
        public float X, Y, W, H;

        public bool Contains(float x, float y)
        {
            // Half-open on the right and bottom, so two boxes sharing an edge never both claim a
            // point on it.
            return x >= X && x < X + W && y >= Y && y < Y + H;
        }
    }

    /// <summary>
    /// Where each part of the tuner panel sits, written down once.
    /// </summary>
    /// <remarks>
    /// Everything that has to agree about the panel's shape reads this: what is painted, what a click
    /// turns into, and which clicks fall on the panel at all.
    ///
    /// No game types in this file.
    /// </remarks>
    internal static class RadioPanelLayout
    {
        public const float Width = 150f;
        /// <summary>Top of the body; the antenna and the knob stand above it.</summary>
        public const float BodyTop = 40f;
        /// <summary>Side length of the collapse and close boxes.</summary>
        public const float Edge = 18f;

        public static float Height(bool keypad)
        {
            // Without the keypad the bottom is the Prev/Next row at 136+28=164, plus 10. With it,
            // the last key row ends at 172+2·28+24=252, plus 10.
            return keypad ? 262f : 174f;
        }

        /// <summary>
        /// Fills <paramref name="parts"/> for a panel of the given shape. Boxes are opaque: what a click
        /// lands on belongs to that one box and to nothing under it.
        /// </summary>
        public static void Build(List<RadioRect> parts, bool keypad)
        {
            parts.Clear();
            float height = Height(keypad);

            // Order matters: Hit searches from the end, so a box added later answers before one
            // added earlier where they overlap.
            Add(parts, RadioPart.Antenna, 20f, 0f, 14f, 50f);
            Add(parts, RadioPart.Knob, 104f, 24f, 26f, 22f);

            Add(parts, RadioPart.Body, 0f, BodyTop, Width, height - BodyTop);
            Add(parts, RadioPart.Led, 13f, 52f, 9f, 9f);
            Add(parts, RadioPart.Brand, 28f, 47f, 70f, 19f);
            Add(parts, RadioPart.Collapse, 103f, 47f, Edge, Edge);
            Add(parts, RadioPart.Close, 123f, 47f, Edge, Edge);

            Add(parts, RadioPart.Lcd, 12f, 70f, 126f, 58f);
            Add(parts, RadioPart.LcdCh, 16f, 74f, 30f, 11f);
            Add(parts, RadioPart.LcdNumber, 16f, 84f, 30f, 40f);
            Add(parts, RadioPart.LcdName, 51f, 76f, 83f, 26f);
            Add(parts, RadioPart.LcdStatus, 51f, 104f, 83f, 16f);

            Add(parts, RadioPart.Prev, 12f, 136f, 60f, 28f);
            Add(parts, RadioPart.Next, 78f, 136f, 60f, 28f);

            if (keypad)
            {
                for (int i = 0; i < ChannelPlan.Channels; i++)
                {
                    // Keys 1 to 9 in a 3×3 grid: 38 wide with 6 between, at columns 12, 56 and
                    // 100. The last column ends at 138, leaving the same 12 margin as on the left.
                    var key = new RadioRect { Part = RadioPart.Key, Index = i + 1, X = 12f + (i % 3) * 44f, Y = 172f + (i / 3) * 28f, W = 38f, H = 24f };
                    parts.Add(key);
                }
            }
        }

        private static void Add(List<RadioRect> parts, RadioPart part, float x, float y, float w, float h)
        {
            parts.Add(new RadioRect { Part = part, X = x, Y = y, W = w, H = h });
        }

        /// <summary>Parts a click can do something with.</summary>
        public static bool Clickable(RadioPart part)
        {
            return part == RadioPart.Knob || part == RadioPart.Collapse || part == RadioPart.Close
                || part == RadioPart.Prev || part == RadioPart.Next || part == RadioPart.Key;
        }

        /// <summary>The clickable part under a point.</summary>
        public static bool Hit(IList<RadioRect> parts, float x, float y, out RadioRect hit)
        {
            for (int i = parts.Count - 1; i >= 0; i--) // later boxes draw on top, so they answer first
            {
                if (Clickable(parts[i].Part) && parts[i].Contains(x, y))
                {
                    hit = parts[i];
                    return true;
                }
            }

            hit = default;
            return false;
        }

        /// <summary>
        /// Whether a point falls on the panel's body at all, button or not.
        /// </summary>
        /// <remarks>
        /// Only the body, the antenna and the knob count, so a click in the empty corners of the
        /// panel's rectangle beside the antenna does not belong to the panel.
        /// </remarks>
        public static bool Inside(IList<RadioRect> parts, float x, float y)
        {
            for (int i = 0; i < parts.Count; i++)
            {
                RadioPart part = parts[i].Part;
                if ((part == RadioPart.Body || part == RadioPart.Antenna || part == RadioPart.Knob) && parts[i].Contains(x, y))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Puts a panel on screen: its own remembered place if set, otherwise near the right edge a
        /// little below the middle. Either way it is kept on screen.
        /// </summary>
        /// <param name="x">Left edge if set, -1 if not.</param>
        /// <param name="y">Top edge if set, -1 if not.</param>
        public static void Place(ref float x, ref float y, bool keypad, float screenW, float screenH)
        {
            float height = Height(keypad);
            // Negative or NaN means no remembered place. On 1920×1080 with the keypad, the default
            // is x=1752 and y=604.8-131=473.8.
            if (x < 0 || y < 0 || float.IsNaN(x) || float.IsNaN(y))
            {
                x = screenW - Width - Edge;
                y = (screenH * 0.56f) - (height * 0.5f);
            }

            // If the screen is smaller than the panel, Max wins and the top-left corner stays on
            // screen.
            x = Math.Max(0, Math.Min(x, screenW - Width));
            y = Math.Max(0, Math.Min(y, screenH - height));
        }

        /// <summary>The channel before/after, wrapping. 9 next is 1.</summary>
        public static int Step(int channel, int delta)
        {
            // Only the sign of delta counts, and zero counts as forward, so every call moves
            // exactly one channel.
            int next = channel + (delta < 0 ? -1 : 1);
            // A channel outside 1..9 also lands back in range. 12 steps to 13, which wraps to 1.
            if (next < 1) next = ChannelPlan.Channels;
            if (next > ChannelPlan.Channels) next = 1;
            return next;
        }

        /// <summary>A channel's name on the LCD, in upper case; CHANNEL when it has none.</summary>
        public static string NameText(string name)
        {
            name = (name ?? "").Trim();
            return name.Length == 0 ? "CHANNEL" : name.ToUpperInvariant();
        }

        /// <summary>
        /// What the LCD says about what is happening on the tuned channel.
        /// </summary>
        /// <remarks>
        /// Precedence is fixed: hovering a numbered spot beats everything, then transmit and receive,
        /// then the room counts. With one player there is no one to count.
        /// </remarks>
        public static string Status(int hoverChannel, string hoverName, bool transmitting, string receiving, bool multiplayer, int others)
        {
            if (hoverChannel > 0)
            {
                hoverName = (hoverName ?? "").Trim();
                // With no name given this reads, for example, "GO TO CH 3".
                return hoverName.Length > 0 ? "GO " + hoverChannel + " " + hoverName.ToUpperInvariant() : "GO TO CH " + hoverChannel;
            }

            if (transmitting) return "TX";
            if (!string.IsNullOrEmpty(receiving)) return "RX " + receiving.Trim().ToUpperInvariant();
            if (!multiplayer) return "READY";
            // A negative count reads the same as none.
            if (others <= 0) return "NO ONE ELSE";
            if (others == 1) return "1 OTHER HERE";
            return others + " OTHERS HERE";
        }
    }
}
