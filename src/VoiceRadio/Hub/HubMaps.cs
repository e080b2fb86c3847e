using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Game.State;
using Model;
using Track;
using UnityEngine;
using UnityEngine.Networking;
using Newtonsoft.Json.Linq;

namespace VoiceRadio.Hub
{
    // RailroaderHub maps: sharing this save with a community's live map, from the host's game.
    // The game is the one that reaches out, so nothing has to open a port to it. A map may also be
    // allowed to set switches and signals, talk on the radio and send written orders; the host's
    // game carries them out. The keys given are kept in railroaderhub-maps.json.
    //
    // This belongs to the host's game alone: a player other than the host never acts on a map
    // (HubMaps.WantsSwitches).
    internal sealed class HubMaps : MonoBehaviour
    {
        internal static HubMaps Shared;
        private const string FileName = "railroaderhub-maps.json";
        private const float FirstDelaySeconds = 3f;
        private const float MovesSeconds = 0.2f;
        private const float RadioSeconds = 0.1f;      // on-air talk: a conversation, not a report
        private const float StateSeconds = 2f;
        /// <summary>
        /// The state is resent at least this often, even when unchanged.
        /// </summary>
        private const float HeartbeatSeconds = 15f;
        private const float DetailsSeconds = 15f;
        private const float TrackCheckSeconds = 10f;
        private const float SaveCheckSeconds = 0.5f;
        private const float ObserveAfterSeconds = 5f;
        private const float RefusedRetrySeconds = 300f;
        private const float RecheckSeconds = 30f;
        private const float ProblemSeconds = 20f;
        private const int TimeoutSeconds = 20;
        private const int PackFrom = 8 * 1024;        // packing costs more than a few KB saves
        private const int PackAsideFrom = 256 * 1024; // long runs pack on their own thread
        private const float MetersPerSecondToMph = 2.23694f;
        private const int PollTimeoutSeconds = 40;
        private const int MostPerAnswer = 20;         // the map's own cap

        private string _problem;
        private float _problemAt;
        private string _file;
        private string _site;
        private bool _noGzip;
        private bool _inWorld;
        private float _startAt;
        private bool _primed;
        private string _save;
        private float _nextSaveCheck;
        private float _nextMoves;
        private float _nextState;
        private float _nextDetails;
        private int _trackVersion;
        private bool _haveTrackVersion;
        private string _trackJson;
        private int _trackJsonVersion;
        private string _state;
        private int _signature;
        private string _details;
        private bool _readProblemLogged;
        private bool _radioRunning;

        internal readonly List<Map> List = new List<Map>();
        private readonly List<Map> _leaving = new List<Map>();
        private Briritor.LiveMap.Ids _ids = new Briritor.LiveMap.Ids();
        private readonly Moves _moves = new Moves();
        private readonly Dictionary<string, Vector3> _grades = new Dictionary<string, Vector3>();
        private readonly HashSet<int> _carsNow = new HashSet<int>();
        private readonly HashSet<int> _carsBefore = new HashSet<int>();
        private float _nextTrackCheck = float.MinValue;
        private float _detailsBuiltAt = float.MinValue;

        /// <summary>
        /// A message from Say shows for 20 s.
        /// </summary>
        internal string Problem { get { return _problem != null && Time.unscaledTime - _problemAt < ProblemSeconds ? _problem : null; } }
        internal string ReadProblem { get; private set; }
        internal bool Joined { get; private set; }   // the loaded save is someone else's game
        // The save this host's game has loaded. Only while the game is yours to share: in a world
        // you joined it is the host's save.
        internal string LoadedSave { get { return _inWorld ? _save : null; } }

        // ----- what the window does -----

        // Adds the component and reads the keys kept from before.
        internal static HubMaps Start(GameObject root, string directory, string site)
        {
            var maps = root.AddComponent<HubMaps>();
            // With no directory, _file is null, and the keys are neither read nor saved.
            maps._file = string.IsNullOrEmpty(directory) ? null : Path.Combine(directory, FileName);
            maps._site = site;
            maps.Load();
            Shared = maps;
            return maps;
        }

        // Paste key: the clipboard. HubMapWire.FindKey reads a key out of the pasted text; anything
        // else is said, once, and nothing is kept.
        internal void PasteKey()
        {
            string text = null;
            // A clipboard that can't be read is handled as if nothing was copied.
            try { text = GUIUtility.systemCopyBuffer; } catch (Exception) { }
            var key = HubMapWire.FindKey(text);
            if (key == null) { Say("What's copied isn't a map key. On your community's page at livemaps.example, copy the key under Live maps, then press Paste key."); return; }
            if (List.Exists(m => m.Key == key)) { Say("That key is in already."); return; }
            // Clears any message still showing.
            Say(null);
            var added = new Map { Key = key, Fresh = true, Now = Standing.Checking };
            List.Add(added);
            SaveFile();
            Check(added);   // don't wait for the first tick: learn where the key points, say so
        }

        // Remove key: forget the map, and tell it the save stopped being live there.
        internal void Remove(Map map)
        {
            if (map == null || map.Removed) return;
            map.Removed = true;
            StopPoll(map);   // cancelled, so the answer can't come back and find it gone
            // An offline goes only to a map that had a state accepted.
            if (map.SentState && _state != null)
                map.Offline = HubMapWire.Body(_save, VoiceRadioMod.Version, null,
                    Briritor.LiveMap.Snapshot.MarkOffline(_state), null, null, true);
            List.Remove(map);
            _leaving.Add(map);   // Update tends it until the offline is sent
            SaveFile();
        }

        private void Say(string problem)
        {
            _problem = problem;
            _problemAt = Time.unscaledTime;
        }

        // Dispatchers: let this map set switches and signals on the host's game, or stop: while it
        // is off, nothing the map sends sets anything. Persisted, so a restart keeps the rule.
        internal void SetControl(Map map, bool on)
        {
            if (map == null || map.Removed || map.Control == on) return;
            map.Control = on;
            SaveFile();
            if (!on) StopPoll(map);   // don't wait out a poll asked before
            map.ForceState = true;   // the answer carries the new flags; follow within a second
            _nextMoves = 0f;
            Log.Info("RailroaderHub: dispatchers " + (on ? "may now" : "may no longer") + " set switches and signals from " +
                (map.Name ?? "a live map") + (map.Community != null ? " (" + map.Community + ")" : ""));
        }
        // Radio: this save's radio traffic goes to the map, and the map's talk comes back on it.
        internal void SetRadio(Map map, bool on)
        {
            if (map == null || map.Removed || map.Radio == on) return;
            map.Radio = on;
            SaveFile();
            // A conversation that was going is over: stop its poll, so the reply in flight
            // doesn't arrive into a radio that isn't tuned to this map any more.
            if (map.Talk) StopPoll(map);
            map.ForceState = true;   // the answer carries the new flags; the radio follows
            _nextMoves = 0f;
            Log.Info("RailroaderHub: " + (map.Name ?? "a live map") + (map.Community != null ? " (" + map.Community + ")" : "") +
                (on ? " now hears" : " no longer hears") + " the radio");
        }

        // Talk on the radio: this map's dispatchers speak on the host's radio, on the save they
        // shared (TendControl's poll; HearTalk).
        internal void SetTalk(Map map, bool on)
        {
            if (map == null || map.Removed || map.Talk == on) return;
            map.Talk = on;
            SaveFile();
            StopPoll(map);   // cancels the open poll, which ends an active talk
            map.ForceState = true;
            _nextMoves = 0f;
            Log.Info("RailroaderHub: dispatchers " + (on ? "may now" : "may no longer") + " talk on the radio from " +
                (map.Name ?? "a live map") + (map.Community != null ? " (" + map.Community + ")" : ""));
        }

