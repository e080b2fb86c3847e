using System.Collections.Generic;

namespace VoiceRadio
{
    /// <summary>
    /// The names of the radio's nine channels: what a new player starts with, and the one way every
    /// list and name is made fit to keep, show and send.
    /// </summary>
    internal static class ChannelPlan
    {
        public const int Channels = 9;

        /// <summary>A channel name keeps at most this many characters; the LCD shrinks its font to fit.</summary>
        public const int MaxNameLength = 16;

        public static readonly string[] Defaults =
        {
            "Dispatch", "Mainline", "Yard", "Switching", "Local", "Work train", "Maintenance", "Talk", "Emergency"
        };

        /// <summary>Always nine clean names: a missing list gives the defaults, a short one is filled with
        /// blank names and a long one is cut.</summary>
        public static List<string> Clean(List<string> names)
        {
            var clean = new List<string>(Channels);
            for (int n = 1; n <= Channels; n++)
                clean.Add(names == null ? Defaults[n - 1] : CleanName(Name(names, n)));
            return clean;
        }

        /// <summary>The name of channel 1..9, "" when it has none.</summary>
        public static string Name(IList<string> names, int channel)
        {
            if (names == null || channel < 1 || channel > Channels || channel > names.Count) return "";
            return names[channel - 1] ?? "";
        }

        /// <summary>
        /// A channel name made clean as Protocol makes names (<see cref="Protocol.CleanName"/>) and cut to
        /// <see cref="MaxNameLength"/> characters, so it fits the LCD and the plan packet.
        /// </summary>
        public static string CleanName(string name)
        {
            string clean = Protocol.CleanName(name);
            if (clean.Length <= MaxNameLength) return clean;
            // A character cut in two at the cap goes with its other half.
            return clean.Substring(0, char.IsHighSurrogate(clean[MaxNameLength - 1]) ? MaxNameLength - 1 : MaxNameLength).Trim();
        }
    }
}
