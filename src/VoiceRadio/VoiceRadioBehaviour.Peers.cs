/*
 * Runs the voice-chat component's lifecycle, its per-frame loop and everything to do with the
 * other players: the roster, the hello handshake, dispatching packets, decoding audio, and playing
 * radio and nearby speech for each player. Init must run first, because it loads the settings that
 * almost every method reads. OnWorldLoaded sets _world, which gates most of the Update work, and
 * OnWorldUnloaded tears that state down again. Incoming audio goes Update → Receive → transport
 * callback OnPacket → HandlePacket → Decode. Decode writes into the shared _pcm buffer, which
 * ReceiveRadio or ReceiveProximity then push into each peer's StreamPlayer. UpdatePeers later
 * positions, mixes, ticks and times out those players. The _pcm, _fxScratch and _packet buffers
 * are scratch space shared by all peers and reused on every call.
 */
using System;
using System.Collections.Generic;
using Briritor.LiveMap;
using UnityEngine;

namespace VoiceRadio
{
    public sealed partial class VoiceRadioBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Toggles the test-update channel, persists it, and sets the check time to now so the
        /// update logic rechecks at once.
        /// </summary>
        private void SetTestUpdates(bool on)
        {
            // Setting the same value again does nothing, so there is no extra save and no forced
            // recheck.
            if (_settings.testUpdates == on) return;
            _settings.testUpdates = on;
            MarkDirty();

            _updateCheckAt = Time.unscaledTime;
        }

        /// <summary>
        /// Busy while a scheduled check time is positive and has been reached, or while the updater
        /// is checking or installing. A check time of zero or less means no check is scheduled.
        /// </summary>
        private bool UpdateBusy
        {
            get
            {
                return (_updateCheckAt > 0f && Time.unscaledTime >= _updateCheckAt)
                    || _updState == Updater.Status.Checking
                    || _updState == Updater.Status.Installing;
            }
        }

        /// <summary>
        /// Appends a test marker to the version text, e.g. "1.4" with test=true gives "1.4 (test)".
        /// </summary>
        private static string VersionName(string version, bool test)
        {
            return test ? version + " (test)" : version;
        }

        /// <summary>
        /// Maps the updater state to a status line and its colour. The colour starts dim and is
        /// overwritten per case. A failure shows the updater's own error text unchanged.
        /// </summary>
        private string UpdateStatusText(out Color color)
        {
            color = UiTheme.TextDim;
            switch (_updState)
            {
                case Updater.Status.Checking:
                    color = UiTheme.Accent;
                    return "Checking for updates…";
                case Updater.Status.Installing:
                    color = UiTheme.Accent;
                    return "Installing version " + VersionName(_updLatest, _updLatestTest) + "…";
                case Updater.Status.UpToDate:
                    color = UiTheme.Nearby;
                    return "Up to date (" + VersionName(_updInstalled, _updInstalledTest) + ")";
                case Updater.Status.Available:
                    color = UiTheme.Accent;
                    return "Version " + VersionName(_updLatest, _updLatestTest) + " is available.";
                case Updater.Status.Installed:
                    color = UiTheme.Nearby;
                    return "Version " + VersionName(_updLatest, _updLatestTest)
                         + " is installed. Restart the game to use it.";
                case Updater.Status.Failed:
                    color = UiTheme.Danger;
                    return _updError;
                default:
                    return "Checks for updates when the game starts.";
            }
        }

        /// <summary>
        /// Loads the settings before anything that reads _settings, then builds audio objects and
        /// starts each subsystem in turn.
        /// </summary>
        public void Init(string modDirectory)
        {
            _modDir = modDirectory;
            _settings = SettingsStore.Load(_modDir);
            // The OnPacket delegate is created once here, so every Receive call hands the
            // transport the same delegate instead of creating a new one.
            _onPacket = OnPacket;

            // Child object that serves as the parent transform for every peer's StreamPlayer audio
            // source.
            GameObject audioObj = new GameObject("VoiceRadioAudio");
            audioObj.transform.SetParent(transform, false);
            _audioRoot = audioObj.transform;

            // Local, non-spatial source (spatialBlend 0) for UI-style sounds. Priority 0 is
            // Unity's highest priority, and reverb zones are bypassed so these sounds stay dry.
            _localFx = gameObject.AddComponent<AudioSource>();
            _localFx.playOnAwake = false;
            _localFx.spatialBlend = 0f;
            _localFx.priority = 0;
            _localFx.bypassReverbZones = true;
            RebuildLocalFx();

            // Two-tone cues: mic-on rises from 660 to 990 Hz, and mic-off plays the same tones
            // falling.
            _micOnClip = MakeBlip("VoiceRadio MicOn", 660f, 990f);
            _micOffClip = MakeBlip("VoiceRadio MicOff", 990f, 660f);

            InitUi();
            SyncCloud();
            InitUpdates();
            InitModVoices();
            InitWebVoices();
            InitSpeech();
            InitChannels();
            LiveMapHost.Init(Log.Logger, _modDir, _settings.railWeb);

        }

