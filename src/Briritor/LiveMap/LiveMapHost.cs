using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using Railroader.Modding;

namespace Briritor.LiveMap
{
    /// <summary>Runs the live map inside RailCom. It starts the in-game map when a world loads.
    /// It shares on the website only while the "Live map" switch is on. Once, when RailCom's
    /// folder has no settings, it brings over the separate Live Map mod's key and settings.</summary>
    internal static class LiveMapHost
    {
        internal const string FolderName = "LiveMap";

        /// <summary>RailWeb's finish time: December 1st, 2026, midnight Eastern time, as a UTC
        /// instant.</summary>
        internal static readonly DateTime RailWebEnds = new DateTime(2026, 12, 1, 5, 0, 0, DateTimeKind.Utc);

        internal static bool RailWebEnded
        {
            // Compared in UTC, so the player's time zone doesn't move the finish.
            get { return DateTime.UtcNow >= RailWebEnds; }
        }

        // Every 30 seconds checks whether RailWeb's finish time has passed; once it has, it says
        // why and turns the sharing off.
        private sealed class RailWebClock : MonoBehaviour
        {
            /// <summary>
            /// Starts at 0, so the first Update checks at once. Unscaled time keeps pausing or time
            /// scale from delaying the check.
            /// </summary>
            private float _next;

            private void Update()
            {
                if (Time.unscaledTime < _next)
                {
                    return;
                }
                _next = Time.unscaledTime + 30f;

                if (!RailWebEnded)
                {
                    return;
                }

                LiveMapMod.Log?.Info("RailWeb: railweb.example/railroader has closed, so sharing there stops now (RailroaderHub's live maps are in F9 > Bridge)");
                // StopWeb destroys _web, which holds this clock, so the clock goes too. _on stays
                // true, and StartWeb refuses from now on because RailWebEnded stays true.
                LiveMapHost.StopWeb();
            }
        }

        private const string SeparateModId = "briritor/live-map";

        private static string _railcomDirectory;
        private static bool _on;
        private static bool _worldLoaded;
        private static GameObject _world;
        private static GameObject _web;
        /// <summary>
        /// Null until first asked, so the loaded assemblies are scanned only once per session.
        /// </summary>
        private static bool? _separateMod;

        internal static void Init(IModLogger log, string railcomDirectory, bool on)
        {
            LiveMapMod.Log = log;
            _railcomDirectory = railcomDirectory;
            // With a null directory this becomes the relative path "LiveMap".
            LiveMapMod.Directory = Path.Combine(railcomDirectory ?? "", FolderName);
            _on = on;
            if (on)
            {
                ImportSeparateModFiles();
            }
        }

        /// <summary>Called when the "Live map" switch is flipped. Turning it on starts the website
        /// share at once if a world is loaded. Turning it off stops the share.</summary>
        internal static void SetOn(bool on)
        {
            // Flipping to the same value logs nothing and doesn't restart the share.
            if (_on == on)
            {
                return;
            }
            _on = on;

            if (on)
            {
                LiveMapMod.Log?.Info("RailWeb turned on (F9 > Bridge): sharing on railweb.example while you host");
                ImportSeparateModFiles();
                // Without a loaded world, WorldLoaded starts the share later through Start.
                if (_worldLoaded)
                {
                    StartWeb();
                }
            }
            else
            {
                LiveMapMod.Log?.Info("RailWeb turned off (F9 > Bridge): not sharing on railweb.example");
                StopWeb();
            }
        }

        /// <summary>Called when a world finishes loading; the website share only starts when the
        /// "Live map" switch is on.</summary>
        internal static void WorldLoaded()
        {
            _worldLoaded = true;
            Start();
        }

        internal static void WorldUnloaded()
        {
            _worldLoaded = false;
            // StopWorld also stops the website share.
            StopWorld();
        }

        internal static void Shutdown()
        {
            StopWorld();
            // Only shutdown destroys the shared Courier; unloading a world keeps it.
            Courier.DestroyShared();
        }

        internal static bool Running { get { return _world != null; } }
        internal static bool WebRunning { get { return _web != null; } }

        /// <summary>True while the old Live Map mod's code is still loaded in this session.</summary>
        internal static bool SeparateModLoaded
        {
            get
            {
                if (!_separateMod.HasValue)
                {
                    _separateMod = FindSeparateMod();
                }
                return _separateMod.Value;
            }
        }

