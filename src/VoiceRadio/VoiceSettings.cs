using System;
using System.Collections.Generic;
using UnityEngine;

namespace VoiceRadio
{
    /// <summary>
    /// Everything the player can change, in the one place it is saved and read back.
    /// </summary>
    [Serializable]
    public sealed class VoiceSettings
    {
        public int version = 1;

        // ---- keys, as Unity InputSystem binding paths -------------------------------

        public string proximityKey = "Key:G";
        public string radioKey = "Key:F";
        public string menuKey = "Key:F9";

        public bool proximityToggle;

        /// <summary>Open-mic trigger level, RMS over a frame. 0.015 is about -36 dBFS.</summary>
        public float openMicThreshold = 0.015f;

        /// <summary>Chosen PMR channel, 1..9.</summary>
        public int radioChannel = 1;

        /// <summary>What each number is called on the radio itself; <see cref="ChannelPlan.Defaults"/>
        /// until the player renames them.</summary>
        public List<string> channelNames = new List<string>(ChannelPlan.Defaults);

        /// <summary>The channel the player is set to read, 1..9.</summary>
        public int detectorChannel = 1;

        // ---- client-side volumes ------------------------------------------------------------

        public float masterVolume = 1f;
        public float proximityVolume = 1f;
        public float radioVolume = 0.9f;

        /// <summary>
        /// Volume of the mod's own sound effects: the key-up click, the roger beep, the tail, and what
        /// plays in the channel picker. Separate from <see cref="radioVolume"/> so the beeps can be turned
        /// down without the voices.
        /// </summary>
        public float radioSfxVolume = 1f;

        /// <summary>
        /// Volume of the mod's own static: the hiss written on top of a received voice. Separate from
        /// <see cref="radioVolume"/> so the voice stays at one level while the interference is turned down
        /// or off.
        /// </summary>
        public float radioStaticVolume = 1f;

        /// <summary>Fade distance in metres, clamped 10..150.</summary>
        public float hearingRange = 50f;

        /// <summary>0 modern, 1 analogue PMR446, 2 shortwave.</summary>
        public int radioStyle = 1;

        /// <summary>Whether the noise and hiss are audible at all.</summary>
        public bool radioStatic = true;

        public bool rogerBeep;

        /// <summary>
        /// Whether to play the key-up beep and the tail on this machine.
        /// </summary>
        public bool localRadioSounds = true;
        public bool modVoices = true;
        public bool webVoices = true;

        // ---- microphone -------------------------------------------------------------------

        /// <summary>Empty means the OS default capture device.</summary>
        public string micDevice = "";

        /// <summary>Input gain applied before the filter, 0.25..4.</summary>
        public float micGain = 1f;

        // ---- display ----------------------------------------------------------------

        public bool showOverlay = true;

        /// <summary>Which corner the small always-on readout sits in, 0 or 1.</summary>
        public int overlayCorner = 0;
        public bool showOverheadTags = true;
        public bool showRadioTags = true;
        public float uiScale = 1f;

        /// <summary>
        /// Whether the tuner panel is floating on screen. Off by default.
        /// </summary>
        public bool showRadioPanel;

        public bool radioPanelWheel;

        /// <summary>Binding path that toggles the panel from anywhere in the game.</summary>
        public string radioPanelKey = "Key:F7";

        /// <summary>Show the dial pad of named spots on the panel.</summary>
        public bool radioPanelKeypad = true;

        /// <summary>Panel position, screen points from the top left. Negative means the default place.</summary>
        public float radioPanelX = -1f;
        /// <summary>Vertical position matching <see cref="radioPanelX"/>.</summary>
        public float radioPanelY = -1f;

        /// <summary>Players this player has muted.</summary>
        public List<string> mutedPlayers = new List<string>();

        /// <summary>Per-player volume sliders, as entries so JsonUtility can round-trip them.</summary>
        public List<PlayerVolume> playerVolumes = new List<PlayerVolume>();

        /// <summary>
        /// The passphrase for internet chat, empty when there is none.
        ///
        /// Beside the rest of the settings rather than in its own file: JsonUtility has no null, so a
        /// value that is not written anywhere reads back as empty.
        /// </summary>
        public string cloudKey = "";

        /// <summary>Number of tips already shown, so the rotation continues across restarts.</summary>
        public int hintsShown = 0;
        /// <summary>
        /// Talking across the internet at all. Off by default and stays off until a player turns it on.
        /// </summary>
        public bool cloudEnabled = false;

        /// <summary>
        /// Opt-in to test builds. Off by default.
        /// </summary>
        public bool testUpdates = false;

        public bool railWeb = false;

        public bool testInstalled;

