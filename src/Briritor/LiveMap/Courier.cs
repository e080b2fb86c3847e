using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace Briritor.LiveMap
{
    // One update to the website. Null means "leave it out".
    internal sealed class Batch
    {
        internal string Track;      // the whole track graph
        internal string State;      // the positions being drawn right now
        internal string Details;    // every car's visible parts
        internal bool Offline;      // the railroad is offline
        internal string Role;
        internal string Save;       // the save this update is for
        internal string Key;        // the key this update is sent with
    }

    // Sends everything to the website, off the game's thread, and knows how to keep doing it.
    internal sealed class Courier : MonoBehaviour
    {
        private const int TimeoutSeconds = 30;
        private const float KeyRetrySeconds = 60f;        // a wrong key, a wrong save: nothing to do but retry slowly and tell somebody once
        private const float UnlinkedRetrySeconds = 15f;   // this copy isn't linked yet, so it retries a lot faster
        private const float MaxBackoffSeconds = 60f;

        private Batch _queued;
        private bool _packing;
        /// <summary>
        /// The pool thread writes this and Update reads and clears it on the main thread, so
        /// volatile keeps each side seeing the other's write.
        /// </summary>
        private volatile Packed _packed;
        private UnityWebRequest _request;
        private bool _requestOffline;
        private string _requestSave;
        private string _requestKey;
        private float _holdUntil;
        private int _failures;
        private bool _uncompressed;
        private bool _announced;
        private bool _keyWarned;
        private string _railroad;
        private bool _failureWarned;
        private string _movedUrl;

        internal static Courier Shared { get; private set; }

        // Where the website is, as the website says it is.
        internal ShareStatus Status { get; private set; }
        internal string StatusReason { get; private set; }   // the website's own wording for why

        // The railroad the last shared update was for.
        internal string Railroad => _railroad;

        // The website updates go to: the one in settings, unless the website has moved the receiver.
        internal string PushUrl => _movedUrl ?? Settings.Current.url;

        // The key (or save) in settings has changed.
        internal void KeyChanged()
        {
            // Clearing the hold and counters lets the next update go at once and warn afresh.
            _holdUntil = 0;
            _failures = 0;
            _keyWarned = false;
            _failureWarned = false;
            _announced = false;
            _railroad = null;
            Status = ShareStatus.Waiting;
            StatusReason = null;
        }

        // A different save: the track version the website reported was for the other one.
        internal void SaveChanged()
        {
            KeyChanged();
            ServerTrackVersion = null;
        }

        // The track version the website last reported for this railroad.
        internal int? ServerTrackVersion { get; private set; }

        // False while there can be things the website hasn't got yet.
        internal bool Idle => !_packing && _request == null && _queued == null && Time.unscaledTime >= _holdUntil;

        internal static void Create()
        {
            // There is one shared courier, and DontDestroyOnLoad keeps it across scene loads.
            if (Shared != null) { return; }

            var go = new GameObject("Briritor Live Map Courier");
            DontDestroyOnLoad(go);
            Shared = go.AddComponent<Courier>();
        }

        internal static void DestroyShared()
        {
            if (Shared == null) { return; }
            Destroy(Shared.gameObject);
            Shared = null;
        }

        // Queues an update. Only the most recent one is kept: an old position is no use once a newer one exists.
        internal void Send(Batch batch)
        {
            // A batch without State is dropped.
            if (batch == null || batch.State == null) { return; }

            if (_packing || _request != null)
            {
                // Replaces any batch already waiting.
                _queued = batch;
                return;
            }
            Pack(batch);
        }

        // Everything that can touch the game is done now, before the thread starts.
        private void Pack(Batch batch)
        {
            Settings settings = Settings.Current;
            string url = _movedUrl ?? settings.url;
            string key = batch.Key ?? settings.key;   // a batch stands for whoever was in the game when it was made
            bool compress = settings.compress && !_uncompressed;
            bool listed = settings.listed;
            string save = batch.Save ?? Snapshot.SaveName();
            string by = settings.sharePlayers ? Snapshot.SteamName() : "";

            // Not when the hub holds the radio.
            string radio = null;
            // The radio is read here on the main thread and left out while sharing it is off or the
            // hub holds it; if reading it throws, only the radio is lost.
            try { radio = !settings.shareRadio || Radio.HubOwns ? null : Radio.Take(); }
            catch (Exception e) { LiveMapMod.Log?.Error(e, "Live map: couldn't pack the radio"); }

            _packing = true;
            // The worker uses only the locals captured above, never Unity or the settings.
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                Packed packed;
                try
                {
                    string boundary = Protocol.NewBoundary();
                    var fields = new List<KeyValuePair<string, string>>
                    {
                        new KeyValuePair<string, string>("key", key),
                        new KeyValuePair<string, string>("mod", LiveMapMod.Version),
                        new KeyValuePair<string, string>("listed", listed ? "1" : "0"),
                    };
                    // The save field is sent only when there is a name.
                    if (!string.IsNullOrEmpty(save)) { fields.Add(new KeyValuePair<string, string>("save", save)); }
                    if (batch.Role != null) { fields.Add(new KeyValuePair<string, string>("role", batch.Role)); }
                    if (by != null) { fields.Add(new KeyValuePair<string, string>("by", by)); }

                    var parts = new List<Protocol.FilePart>();
                    if (batch.Track != null)   { parts.Add(Protocol.Part("track", batch.Track, compress)); }
                    parts.Add(Protocol.Part("state", batch.State, compress));
                    if (batch.Details != null) { parts.Add(Protocol.Part("details", batch.Details, compress)); }
                    if (radio != null)         { parts.Add(Protocol.Part("radio", radio, compress)); }

                    packed = new Packed
                    {
                        Url = url,
                        Boundary = boundary,
                        Body = Protocol.Multipart(boundary, fields, parts),
                        Offline = batch.Offline,
                        Save = save,
                        Key = key,
                    };
                }
                catch (Exception e) { packed = new Packed { Error = e }; }
                // Published last, so Update sees either nothing or a finished result, including a
                // failure.
                _packed = packed;
            });
        }

        private void Update()
        {
            Packed packed = _packed;
            if (packed != null)
            {
                _packed = null;
                _packing = false;

                if (packed.Error != null) { LiveMapMod.Log?.Error(packed.Error, "Live map: couldn't pack an update"); }
                else { Post(packed); }
            }

            if (_request != null && _request.isDone) { Finish(); }

            if (!_packing && _request == null && _queued != null)
            {
                // Offline is worth saying as soon as the save is paused, so that waiting out a failure never delays it.
                if (Time.unscaledTime >= _holdUntil || _queued.Offline)
                {
                    Batch batch = _queued;
                    _queued = null;
                    Pack(batch);
                }
            }
        }

        private void Post(Packed packed)
        {
            try
            {
                string contentType = "multipart/form-data; boundary=" + packed.Boundary;

                var request = new UnityWebRequest(packed.Url, UnityWebRequest.kHttpVerbPOST);
                request.uploadHandler = new UploadHandlerRaw(packed.Body) { contentType = contentType };
                request.downloadHandler = new DownloadHandlerBuffer();
                request.disposeUploadHandlerOnDispose = true;
                request.disposeDownloadHandlerOnDispose = true;
                request.timeout = TimeoutSeconds;
                // Redirects are not followed here, so a 3xx reaches Finish and Moved decides
                // whether to use it.
                request.redirectLimit = 0;
                request.SetRequestHeader("Content-Type", contentType);
                // If this header can't be set, the upload goes on without it.
                try { request.SetRequestHeader("User-Agent", "BriritorLiveMap/" + LiveMapMod.Version + " (Railroader " + Application.version + ")"); }
                catch (Exception) { }

                request.SendWebRequest();
                _request = request;
                _requestOffline = packed.Offline;
                _requestSave = packed.Save;
                _requestKey = packed.Key;
            }
            catch (Exception e)
            {
                LiveMapMod.Log?.Error(e, "Live map: couldn't start an upload");
                // Code 0 means there was no HTTP reply, so the message gets no "HTTP" prefix.
                Failed(0, e.Message, null);
            }
        }

        private void Finish()
        {
            UnityWebRequest request = _request;
            // Cleared before the reply is read, so an exception while reading it can't leave a
            // request that blocks all further sending.
            _request = null;

            try
            {
                long code = request.responseCode;
                string body = request.downloadHandler?.text;

                Protocol.ParseReply(body, out bool saved, out int? trackVersion, out string reason);

                // Needs all three: the transfer worked, the status is 200, and the reply says it
                // was saved.
                if (request.result == UnityWebRequest.Result.Success && code == 200 && saved) { Succeeded(trackVersion, Protocol.ReplyRailroad(body)); return; }

                // A 403 that names a kind of refusal goes to Refused; any other 403 counts as a
                // rejected key.
                if (code == 403)
                {
                    string kind = Protocol.ReplyRefusedKind(body);
                    if (kind != null) { Refused(kind, reason); }
                    else { KeyRejected(reason); }
                    return;
                }
                // A redirect that Moved turns down falls through and counts as a failure.
                if (code >= 301 && code <= 308 && Moved(request.GetResponseHeader("Location"))) { return; }

                // An old website that can't unzip says so with 415: keep the game going by sending it as it is.
                if (code == 415 && !_uncompressed)
                {
                    // Returns without counting a failure or setting a hold, so the next queued
                    // batch is packed straight away without compression.
                    _uncompressed = true;
                    LiveMapMod.Log?.Warning("Live map: the website can't unzip updates, so they'll go uncompressed from now on");
                    return;
                }

                Failed(code, request.error, reason);
            }
            catch (Exception e)
            {
                LiveMapMod.Log?.Error(e, "Live map: couldn't read the website's reply");
            }
            finally
            {
                request.Dispose();
            }
        }

        private bool Moved(string location)
        {
            if (string.IsNullOrEmpty(location)) { return false; }
            try
            {
                // A relative Location is resolved against the url currently in use.
                var uri = new Uri(new Uri(_movedUrl ?? Settings.Current.url), location);
                if ((uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
                    || !uri.AbsolutePath.EndsWith("/push.php", StringComparison.OrdinalIgnoreCase))
                { return false; }

                // A redirect to the url already in use is not treated as a move, so it can't loop.
                if (_movedUrl == uri.AbsoluteUri) { return false; }
                _movedUrl = uri.AbsoluteUri;
                LiveMapMod.Log?.Warning("Live map: the website moved the receiver to " + _movedUrl + ". Using that for now; put it as \"url\" in " + Settings.FilePath + " to make it stick.");
                return true;
            }
            catch (Exception) { return false; }
        }

        private void Succeeded(int? trackVersion, string railroad)
        {
            // The offline notice must not put the status back to "sharing".
            if (_requestOffline)
            {
                LiveMapMod.Log?.Info("Live map: told the website the railroad went offline");
                return;
            }

            // Records the save and key this request carried, which may differ from the current
            // settings.
            Settings.KeyWorked(_requestSave, _requestKey);

            Status = ShareStatus.Sharing;
            StatusReason = null;
            ServerTrackVersion = trackVersion;

            _failures = 0;
            _holdUntil = 0;
            _keyWarned = false;

            if (_failureWarned)
            {
                _failureWarned = false;
                LiveMapMod.Log?.Info("Live map: reaching the website again");
            }

            // Announced once per railroad; a reply naming a different railroad announces again.
            if (_announced && railroad == _railroad) { return; }
            _announced = true;
            _railroad = railroad;
            // No key in here: anyone seeing it over your shoulder would get straight in.
            string link = Settings.Current.PageUrl + (railroad != null ? "/?r=" + railroad : "");

            LiveMapMod.Log?.Info("Live map: sharing your railroad at " + link);
            Notify("Live map: sharing your railroad at " + link);
        }

        private void KeyRejected(string reason)
        {
            // A refused offline notice leaves the status and hold unchanged.
            if (_requestOffline) { return; }

            Status = ShareStatus.WrongKey;
            StatusReason = reason;
            _holdUntil = Time.unscaledTime + KeyRetrySeconds;
            // Warns only once until a success or KeyChanged clears the flag.
            if (_keyWarned) { return; }

            _keyWarned = true;
            LiveMapMod.Log?.Warning("Live map: the website turned the update away (" + (reason ?? "wrong key") + "). The key in " + Settings.FilePath + " must match api/config.php on the website.");
            Notify("Live map: the website rejected the key. Check settings.json in the LiveMap mod folder.");
        }

        // The website won't take updates from this save.
        private void Refused(string kind, string reason)
        {
            if (_requestOffline) { return; }

            Status = kind == "unlinked" ? ShareStatus.Unlinked
                   : kind == "save" ? ShareStatus.OtherSave
                   : ShareStatus.Refused;
            StatusReason = reason;
            _holdUntil = Time.unscaledTime + (kind == "unlinked" ? UnlinkedRetrySeconds : KeyRetrySeconds);
            // Shares its flag with KeyRejected, so only one of the two warnings shows until it is
            // reset.
            if (_keyWarned) { return; }

            _keyWarned = true;
            string what = string.IsNullOrEmpty(reason) ? "The website won't take updates from this game." : reason;
            LiveMapMod.Log?.Warning("Live map: the website turned the update away (" + what + ")");
            Notify("Live map: " + what);
        }

        private void Failed(long code, string error, string reason)
        {
            _failures++;
            // With 5s doubling and the exponent capped at 4, failures 1 to 4 wait 5, 10, 20 and 40
            // seconds; from the fifth on, 80 is cut to 60.
            _holdUntil = Time.unscaledTime + Mathf.Min(MaxBackoffSeconds, 5f * Mathf.Pow(2, Mathf.Min(_failures - 1, 4)));

            string what = reason ?? error ?? "no answer";
            if (code > 0) { what = string.Format("HTTP {0}: {1}", code, what); }

            // Logs only the first failure and every 20th after it, so a long outage doesn't flood
            // the log.
            if (_failures == 1 || _failures % 20 == 0)
            { LiveMapMod.Log?.Warning("Live map: couldn't reach " + Settings.Current.url + " (" + what + "); trying again"); }

            // The status only turns to unreachable from the third failure in a row, and the notice
            // is shown once until a success.
            if (_failures >= 3)
            {
                Status = ShareStatus.Unreachable;
                StatusReason = what;
            }
            if (_failures >= 3 && !_failureWarned)
            {
                _failureWarned = true;
                Notify("Live map can't reach your website right now. It will keep trying.");
            }
        }

        internal static void Notify(string text)
        {
            // A toast that can't be shown is ignored.
            try { UI.Common.Toast.Present(text, UI.Common.ToastPosition.Top); }
            catch (Exception) { }
        }

        private void OnDestroy()
        {
            // Aborts any upload in flight so it doesn't outlive the courier.
            if (_request == null) { return; }
            try { _request.Abort(); _request.Dispose(); } catch (Exception) { }
            _request = null;
        }

        private sealed class Packed
        {
            internal string Url, Boundary;
            internal byte[] Body;
            internal bool Offline;
            internal string Save, Key;
            internal Exception Error;
        }
    }
}
