using System;

namespace VoiceRadio
{
    /// <summary>
    /// The doorway for mods that want to hear, or speak on, the radio.
    /// </summary>
    /// <remarks>
    /// Two ways in, for two different jobs:
    /// <list type="bullet">
    /// <item><b>Listen.</b> <c>RadioTap.Audio</c> and its channel and clean variants get each frame of
    /// radio audio with the speaker's name.</item>
    /// <item><b>Speak.</b> <c>RadioTap.TransmitOn</c> puts samples on a channel, and
    /// <c>RadioTap.TransmitTextOn</c> says a line as synthesised speech.</item>
    /// </list>
    /// Until VoiceRadio sets the handlers behind the speaking side, nothing is said and every check
    /// answers no.
    /// </remarks>
    public static class RadioTap
    {
        /// <summary>The sample rate of everything in this class.</summary>
        public const int SampleRate = 16000;

        /// <summary>Version of this interface. A mod can compare this against what it was built for.</summary>
        public const int Version = 6;

        /// <summary>
        /// Whether this player can talk on a channel right now. Number 0 means the one they are tuned to.
        /// </summary>
        internal static Func<int, bool> CanTransmitHandler;

        /// <summary>
        /// Signature: <c>(int channel, string speakerName, float[] samples, int count)</c>. Number 0 is
        /// the channel the player is tuned to.
        /// </summary>
        internal static Action<int, string, float[], int> TransmitHandler;

        /// <summary>Signature: <c>(string speakerName)</c>. Ends that speaker's line on its channel.</summary>
        internal static Action<string> TransmitEndHandler;

        /// <summary>
        /// Whether there is a voice to speak with at all. False means there will be no sound for a line
        /// <see cref="TransmitText"/> is given, so a caller that wanted something said should say it some
        /// other way.
        /// </summary>
        internal static Func<bool> CanSpeakTextHandler;

        /// <summary>
        /// Signature: <c>(int channel, string speakerName, string text, string voice)</c>. Says one line as
        /// synthesised speech on a channel, 0 being the one this player is tuned to, returning whether the
        /// line was accepted. <c>voice</c> is a voice id or name, empty for the radio's own choice.
        /// </summary>
        internal static Func<int, string, string, string, bool> TransmitTextHandler;

        /// <summary>Reads whether the player wants to hear other mods' voices.</summary>
        internal static Func<bool> ModVoicesOnHandler;

        /// <summary>The channel the player is set to read.</summary>
        internal static Func<int> DetectorChannelHandler;

        /// <summary>The name a channel has on the LCD.</summary>
        internal static Func<int, string> ChannelNameHandler;

        /// <summary>The player's own name.</summary>
        public static string LocalName { get; internal set; }

        /// <summary>Whether the player can talk on the channel they are tuned to.</summary>
        public static bool CanTransmit => CanTransmitOn(0);

