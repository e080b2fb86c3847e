/*
 * Draws the body of the settings window with Unity's immediate-mode GUILayout. It renders a title
 * bar, status chips, a notice card and a tab toolbar, then the selected tab inside a scroll view,
 * then a footer. Each tab reads fields of _settings into controls and writes changed values back,
 * usually followed by MarkDirty. Changes that add or remove controls go through Defer so the
 * running IMGUI pass ends with the layout it measured. These include tab switches, the
 * nearby-voice mode, the mic source, UI scale steps and update or bridge actions. The newest
 * switches and buttons appear on a later pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace VoiceRadio
{
    public sealed partial class VoiceRadioBehaviour : MonoBehaviour
    {
        // -------------------------------------------- main menu window

        private void DrawWindowContents()
        {
            // The clock is unscaledTime, so the 0.35 s talking indicators in PlayersTab keep
            // working while Time.timeScale is paused or changed.
            UiTheme theme = _theme;
            float now = Time.unscaledTime;

            // Title bar
            GUILayout.BeginHorizontal();
            // GUI.color tints every control drawn after it, so it is set back to white right after
            // the icon.
            GUI.color = UiTheme.Accent;
            GUILayout.Label(theme.IconRadio, GUIStyle.none, GUILayout.Width(theme.S(24f)), GUILayout.Height(theme.S(30f)));
            GUI.color = Color.white;
            GUILayout.Space(theme.S(8f));
            GUILayout.Label("RailComPro", theme.Title, GUILayout.Height(theme.S(30f)));
            GUILayout.FlexibleSpace();
            // Closing only clears _menuOpen; the rest of this pass is still drawn.
            if (GUILayout.Button("×", theme.Close))
            {
                _menuOpen = false;
            }
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            StatusChips();
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            GUILayout.Space(theme.S(8f));

            MovingNotice();

            // Toolbar returns the clicked index; _tab itself keeps its old value until the
            // deferred assignment runs.
            int tab = GUILayout.Toolbar(_tab, TabNames, theme.Tab);
            // The new tab is drawn from the next pass, so this one keeps the layout it measured.
            if (tab != _tab) Defer(() => _tab = tab);

            // Thin divider under the tabs
            Rect line = GUILayoutUtility.GetRect(1f, 1f, GUILayout.ExpandWidth(true));
            // GetRect above runs on every event so Layout and Repaint reserve the same space; the
            // line is painted only on Repaint.
            if (Event.current.type == EventType.Repaint)
            {
                GUI.color = UiTheme.Line;
                GUI.DrawTexture(line, theme.White);
                GUI.color = Color.white;
            }
            GUILayout.Space(theme.S(6f));

            // Leave any text field when the tab changes.
            if (_tab != _lastTab)
            {
                // _lastTab trails _tab by one pass, so a deferred tab change is noticed here on
                // the following pass and ends any active text entry or name edit left over from
                // the previous tab.
                _lastTab = _tab;
                if (_fieldFocused || _nameEditIndex >= 0) StopTyping();
            }

            // _scroll keeps the scroll position between frames. Only the tab content scrolls; the
            // title, chips, notice and footer stay in place.
            _scroll = GUILayout.BeginScrollView(_scroll);
            // The default branch is the Bridge tab, which MovingNotice also targets as the last
            // index of TabNames.
            switch (_tab)
            {
                case 0: TalkTab(now); break;
                case 1: RadioTab(); break;
                case 2: SoundTab(); break;
                case 3: PlayersTab(now); break;
                case 4: DisplayTab(); break;
                default: BridgeTab(); break;
            }
            GUILayout.EndScrollView();

            // Footer
            GUILayout.Space(theme.S(8f));
            GUILayout.BeginHorizontal();
            // While _updState is Installed, the credit text is replaced by the name of the
            // installed version. That name is built from _updLatest and _updLatestTest and passed
            // through Escape before display.
            GUILayout.Label("RailComPro " + VersionName(VoiceRadioMod.Version, _runningTest) +
                            (_updState == Updater.Status.Installed
                                ? "   ·   " + Escape(VersionName(_updLatest, _updLatestTest)) + " installed, restart to use it"
                                : "   ·   by Briritor Studio"),
                theme.SmallMid, GUILayout.Height(theme.S(32f)));
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Done", theme.Primary, GUILayout.Width(theme.S(110f)), GUILayout.Height(theme.S(32f))))
            {
                _menuOpen = false;
            }
            GUILayout.EndHorizontal();
            // Clears any tint a tab may have left so later drawing starts untinted.
            GUI.color = Color.white;

            if (Event.current.type == EventType.Repaint)
            {
                // Focus is sampled only on Repaint. The null result becomes an empty string so
                // StartsWith never runs on null. Any control whose name begins with NameControl
                // counts as a focused text field, and this flag drives the StopTyping check on the
                // next tab change.
                _fieldFocused = (GUI.GetNameOfFocusedControl() ?? "").StartsWith(NameControl, StringComparison.Ordinal);
            }

            // Lets the window be dragged by its top strip.
            GUI.DragWindow(new Rect(0f, 0f, 10000f, theme.S(48f)));
        }

        /// <summary>
        /// Points players to railroaderhub.com until the hub link is connected.
        /// </summary>
        private void MovingNotice()
        {
            // A missing shared link is treated like a link that is not connected, so the card
            // still shows.
            Hub.HubLink link = Hub.HubLink.Shared;
            // The whole card is skipped only when a link exists and reports State.Connected.
            if (link != null && link.Now == Hub.HubLink.State.Connected) return;

            UiTheme theme = _theme;
            BeginCard();
            GUI.color = UiTheme.Accent;
            // The headline switches on RailWebEnded, the same flag that turns the RailWeb switch
            // on the Bridge tab into a closed status.
            GUILayout.Label(Briritor.LiveMap.LiveMapHost.RailWebEnded
                    ? "bravato.com/railroader has moved to railroaderhub.com"
                    : "bravato.com/railroader goes away from December 1",
                theme.BodyBold);
            GUI.color = Color.white;
            GUILayout.Label(
                "Make your account on railroaderhub.com (sign in with Discord), then connect " +
                "RailCom Pro to it: Bridge > RailroaderHub > Connect. RailCom Pro's updates " +
                "come from there too.",
                theme.Small);
            GUILayout.Space(theme.S(4f));
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Open railroaderhub.com", theme.Button,
                    GUILayout.Width(theme.S(190f)), GUILayout.Height(theme.S(30f))))
            {
                // Opens the "/me" page on link.Site when a link object exists, otherwise on the
                // fixed address written here.
                Application.OpenURL((link != null ? link.Site : "https://railroaderhub.com") + "/me");
            }
            // Bridge is taken to be the last tab, matching the default branch of the tab switch.
            int bridge = TabNames.Length - 1;
            // The shortcut button is not drawn at all when the Bridge tab is already open; the
            // switch itself is deferred like the toolbar's.
            if (_tab != bridge && GUILayout.Button("Go to Bridge", theme.Primary,
                    GUILayout.Width(theme.S(130f)), GUILayout.Height(theme.S(30f))))
            {
                Defer(() => _tab = bridge);
            }
            GUILayout.EndHorizontal();
            EndCard();
            GUILayout.Space(theme.S(8f));
        }

        private void StatusChips()
        {
            // When Steam is not ready, the chip reads as a problem only inside a world; outside a
            // game it is a dim "NOT IN A GAME".
            if (_steamReady) Chip("STEAM CONNECTED", UiTheme.Nearby);
            else Chip(_world ? "STEAM NOT READY" : "NOT IN A GAME", _world ? UiTheme.Danger : UiTheme.TextDim);

            if (_world && Notices.RadioOnHub)
            {
                int channel = Notices.RadioOnHubChannel;
                // A name is looked up only for channels 1 to ChannelPlan.Channels; anything
                // outside that range gets an empty name.
                string named = channel >= 1 && channel <= ChannelPlan.Channels ? ChannelPlan.Name(ChannelNames, channel) : "";
                // Example: channel 3 with no stored name gives "CH 3 HEARD ON RAILROADERHUB".
                // Channel 0 or below stays empty and falls back to "RADIO HEARD ON RAILROADERHUB".
                if (string.IsNullOrEmpty(named) && channel >= 1) named = "CH " + channel;
                Chip((string.IsNullOrEmpty(named) ? "RADIO" : named.ToUpperInvariant()) + " HEARD ON RAILROADERHUB",
                    UiTheme.Danger);
            }

            // The player count, session and mic chips only make sense inside a world.
            if (!_world) return;

            // Counts only roster peers other than the local loopback. Example: three others, two
            // with the mod, gives "2 OF 3 HAVE THE MOD" in the accent colour. Three of three is
            // green and none is dim.
            int total = 0, withMod = 0;
            foreach (Peer p in _peers.Values)
            {
                if (p.IsLoopback || !p.InRoster) continue;
                total++;
                if (p.HasMod) withMod++;
            }

            // The host prefix is tested first because "Multiplayer (host" also starts with
            // "Multiplayer". An empty _sessionKind gives no session chip.
            string session = _sessionKind.StartsWith("Multiplayer (host", StringComparison.Ordinal) ? "HOSTING"
                : _sessionKind.StartsWith("Multiplayer", StringComparison.Ordinal) ? "JOINED"
                : _sessionKind.Length > 0 ? "SINGLE-PLAYER" : "";
            if (session.Length > 0) Chip(session, UiTheme.TextDim);

            if (total > 0)
            {
                Chip(withMod + " OF " + total + " HAVE THE MOD",
                    withMod == total ? UiTheme.Nearby : withMod > 0 ? UiTheme.Accent : UiTheme.TextDim);
            }
            // Shown only while the toggle-mode nearby mic is latched on.
            if (_proxLatched) Chip("NEARBY MIC ON", UiTheme.Nearby);
            // Any non-null roster problem text turns this chip on; PlayersTab shows the text
            // itself.
            if (_rosterProblem != null) Chip("PLAYER LIST UNAVAILABLE", UiTheme.Danger);
        }

        private void TalkTab(float now)
        {
            UiTheme theme = _theme;

            Section("Nearby voice");
            BeginCard();
            // Each KeyRow gets its own short id and its own conflict list, so clashes between the
            // four bound keys are reported per row.
            KeyRow("Push-to-talk key", "prox", _settings.proximityKey, _proxConflicts);
            BeginRow("Mode");
            // Index 0 is push-to-talk and 1 is toggle, derived from the stored bool rather than
            // kept as a separate number.
            int modeIndex = GUILayout.Toolbar(_settings.proximityToggle ? 1 : 0, NearbyModes, theme.Segment,
                GUILayout.Width(theme.S(300f)));
            EndRow();
            // The mode changes after this pass, so the pass keeps the layout it measured.
            if ((modeIndex == 1) != _settings.proximityToggle) Defer(() =>
            {
                // Going back to push-to-talk also drops the latch, so the nearby mic does not stay
                // on with no key to turn it off.
                _settings.proximityToggle = modeIndex == 1;
                if (!_settings.proximityToggle) _proxLatched = false;
                MarkDirty();
            });
            // This still reads the old mode during the pass in which it was clicked, since the
            // change is applied afterwards.
            if (_settings.proximityToggle)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(
                    "Press " + PttBinding.Display(_settings.proximityKey) +
                    " once to turn your nearby mic on, again to turn it off. It pauses while you use the radio or type.",
                    theme.Small);
                GUILayout.Space(theme.S(8f));
                Chip(_proxLatched ? "MIC ON" : "MIC OFF", _proxLatched ? UiTheme.Nearby : UiTheme.TextDim);
                GUILayout.EndHorizontal();
            }
            EndCard();

            Section("Radio");
            BeginCard();
            KeyRow("Push-to-talk key", "radio", _settings.radioKey, _radioConflicts);
            BeginRow("Channel");
            ChannelStepper(false);
            EndRow();
            EndCard();

            Section("Microphone");
            BeginCard();
            // Index 0 uses Steam's own voice capture and any other index the game's microphone
            // device. The switch itself goes through SwitchMicSource after the pass.
            int source = GUILayout.Toolbar(_settings.micSource, MicSources, theme.Segment);
            if (source != _settings.micSource) Defer(() => SwitchMicSource(source));
            GUILayout.Space(theme.S(6f));

            // Steam mode shows only your level and any Steam mic problem; the device, boost and
            // open-mic controls below apply only to the game microphone.
            if (_settings.micSource == 0)
            {
                GUILayout.Label("Uses the microphone chosen in Steam › Settings › Voice.", theme.Small);
                LevelRow("Your voice", _myLevel, false);
                if (_steamMic.Problem != null)
                    GUILayout.Label(Escape(_steamMic.Problem), theme.Warn);
            }
            else
            {
                MicDeviceRow(now);
                // SliderRow returns the possibly changed value, which is stored straight back.
                // Boost runs from 0.25 to 4, shown as 25% to 400%.
                _settings.micGain = SliderRow("Mic boost", _settings.micGain, 0.25f, 4f, Percent(_settings.micGain));
                if (_settings.proximityToggle)
                {
                    // The threshold runs from 0.002 to 0.12 and is shown multiplied by 400. For
                    // example 0.05 reads 20%, 0.12 reads 48% and 0.002 rounds to 1%.
                    _settings.openMicThreshold = SliderRow("Open-mic level", _settings.openMicThreshold,
                        0.002f, 0.12f, Mathf.RoundToInt(_settings.openMicThreshold * 400f) + "%");
                }
                // The third argument is the same toggle-mode condition under which the note below
                // mentions the white line.
                LevelRow("Input level", _gameMic.Level, _settings.proximityToggle);
                if (_settings.proximityToggle)
                    GUILayout.Label("With the nearby mic on, you're only sent while the bar passes the white line.", theme.Small);
                // A device problem takes priority over the "starts when you load a game" hint; the
                // hint shows only when there is no problem and the mic is not active.
                if (_gameMic.Problem != null)
                    GUILayout.Label(Escape(_gameMic.Problem), theme.Warn);
                else if (!_gameMic.Active)
                    GUILayout.Label("Starts when you load a game.", theme.Small);
            }
            EndCard();

            Section("Test");
            BeginCard();
            // The switch shows _loopbackEnabled. SetLoopback runs after the pass, so the switch
            // flips on the next one.
            bool loop = SwitchRow("Hear myself", "Plays your voice to you.", _loopbackEnabled);
            if (loop != _loopbackEnabled) Defer(() => SetLoopback(loop));
            EndCard();

            Section("This window");
            BeginCard();
            KeyRow("Open settings", "menu", _settings.menuKey, _menuConflicts);
            EndCard();
        }

        private void RadioTab()
        {
            UiTheme theme = _theme;

            BeginCard();
            GUILayout.BeginHorizontal();
            GUI.color = UiTheme.Accent;
            GUILayout.Label(theme.IconRadio, GUIStyle.none, GUILayout.Width(theme.S(40f)), GUILayout.Height(theme.S(48f)));
            GUI.color = Color.white;
            GUILayout.Space(theme.S(10f));
            GUILayout.BeginVertical();
            GUILayout.BeginHorizontal();
            GUILayout.Label("Channel", theme.BodyBold, GUILayout.ExpandWidth(false));
            // ChannelName returns an empty string for unnamed channels, and then no chip is drawn.
            string named = ChannelName(_settings.radioChannel);
            if (named.Length > 0)
            {
                GUILayout.Space(theme.S(8f));
                Chip(Escape(named).ToUpperInvariant(), UiTheme.Accent);
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.Label("Only players on the same channel hear each other's radio.", theme.Small);
            GUILayout.EndVertical();
            GUILayout.Space(theme.S(10f));
            // The Radio tab passes true to ChannelStepper and the Talk tab false, so the same
            // stepper is drawn in two variants.
            ChannelStepper(true);
            GUILayout.EndHorizontal();
            EndCard();

            ChannelNamesCard();

            Section("Radio sound");
            BeginCard();
            BeginRow("Style");
            int style = GUILayout.Toolbar(_settings.radioStyle, RadioStyles, theme.Segment, GUILayout.Width(theme.S(300f)));
            EndRow();
            // The style is stored at once, but the local effects rebuild is deferred to after the
            // pass, as is the one for static below.
            if (style != _settings.radioStyle)
            {
                _settings.radioStyle = style;
                MarkDirty();
                Defer(RebuildLocalFx);
            }
            bool radioStatic = SwitchRow("Static and crackle", null, _settings.radioStatic);
            if (radioStatic != _settings.radioStatic)
            {
                _settings.radioStatic = radioStatic;
                MarkDirty();
                Defer(RebuildLocalFx);
            }
            bool roger = SwitchRow("Roger beep", "A short beep when someone lets go of the radio.", _settings.rogerBeep);
            // The roger beep and self-cue switches only store the flag; no effects rebuild follows
            // them.
            if (roger != _settings.rogerBeep) { _settings.rogerBeep = roger; MarkDirty(); }
            bool selfCues = SwitchRow("Click and squelch on my calls", "You hear your own radio key up and let go.",
                _settings.localRadioSounds);
            if (selfCues != _settings.localRadioSounds) { _settings.localRadioSounds = selfCues; MarkDirty(); }
            EndCard();

            Section("Voices from other mods");
            BeginCard();
            // Both switches only store their flags. Whether those voices are played or sent is
            // decided wherever the flags are read.
            bool modVoices = SwitchRow("Voices from other mods",
                "Other mods, like an AI dispatcher, can talk on the radio. They show with AI by their name. " +
                "Off: you don't hear them, and when you host, your game doesn't send them.",
                _settings.modVoices);
            if (modVoices != _settings.modVoices) { _settings.modVoices = modVoices; MarkDirty(); }
            bool webVoices = SwitchRow("Voices from the website",
                "Dispatchers on RailroaderHub's live map (and people on RailWeb's) can talk on the radio when " +
                "the host lets them. They show with (web) by their name. Off: you don't hear them.",
                _settings.webVoices);
            if (webVoices != _settings.webVoices) { _settings.webVoices = webVoices; MarkDirty(); }
            // The test-line controls exist only when WindowsSpeech.Available is true.
            if (WindowsSpeech.Available)
            {
                GUILayout.Space(theme.S(4f));
                GUILayout.BeginHorizontal();
                GUILayout.FlexibleSpace();
                // While _speech is non-null the button is disabled and reads "Making…", so only
                // one test line is in progress at a time.
                GUI.enabled = _speech == null;
                if (GUILayout.Button(_speech != null ? "Making…" : "Say a test line", theme.Button,
                        GUILayout.Width(theme.S(150f)), GUILayout.Height(theme.S(30f))))
                {
                    Defer(SayTestLine);
                }
                // GUI.enabled is global IMGUI state and must be restored, or every later control
                // would stay disabled.
                GUI.enabled = true;
                GUILayout.EndHorizontal();
                // A non-empty _speechNote replaces the default hint, and either text passes
                // through Escape.
                GUILayout.Label(Escape(_speechNote.Length > 0
                        ? _speechNote
                        : "Mods can send text for Windows to say. Host a game (or play alone), then try it here."),
                    theme.Small);
            }
            EndCard();
        }

        private void SoundTab()
        {
            UiTheme theme = _theme;

            Section("Volume");
            BeginCard();
            // The three volume sliders run from 0 to 2, shown as 0% to 200%.
            _settings.masterVolume = SliderRow("Everything", _settings.masterVolume, 0f, 2f, Percent(_settings.masterVolume));
            _settings.proximityVolume = SliderRow("Nearby voices", _settings.proximityVolume, 0f, 2f, Percent(_settings.proximityVolume));
            _settings.radioVolume = SliderRow("Radio voices", _settings.radioVolume, 0f, 2f, Percent(_settings.radioVolume));
            EndCard();

            Section("Radio sounds");
            BeginCard();
            // These two sliders cover radio effects only; the label below states that voices
            // follow Radio voices instead.
            _settings.radioSfxVolume = SliderRow("Clicks and squelch", _settings.radioSfxVolume, 0f, 2f, Percent(_settings.radioSfxVolume));
            _settings.radioStaticVolume = SliderRow("Static", _settings.radioStaticVolume, 0f, 2f, Percent(_settings.radioStaticVolume));
            GUILayout.Label(
                "Clicks and squelch: the click when someone keys up, the kssshk when they let go, " +
                "the roger beep, and the beep when you change channel. Static: the hiss and crackle " +
                "under their voice. Voices stay as loud as Radio voices says.",
                theme.Small);
            EndCard();

            Section("Nearby voice range");
            BeginCard();
            // The range is rounded to whole metres after the slider returns, so a drag to 37.6 is
            // stored as 38, kept between 10 and 150.
            _settings.hearingRange = Mathf.Round(SliderRow("Hearing range", _settings.hearingRange, 10f, 150f,
                Mathf.RoundToInt(_settings.hearingRange) + " m"));
            GUILayout.Label("Proximity talk voice range.", theme.Small);
            EndCard();
        }

        private void PlayersTab(float now)
        {
            UiTheme theme = _theme;

            // The same roster problem that lights the status chip is shown here in full as a
            // warning.
            if (_rosterProblem != null)
                GUILayout.Label(Escape(_rosterProblem), theme.Warn);

            BeginCard();
            GUILayout.BeginHorizontal();
            GUILayout.Label("You", theme.BodyBold, GUILayout.ExpandWidth(false));
            GUILayout.Space(theme.S(10f));
            // Your own card shows only your radio channel; it has no mute or volume controls.
            Chip("YOUR RADIO · " + Escape(ChannelLabel(_settings.radioChannel)).ToUpperInvariant(), UiTheme.Nearby);
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            EndCard();

            bool any = false;
            // Unlike the chip count, this loop does not skip peers outside the roster; only the
            // loopback peer is left out.
            foreach (Peer peer in _peers.Values)
            {
                if (peer.IsLoopback) continue;
                any = true;
                // Mute state is read once per peer, so the chip and the button label agree within
                // the pass even after a click.
                bool muted = IsMuted(peer);

                BeginCard();
                GUILayout.BeginHorizontal();
                AvatarInitial(peer);
                GUILayout.Space(theme.S(10f));

                GUILayout.BeginVertical();
                GUILayout.Label(ShortName(peer, 28), theme.BodyBold);
                GUILayout.BeginHorizontal();
                // Peers without the mod get a dim chip. Modded peers show their channel, green
                // when it matches yours and accent-coloured otherwise.
                if (!peer.HasMod)
                {
                    Chip("NO MOD", UiTheme.TextDim);
                }
                else if (peer.Channel == _settings.radioChannel)
                {
                    Chip("VOICE · " + Escape(ChannelLabel(peer.Channel)).ToUpperInvariant(), UiTheme.Nearby);
                }
                else
                {
                    Chip("VOICE · " + Escape(ChannelLabel(peer.Channel)).ToUpperInvariant(), UiTheme.Accent);
                }
                // Audio within the last 0.35 s counts as current. Example: radio audio 0.2 s ago
                // shows "ON THE RADIO", and radio wins over nearby talking when both are recent.
                if (peer.RadioOpen || now - peer.LastRadioAudio < 0.35f) Chip("ON THE RADIO", UiTheme.Accent);
                else if (now - peer.LastProximityAudio < 0.35f) Chip("TALKING", UiTheme.Nearby);
                if (muted) Chip("MUTED", UiTheme.Danger);
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
                GUILayout.EndVertical();

                GUILayout.FlexibleSpace();
                GUILayout.BeginVertical(GUILayout.Width(theme.S(112f)));
                GUILayout.Space(theme.S(4f));
                if (GUILayout.Button(new GUIContent(muted ? "  Unmute" : "  Mute",
                        muted ? theme.IconMuted : theme.IconSpeaker),
                    theme.Button, GUILayout.Width(theme.S(112f)), GUILayout.Height(theme.S(34f))))
                {
                    // Mutes are stored as the peer's id in string form, and each click removes or
                    // adds that id depending on the state read earlier.
                    string id = peer.Id.ToString();
                    if (muted) _settings.mutedPlayers.Remove(id);
                    else _settings.mutedPlayers.Add(id);
                    MarkDirty();
                }
                GUILayout.EndVertical();
                GUILayout.EndHorizontal();

                // A volume slider is offered only for peers that have the mod.
                if (peer.HasMod)
                {
                    GUILayout.Space(theme.S(4f));
                    float peerVolume = PlayerVolume(peer);
                    float slider = SliderRow("Volume", peerVolume, 0f, 2f, Percent(peerVolume));
                    // A small tolerance keeps SetPlayerVolume from being called on passes where
                    // the slider was not moved.
                    if (Math.Abs(slider - peerVolume) > 0.0001f) SetPlayerVolume(peer, slider);
                }
                EndCard();
            }

            // A placeholder card appears when no peer other than the loopback exists; its text
            // depends on whether a world is loaded.
            if (!any)
            {
                BeginCard();
                GUILayout.Label(_world ? "No one else is in this game yet." : "Load a game to see who's here.", theme.Dim);
                EndCard();
            }

            GUILayout.Label("Players without this mod can't hear you, and you can't hear them. Everyone who wants voice needs it installed with Allow Unsafe DLL Mods on.", theme.Small);
        }

        private void DisplayTab()
        {
            UiTheme theme = _theme;

            Section("On screen");
            BeginCard();
            bool overlay = SwitchRow("Who's talking list", "Displays who is talking.", _settings.showOverlay);
            if (overlay != _settings.showOverlay) { _settings.showOverlay = overlay; MarkDirty(); }
            BeginRow("List side");
            // The stored corner value is the index into Sides, saved as soon as it changes.
            int corner = GUILayout.Toolbar(_settings.overlayCorner, Sides, theme.Segment, GUILayout.Width(theme.S(200f)));
            EndRow();
            if (corner != _settings.overlayCorner) { _settings.overlayCorner = corner; MarkDirty(); }
            bool tags = SwitchRow("Name tags over heads", "A tag above whoever is talking nearby. If they're behind you, an arrow at the edge of the screen shows which way.", _settings.showOverheadTags);
            if (tags != _settings.showOverheadTags) { _settings.showOverheadTags = tags; MarkDirty(); }
            bool radioTags = SwitchRow("Radio tags over heads", "Also when someone on your channel keys the radio and you can see them.",
                _settings.showRadioTags);
            if (radioTags != _settings.showRadioTags) { _settings.showRadioTags = radioTags; MarkDirty(); }
            EndCard();

            Section("Handheld radio");
            BeginCard();
            bool panel = SwitchRow("Handheld radio on screen",
                "A small radio for changing channel quickly: previous and next, keys 1 to 9, or its knob. " +
                "Its display shows the channel's name and who's talking. Drag it where you like.",
                _settings.showRadioPanel);
            if (panel != _settings.showRadioPanel) { _settings.showRadioPanel = panel; MarkDirty(); }
            // The panel's show or hide key has its own conflict list, like the keys on the Talk
            // tab.
            KeyRow("Show or hide it", "panel", _settings.radioPanelKey, _panelConflicts);
            bool panelKeys = SwitchRow("Keys 1 to 9", "Off: just the display and the arrows.", _settings.radioPanelKeypad);
            if (panelKeys != _settings.radioPanelKeypad) { _settings.radioPanelKeypad = panelKeys; MarkDirty(); }
            bool panelWheel = SwitchRow("Mouse wheel changes channel", "With the mouse over the radio. Off to start with: it's easy to change channel by accident while zooming.",
                _settings.radioPanelWheel);
            if (panelWheel != _settings.radioPanelWheel) { _settings.radioPanelWheel = panelWheel; MarkDirty(); }
            EndCard();

            Section("Size");
            BeginCard();
            BeginRow("UI size");
            // Each chevron changes the scale by 0.1 through StepUiScale after the pass, since the
            // new scale changes sizes this pass has already measured.
            if (GUILayout.Button(new GUIContent(theme.ChevronLeft), theme.IconButton,
                GUILayout.Width(theme.S(40f)), GUILayout.Height(theme.S(32f))))
                Defer(() => { StepUiScale(-0.1f); });
            GUILayout.Label(Percent(_settings.uiScale), theme.CenterBold,
                GUILayout.Width(theme.S(64f)), GUILayout.Height(theme.S(32f)));
            if (GUILayout.Button(new GUIContent(theme.ChevronRight), theme.IconButton,
                GUILayout.Width(theme.S(40f)), GUILayout.Height(theme.S(32f))))
                Defer(() => { StepUiScale(0.1f); });
            EndRow();
            EndCard();

            Section("Updates");
            BeginCard();
            bool test = SwitchRow("Test versions",
                "Get new versions early and help try them out. They can have bugs.",
                _settings.testUpdates);
            // The flag is changed by SetTestUpdates after the pass rather than stored directly
            // like the other switches here.
            if (test != _settings.testUpdates) Defer(() => SetTestUpdates(test));

            Color dot;
            // UpdateStatusText returns the status line and sets the colour of the dot drawn before
            // it.
            string status = UpdateStatusText(out dot);
            GUILayout.BeginHorizontal();
            GUI.color = dot;
            GUILayout.Label("●", theme.BodyBold, GUILayout.Width(theme.S(16f)));
            GUI.color = Color.white;
            GUILayout.Label(Escape(status), theme.Small);
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            // The test-channel note shows only with test updates on, a non-empty note and no check
            // running.
            if (_settings.testUpdates && _updTestNote.Length > 0 && _updState != Updater.Status.Checking)
                GUILayout.Label(Escape(_updTestNote), theme.Small);

            GUILayout.Space(theme.S(4f));
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            // While UpdateBusy is true both the install and check buttons are disabled, and the
            // check button reads "Checking…".
            bool busy = UpdateBusy;
            GUI.enabled = !busy;
            // When an update is available, the install button takes the place of the check button.
            if (_updState == Updater.Status.Available)
            {
                if (GUILayout.Button("Install " + Escape(_updLatest), theme.Primary,
                        GUILayout.Width(theme.S(160f)), GUILayout.Height(theme.S(30f))))
                    Defer(InstallUpdateNow);
            }
            else if (GUILayout.Button(busy ? "Checking…" : "Check now", theme.Button,
                         GUILayout.Width(theme.S(140f)), GUILayout.Height(theme.S(30f))))
            {
                Defer(CheckForUpdatesNow);
            }
            GUI.enabled = true;

            // The website button appears only after an update attempt has failed.
            if (_updState == Updater.Status.Failed &&
                GUILayout.Button("Open website", theme.Button, GUILayout.Width(theme.S(140f)), GUILayout.Height(theme.S(30f))))
            {
                Application.OpenURL(HubWebsite);
            }
            GUILayout.EndHorizontal();
            EndCard();
        }

        private void StepUiScale(float delta)
        {
            // The sum is rounded to tenths before clamping, which removes float drift and keeps
            // steps on 0.1 marks. Example: 0.8 − 0.1 = 0.7 is clamped to 0.75, and 2.0 + 0.1 is
            // clamped to 2.
            _settings.uiScale = Mathf.Clamp(Mathf.Round((_settings.uiScale + delta) * 10f) / 10f, 0.75f, 2f);
            MarkDirty();
        }

        private void BridgeTab()
        {
            UiTheme theme = _theme;

            Section("Discord bot");
            BeginCard();
            // The switch is drawn disabled and always shows off; its return value is ignored, so
            // clicks have no effect.
            GUI.enabled = false;
            SwitchRow("Connect to the Discord bot", "Plays your current radio channel in a Discord voice channel, like a scanner.", false);
            GUI.enabled = true;
            StatusRow("BEING REWORKED", UiTheme.Danger, "Disabled for now due to issues.");
            EndCard();

            Section("RailWeb");
            BeginCard();
            // After RailWeb has ended, a status row and its status text replace the switch.
            if (Briritor.LiveMap.LiveMapHost.RailWebEnded)
            {
                // Once RailWeb has closed, show its status instead of a switch that looks like it still works.
                StatusRow("CLOSED", UiTheme.TextDim, "RailWeb");
                // Only the message is used here, so the live flag is discarded.
                GUILayout.Label(Escape(Briritor.LiveMap.LiveMapHost.StatusText(out _)), theme.Small);
            }
            else
            {
                bool railWeb = SwitchRow("Connect to RailWeb",
                    "Shares your railroad on the old live map at bravato.com while you host, until it closes on " +
                    "December 1: from then on, use your community's live map on RailroaderHub (below). " +
                    "The in-game map (F8) works either way.",
                    _settings.railWeb);
                // SetRailWeb runs after the pass, so the status rows below still reflect the old
                // setting during the click pass.
                if (railWeb != _settings.railWeb) Defer(() => SetRailWeb(railWeb));
                if (!_settings.railWeb)
                {
                    StatusRow("OFF", UiTheme.TextDim, "The in-game map is on: press F8 in a game.");
                }
                else
                {
                    bool live;
                    // When sharing is on, the live flag picks between a green "SHARING" and an
                    // accent "ON", and the status message is shown beneath.
                    string message = Briritor.LiveMap.LiveMapHost.StatusText(out live);
                    StatusRow(live ? "SHARING" : "ON", live ? UiTheme.Nearby : UiTheme.Accent, null);
                    GUILayout.Label(Escape(message), theme.Small);
                }
            }
            EndCard();

            // The RailroaderHub connection and map cards are drawn after the RailWeb card.
            HubCard();
            HubMapsCard();
        }
    }
}
