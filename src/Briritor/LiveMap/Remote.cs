using System;
using System.Collections.Generic;
using System.Text;
using Game.State;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace Briritor.LiveMap
{
    /// <summary>
    /// Website -> game: turns a switch the way another player is asking, from the Players panel on the
    /// website's dashboard. Every couple of seconds this asks commands.php (next to the map's push.php) what
    /// to do next, and says how the turns the last answer asked for went. The answer can carry a list of
    /// switch turns, each tagged with an id, and each turn goes back with how it went.
    ///
    /// Only the host's game (or one playing alone) does this, and only with website control turned on in the
    /// settings. The switch is turned through the game's TrainController, under the name of whoever asked.
    /// </summary>
    internal sealed class Remote : MonoBehaviour
    {
        /// <summary>
        /// A request that hangs is given up after 15 seconds, so the wait on isDone in Update
        /// always ends.
        /// </summary>
        private const int TimeoutSeconds = 15;
        private const float IdleSeconds = 2f;
        private const float RefusedSeconds = 60f;
        private const float MaxBackoffSeconds = 30f;
        /// <summary>
        /// At most 50 results wait to be reported. Run drops the oldest to stay under it, and
        /// PutBack keeps only the first 50.
        /// </summary>
        private const int MostResults = 50;
        private const int MostPerAsk = 20;                // never act on more turns than this from one answer
        private const float ToastGatherSeconds = 2.5f;    // fold people who ask together into one toast

        private UnityWebRequest _request;
        /// <summary>
        /// Holds the results carried by the request in flight, so a failed ask can put them back
        /// ahead of newer ones.
        /// </summary>
        private List<Result> _sending = new List<Result>();
        private readonly List<Result> _results = new List<Result>();
        private float _next;                              // unscaled time when the next ask should go out
        private int _failures;
        private string _refusedLogged;
        private bool _urlWarned;

        private readonly List<string> _toastNames = new List<string>();
        private int _toastCount;
        private string _toastLast;
        private float _toastAt = -1f;

        private void Update()
        {
            // Only one request at a time. While it's in flight nothing else runs here, not even a
            // toast that's due, and Finish runs in the first frame after it completes.
            if (_request != null)
            {
                if (!_request.isDone)
                {
                    return;
                }
                Finish();
            }
            // Unscaled time, so pausing or slowing the game doesn't stretch the polling.
            float now = Time.unscaledTime;
            if (_toastAt >= 0f && now >= _toastAt)
            {
                Toast();
            }
            if (now < _next)
            {
                return;
            }
            string role = Snapshot.Role();
            Courier courier = Courier.Shared;
            Settings settings = Settings.Current;
            if (!settings.Ready || !settings.webControl || !Snapshot.InGame ||
                (role != "alone" && role != "host") ||
                courier == null || courier.Status != ShareStatus.Sharing || courier.Railroad == null)
            {
                // While this game may not act for the website, unsent results are dropped and the
                // check repeats every second. They are never reported later under another railroad
                // or role.
                _results.Clear();
                _next = now + 1f;
                return;
            }
            Ask(courier, settings, role, now);
        }

        /// <summary>
        /// Where the commands live, worked out from the map address: the very same app on the same host, with
        /// push.php replaced by commands.php.
        /// </summary>
        private static string CommandsUrl(string pushUrl)
        {
            if (string.IsNullOrEmpty(pushUrl))
            {
                return null;
            }
            // Example: ".../map/api/push.php?x=1" gives ".../map/api/commands.php?x=1". The last
            // match counts, case is ignored and whatever follows is kept. An address without
            // push.php gives null.
            int at = pushUrl.LastIndexOf("/push.php", StringComparison.OrdinalIgnoreCase);
            return at < 0 ? null : pushUrl.Substring(0, at) + "/commands.php" + pushUrl.Substring(at + "/push.php".Length);
        }

        private void Ask(Courier courier, Settings settings, string role, float now)
        {
            string url = CommandsUrl(courier.PushUrl);
            if (url == null)
            {
                if (!_urlWarned)
                {
                    // Warned once per component. PushUrl is read again every 30 seconds, so a
                    // corrected address is picked up.
                    _urlWarned = true;
                    LiveMapMod.Log?.Warning(
                        "Live map: website control needs the \"url\" in " + Settings.FilePath + " to end in push.php");
                }
                _next = now + MaxBackoffSeconds;
                return;
            }
            // What the last answer asked for, with how it went.
            _sending = new List<Result>(_results);
            // Pending results move into _sending, and _results starts empty for the next answer.
            _results.Clear();
            StringBuilder body = new StringBuilder(256);
            Field(body, "key", settings.key);
            Field(body, "railroad", courier.Railroad);
            Field(body, "role", role);
            Field(body, "mod", LiveMapMod.Version);
            if (_sending.Count > 0)
            {
                Field(body, "results", ResultsJson(_sending));
            }
            try
            {
                UnityWebRequest request = new UnityWebRequest(url, UnityWebRequest.kHttpVerbPOST)
                {
                    uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body.ToString()))
                    {
                        contentType = "application/x-www-form-urlencoded",
                    },
                    downloadHandler = new DownloadHandlerBuffer(),
                    disposeUploadHandlerOnDispose = true,
                    disposeDownloadHandlerOnDispose = true,
                    timeout = TimeoutSeconds,
                    redirectLimit = 0,
                };
                request.SetRequestHeader("Content-Type", "application/x-www-form-urlencoded");
                // A header that can't be set mustn't stop the ask, so it gets its own try.
                try
                {
                    request.SetRequestHeader("User-Agent", "BriritorLiveMap/" + LiveMapMod.Version +
                                                           " (Railroader " + Application.version + ")");
                }
                catch (Exception)
                {
                }
                request.SendWebRequest();
                _request = request;
            }
            catch (Exception exception)
            {
                LiveMapMod.Log?.Error(exception, "Live map: couldn't ask the website for switch changes");
                PutBack();
                _next = now + 10f;
            }
        }

        private void Finish()
        {
            UnityWebRequest request = _request;
            _request = null;
            float now = Time.unscaledTime;
            try
            {
                long status = request.responseCode;
                string reply = request.downloadHandler != null ? request.downloadHandler.text : null;
                // Only a completed request with status 200 counts. Anything else keeps the results
                // for the next ask.
                if (request.result == UnityWebRequest.Result.Success && status == 200)
                {
                    // Results count as delivered once the 200 arrives, before the body is read. A
                    // body that fails to parse therefore doesn't send them again.
                    _sending.Clear();
                    _failures = 0;
                    if (_refusedLogged != null)
                    {
                        _refusedLogged = null;
                        LiveMapMod.Log?.Info("Live map: the website takes switch changes for this railroad again");
                    }
                    JObject answer = JObject.Parse(reply ?? "{}");
                    double wait = answer.Value<double?>("wait") ?? IdleSeconds;
                    // The website sets the pace within limits: "wait": 0 gives 0.5 s, 60 gives 10
                    // s, and no "wait" gives 2 s.
                    _next = now + Mathf.Clamp((float)wait, 0.5f, 10f);
                    if (answer["cmds"] is JArray commands && commands.Count > 0)
                    {
                        Run(commands);
                        // Results to report mean asking again straight away, not in two seconds: somebody is
                        // waiting on an answer.
                        if (_results.Count > 0)
                        {
                            _next = now;
                        }
                    }
                }
                else
                {
                    PutBack();
                    if (status == 403)
                    {
                        // The website refused: saying why plainly beats "403", and only once per reason.
                        _next = now + RefusedSeconds;
                        // A 403 doesn't touch _failures. It waits a flat 60 seconds instead of
                        // backing off.
                        Protocol.ParseReply(reply, out _, out _, out string message);
                        string why = string.IsNullOrEmpty(message) ? "refused" : message;
                        if (_refusedLogged != why)
                        {
                            _refusedLogged = why;
                            LiveMapMod.Log?.Info("Live map: the website isn't taking switch changes for this railroad right now (" + why + ")");
                        }
                    }
                    else
                    {
                        _failures++;
                        // Example: failures 1, 2 and 3 wait 4, 8 and 16 s. From the fourth on, 32
                        // is capped to 30.
                        float backoff = Mathf.Min(MaxBackoffSeconds, 2f * Mathf.Pow(2f, Mathf.Min(_failures, 4)));
                        _next = now + backoff;
                    }
                }
            }
            catch (Exception exception)
            {
                PutBack();
                _next = now + 10f;
                LiveMapMod.Log?.Error(exception, "Live map: couldn't read the website's switch changes");
            }
            finally
            {
                request.Dispose();
            }
        }

        private void PutBack()
        {
            if (_sending.Count == 0)
            {
                return;
            }
            // The put-back results go in front of any gathered since. If that passes 50, the
            // newest are cut.
            _results.InsertRange(0, _sending);
            _sending.Clear();
            if (_results.Count > MostResults)
            {
                _results.RemoveRange(MostResults, _results.Count - MostResults);
            }
        }

        private void Run(JArray commands)
        {
            int trackVersion = 0;
            bool sawTracks = false;
            int perAsk = 0;
            foreach (JToken token in commands)
            {
                if (!(token is JObject command))
                {
                    continue;
                }
                // Every object counts, even one skipped below for a missing field, so at most 20
                // objects are looked at per answer. Non-objects don't count.
                if (perAsk++ >= MostPerAsk)
                {
                    break;
                }
                int? id = command.Value<int?>("id");
                int? sw = command.Value<int?>("sw");
                int? to = command.Value<int?>("to");
                int? tv = command.Value<int?>("tv");
                if (id == null || sw == null || to == null || tv == null)
                {
                    // A turn missing any field gets no result at all, not even a refusal.
                    continue;
                }
                string who = Clean(command.Value<string>("by"));
                string reason;
                try
                {
                    if (!sawTracks)
                    {
                        // The switch has to be found in the same track the map was made from: the current
                        // track version is read once per answer and compared with the one each turn names.
                        trackVersion = Snapshot.TrackVersion();
                        sawTracks = true;
                    }
                    reason = SetSwitch(sw.Value, to.Value == 1, tv.Value, trackVersion, who);
                }
                catch (Exception exception)
                {
                    // Say so back: somebody asked, and silence says nothing about whether to ask again.
                    reason = "The game couldn't set it.";
                    LiveMapMod.Log?.Error(exception, "Live map: couldn't set a switch for the website");
                }
                _results.Add(new Result { Id = id.Value, Ok = reason == null, Reason = reason });
                if (_results.Count > MostResults)
                {
                    // Drops the oldest result to stay at 50.
                    _results.RemoveAt(0);
                }
            }
        }

        /// <summary>
        /// Turns the switch at this index in the current track the way it was asked for, as the host. Returns why
        /// it couldn't, or null when the switch is set (or already was).
        /// </summary>
        private string SetSwitch(int index, bool thrown, int askedVersion, int currentVersion, string by)
        {
            // Checked again per turn because the host can switch it off between asks.
            if (!Settings.Current.webControl)
            {
                return "The host turned website control off.";
            }
            TrainController controller = TrainController.Shared;
            if (controller == null || !StateManager.IsHost)
            {
                return "Only the host's game can set switches.";
            }
            // An index picked on another version of the track may name a different switch now.
            if (askedVersion != currentVersion)
            {
                return "The track changed. Reload the map and try again.";
            }
            Track.TrackNode node = Snapshot.SwitchNode(index, currentVersion);
            if (node == null)
            {
                return "That switch isn't there any more.";
            }
            if (node.isThrown == thrown)
            {
                // Already set the way asked: counts as done, with no call, log line or toast.
                return null;
            }
            // The game records the turn under "Website " and the cleaned name.
            if (!controller.TrySetSwitch(node.id, thrown, "Website " + by, out string whyNot))
            {
                return string.IsNullOrEmpty(whyNot) ? "The game wouldn't set it." : whyNot + ".";
            }
            string to = thrown ? "reversed" : "normal";
            LiveMapMod.Log?.Info("Live map: " + by + " set switch " + node.id + " to " + to + " from the website");
            Tell(by, to);
            return null;
        }

        // Saying who did it

        private void Tell(string by, string setting)
        {
            if (!_toastNames.Contains(by))
            {
                _toastNames.Add(by);
            }
            _toastCount++;
            _toastLast = setting;
            if (_toastAt < 0f)
            {
                // The gathering window starts at the first turn and isn't stretched by later ones.
                _toastAt = Time.unscaledTime + ToastGatherSeconds;
            }
        }

        private void Toast()
        {
            _toastAt = -1f;
            if (_toastCount <= 0)
            {
                return;
            }
            // Example: names X, Y and Z give "X and 2 others". One or two names are joined with
            // "and".
            string who = _toastNames.Count <= 2
                ? string.Join(" and ", _toastNames)
                : _toastNames[0] + " and " + (_toastNames.Count - 1) + " others";
            // The count includes repeats by the same person. Only a single turn names the setting.
            string text = _toastCount == 1
                ? "Website: " + who + " set a switch to " + _toastLast
                : string.Format("Website: {0} set {1} switches", who, _toastCount);
            Courier.Notify(text);
            _toastNames.Clear();
            _toastCount = 0;
        }

        private static string Clean(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return "Someone";
            }
            // A name goes into a log line and a toast: keep it one line of at most 40 characters.
            StringBuilder kept = new StringBuilder(name.Length);
            // Control characters, line breaks among them, are dropped, and copying stops once 40
            // are kept. The trim after can shorten it further. A name with nothing left becomes
            // "Someone".
            foreach (char c in name)
            {
                if (!char.IsControl(c))
                {
                    kept.Append(c);
                }
                if (kept.Length >= 40)
                {
                    break;
                }
            }
            string cleaned = kept.ToString().Trim();
            return cleaned.Length > 0 ? cleaned : "Someone";
        }

        // Body

        private static void Field(StringBuilder body, string name, string value)
        {
            if (body.Length > 0)
            {
                body.Append('&');
            }
            // Form encoding: each value is percent-escaped and null goes as empty.
            body.Append(name).Append('=').Append(Uri.EscapeDataString(value ?? ""));
        }

        private static string ResultsJson(List<Result> results)
        {
            JArray array = new JArray();
            foreach (Result result in results)
            {
                JObject entry = new JObject { ["id"] = result.Id, ["ok"] = result.Ok };
                // Turns that worked carry no reason, only id and ok.
                if (!string.IsNullOrEmpty(result.Reason))
                {
                    entry["reason"] = result.Reason;
                }
                array.Add(entry);
            }
            return array.ToString(Newtonsoft.Json.Formatting.None);
        }

        private void OnDestroy()
        {
            if (_request == null)
            {
                return;
            }
            try
            {
                // An ask still in flight is aborted so it doesn't outlive the component.
                _request.Abort();
                _request.Dispose();
            }
            catch (Exception)
            {
            }
            _request = null;
        }

        private sealed class Result
        {
            internal int Id;
            internal bool Ok;
            internal string Reason;
        }
    }
}