        /// <summary>A line for the Bridge tab's map status row.</summary>
        internal static string StatusText(out bool good)
        {
            // good turns true only for ShareStatus.Sharing.
            good = false;

            // The finish check comes first, so it wins even when the switch is off.
            if (RailWebEnded)
            {
                return "railweb.example/railroader closed on December 1, and RailWeb's sharing with it. Share on your community's live map on RailroaderHub instead (below). The in-game map is still here: press F8.";
            }

            if (!_on)
            {
                return "Off.";
            }
            if (SeparateModLoaded)
            {
                return "The separate Live Map mod is still installed, so this stays off. Delete the Mods\\LiveMap folder and restart the game: your key and settings come over by themselves.";
            }
            if (!_worldLoaded)
            {
                return "On. The map starts when you load a game.";
            }

            Settings settings = Settings.Current;
            string key = string.IsNullOrWhiteSpace(settings.mapKey) ? "F8" : settings.mapKey.Trim();

            if (!settings.Ready)
            {
                // Relies on Problem being non-empty whenever Ready is false; its first letter is
                // capitalised.
                return "On. Press " + key + " for the map. " + char.ToUpperInvariant(settings.Problem[0]) + settings.Problem.Substring(1) + ".";
            }

            Courier courier = Courier.Shared;
            if (courier == null)
            {
                return "On. Press " + key + " for the map.";
            }

            switch (courier.Status)
            {
                case ShareStatus.Sharing:
                    good = true;
                    return "On. Sharing your railroad on the website. Press " + key + " for the map.";
                case ShareStatus.Unlinked:
                    return "On. Link your key on the website's dashboard to share (press " + key + ", then Website).";
                case ShareStatus.OtherSave:
                    return "On, but this save needs its own key: the one in use is another save's (press " + key + ", then Website, to make one).";
                case ShareStatus.WrongKey:
                case ShareStatus.Refused:
                    // A null reason reads "check your key".
                    return "On, but the website isn't taking updates: " + (courier.StatusReason ?? "check your key") + " (press " + key + ", then Website).";
                case ShareStatus.Unreachable:
                    return "On, but the website can't be reached right now. Press " + key + " for the map.";
                default:
                    return "On. Press " + key + " for the map.";
            }
        }

        private static void Start()
        {
            // A world is already up, e.g. on a second WorldLoaded, so only the share may still
            // need starting.
            if (_world != null)
            {
                if (_on)
                {
                    StartWeb();
                }
                return;
            }
            // The files are still brought over, so they're in place once the old mod is removed.
            // No map objects are made.
            if (SeparateModLoaded)
            {
                ImportSeparateModFiles();
                LiveMapMod.Log?.Warning("Live map: the separate Live Map mod is loaded too, so RailCom's live map stays off. Delete the Mods\\LiveMap folder and restart the game.");
                return;
            }

            try
            {
                Directory.CreateDirectory(LiveMapMod.Directory);
                ImportSeparateModFiles();
                // Loaded after the import, so copied settings are the ones read.
                Settings.Load(LiveMapMod.Directory, delegate (string message) { LiveMapMod.Log?.Warning(message); });

                _world = new GameObject("Briritor Live Map");
                _world.AddComponent<DetectorCaller>();
                _world.AddComponent<InGameMap>();
            }
            catch (Exception exception)
            {
                LiveMapMod.Log?.Error(exception, "Live map: couldn't start the in-game map");
                // Destroys the half-built object if AddComponent threw after _world was set.
                StopWorld();
                return;
            }

            if (_on)
            {
                StartWeb();
            }
        }

        /// <summary>Starts sharing on the website. It does nothing if the share is already
        /// running, if no world is up, or if RailWeb's finish time has passed.</summary>
        private static void StartWeb()
        {
            // Needs both the map object and a loaded world.
            if (_web != null || _world == null || !_worldLoaded)
            {
                return;
            }
            if (RailWebEnded)
            {
                LiveMapMod.Log?.Info("RailWeb: railweb.example/railroader closed on December 1, so nothing's shared there (RailroaderHub's live maps are in F9 > Bridge)");
                return;
            }

            try
            {
                Settings settings = Settings.Current;
                // The Courier is made even when settings aren't ready, since StatusText reads
                // Courier.Shared.
                Courier.Create();
                if (settings.Ready)
                {
                    LiveMapMod.Log?.Info(string.Format("RailWeb ready: sharing to {0} every {1:0.#} s while you host", settings.PageUrl, settings.Interval));
                }
                else
                {
                    LiveMapMod.Log?.Info("RailWeb on, not sharing: " + settings.Problem + " (" + Settings.FilePath + ")");
                }

                _web = new GameObject("Briritor RailWeb");
                _web.AddComponent<Publisher>();
                _web.AddComponent<Remote>();
                _web.AddComponent<WebTalk>();
                _web.AddComponent<RailWebClock>();
            }
            catch (Exception exception)
            {
                LiveMapMod.Log?.Error(exception, "RailWeb: couldn't start");
                StopWeb();
            }
        }

