using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

#pragma warning disable CS0649       // fields are filled in by reading settings.json

namespace Briritor.LiveMap
{
    /// <summary>
    /// The player's choices, read from settings.json in the mod's folder. The file can be edited with any text
    /// editor; changes are picked up next time the mod starts.
    ///
    /// The key below is a "share key" that the website knows this game by. Each save remembers its own
    /// (saveKeys, by the save's name); the key that was in this file before keys were per save is kept as
    /// the spare, and the first save whose key works with it files it as its own.
    /// </summary>
    internal sealed class Settings
    {
        internal const string FileName = "settings.json";
        internal const string DefaultUrl = "https://map.example/railroader/map/api/push.php";

        private const int MinimumKeyLength = 24;      // anything shorter is somebody putting in their own words
        /// <summary>
        /// 256 is a multiple of 32, so byte % 32 picks every character equally often.
        /// </summary>
        private const string KeyAlphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
        // 32 characters, without I, L, O or U: anyone typing the key back shouldn't have to squint

        /// <summary>Where settings.json was read from (and written to, when a choice is worth keeping).</summary>
        internal static string FilePath { get; private set; }

        /// <summary>The settings in use: the defaults until <see cref="Load"/> has read the file.</summary>
        internal static Settings Current { get; private set; } = new Settings();

        public bool enabled = true;
        public string url = DefaultUrl;
        public string key = "";
        /// <summary>One key for each save this computer plays, by the save's name.</summary>
        public Dictionary<string, string> saveKeys = new Dictionary<string, string>();
        /// <summary>
        /// The key that was in <see cref="key"/> before keys were per save: it's used until the save has one of
        /// its own, and the first save it works for keeps it (and the spare is cleared).
        /// </summary>
        public string spareKey = "";
        public double intervalSeconds = 1d;
        public bool compress = true;
        public bool sharePlayers = true;
        public bool shareRadio = true;
        public string mapKey = "F8";
        public bool shareBalance;
        public bool webControl;                // let the website turn the host's switches
        /// <summary>Whether the website's talk window may reach this game. Off unless turned on.</summary>
        public bool webTalk;
        public bool listed = true;

        /// <summary>How many seconds between pictures of the game sent to the website. Between 1 and 60.</summary>
        internal double Interval => Math.Max(1d, Math.Min(60d, double.IsNaN(intervalSeconds) ? 1d : intervalSeconds));

        /// <summary>Why the mod won't share anything, or null when it's ready (for the console and the F8 window).</summary>
        internal string Problem
        {
            get
            {
                // Checked in this order, so the first problem found is the one shown.
                if (!enabled)
                {
                    return "turned off in settings.json (\"enabled\": false)";
                }
                if (!IsWebAddress(url))
                {
                    return "the \"url\" in settings.json isn't a web address";
                }
                // A key shorter than 24 characters counts as no key.
                if (string.IsNullOrEmpty(key) || key.Length < MinimumKeyLength)
                {
                    return "no key for this save yet (make one in the map window: F8, then Website)";
                }
                return null;
            }
        }

        internal bool Ready => Problem == null;

        /// <summary>
        /// The address of this computer's map page, worked out from the feed's address: host and path, cut
        /// before the last /api/ (/map/api/push.php -> /map).
        /// </summary>
        internal string PageUrl
        {
            get
            {
                try
                {
                    // A relative or malformed url throws here, and the url is then shown as typed.
                    Uri uri = new Uri(url);
                    string path = uri.AbsolutePath;
                    int mapAt = path.LastIndexOf("/api/", StringComparison.OrdinalIgnoreCase);
                    if (mapAt >= 0)
                    {
                        path = path.Substring(0, mapAt);
                    }
                    // The scheme is left out, e.g. "host/map".
                    return (uri.Host + path).TrimEnd('/');
                }
                catch (Exception)
                {
                    return url;
                }
            }
        }