        // Give orders: this map's dispatchers send written orders to the host's game, which show them
        // for a train crew to act on; said aloud too, if the host turned Read orders aloud on
        // (RunCommands; DeliverOrder).
        internal void SetOrders(Map map, bool on)
        {
            if (map == null || map.Removed || map.Orders == on) return;
            map.Orders = on;
            SaveFile();
            RestartPoll(map);   // an open poll wasn't asking for orders; the new one does
            map.ForceState = true;
            _nextMoves = 0f;
            Log.Info("RailroaderHub: dispatchers " + (on ? "may now" : "may no longer") +
                " send written orders from " + (map.Name ?? "a live map") +
                (map.Community != null ? " (" + map.Community + ")" : ""));
        }

        // Read orders aloud: each order that arrives from the map is also said on the host's radio,
        // on the map's channel. Remembered with the map, like Talk and Control.
        internal void SetOrdersAloud(Map map, bool on)
        {
            if (map == null || map.Removed || map.OrdersAloud == on) return;
            map.OrdersAloud = on;
            SaveFile();   // read the next time an order arrives: nothing on the wire depends on it
        }

        // Talk is open where the map both talks and hears the radio, and is still kept.
        internal static bool TalkOpen(Map map)
        {
            return map != null && map.Talk && map.Radio && !map.Removed;
        }
        // Which channel this map's transmissions (talk, and orders said aloud) use on the
        // host's radio: the map's own 1-9, else the detector's channel.
        internal int ChannelOf(Map map)
        {
            // A channel outside 1-9, such as an old entry's 0, falls back to the detector's
            // channel clamped into 1-9: 0 becomes 1, and 12 becomes 9.
            return map != null && map.Channel >= 1 && map.Channel <= ChannelPlan.Channels ? map.Channel : Math.Max(1, Math.Min(ChannelPlan.Channels, RadioTap.DetectorChannel));
        }
        internal void SetChannel(Map map, int channel)
        {
            // Picking the channel already in effect does nothing, so a map on 0 stays on 0 when
            // the detector's channel is picked.
            if (map == null || map.Removed || channel < 1 || channel > ChannelPlan.Channels || channel == ChannelOf(map)) return;
            map.Channel = channel;
            SaveFile();
            Log.Info("RailroaderHub: " + (map.Name ?? "a live map") + " now hears radio channel " + channel);
        }

        // The map this host's radio serves: one that hears the radio, is sharing, and is for the
        // save loaded in the host's own game.
        private Map RadioMap()
        {
            if (!_inWorld || Joined || string.IsNullOrEmpty(_save)) return null;
            // The first matching map wins.
            foreach (var m in List)
                if (m.Radio && !m.Removed && m.Now == Standing.Sharing && m.Save != null &&
                    HubMapWire.SameSave(m.Save, _save)) return m;
            return null;
        }
        private void TendRadio()
        {
            var onHub = RadioMap();
            var hears = onHub != null;
            Notices.HostRadioOnHub = hears;
            // Host notices go out on the map's channel while a map hears the radio.
            Notices.HostRadioChannel = hears ? ChannelOf(onHub) : 0;
            Notices.HostTalkOnHub = hears && TalkOpen(onHub);
            Briritor.LiveMap.Radio.ListenChannel = hears ? ChannelOf(onHub) : 0;
            Briritor.LiveMap.Radio.HubOwns = hears;
            // Start and Stop run only on a change, so each Start is matched by one Stop.
            if (hears && !_radioRunning) { _radioRunning = true; Briritor.LiveMap.Radio.Start("hub"); }
            else if (!hears && _radioRunning) { _radioRunning = false; Briritor.LiveMap.Radio.Stop("hub"); }
            // While the web side isn't running, nothing else updates the radio: HubMaps does.
            if (_radioRunning && !Briritor.LiveMap.LiveMapHost.WebRunning) Briritor.LiveMap.Radio.Update();
        }

        internal void OpenPage(Map map)
        {
            // Only a page path under "/c/" is opened, appended to _site, so the page opened is
            // always under _site.
            if (map == null || string.IsNullOrEmpty(map.Page) || !map.Page.StartsWith("/c/", StringComparison.Ordinal)) return;
            Application.OpenURL(_site + map.Page);
        }

        internal string Words(Map map)
        {
            var save = string.IsNullOrEmpty(map.Save) ? null : "\"" + map.Save + "\"";
            switch (map.Now)
            {
                case Standing.Checking: return "Asking RailroaderHub about this key…";
                case Standing.Sharing:
                {
                    var watching = map.Watching == 1 ? "Live on RailroaderHub: 1 person watching." :
                        "Live on RailroaderHub: " + map.Watching + " people watching.";
                    return watching + (map.Control ? " Dispatchers can set switches and signals from the map." : "");
                }
                case Standing.Refused: return "RailroaderHub doesn't take this key any more: a new one was made, or the map was deleted. Remove it, and paste the new key.";
                case Standing.Unreachable: return "RailroaderHub can't be reached right now. Trying again.";
                default:
                    if (Joined) return "You joined someone else's game, so nothing's shared from here: the host's game shares " + (save ?? "its save") + ".";
                    var loaded = LoadedSave;
                    if (!string.IsNullOrEmpty(loaded) && save != null)
                        return "This map is for the save " + save + ", and the save loaded is \"" + loaded +
                            "\". If this is the one, your community's page offers to change the map to it.";
                    return "Goes live while you host the save " + (save ?? "it's for") + ".";
            }
        }

        // ----- the world -----

        internal void WorldLoaded()
        {
            ResetWorld();
            _inWorld = true;
            // Sharing waits 3 s after the load.
            _startAt = Time.unscaledTime + FirstDelaySeconds;
            try { if (!string.IsNullOrEmpty(Briritor.LiveMap.LiveMapMod.Directory)) Directory.CreateDirectory(Briritor.LiveMap.LiveMapMod.Directory); }
            catch (Exception) { }
        }

        internal void WorldUnloaded()
        {
            // The web side's way of seeing a world end: mark the last picture offline, once.
            if (_inWorld && _state != null)
            {
                var leaving = Briritor.LiveMap.Snapshot.MarkOffline(_state);
                foreach (var map in List)
                {
                    if (!map.SentState) continue;
                    var body = HubMapWire.Body(_save, VoiceRadioMod.Version, null, leaving, null, null, true);
                    // Tend sends it, once any request open ends, with nothing credited by its
                    // answer.
                    map.Offline = body;
                }
            }
            _inWorld = false;
            ResetWorld();
        }

        private void ResetWorld()
        {
            _ids = new Briritor.LiveMap.Ids();
            _moves.Reset();
            _grades.Clear();
            _carsBefore.Clear();
            _primed = false;
            _save = null;
            _haveTrackVersion = false; _nextTrackCheck = float.MinValue;
            _trackJson = null;
            _state = null; _details = null; _detailsBuiltAt = float.MinValue;
            Joined = false;
            ReadProblem = null;
            foreach (var map in List)
            {
                StopPoll(map);   // a poll asks only where its game is, which this one isn't
                // Done is cleared after StopPoll puts entries back, so confirmations from the old
                // world are dropped.
                map.Done.Clear();
                // The first state in the next world goes in full.
                map.SentState = false; map.SentSignature = 0; map.StateAt = float.MinValue; map.DetailsAt = float.MinValue;
                if (map.Now == Standing.Sharing) map.Now = Standing.Waiting;
            }
        }

