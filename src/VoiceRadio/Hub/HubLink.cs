/*
 * Links the game to a RailroaderHub account and uploads the career numbers that CareerTracker
 * counts. Connect asks the site for a code and Poll checks until the player approves it, then the
 * token is saved to a JSON file. Each frame, Update first finishes the single request in flight by
 * calling its continuation, then reads the game once a second through Look and, while connected,
 * checks the token once and sends batches on a schedule. Only one request exists at a time, held
 * in _request with its continuation in _then. The book of waiting batches is kept in a text file
 * beside the token.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Game.State;
using Model;
using Model.Ops;
using Track;
using UnityEngine;
using UnityEngine.Networking;

namespace VoiceRadio.Hub
{
    internal sealed class HubLink : MonoBehaviour
    {
        private const string DefaultSite = "https://career-site.example";
        private const string TokenFile = "railroaderhub.json";
        private const string BookFile = "railroaderhub-career.txt";
        private const float SendEverySeconds = 5f * 60f;
        /// <summary>
        /// Without any keyboard or mouse input for this long, time in the world still counts but
        /// not as time on duty.
        /// </summary>
        private const float AwaySeconds = 5f * 60f;
        private const float SaveEverySeconds = 60f;
        private const int TimeoutSeconds = 15;

        /// <summary>
        /// Set by Start and cleared in OnDestroy only while it still points at this instance.
        /// </summary>
        internal static HubLink Shared;

        private readonly CareerTracker _tracker = new CareerTracker();
        /// <summary>
        /// Reused each car pass to hold ids of freight cars coupled to the selected locomotive, so
        /// those are not looked at a second time as merely watched cars.
        /// </summary>
        private readonly HashSet<string> _inTrain = new HashSet<string>();
        private string _directory;
        private string _token;
        private string _secret;
        private float _pollEvery = 5f;
        private float _codeEnds;
        /// <summary>
        /// All of these are on the unscaled clock, so pausing or changing the game's time scale
        /// does not stretch the schedule.
        /// </summary>
        private float _nextPoll, _nextSend, _nextSave, _nextLook, _nextCars;
        /// <summary>
        /// A _lastLook of -1 makes the first Look pass zero seconds, which the tracker ignores.
        /// </summary>
        private float _lastInput, _lastLook = -1f;
        private int _sendFailures;
        /// <summary>
        /// _checked means the stored token has been tried once this connection; _bookDirty means
        /// the book changed since the last write, and SaveBook does nothing without it.
        /// </summary>
        private bool _checked, _lookFailed, _bookDirty;
        private UnityWebRequest _request;
        private Action<UnityWebRequest> _then;

        /// <summary>
        /// Off has no token, Asking waits for a code, Showing polls with a code on screen,
        /// Connected holds a token.
        /// </summary>
        internal enum State { Off, Asking, Showing, Connected }
        internal State Now { get; private set; }
        internal string Code { get; private set; }
        internal string Name { get; private set; }
        internal string Problem { get; private set; }
        internal CareerTally Session { get { return _tracker.Session; } }
        internal float CodeSecondsLeft { get { return Now == State.Showing ? Mathf.Max(0f, _codeEnds - Time.unscaledTime) : 0f; } }
        internal string Site { get; private set; }

        /// <summary>
        /// Init runs before the first Update, so Site, token and book are in place before any
        /// scheduling happens.
        /// </summary>
        internal static HubLink Start(GameObject root, string directory)
        {
            var link = root.AddComponent<HubLink>();
            link.Init(directory);
            Shared = link;
            return link;
        }

        private void Init(string directory)
        {
            _directory = directory;
            string site = Environment.GetEnvironmentVariable("RAILCOM_HUB_SITE");
            // The environment variable overrides the site; trailing slashes are trimmed because
            // every path begins with one.
            Site = string.IsNullOrEmpty(site) ? DefaultSite : site.TrimEnd('/');
            LoadToken();
            LoadBook();
            // A stored token resumes as Connected without linking again; CheckToken tries it on
            // the first free Update.
            Now = string.IsNullOrEmpty(_token) ? State.Off : State.Connected;
            _nextSend = Time.unscaledTime + 30f; // first look has to happen first
        }

        internal void Connect()
        {
            // A press while asking or while any request is in flight is ignored.
            if (_request != null || Now == State.Asking) return;
            Now = State.Asking;
            Problem = null;
            Send("POST", "/api/railcom/link", "{\"version\":\"0.6.25\"}", null, request =>
            {
                JObject body = Reply(request);
                if (body == null || request.responseCode != 200)
                {
                    Now = State.Off;
                    Problem = Why(request, body, "RailroaderHub couldn't be reached. Try again in a minute.");
                    return;
                }
                Code = body.Value<string>("code");
                _secret = body.Value<string>("secret");
                // The site's poll interval is kept between 2 and 30 seconds: 1 becomes 2, 90
                // becomes 30, and a missing value gives 5.
                _pollEvery = Mathf.Clamp((float)(body.Value<double?>("every") ?? 5.0), 2f, 30f);
                // The code lives 600 seconds unless the site says otherwise, kept between 60 and
                // 3600.
                _codeEnds = Time.unscaledTime + Mathf.Clamp((float)(body.Value<double?>("expiresIn") ?? 600.0), 60f, 3600f);
                _nextPoll = Time.unscaledTime + _pollEvery;
                // A reply lacking code or secret returns to Off without a Problem message.
                Now = string.IsNullOrEmpty(Code) || string.IsNullOrEmpty(_secret) ? State.Off : State.Showing;
            });
        }

        internal void Cancel()
        {
            // Only a shown code can be cancelled; the answer to a check still in flight is then
            // dropped by Poll.
            if (Now != State.Showing) return;
            Now = State.Off;
            Code = null;
            _secret = null;
        }

        /// <summary>Opens with the code already filled in.</summary>
        internal void OpenPage()
        {
            // The code is escaped as a query value.
            Application.OpenURL(Site + "/link" + (string.IsNullOrEmpty(Code) ? "" : "?code=" + Uri.EscapeDataString(Code)));
        }

        internal void OpenProfile()
        {
            Application.OpenURL(Site + "/me");
        }

        internal void Disconnect()
        {
            // The token is kept before ForgetToken clears it, so the disconnect call can still
            // carry it.
            string gone = _token;
            ForgetToken();
            Now = State.Off;
            Problem = null;
            // Nobody waits for this, and on a machine without TLS it would fail as quietly.
            if (!string.IsNullOrEmpty(gone))
            {
                // Send would replace _request and _then, so a request already in flight is aborted
                // and disposed here rather than left without anyone to finish it.
                if (_request != null)
                {
                    try { _request.Abort(); _request.Dispose(); } catch (Exception) { }
                    _request = null;
                    _then = null;
                }
                Send("POST", "/api/railcom/disconnect", "{}", gone, _ => { });
            }
        }

        internal void WorldUnloaded()
        {
            // The tracker forgets per-world positions and watches; batches already in the book
            // stay and a send is brought forward to two seconds.
            _tracker.LeftWorld();
            _nextSend = Time.unscaledTime + 2f;
            SaveBook();
        }

        private void Update()
        {
            // A finished request is handled first, so state its continuation changes is seen by
            // the rest of this frame.
            if (_request != null)
            {
                if (!_request.isDone) return;
                // The fields are cleared before the continuation runs, because it may call Send
                // and store a new request.
                var request = _request;
                var then = _then;
                _request = null;
                _then = null;
                try { if (then != null) then(request); }
                catch (Exception e) { Log.Error("RailroaderHub: couldn't read its answer", e); }
                finally { request.Dispose(); }
            }

            float now = Time.unscaledTime;
            NoticeInput(now);
            // The game is read at most once a second, whatever the frame rate.
            if (now >= _nextLook) { _nextLook = now + 1f; Look(now); }

            // New requests start only when none is in flight, so polling and sending simply wait
            // their turn.
            if (_request == null)
            {
                if (Now == State.Showing)
                {
                    // The code's lifetime is also checked locally, so it ends even if the site
                    // never answers expired.
                    if (now >= _codeEnds) { Now = State.Off; Problem = "That code ran out. Press Connect for a new one."; }
                    else if (now >= _nextPoll) Poll();
                }
                else if (Now == State.Connected)
                {
                    // The token is tried before any batch goes out; a 401 there disconnects
                    // instead.
                    if (!_checked) CheckToken();
                    else if (now >= _nextSend) SendNumbers(now);
                }
            }

            // The book is written at most once a minute, and only when changed.
            if (_bookDirty && now >= _nextSave) { _nextSave = now + SaveEverySeconds; SaveBook(); }
        }

        private void OnApplicationQuit() { SaveBook(); }
        private void OnDestroy()
        {
            SaveBook();
            // A request still running when the component goes is aborted and disposed.
            if (_request != null)
            {
                try { _request.Abort(); _request.Dispose(); } catch (Exception) { }
                _request = null;
            }
            if (Shared == this) Shared = null;
        }

        // --- Linking the game -------------------------------------------------

        private void Poll()
        {
            Send("POST", "/api/railcom/link/check", "{\"secret\":\"" + _secret + "\",\"version\":\"0.6.25\"}", null, request =>
            {
                // After Cancel, the answer to a check still in flight is ignored.
                if (Now != State.Showing) return;
                JObject body = Reply(request);
                // A non-200 reply or unreadable body gives no status, which falls to the slower
                // poll: with an interval of 5, the next check comes after 10 seconds.
                string status = body != null && request.responseCode == 200 ? body.Value<string>("status") : null;
                // A token without the expected prefix is taken as no answer, as LoadToken would
                // drop it.
                if (status == "connected" && (body.Value<string>("token") ?? "").StartsWith("rh_"))
                {
                    _token = body.Value<string>("token");
                    Name = body.Value<string>("name");
                    SaveToken();
                    Code = null;
                    _secret = null;
                    Now = State.Connected;
                    _checked = true;
                    Problem = null;
                    // The first batch waits a full send interval after linking.
                    _nextSend = Time.unscaledTime + SendEverySeconds;
                    Log.Info("RailroaderHub: connected to " + Name + "'s account");
                }
                else if (status == "expired") { Now = State.Off; Code = null; Problem = "That code ran out. Press Connect for a new one."; }
                else _nextPoll = Time.unscaledTime + (status == "waiting" ? _pollEvery : _pollEvery * 2f);
            });
        }

        private void CheckToken()
        {
            Send("GET", "/api/railcom/me", null, _token, request =>
            {
                // Any reply marks the token checked, so a network failure does not retry the check
                // every frame and sending goes ahead; only a 401 disconnects.
                _checked = true;
                if (request.responseCode == 401) { TokenRefused(); return; }
                JObject body = Reply(request);
                if (body != null && request.responseCode == 200)
                {
                    string name = body.Value<string>("name");
                    // A changed name is saved with the token.
                    if (!string.IsNullOrEmpty(name) && name != Name) { Name = name; SaveToken(); }
                }
            });
        }

        private void TokenRefused()
        {
            // ForgetToken also empties the book, so batches counted under a refused token are
            // dropped.
            ForgetToken();
            Now = State.Off;
            Problem = "This game was disconnected on RailroaderHub. Connect it again to keep counting.";
            Log.Info("RailroaderHub: the token isn't accepted any more, so this game is disconnected");
        }

        // --- Sending --------------------------------------------------------

        private void SendNumbers(float now)
        {
            // Next closes the running stretch when nothing waits; the new id is 32 hex digits,
            // which CareerBook.IsId accepts when the book is read back.
            CareerBatch batch = _tracker.Book.Next(() => Guid.NewGuid().ToString("N"));
            // Nothing counted yet, so the next try is a full interval away.
            if (batch == null) { _nextSend = now + SendEverySeconds; return; }
            _bookDirty = true; // the batch just closed has to reach the disk
            Send("POST", "/api/railcom/stats", batch.ToJson(VoiceRadioMod.Version), _token, request =>
            {
                // The next send is timed from the reply, not from when the batch went out.
                float then = Time.unscaledTime;
                // 400 won't turn right by sending again.
                if (request.responseCode == 200 || request.responseCode == 400)
                {
                    // Removal is by id, so the batch leaves the book whichever position it has
                    // reached.
                    _tracker.Book.Sent(batch.Id);
                    _bookDirty = true;
                    _sendFailures = 0;
                    Problem = null;
                    // A backlog is drained every three seconds until nothing waits.
                    _nextSend = then + (_tracker.Book.HasWaiting ? 3f : SendEverySeconds);
                }
                else if (request.responseCode == 401) TokenRefused();
                else
                {
                    _sendFailures++;
                    // The player is only told after three failures in a row.
                    if (_sendFailures >= 3) Problem = "RailroaderHub couldn't be reached. Your numbers wait here and go when it can be.";
                    // Back-off doubles from 120 seconds: one failure waits 120, two 240, three
                    // 480, four 960, and five or more reach 1920, cut to the 1800 cap.
                    _nextSend = then + Mathf.Min(30f * 60f, SaveEverySeconds * Mathf.Pow(2f, Mathf.Min(_sendFailures, 5)));
                }
            });
        }

        // --- Reading the game -----------------------------------------------

        private void NoticeInput(float now)
        {
            try
            {
                var keyboard = UnityEngine.InputSystem.Keyboard.current;
                var mouse = UnityEngine.InputSystem.Mouse.current;
                // Mouse movement counts once its squared delta is over 0.25, that is, more than
                // half a unit.
                if ((keyboard != null && keyboard.anyKey.isPressed) ||
                    (mouse != null && (mouse.delta.ReadValue().sqrMagnitude > 0.25f || mouse.leftButton.isPressed || mouse.rightButton.isPressed)))
                    _lastInput = now;
            }
            catch (Exception) { _lastInput = now; }
        }

        private void Look(float now)
        {
            // Seconds since the previous look, about one, more after a hitch; the tracker caps it
            // at ten.
            float seconds = _lastLook < 0f ? 0f : now - _lastLook;
            _lastLook = now;
            // Looks while not connected still move _lastLook, so connecting later does not credit
            // the gap.
            if (Now != State.Connected) return;
            try
            {
                TrainController controller = TrainController.Shared;
                // Without a train controller or track graph the player is treated as out of the
                // world, which clears the tracker's per-world state.
                if (controller == null || Graph.Shared == null) { _tracker.Look(seconds, false, false, null, null, null, double.NaN); return; }
                BaseLocomotive loco = controller.SelectedLocomotive;
                string locoId = null;
                double? x = null, z = null;
                // A locomotive in bardo gives no id, so that time is not on duty.
                if (loco != null && !loco.IsInBardo)
                {
                    locoId = loco.id;
                    Vector3? middle = Middle(loco);
                    if (middle != null) { x = middle.Value.x; z = middle.Value.z; }
                }
                double gameSeconds = double.NaN;
                // If the game clock throws, NaN is passed and the tracker counts no night time for
                // this look.
                try { gameSeconds = Game.TimeWeather.Now.TotalSeconds; }
                catch (Exception) { }
                // On duty needs both recent input and a selected locomotive.
                bool here = now - _lastInput < AwaySeconds;
                _tracker.Look(seconds, true, here && locoId != null, locoId, x, z, gameSeconds);
                _bookDirty = true;
                // Cars are read every two seconds rather than every look.
                if (now >= _nextCars) { _nextCars = now + 2f; LookAtCars(controller, loco, now); }
            }
            catch (Exception e)
            {
                // Only the first failure is logged, so a broken read does not flood the log each
                // second.
                if (!_lookFailed) { _lookFailed = true; Log.Error("RailroaderHub: couldn't count this time (won't say again)", e); }
            }
        }

        /// <summary>
        /// Freight cars coupled to the selected locomotive are seen as in the train, which starts a
        /// watch on each; every other watched car still found is then checked for arrival, and
        /// watches older than ten minutes expire.
        /// </summary>
        private void LookAtCars(TrainController controller, BaseLocomotive loco, float now)
        {
            OpsController ops = OpsController.Shared;
            if (ops == null) return;
            _inTrain.Clear();
            if (loco != null)
            {
                foreach (Car car in loco.EnumerateCoupled(Car.LogicalEnd.A))
                {
                    // Locomotives, cars without a type and non-freight cars never count as
                    // delivered cars.
                    if (car == null || car is BaseLocomotive || car.CarType == null || !car.CarType.IsFreight) continue;
                    _inTrain.Add(car.id);
                    SeeCar(ops, car, true, now);
                }
            }
            Car watched;
            foreach (string id in _tracker.Watched())
                if (!_inTrain.Contains(id) && controller.TryGetCarForId(id, out watched) && watched != null) SeeCar(ops, watched, false, now);
            _tracker.Expire(now);
        }

        private void SeeCar(OpsController ops, Car car, bool inTrain, float now)
        {
            if (string.IsNullOrEmpty(car.id)) return;
            string destinationName; bool arrived; Vector3 position; OpsCarPosition destination;
            // A car the ops controller gives no destination for is skipped.
            if (!ops.TryGetDestinationInfo(car, out destinationName, out arrived, out position, out destination)) return;
            _tracker.SeeCar(car.id, destinationName, arrived, inTrain, now);
        }

        /// <summary>
        /// The midpoint of the first two body positions; null when there are fewer than two or
        /// reading throws, which makes the tracker drop its fix.
        /// </summary>
        private static Vector3? Middle(Car car)
        {
            try
            {
                Vector3[] body = car.LastBodyPosition;
                return body == null || body.Length < 2 ? (Vector3?)null : (body[0] + body[1]) * 0.5f;
            }
            catch (Exception) { return null; }
        }

        // --- HTTP -----------------------------------------------------------

        private void Send(string method, string path, string json, string token, Action<UnityWebRequest> then)
        {
            try
            {
                // Redirects are refused and the request gives up after 15 seconds.
                var request = new UnityWebRequest(Site + path, method)
                {
                    downloadHandler = new DownloadHandlerBuffer(),
                    disposeDownloadHandlerOnDispose = true,
                    timeout = TimeoutSeconds,
                    redirectLimit = 0
                };
                if (json != null)
                {
                    request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json)) { contentType = "application/json" };
                    request.disposeUploadHandlerOnDispose = true;
                    request.SetRequestHeader("Content-Type", "application/json");
                }
                if (!string.IsNullOrEmpty(token)) request.SetRequestHeader("Authorization", "Bearer " + token);
                // A platform that refuses the User-Agent header still sends the request without
                // it.
                try { request.SetRequestHeader("User-Agent", "RailComPro/0.6.25 (Railroader " + Application.version + ")"); }
                catch (Exception) { }
                request.SendWebRequest();
                _request = request;
                _then = then;
            }
            catch (Exception e)
            {
                Log.Error("RailroaderHub: couldn't send " + path, e);
                // Asking returns to Off so Connect can be pressed again; sends and polls back off
                // for 120 and 10 seconds.
                if (Now == State.Asking) Now = State.Off;
                Problem = "RailroaderHub couldn't be reached. Try again in a minute.";
                _nextSend = Time.unscaledTime + 120f;
                _nextPoll = Time.unscaledTime + 10f;
            }
        }

        private static JObject Reply(UnityWebRequest request)
        {
            try
            {
                string text = request.downloadHandler != null ? request.downloadHandler.text : null;
                // Empty text or anything that is not a JSON object gives null.
                return string.IsNullOrEmpty(text) ? null : JObject.Parse(text);
            }
            catch (Exception) { return null; }
        }

        /// <summary>The site's own sentence on a 4xx, so the player is told what to do rather than that something failed.</summary>
        private static string Why(UnityWebRequest request, JObject body, string otherwise)
        {
            string reason = body != null ? body.Value<string>("reason") : null;
            // A 403 carrying a reason shows that reason; a 500 or a reply without one shows the
            // fallback.
            return !string.IsNullOrEmpty(reason) && (request.responseCode >= 400) && (request.responseCode < 500) ? reason : otherwise;
        }

        // --- Files ----------------------------------------------------------

        private string PathOf(string name)
        {
            // Without a directory every file step is skipped.
            return string.IsNullOrEmpty(_directory) ? null : Path.Combine(_directory, name);
        }

        private void LoadToken()
        {
            try
            {
                string path = PathOf(TokenFile);
                if (path == null || !File.Exists(path)) return;
                JObject body = JObject.Parse(File.ReadAllText(path));
                _token = body.Value<string>("token");
                Name = body.Value<string>("name");
                // A token lacking the rh_ prefix is dropped, so the game starts Off.
                if (string.IsNullOrEmpty(_token) || !_token.StartsWith("rh_")) _token = null;
            }
            catch (Exception e) { _token = null; Log.Warn("RailroaderHub: couldn't read " + TokenFile + " (" + e.Message + "), so this game isn't connected"); }
        }

        private void SaveToken()
        {
            string path = PathOf(TokenFile);
            if (path == null) return;
            try { Write(path, new JObject { ["token"] = _token, ["name"] = Name ?? "" }.ToString()); }
            catch (Exception e) { Log.Error("RailroaderHub: couldn't save " + TokenFile, e); }
        }

        private void ForgetToken()
        {
            _token = null;
            Name = null;
            _checked = false;
            // The book is emptied and written before the token file goes, so numbers counted under
            // one token are not sent under a later one.
            _tracker.Book.Clear();
            _bookDirty = true;
            SaveBook();
            try { string path = PathOf(TokenFile); if (path != null && File.Exists(path)) File.Delete(path); }
            catch (Exception e) { Log.Error("RailroaderHub: couldn't remove " + TokenFile, e); }
        }

        private void LoadBook()
        {
            try
            {
                string path = PathOf(BookFile);
                // A failed read keeps the tracker's empty book.
                if (path != null && File.Exists(path)) _tracker.Book = CareerBook.Load(File.ReadAllText(path));
            }
            catch (Exception e) { Log.Warn("RailroaderHub: couldn't read " + BookFile + " (" + e.Message + "), starting the count again"); }
        }

        private void SaveBook()
        {
            if (!_bookDirty) return;
            // The flag clears before writing, so a failed write waits for the next change to try
            // again.
            _bookDirty = false;
            string path = PathOf(BookFile);
            if (path == null) return;
            try { Write(path, _tracker.Book.Save()); }
            catch (Exception e) { Log.Error("RailroaderHub: couldn't save " + BookFile, e); }
        }

        /// <summary>Write-then-rename, so a kill in the middle leaves the old file rather than a short one.</summary>
        private static void Write(string path, string text)
        {
            string temp = path + ".tmp";
            File.WriteAllText(temp, text);
            // File.Move will not replace an existing file, so the old one is deleted first.
            if (File.Exists(path)) File.Delete(path);
            File.Move(temp, path);
        }
    }
}