        /// <summary>
        /// Zeroing both timers makes the next Update refresh the roster, the local name and the
        /// session kind immediately, instead of waiting out the old intervals.
        /// </summary>
        public void OnWorldLoaded()
        {
            _world = true;
            _nextRoster = 0f;
            _nextNameRefresh = 0f;
            float now = Time.unscaledTime;
            // The hint is shown for 12 seconds on each of the first five world loads; the counter
            // is saved so it carries across sessions.
            if (_settings.hintsShown < 5)
            {
                _hintUntil = now + 12f;
                _settings.hintsShown++;
                MarkDirty();
            }
            RefreshConflicts();
            // Mic source 1 is the in-game microphone, which needs a world, so it starts here.
            if (_settings.micSource == 1) StartGameMic();
            Tunnels.Reset();
            _myTunnelDepth = -1f;
            Log.Info("World loaded; voice chat active");
        }

        /// <summary>
        /// Each step that might throw is wrapped on its own, so a failure in one still lets the
        /// peers, sessions and flags below be reset.
        /// </summary>
        public void OnWorldUnloaded()
        {
            float now = Time.unscaledTime;
            try
            {
                // A value of -1 means no transmission or drain is in progress. An active one is
                // ended properly so listeners receive an end message.
                if (_txMode != -1) EndTransmission(now);
                if (_drainMode != -1)
                {
                    SendEnd(_drainMode, now);
                    _drainMode = -1;
                }
            }
            catch { }
            try { _steamMic.Abort(); } catch { }
            _gameMic.Stop();
            try { ForgetModVoices(); } catch { }
            ForgetSpeech();
            Notices.Clear();
            Orders.Clear();

            // Every peer's audio is destroyed. Steam sessions are closed for real peers only,
            // because loopback has no session.
            foreach (Peer peer in _peers.Values)
            {
                peer.DestroyAudio();
                if (!peer.IsLoopback && _transport != null) _transport.CloseSession(peer.Id);
            }
            _peers.Clear();
            ForgetHostPlan();
            _loopback = null;
            _loopbackEnabled = false;
            _proxLatched = false;
            Tunnels.Reset();
            _myTunnelDepth = -1f;
            // Cleared last; Update skips all world-only stages once this is false.
            _world = false;
        }

        /// <summary>
        /// Reuses the world-unload teardown, then shuts the subsystems down. A debounced settings
        /// save that is still pending is flushed here, otherwise it would be lost.
        /// </summary>
        public void Shutdown()
        {
            OnWorldUnloaded();
            ShutdownModVoices();
            ShutdownWebVoices();
            ShutdownSpeech();
            ShutdownChannels();
            if (_transport != null) _transport.Dispose();
            _transport = null;
            _steamReady = false;
            if (_settingsDirty) SettingsStore.Save(_modDir, _settings);
            _settingsDirty = false;
            ShutdownBridge();
            DestroyUi();
            DestroyLocalFx();
            UiTheme.DestroyFonts();
            _deferred.Clear();
            // Disabling the component stops Unity from calling Update after shutdown.
            enabled = false;
        }

        /// <summary>
        /// Releases the mic, transport, UI and generated clips if the object is destroyed. Because
        /// Shutdown nulls _transport and the clip fields, running this after Shutdown skips those
        /// parts.
        /// </summary>
        private void OnDestroy()
        {
            try { _steamMic.Abort(); } catch { }
            _gameMic.Stop();
            if (_transport != null) _transport.Dispose();
            _transport = null;
            ShutdownBridge();
            DestroyUi();
            DestroyLocalFx();
            UiTheme.DestroyFonts();
        }

        /// <summary>
        /// Destroys the generated clips and then clears the fields, so a second call finds nothing
        /// to destroy.
        /// </summary>
        private void DestroyLocalFx()
        {
            if (_keyUpClip != null) Destroy(_keyUpClip);
            if (_tailClip != null) Destroy(_tailClip);
            if (_tailBeepClip != null) Destroy(_tailBeepClip);
            if (_micOnClip != null) Destroy(_micOnClip);
            if (_micOffClip != null) Destroy(_micOffClip);
            _keyUpClip = _tailClip = _tailBeepClip = _micOnClip = _micOffClip = null;
        }