        /// <summary>Whether the player can talk on a channel right now. 0 is the one they are tuned to.</summary>
        public static bool CanTransmitOn(int channel)
        {
            // Read into a local once, so a handler cleared between the check and the call is never
            // invoked as null. The other wrappers do the same.
            Func<int, bool> handler = CanTransmitHandler;
            // Before VoiceRadio sets the handler, the answer is no.
            if (handler == null) return false;
            try
            {
                return handler(channel);
            }
            catch (Exception ex)
            {
                // The exception stays here, so a failure inside VoiceRadio never surfaces in the
                // calling mod.
                Log.WarnOnce("tap-can", "Couldn't check whether a mod can talk: " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>The channel's name, or empty. Never null, never throws.</summary>
        public static string ChannelName(int channel)
        {
            Func<int, string> handler = ChannelNameHandler;
            if (handler == null) return "";
            try
            {
                // A handler returning null still yields an empty string.
                return handler(channel) ?? "";
            }
            catch (Exception)
            {
                return ""; // the label is just a label; the channel still works
            }
        }

        /// <summary>Puts mono 16 kHz audio on the air as <paramref name="speaker"/>, on the channel the player is tuned to.</summary>
        public static void Transmit(string speaker, float[] samples, int count)
        {
            TransmitOn(0, speaker, samples, count);
        }

        /// <summary>Puts mono 16 kHz audio on a channel as <paramref name="speaker"/>. 0 is the one the player is tuned to.</summary>
        public static void TransmitOn(int channel, string speaker, float[] samples, int count)
        {
            Action<int, string, float[], int> handler = TransmitHandler;
            // With no handler the samples are dropped without a word.
            if (handler == null) return;
            try
            {
                handler(channel, speaker, samples, count);
            }
            catch (Exception ex)
            {
                // Once per reason.
                Log.WarnOnce("tap-transmit", "A mod's voice couldn't go on the radio: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>Ends <paramref name="speaker"/>'s line on its channel.</summary>
        public static void TransmitEnd(string speaker)
        {
            Action<string> handler = TransmitEndHandler;
            if (handler == null) return;
            try
            {
                handler(speaker);
            }
            catch (Exception ex)
            {
                Log.WarnOnce("tap-transmit-end", "A mod's voice couldn't end its line: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>Whether there is a voice to speak with. False means <see cref="TransmitText"/> will say nothing.</summary>
        public static bool CanSpeakText
        {
            get
            {
                Func<bool> handler = CanSpeakTextHandler;
                if (handler == null) return false;
                try
                {
                    return handler();
                }
                catch (Exception ex)
                {
                    Log.WarnOnce("tap-can-speak", "Couldn't check for text-to-speech: " + ex.GetType().Name + ": " + ex.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// Says <paramref name="text"/> on the channel the player is tuned to, synthesised with
        /// <paramref name="voice"/> (empty lets the radio choose). Returns whether the line was accepted;
        /// a line that is not accepted is expected and must not be treated as an error.
        /// </summary>
        public static bool TransmitText(string speaker, string text, string voice)
        {
            return TransmitTextOn(0, speaker, text, voice);
        }

        /// <summary>Says <paramref name="text"/> on a channel. 0 is the one the player is tuned to.</summary>
        public static bool TransmitTextOn(int channel, string speaker, string text, string voice)
        {
            Func<int, string, string, string, bool> handler = TransmitTextHandler;
            if (handler == null) return false;
            try
            {
                return handler(channel, speaker, text, voice);
            }
            catch (Exception ex)
            {
                // Once per reason, as with the audio path: this runs on the caller's cadence.
                Log.WarnOnce("tap-transmit-text", "A mod's text line couldn't start: " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>The channel the player is set to read. 1 if nothing is set or the check fails.</summary>
        internal static int DetectorChannel
        {
            get
            {
                Func<int> handler = DetectorChannelHandler;
                // 1 is the lowest channel. The settings keep the chosen channel within 1..9.
                if (handler == null) return 1;
                try
                {
                    return handler();
                }
                catch (Exception)
                {
                    return 1;
                }
            }
        }

        /// <summary>False if the player has chosen not to hear other mods' voices.</summary>
        internal static bool ModVoicesOn
        {
            get
            {
                Func<bool> handler = ModVoicesOnHandler;
                // Until a handler is set, other mods' voices count as off.
                if (handler == null) return false;
                try
                {
                    return handler();
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Each frame of radio audio: the speaker's name, mono float samples at 16 kHz, and the count.
        /// The buffer may be reused after the handler returns; copy what is needed.
        /// </summary>
        public static event Action<string, float[], int> Audio;

        /// <summary>
        /// The channel the frames of the untagged events are on, passed along to the per-channel events.
        /// </summary>
        public static int Channel { get; internal set; }

        /// <summary>
        /// Signature: <c>(string speakerName, float[] samples, int count)</c>. Like <see cref="Audio"/>,
        /// carrying the clean voice.
        ///
        /// <para>The buffer is shared scratch and is refilled by the next call. Copy what is needed.</para>
        /// </summary>
        public static event Action<string, float[], int> CleanAudio;

        /// <summary>
        /// Someone started or stopped keying.
        /// </summary>
        public static event Action<string, bool> Keyed;

        /// <summary>
        /// Like <see cref="Audio"/>, tagged with the channel the frame is on.
        /// </summary>
        public static event Action<int, string, float[], int> ChannelAudio;

        /// <summary>
        /// Like <see cref="CleanAudio"/>, tagged with the channel.
        /// </summary>
        public static event Action<int, string, float[], int> ChannelCleanAudio;

        /// <summary>Someone started or stopped keying a channel. Mirrors <see cref="Keyed"/>.</summary>
        public static event Action<int, string, bool> ChannelKeyed;

        /// <summary>
        /// Lets the sender skip building per-channel frames when nothing is subscribed.
        /// </summary>
        internal static bool ChannelsListening => ChannelAudio != null || ChannelCleanAudio != null || ChannelKeyed != null;

        /// <summary>
        /// ChannelAudio counts too, because Send also forwards every frame to SendOn.
        /// </summary>
        internal static bool Listening => Audio != null || ChannelAudio != null;
        internal static bool CleanListening => CleanAudio != null || ChannelCleanAudio != null;

        internal static void Send(string speaker, float[] samples, int count)
        {
            // Empty or missing frames reach neither the untagged nor the channel event.
            if (count <= 0 || samples == null) return;
            Action<string, float[], int> handler = Audio;
            if (handler != null)
            {
                try
                {
                    // Listeners never see a null speaker.
                    handler(speaker ?? "", samples, count);
                }
                catch (Exception ex)
                {
                    // Once per reason. A session with a broken listener must not grow the log without bound,
                    // and the first exception says everything the rest would.
                    Log.WarnOnce("tap-audio", "A mod listening to the radio failed: " + ex.GetType().Name + ": " + ex.Message);
                }
            }

            // Runs even when the untagged listener threw, since that exception was caught above.
            SendOn(Channel, speaker, samples, count);
        }

        internal static void SendOn(int channel, string speaker, float[] samples, int count)
        {
            Action<int, string, float[], int> handler = ChannelAudio;
            if (handler == null || count <= 0 || samples == null) return;
            try
            {
                handler(channel, speaker ?? "", samples, count);
            }
            catch (Exception ex)
            {
                Log.WarnOnce("tap-channel-audio", "A mod listening to every channel failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        internal static void SendClean(string speaker, float[] samples, int count)
        {
            // Each of the two events gets its own fresh copy in the scratch. A listener that
            // writes into the buffer doesn't change what the next one receives.
            SendCleanTo(CleanAudio, null, 0, speaker, samples, count);
            SendCleanOn(Channel, speaker, samples, count);
        }

        internal static void SendCleanOn(int channel, string speaker, float[] samples, int count)
        {
            SendCleanTo(null, ChannelCleanAudio, channel, speaker, samples, count);
        }

        private static void SendCleanTo(Action<string, float[], int> handler, Action<int, string, float[], int> onChannel, int channel, string speaker, float[] samples, int count)
        {
            if ((handler == null && onChannel == null) || samples == null) return;
            // Clamping to the array keeps Array.Copy from reading past the end.
            count = Math.Min(count, samples.Length);
            if (count <= 0) return;

            // The shared scratch is the common case and costs nothing. A re-entrant call finds it busy
            // and gets a copy of its own instead.
            float[] buffer;
            if (_cleanBusy)
            {
                buffer = new float[count];
            }
            else
            {
                // Grows to at least 2048 samples, so short frames don't cause a new array each
                // time. A first 320-sample frame allocates 2048.
                if (_clean.Length < count) _clean = new float[Math.Max(count, 2048)];
                buffer = _clean;
            }
            Array.Copy(samples, buffer, count);
            // The previous flag is restored rather than cleared. A nested call then leaves the
            // outer call's scratch still marked busy.
            bool wasBusy = _cleanBusy;
            _cleanBusy = true;
            try
            {
                // Exactly one of the two is set by each caller, and both null returned earlier, so
                // onChannel is never null here.
                if (handler != null) handler(speaker ?? "", buffer, count);
                else onChannel(channel, speaker ?? "", buffer, count);
            }
            catch (Exception ex)
            {
                Log.WarnOnce("tap-clean", "A mod listening to the radio's clean voice failed: " + ex.GetType().Name + ": " + ex.Message);
            }
            finally
            {
                _cleanBusy = wasBusy;
            }
        }

        internal static void Key(string speaker, bool down)
        {
            Action<string, bool> handler = Keyed;
            if (handler != null)
            {
                try
                {
                    handler(speaker ?? "", down);
                }
                catch (Exception ex)
                {
                    Log.WarnOnce("tap-keyed", "A mod listening to the radio failed: " + ex.GetType().Name + ": " + ex.Message);
                }
            }

            // The channel event follows even if the untagged one threw.
            KeyOn(Channel, speaker, down);
        }

        internal static void KeyOn(int channel, string speaker, bool down)
        {
            Action<int, string, bool> handler = ChannelKeyed;
            if (handler == null) return;
            try
            {
                handler(channel, speaker ?? "", down);
            }
            catch (Exception ex)
            {
                Log.WarnOnce("tap-channel-keyed", "A mod listening to every channel failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        private static bool _cleanBusy;

        // Scratch for the clean voice, reused between calls and grown when a frame is longer.
        private static float[] _clean = new float[0];
    }
}