        private void Update()
        {
            var now = Time.unscaledTime;
            // A copy of List is walked, because Finished can take a freshly pasted key out of
            // List.
            foreach (var map in List.ToArray()) { Tend(map, now); TendControl(map, now); }
            try { TendRadio(); }
            catch (Exception e) { Log.WarnOnce("hub-radio", "RailroaderHub: the radio for the live map: " + e.Message); }
            try { TendReadAloud(now); }
            catch (Exception e) { Log.WarnOnce("hub-orders-aloud", "RailroaderHub: reading an order on the radio: " + e.Message); }
            // The loop below walks a copy, because maps leave _leaving inside it.
            if (_leaving.Count > 0)
            {
                // Tend can start the offline, so an answer that arrives late still finds the map.
                foreach (var map in _leaving.ToArray())
                {
                    Tend(map, now);
                    // A leaving map is dropped only when no request is open and its offline has
                    // gone.
                    if (!map.Busy && map.Offline == null) _leaving.Remove(map);
                }
            }
            if (!_inWorld || now < _startAt || !Briritor.LiveMap.Snapshot.InGame) return;
            if (now >= _nextSaveCheck)
            {
                _nextSaveCheck = now + SaveCheckSeconds;
                var role = Briritor.LiveMap.Snapshot.Role();
                Joined = role == "joined";
                var save = role == "alone" || role == "host" ? Briritor.LiveMap.Snapshot.SaveName() : null;
                if (save != _save)
                {
                    // A change of save ends the old one first. WorldUnloaded still sees the old
                    // _save and _state, sends their offline and resets. _inWorld is then set
                    // again, because WorldUnloaded cleared it.
                    if (_save != null) WorldUnloaded();
                    _inWorld = true;
                    _save = save;
                    // Each map asks again where its key points, now measured against the new save.
                    foreach (var map in List) map.NextCheck = 0f;   // is this the save it was made for?
                }
            }
            // A joined game, or one with no save name, publishes nothing. Requests and polls
            // already open are still tended above.
            if (Joined || string.IsNullOrEmpty(_save) || now < _nextMoves) return;
            var ready = new List<Map>();
            foreach (var map in List)
                if (map.Save != null && HubMapWire.SameSave(map.Save, _save) && map.Now != Standing.Refused && !map.Busy && now >= map.HoldUntil)
                    ready.Add(map);
            if (ready.Count == 0) return;
            // While the radio is carrying a transmission, maps are fed every 0.1 s instead of
            // every 0.2 s.
            _nextMoves = now + (_radioRunning && Briritor.LiveMap.Radio.Active ? RadioSeconds : MovesSeconds);
            try { Publish(ready, now); }
            catch (Exception e) { LogReadProblem(e); }
        }

        private void Publish(List<Map> ready, float now)
        {
            // The track version is read at most every 10 s.
            if (!_haveTrackVersion || now >= _nextTrackCheck)
            {
                _trackVersion = Briritor.LiveMap.Snapshot.TrackVersion();
                _haveTrackVersion = true;
                _nextTrackCheck = now + TrackCheckSeconds;
            }
            var moves = ReadMoves();
            // The first read after a world starts sends no moves, and the full state is built on
            // this same pass, so the map's first picture is a whole one.
            if (!_primed) { _primed = true; moves = null; _nextState = now; }
            if (now >= _nextState)
            {
                _nextState = now + StateSeconds;
                // Quiet means the web side hasn't looked in more than 5 s. No grades dictionary is
                // passed then.
                var quiet = now - Briritor.LiveMap.Snapshot.WebObservedAt > ObserveAfterSeconds;
                _state = Briritor.LiveMap.Snapshot.StateJson(_ids, _trackVersion, MovesSeconds, out _signature, quiet, quiet ? null : _grades, true);
            }
            // With no state yet, nothing is sent at all, moves included.
            if (_state == null) return;
            if (now >= _nextDetails)
            {
                _nextDetails = now + DetailsSeconds;
                var quiet = now - Briritor.LiveMap.Snapshot.WebObservedAt > ObserveAfterSeconds;
                _details = Briritor.LiveMap.Snapshot.DetailsJson(_ids, _trackVersion, quiet, true);
                _detailsBuiltAt = now;
            }
            // The radio's words are taken once, for the first map that hears the radio.
            string heard = null;
            if (_radioRunning && Briritor.LiveMap.Radio.Pending)
                foreach (var map in ready) if (map.Radio) { heard = Briritor.LiveMap.Radio.Take(); break; }
            foreach (var map in ready)
            {
                // ServerTrack is the version the last good answer reported. Null never matches, so
                // the track keeps being sent until the map reports this version.
                var track = map.ServerTrack == _trackVersion ? null : TrackJson();
                // The state is resent when the track goes with it, when it is forced, when no
                // state has been accepted yet, when the signature changed, or after 15 s unchanged
                // as a heartbeat.
                var state = track != null || map.ForceState || !map.SentState || map.SentSignature != _signature ||
                    now - map.StateAt >= HeartbeatSeconds ? _state : null;
                // Details go along when the track does, or when they were built after this map
                // last took them.
                var details = _details != null && (track != null || map.DetailsAt < _detailsBuiltAt) ? _details : null;
                // Every ready map with the radio on gets the same words.
                var say = map.Radio ? heard : null;
                // A map with nothing new gets no request on this pass.
                if (moves != null || state != null || details != null || track != null || say != null)
                {
                    // What this body carries is recorded so that Finished credits only that. A
                    // failed request leaves SentState, StateAt and DetailsAt as they were.
                    map.CarriesState = state != null; map.CarriesSignature = _signature;
                    map.CarriesDetails = details != null;
                    map.CarriesTrack = track != null ? _trackVersion : (int?)null;
                    map.IsCheck = false;
                    Post(map, HubMapWire.Body(_save, VoiceRadioMod.Version, moves, state, details, track, false,
                        map.Control, map.Radio, say, TalkOpen(map), map.Orders));
                }
            }
        }

        // The track, rebuilt once per track version, not once per map.
        private string TrackJson()
        {
            if (_trackJson == null || _trackJsonVersion != _trackVersion)
            {
                _trackJson = Briritor.LiveMap.Snapshot.TrackJson(_trackVersion);
                _trackJsonVersion = _trackVersion;
            }
            return _trackJson;
        }

        private string ReadMoves()
        {
            _moves.Begin();
            _carsNow.Clear();
            foreach (var car in TrainController.Shared.Cars)
            {
                if (car == null) continue;
                try
                {
                    if (car.IsInBardo) continue;
                    var body = car.LastBodyPosition;
                    if (body == null || body.Length < 2) continue;
                    // Car numbers come from _ids, which ResetWorld renews for each world.
                    var id = _ids.Of(car.id);
                    _carsNow.Add(id);
                    _moves.Car(id, Briritor.LiveMap.Snapshot.Tenths(body[0].x), Briritor.LiveMap.Snapshot.Tenths(body[0].z),
                        Briritor.LiveMap.Snapshot.Tenths(body[1].x), Briritor.LiveMap.Snapshot.Tenths(body[1].z));
                    var loco = car as BaseLocomotive;
                    // Speed is sent in whole mph: 10 m/s gives 22.37, sent as 22.
                    if (loco != null) _moves.Speed(id, Mathf.RoundToInt(Mathf.Abs(loco.velocity) * MetersPerSecondToMph));
                }
                catch (Exception) { }
            }
            // Cars seen in the last read but missing from this one are forgotten in the moves.
            // This must run before _carsBefore is replaced with this read's set, or a car that
            // left would never be forgotten.
            foreach (var id in _carsBefore) if (!_carsNow.Contains(id)) _moves.Forget(id);
            _carsBefore.Clear();
            _carsBefore.UnionWith(_carsNow);
            return _moves.Json(Briritor.LiveMap.Snapshot.NowMs());
        }