        /// <summary>
        /// Read settings.json from the mod's folder, writing the defaults there the first time (so there's
        /// always a file to look at). Problems with the file never stop the mod.
        /// </summary>
        internal static Settings Load(string directory, Action<string> warn)
        {
            Settings settings = new Settings();
            FilePath = Path.Combine(directory ?? "", FileName);
            try
            {
                if (File.Exists(FilePath))
                {
                    // Fields missing from the file keep their defaults.
                    JsonConvert.PopulateObject(File.ReadAllText(FilePath), settings);
                }
                else
                {
                    File.WriteAllText(FilePath, JsonConvert.SerializeObject(settings, Newtonsoft.Json.Formatting.Indented));
                }
            }
            catch (Exception exception)
            {
                // A bad file only warns, and the clean-up below still runs.
                warn?.Invoke("Couldn't read settings.json: " + exception.Message);
            }
            settings.url = (settings.url ?? "").Trim();
            settings.key = (settings.key ?? "").Trim();
            settings.spareKey = (settings.spareKey ?? "").Trim();
            // Keep only keys that could be real ones (not somebody's one-word default).
            Dictionary<string, string> saved = new Dictionary<string, string>();
            if (settings.saveKeys != null)
            {
                foreach (KeyValuePair<string, string> pair in settings.saveKeys)
                {
                    string key = (pair.Value ?? "").Trim();
                    // Entries with an empty save name or a key under 24 characters are dropped
                    // here.
                    if (!string.IsNullOrEmpty(pair.Key) && key.Length >= MinimumKeyLength)
                    {
                        saved[pair.Key] = key;
                    }
                }
            }
            settings.saveKeys = saved;
            // A key from before keys were per save becomes the spare, for the first save that asks.
            if (saved.Count == 0 && settings.spareKey.Length == 0 && settings.key.Length > 0)
            {
                settings.spareKey = settings.key;
            }
            Current = settings;
            return settings;
        }

        /// <summary>
        /// Point the key at this save before anything is sent: its own key if it has one, otherwise the spare.
        /// Returns whether the key changed.
        /// </summary>
        internal static bool UseSave(string save)
        {
            Settings settings = Current;
            if (settings == null || string.IsNullOrEmpty(save))
            {
                return false;                          // no settings or no save: the key stays as it is
            }
            string key;
            if (settings.saveKeys.TryGetValue(save, out string own))
            {
                key = own;
            }
            else
            {
                // A save without its own key takes the spare. When that's empty, key becomes empty
                // and Problem reports that there's no key.
                key = settings.spareKey;
            }
            // Returning false when nothing changed lets callers skip acting on an unchanged key.
            if (key == settings.key)
            {
                return false;
            }
            settings.key = key;
            return true;
        }

        /// <summary>
        /// Remember a key that worked against the save it was used with, unless the save already has one or
        /// another save already owns this key. The spare is cleared once it's filed away.
        /// </summary>
        internal static void KeyWorked(string save, string usedKey)
        {
            Settings settings = Current;
            if (settings == null || string.IsNullOrEmpty(save) || string.IsNullOrEmpty(usedKey) ||
                usedKey != settings.key)
            {
                return;                                 // nothing to remember, or the key has since been changed
            }
            if (settings.saveKeys.ContainsKey(save))
            {
                return;                                 // already filed away
            }
            foreach (KeyValuePair<string, string> pair in settings.saveKeys)
            {
                // A key belongs to at most one save.
                if (pair.Value == usedKey)
                {
                    return;                             // another save owns this key
                }
            }

            settings.saveKeys[save] = usedKey;
            if (settings.spareKey == usedKey)
            {
                settings.spareKey = "";
            }
            SaveValues(new Dictionary<string, JToken>
            {
                ["saveKeys"] = JObject.FromObject(settings.saveKeys),
                ["spareKey"] = settings.spareKey,
                ["key"] = settings.key,
            });
        }

        /// <summary>The key filed away for this save, if it has one (save name as given to UseSave).</summary>
        internal static string KeyOf(string save)
        {
            Settings settings = Current;
            return settings != null && !string.IsNullOrEmpty(save) && settings.saveKeys.TryGetValue(save, out string own)
                ? own
                : null;
        }

        /// <summary>
        /// The dashboard, worked out from the feed's address: the part before /map/api/, followed by
        /// /dashboard/, or the default site's dashboard when the address doesn't look like that.
        /// </summary>
        internal string DashboardUrl
        {
            get
            {
                try
                {
                    Uri uri = new Uri(url);
                    string path = uri.AbsolutePath;
                    int mapAt = path.LastIndexOf("/map/api/", StringComparison.OrdinalIgnoreCase);
                    if (mapAt >= 0)
                    {
                        // Example: "/railroader/map/api/push.php" on a host gives that host's
                        // "/railroader/dashboard/", keeping the scheme.
                        return uri.GetLeftPart(UriPartial.Authority) + path.Substring(0, mapAt) + "/dashboard/";
                    }
                }
                catch (Exception)
                {
                }
                return "https://map.example/railroader/dashboard/";
            }
        }