        internal static void StopWeb()
        {
            if (_web == null)
            {
                return;
            }
            UnityEngine.Object.Destroy(_web);
            // Destroy only happens at the end of the frame. Clearing the field now makes
            // WebRunning false at once and lets StartWeb build a new object.
            _web = null;
        }

        private static void StopWorld()
        {
            // Runs even when no world object exists.
            Snapshot.Forget();
            StopWeb();
            if (_world == null)
            {
                return;
            }
            UnityEngine.Object.Destroy(_world);
            _world = null;
        }

        private static bool FindSeparateMod()
        {
            Assembly ours = typeof(LiveMapHost).Assembly;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                // Skipped because this assembly defines Briritor.LiveMap.LiveMapMod too.
                if (assembly == ours)
                {
                    continue;
                }
                // An assembly whose GetType throws is counted as not the old mod.
                try
                {
                    if (assembly.GetType("Briritor.LiveMap.LiveMapMod", false) != null)
                    {
                        return true;
                    }
                }
                catch (Exception) { }
            }
            return false;
        }

        /// <summary>Copies the website key and settings over from the separate Live Map mod's
        /// folder. It does so only while RailCom's own folder still has no settings file.</summary>
        private static void ImportSeparateModFiles()
        {
            try
            {
                string ours = LiveMapMod.Directory;
                // An existing settings file is never overwritten, so the import happens at most
                // once.
                if (File.Exists(Path.Combine(ours, Settings.FileName)))
                {
                    return;
                }

                string other = SeparateModFolder();
                if (other == null || !File.Exists(Path.Combine(other, Settings.FileName)))
                {
                    return;
                }

                Directory.CreateDirectory(ours);
                // settings.json is copied last, so it exists here only after the files before it
                // were copied.
                foreach (string name in new[] { "map.json", News.FileName, Today.FileName, Settings.FileName })
                {
                    string from = Path.Combine(other, name);
                    // A file of that name already here (from an interrupted import, or written by
                    // the map) is kept, and the rest still come over.
                    if (File.Exists(from) && !File.Exists(Path.Combine(ours, name)))
                    {
                        File.Copy(from, Path.Combine(ours, name), false);
                    }
                }
                LiveMapMod.Log?.Info("Live map: brought the key and settings over from " + other);
            }
            catch (Exception exception)
            {
                LiveMapMod.Log?.Warning("Live map: couldn't bring the settings over from the separate Live Map mod: " + exception.Message);
            }
        }

        /// <summary>The separate Live Map mod's folder. Normally it sits next to this mod's folder
        /// under its usual name; else it is any Mods folder whose Info.json is that mod's.</summary>
        private static string SeparateModFolder()
        {
            // The trailing separator is trimmed so the parent comes back, e.g. "Mods/RailCom/"
            // gives "Mods", not "Mods/RailCom".
            string modsDirectory = Path.GetDirectoryName((_railcomDirectory ?? "").TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            if (string.IsNullOrEmpty(modsDirectory) || !Directory.Exists(modsDirectory))
            {
                return null;
            }

            // The old mod's usual folder name is the same as FolderName.
            string usual = Path.Combine(modsDirectory, FolderName);
            if (IsSeparateMod(usual))
            {
                return usual;
            }

            // Fallback: the first folder in GetDirectories order whose Info.json matches.
            foreach (string folder in Directory.GetDirectories(modsDirectory))
            {
                if (IsSeparateMod(folder))
                {
                    return folder;
                }
            }
            return null;
        }

        private static bool IsSeparateMod(string folder)
        {
            try
            {
                string info = Path.Combine(folder, "Info.json");
                // The quoted id may appear anywhere in the text. An unreadable file counts as not
                // the old mod.
                return File.Exists(info) && File.ReadAllText(info).Contains("\"" + SeparateModId + "\"");
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