        // A check carries no game, and so no track version: where the key points.
        private void Check(Map map)
        {
            if (map.Busy) return;
            map.IsCheck = true;
            map.CarriesState = false; map.CarriesDetails = false; map.CarriesTrack = null;
            // With no save loaded, an empty save name is sent.
            Post(map, HubMapWire.Body(LoadedSave ?? "", VoiceRadioMod.Version, null, null, null, null, false));
        }

        private void Post(Map map, string body)
        {
            var raw = Encoding.UTF8.GetBytes(body);
            // Bodies under 8 KB go raw, and so does every body once the gzip header has been
            // refused. From 8 KB up to 256 KB they are packed here on the main thread. Example: a
            // 300 KB body goes to the thread pool, and the map stays Busy until Tend sends it.
            if (raw.Length < PackFrom || _noGzip) { Start(map, raw, null); return; }
            if (raw.Length < PackAsideFrom) { Start(map, raw, Briritor.LiveMap.Protocol.Gzip(raw)); return; }
            // Packing makes the map Busy, so nothing else is posted to it while the pool thread
            // works.
            map.Packing = true;
            map.Raw = raw;
            // Long runs pack on their own thread.
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                byte[] packed;
                // A failed pack leaves an empty array rather than null, so Tend still sees the
                // work as finished and Start sends the raw bytes.
                try { packed = Briritor.LiveMap.Protocol.Gzip(raw); } catch (Exception) { packed = new byte[0]; }
                // Packed is volatile because it is written here on a pool thread and read by Tend
                // on the main thread.
                map.Packed = packed;
            });
        }

        private void Start(Map map, byte[] raw, byte[] packed)
        {
            var usePacked = packed != null && packed.Length > 0;
            var bytes = usePacked ? packed : raw;
            try
            {
                // Redirects aren't followed (redirectLimit 0), so the Authorization header with
                // the key goes only to _site. A redirect answer ends in Failed.
                var request = new UnityWebRequest(_site + "/api/maps/push", "POST")
                {
                    uploadHandler = new UploadHandlerRaw(bytes) { contentType = "application/json" },
                    downloadHandler = new DownloadHandlerBuffer(),
                    disposeUploadHandlerOnDispose = true,
                    disposeDownloadHandlerOnDispose = true,
                    timeout = TimeoutSeconds,
                    redirectLimit = 0,
                };
                request.SetRequestHeader("Content-Type", "application/json");
                request.SetRequestHeader("Authorization", "Bearer " + map.Key);
                if (usePacked)
                {
                    // If the gzip header is refused, gzip is off for every later post, and this
                    // body is sent again raw.
                    try { request.SetRequestHeader("Content-Encoding", "gzip"); }
                    catch (Exception) { _noGzip = true; request.Dispose(); Start(map, raw, null); return; }
                }
                // A refused User-Agent header doesn't stop the send.
                try { request.SetRequestHeader("User-Agent", "RailComPro/0.6.25 (Railroader " + Application.version + ")"); } catch (Exception) { }
                request.SendWebRequest();
                // The map is Busy from here until Tend disposes of the answered request.
                map.Request = request;
            }
            catch (Exception e)
            {
                Log.Error("RailroaderHub: couldn't send to a live map", e);
                // A request that couldn't even start counts as a failure, with backoff.
                Failed(map, Time.unscaledTime);
            }
        }

        private void Tend(Map map, float now)
        {
            // The bytes packed on the pool thread are sent from here, on the main thread, where
            // UnityWebRequest is made. Nothing more is done for this map on this tick.
            if (map.Packing && map.Packed != null)
            {
                var packed = map.Packed; var raw = map.Raw;
                map.Packed = null; map.Raw = null; map.Packing = false;
                Start(map, raw, packed);
                return;
            }
            // The request is disposed even when reading its answer throws.
            if (map.Request != null && map.Request.isDone)
            {
                var request = map.Request; map.Request = null;
                try { Finished(map, request, now); }
                catch (Exception e) { Log.Error("RailroaderHub: couldn't read a live map's answer", e); }
                finally { request.Dispose(); }
            }
            // An offline that waited behind a request goes out before any check or publish. Its
            // Carries flags are cleared so that its answer credits nothing to the map's state,
            // details or track.
            if (!map.Busy && map.Offline != null) { var leaving = map.Offline; map.Offline = null; map.IsCheck = false; map.CarriesState = false; map.CarriesDetails = false; map.CarriesTrack = null; Post(map, leaving); return; }   // the offline goes out first
            // A refused key is checked again every 300 s.
            if (!map.Busy && map.Now == Standing.Refused && now >= map.HoldUntil && !map.Removed)
            { map.HoldUntil = now + RefusedRetrySeconds; Check(map); return; }
            // A key that was never learned: keep looking every 30 s, or nothing shows it is doing
            // anything. A save loaded (Update) asks at once.
            if (!map.Busy && map.Save == null && now >= map.HoldUntil && now >= map.NextCheck && !map.Removed) { map.NextCheck = now + RecheckSeconds; Check(map); return; }
            // A map made for another save is rechecked every 30 s while this save is loaded, so a
            // change made on the page is picked up.
            if (!map.Busy && !map.Removed && map.Save != null && map.Now != Standing.Refused &&
                now >= map.HoldUntil && now >= map.NextCheck && _inWorld && !string.IsNullOrEmpty(_save) &&
                !HubMapWire.SameSave(map.Save, _save))
            { map.NextCheck = now + RecheckSeconds; Check(map); }
        }

        private void Finished(Map map, UnityWebRequest request, float now)
        {
            // The key went while the answer was coming back: no label for it, whatever it said.
            if (map.Removed) return;
            var code = request.responseCode;
            JObject data = null;
            try { var text = request.downloadHandler != null ? request.downloadHandler.text : null; if (!string.IsNullOrEmpty(text)) data = JObject.Parse(text); }
            catch (Exception) { }
            // Success needs status 200 and "ok": true. A body that isn't JSON leaves data null,
            // which falls through to Failed unless the code is 401, 429 or 413.
            if (code == 200 && data != null && data.Value<bool?>("ok") == true)
            {
                Learn(map, data);
                map.Fresh = false; map.Failures = 0;
                map.Watching = data.Value<int?>("watching") ?? 0;
                // A "track" that isn't an integer is taken as unknown, so the track is sent again.
                map.ServerTrack = data["track"] != null && data["track"].Type == JTokenType.Integer ? data.Value<int>("track") : (int?)null;
                // Only what the answered request carried counts as delivered.
                if (map.CarriesState) { map.ForceState = false; map.SentState = true; map.SentSignature = map.CarriesSignature; map.StateAt = now; }
                if (map.CarriesDetails) map.DetailsAt = now;
                // Once the map accepts a state, the read problem shown in the window is cleared.
                if (map.CarriesState) ReadProblem = null;
                var was = map.Now;
                // Sharing needs a state the map accepted while a world is loaded. The answer to a
                // check leaves the map Waiting.
                map.Now = _inWorld && map.SentState ? Standing.Sharing : Standing.Waiting;
                if (was != Standing.Sharing && map.Now == Standing.Sharing)
                    Log.Info("RailroaderHub: " + (map.Save ?? "this save") + " is live on " + (map.Community ?? "a community") + "'s map, " + map.Name + ".");
            }
            else if (code == 409 && data != null)
            {
                Learn(map, data);
                map.Fresh = false; map.Failures = 0;
                map.Now = Standing.Waiting;
                // A publish answered with 409 holds the map for 30 s. A check answered with 409 is
                // not held here; Tend's own recheck pacing applies instead.
                if (!map.IsCheck) map.HoldUntil = now + RecheckSeconds;
            }
            else if (code == 401)
            {
                // SentState is cleared so that, if the key is taken again, the next state goes in
                // full.
                map.Failures = 0; map.SentState = false;
                // A key that has had no OK answer since it was pasted is dropped at once, with a
                // message. A key that worked before turns Refused and is checked again every 300
                // s.
                if (map.Fresh) { Say("RailroaderHub doesn't know that key. Copy it again from your community's page (Live maps), or make a new one there."); map.Removed = true; List.Remove(map); SaveFile(); }
                else { map.Now = Standing.Refused; map.HoldUntil = now + RefusedRetrySeconds; }
            }
            else if (code == 429) { map.HoldUntil = now + TrackCheckSeconds; }
            else if (code == 413)
            {
                Log.Info("RailroaderHub: this railroad is too big to send to its live map in one go");
                map.HoldUntil = now + 120f;
            }
            else Failed(map, now);
        }

        private void Failed(Map map, float now)
        {
            map.Failures++;
            map.Now = Standing.Unreachable;
            map.HoldUntil = now + HubMapWire.Backoff(map.Failures);
            map.SentState = false;   // whatever the map kept is gone: the next picture is in full
        }

        // What the server knows behind the key (its name, its community, its page) and which save it
        // points at: kept, so the window can say it after a restart.
        private void Learn(Map map, JObject reply)
        {
            // Missing or empty fields never erase what was learned before. The file is rewritten
            // only when something changed.
            var changed = false;
            var save = reply.Value<string>("save");
            if (!string.IsNullOrEmpty(save) && save != map.Save) { map.Save = save; changed = true; }
            var info = reply["map"] as JObject;
            if (info != null)
            {
                var name = info.Value<string>("name");
                var community = info.Value<string>("community");
                var page = info.Value<string>("page");
                if (name != null && name != map.Name) { map.Name = name; changed = true; }
                if (community != null && community != map.Community) { map.Community = community; changed = true; }
                if (page != null && page != map.Page) { map.Page = page; changed = true; }
            }
            if (changed) SaveFile();
        }

        private void LogReadProblem(Exception e)
        {
            // The window's message is set on every failed read; the log entry is written only once
            // per session.
            ReadProblem = "The railroad couldn't be read to share it, so the map waits. Player.log says why (search for RailroaderHub).";
            if (_readProblemLogged) return;
            _readProblemLogged = true;
            Log.Error("RailroaderHub: couldn't read the railroad for its live map", e);
        }

        // ----- switch control from the map -----

        // A map acts on the host's game only while dispatchers are allowed (Control), talk is open,
        // or orders are on, and this game is the host's, loaded with the save the map shows.
        // Someone else's game (joined) and a removed map never do.
        private bool WantsSwitches(Map map)
        {
            return (map.Control || TalkOpen(map) || map.Orders) && !map.Removed && _inWorld && !Joined &&
                !string.IsNullOrEmpty(_save) && map.Save != null && HubMapWire.SameSave(map.Save, _save) &&
                map.Now == Standing.Sharing;
        }

        // One poll at a time per map.
        private void TendControl(Map map, float now)
        {
            if (map.Poll != null)
            {
                if (!map.Poll.isDone)
                {
                    // A poll still waiting is aborted as soon as the map may no longer act, and
                    // what it was carrying is put back.
                    if (!WantsSwitches(map)) StopPoll(map);
                    return;
                }
                var request = map.Poll; map.Poll = null;
                try { PollFinished(map, request, now); }
                catch (Exception e) { Log.Error("RailroaderHub: couldn't read the switches from the map", e); }
                finally { request.Dispose(); }
            }
            // A new poll can start in the same frame that the last one finished.
            if (WantsSwitches(map) && now >= map.PollHoldUntil) StartPoll(map, now);
        }

        private void StartPoll(Map map, float now)
        {
            // What was done is sent with this poll; PutBack returns it if the poll fails.
            map.DoneSending = new List<HubMapWire.Done>(map.Done);
            map.Done.Clear();
            var hasMachine = false;
            // hasMachine stays false if HasMachine throws.
            try { hasMachine = Briritor.LiveMap.CtcMachine.HasMachine(_haveTrackVersion ? _trackVersion : Briritor.LiveMap.Snapshot.TrackVersion()); }
            catch (Exception) { }
            var talking = TalkOpen(map);
            // Outside a talk, the heard position starts over at -1.
            if (!talking) map.Heard = -1;
            // Acks are handled like Done: moved out for this poll, and put back if it fails.
            map.AcksSending = new List<KeyValuePair<int, string>>(map.Acks);
            map.Acks.Clear();
            var body = HubMapWire.ControlBody(_save, VoiceRadioMod.Version, map.Control, map.LastCommand, map.DoneSending, hasMachine,
                talking, map.Heard, map.Orders, map.AcksSending);
            try
            {
                var request = new UnityWebRequest(_site + "/api/maps/control", "POST")
                {
                    uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body)) { contentType = "application/json" },
                    downloadHandler = new DownloadHandlerBuffer(),
                    disposeUploadHandlerOnDispose = true,
                    disposeDownloadHandlerOnDispose = true,
                    timeout = PollTimeoutSeconds,
                    redirectLimit = 0,
                };
                request.SetRequestHeader("Content-Type", "application/json");
                request.SetRequestHeader("Authorization", "Bearer " + map.Key);
                try { request.SetRequestHeader("User-Agent", "RailComPro/0.6.25 (Railroader " + Application.version + ")"); } catch (Exception) { }
                request.SendWebRequest();
                map.Poll = request;
                map.PollStart = now;
            }
            catch (Exception e)
            {
                Log.Error("RailroaderHub: couldn't wait for switches from the map", e);
                PutBack(map);
                // A poll that couldn't even start waits 10 s.
                map.PollHoldUntil = now + TrackCheckSeconds;
            }
        }

        private void PollFinished(Map map, UnityWebRequest request, float now)
        {
            var code = request.responseCode;
            JObject data = null;
            try { var text = request.downloadHandler != null ? request.downloadHandler.text : null; if (!string.IsNullOrEmpty(text)) data = JObject.Parse(text); }
            catch (Exception) { }
            if (code == 200 && data != null && data.Value<bool?>("ok") == true)
            {
                map.DoneSending = null; // the answer is home: what was confirmed there need not be sent again
                map.AcksSending = null;
                map.PollFailures = 0;
                var heard = false;
                var talk = data["talk"] as JObject;
                if (talk != null)
                {
                    // one answer can carry both a conversation's piece and a switch command
                    try { heard = HearTalk(map, talk); } catch (Exception e) { Log.WarnOnce("hub-talk", "RailroaderHub: couldn't play talk from the map: " + e.Message); }
                }
                var commands = data["commands"] as JArray;
                if (commands != null && commands.Count > 0) { map.QuickEmpty = 0; RunCommands(map, commands); }
                else
                {
                    // Example: three answers in a row that come back empty within 1 s each hold
                    // the next poll for 2 s. Heard talk also counts as not empty.
                    if (heard) map.QuickEmpty = 0;
                    // A poll that kept coming back empty inside a second is not waiting: hold off a little,
                    // or each answer would be asked for again at once.
                    else if (now - map.PollStart < 1f && ++map.QuickEmpty >= 3) { map.PollHoldUntil = now + 2f; return; }
                    // An answer that took a second or more resets the count of quick empty
                    // answers.
                    if (now - map.PollStart >= 1f) map.QuickEmpty = 0;
                }
                return;
            }
            PutBack(map); // not yet confirmed: send again with the next poll
            // A 401 or 409 holds polls for 30 s without raising the backoff.
            if (code == 401 || code == 409) { map.PollHoldUntil = now + RecheckSeconds; return; }
            map.PollFailures++;
            // Other failures back off by the number of failures in a row; the next good answer
            // resets that number.
            map.PollHoldUntil = now + HubMapWire.Backoff(map.PollFailures);
        }

        // What was sent but not confirmed: first in the next poll's list again.
        private static void PutBack(Map map)
        {
            if (map.AcksSending != null)
            {
                // Unconfirmed entries go back in front of those added since. Past 50, the tail
                // (the entries added latest) is dropped. Example: 10 put back ahead of 45 waiting
                // make 55, and the last 5 go.
                map.Acks.InsertRange(0, map.AcksSending);
                map.AcksSending = null;
                if (map.Acks.Count > 50) map.Acks.RemoveRange(50, map.Acks.Count - 50);
            }
            if (map.DoneSending == null) return;
            map.Done.InsertRange(0, map.DoneSending);
            map.DoneSending = null;
            if (map.Done.Count > 50) map.Done.RemoveRange(50, map.Done.Count - 50);
        }

        private static void StopPoll(Map map)
        {
            map.Heard = -1;   // this one's conversation ends here
            RestartPoll(map);
        }

        // Without ending the talk: the open poll is dropped and a new one asked.
        private static void RestartPoll(Map map)
        {
            // With no poll open, nothing was taken out of the lists, so there is nothing to put
            // back.
            if (map.Poll == null) return;
            // The poll is dropped even if Abort or Dispose throws.
            try { map.Poll.Abort(); map.Poll.Dispose(); } catch (Exception) { }
            map.Poll = null;
            PutBack(map);
        }

        // The host's game checked an order off: send it back with its order number on the map it
        // came from, or else any sharing map with orders on.
        internal void Acknowledged(int number, string by)
        {
            var order = Orders.Find(number);
            var map = order != null ? order.Source as Map : null;
            // The order's own map is used if it is still kept, otherwise the first sharing map
            // with orders on. If there is neither, the acknowledgement is dropped.
            if (map == null || map.Removed) map = List.FirstOrDefault(m => m.Orders && m.Now == Standing.Sharing && !m.Removed);
            if (map == null) return;
            map.Acks.Add(new KeyValuePair<int, string>(number, by ?? ""));
            RestartPoll(map);   // the next poll carries it at once
        }

        // A conversation's pieces and the ends that came back with them (HubMapWire.TakeTalk):
        // played on the host's radio while talk is open.
        private readonly List<HubMapWire.TalkPiece> _talkPieces = new List<HubMapWire.TalkPiece>();
        private readonly Dictionary<string, HubMapWire.TalkAbout> _talks = new Dictionary<string, HubMapWire.TalkAbout>();
        private readonly List<HubMapWire.TalkPiece> _talkPlay = new List<HubMapWire.TalkPiece>();
        private readonly List<string> _talkEnded = new List<string>();
        private readonly float[] _talkPcm = new float[16000];

        private bool HearTalk(Map map, JObject talk)
        {
            _talkPieces.Clear();
            _talks.Clear();
            var pieces = talk["pieces"] as JArray;
            if (pieces != null)
                foreach (var token in pieces)
                {
                    var t = token as JArray;
                    // A piece needs at least three entries and an integer number. Audio or talk
                    // that isn't a string becomes "".
                    if (t != null && t.Count >= 3 && t[0].Type == JTokenType.Integer)
                        _talkPieces.Add(new HubMapWire.TalkPiece { Number = t[0].Value<long>(), Audio = t[1].Type == JTokenType.String ? t[1].Value<string>() : "", Talk = t[2].Type == JTokenType.String ? t[2].Value<string>() : "" });
                }
            var talks = talk["talks"] as JObject;
            if (talks != null)
                foreach (var p in talks)
                {
                    var o = p.Value as JObject;
                    if (o != null) _talks[p.Key] = new HubMapWire.TalkAbout { Name = o.Value<string>("name"), End = o.Value<bool?>("end") == true };
                }
            // A missing or non-integer "last" counts as 0.
            var last = talk["last"] != null && talk["last"].Type == JTokenType.Integer ? talk.Value<long>("last") : 0L;
            var before = map.Heard;
            map.Heard = HubMapWire.TakeTalk(map.Heard, last, _talkPieces, _talks, _talkPlay, _talkEnded);
            // The heard position moves on even while talk is closed; nothing is played then. The
            // return value says whether anything moved, so the poll doesn't count as empty.
            if (!TalkOpen(map)) return map.Heard != before;
            var ch = ChannelOf(map);
            foreach (var p in _talkPlay)
            {
                byte[] bytes; try { bytes = Convert.FromBase64String(p.Audio); } catch (FormatException) { continue; }   // one bad piece for the rest
                // Pieces decode into one reused buffer of 16000 samples. A piece that decodes to
                // nothing is skipped.
                var n = Adpcm.Decode(bytes, 0, bytes.Length, _talkPcm, _talkPcm.Length);
                if (n > 0)
                    WebVoice.Add(p.Talk, _talks[p.Talk].Name ?? "", ch, _talkPcm, n);
            }
            foreach (var ended in _talkEnded) WebVoice.End(ended);
            return map.Heard != before || _talkPlay.Count > 0 || _talkEnded.Count > 0;
        }

        private void RunCommands(Map map, JArray commands)
        {
            int acted = 0;
            foreach (var token in commands)
            {
                var o = token as JObject;
                // At most 20 commands act per answer. The rest get no Done entry and don't move
                // LastCommand.
                if (o == null || acted >= MostPerAnswer) continue;
                var id = o.Value<long?>("id");
                var order = o["order"] != null && o["order"].Type == JTokenType.Integer ? o.Value<int>("order") : (int?)null;
                var cancel = o["cancel"] != null && o["cancel"].Type == JTokenType.Integer ? o.Value<int>("cancel") : (int?)null;
                if (order != null || cancel != null)
                {
                    // Ids must rise. A command with an id at or below LastCommand was handled
                    // already and is skipped without a new Done entry.
                    if (!id.HasValue || id.Value <= map.LastCommand) continue;
                    // LastCommand moves on before the order is shown. An order that throws is
                    // therefore still reported done, with its problem, and is never run twice.
                    map.LastCommand = id.Value; acted++;
                    string problem;
                    try
                    {
                        problem = order != null
                            ? DeliverOrder(map, order.Value, o["train"] != null && o["train"].Type == JTokenType.Integer ? o.Value<int>("train") : (int?)null,
                                o.Value<string>("to"), o.Value<string>("text"), o.Value<string>("by"))
                            : CancelOrder(map, cancel.Value);
                    }
                    catch (Exception e) { problem = "The game couldn't show it."; Log.Error("RailroaderHub: couldn't show an order from the map", e); }
                    map.Done.Add(new HubMapWire.Done { Id = id.Value, Ok = problem == null, Reason = problem });
                    continue;
                }
                var index = o["sw"] != null && o["sw"].Type == JTokenType.Integer ? o.Value<int>("sw") : (int?)null;
                var to = o.Value<string>("to");
                var column = o["code"] != null && o["code"].Type == JTokenType.Integer ? o.Value<int>("code") : (int?)null;
                var sig = -1; var sw = -1; var coded = column != null && HubMapWire.ReadCode(o.Value<string>("sig"), o.Value<string>("set"), out sig, out sw);
                // A switch command needs an id and either a coded column, or a switch index with
                // "to" set to "normal" or "reversed". Anything else is answered as failed.
                if (id == null || id.Value <= map.LastCommand) continue;
                map.LastCommand = id.Value; acted++;
                if (!(coded || index != null && (to == "normal" || to == "reversed"))) { map.Done.Add(new HubMapWire.Done { Id = id.Value, Ok = false, Reason = "The game couldn't read that command." }); continue; }
                var by = Protocol.CleanName(o.Value<string>("by"));
                if (string.IsNullOrEmpty(by)) by = "A dispatcher";
                string switchProblem = null; string at = null;
                try { switchProblem = coded ? Code(map, column.Value, sig, sw, o.Value<int?>("tv"), by, out at) : SetSwitch(map, index.Value, to == "reversed", o.Value<int?>("tv"), by, out at); }
                catch (Exception e) { switchProblem = coded ? "The game couldn't code it." : "The game couldn't set it."; Log.Error(coded ? "RailroaderHub: couldn't code the CTC machine from the map" : "RailroaderHub: couldn't set a switch from the map", e); }
                map.Done.Add(new HubMapWire.Done { Id = id.Value, Ok = switchProblem == null, Reason = switchProblem, At = at });
            }
        }

        // A dispatcher's written order, delivered with its number: shown at once in the game,
        // and said aloud where the map has that on.
        private string DeliverOrder(Map map, int number, int? train, string to, string text, string by)
        {
            // Orders is checked again here, because the host can turn it off after the poll went
            // out.
            if (!map.Orders) return "The host turned off orders from the map.";
            var words = Orders.CleanText(text, 240);
            if (words.Length == 0) return "The order had no words.";
            var who = Protocol.CleanName(by);
            if (who.Length == 0) who = "A dispatcher";
            var aimed = Protocol.CleanName(to);
            // With no name given, an order without a train is addressed to "All trains".
            if (aimed.Length == 0) aimed = train == null ? "All trains" : "A train";
            if (Orders.Take(number, Orders.Active, aimed, words, who, "", LocomotivesOf(train), Time.unscaledTime, true, map) == null)
                return "The game couldn't show it.";
            Log.Info("RailroaderHub: order " + number + " to " + aimed + " from " + who + ": " + words);
            if (map.OrdersAloud)
                _readAloud.Add((Time.unscaledTime + RecheckSeconds, map,
                    "Order " + number + (train == null ? ", to all trains. " : ", for " + aimed + ". ") + words + (words.EndsWith(".") ? " " : ". ") +
                    "From " + who + "."));
            return null;
        }

        private string CancelOrder(Map map, int number)
        {
            if (Orders.Cancel(number, Time.unscaledTime)) Log.Info("RailroaderHub: order " + number + " was cancelled on the map");
            return null;   // the page always learns it took: already gone is not a problem
        }

        // The locomotives of the train an order was addressed to (a number from the map's train
        // list): those coupled to the car it names, at most four.
        private string[] LocomotivesOf(int? train)
        {
            var result = new List<string>();
            if (train == null) return result.ToArray();
            try
            {
                // The train number is mapped back to a car id through _ids, so it only means
                // something in this world's numbering.
                var id = _ids.IdOf(train.Value);
                var controller = TrainController.Shared;
                if (id == null || controller == null) return result.ToArray();
                Car found = null;
                foreach (var car in controller.Cars) if (car != null && car.id == id) { found = car; break; }
                // Coupled locomotives come first, then the named car itself if it is one and not
                // already listed; four at most.
                foreach (var car in Briritor.LiveMap.Snapshot.Coupled(found)) if (car is BaseLocomotive && result.Count < Orders.MostLocos) result.Add(car.id);
                if (found is BaseLocomotive && !result.Contains(found.id) && result.Count < Orders.MostLocos) result.Add(found.id);
            }
            catch (Exception) { }
            // If the lookup throws, whatever was found so far is used, and the order still goes
            // out.
            return result.ToArray();
        }

        // Orders the host's radio is to say aloud, tried once a second until the radio can
        // transmit; one not said within half a minute is dropped.
        private readonly List<(float Until, Map Map, string Words)> _readAloud = new List<(float, Map, string)>();
        private float _nextReadAloud;

        private void TendReadAloud(float now)
        {
            if (_readAloud.Count == 0 || now < _nextReadAloud) return;
            // The queue is tried once a second, and only its head; the orders behind it wait.
            _nextReadAloud = now + 1f;
            var next = _readAloud[0];
            // An expired head is dropped without a try, one per second.
            if (now > next.Until) { _readAloud.RemoveAt(0); return; }
            // Said on the channel of the map the order came from.
            var channel = ChannelOf(next.Map);
            if (!RadioTap.CanSpeakText || !RadioTap.CanTransmitOn(channel)) return;
            // If the transmit fails, the order stays at the head for the next second.
            if (RadioTap.TransmitTextOn(channel, "Dispatcher", next.Words, null)) _readAloud.RemoveAt(0);
        }

        // Coding a column's two levers from the map: one interlocking, as the CTC machine sets it.
        // "at" names the column, like SetSwitch's.
        private string Code(Map map, int index, int signalLever, int switchLever, int? trackVersion, string by, out string at)
        {
            at = null;
            if (!map.Control) return "The host turned off dispatching from the map.";
            if (!StateManager.IsHost) return "Only the host's game can code the CTC machine.";
            var version = _haveTrackVersion ? _trackVersion : Briritor.LiveMap.Snapshot.TrackVersion();
            // The track version is compared before the column lookup, as in SetSwitch.
            if (trackVersion != null && trackVersion.Value != version) return "The track changed. Reload the map and try again.";
            var column = Briritor.LiveMap.CtcMachine.At(index, version);
            if (column == null) return "That column isn't on the CTC machine any more. Reload the map.";
            at = Briritor.LiveMap.CtcMachine.Name(column);
            // A negative lever, or a lever the column doesn't have, is left as it is.
            int? toSignals = signalLever < 0 || !column.HasSignal ? (int?)null : signalLever;
            int? toSwitch = switchLever < 0 || !column.HasSwitch ? (int?)null : switchLever;
            var problem = Briritor.LiveMap.CtcMachine.Code(column, toSignals, toSwitch);
            if (problem != null) return problem;
            Log.Info("RailroaderHub: " + by + " coded " + (at ?? "an interlocking") + " on the CTC machine" +
                (toSwitch != null ? ", switch " + (toSwitch == 1 ? "reversed" : "normal") : "") +
                (toSignals != null ? ", signals " + (toSignals == 0 ? "at stop" : toSignals == 1 ? "right" : "left") : "") + " from the live map");
            Notices.Code(by, at, toSignals ?? -1, toSwitch ?? -1, true);
            _nextState = 0f; _nextMoves = 0f;   // the next answer carries the change to the map
            return null;
        }

        // Throw one: the host's own game moves it (TrainController.TrySetSwitch). "at" names the
        // spot (Briritor.LiveMap.Snapshot.PlaceNear), set before any problem is returned.
        private string SetSwitch(Map map, int index, bool thrown, int? trackVersion, string by, out string at)
        {
            at = null;
            if (!map.Control) return "The host turned off switches from the map.";
            var controller = TrainController.Shared;
            if (controller == null || !StateManager.IsHost) return "Only the host's game can set switches.";
            // Our numbering (the snapshot's) is the map's: it names a switch by it.
            var version = _haveTrackVersion ? _trackVersion : Briritor.LiveMap.Snapshot.TrackVersion();
            if (trackVersion != null && trackVersion.Value != version) return "The track changed. Reload the map and try again.";   // before the lookup: a renumbered track could otherwise throw another switch
            var node = Briritor.LiveMap.Snapshot.SwitchNode(index, version);
            if (node == null) return "That switch isn't there any more.";
            string placed; bool near;
            placed = Briritor.LiveMap.Snapshot.PlaceNear(node.Position, out near);
            // at is set before the already-so return, so that answer also names the spot.
            if (placed != null) at = (near ? "near " : "at ") + placed;
            if (node.isThrown == thrown) return null;   // already so: nothing to do
            string reason;
            if (!controller.TrySetSwitch(node.id, thrown, "RailroaderHub " + by, out reason))
                return !string.IsNullOrEmpty(reason) ? reason.TrimEnd('.') + "." : "The game wouldn't set it.";
            Log.Info("RailroaderHub: " + by + " set switch " + node.id + (at != null ? " " + at : "") + " to " + (thrown ? "reversed" : "normal") + " from the live map");
            Notices.Switch(by, placed, near, thrown, true);
            _nextState = 0f; _nextMoves = 0f;   // the next answer carries it to the map
            return null;
        }

        // ----- railroaderhub-maps.json -----

        private void Load()
        {
            // A file that fails partway keeps the maps already read.
            try
            {
                if (_file == null || !File.Exists(_file)) return;
                var data = JObject.Parse(File.ReadAllText(_file));
                var maps = data["maps"] as JArray; if (maps == null) return;
                foreach (var token in maps)
                {
                    var o = token as JObject; if (o == null) continue;
                    // Entries whose key FindKey doesn't accept are skipped.
                    var key = HubMapWire.FindKey(o.Value<string>("key")); if (key == null) continue;
                    // Two entries naming one key are one map.
                    if (List.Exists(m => m.Key == key)) continue;
                    var save = o.Value<string>("save");
                    // Channel is clamped to 0-9. A map with no save starts as Checking, so Tend
                    // asks about it at once.
                    List.Add(new Map
                    {
                        Key = key,
                        Save = string.IsNullOrEmpty(save) ? null : save,
                        Name = o.Value<string>("name"),
                        Community = o.Value<string>("community"),
                        Page = o.Value<string>("page"),
                        Control = o.Value<bool?>("control") == true,
                        Radio = o.Value<bool?>("radio") == true,
                        Channel = Math.Max(0, Math.Min(ChannelPlan.Channels, o.Value<int?>("channel") ?? 0)),   // old entries: 0 = the detector's channel
                        Talk = o.Value<bool?>("talk") == true,
                        Orders = o.Value<bool?>("orders") == true,
                        OrdersAloud = o.Value<bool?>("ordersAloud") == true,
                        Now = string.IsNullOrEmpty(save) ? Standing.Checking : Standing.Waiting,
                    });
                }
            }
            catch (Exception e) { Log.Error("RailroaderHub: couldn't read " + FileName, e); }
        }

        // Written to a temporary file first, then moved over the old one.
        private void SaveFile()
        {
            if (_file == null) return;
            try
            {
                var maps = new JArray();
                foreach (var map in List)
                    maps.Add(new JObject
                    {
                        ["key"] = map.Key, ["save"] = map.Save, ["name"] = map.Name,
                        ["community"] = map.Community, ["page"] = map.Page, ["control"] = map.Control,
                        ["radio"] = map.Radio, ["channel"] = map.Channel, ["talk"] = map.Talk, ["orders"] = map.Orders, ["ordersAloud"] = map.OrdersAloud,
                    });
                var text = new JObject { ["maps"] = maps }.ToString(Newtonsoft.Json.Formatting.Indented);
                var temp = _file + ".tmp";
                File.WriteAllText(temp, text);
                // File.Move won't replace an existing file, hence the delete first.
                if (File.Exists(_file)) File.Delete(_file);
                File.Move(temp, _file);
            }
            catch (Exception e) { Log.Error("RailroaderHub: couldn't save " + FileName, e); }
        }

        private void OnDestroy()
        {
            // Stopping each poll puts its unconfirmed work back. Leaving maps are included, so no
            // request outlives the component.
            foreach (var map in List.Concat(_leaving)) StopPoll(map);
            foreach (var map in List.Concat(_leaving)) if (map.Request != null) { try { map.Request.Abort(); map.Request.Dispose(); } catch (Exception) { } map.Request = null; }
            // The radio started for a map that hears it is stopped with the component.
            if (_radioRunning) { _radioRunning = false; Briritor.LiveMap.Radio.Stop("hub"); }
            // Shared is cleared only if it still points at this component.
            if (Shared == this) Shared = null;
        }

        /// <summary>
        /// One key's map: the settings saved by SaveFile (Key through OrdersAloud, besides Now) and
        /// the send and poll state for this session.
        /// </summary>
        internal sealed class Map
        {
            internal string Key;
            internal string Save;
            internal string Name;
            internal string Community;
            internal string Page;
            internal Standing Now;
            internal int Watching;
            /// <summary>
            /// Set on paste until an OK or 409 answer; a 401 while it is set removes the key.
            /// </summary>
            internal bool Fresh;
            internal int? ServerTrack;
            internal int SentSignature;
            internal bool SentState;
            internal float HoldUntil;
            internal float NextCheck;
            internal int Failures;
            internal bool Removed;
            internal UnityWebRequest Request;
            internal bool Packing;
            internal volatile byte[] Packed;
            internal byte[] Raw;
            /// <summary>
            /// A body sent once no request is open; Tend sends it before anything else.
            /// </summary>
            internal string Offline;
            internal bool CarriesState;
            internal int CarriesSignature;
            internal bool CarriesDetails;
            internal int? CarriesTrack;
            internal bool IsCheck;
            internal bool ForceState;
            internal bool Control;
            internal bool Radio;
            /// <summary>
            /// 0 means the detector's channel (ChannelOf).
            /// </summary>
            internal int Channel;
            internal bool Talk;
            internal bool Orders;
            internal bool OrdersAloud;
            internal List<KeyValuePair<int, string>> AcksSending;
            internal UnityWebRequest Poll;
            internal float PollStart;
            internal float PollHoldUntil;
            internal int PollFailures;
            internal int QuickEmpty;
            /// <summary>
            /// The highest command id acted on. It isn't saved to the file.
            /// </summary>
            internal long LastCommand;
            internal List<HubMapWire.Done> DoneSending;
            /// <summary>
            /// Covers a push that is open or being packed; a poll doesn't count.
            /// </summary>
            internal bool Busy { get { return Request != null || Packing; } }
            internal float StateAt = float.MinValue;
            internal float DetailsAt = float.MinValue;
            /// <summary>
            /// -1 means no place in a conversation.
            /// </summary>
            internal long Heard = -1;
            internal readonly List<KeyValuePair<int, string>> Acks = new List<KeyValuePair<int, string>>();
            internal readonly List<HubMapWire.Done> Done = new List<HubMapWire.Done>();
        }

        internal enum Standing
        {
            /// <summary>
            /// No save learned for the key yet.
            /// </summary>
            Checking = 0,
            Waiting = 1,
            Sharing = 2,
            /// <summary>
            /// A 401 for a key that had worked; checked again every 300 s.
            /// </summary>
            Refused = 3,
            /// <summary>
            /// Any other failure, with backoff.
            /// </summary>
            Unreachable = 4,
        }
    }
}
