/*
 * Draws the settings window's IMGUI cards and rows and keeps the updater's state in step for them.
 * HubCard and HubMapsCard read the shared hub link and live-map objects each frame and show their
 * state. Any button or switch that changes that state hands its action to Defer instead of calling
 * it during the draw. The row builders below them (status chips, switches, sliders, level meters,
 * key, mic and channel rows) are shared by both cards and other panels, and each Begin call is
 * paired with its End call. InitUpdates must create the Updater before UpdateUpdates, polled with
 * the current time, does anything; it copies the updater's status into fields the window reads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

namespace VoiceRadio
{
    public sealed partial class VoiceRadioBehaviour : MonoBehaviour
    {
        // -------------------------------------------------------------- the hub HOME card --

        /// <summary>The RailroaderHub sign-in card.</summary>
        private void HubCard()
        {
            UiTheme t = _theme;
            VoiceRadio.Hub.HubLink link = VoiceRadio.Hub.HubLink.Shared;
            Section("RailroaderHub");
            BeginCard();
            // With no shared link the card shows a fixed message and still calls EndCard before
            // returning, so the vertical group opened by BeginCard stays balanced.
            if (link == null)
            {
                GUILayout.Label("Couldn't start. Player.log says why.", t.Small);
                EndCard();
                return;
            }
            // Only Showing and Connected have their own branches; every other state, Asking
            // included, falls to the default branch.
            switch (link.Now)
            {
                case VoiceRadio.Hub.HubLink.State.Showing:
                    GUILayout.Label("On railroaderhub.com/link, signed in, type this code:", t.Small);
                    GUILayout.Label(Escape(link.Code), t.Big);
                    // Rounds up, so 61 seconds left gives 2 minutes and 30 seconds gives 1. Any
                    // value of 1 or less, zero included, reads "a minute".
                    int minutes = Mathf.CeilToInt(link.CodeSecondsLeft / 60f);
                    GUILayout.Label(Escape("Waiting for you to type it. It works for " +
                        (minutes <= 1 ? "a minute" : minutes + " minutes") + " more."), t.Small);
                    GUILayout.Space(t.S(4f));
                    GUILayout.BeginHorizontal();
                    GUILayout.FlexibleSpace();
                    if (GUILayout.Button("Open the page", t.Primary,
                            GUILayout.Width(t.S(150f)), GUILayout.Height(t.S(30f))))
                    {
                        // Each action is passed to Defer rather than run inside the button check.
                        Defer(link.OpenPage);
                    }
                    if (GUILayout.Button("Cancel", t.Button,
                            GUILayout.Width(t.S(110f)), GUILayout.Height(t.S(30f))))
                    {
                        Defer(link.Cancel);
                    }
                    GUILayout.EndHorizontal();
                    break;

                case VoiceRadio.Hub.HubLink.State.Connected:
                    // An empty name passes a null note, so StatusRow draws the chip alone.
                    this.StatusRow("CONNECTED", UiTheme.Nearby,
                        string.IsNullOrEmpty(link.Name) ? null : "as " + Escape(link.Name));
                    GUILayout.Label("Your miles, hours on duty, trains run and cars delivered " +
                        "go to your RailroaderHub profile every few minutes.", t.Small);
                    // HubNumbers turns the session tally into text such as "12.3 mi, 1 h 2 min on
                    // duty, 3 trains, 1 car".
                    GUILayout.Label(Escape("This session: " + HubNumbers(link.Session)), t.Small);
                    if (!string.IsNullOrEmpty(link.Problem))
                    {
                        GUILayout.Label(Escape(link.Problem), t.Warn);
                    }
                    GUILayout.Space(t.S(4f));
                    GUILayout.BeginHorizontal();
                    GUILayout.FlexibleSpace();
                    if (GUILayout.Button("Your profile", t.Button,
                            GUILayout.Width(t.S(130f)), GUILayout.Height(t.S(30f))))
                    {
                        Defer(link.OpenProfile);
                    }
                    if (GUILayout.Button("Disconnect", t.Button,
                            GUILayout.Width(t.S(130f)), GUILayout.Height(t.S(30f))))
                    {
                        Defer(link.Disconnect);
                    }
                    GUILayout.EndHorizontal();
                    break;

                default:
                    GUILayout.Label("Connect RailCom Pro to your RailroaderHub account, and your " +
                        "profile there shows your miles, hours on duty, trains run and cars " +
                        "delivered. Nothing else is sent.", t.Small);
                    if (!string.IsNullOrEmpty(link.Problem))
                    {
                        GUILayout.Label(Escape(link.Problem), t.Warn);
                    }
                    GUILayout.Space(t.S(4f));
                    GUILayout.BeginHorizontal();
                    GUILayout.FlexibleSpace();
                    // Asking shares the default branch. While it holds, the Connect button is
                    // disabled and relabelled, so repeated presses can't start a second request.
                    bool asking = link.Now == VoiceRadio.Hub.HubLink.State.Asking;
                    GUI.enabled = !asking;
                    if (GUILayout.Button(asking ? "Getting a code…" : "Connect", t.Primary,
                            GUILayout.Width(t.S(150f)), GUILayout.Height(t.S(30f))))
                    {
                        Defer(link.Connect);
                    }
                    // GUI.enabled is global IMGUI state and must be reset, or every control drawn
                    // after this one would stay disabled.
                    GUI.enabled = true;
                    GUILayout.EndHorizontal();
                    break;
            }
            EndCard();
        }

        // ----------------------------------------------- the RailroaderHub live maps card --

        /// <summary>One row per live map: paste a map's key from the website, and while you
        ///  host that save it is shared on the map.</summary>
        private void HubMapsCard()
        {
            UiTheme t = _theme;
            VoiceRadio.Hub.HubMaps maps = VoiceRadio.Hub.HubMaps.Shared;
            Section("RailroaderHub live maps");
            BeginCard();
            if (maps == null)
            {
                GUILayout.Label("Couldn't start. Player.log says why.", t.Small);
                EndCard();
                return;
            }
            GUILayout.Label("Share a save on your community's live map. On the community's page at " +
                "railroaderhub.com, Live maps gives each map a key: copy it, then press Paste key. " +
                "Only the save a key is for is shared, and only while you host it.", t.Small);
            string loaded = maps.LoadedSave;
            // A joined game takes precedence: the loaded save's name is shown only when this
            // player hosts.
            if (maps.Joined)
            {
                GUILayout.Label("You joined someone else's game: only the host's game shares.", t.Small);
            }
            else if (!string.IsNullOrEmpty(loaded))
            {
                GUILayout.Label(Escape("Save loaded: \"" + loaded + "\""), t.Small);
            }
            if (!string.IsNullOrEmpty(maps.ReadProblem))
            {
                GUILayout.Label(Escape(maps.ReadProblem), t.Warn);
            }
            // Each map gets its own block: a status chip, its description, switches for its
            // features and its buttons.
            foreach (VoiceRadio.Hub.HubMaps.Map map in maps.List.ToArray())
            {
                GUILayout.Space(t.S(8f));
                string tag;
                Color shade;
                // Maps the map's standing to a chip tag and color; any standing not listed shows
                // WAITING in the accent color.
                switch (map.Now)
                {
                    case VoiceRadio.Hub.HubMaps.Standing.Sharing: tag = "LIVE"; shade = UiTheme.Nearby; break;
                    case VoiceRadio.Hub.HubMaps.Standing.Refused: tag = "KEY REFUSED"; shade = UiTheme.Danger; break;
                    case VoiceRadio.Hub.HubMaps.Standing.Unreachable: tag = "OFFLINE"; shade = UiTheme.Danger; break;
                    case VoiceRadio.Hub.HubMaps.Standing.Checking: tag = "CHECKING"; shade = UiTheme.Accent; break;
                    default: tag = "WAITING"; shade = UiTheme.Accent; break;
                }
                string label = string.IsNullOrEmpty(map.Name) ? "A live map" : map.Name;
                if (!string.IsNullOrEmpty(map.Community)) label += ", " + map.Community;
                this.StatusRow(tag, shade, Escape(label));
                GUILayout.Label(Escape(maps.Words(map)), t.Small);
                // SwitchRow returns the toggle's value after this frame's input. The setter is
                // deferred only when that value differs from the map's current one, and the same
                // pattern repeats for each switch below.
                bool control = this.SwitchRow("Dispatchers set switches and signals",
                    Escape("From the map, while you host: crew whose role at " +
                    (string.IsNullOrEmpty(map.Community) ? "the community" : map.Community) +
                    " has Dispatch trains, with Throw switches or Set signals. " +
                    "Switches are set as at their stands (never with a car on one, nor one the CTC " +
                    "machine holds); signals are coded on the CTC machine, as at its panel. Everyone " +
                    "in the game sees who did what."), map.Control);
                if (control != map.Control)
                {
                    // The lambda captures this local, which is bound to the map of this iteration.
                    var changed = map;
                    Defer(() => maps.SetControl(changed, control));
                }
                bool orders = this.SwitchRow("Dispatchers send written orders",
                    Escape("From the map, while you host: crew whose role at " +
                    (string.IsNullOrEmpty(map.Community) ? "the community" : map.Community) +
                    " has Dispatch trains write an order to a train, or to every crew. It shows at the " +
                    "top of everyone's screen in the game (\"for your train\" for its crew), anyone can " +
                    "press Got it, and the map shows who did."), map.Orders);
                if (orders != map.Orders)
                {
                    var changed = map;
                    Defer(() => maps.SetOrders(changed, orders));
                }
                // The read-aloud switch appears only while written orders are on and Windows
                // speech is available.
                if (map.Orders && WindowsSpeech.Available)
                {
                    bool aloud = this.SwitchRow("Read orders on the radio",
                        Escape("A computer voice (Windows' own) reads each order as it comes, on " +
                        ChannelLabel(maps.ChannelOf(map)) + ", as Dispatcher (AI). It needs Voices from " +
                        "other mods on."), map.OrdersAloud);
                    if (aloud != map.OrdersAloud)
                    {
                        var changed = map;
                        Defer(() => maps.SetOrdersAloud(changed, aloud));
                    }
                }
                bool hears = this.SwitchRow("The map hears the radio",
                    Escape("Radio calls on the channel below go to the map while you host, with the " +
                    "radio's sound, for whoever " +
                    (string.IsNullOrEmpty(map.Community) ? "the community" : map.Community) +
                    " lets listen on RailroaderHub. Nearby voice never does. Everyone in your game is told, " +
                    "and F9 shows it at the top while it's on."), map.Radio);
                if (hears != map.Radio)
                {
                    var changed = map;
                    Defer(() => maps.SetRadio(changed, hears));
                }
                // The channel picker and the talk switch are shown only while the map hears the
                // radio.
                if (map.Radio)
                {
                    // The channel is read once, so both chevrons step from the same value and one
                    // press moves one step.
                    int caught = maps.ChannelOf(map);
                    this.BeginRow("The map hears");
                    if (GUILayout.Button(new GUIContent(t.ChevronLeft), t.IconButton,
                            GUILayout.Width(t.S(34f)), GUILayout.Height(t.S(32f))))
                    {
                        var changed = map;
                        Defer(() => maps.SetChannel(changed, RadioPanelLayout.Step(caught, -1)));
                    }
                    GUILayout.Label(Escape(ChannelLabel(caught)), t.CenterBold,
                        GUILayout.Width(t.S(150f)), GUILayout.Height(t.S(32f)));
                    if (GUILayout.Button(new GUIContent(t.ChevronRight), t.IconButton,
                            GUILayout.Width(t.S(34f)), GUILayout.Height(t.S(32f))))
                    {
                        var changed = map;
                        Defer(() => maps.SetChannel(changed, RadioPanelLayout.Step(caught, 1)));
                    }
                    this.EndRow();
                    GUILayout.Label("Whichever channel you're on yourself: your game hears this one for " +
                        "the map without playing it, so switching to Yard doesn't take the map off Road.",
                        t.Small);
                    bool talks = this.SwitchRow("Dispatchers can talk on it",
                        Escape("Crew whose role at " + (string.IsNullOrEmpty(map.Community) ? "the community" : map.Community) +
                        " has Dispatch trains and Talk on the radio hold Talk on the map to talk on " + ChannelLabel(caught) +
                        ", one at a time, with \"(web)\" by their name. Everyone on it hears them with the radio's " +
                        "sound, unless they turn off F9 > Radio > Voices from the website. Everyone in your game is told."),
                        map.Talk);
                    if (talks != map.Talk)
                    {
                        var changed = map;
                        Defer(() => maps.SetTalk(changed, talks));
                    }
                }
                GUILayout.BeginHorizontal();
                GUILayout.FlexibleSpace();
                // Open the map is greyed out while the map has no page; GUI.enabled is restored
                // right after the button.
                GUI.enabled = !string.IsNullOrEmpty(map.Page);
                if (GUILayout.Button("Open the map", t.Button,
                        GUILayout.Width(t.S(130f)), GUILayout.Height(t.S(28f))))
                {
                    var open = map;
                    Defer(() => maps.OpenPage(open));
                }
                GUI.enabled = true;
                if (GUILayout.Button("Remove", t.Button,
                        GUILayout.Width(t.S(110f)), GUILayout.Height(t.S(28f))))
                {
                    var gone = map;
                    Defer(() => maps.Remove(gone));
                }
                GUILayout.EndHorizontal();
            }
            // The card-wide problem is shown below all the maps, apart from ReadProblem shown
            // above them.
            if (!string.IsNullOrEmpty(maps.Problem))
            {
                GUILayout.Label(Escape(maps.Problem), t.Warn);
            }
            GUILayout.Space(t.S(4f));
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Paste key", t.Primary,
                    GUILayout.Width(t.S(150f)), GUILayout.Height(t.S(30f))))
            {
                // Adding a map happens only through PasteKey; this card has no text field for a
                // key.
                Defer(maps.PasteKey);
            }
            GUILayout.EndHorizontal();
            EndCard();
        }

        private static string HubNumbers(VoiceRadio.Hub.CareerTally s)
        {
            // Converts meters with the shared CareerBatch.MetersPerMile constant.
            double miles = s.Meters / VoiceRadio.Hub.CareerBatch.MetersPerMile;
            // Truncates to whole minutes. 3725 seconds gives 62 minutes, shown as "1 h 2 min on
            // duty"; 59 minutes stays "59 min on duty".
            int minutes = (int)(s.DutySeconds / 60.0);
            string duty = minutes < 60 ? minutes + " min on duty" : (minutes / 60) + " h " + (minutes % 60) + " min on duty";
            // Invariant culture keeps the decimal point a '.' under any locale, giving one decimal
            // place such as "12.3 mi". Exactly 1 train or car uses the singular word.
            return miles.ToString("0.0", CultureInfo.InvariantCulture) + " mi, " + duty + ", " +
                   s.Trains + (s.Trains == 1 ? " train, " : " trains, ") +
                   s.Cars + (s.Cars == 1 ? " car" : " cars");
        }

        // --------------------------------------- status card building blocks --

        private void StatusRow(string tag, Color color, string note)
        {
            UiTheme t = _theme;
            GUILayout.Space(t.S(2f));
            GUILayout.BeginHorizontal();
            this.Chip(tag, color);
            if (note != null)
            {
                // The note's height is set to the chip's fixed height so the two sit on one line.
                GUILayout.Label(note, t.SmallMid, GUILayout.Height(t.Chip.fixedHeight));
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
        }

        private void Section(string text)
        {
            // Section headings are always upper-cased with the invariant culture, whatever case
            // the caller passes.
            GUILayout.Label(text.ToUpperInvariant(), _theme.Section);
        }

        private void BeginCard()
        {
            // Opens a vertical group in the card style; every BeginCard needs a matching EndCard
            // in the same frame.
            GUILayout.BeginVertical(_theme.Card);
        }
        private void EndCard()
        {
            GUILayout.EndVertical();
        }

        private void BeginRow(string label)
        {
            UiTheme t = _theme;
            // Opens a horizontal group with a fixed-width label; the caller adds its controls and
            // must close with EndRow.
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, t.RowLabel, GUILayout.Width(t.S(150f)), GUILayout.Height(t.S(34f)));
        }
        private void EndRow()
        {
            // The flexible space pushes the row's controls to the left before the group closes.
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
        }

        private void KeyRow(string label, string id, string binding, List<string> conflicts)
        {
            UiTheme t = _theme;
            this.BeginRow(label);
            // _rebinding holds the id of the one key row waiting for a key press, or null when
            // none is waiting.
            bool listening = _rebinding == id;
            string text = listening ? "Press a key…" : PttBinding.Display(binding);
            GUIStyle keycap = listening ? t.KeycapListening : t.Keycap;
            // The keycap is at least 132 scaled units wide and grows when the binding's text needs
            // more room, plus 8 for padding.
            float width = Mathf.Max(t.S(132f), keycap.CalcSize(Content(text)).x + t.S(8f));
            if (GUILayout.Button(text, keycap, GUILayout.Width(width), GUILayout.Height(t.S(34f))))
            {
                // Pressing the listening row cancels it. Pressing any other row makes that row the
                // one listening, replacing any row that was.
                _rebinding = listening ? null : id;
            }
            if (listening)
            {
                GUILayout.Space(t.S(8f));
                GUILayout.Label("Esc cancels · mouse 4/5 work too", t.SmallMid,
                    GUILayout.Height(t.S(34f)));
            }
            this.EndRow();
            // Lists every game action already on the same key, joined as quoted names, so the
            // player can pick another key.
            if (conflicts != null && conflicts.Count > 0)
            {
                GUILayout.Label("Also the game's \"" + string.Join("\", \"", conflicts.ToArray()) +
                    "\" key. Pick another, or change it in the game's controls.", t.Warn);
            }
        }

        private bool SwitchRow(string label, string hint, bool value)
        {
            UiTheme t = _theme;
            GUILayout.BeginHorizontal();
            GUILayout.BeginVertical();
            GUILayout.Label(label, t.Body);
            if (hint != null)
            {
                GUILayout.Label(hint, t.Small);
            }
            GUILayout.EndVertical();
            GUILayout.Space(t.S(14f));
            GUILayout.BeginVertical(GUILayout.Width(t.Switch.fixedWidth));
            GUILayout.Space(t.S(3f));
            // Returns the toggle's new value without marking settings dirty; callers compare it
            // with their stored value and act.
            bool v = GUILayout.Toggle(value, GUIContent.none, t.Switch);
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
            GUILayout.Space(t.S(4f));
            return v;
        }

        private float SliderRow(string label, float value, float min, float max, string valueText)
        {
            UiTheme t = _theme;
            float rowHeight = t.S(34f);
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, t.RowLabel, GUILayout.Width(t.S(150f)), GUILayout.Height(rowHeight));
            Rect rect = GUILayoutUtility.GetRect(t.S(120f), rowHeight,
                GUILayout.ExpandWidth(true), GUILayout.Height(rowHeight));
            // Our own track and accent fill, then a bare slider so only the themed thumb draws.
            float knob = t.Thumb.fixedHeight;
            // The track is as tall as the thumb and centred vertically in the row.
            Rect track = new Rect(rect.x, rect.y + (rowHeight - knob) * 0.5f, rect.width, knob);
            // The bar and fill are painted only on Repaint, while the slider below still gets
            // every event so it can handle input.
            if (Event.current.type == EventType.Repaint)
            {
                float inset = t.Thumb.fixedWidth * 0.5f;
                Rect bar = new Rect(track.x + inset, track.center.y - t.S(2f), track.width - inset * 2f, t.S(4f));
                // InverseLerp clamps to 0..1. With min 0, max 2 and value 0.5, the accent fill
                // covers a quarter of the bar.
                float fraction = Mathf.InverseLerp(min, max, value);
                GUI.color = UiTheme.Track;
                GUI.DrawTexture(bar, t.White);
                GUI.color = UiTheme.Accent;
                GUI.DrawTexture(new Rect(bar.x, bar.y, bar.width * fraction, bar.height), t.White);
                GUI.color = Color.white;
            }
            // The bare slider style draws no track of its own, so only the themed thumb appears
            // over the painted bar.
            float result = GUI.HorizontalSlider(track, value, min, max, t.SliderBare, t.Thumb);
            GUILayout.Space(t.S(10f));
            GUILayout.Label(valueText, t.RowValue, GUILayout.Width(t.S(54f)), GUILayout.Height(rowHeight));
            GUILayout.EndHorizontal();
            // Settings are marked dirty only when the value moves by more than 0.0001, so an
            // untouched slider doesn't trigger a save.
            if (Math.Abs(result - value) > 0.0001f)
            {
                this.MarkDirty();
            }
            return result;
        }

        private void LevelRow(string label, float level, bool showThreshold)
        {
            UiTheme t = _theme;
            float rowHeight = t.S(30f);
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, t.RowLabel, GUILayout.Width(t.S(150f)), GUILayout.Height(rowHeight));
            Rect rect = GUILayoutUtility.GetRect(t.S(120f), rowHeight,
                GUILayout.ExpandWidth(true), GUILayout.Height(rowHeight));
            if (Event.current.type == EventType.Repaint)
            {
                Rect bar = new Rect(rect.x, rect.center.y - t.S(4f), rect.width, t.S(8f));
                GUI.color = UiTheme.Track;
                GUI.DrawTexture(bar, t.White);
                GUI.color = UiTheme.Nearby;
                // The level is scaled by 4 and clamped. A level of 0.1 fills 40% of the bar, and
                // 0.25 or more fills all of it.
                GUI.DrawTexture(new Rect(bar.x, bar.y, bar.width * Mathf.Clamp01(level * 4f), bar.height), t.White);
                if (showThreshold)
                {
                    GUI.color = Color.white;
                    // The threshold marker uses the same ×4 scale so it lines up with the fill. A
                    // threshold of 0.05 sits at 20% of the bar.
                    float edge = Mathf.Clamp01(_settings.openMicThreshold * 4f);
                    GUI.DrawTexture(new Rect(bar.x + bar.width * edge - t.S(1f), bar.y - t.S(3f), t.S(2f),
                        bar.height + t.S(6f)), t.White);
                }
                GUI.color = Color.white;
            }
            // The trailing space matches, in unscaled units, the 10-unit gap plus 54-unit value
            // label of SliderRow, so meters and sliders end at the same edge.
            GUILayout.Space(t.S(64f));
            GUILayout.EndHorizontal();
        }

        private void MicDeviceRow(float now)
        {
            UiTheme t = _theme;
            // The device list is read at most once every 2 seconds rather than every frame.
            if (now >= _nextMicDeviceRefresh)
            {
                _nextMicDeviceRefresh = now + 2f;
                // A null list or an exception leaves an empty array, so _micDevices is never null
                // after the first refresh.
                try { _micDevices = Microphone.devices ?? new string[0]; }
                catch { _micDevices = new string[0]; }
            }
            this.BeginRow("Device");
            // The chevrons appear only when there is more than one device to cycle through.
            bool multiple = _micDevices.Length > 1;
            if (multiple && GUILayout.Button(new GUIContent(t.ChevronLeft), t.IconButton,
                    GUILayout.Width(t.S(34f)), GUILayout.Height(t.S(32f))))
            {
                Defer(() => this.CycleMic(-1));
            }
            // While the game mic runs its actual device name is shown; otherwise the saved device,
            // or "Default" when that is empty.
            GUILayout.Label(Escape(_gameMic.Active ? _gameMic.DeviceName :
                string.IsNullOrEmpty(_settings.micDevice) ? "Default" : _settings.micDevice),
                t.RowLabel, GUILayout.Width(t.S(200f)), GUILayout.Height(t.S(34f)));
            if (multiple && GUILayout.Button(new GUIContent(t.ChevronRight), t.IconButton,
                    GUILayout.Width(t.S(34f)), GUILayout.Height(t.S(32f))))
            {
                Defer(() => this.CycleMic(1));
            }
            this.EndRow();
        }

        /// <summary>Channel stepper, in a big or a compact size.</summary>
        private void ChannelStepper(bool big)
        {
            UiTheme t = _theme;
            // The big size shows only the channel number; the compact size shows the full channel
            // label at a wider width.
            float height = big ? t.S(44f) : t.S(32f);
            if (GUILayout.Button(new GUIContent(t.ChevronLeft), t.IconButton,
                    GUILayout.Width(big ? t.S(40f) : t.S(34f)), GUILayout.Height(height)))
            {
                // Channel changes from this stepper pass "F9" as their source to SetChannel.
                Defer(() => this.ChangeChannel(-1, "F9"));
            }
            GUILayout.Label(big ? _settings.radioChannel.ToString() : Escape(ChannelLabel(_settings.radioChannel)),
                big ? t.Big : t.CenterBold, GUILayout.Width(big ? t.S(54f) : t.S(150f)), GUILayout.Height(height));
            if (GUILayout.Button(new GUIContent(t.ChevronRight), t.IconButton,
                    GUILayout.Width(big ? t.S(40f) : t.S(34f)), GUILayout.Height(height)))
            {
                Defer(() => this.ChangeChannel(1, "F9"));
            }
        }

        /// <summary>A 38px initial avatar in the peer's stable color.</summary>
        private void AvatarInitial(Peer p)
        {
            UiTheme t = _theme;
            float size = t.S(38f);
            // The rect is reserved on every event so the Layout and Repaint passes see the same
            // layout; drawing happens only on Repaint.
            Rect rect = GUILayoutUtility.GetRect(size, size, GUILayout.Width(size), GUILayout.Height(size));
            if (Event.current.type != EventType.Repaint)
            {
                return;
            }
            // The palette index comes from the peer's Id, so a peer keeps its color. Id 7 with 5
            // colors picks index 2.
            GUI.color = AvatarColors[(int)(p.Id % (ulong)AvatarColors.Length)];
            GUI.DrawTexture(rect, t.Dot);
            GUI.color = Color.white;
            string name = p.DisplayName;
            // An empty name shows "?" instead of a letter.
            string initial = name.Length > 0 ? char.ToUpperInvariant(name[0]).ToString() : "?";
            GUI.Label(rect, initial, t.Initial);
        }

        /// <summary>A small tinted pill.</summary>
        private void Chip(string text, Color color)
        {
            UiTheme t = _theme;
            Color saved = GUI.backgroundColor;
            // The pill background uses the chip color at 18% alpha.
            GUI.backgroundColor = new Color(color.r, color.g, color.b, 0.18f);
            // The shared Chip style's text color is overwritten on every call, so each chip sets
            // its own color just before it is drawn.
            t.Chip.normal.textColor = t.Chip.hover.textColor = t.Chip.active.textColor =
                t.Chip.focused.textColor = color;
            GUILayout.Label(text, t.Chip);
            // The previous background color is restored so later controls aren't tinted.
            GUI.backgroundColor = saved;
        }

        // ----------------------------------------------------------- helpers --

        private void CycleMic(int direction)
        {
            // With no devices known there is nothing to step to and the setting stays as it is.
            if (_micDevices.Length == 0)
            {
                return;
            }
            int i = Array.IndexOf(_micDevices, _settings.micDevice);
            // A saved device that isn't in the list counts as index 0, so the first step lands on
            // index 1 or on the last device.
            if (i < 0)
            {
                i = 0;
            }
            // Adding the length keeps the index non-negative, because C#'s % keeps the sign. From
            // index 0 of 3 devices, direction -1 gives (0 - 1 + 3) % 3 = 2.
            i = (i + direction + _micDevices.Length) % _micDevices.Length;
            _settings.micDevice = _micDevices[i];
            this.MarkDirty();
            // Restart the running feed on the new device.
            if (_world && _settings.micSource == 1)
            {
                // Any transmission in progress (_txMode not -1) is ended before the mic restarts.
                if (_txMode != -1)
                {
                    this.EndTransmission(Time.unscaledTime);
                }
                StartGameMic();
            }
        }

        private void ChangeChannel(int delta, string how)
        {
            // Steps from the saved channel with RadioPanelLayout.Step, the same helper the hub
            // card's stepper uses.
            this.SetChannel(RadioPanelLayout.Step(_settings.radioChannel, delta), how);
        }

        private int CountPeersWithMod()
        {
            int count = 0;
            foreach (Peer p in _peers.Values)
            {
                // Counts peers in the roster that have the mod, leaving out the loopback peer.
                if (!p.IsLoopback && p.InRoster && p.HasMod)
                {
                    count++;
                }
            }
            return count;
        }

        private static string Percent(float v)
        {
            // Rounds to the nearest whole percent: 0.456 gives "46%".
            return Mathf.RoundToInt(v * 100f) + "%";
        }

        private static string Escape(string s)
        {
            // Angle brackets become look-alike characters, so text from names or servers is never
            // read as rich-text tags. Null or empty gives "".
            return string.IsNullOrEmpty(s) ? "" : s.Replace("<", "‹").Replace(">", "›");
        }

        private static string ShortName(Peer p, int max)
        {
            // A null name is treated as empty, and surrounding spaces are trimmed before the
            // length check.
            string name = (p.DisplayName ?? "").Trim();
            if (name.Length > max)
            {
                // Keeps max - 1 characters and adds an ellipsis, so the result is at most max
                // long. With max 10, "Engineer Bob" becomes "Engineer…". max must be at least 1
                // for any non-empty name.
                name = name.Substring(0, max - 1).TrimEnd() + "…";
            }
            return Escape(name);
        }

        // ------------------------------------------------------------ updates --

        private void InitUpdates()
        {
            _runningTest = _settings.testInstalled;
            // RAILCOM_UPDATE_SITE points the updater at another folder, as RAILCOM_HUB_SITE does
            // the hub; without it the fixed folders stay.
            string site = Environment.GetEnvironmentVariable("RAILCOM_UPDATE_SITE");
            // An override replaces both fixed base lists with one folder. "x" and "x/" both become
            // "x/", and test builds use "x/test/".
            string[] bases = string.IsNullOrEmpty(site) ? UpdateBases : new[] { site.TrimEnd('/') + "/" };
            string[] tests = string.IsNullOrEmpty(site) ? TestUpdateBases : new[] { site.TrimEnd('/') + "/test/" };
            // The updater is given the installed flavor from settings; UpdateUpdates later brings
            // that flag in line with the updater.
            _updater = new Updater(bases, tests, _modDir, VoiceRadioMod.Version,
                _settings.testInstalled, UpdateKey.Public) { Log = Log.Info };
            // The first check is scheduled 8 seconds after startup rather than run at once.
            _updateCheckAt = Time.unscaledTime + 8f;
        }

        private void UpdateUpdates(float now)
        {
            if (_updater == null)
            {
                return;
            }
            // A deferred check.
            if (_updateCheckAt > 0f && now >= _updateCheckAt && !_updater.Busy)
            {
                _updateCheckAt = 0f;
                // The first argument is the negation of _updateCheckOnly, which is all that
                // differs between CheckForUpdatesNow and InstallUpdateNow.
                _updater.Check(!_updateCheckOnly, _settings.testUpdates);
                // The flag is cleared, so a later scheduled check passes true unless
                // CheckForUpdatesNow is called again.
                _updateCheckOnly = false;
            }
            Updater.Status state = _updater.State;
            // Comparing with the previous frame's state starts the 12-second toast only on the
            // frame the state first becomes Installed.
            if (state == Updater.Status.Installed && _updState != Updater.Status.Installed)
            {
                _updateToastUntil = now + 12f;
                // Keep the remembered flavor honest if a test build promoted itself.
                if (_settings.testInstalled != _updater.InstalledIsTest)
                {
                    _settings.testInstalled = _updater.InstalledIsTest;
                    this.MarkDirty();
                }
            }
            // The updater's values are copied into fields each frame, with null strings turned
            // into "", so the window reads plain fields.
            _updState = state;
            _updLatest = _updater.Latest ?? "";
            _updLatestTest = _updater.LatestIsTest;
            _updInstalled = _updater.Installed ?? "";
            _updInstalledTest = _updater.InstalledIsTest;
            _updError = _updater.Error ?? "";
            _updTestNote = _updater.TestNote ?? "";
        }

        private void CheckForUpdatesNow()
        {
            // Scheduling for the current time makes the next UpdateUpdates run the check, once the
            // updater isn't busy.
            _updateCheckAt = Time.unscaledTime;
            _updateCheckOnly = true;
        }

        private void InstallUpdateNow()
        {
            // Same scheduling as CheckForUpdatesNow, but the check-only flag is cleared, so the
            // flag passed to Check is true.
            _updateCheckAt = Time.unscaledTime;
            _updateCheckOnly = false;
        }

        /// <summary>Turns RailWeb on or off and remembers the choice.</summary>
        private void SetRailWeb(bool on)
        {
            // The choice is saved before the switch is tried, so it is remembered even if SetOn
            // throws. A failure is only logged.
            _settings.railWeb = on;
            this.MarkDirty();
            try { Briritor.LiveMap.LiveMapHost.SetOn(on); }
            catch (Exception e) { Log.Error("Couldn't turn RailWeb " + (on ? "on" : "off"), e); }
        }
    }
}
