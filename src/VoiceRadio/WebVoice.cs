/*
 * Forwards website voice to whatever handlers are in the two fields. With no handler set, the
 * packet is dropped silently. An exception thrown by a handler is logged once per key and never
 * reaches the caller.
 */
using System;

namespace VoiceRadio
{
    /// <summary>
    /// Routes one decoded voice packet from the website onto the radio, through
    /// handlers that are set elsewhere.
    /// </summary>
    internal static class WebVoice
    {
        internal static Action<string, string, int, float[], int> AddHandler;
        internal static Action<string> EndHandler;

        internal static void Add(string talk, string name, int channel, float[] samples, int count)
        {
            // The field is copied to a local first, so a handler cleared on another thread after
            // the null check is never called as null.
            Action<string, string, int, float[], int> handler = AddHandler;
            if (handler == null) return;
            try { handler(talk, name, channel, samples, count); }
            catch (Exception e)
            {
                Log.WarnOnce("web-voice-add",
                    "Website talk couldn't go on the radio: " + e.GetType().Name + ": " + e.Message);
            }
        }

        internal static void End(string talk)
        {
            Action<string> handler = EndHandler;
            if (handler == null) return;
            try { handler(talk); }
            catch (Exception e)
            {
                Log.WarnOnce("web-voice-end",
                    "Website talk couldn't end: " + e.GetType().Name + ": " + e.Message);
            }
        }
    }
}