        /// <summary>
        /// Builds a mono 16 kHz clip of two back-to-back tones. Each tone lasts half =
        /// 16000*45/1000 = 720 samples (45 ms), so total = 1440 samples (90 ms). Amplitude is 0.5.
        /// </summary>
        private static AudioClip MakeBlip(string name, float firstHz, float secondHz)
        {
            const int rate = 16000;
            int half = rate * 45 / 1000;
            int total = half * 2;
            float[] data = new float[total];
            // The phase keeps accumulating across the frequency change, so the waveform does not
            // jump when the second tone starts.
            double phase = 0;
            // A 5 ms ramp is 80 samples at 16 kHz.
            float ramp = rate * 0.005f;
            for (int i = 0; i < total; i++)
            {
                bool firstTone = i < half;
                int j = firstTone ? i : i - half;
                phase += 2.0 * Math.PI * (firstTone ? firstHz : secondHz) / rate;
                // Fades each tone in and out over 80 samples at both of its edges. For example,
                // j=40 gives an envelope of 0.5, and j=0 gives silence.
                float env = Math.Min(1f, Math.Min(j, half - j) / ramp);
                data[i] = (float)Math.Sin(phase) * 0.5f * env;
            }
            AudioClip clip = AudioClip.Create(name, total, 1, rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        /// <summary>
        /// Volume is master*0.35 clamped to 0..1. Master 1 gives 0.35, and master 3 clamps to 1.
        /// Does nothing until Init has created the clips and the source.
        /// </summary>
        private void PlayBlip(bool on)
        {
            AudioClip clip = on ? _micOnClip : _micOffClip;
            if (clip == null || _localFx == null) return;
            _localFx.PlayOneShot(clip, Mathf.Clamp01(_settings.masterVolume * 0.35f));
        }

        /// <summary>
        /// Debounces saving: each change pushes the save one second later, so a burst of changes is
        /// written once after the last of them.
        /// </summary>
        private void MarkDirty()
        {
            _settingsDirty = true;
            _saveAt = Time.unscaledTime + 1.0f;
        }

        /// <summary>
        /// Runs every stage inside Guard, so one failing stage cannot stop the rest of the frame.
        /// Deferred work, UI input, settings saving and update checks run even with no world
        /// loaded. Everything after the _world test needs a loaded world.
        /// </summary>
        private void Update()
        {
            float now = Time.unscaledTime;
            RadioTap.Channel = _settings.radioChannel;
            RunDeferred();
            Guard("ui", UpdateUiInput);
            // Unity's OnGUI layout pass runs only while the menu is open.
            useGUILayout = _menuOpen;

            if (_settingsDirty && now >= _saveAt)
            {
                _settingsDirty = false;
                SettingsStore.Save(_modDir, _settings);
            }

            // The lambda captures now, so the stage uses this frame's time.
            Guard("updates", () => UpdateUpdates(now));

            if (!_world) return;

            Guard("steam", () => EnsureSteam(now));

            // The roster is read at most once per second.
            if (now >= _nextRoster)
            {
                _nextRoster = now + 1f;
                Guard("roster", () => RefreshRoster(now));
            }

            Guard("notices", SendNotices);
            Guard("orders", SendOrders);

            // Sending hellos, receiving packets and the channel plan all need a working Steam
            // transport.
            if (_steamReady)
            {
                Guard("hello", () => SendHellos(now));
                Guard("receive", () => Receive(now));
                Guard("channels", () => UpdatePlan(now));
            }

            Guard("transmit", () => UpdateTransmit(now));
            Guard("mod speech", () => UpdateSpeech(now));
            Guard("mod voices", () => UpdateModVoices(now));
            Guard("tunnels", () => Tunnels.Refresh(now));
            Guard("peers", () => UpdatePeers(now));
        }

        /// <summary>
        /// Catches any exception from one stage and logs it through WarnOnce, keyed by the stage
        /// name, so a stage that fails every frame does not flood the log.
        /// </summary>
        private static void Guard(string what, Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Log.WarnOnce("update-" + what, "Problem in " + what + ": " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Attempts are spaced at least 5 seconds apart. A failed attempt keeps its error for
        /// display and disposes the half-initialised transport.
        /// </summary>
        private void EnsureSteam(float now)
        {
            if (_steamReady || now < _nextSteamTry) return;
            _nextSteamTry = now + 5f;

            SteamTransport transport = new SteamTransport();
            // ShouldAcceptSession is passed as the callback that decides which incoming Steam
            // sessions to accept.
            if (transport.Init(ShouldAcceptSession))
            {
                _transport = transport;
                _steamReady = true;
                _localId = transport.LocalId;
                _steamError = null;
                Log.Info("Steam voice link ready");
            }
            else
            {
                _steamError = transport.Error;
                transport.Dispose();
            }
        }

        /// <summary>
        /// Accepts a session only from a known, non-loopback peer that is currently in the roster.
        /// Unknown Steam IDs are refused.
        /// </summary>
        private bool ShouldAcceptSession(ulong steamId)
        {
            Peer peer;
            return _peers.TryGetValue(steamId, out peer) && peer.InRoster && !peer.IsLoopback;
        }

        /// <summary>
        /// Syncs _peers with the game's player list. First every real peer is marked absent, then
        /// everyone the game lists is marked present again. Peers absent for more than 5 seconds
        /// are removed.
        /// </summary>
        private void RefreshRoster(float now)
        {
            _roster.Clear();
            bool ok = false;
            try
            {
                ok = GameBridge.TryGetRoster(_roster);
                // The problem text is cleared whenever the call does not throw, even if it returns
                // false.
                _rosterProblem = null;
            }
            catch (Exception ex)
            {
                _rosterProblem = "Can't read the player list (the game may have updated; the mod needs an update).";
                Log.WarnOnce("roster", "Couldn't read the player list: " + ex.GetType().Name + ": " + ex.Message);
            }

            foreach (Peer peer in _peers.Values)
            {
                if (!peer.IsLoopback) peer.InRoster = false;
            }

            // If the read fails, nobody is re-marked, so every real peer drops out once its
            // 5-second grace runs out.
            if (ok)
            {
                foreach (GameBridge.RosterEntry entry in _roster)
                {
                    // Skips entries with no Steam ID (0) and the local player.
                    if (entry.SteamId == 0 || entry.SteamId == _localId) continue;

                    Peer peer;
                    if (!_peers.TryGetValue(entry.SteamId, out peer))
                    {
                        peer = new Peer(entry.SteamId, false);
                        _peers[entry.SteamId] = peer;
                    }

                    peer.InRoster = true;
                    peer.LastSeenInRoster = now;
                    peer.RemotePlayer = entry.RemotePlayer;
                    string name = Protocol.CleanName(entry.Name);
                    // A name that is empty after cleaning keeps the previously known name.
                    if (!string.IsNullOrEmpty(name)) peer.Name = name;
                }
            }

            // Keys are collected first because removing from a Dictionary while enumerating it
            // throws.
            _removeScratch.Clear();
            foreach (KeyValuePair<ulong, Peer> pair in _peers)
            {
                if (pair.Value.IsLoopback) continue;
                if (!pair.Value.InRoster && now - pair.Value.LastSeenInRoster > 5f)
                    _removeScratch.Add(pair.Key);
            }
            foreach (ulong id in _removeScratch)
            {
                _peers[id].DestroyAudio();
                if (_transport != null) _transport.CloseSession(id);
                _peers.Remove(id);
                // The removed peer may have been the source of the current host plan; that plan is
                // then discarded.
                if (id == _hostPlanFrom) ForgetHostPlan();
            }

            // The local name and session kind are refreshed every 10 seconds. If reading the
            // session kind throws, it falls back to an empty string.
            if (now >= _nextNameRefresh)
            {
                _nextNameRefresh = now + 10f;
                _localName = GameBridge.LocalName();
                RadioTap.LocalName = _localName;
                try { _sessionKind = GameBridge.SessionKind(); } catch { _sessionKind = ""; }
            }
        }

        /// <summary>
        /// Runs at most every 0.5 seconds. Peers known to run the mod are re-greeted every 6
        /// seconds. Others are greeted every 2 seconds until 10 hellos go unanswered, then every 30
        /// seconds. For example, HellosUnanswered=10 gives an interval of 30 seconds.
        /// </summary>
        private void SendHellos(float now)
        {
            if (now < _nextHelloCheck) return;
            _nextHelloCheck = now + 0.5f;
            foreach (Peer peer in _peers.Values)
            {
                if (peer.IsLoopback || !peer.InRoster) continue;
                float interval = peer.HasMod ? 6f : (peer.HellosUnanswered < 10 ? 2f : 30f);
                if (now - peer.LastHelloSent < interval) continue;
                // Asks for a reply only from peers not yet known to run the mod.
                SendHello(peer, !peer.HasMod, now);
            }
        }

        /// <summary>
        /// Writes into the shared _packet buffer and sends it straight away. The unanswered count
        /// grows only for peers without the mod; peers with the mod also get the plan unless
        /// withPlan is false.
        /// </summary>
        private void SendHello(Peer p, bool wantReply, float now, bool withPlan = true)
        {
            if (_transport == null) return;
            int length = Protocol.WriteHello(_packet, (byte)_settings.radioChannel, wantReply,
                _localName, VoiceRadioMod.Version);
            _transport.Send(p.Id, _packet, length, true);
            p.LastHelloSent = now;
            if (!p.HasMod) p.HellosUnanswered++;
            else if (withPlan) SendPlan(p);
        }

        /// <summary>
        /// Sends the current channel and name to every modded peer in the roster right away,
        /// without waiting for the regular interval and without the plan.
        /// </summary>
        private void BroadcastHello(float now)
        {
            if (!_steamReady) return;
            foreach (Peer peer in _peers.Values)
            {
                if (!peer.IsLoopback && peer.InRoster && peer.HasMod)
                    SendHello(peer, false, now, false);
            }
        }

        /// <summary>
        /// Mutes are stored by the peer's IdText; loopback can never be muted.
        /// </summary>
        private bool IsMuted(Peer p)
        {
            return !p.IsLoopback && _settings.mutedPlayers.Contains(p.IdText);
        }

        /// <summary>
        /// Linear search of the saved volumes; a peer with no entry, and loopback, get 1.
        /// </summary>
        private float PlayerVolume(Peer p)
        {
            if (p.IsLoopback) return 1f;
            string key = p.IdText;
            foreach (var pv in _settings.playerVolumes)
                if (pv.id == key) return pv.volume;
            return 1f;
        }

        /// <summary>
        /// Clamps the volume to 0..2 and snaps anything within 0.025 of 1 to exactly 1. An entry is
        /// removed when its volume becomes 1, so the list only holds non-default volumes. For
        /// example, 1.02 becomes 1 and removes the entry. Only the first entry with a matching id
        /// is changed.
        /// </summary>
        private void SetPlayerVolume(Peer p, float volume)
        {
            if (p.IsLoopback) return;
            volume = Mathf.Clamp(volume, 0f, 2f);
            if (Mathf.Abs(volume - 1f) < 0.025f) volume = 1f;

            string key = p.IdText;
            var list = _settings.playerVolumes;
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].id != key) continue;
                if (volume == 1f) list.RemoveAt(i);
                else list[i].volume = volume;
                MarkDirty();
                return;
            }

            if (volume != 1f)
            {
                list.Add(new PlayerVolume { id = key, volume = volume });
                MarkDirty();
            }
        }

        /// <summary>
        /// Combines the peer's tunnel echo with the local one. Loopback uses only the local value,
        /// because UpdatePeers gives loopback the local tunnel depth.
        /// </summary>
        private float EchoFor(Peer p)
        {
            float mine = TunnelShape.Echo(_myTunnelDepth);
            return p.IsLoopback ? mine : TunnelShape.Either(TunnelShape.Echo(p.TunnelDepth), mine);
        }

        /// <summary>
        /// Same combination as EchoFor, but for the radio signal loss.
        /// </summary>
        private float RadioLossFor(Peer p)
        {
            float mine = TunnelShape.RadioLoss(_myTunnelDepth);
            return p.IsLoopback ? mine : TunnelShape.Either(TunnelShape.RadioLoss(p.TunnelDepth), mine);
        }

        /// <summary>
        /// Stores the time in _now because the packet callback has no time parameter. Drains the
        /// queue in at most 16 calls; a call that returns fewer than MostPerCall packets means the
        /// queue is empty.
        /// </summary>
        private void Receive(float now)
        {
            _now = now;
            for (int pass = 0; pass < 16; pass++)
            {
                if (_transport == null) break;
                int n = _transport.Receive(_onPacket);
                if (n < SteamTransport.MostPerCall) break;
            }
        }

        /// <summary>
        /// Drops the local player's own packets and packets from unknown, absent or loopback peers
        /// before parsing.
        /// </summary>
        private void OnPacket(ulong from, byte[] data, int length)
        {
            if (from == _localId) return;
            Peer peer;
            if (!_peers.TryGetValue(from, out peer) || !peer.InRoster || peer.IsLoopback) return;
            HandlePacket(peer, data, length, _now);
        }

        /// <summary>
        /// Unparseable packets are ignored. Every handled type except keep-alive and end also marks
        /// the sender as running the mod.
        /// </summary>
        private void HandlePacket(Peer p, byte[] data, int length, float now)
        {
            Protocol.Message m;
            if (!Protocol.TryParse(data, length, out m)) return;

            switch (m.Type)
            {
                case Protocol.TypeHello:
                {
                    // fresh is true on the first hello from this peer. Channel changes are logged
                    // only for peers that were already known.
                    bool fresh = !p.HasMod;
                    p.HasMod = true;
                    p.HellosUnanswered = 0;
                    if (!fresh && p.Channel != m.Channel)
                        Log.Info(p.DisplayName + " changed radio channel: " + ChannelLabel(p.Channel)
                            + " to " + ChannelLabel(m.Channel));
                    p.Channel = m.Channel;
                    p.Version = m.Version ?? "";
                    // The name from the hello is used only when the roster gave no name.
                    if (string.IsNullOrEmpty(p.Name) && !string.IsNullOrEmpty(m.Name)) p.Name = m.Name;
                    if (fresh) Log.Info(p.DisplayName + " has voice chat (" + p.Version + ")");
                    // Replies when asked, and also on first contact, so both sides learn about
                    // each other even if one hello was missed.
                    if (m.WantReply || fresh)
                    {
                        if (!p.IsLoopback) SendHello(p, false, now);
                    }

                    // A host sends its current orders to each newly detected peer.
                    if (fresh && !p.IsLoopback && HostsGame())
                    {
                        SendOrdersTo(p);
                    }
                    break;
                }
                case Protocol.TypeOrder:
                    p.HasMod = true;
                    ReceiveOrder(p, m, now);
                    break;
                case Protocol.TypeOrderAck:
                    p.HasMod = true;
                    ReceiveOrderAck(p, m, now);
                    break;
                case Protocol.TypePlan:
                    p.HasMod = true;
                    ReceivePlan(p, m);
                    break;
                case Protocol.TypeNotice:
                    p.HasMod = true;
                    // Notices are taken only from the peer whose plan this side follows, and only
                    // when this side is not the host. Kind 2 is a code notice; anything else is
                    // treated as a switch.
                    if (!HostsGame() && p.Id == _hostPlanFrom)
                    {
                        if (m.NoticeKind == 2)
                            Notices.Code(m.Name, m.Place, m.Signal, m.Setting, false);
                        else
                            Notices.Switch(m.Name, m.Place, m.Near, m.Reversed, false);
                    }
                    break;
                case Protocol.TypeVoice:
                {
                    p.HasMod = true;
                    // The key channel is recorded before the mute check, so a muted peer's keying
                    // is still tracked.
                    if (m.Mode == Protocol.ModeRadio)
                    {
                        p.KeyChannel = m.Channel;
                        p.LastKeyPacket = now;
                    }
                    if (IsMuted(p)) break;

                    int samples = Decode(m.Codec, data, m.PayloadOffset, m.PayloadLength);
                    if (samples <= 0) break;

                    // Keeps the peak level; UpdatePeers decays it every frame.
                    float level = Rms(_pcm, samples);
                    if (level > p.Level) p.Level = level;

                    if (m.Mode == Protocol.ModeRadio)
                        ReceiveRadio(p, m, samples, now);
                    else
                        ReceiveProximity(p, samples, now);
                    break;
                }
                case Protocol.TypeKeepAlive:
                    if (m.Mode == Protocol.ModeRadio)
                    {
                        p.KeyChannel = m.Channel;
                        p.LastKeyPacket = now;
                    }
                    // A keep-alive opens the radio on our channel. On another channel it opens a
                    // silent listener session for channel taps, unless that transmission has
                    // already ended.
                    if (m.Mode == Protocol.ModeRadio && !IsMuted(p))
                    {
                        if (RadioAccepts(p, m))
                            OpenRadio(p, m.TxId, now);
                        else if (m.Channel != _settings.radioChannel && !p.IsLoopback
                                 && RadioTap.ChannelsListening
                                 && (!p.HasClosedTx || p.LastClosedTx != m.TxId))
                            OpenQuiet(p, m.Channel, m.TxId, now);
                    }
                    break;
                case Protocol.TypeEnd:
                    // The end message closes a matching session and latches its ID. If no open
                    // radio session matches, the ID is still latched, so late packets from that
                    // transmission are ignored.
                    if (m.Mode == Protocol.ModeRadio)
                    {
                        p.KeyChannel = 0;
                        if (p.QuietOpen && p.QuietTx == m.TxId) CloseQuiet(p, true);
                        if (p.RadioOpen && p.RadioTx == m.TxId) CloseRadio(p, now, true);
                        else
                        {
                            p.HasClosedTx = true;
                            p.LastClosedTx = m.TxId;
                        }
                    }
                    break;
                case Protocol.TypeModVoice:
                case Protocol.TypeModEnd:
                case Protocol.TypeWebVoice:
                case Protocol.TypeWebEnd:
                    p.HasMod = true;
                    ReceiveModPacket(p, m, data, now);
                    break;
            }
        }

        /// <summary>
        /// Decodes into _pcm as floats and returns the sample count, or 0 on any failure. ADPCM
        /// needs nothing else; Steam voice needs the Steam link.
        /// </summary>
        private int Decode(byte codec, byte[] data, int offset, int length)
        {
            if (codec == Protocol.CodecAdpcm16)
                return Adpcm.Decode(data, offset, length, _pcm, _pcm.Length);

            if (codec != Protocol.CodecSteam || !_steamReady) return 0;

            // The payload is copied to the start of a buffer sized to fit, because DecompressVoice
            // reads its input from index 0.
            if (length > _steamIn.Length) _steamIn = new byte[length];
            Buffer.BlockCopy(data, offset, _steamIn, 0, length);
            uint written;
            var result = Steamworks.SteamUser.DecompressVoice(_steamIn, (uint)length, _decompressed,
                (uint)_decompressed.Length, out written, 16000u);
            // On a too-small output buffer, retries once with four times the size, as long as the
            // buffer is still under 1 MiB.
            if (result == Steamworks.EVoiceResult.k_EVoiceResultBufferTooSmall && _decompressed.Length < (1 << 20))
            {
                _decompressed = new byte[_decompressed.Length * 4];
                result = Steamworks.SteamUser.DecompressVoice(_steamIn, (uint)length, _decompressed,
                    (uint)_decompressed.Length, out written, 16000u);
            }
            if (result != Steamworks.EVoiceResult.k_EVoiceResultOK)
            {
                Log.WarnOnce("decompress-" + result, "Couldn't decode a voice packet: " + result);
                return 0;
            }

            // Output is 16-bit little-endian PCM at 16 kHz: two bytes per sample, capped at the
            // _pcm length.
            int samples = Math.Min((int)written / 2, _pcm.Length);
            for (int i = 0; i < samples; i++)
                _pcm[i] = (short)(_decompressed[2 * i] | (_decompressed[2 * i + 1] << 8)) / 32768f;
            return samples;
        }

        /// <summary>
        /// Creates the peer's nearby player the first time audio arrives. If the tunnel filter
        /// cannot be added, playback continues without an echo, and adding it is not tried again
        /// for that player.
        /// </summary>
        private void ReceiveProximity(Peer p, int samples, float now)
        {
            if (p.Proximity == null)
            {
                p.Proximity = new StreamPlayer(_audioRoot, "Nearby " + p.DisplayName, true);
                try
                {
                    p.Echo = p.Proximity.Source.gameObject.AddComponent<TunnelFilter>();
                    p.Echo.Target = EchoFor(p);
                }
                catch (Exception ex)
                {
                    p.Echo = null;
                    Log.WarnOnce("tunnel-echo", "Couldn't add the tunnel echo: " + ex.GetType().Name + ": " + ex.Message);
                }
            }
            p.Proximity.Push(_pcm, samples, now);
            p.LastProximityAudio = now;
        }

        /// <summary>
        /// Accepts only our current channel, and only a transmission that has not already been
        /// ended and latched.
        /// </summary>
        private bool RadioAccepts(Peer p, Protocol.Message m)
        {
            if (m.Channel != _settings.radioChannel) return false;
            if (p.HasClosedTx && p.LastClosedTx == m.TxId) return false;
            return true;
        }

        /// <summary>
        /// Audio on another channel is only passed to the channel taps. Order matters: the clean
        /// copy goes to the bot and the tap before ProcessVoice changes _pcm in place, and the
        /// processed audio is tapped and played afterwards.
        /// </summary>
        private void ReceiveRadio(Peer p, Protocol.Message m, int samples, float now)
        {
            if (m.Channel != _settings.radioChannel)
            {
                HearQuietly(p, m.Channel, m.TxId, samples, now);
                return;
            }

            if (!RadioAccepts(p, m)) return;

            OpenRadio(p, m.TxId, now);

            ForwardRadioToBot(_pcm, samples);

            if (!p.IsLoopback) RadioTap.SendClean(p.DisplayName, _pcm, samples);

            p.Fx.SetTunnel(RadioLossFor(p));
            p.Fx.ProcessVoice(_pcm, 0, samples);
            if (!p.IsLoopback) RadioTap.Send(p.DisplayName, _pcm, samples);
            p.Radio.Push(_pcm, samples, now);
            p.LastRadioAudio = now;
        }

        /// <summary>
        /// Creates the player and effect on demand, and reconfigures the effect when the style or
        /// static setting has changed.
        /// </summary>
        private void OpenRadio(Peer p, ushort txId, float now)
        {
            if (p.Radio == null)
                p.Radio = new StreamPlayer(_audioRoot, "Radio " + p.DisplayName, false);

            if (p.Fx == null || p.FxStyle != _settings.radioStyle || p.FxStatic != _settings.radioStatic)
            {
                // The seed is the peer ID mixed with a constant, so each peer gets a different but
                // repeatable noise pattern.
                if (p.Fx == null) p.Fx = new RadioEffect(16000, seed: (uint)(p.Id ^ 0x5A5A5A5Au));
                p.Fx.Configure(_settings.radioStyle, _settings.radioStatic);
                p.FxStyle = _settings.radioStyle;
                p.FxStatic = _settings.radioStatic;
            }
            TuneFx(p.Fx);

            // A new transmission ID closes the old one without latching it, resets the effect, and
            // plays a key-up sound before any voice.
            if (!p.RadioOpen || p.RadioTx != txId)
            {
                if (p.RadioOpen) CloseRadio(p, now, false);
                p.RadioOpen = true;
                p.RadioTx = txId;
                p.Fx.Reset();
                int key = p.Fx.RenderKeyUp(_fxScratch, 0);
                if (!p.IsLoopback)
                {
                    RadioTap.Key(p.DisplayName, true);
                    RadioTap.Send(p.DisplayName, _fxScratch, key);
                }
                p.Radio.Push(_fxScratch, key, now);
            }
            // Refreshed on every packet; UpdatePeers closes the radio when this time is older than
            // RadioTimeout.
            p.LastRadioPacket = now;
        }

        /// <summary>
        /// Feeds transmissions on other channels only to channel listeners, never to local
        /// playback. It uses only the peer's tunnel depth.
        /// </summary>
        private void HearQuietly(Peer p, int channel, ushort txId, int samples, float now)
        {
            if (p.IsLoopback || !RadioTap.ChannelsListening) return;
            if (p.HasClosedTx && p.LastClosedTx == txId) return;

            OpenQuiet(p, channel, txId, now);

            RadioTap.SendCleanOn(channel, p.DisplayName, _pcm, samples);

            p.QuietFx.SetTunnel(TunnelShape.RadioLoss(p.TunnelDepth));
            p.QuietFx.ProcessVoice(_pcm, 0, samples);
            RadioTap.SendOn(channel, p.DisplayName, _pcm, samples);
        }

        /// <summary>
        /// Uses a separate effect with its own seed, so quiet listening does not disturb the main
        /// radio effect's state. A change of transmission or channel starts a new keyed session.
        /// </summary>
        private void OpenQuiet(Peer p, int channel, ushort txId, float now)
        {
            if (p.QuietFx == null)
                p.QuietFx = new RadioEffect(16000, seed: (uint)(p.Id ^ 0x3C3C3C3Cu));
            if (p.QuietStyle != _settings.radioStyle || p.QuietStatic != _settings.radioStatic)
            {
                p.QuietFx.Configure(_settings.radioStyle, _settings.radioStatic);
                p.QuietStyle = _settings.radioStyle;
                p.QuietStatic = _settings.radioStatic;
            }
            TuneFx(p.QuietFx);

            if (!p.QuietOpen || p.QuietTx != txId || p.QuietChannel != channel)
            {
                if (p.QuietOpen) CloseQuiet(p, false);
                p.QuietOpen = true;
                p.QuietTx = txId;
                p.QuietChannel = channel;
                p.QuietFx.Reset();
                int key = p.QuietFx.RenderKeyUp(_fxScratch, 0);
                RadioTap.KeyOn(channel, p.DisplayName, true);
                RadioTap.SendOn(channel, p.DisplayName, _fxScratch, key);
            }
            p.LastQuietPacket = now;
        }

        /// <summary>
        /// Latching marks the transmission as ended, so later packets with its ID are ignored. The
        /// tail, with the optional roger beep, goes to the tap channel before the key is released.
        /// </summary>
        private void CloseQuiet(Peer p, bool latch)
        {
            if (!p.QuietOpen) return;
            p.QuietOpen = false;
            if (latch)
            {
                p.HasClosedTx = true;
                p.LastClosedTx = p.QuietTx;
            }
            if (p.QuietFx != null)
            {
                TuneFx(p.QuietFx);
                int n = p.QuietFx.RenderTail(_fxScratch, 0, _settings.rogerBeep);
                RadioTap.SendOn(p.QuietChannel, p.DisplayName, _fxScratch, n);
            }
            RadioTap.KeyOn(p.QuietChannel, p.DisplayName, false);
        }

        /// <summary>
        /// Like CloseQuiet, but the tail is also pushed to the local player. An unlatched close, as
        /// on timeout, lets a later packet with the same ID reopen the session with a new key-up.
        /// </summary>
        private void CloseRadio(Peer p, float now, bool latch)
        {
            if (!p.RadioOpen) return;
            p.RadioOpen = false;
            if (latch)
            {
                p.HasClosedTx = true;
                p.LastClosedTx = p.RadioTx;
            }
            if (p.Radio != null && p.Fx != null)
            {
                TuneFx(p.Fx);
                int n = p.Fx.RenderTail(_fxScratch, 0, _settings.rogerBeep);
                if (!p.IsLoopback) RadioTap.Send(p.DisplayName, _fxScratch, n);
                p.Radio.Push(_fxScratch, n, now);
            }
            if (!p.IsLoopback) RadioTap.Key(p.DisplayName, false);
        }

        private void UpdatePeers(float now)
        {
            float master = _settings.masterVolume;
            Transform listener = GameBridge.ListenerTransform();
            // Frame-rate independent decay: level halves in about 0.1 seconds (ln 2 / 7). At 60
            // fps that is about 0.89 per frame.
            float decay = Mathf.Exp(-Time.unscaledDeltaTime * 7f);

            // Tunnel depths are sampled every 0.1 seconds, not every frame.
            bool lookTunnels = now >= _nextTunnelLook;
            if (lookTunnels)
            {
                _nextTunnelLook = now + 0.1f;
                _myTunnelDepth = Tunnels.LocalDepth(now);
            }

            foreach (Peer peer in _peers.Values)
            {
                bool muted = IsMuted(peer);
                float playerGain = PlayerVolume(peer);
                peer.Level *= decay;

                if (peer.IsLoopback)
                {
                    // Loopback is placed 2.5 m in front of the listener and 0.25 m lower, so the
                    // local test voice is heard from ahead.
                    peer.HasHead = listener != null;
                    if (peer.HasHead)
                        peer.Head = listener.position + listener.forward * 2.5f - Vector3.up * 0.25f;
                }
                else
                {
                    peer.HasHead = false;
                    try
                    {
                        peer.HasHead = GameBridge.TryGetAvatarHead(peer.RemotePlayer, out peer.Head);
                    }
                    catch (Exception ex)
                    {
                        Log.WarnOnce("avatar", "Couldn't find a player's avatar: " + ex.GetType().Name);
                    }
                }

                if (lookTunnels)
                {
                    // A remote peer's depth is sampled at head height minus HeadHeight. With no
                    // known head it is -1.
                    if (peer.IsLoopback) peer.TunnelDepth = _myTunnelDepth;
                    else peer.TunnelDepth = peer.HasHead
                        ? Tunnels.WorldDepth(peer.Head - Vector3.up * GameBridge.HeadHeight) : -1f;
                }

                if (peer.Proximity != null)
                {
                    bool haveHead = peer.HasHead;
                    Vector3 head = peer.Head;
                    AudioSource proxSource = peer.Proximity.Source;
                    if (proxSource != null)
                    {
                        if (haveHead) proxSource.transform.position = head;
                        // Nearby audio from a peer with no known head is muted, not left at its
                        // last position.
                        proxSource.mute = muted || !haveHead;
                        proxSource.maxDistance = _settings.hearingRange;
                        // Example: a hearing range of 3 m gives a minDistance of 1.5; ranges of 4
                        // m and above give 2.
                        proxSource.minDistance = Mathf.Min(2f, _settings.hearingRange * 0.5f);
                    }
                    // Squared distances are compared, so no square root is needed.
                    peer.ProximityAudible = haveHead && !muted && listener != null
                        && (head - listener.position).sqrMagnitude <= _settings.hearingRange * _settings.hearingRange;
                    // Gain is capped at 4; for example master 1 × proximity 1.5 × player 2 = 3
                    // passes unchanged.
                    peer.Proximity.SetVolume(Mathf.Min(4f, master * _settings.proximityVolume * playerGain));

                    if (peer.Echo != null) peer.Echo.Target = EchoFor(peer);
                    peer.Proximity.Tick(now);
                }

                // A quiet session ends on timeout, or as soon as no channel listener remains.
                if (peer.QuietOpen && (now - peer.LastQuietPacket > RadioTimeout || !RadioTap.ChannelsListening))
                    CloseQuiet(peer, false);

                if (peer.Radio != null)
                {
                    if (peer.RadioOpen && now - peer.LastRadioPacket > RadioTimeout) CloseRadio(peer, now, false);
                    if (peer.Radio.Source != null) peer.Radio.Source.mute = muted;
                    peer.Radio.SetVolume(Mathf.Min(4f, master * _settings.radioVolume * playerGain));
                    peer.Radio.Tick(now);
                }
            }
        }

        /// <summary>
        /// Blocks hotkeys outside a world, while rebinding a key, while a UI field or a game text
        /// field has focus, or while the application is unfocused. If the game's text-field check
        /// throws, input is allowed.
        /// </summary>
        private bool InputAllowed()
        {
            if (!_world || _rebinding != null) return false;
            if (_fieldFocused) return false;
            if (!Application.isFocused) return false;
            try
            {
                if (GameBridge.IsTextInputFocused()) return false;
            }
            catch (Exception ex)
            {
                Log.WarnOnce("text-focus", "Couldn't check text fields: " + ex.GetType().Name);
            }
            return true;
        }

        /// <summary>
        /// Any mic source other than 0 counts as ready; source 0 is ready only when the Steam link
        /// is.
        /// </summary>
        private bool MicReady()
        {
            return _settings.micSource != 0 || _steamReady;
        }
    }
}
