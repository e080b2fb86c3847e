using System;
using System.Collections.Generic;
using System.IO;
using Model;
using Newtonsoft.Json;
using UnityEngine;

namespace Briritor.LiveMap
{
    // The game day's tally, kept in its own today.json: for each train, by its lead unit, how far
    // it has run, how often it arrived at a place and how many cars it spotted. The state scan
    // feeds it (Begin, SeeTrain, End) and the news tells it of arrivals and spotted cars. It
    // starts over when the game's day turns or another railroad is played.
    internal static class Today
    {
        internal const string FileName = "today.json";

        // Written at most this often, and only when something changed.
        private const float SaveEverySeconds = 10f;

        // A train further than this from where it was last seen was put there, not run there.
        private const float JumpMeters = 400f;

        /// <summary>
        /// Serialized to today.json by field name, so renaming a field loses that value in files
        /// already saved.
        /// </summary>
        internal sealed class Tally
        {
            public string n;          // the lead unit's name
            public double m;          // metres run
            public int a;             // arrivals
            public int s;             // cars spotted
        }

        internal sealed class Saved
        {
            public string railroad;
            public int day = -1;
            public Dictionary<string, Tally> trains;
        }

        private static readonly Dictionary<string, Tally> Trains = new Dictionary<string, Tally>();
        private static readonly Dictionary<string, Vector3> LastSeen = new Dictionary<string, Vector3>();
        private static string _railroad;
        /// <summary>
        /// -1 until a game clock has been read. A scan without a clock keeps the day it has.
        /// </summary>
        private static int _day = -1;
        private static bool _loaded;
        private static bool _dirty;
        private static float _now;
        private static float _savedAt;

        /// <summary>
        /// Null when the mod has no directory. Then nothing is read or written.
        /// </summary>
        private static string FilePath =>
            !string.IsNullOrEmpty(LiveMapMod.Directory) ? Path.Combine(LiveMapMod.Directory, FileName) : null;

        // Called once per scan, before any train is seen.
        internal static void Begin(int gameDay, string railroad, float now)
        {
            _now = now;
            if (!_loaded) Restore();
            railroad = railroad ?? "";
            if (railroad == _railroad && (gameDay < 0 || gameDay == _day)) return;
            // Another railroad, or another day: yesterday's tally is done with.
            Trains.Clear();
            LastSeen.Clear();
            _railroad = railroad;
            if (gameDay >= 0) _day = gameDay;
            _dirty = true;
        }

        // The file is read once per process; Begin then checks it against the railroad and day.
        private static void Restore()
        {
            _loaded = true;
            try
            {
                string path = FilePath;
                if (path == null || !File.Exists(path)) return;
                Saved saved = JsonConvert.DeserializeObject<Saved>(File.ReadAllText(path));
                if (saved == null || saved.trains == null) return;
                _railroad = saved.railroad ?? "";
                _day = saved.day;
                foreach (KeyValuePair<string, Tally> train in saved.trains)
                    if (!string.IsNullOrEmpty(train.Key) && train.Value != null) Trains[train.Key] = train.Value;
            }
            catch (Exception e)
            {
                LiveMapMod.Log?.Warning("Live map: couldn't read today.json, starting the day's tally afresh (" + e.Message + ")");
                Trains.Clear();
            }
        }

        // A train's middle as this scan sees it: the travel since it was last seen, which is
        // counted as run. Zero the first time, or after a jump.
        internal static Vector3 SeeTrain(BaseLocomotive lead, Vector3 middle)
        {
            string id = lead.id;
            if (string.IsNullOrEmpty(id)) return Vector3.zero;
            Vector3 travel = LastSeen.TryGetValue(id, out Vector3 before) && (middle - before).magnitude < JumpMeters
                ? middle - before
                : Vector3.zero;
            LastSeen[id] = middle;
            // Along the ground only: a climb adds nothing to the distance run.
            double run = Math.Sqrt(travel.x * travel.x + travel.z * travel.z);
            if (run > 0.01)
            {
                Of(lead).m += run;
                _dirty = true;
            }
            return travel;
        }

        // A train arrived at a town or station (News tells only arrivals that made the news).
        internal static void Arrived(BaseLocomotive lead)
        {
            Tally tally = Of(lead);
            if (tally == null) return;
            tally.a++;
            _dirty = true;
        }

        // One car left at a spot by this train.
        internal static void Spotted(BaseLocomotive lead)
        {
            Tally tally = Of(lead);
            if (tally == null) return;
            tally.s++;
            _dirty = true;
        }

        private static Tally Of(BaseLocomotive lead)
        {
            if (lead == null || string.IsNullOrEmpty(lead.id)) return null;
            if (!Trains.TryGetValue(lead.id, out Tally tally))
            {
                tally = new Tally();
                Trains[lead.id] = tally;
            }
            // The name is kept current, so a renamed engine reads as it does now.
            tally.n = lead.DisplayName;
            return tally;
        }

        // End of a scan: the tally is saved now and then.
        internal static void End()
        {
            if (_dirty && _now - _savedAt >= SaveEverySeconds) Save();
        }

        // "td": the day and one row per train, furthest run first:
        // [train number, name, metres, arrivals, cars spotted]. The number is the one the state
        // message gives that train's lead.
        internal static void Write(JsonOut j, Ids ids)
        {
            List<KeyValuePair<string, Tally>> rows = new List<KeyValuePair<string, Tally>>(Trains);
            rows.Sort((x, y) => y.Value.m.CompareTo(x.Value.m));
            j.Name("td").Obj().Name("d");
            if (_day >= 0) j.Val(_day); else j.Null();
            j.Name("tr").Arr();
            foreach (KeyValuePair<string, Tally> row in rows)
                j.Arr().Val(ids.Of(row.Key)).Val(row.Value.n).Val((long)Math.Round(row.Value.m)).Val(row.Value.a).Val(row.Value.s).EndArr();
            j.EndArr().EndObj();
        }

        /// <summary>
        /// The tally, the day and the railroad survive a reset; only where the trains were is
        /// forgotten, so a reload isn't counted as a run.
        /// </summary>
        internal static void Reset()
        {
            if (_dirty) Save();
            LastSeen.Clear();
        }

        private static void Save()
        {
            // Cleared before writing. A failed write is tried again once something changes.
            _dirty = false;
            _savedAt = _now;
            string path = FilePath;
            if (path == null) return;
            try
            {
                string json = JsonConvert.SerializeObject(new Saved { railroad = _railroad ?? "", day = _day, trains = Trains });
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, json);
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
            }
            catch (Exception e)
            {
                LiveMapMod.Log?.Warning("Live map: couldn't save today.json (" + e.Message + ")");
            }
        }
    }
}