        /// <summary>A fresh share key, from the system's own cryptographic randomness.</summary>
        internal static string NewKey()
        {
            byte[] random = new byte[32];
            using (var generator = System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                generator.GetBytes(random);
            }
            // "LM" followed by 8 groups of "-" and 4 characters: 42 characters, well above the 24
            // minimum.
            StringBuilder key = new StringBuilder("LM");
            for (int at = 0; at < random.Length; at++)
            {
                if (at % 4 == 0)
                {
                    key.Append('-');
                }
                key.Append(KeyAlphabet[random[at] % KeyAlphabet.Length]);
            }
            return key.ToString();
        }

        /// <summary>
        /// Write a new key into settings.json, keeping the file's other settings as they were. Returns null
        /// when it worked, or what went wrong for the console.
        /// </summary>
        internal static string SaveKey(string newKey)
        {
            return SaveKeyFor(null, newKey);
        }

        /// <summary>
        /// Give a save its own key and make the new key the one in use. Saving goes first: the key is only
        /// taken into use once it's in settings.json. Returns null when it worked, or what went wrong.
        /// </summary>
        internal static string SaveKeyFor(string save, string newKey)
        {
            Settings settings = Current ?? new Settings();
            // A copy, so the saves in memory stay as they were if writing fails.
            Dictionary<string, string> wanted = new Dictionary<string, string>(settings.saveKeys);
            if (!string.IsNullOrEmpty(save))
            {
                // With no save (SaveKey), only the key in use changes.
                wanted[save] = newKey;
            }
            string failure = SaveValues(new Dictionary<string, JToken>
            {
                ["key"] = newKey,
                ["saveKeys"] = JObject.FromObject(wanted),
                ["spareKey"] = settings.spareKey,
            });
            if (failure != null)
            {
                return failure;
            }
            // Memory is updated only after the file took the key.
            settings.key = newKey;
            settings.saveKeys = wanted;
            return null;
        }

        /// <summary>Write the website-control choice into settings.json (so it's still on after the next game starts).</summary>
        internal static string SaveWebControl(bool on)
        {
            string failure = SaveValue("webControl", on);
            if (failure == null && Current != null)
            {
                Current.webControl = on;
            }
            return failure;
        }

        internal static string SaveWebTalk(bool on)
        {
            string failure = SaveValue("webTalk", on);
            if (failure == null && Current != null)
            {
                Current.webTalk = on;
            }
            return failure;
        }

        private static string SaveValue(string name, JToken value)
        {
            return SaveValues(new Dictionary<string, JToken> { [name] = value });
        }

        private static string SaveValues(Dictionary<string, JToken> values)
        {
            try
            {
                // The file is read fresh, so hand edits and other fields survive and only the
                // named values are replaced. A file that won't parse returns the error and nothing
                // is written.
                JObject file = File.Exists(FilePath)
                    ? JObject.Parse(File.ReadAllText(FilePath))
                    : JObject.FromObject(Current ?? new Settings());
                foreach (KeyValuePair<string, JToken> value in values)
                {
                    file[value.Key] = value.Value;
                }
                string temporary = FilePath + ".tmp";
                // Writing to a temporary file first means a write that stops halfway never leaves
                // settings.json half written.
                File.WriteAllText(temporary, file.ToString(Newtonsoft.Json.Formatting.Indented));
                if (!File.Exists(FilePath))
                {
                    File.Move(temporary, FilePath);
                }
                else
                {
                    try
                    {
                        // The null leaves no backup copy behind.
                        File.Replace(temporary, FilePath, null);
                    }
                    catch (IOException)
                    {
                        // Some file systems refuse to replace it: copy over it instead.
                        File.Copy(temporary, FilePath, true);
                        File.Delete(temporary);
                    }
                }
                return null;
            }
            catch (Exception exception)
            {
                return exception.Message;
            }
        }

        private static bool IsWebAddress(string text)
        {
            // Only absolute http or https addresses count.
            return Uri.TryCreate(text, UriKind.Absolute, out Uri uri) &&
                   (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);
        }
    }
}