        /// <summary>
        /// Called after every load, defaults included. Every clamp and the de-duplication leave an
        /// already-clean object unchanged.
        /// </summary>
        public void Sanitize()
        {
            // An empty binding would break that player's settings UI; fall back to the shipped defaults.
            if (string.IsNullOrEmpty(proximityKey)) proximityKey = "Key:G";
            if (string.IsNullOrEmpty(radioKey)) radioKey = "Key:F";
            if (string.IsNullOrEmpty(menuKey)) menuKey = "Key:F9";

            if (string.IsNullOrEmpty(radioPanelKey)) radioPanelKey = "Key:F7";
            // 1..9 matches the panel's wrap in RadioPanelLayout.Step.
            radioChannel = Mathf.Clamp(radioChannel, 1, ChannelPlan.Channels);
            channelNames = ChannelPlan.Clean(channelNames);
            detectorChannel = Mathf.Clamp(detectorChannel, 1, ChannelPlan.Channels);
            radioSfxVolume = float.IsNaN(radioSfxVolume) ? 1f : Mathf.Clamp(radioSfxVolume, 0f, 2f);
            radioStaticVolume = float.IsNaN(radioStaticVolume) ? 1f : Mathf.Clamp(radioStaticVolume, 0f, 2f);
            // If either coordinate is NaN, both are reset. Place treats negatives as unset, so the
            // panel goes back to its default spot.
            if (float.IsNaN(radioPanelX) || float.IsNaN(radioPanelY)) radioPanelX = radioPanelY = -1f;

            masterVolume = Mathf.Clamp(masterVolume, 0f, 2f);
            proximityVolume = Mathf.Clamp(proximityVolume, 0f, 2f);
            radioVolume = Mathf.Clamp(radioVolume, 0f, 2f);
            hearingRange = Mathf.Clamp(hearingRange, 10f, 150f);
            radioStyle = Mathf.Clamp(radioStyle, 0, 2);
            // micSource is declared below this method. Field order doesn't affect this clamp.
            micSource = Mathf.Clamp(micSource, 0, 1);
            micGain = Mathf.Clamp(micGain, 0.25f, 4f);
            openMicThreshold = Mathf.Clamp(openMicThreshold, 0.002f, 0.12f);

            overlayCorner = Mathf.Clamp(overlayCorner, 0, 1);
            uiScale = Mathf.Clamp(uiScale, 0.75f, 2f);

            if (micDevice == null) micDevice = "";
            if (mutedPlayers == null) mutedPlayers = new List<string>();
            if (playerVolumes == null) playerVolumes = new List<PlayerVolume>();
            var seenPlayers = new System.Collections.Generic.HashSet<string>();
            // Walking backwards keeps RemoveAt from shifting entries not yet visited. It also
            // means the last entry for an id wins: [a:0.5, b:1, a:2] keeps a:2 and b.
            for (int i = playerVolumes.Count - 1; i >= 0; i--)
            {
                PlayerVolume entry = playerVolumes[i];
                if (entry == null || string.IsNullOrEmpty(entry.id) || !seenPlayers.Add(entry.id)) playerVolumes.RemoveAt(i);
                else entry.volume = float.IsNaN(entry.volume) ? 1f : Mathf.Clamp(entry.volume, 0f, 2f);
            }
            // Surrounding spaces are dropped, so a pasted passphrase with stray spaces still
            // matches.
            cloudKey = (cloudKey ?? "").Trim();
        }

        /// <summary>Microphone source, 0 or 1.</summary>
        public int micSource = 0;
    }

    /// <summary>A player's own volume slider, saved by <see cref="SettingsStore"/>.</summary>
    [Serializable]
    public sealed class PlayerVolume
    {
        public string id = "";
        public float volume = 1f;
    }


    /// <summary>
    /// Reads and writes the settings file in the given directory.
    /// </summary>
    internal static class SettingsStore
    {
        private const string FileName = "settings.json";

        public static VoiceSettings Load(string directory)
        {
            // FromJsonOverwrite only sets fields present in the file, so fields missing from an
            // older file keep these defaults.
            var settings = new VoiceSettings();
            try
            {
                string path = System.IO.Path.Combine(directory, FileName);
                if (System.IO.File.Exists(path))
                {
                    JsonUtility.FromJsonOverwrite(System.IO.File.ReadAllText(path), settings);
                }
            }
            catch (Exception ex)
            {
                // Bad JSON must never stop the mod loading, it just means defaults.
                Log.Warn("Could not read " + FileName + ", using defaults (" + ex.GetType().Name + ")");
                // A fresh object discards anything the failed read may already have written.
                settings = new VoiceSettings();
            }

            // Runs on both paths, so out-of-range values from a hand-edited file are caught here.
            settings.Sanitize();
            return settings;
        }

        public static bool Save(string directory, VoiceSettings settings)
        {
            try
            {
                string path = System.IO.Path.Combine(directory, FileName);
                // Writing to a temp file first means a failure while writing leaves the existing
                // settings file as it was.
                string tmp = path + ".tmp";
                System.IO.File.WriteAllText(tmp, JsonUtility.ToJson(settings, true));
                // File.Move will not overwrite, so remove first then move the temp into place.
                if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
                System.IO.File.Move(tmp, path);
                return true;
            }
            catch (Exception ex)
            {
                // Logged once, not shown on screen.
                Log.WarnOnce("settings-save", "Could not save " + FileName + " (" + ex.GetType().Name + ": " + ex.Message + ")");
                // Failure is reported by the return value and the log, never by an exception to
                // the caller.
                return false;
            }
        }
    }
}
