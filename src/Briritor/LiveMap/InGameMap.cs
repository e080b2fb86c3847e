/*
 * Shows the live railroad map as a movable, resizable IMGUI window that a configurable key
 * toggles. Update polls that key and advances `_feed` while the window is open. LateUpdate renders
 * the map into `_renderer`'s target from three baked mesh layers: background, still content and
 * moving content. OnGUI then draws that texture inside the window, with the header, search box,
 * drawers, trains panel and tooltip on top, and routes mouse input. Every stage shares `_view`,
 * `_goal`, `_follow`, `_pinned` and `_hover`. `_mapLocal` is set during window layout and only
 * read by the next LateUpdate, so nothing is rendered until the window has been laid out once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using VoiceRadio;
using Object = UnityEngine.Object;

namespace Briritor.LiveMap
{
    /// <summary>
    /// A component whose Unity callbacks (Awake, Update, LateUpdate, OnGUI, OnDestroy) do all the
    /// work. It owns every helper created in Awake and releases them in OnDestroy.
    /// </summary>
    internal sealed class InGameMap : MonoBehaviour
    {
        /// <summary>
        /// Passed unchanged to GUI.Window, BringWindowToFront and FocusWindow. IMGUI identifies a
        /// window by this id from frame to frame, so it must stay constant.
        /// </summary>
        private const int WindowId = 0x534D4150; // "SMAP"
        /// <summary>
        /// Given to the search text field through SetNextControlName, then compared with
        /// GetNameOfFocusedControl to tell whether that field holds keyboard focus.
        /// </summary>
        private const string SearchControl = "BriritorMapSearch";
        /// <summary>
        /// These sizes are in unscaled units and are multiplied by `_skin.S` before use.
        /// HeaderHeight also serves as the row height of the search results popup.
        /// </summary>
        private const float HeaderHeight = 58f;
        private const float PanelWidth = 336f;
        private const float MinWidth = 640f;
        private const float MinHeight = 420f;
        /// <summary>
        /// The smallest zoom used when jumping to a train; SetFollow never zooms out to reach it.
        /// </summary>
        private const float FollowScale = 1.5f;

        /// <summary>
        /// The live camera. X and Z are the world point at the map centre. Scale is unscaled map
        /// pixels per world unit, as ZoomAt and PanBy show by dividing pixel offsets by it. W and H
        /// are the map area in unscaled units and are reset on every render.
        /// </summary>
        private readonly MapView _view = new MapView();
        private MapFeed _feed;
        private MapPainter _painter;
        private MapFonts _fonts;
        private MapRenderer _renderer;
        private MapSkin _skin;
        private GUISkin _guiSkin;
        private Texture2D _thumbFill;
        /// <summary>
        /// `_back` holds the background and is rebaked only when the map size changes. `_still` is
        /// rebaked only when `_stillDirty` is set. `_moving` is rebaked every frame.
        /// </summary>
        private MapBaked _back;
        private MapBaked _still;
        private MapBaked _moving;
        private MapPrefs _prefs;
        private ClickBlocker _blocker;

        /// <summary>
        /// `_open` gates the per-frame work in Update, LateUpdate and OnGUI.
        /// </summary>
        private bool _open;
        /// <summary>
        /// `_fitted` turns true once the first fit to track bounds has run. `_wantFit` asks Render
        /// for another fit; Render clears both flags together once the track bounds exist.
        /// </summary>
        private bool _fitted;
        private bool _wantFit;
        /// <summary>
        /// Screen-pixel rectangle of the window. `_uiScale` is the scale it was last laid out at,
        /// which lets SavePrefs and OnGUI turn it into scale-free units and back.
        /// </summary>
        private Rect _window;
        private float _uiScale = 1f;

        private Rect _mapLocal;              // window-local rect of the map area
        private Rect _panelLocal;            // window-local rect of the trains panel

        private readonly MapChromeState _chrome = new MapChromeState();
        /// <summary>
        /// `_hover` is re-picked under the mouse on every Repaint. `_pinned` is set by clicks and
        /// persists until cleared. DrawTip shows the pinned target in preference to the hovered
        /// one.
        /// </summary>
        private MapTarget _hover;
        private MapTarget _pinned;

        /// <summary>
        /// Zero means no train is followed. While it is non-zero, Animate eases `_view`'s centre
        /// toward that train every frame.
        /// </summary>
        private int _follow;                 // train id the view follows
        private MapView _goal;               // eased view target

        /// <summary>
        /// `_blurSearch` and `_focusSearch` are requests that wait for the next Layout event, the
        /// only event on which DrawSearch changes keyboard focus. `_active` is the highlighted
        /// result, or -1 when there are no results.
        /// </summary>
        private string _search = "";
        private List<SearchItem> _results = new List<SearchItem>();
        private int _active = -1;
        /// <summary>
        /// Updated on each Repaint in OnGUI. While it is true, the game is paused and the toggle
        /// key is ignored, so typing the key's letter doesn't close the map.
        /// </summary>
        private bool _searchFocused;
        private bool _blurSearch;
        private bool _focusSearch;

        private bool _layersOpen;
        private bool _websiteOpen;
        private bool _showKey;
        private bool _confirmNewKey;
        private bool _detectorsOpen;          // the detectors panel
        private bool _placing;                // click the map to put detectors, click one to take it away
        private bool _confirmClear;
        private string _detectorNote;
        private float _copiedUntil;
        private string _keyProblem;
        private Vector2 _panelScroll;
        private Vector2 _layersScroll;
        private Vector2 _resultsScroll;

        /// <summary>
        /// `_dragMoved` stays false until the pointer has moved more than four scaled pixels from
        /// `_dragStart`. Until then, releasing the button counts as a tap rather than a pan.
        /// </summary>
        private bool _dragging;
        private bool _dragMoved;
        private bool _resizing;
        private Vector2 _dragStart;
        private Vector2 _dragLast;
        /// <summary>
        /// A resize the grip asked for, as width and height in screen pixels. Zero means none is
        /// pending. OnGUI applies it before GUI.Window is drawn.
        /// </summary>
        private Vector2 _wantSize;

        /// <summary>
        /// Rectangles of the widgets drawn this event. The list is cleared at the start of each
        /// DrawWindow call, and MapInput and Hover consult it so clicks and hovering over a popup
        /// never reach the map.
        /// </summary>
        private readonly List<Rect> _blocking = new List<Rect>();
        private readonly Dictionary<string, Rect> _rowRects = new Dictionary<string, Rect>();
        /// <summary>
        /// Shared scratch content. Each use sets its text just before measuring or drawing with it.
        /// </summary>
        private readonly GUIContent _content = new GUIContent();

        /// <summary>
        /// The train rows are rebuilt at most once per frame, when `_rowsFrame` differs from
        /// Time.frameCount. The several OnGUI events of one frame therefore draw and hit-test the
        /// same list.
        /// </summary>
        private List<TrainRow> _rows = new List<TrainRow>();
        private int _rowsFrame = -1;

        private static readonly Dictionary<GUIStyle, GUIStyle> VerticalStyles = new Dictionary<GUIStyle, GUIStyle>();

        /// <summary>
        /// Returns a one-line, clipped, middle-left copy of the style. Copies are cached per source
        /// style in a static dictionary that is never emptied, so every caller passing the same
        /// style shares one copy.
        /// </summary>
        private static GUIStyle Vertical(GUIStyle style)
        {
            if (!VerticalStyles.TryGetValue(style, out GUIStyle styled))
            {
                styled = new GUIStyle(style) { wordWrap = false, clipping = TextClipping.Clip, alignment = TextAnchor.MiddleLeft };
                VerticalStyles[style] = styled;
            }

            return styled;
        }

        /// <summary>
        /// Each key must match a case in Shown and Flip. A key missing there reads as off and can't
        /// be toggled.
        /// </summary>
        private static readonly (string key, string label)[] Shows =
        {
            ("switches", "Switches"), ("signals", "Signals and blocks"), ("stations", "Stations and passengers"),
            ("industries", "Industries"), ("players", "Players"), ("waypoints", "Waypoint flags"),
            ("names", "Train and town names"), ("rivers", "Rivers"), ("restrictions", "Slow orders and speed signs"),
        };

        /// <summary>
        /// The keys are stored in `_prefs.layers.track`; the car pairs below are stored in
        /// `_prefs.layers.cars`. In both groups the row whose key equals the stored value shows as
        /// the selected radio button.
        /// </summary>
        private static readonly (string key, string label)[] TrackColors =
        {
            ("type", "Kind of track"), ("speed", "Speed zones"), ("grade", "Grade"),
        };

        private static readonly (string key, string label)[] CarColors =
        {
            ("dest", "Where they're going"), ("condition", "Condition"),
        };

        /// <summary>
        /// Set to the time of the last change to `_view.Scale`. Starting at -10 keeps the first
        /// frames from counting as the middle of a zoom.
        /// </summary>
        private float _zoomedAt = -10f;
        /// <summary>
        /// Starts true so the first render bakes the still layer.
        /// </summary>
        private bool _stillDirty = true;

        private Key _key = Key.F8;
        /// <summary>
        /// Time at which a deferred SavePrefs runs; -1 means none is pending. Setters use now + 1
        /// s, so a burst of changes produces a single write.
        /// </summary>
        private float _saveAt = -1f;

        /// <summary>
        /// The order matters: `_prefs` and `_feed` must exist before `_painter`, which takes
        /// `_feed.Model` and `_prefs.layers`. The painter's text measurement is routed through
        /// `_fonts`.
        /// </summary>
        private void Awake()
        {
            _prefs = MapPrefs.Load();
            _feed = new MapFeed();
            _fonts = new MapFonts();
            _renderer = new MapRenderer();
            _skin = new MapSkin();
            _painter = new MapPainter { Model = _feed.Model, Layers = _prefs.layers };
            _painter.Measure = (text, size, weight, display) => _fonts.Measure(text, size, weight, display);
            _back = new MapBaked();
            _still = new MapBaked();
            _moving = new MapBaked();
            _blocker = new ClickBlocker();
            ReadKey();
        }

        private bool _keyCtrl, _keyAlt, _keyShift;

        /// <summary>
        /// Parses a spec such as "ctrl+alt+M": the last '+'-separated part is the key, and the
        /// earlier parts set the modifier flags. Example: "Ctrl + Shift + 5" gives parts [Ctrl,
        /// Shift, 5], sets `_keyCtrl` and `_keyShift`, and turns "5" into "Digit5" so it names the
        /// digit key.
        /// </summary>
        private void ReadKey()
        {
            string spec = (Settings.Current.mapKey ?? "F8").Trim();
            _keyCtrl = _keyAlt = _keyShift = false;
            // Empty parts are dropped. An empty spec therefore leaves zero parts, the key name
            // defaults to F8, and Take(-1) yields no modifiers.
            var parts = spec.Split('+').Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
            string keyName = parts.Count > 0 ? parts[parts.Count - 1] : "F8";
            // Parts other than ctrl, control, alt and shift are silently ignored.
            foreach (string part in parts.Take(parts.Count - 1))
            {
                if (part.Equals("ctrl", StringComparison.OrdinalIgnoreCase) || part.Equals("control", StringComparison.OrdinalIgnoreCase)) _keyCtrl = true;
                else if (part.Equals("alt", StringComparison.OrdinalIgnoreCase)) _keyAlt = true;
                else if (part.Equals("shift", StringComparison.OrdinalIgnoreCase)) _keyShift = true;
            }
            if (keyName.Length == 1 && char.IsDigit(keyName[0])) keyName = "Digit" + keyName;
            // An unknown name or Key.None falls back to plain F8. The modifiers are cleared as
            // well, so a bad spec never leaves a half-parsed combination.
            if (!Enum.TryParse(keyName, true, out Key key) || key == Key.None)
            {
                LiveMapMod.Log?.Warning($"In-game map: \"mapKey\": \"{spec}\" in settings.json isn't a key I know; using F8");
                key = Key.F8;
                _keyCtrl = _keyAlt = _keyShift = false;
            }
            _key = key;
            LiveMapMod.Log?.Info($"In-game map: press {Settings.Current.mapKey ?? "F8"} to open it");
        }

        /// <summary>
        /// Ensures CheckKey runs once, on the first Update in which the game's input object exists.
        /// </summary>
        private bool _keyChecked;

        // Names the game's own actions that the chosen key already triggers, so the pick can be changed.
        private void CheckKey()
        {
            // Walks every action map except "UI" and gathers the names of actions bound to the
            // chosen key, each name listed once.
            try
            {
                var keyboard = Keyboard.current;
                var control = keyboard?[_key];
                var assets = GameInput.Shared?.inputActions;
                if (control == null || assets == null) return;
                var doing = new List<string>();
                foreach (var map in assets.actionMaps)
                {
                    if (map == null || string.Equals(map.name, "UI", StringComparison.OrdinalIgnoreCase)) continue;
                    foreach (var action in map.actions)
                    {
                        var bindings = action.bindings;
                        for (int i = 0; i < bindings.Count; i++)
                        {
                            var binding = bindings[i];
                            // For a composite binding, the loop scans the parts that follow it.
                            // The composite counts only if one part's path matches the key and no
                            // part is named modifier, since those composites need a second key
                            // held as well.
                            if (binding.isComposite)
                            {
                                bool modifier = false, button = false;
                                int j = i + 1;
                                for (; j < bindings.Count && bindings[j].isPartOfComposite; j++)
                                {
                                    if ((bindings[j].name ?? "").StartsWith("modifier", StringComparison.OrdinalIgnoreCase)) modifier = true;
                                    else if (!string.IsNullOrEmpty(bindings[j].effectivePath) && InputControlPath.Matches(bindings[j].effectivePath, control)) button = true;
                                }
                                if (button && !modifier && !doing.Contains(action.name)) doing.Add(action.name);
                                // Moves i onto the last part already scanned, so the outer loop's
                                // increment continues after this composite.
                                i = j - 1;
                            }
                            else if (!binding.isPartOfComposite && !string.IsNullOrEmpty(binding.effectivePath) && InputControlPath.Matches(binding.effectivePath, control) && !doing.Contains(action.name)) doing.Add(action.name);
                        }
                    }
                }
                // No warning when Ctrl or Alt is required, on the view that a plain binding of the
                // bare key won't fire with those held.
                if (doing.Count > 0 && !_keyCtrl && !_keyAlt)
                    LiveMapMod.Log?.Warning($"In-game map: {Settings.Current.mapKey} also does this in the game: {string.Join(", ", doing)}. Pick another key with \"mapKey\" in settings.json");
            }
            catch (Exception) { /* An input binding that can't be read is no reason to say so. */ }
        }

        /// <summary>
        /// Undoes the pause and the escape handler first, so destroying the component can't leave
        /// game input paused or an escape handler registered. The null checks keep teardown going
        /// if some helper was never created.
        /// </summary>
        private void OnDestroy()
        {
            Unpause();
            Escape(false);
            if (_open) SavePrefs();
            _blocker?.Destroy();
            _renderer?.Destroy();
            _back?.Destroy();
            _still?.Destroy();
            _moving?.Destroy();
            _skin?.Destroy();
            _fonts?.Dispose();
            if (_guiSkin != null) Object.Destroy(_guiSkin);
            if (_thumbFill != null) Object.Destroy(_thumbFill);
        }

        private void Toggle()
        {
            // Opening refreshes the feed, marks the still layer for rebaking and asks OnGUI to
            // bring the window to the front on its next pass.
            _open = !_open;
            if (_open)
            {
                // New trains and new players arrive while the map is closed.
                _feed.Refresh();
                _stillDirty = true;
                _toFront = true;
                Escape(true);
                return;
            }
            // Closing resets transient UI: the website and layers drawers, the key confirmation,
            // hover, and any drag or resize. Prefs are saved right away rather than after the
            // usual delay.
            _layersOpen = false;
            _websiteOpen = false;
            _confirmNewKey = false;
            _hover = null;
            _dragging = _resizing = false;
            // Search focus is dropped on the next OnGUI of the closed map. The flag is cleared
            // now, since the closed map's OnGUI no longer reads it and the key must open it again.
            _blurSearch = true;
            _searchFocused = false;
            Unpause();
            Escape(false);
            _blocker.Hide();
            SavePrefs();
        }

        private bool _escape;

        /// <summary>
        /// Registers or removes the low-priority escape handler. The early return makes repeated
        /// calls harmless.
        /// </summary>
        private void Escape(bool on)
        {
            if (on == _escape) return;
            try
            {
                if (on) GameInput.RegisterEscapeHandler(GameInput.EscapeHandler.LowPriority, OnEscape);
                else GameInput.UnregisterEscapeHandler(GameInput.EscapeHandler.LowPriority);
                // Set only after the call succeeds, so a failed registration is tried again on the
                // next toggle.
                _escape = on;
            }
            catch (Exception e)
            {
                LiveMapMod.Log?.Warning($"In-game map: Escape won't close the map ({e.GetType().Name})");
            }
        }

        /// <summary>
        /// Each press of Escape peels off one layer, in order: clear the search, close the website
        /// drawer, stop placing, close the detectors drawer, close the layers menu, drop the pin
        /// and follow. Only after all of those does it close the map.
        /// </summary>
        private bool OnEscape()
        {
            // Returning false while closed lets other escape handlers act.
            if (!_open) return false;
            if (_searchFocused || _search.Length > 0) { _search = ""; _results.Clear(); _blurSearch = true; return true; }
            if (_websiteOpen) { _websiteOpen = false; _confirmNewKey = false; return true; }
            if (_placing) { _placing = false; return true; }
            if (_detectorsOpen) { _detectorsOpen = false; _confirmClear = false; return true; }
            if (_layersOpen) { _layersOpen = false; return true; }
            if (_pinned != null || _follow != 0) { _pinned = null; SetFollow(0, false); return true; }
            Toggle();
            return true;
        }

        private bool _paused;

        /// <summary>
        /// `_paused` makes sure SetPaused(true) is sent once. It is set only if the call doesn't
        /// throw, so Unpause releases a pause only when one actually took effect.
        /// </summary>
        private void Pause()
        {
            if (_paused) return;
            try { GameInput.Shared?.SetPaused(true); _paused = true; }
            catch (Exception) { /* No host to pause is no reason to say so. */ }
        }

        private void Unpause()
        {
            if (!_paused) return;
            // Cleared before the call, so a throwing SetPaused(false) isn't retried on every
            // frame.
            _paused = false;
            try { GameInput.Shared?.SetPaused(false); }
            catch (Exception) { /* Same shrug as Pause. */ }
        }

        /// <summary>
        /// Stores the window rectangle divided by the UI scale. Example: a 1500-pixel-wide window
        /// at scale 1.5 is saved as 1000 and restored as 1000 × the scale in use when it is
        /// reopened.
        /// </summary>
        private void SavePrefs()
        {
            // Geometry is skipped while the window has never been laid out, so an early save can't
            // overwrite the stored size with zeros.
            if (_window.width > 0f && _uiScale > 0f)
            {
                _prefs.x = _window.x / _uiScale;
                _prefs.y = _window.y / _uiScale;
                _prefs.w = _window.width / _uiScale;
                _prefs.h = _window.height / _uiScale;
            }
            _prefs.Save();
            _saveAt = -1f;
        }

        /// <summary>
        /// True only on the frame the key goes down with the right modifiers.
        /// </summary>
        private bool KeyPressed()
        {
            var keyboard = Keyboard.current;
            if (keyboard == null) return false;
            var control = keyboard[_key];
            if (control == null || !control.wasPressedThisFrame) return false;
            // Ctrl and Alt must match exactly: with F8 configured, Ctrl+F8 does not toggle the
            // map. Shift is only checked when it is required, so Shift+F8 still toggles a plain F8
            // binding.
            if (keyboard.ctrlKey.isPressed != _keyCtrl || keyboard.altKey.isPressed != _keyAlt) return false;
            if (_keyShift && !keyboard.shiftKey.isPressed) return false;
            // The key is ignored while typing in the map's search box or in a game text field.
            if (_searchFocused) return false;
            return !TypingInGame();
        }

        /// <summary>
        /// Looks at the object the event system has selected and reports whether it is a focused
        /// TextMeshPro or uGUI input field. Any exception counts as not typing.
        /// </summary>
        private static bool TypingInGame()
        {
            try
            {
                var selected = EventSystem.current?.currentSelectedGameObject;
                if (selected == null) return false;
                var tmp = selected.GetComponent<TMP_InputField>();
                if (tmp != null && tmp.isFocused) return true;
                var ugui = selected.GetComponent<InputField>();
                return ugui != null && ugui.isFocused;
            }
            catch (Exception) { return false; }
        }

        private void Update()
        {
            // Runs before the key poll so the check happens no matter whether the map is open.
            if (!_keyChecked && GameInput.Shared != null) { _keyChecked = true; CheckKey(); }
            // The toggle is polled even while the map is closed, since this is the only way to
            // open it.
            if (KeyPressed()) Toggle();
            if (!_open) return;

            _feed.Update(Time.unscaledTime);

            if (_saveAt > 0f && Time.unscaledTime >= _saveAt) SavePrefs();
        }

        /// <summary>
        /// In Unity's frame order LateUpdate runs before OnGUI, so this render uses the `_mapLocal`
        /// computed by the previous frame's window layout. It waits until the map area is at least
        /// 4×4 pixels.
        /// </summary>
        private void LateUpdate()
        {
            if (!_open || _mapLocal.width < 4 || _mapLocal.height < 4) return;
            try
            {
                Render();
            }
            catch (Exception e)
            {
                // A failure is logged only when its type and message differ from the last one
                // logged, so one error repeating every frame doesn't flood the log.
                string problem = e.GetType().Name + e.Message;
                if (_problemShown != problem) { _problemShown = problem; LiveMapMod.Log?.Error(e, "In-game map: couldn't draw the map"); }
            }
        }

        private string _problemShown;

        /// <summary>
        /// Builds and draws one frame of the map into the render target. The steps, in order: size
        /// the view, fit once, animate, drop stale targets, update the header-button state, pick or
        /// keep the cached layer, bake the meshes, then draw.
        /// </summary>
        private void Render()
        {
            // Nothing is drawn until the renderer initialises and the fonts are ready.
            if (!_renderer.Init() || !_fonts.Ready) return;

            float k = _uiScale;
            _fonts.PixelScale = k;
            var model = _feed.Model;

            // The view is sized in unscaled units. Example: a 1200×800-pixel map area at UI scale
            // 1.5 gives a 800×533 view.
            _view.W = _mapLocal.width / k;
            _view.H = _mapLocal.height / k;
            // The first fit waits until the track and its bounds have arrived.
            if (!_fitted || _wantFit)
            {
                if (model.Track != null && model.Track.Bounds != null) { FitAll(instant: true); _fitted = true; _wantFit = false; }
            }
            Animate(Time.unscaledDeltaTime);

            // The painter decides when a pinned or hovered target is gone, and the reference is
            // then cleared. A followed train that has left the model also stops being followed.
            if (_painter.Gone(_view, _pinned)) _pinned = null;
            if (_painter.Gone(_view, _hover)) _hover = null;
            if (_follow != 0 && !model.TrainById.ContainsKey(_follow)) SetFollow(0, false);

            _chrome.Following = _follow != 0 && model.TrainById.TryGetValue(_follow, out var followed) ? followed.Name : null;
            _chrome.LayersOpen = _layersOpen;
            _chrome.SearchFocused = _searchFocused;
            _chrome.SearchText = _search;

            if (_fonts.Rebuilt) { _fonts.Rebuilt = false; _stillDirty = true; }

            bool linear = _renderer.LinearColors;
            if (_view.Scale != _zoomScale) { _zoomScale = _view.Scale; _zoomedAt = Time.unscaledTime; }
            // While a zoom is under way the current layer is kept if it is still close to the view's scale.
            double layerError = _painter.LayerScale > 0 ? _view.Scale / _painter.LayerScale : 0;
            // During a zoom the cached layer is kept if it is current, the last scale change was
            // under 0.16 s ago, and the view scale is between half and twice the layer's. Example:
            // a layer built at scale 1.0 stays in use while the wheel zooms to 1.7. Otherwise the
            // layer is re-rendered, unless LayerCovers accepts it, and the still mesh is marked
            // for rebaking.
            if (!(Time.unscaledTime - _zoomedAt < 0.16f && layerError > 0.5 && layerError < 2 && _painter.LayerCurrent) && !_painter.LayerCovers(_view))
            {
                _painter.RenderLayer(_view);
                _stillDirty = true;
            }

            // The background mesh depends only on the view size, so it is rebaked only when W or H
            // changes. OnGUI forces a rebake by setting `_backW` to -1.
            if (_backW != _view.W || _backH != _view.H)
            {
                var meshB = new MapMesh();
                MapPainter.Background(meshB, _view.W, _view.H);
                _back.Bake(meshB, _fonts, linear);
                _backW = _view.W;
                _backH = _view.H;
            }

            // The frame time is passed in milliseconds of unscaled time, so animation continues
            // while the game is paused.
            _painter.Frame(_view, Time.unscaledTime * 1000d, _hover, _pinned, _follow, _chrome);
            if (_fonts.Rebuilt) { _fonts.Rebuilt = false; _stillDirty = true; }
            // When a bake sets `_fonts.Rebuilt`, both meshes are baked again, with the still one
            // marked dirty. At most three passes run, so a frame can't loop forever.
            for (int pass = 0; pass < 3; pass++)
            {
                if (_stillDirty) _still.Bake(_painter.Still, _fonts, linear);
                _moving.Bake(_painter.Moving, _fonts, linear);
                _stillDirty = false;
                if (!_fonts.Rebuilt) break;
                _fonts.Rebuilt = false;
                _stillDirty = true;
            }

            // The target is sized in real screen pixels, unlike the view, which is in unscaled
            // units.
            var target = _renderer.TargetFor(Mathf.RoundToInt(_mapLocal.width), Mathf.RoundToInt(_mapLocal.height));
            _renderer.Begin(target);
            _renderer.Draw(_back, Matrix4x4.identity);
            _painter.LayerPlacement(_view, out float offX, out float offY, out float ratio);
            // The layer's offset comes in unscaled units and is multiplied by k to get pixels. The
            // still mesh is drawn with that shift and with `ratio` as its scale, between the
            // background and the moving mesh.
            float shiftX = offX * k, shiftY = offY * k;
            // At unit scale the layer lands on whole pixels.
            if (Math.Abs(ratio - 1) < 0.0001f) { shiftX = Mathf.Round(shiftX); shiftY = Mathf.Round(shiftY); ratio = 1f; }
            _renderer.Draw(_still, Matrix4x4.TRS(new Vector3(shiftX, shiftY, 0f), Quaternion.identity, new Vector3(ratio, ratio, 1f)));
            _renderer.Draw(_moving, Matrix4x4.identity);
            _renderer.End();
        }

        /// <summary>
        /// Used to keep every zoom in the 0.002 to 6 range.
        /// </summary>
        private static double Clamp(double v, double lo, double hi) => v < lo ? lo : (v > hi ? hi : v);

        /// <summary>
        /// Centres the whole track in the view with a 56-unit margin on each side and at least 60
        /// units of room. Bounds are read as [minX, minZ, maxX, maxZ]. Example: a 1000×700 view and
        /// bounds 8000 wide by 3000 deep give min(888/8000, 588/3000) = 0.111.
        /// </summary>
        private void FitAll(bool instant)
        {
            var bounds = _feed.Model.Track?.Bounds;
            if (bounds == null || _view.W <= 0) return;
            float roomW = Math.Max(60f, _view.W - 112f);
            float roomH = Math.Max(60f, _view.H - 112f);
            // Math.Max(1, …) keeps a track with zero extent from dividing by zero.
            double scale = Clamp(
                Math.Min(roomW / Math.Max(1, bounds[2] - bounds[0]), roomH / Math.Max(1, bounds[3] - bounds[1])),
                0.002, 6);
            double cx = (bounds[0] + bounds[2]) / 2, cz = (bounds[1] + bounds[3]) / 2;
            MoveTo(cx, cz, scale, instant);
        }

        /// <summary>
        /// An instant move sets the view directly and cancels any glide. Otherwise the target is
        /// stored in `_goal` for Animate to approach over the following frames.
        /// </summary>
        private void MoveTo(double x, double z, double scale, bool instant)
        {
            if (instant)
            {
                _view.X = x;
                _view.Z = z;
                _view.Scale = scale;
                _goal = null;
                return;
            }
            _goal = new MapView { X = x, Z = z, Scale = scale };
        }

        /// <summary>
        /// Zooms about a point given in unscaled map coordinates, keeping the world point under
        /// that point in place.
        /// </summary>
        private void ZoomAt(double factor, float px, float py)
        {
            double newScale = Clamp(_view.Scale * factor, 0.002, 6);
            // The world point has to be read before the scale changes. Example: W = 1000, px =
            // 750, scale going from 1 to 2: the point lies 250 units right of centre, at world
            // X+250. The new centre becomes X+250 − 250/2 = X+125.
            double wx = _view.WX(px), wz = _view.WZ(py);
            _view.Scale = newScale;
            // While following a train only the scale changes, because Animate keeps re-centring on
            // the train.
            if (_follow == 0)
            {
                // Keep the world point under the cursor where it was.
                _view.X = wx - (px - _view.W / 2f) / newScale;
                _view.Z = wz + (py - _view.H / 2f) / newScale;
            }
            // Cancels any glide, so a manual zoom always wins over a pending MoveTo.
            _goal = null;
        }

        /// <summary>
        /// dx and dy are in unscaled pixels. Z is added rather than subtracted because screen y
        /// grows downward while world Z grows up the map.
        /// </summary>
        private void PanBy(float dx, float dy)
        {
            _view.X -= dx / _view.Scale;
            _view.Z += dy / _view.Scale;
            _goal = null;
        }

        /// <summary>
        /// An id of 0 stops following. With `zoom` set, the view glides to the train's middle and
        /// zooms in to at least FollowScale, never out.
        /// </summary>
        private void SetFollow(int id, bool zoom)
        {
            _follow = id;
            if (id == 0 || !zoom) return;
            if (_feed.Model.TrainMiddle(id, out double x, out double z))
                MoveTo(x, z, Math.Max(_view.Scale, FollowScale), instant: false);
        }

        // Glides toward the goal and eases onto a followed train, frame-rate independent.
        private void Animate(float dt)
        {
            // Converts the frame time into 60 fps ticks, clamped to 0.1 to 6, so a long stall
            // can't overshoot. Example: at 30 fps dt = 0.033 gives 2 ticks, so the follow step is
            // 1 − 0.8² = 0.36 and the goal step is 1 − 0.82² ≈ 0.33 of the remaining distance.
            float ticks = Mathf.Clamp(dt * 60f, 0.1f, 6f);
            if (_follow != 0 && _feed.Model.TrainMiddle(_follow, out double tx, out double tz))
            {
                // The follow ease runs before the goal, every frame, whether or not a goal is
                // pending.
                double a = 1 - Math.Pow(0.8, ticks);
                _view.X += (tx - _view.X) * a;
                _view.Z += (tz - _view.Z) * a;
            }
            if (_goal == null) return;
            // While following, the goal's X and Z are ignored and only its scale is approached,
            // because the follow ease owns the centre.
            double at = 1 - Math.Pow(0.82, ticks);
            bool panning = _follow == 0;
            if (panning)
            {
                _view.X += (_goal.X - _view.X) * at;
                _view.Z += (_goal.Z - _view.Z) * at;
            }
            // Scale is blended in log space, so each frame covers the same fraction of the zoom
            // ratio whether it is zooming in or out.
            _view.Scale = Math.Exp(Math.Log(_view.Scale) + (Math.Log(_goal.Scale) - Math.Log(_view.Scale)) * at);
            // Arrival means within half a map pixel and with the scale within 0.2% of the goal.
            // The view then snaps exactly onto the goal and the goal is cleared.
            bool arrived = panning ? MapModel.Hypot(_view.X - _goal.X, _view.Z - _goal.Z) * _view.Scale < 0.5 : true;
            if ((Math.Abs(_view.Scale / _goal.Scale - 1) < 0.002) & arrived)
            {
                if (panning) { _view.X = _goal.X; _view.Z = _goal.Z; }
                _view.Scale = _goal.Scale;
                _goal = null;
            }
        }

        private bool _toFront;

        private void OnGUI()
        {
            // While the map is closed, OnGUI only carries out a pending search blur and hides the
            // click blocker.
            if (!_open)
            {
                if (_blurSearch) { _blurSearch = false; GUIUtility.keyboardControl = 0; }
                if (Event.current.type == EventType.Repaint) _blocker.Hide();
                return;
            }

            // The UI scale follows screen height in steps of 0.05, with a floor of 0.75. Example:
            // a 1440-pixel screen gives 1.333, stored as 1.35; a 720-pixel screen gives 0.75.
            float scale = Mathf.Max(0.75f, Screen.height / 1080f);
            scale = Mathf.Round(scale * 20f) / 20f;
            if (!_fonts.Ready) _fonts.Find();
            _fonts.PixelScale = scale;
            GUISkin previousSkin;
            Color previousColor;
            // The skin is rebuilt on the first pass and whenever the scale changes. If building
            // fails, the map closes instead of drawing half-styled.
            if (!_skin.Ready || Math.Abs(_skin.Scale - scale) > 0.001f)
            {
                try { _skin.Build(scale, GUI.skin, _fonts); BuildGuiSkin(); }
                catch (Exception e)
                {
                    LiveMapMod.Log?.Error(e, "In-game map: couldn't build the window's look");
                    _open = false;
                    return;
                }
                // On the first build the window comes from prefs. After that it is rescaled by
                // new/old scale. Example: 1000 pixels wide at 1.0 becomes 1350 at 1.35.
                if (_prefs.w > 0 && _window.width <= 0)
                    _window = new Rect(_prefs.x * scale, _prefs.y * scale, _prefs.w * scale, _prefs.h * scale);
                else if (_window.width > 0 && _uiScale > 0)
                    _window = new Rect(_window.x / _uiScale * scale, _window.y / _uiScale * scale,
                                       _window.width / _uiScale * scale, _window.height / _uiScale * scale);
                _uiScale = scale;
                _stillDirty = true;
                _backW = -1f;
            }
            // With no stored geometry the window is centred at up to 1320×820 scaled units,
            // leaving 40 units of screen at the sides and 60 at top and bottom.
            if (_window.width <= 0)
            {
                float w = Math.Min(Screen.width - _skin.S(80f), _skin.S(1320f));
                float h = Math.Min(Screen.height - _skin.S(120f), _skin.S(820f));
                _window = new Rect((Screen.width - w) / 2f, (Screen.height - h) / 2f, w, h);
            }
            ClampWindow();
            previousSkin = GUI.skin;
            previousColor = GUI.color;
            GUI.skin = _guiSkin;
            try
            {
                // A pending resize from the grip is applied and clamped before the window is
                // drawn, so the size follows the cursor during the drag.
                if (_wantSize.x > 0) { _window.width = _wantSize.x; _window.height = _wantSize.y; ClampWindow(); }
                var drawn = GUI.Window(WindowId, _window, DrawWindow, GUIContent.none, _skin.Window);
                // GUI.Window returns the rectangle after dragging. Only its position is copied
                // back, since the size is controlled here.
                _window.x = drawn.x;
                _window.y = drawn.y;
                if (_toFront)
                {
                    _toFront = false;
                    GUI.BringWindowToFront(WindowId);
                    GUI.FocusWindow(WindowId);
                }
            }
            catch (Exception e)
            {
                string problem = e.GetType().Name + e.Message;
                if (_problemShown != problem) { _problemShown = problem; LiveMapMod.Log?.Error(e, "In-game map: window problem"); }
            }
            finally
            {
                GUI.skin = previousSkin;
                GUI.color = previousColor;
            }
            ClampWindow();
            // Once per Repaint the blocker is placed over the window and search focus is re-read.
            // The game is paused exactly while the search box holds focus.
            if (Event.current.type == EventType.Repaint)
            {
                _blocker.Create(transform);
                _blocker.Show(_window);
                _searchFocused = GUI.GetNameOfFocusedControl() == SearchControl;
                if (_searchFocused) Pause(); else Unpause();
            }
        }

        /// <summary>
        /// Gives "CH n" followed by the channel's name when it has one, or just "CH n" when the
        /// name is empty.
        /// </summary>
        private static string DetectorChannelText()
        {
            int channel = RadioTap.DetectorChannel;
            string name = RadioTap.ChannelName(channel);
            return name.Length != 0 ? $"CH {channel} {name}" : $"CH {channel}";
        }

        // A copy of the current skin with slim scrollbars and this window's text box colors.
        private void BuildGuiSkin()
        {
            // Each rebuild destroys the previous skin copy and its thumb texture, so copies don't
            // pile up.
            if (_guiSkin != null) Object.Destroy(_guiSkin);
            // The translucent white thumb is a 2×2 texture, five scaled units wide, without
            // borders or margins. The scrollbar track behind it has no background and sits three
            // pixels from the content.
            if (_thumbFill != null) Object.Destroy(_thumbFill);
            // The copy is taken from whatever GUI.skin is active while OnGUI runs. It is hidden
            // and never saved, and OnDestroy destroys it.
            _guiSkin = Object.Instantiate(GUI.skin);
            _guiSkin.hideFlags = HideFlags.HideAndDontSave;

            var thumb = new GUIStyle(GUI.skin.verticalScrollbarThumb);
            _thumbFill = new Texture2D(2, 2) { hideFlags = HideFlags.HideAndDontSave };
            _thumbFill.SetPixels(Enumerable.Repeat(new Color(1f, 1f, 1f, 0.22f), 4).ToArray());
            _thumbFill.Apply();
            thumb.normal.background = thumb.hover.background = thumb.active.background = _thumbFill;
            thumb.border = new RectOffset(0, 0, 0, 0);
            thumb.fixedWidth = _skin.S(5f);
            thumb.margin = thumb.padding = new RectOffset(0, 0, 0, 0);
            _guiSkin.verticalScrollbarThumb = thumb;

            var track = new GUIStyle(GUI.skin.verticalScrollbar) { fixedWidth = _skin.S(5f) };
            track.normal.background = null;
            track.border = track.padding = new RectOffset(0, 0, 0, 0);
            track.margin = new RectOffset(_skin.Px(3f), 0, 0, 0);
            _guiSkin.verticalScrollbar = track;

            _guiSkin.scrollView = new GUIStyle(GUI.skin.scrollView) { padding = new RectOffset(0, 0, 0, 0) };
            _guiSkin.scrollView.normal.background = null;
            _guiSkin.settings.cursorColor = MapSkin.Moon;
            _guiSkin.settings.selectionColor = new Color(MapSkin.Pink.r, MapSkin.Pink.g, MapSkin.Pink.b, 0.45f);
        }

        /// <summary>
        /// Keeps the window on screen and at least the scaled minimum size. The minimum never
        /// exceeds the screen size. Example: a 1280-wide screen at scale 1.2 gives a minimum of
        /// 768, so a 500-wide window becomes 768.
        /// </summary>
        private void ClampWindow()
        {
            float minW = Math.Min(Screen.width, _skin.Ready ? _skin.S(MinWidth) : MinWidth);
            float minH = Math.Min(Screen.height, _skin.Ready ? _skin.S(MinHeight) : MinHeight);
            _window.width = Mathf.Clamp(_window.width, minW, Screen.width);
            _window.height = Mathf.Clamp(_window.height, minH, Screen.height);
            // Position and size are rounded to whole pixels, so the map texture isn't sampled at
            // half-pixel offsets.
            _window.x = Mathf.Round(Mathf.Clamp(_window.x, 0, Screen.width - _window.width));
            _window.y = Mathf.Round(Mathf.Clamp(_window.y, 0, Screen.height - _window.height));
            _window.width = Mathf.Round(_window.width);
            _window.height = Mathf.Round(_window.height);
        }

        private void DrawWindow(int id)
        {
            var e = Event.current;
            // Both ids are requested in the same order on every event, so IMGUI gives them the
            // same values on each event and the map's and grip's hot-control checks keep matching.
            int controlId = GUIUtility.GetControlID(FocusType.Passive);
            int resizeId = GUIUtility.GetControlID(FocusType.Passive);

            float w = _window.width;
            float h = _window.height;
            float header = Mathf.Round(_skin.S(HeaderHeight));
            // The panel takes up to 336 scaled units but never more than 45% of the width.
            // Example: w = 1200 at scale 1 gives a 336-unit panel, an 863-wide map starting at x =
            // 1, and a 335-wide panel at x = 864. Without the panel the map is w − 2 wide.
            float panel = _prefs.panel ? Mathf.Round(Math.Min(_skin.S(PanelWidth), w * 0.45f)) : 0f;
            float border = Mathf.Round(_skin.S(1f));
            _mapLocal = new Rect(border, header, Mathf.Round(w - panel - border * (_prefs.panel ? 1 : 2)), Mathf.Round(h - header - border));
            _panelLocal = new Rect(_mapLocal.xMax, header, panel - border, _mapLocal.height);

            // The blocking list is refilled by each widget below. The overlays draw before
            // MapInput so that their rectangles are registered and their clicks consumed before
            // the map sees the event.
            _blocking.Clear();
            Vector2 local = e.mousePosition;

            DrawHeader(w, header);

            if (e.type == EventType.Repaint)
            {
                var tex = _renderer.Target;
                if (tex != null) GUI.DrawTexture(_mapLocal, tex, ScaleMode.StretchToFill, false);
                else GUI.DrawTexture(_mapLocal, _skin.White, ScaleMode.StretchToFill, false, 0f, MapSkin.Night, 0f, 0f);
                if (_feed.Model.Track == null)
                {
                    string message = _feed.Problem ?? _renderer.Problem ?? "Reading the railroad...";
                    GUI.Label(new Rect(_mapLocal.x, _mapLocal.center.y - _skin.S(12), _mapLocal.width, _skin.S(24)), message, Centered(_skin.Quiet));
                }
            }

            // Drawing order is also stacking order: detector marks, then the tooltip, then the
            // search box and drawers, which land on top.
            DrawDetectorMarks(e);
            DrawTip(e);
            DrawSearch(e, local);
            if (_layersOpen) DrawLayers(e, local);
            if (_websiteOpen && LiveMapHost.WebRunning) DrawWebsite(e);
            if (_detectorsOpen) DrawDetectors(e);
            if (_prefs.panel) DrawPanel(e, local);
            DrawGrip(e, local, w, h, resizeId);

            // Hover runs only on Repaint, after every overlay has added its rectangle, so a popup
            // hides what lies beneath it.
            MapInput(e, local, controlId);
            if (e.type == EventType.Repaint) Hover(local);

            // The window is dragged by the header, minus its right-most 150 scaled units.
            GUI.DragWindow(new Rect(0, 0, w - _skin.S(150), header));
        }

        /// <summary>
        /// Allocates a new style on every call.
        /// </summary>
        private static GUIStyle Centered(GUIStyle style) => new GUIStyle(style) { alignment = TextAnchor.MiddleCenter, wordWrap = false };

        /// <summary>
        /// Lays out the title bar. The buttons go right to left from the close button: Trains, then
        /// Website when the web server runs, then Detectors. The title and clock fill what is left
        /// on the left.
        /// </summary>
        private void DrawHeader(float w, float header)
        {
            var model = _feed.Model;

            float pad = _skin.S(20f);
            string title = !string.IsNullOrEmpty(model.Railroad) ? model.Railroad : model.Track?.Name;
            if (string.IsNullOrEmpty(title)) title = "Live map";

            float right = w - _skin.S(14f);
            // Header buttons are laid out right to left from the close button. leftmost is
            // carried along as the leftmost one so far, and the title is clipped before it.
            var closeRect = new Rect(right - _skin.S(34f), (header - _skin.S(34f)) / 2f, _skin.S(34f), _skin.S(34f));
            if (GUI.Button(closeRect, "×", _skin.Close)) Toggle();

            // The Trains button shows the train count and toggles the side panel. The change is
            // saved one second later.
            _content.text = $"Trains  {model.Trains.Count}";
            float trainsWidth = _skin.Toggle.CalcSize(_content).x + _skin.S(30f);
            var leftmost = new Rect(closeRect.x - _skin.S(10f) - trainsWidth, (header - _skin.S(36f)) / 2f, trainsWidth, _skin.S(36f));
            if (GUI.Button(leftmost, _content, _prefs.panel ? _skin.ToggleOn : _skin.Toggle))
            {
                _prefs.panel = !_prefs.panel;
                _saveAt = Time.unscaledTime + 1f;
            }

            // Opening the website drawer closes the layers and detectors drawers. When the web
            // server isn't running, the drawer is forced shut.
            if (LiveMapHost.WebRunning)
            {
                _content.text = "Website";
                float siteWidth = _skin.Toggle.CalcSize(_content).x + _skin.S(30f);
                var siteRect = new Rect(leftmost.x - _skin.S(8f) - siteWidth, leftmost.y, siteWidth, leftmost.height);
                if (GUI.Button(siteRect, _content, _websiteOpen ? _skin.ToggleOn : _skin.Toggle))
                {
                    _websiteOpen = !_websiteOpen;
                    _confirmNewKey = false;
                    _keyProblem = null;
                    if (_websiteOpen) { _layersOpen = false; _detectorsOpen = false; _placing = false; }
                }
                leftmost = siteRect;
            }
            else _websiteOpen = false;

            _content.text = "Detectors";
            float detectorsWidth = _skin.Toggle.CalcSize(_content).x + _skin.S(30f);
            var detectorsRect = new Rect(leftmost.x - _skin.S(8f) - detectorsWidth, leftmost.y, detectorsWidth, leftmost.height);
            // The Detectors button stays lit while placing. Opening the drawer closes the layers
            // menu and the website drawer, and closing it ends placing.
            if (GUI.Button(detectorsRect, _content, _detectorsOpen || _placing ? _skin.ToggleOn : _skin.Toggle))
            {
                _detectorsOpen = !_detectorsOpen;
                _confirmClear = false;
                _detectorNote = null;
                if (!_detectorsOpen) _placing = false;
                if (_detectorsOpen) { _layersOpen = false; _websiteOpen = false; }
            }
            leftmost = detectorsRect;

            _content.text = title;
            var titleSize = _skin.Title.CalcSize(_content);
            // Clipped to the gap before the header buttons.
            float titleWidth = Math.Min(titleSize.x, leftmost.x - pad - _skin.S(20f));
            GUI.Label(new Rect(pad, (header - titleSize.y) / 2f, titleWidth, titleSize.y), title, _skin.Title);

            // Builds "day, clock · weather" and drops empty parts. Example: an empty day with a
            // clock and weather gives "clock · weather". The text is left out entirely when less
            // than 60 scaled units remain before the buttons.
            string time = string.Join(" · ", new[] { string.Join(", ", new[] { model.Day, model.Clock }.Where(t => !string.IsNullOrEmpty(t))), model.Weather }
                .Where(t => !string.IsNullOrEmpty(t)));
            if (!string.IsNullOrEmpty(time))
            {
                _content.text = time;
                var size = _skin.Clock.CalcSize(_content);
                // Beside the title; left off when it doesn't fit before the buttons.
                float left = pad + titleWidth + _skin.S(16f);
                float room = leftmost.x - _skin.S(16f) - left;
                if (room > _skin.S(60f)) GUI.Label(new Rect(left, (header - size.y) / 2f + _skin.S(1f), Math.Min(size.x, room), size.y), time, _skin.Clock);
            }

            if (Event.current.type == EventType.Repaint) GUI.DrawTexture(new Rect(0, header - 1, w, 1), _skin.Separator);
        }

        /// <summary>
        /// Window-local pixels to unscaled map coordinates. Example: with the map left edge at 1
        /// and scale 1.5, local x 151 becomes 100.
        /// </summary>
        private Vector2 MapPoint(Vector2 local)
        {
            return new Vector2((local.x - _mapLocal.x) / _uiScale, (local.y - _mapLocal.y) / _uiScale);
        }

        /// <summary>
        /// The inverse of MapPoint, for rectangles the chrome reports in map coordinates.
        /// </summary>
        private Rect Local(MapRect r)
        {
            return new Rect(_mapLocal.x + r.X * _uiScale, _mapLocal.y + r.Y * _uiScale, r.W * _uiScale, r.H * _uiScale);
        }

        /// <summary>
        /// Only sees the rectangles added earlier in the current event, which is why DrawWindow
        /// calls it last.
        /// </summary>
        private bool OverWidget(Vector2 local)
        {
            foreach (var r in _blocking) if (r.Contains(local)) return true;
            return false;
        }

        /// <summary>
        /// Tests the four on-map buttons in map coordinates. The index matches the cases in Press:
        /// 0 zoom in, 1 zoom out, 2 fit all, 3 layers.
        /// </summary>
        private int ChromeButton(Vector2 p)
        {
            for (int i = 0; i < 4; i++)
                if (MapChrome.Button(i).Contains(p.x, p.y)) return i;
            return -1;
        }

        private void Hover(Vector2 mouse)
        {
            // The map isn't hovered over a widget, during a resize or outside the map area. The
            // chrome button and search hovers are still recorded for the painter.
            bool inside = _mapLocal.Contains(mouse) && !OverWidget(mouse) && !_resizing;
            var p = MapPoint(mouse);
            _chrome.Hover = inside ? ChromeButton(p) : -1;
            _chrome.SearchHover = _mapLocal.Contains(mouse) && MapChrome.Search(_view).Contains(p.x, p.y);
            if (_dragging || !inside || _chrome.Hover >= 0 || _chrome.SearchHover)
            {
                if (!_dragging) _hover = null;
                return;
            }
            // A car target takes the mouse position every frame so its tip follows the cursor.
            // Other targets are replaced only by a different target, so the existing object is
            // kept while the same one stays under the mouse. During a drag the hover is left
            // alone.
            var picked = _painter.Pick(_view, p.x, p.y);
            if (picked != null && picked.Kind == MapKind.Car)
            {
                picked.X = p.x;
                picked.Y = p.y;
                _hover = picked;
            }
            else if (picked != null) { if (!picked.Same(_hover)) _hover = picked; }
            else _hover = null;
        }

        /// <summary>
        /// Handles wheel, press, drag and release over the map area. The control id keeps drags and
        /// button presses tied to this area even after the pointer leaves it.
        /// </summary>
        private void MapInput(Event e, Vector2 mouse, int controlId)
        {
            var p = MapPoint(mouse);
            switch (e.type)
            {
                case EventType.ScrollWheel:
                    // The jump size is |delta.y| / 3 steps, clamped to 0.5 to 3, each step being
                    // ×1.2. Example: a delta of 3 zooms out by 1.2; a delta of 12 zooms in or out
                    // by 1.2³ ≈ 1.73; a tiny delta still moves 1.2^0.5 ≈ 1.10.
                    if (!_mapLocal.Contains(mouse) || OverWidget(mouse)) return;
                    // Big notch or small, about the same jump.
                    float steps = Mathf.Clamp(Math.Abs(e.delta.y) / 3f, 0.5f, 3f);
                    ZoomAt(Math.Pow(1.2, -Math.Sign(e.delta.y) * steps), p.x, p.y);
                    e.Use();
                    break;

                case EventType.MouseDown:
                    // Only the left button, only inside the map, and never over a widget.
                    if (e.button != 0 || !_mapLocal.Contains(mouse) || OverWidget(mouse)) return;
                    // A click anywhere outside the search box drops its focus on the next Layout
                    // event.
                    if (_searchFocused && !MapChrome.Search(_view).Contains(p.x, p.y)) _blurSearch = true;
                    int button = ChromeButton(p);
                    if (button >= 0)
                    {
                        _pressedButton = button;
                        GUIUtility.hotControl = controlId;
                        e.Use();
                        break;
                    }
                    if (MapChrome.Search(_view).Contains(p.x, p.y))
                    {
                        _focusSearch = true;
                        e.Use();
                        break;
                    }
                    // A click on the open map closes the layers and website drawers. The detectors
                    // drawer stays open while placing, so taps can place detectors.
                    if (_layersOpen) _layersOpen = false;
                    if (_websiteOpen) { _websiteOpen = false; _confirmNewKey = false; }
                    if (_detectorsOpen && !_placing) { _detectorsOpen = false; _confirmClear = false; }
                    // A double click zooms in twice about the clicked point. It is ignored while
                    // placing so quick taps don't zoom.
                    if (e.clickCount == 2 && !_placing)
                    {
                        ZoomAt(2, p.x, p.y);
                        e.Use();
                        break;
                    }
                    // Every other press may become a pan or a tap. Taking the hot control keeps
                    // the drag events coming here.
                    _dragging = true;
                    _dragMoved = false;
                    _dragStart = _dragLast = mouse;
                    GUIUtility.hotControl = controlId;
                    e.Use();
                    break;

                case EventType.MouseDrag:
                    if (GUIUtility.hotControl != controlId || !_dragging) return;
                    // Passing the four-pixel threshold turns the press into a pan. The pan drops
                    // the follow, the pin and the hover, so the view isn't dragged back toward a
                    // train.
                    if (!_dragMoved)
                    {
                        var moved = mouse - _dragStart;
                        if (moved.magnitude > 4 * _uiScale)
                        {
                            _dragMoved = true;
                            if (_follow != 0) SetFollow(0, false);
                            _pinned = null;
                            _hover = null;
                        }
                    }
                    // The pan uses the movement since the last drag event, converted to unscaled
                    // units.
                    if (_dragMoved) PanBy((mouse.x - _dragLast.x) / _uiScale, (mouse.y - _dragLast.y) / _uiScale);
                    _dragLast = mouse;
                    e.Use();
                    break;

                case EventType.MouseUp:
                    if (GUIUtility.hotControl != controlId) return;
                    GUIUtility.hotControl = 0;
                    // A button press fires only if the release lands on the same button, so
                    // sliding off cancels it. A press that never moved becomes a tap.
                    if (_pressedButton >= 0)
                    {
                        if (ChromeButton(p) == _pressedButton) Press(_pressedButton);
                        _pressedButton = -1;
                    }
                    else if (_dragging && !_dragMoved) TapAt(p.x, p.y);
                    _dragging = false;
                    e.Use();
                    break;
            }
        }

        /// <summary>
        /// The chrome button pressed at MouseDown, or -1 for none.
        /// </summary>
        private int _pressedButton = -1;

        /// <summary>
        /// Zooming starts from the pending goal when there is one, so quick clicks add up. Example:
        /// two clicks from scale 1 aim at 1.8 and then 3.24 instead of 1.8 twice.
        /// </summary>
        private void Press(int button)
        {
            switch (button)
            {
                case 0: MoveTo(_goal?.X ?? _view.X, _goal?.Z ?? _view.Z, Clamp((_goal?.Scale ?? _view.Scale) * 1.8, 0.002, 6), false); break;
                case 1: MoveTo(_goal?.X ?? _view.X, _goal?.Z ?? _view.Z, Clamp((_goal?.Scale ?? _view.Scale) / 1.8, 0.002, 6), false); break;
                case 2: SetFollow(0, false); FitAll(instant: false); break;
                case 3: _layersOpen = !_layersOpen; if (_layersOpen) _websiteOpen = false; break;
            }
        }

        /// <summary>
        /// While placing, every tap goes to the detectors.
        /// </summary>
        private void TapAt(float x, float y)
        {
            if (_placing) { PlaceOrRemoveDetector(x, y); return; }
            var picked = _painter.Pick(_view, x, y);
            // A tapped car is pinned with the tap point and its train becomes the followed train,
            // without zooming. A car whose train id is 0 only gets pinned.
            if (picked != null && picked.Kind == MapKind.Car && _feed.Model.Cars.TryGetValue(picked.Index, out var car))
            {
                _pinned = new MapTarget { Kind = MapKind.Car, Index = car.Id, Train = car.Train, X = x, Y = y };
                if (car.Train != 0 && car.Train != _follow) SetFollow(car.Train, false);
                return;
            }
            // Any other picked target is pinned. Tapping empty map clears the pin, the hover and
            // the follow.
            if (picked != null)
            {
                _pinned = picked;
                return;
            }
            _pinned = null;
            _hover = null;
            if (_follow != 0) SetFollow(0, false);
        }

        // Results

        private void DrawSearch(Event e, Vector2 mouse)
        {
            // The arrow keys and Enter are read before the text field is drawn, and the event is
            // used so the field doesn't act on them.
            var box = Local(MapChrome.Search(_view));

            if (_searchFocused && e.type == EventType.KeyDown)
            {
                bool arrow = e.keyCode == KeyCode.DownArrow || e.keyCode == KeyCode.UpArrow;
                if (arrow && _results.Count > 0)
                {
                    // The highlight wraps at both ends. Example: with 5 results, Up from 0 gives
                    // (0 − 1 + 5) % 5 = 4.
                    _active = (_active + (e.keyCode == KeyCode.DownArrow ? 1 : -1) + _results.Count) % _results.Count;
                    e.Use();
                }
                else if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter)
                {
                    // Enter searches first if no results exist yet. With no match, Choose(0) finds
                    // nothing and returns.
                    if (_results.Count == 0) RunSearch();
                    Choose(_active >= 0 ? _active : 0);
                    e.Use();
                }
            }

            // Focus changes only on the Layout event, before the field registers, so IMGUI applies
            // them consistently.
            if (_blurSearch && e.type == EventType.Layout)
            {
                _blurSearch = false;
                if (GUI.GetNameOfFocusedControl() == SearchControl) GUIUtility.keyboardControl = 0;
            }

            // The name has to be set just before the field, which is limited to 60 characters.
            GUI.SetNextControlName(SearchControl);
            string typed = GUI.TextField(box, _search ?? "", 60, _skin.Search);

            if (_focusSearch && e.type == EventType.Layout)
            {
                _focusSearch = false;
                GUI.FocusControl(SearchControl);
            }
            // Every change of the text reruns the search, so the results always match what is
            // typed.
            if (typed != _search)
            {
                _search = typed;
                RunSearch();
            }

            _blocking.Add(box);

            // The popup only shows while there is text and the field has focus.
            if (_search.Length > 0 && (_searchFocused || GUI.GetNameOfFocusedControl() == SearchControl)) DrawResults(e, mouse, box);
        }

        /// <summary>
        /// Passes whether the painter shows players along with the query. Each new search
        /// highlights the first result and scrolls back to the top.
        /// </summary>
        private void RunSearch()
        {
            _results = MapInfo.Search(_feed.Model, _search, _painter.PlayersShown());
            _active = _results.Count > 0 ? 0 : -1;
            _resultsScroll = Vector2.zero;
        }

        /// <summary>
        /// Rows are HeaderHeight tall. The popup holds at most 360 scaled units and also stops 16
        /// units short of the map's bottom edge.
        /// </summary>
        private void DrawResults(Event e, Vector2 mouse, Rect box)
        {
            float row = _skin.S(HeaderHeight);
            float pad = _skin.S(6f);
            float height = _results.Count == 0 ? _skin.S(44f) : _results.Count * row;
            float maxHeight = Math.Min(_skin.S(360f), _mapLocal.yMax - (box.yMax) - _skin.S(16f));
            float popupHeight = Math.Min(height + pad * 2, maxHeight);
            var popup = new Rect(box.x, box.yMax + _skin.S(6f), box.width, popupHeight);
            _blocking.Add(popup);
            if (e.type == EventType.Repaint) _skin.Popup.Draw(popup, false, false, false, false);

            var inner = new Rect(popup.x + pad, popup.y + pad, popup.width - pad * 2, popup.height - pad * 2);
            if (_results.Count == 0)
            {
                GUI.Label(new Rect(inner.x + _skin.S(10), inner.y, inner.width, inner.height), "Nothing on the map by that name", Vertical(_skin.Empty));
                return;
            }
            // An 8-unit scrollbar gutter is kept only when the rows are taller than the visible
            // area.
            var view = new Rect(0, 0, inner.width - (height > inner.height ? _skin.S(8) : 0), height);
            _resultsScroll = GUI.BeginScrollView(inner, _resultsScroll, view, false, false, GUI.skin.horizontalScrollbar, GUI.skin.verticalScrollbar);
            var local = e.mousePosition;
            for (int i = 0; i < _results.Count; i++)
            {
                var item = _results[i];
                var r = new Rect(0, i * row, view.width, row);
                // A row is hot only if the cursor is inside the visible area, checked in outer
                // coordinates, and over the row, checked in scroll-local coordinates. Rows
                // scrolled out of view can't take clicks.
                bool hot = r.Contains(local) && inner.Contains(mouse);
                if (e.type == EventType.Repaint && (i == _active || hot)) _skin.ResultOn.Draw(r, false, false, false, false);
                var dot = new Rect(r.x + _skin.S(10), r.y + row / 2 - _skin.S(4.5f), _skin.S(9), _skin.S(9));
                if (e.type == EventType.Repaint) KindDot(dot, item.Kind);
                float left = dot.xMax + _skin.S(11);
                GUI.Label(new Rect(left, r.y + _skin.S(8), r.xMax - left - _skin.S(10), _skin.S(24)), item.Name, Vertical(_skin.ResultName));
                GUI.Label(new Rect(left, r.y + _skin.S(31), r.xMax - left - _skin.S(10), _skin.S(19)), item.Detail, Vertical(_skin.ResultDetail));
                if (e.type == EventType.MouseDown && e.button == 0 && hot) { Choose(i); e.Use(); }
            }
            GUI.EndScrollView();
        }

        private void KindDot(Rect r, string kind)
        {
            // Picks the dot color by kind; unknown kinds get Haze. The tile is always the skin's
            // dot texture.
            var (tile, tone) = kind switch
            {
                "train" => (_skin.Dot, MapSkin.Pink),
                "player" => (_skin.Dot, MapSkin.Moon),
                "station" => (_skin.Dot, MapSkin.Cyan),
                "industry" => (_skin.Dot, MapSkin.Amber),
                "town" => (_skin.Dot, MapSkin.Moon),
                _ => (_skin.Dot, MapSkin.Haze),
            };
            var was = GUI.color;
            // Players get a faint halo behind their dot. Towns get a hollow ring: a Moon dot with
            // a smaller Night2 dot inside it.
            if (kind == "player")
            {
                GUI.color = new Color(MapSkin.Moon.r, MapSkin.Moon.g, MapSkin.Moon.b, 0.16f);
                GUI.DrawTexture(new Rect(r.x - _skin.S(3), r.y - _skin.S(3), r.width + _skin.S(6), r.height + _skin.S(6)), tile);
                GUI.color = tone;
            }
            else if (kind == "town")
            {
                GUI.color = MapSkin.Moon;
                GUI.DrawTexture(r, _skin.Dot);
                GUI.color = MapSkin.Night2;
                float ring = _skin.S(2f);
                GUI.DrawTexture(new Rect(r.x + ring, r.y + ring, r.width - ring * 2, r.height - ring * 2), _skin.Dot);
                GUI.color = was;
                return;
            }
            else GUI.color = tone;
            GUI.DrawTexture(r, tile);
            GUI.color = was;
        }

        private void Choose(int index)
        {
            // Out-of-range indexes are ignored, covering Enter with no results.
            if (index < 0 || index >= _results.Count) return;
            var item = _results[index];
            _results.Clear();
            _search = "";
            _blurSearch = true;
            switch (item.Kind)
            {
                // Clearing the search before dispatching means each choice also closes the results
                // and drops focus.
                case "train":
                    SetFollow(item.Index, true);
                    break;
                case "player":
                    FindPlayer(item.Name);
                    break;
                case "car":
                    FindCar(item.Index);
                    break;
                case "station":
                    // A station with a non-negative index is pinned as well as shown. A negative
                    // index only gives a location, so it is handled like any other place.
                    if (item.Index >= 0)
                    {
                        SetFollow(0, false);
                        MoveTo(item.X, item.Z, Math.Max(_view.Scale, 1.2), false);
                        _pinned = new MapTarget { Kind = MapKind.Station, Index = item.Index };
                    }
                    else GoPlace(item.X, item.Z, 1.2);
                    break;
                case "town":
                    GoPlace(item.X, item.Z, 0.3);
                    break;
                default:
                    GoPlace(item.X, item.Z, 1.2);
                    break;
            }
        }

        /// <summary>
        /// Stops following and glides to the point. The view zooms in to the given scale but never
        /// out.
        /// </summary>
        private void GoPlace(double x, double z, double scale)
        {
            SetFollow(0, false);
            MoveTo(x, z, Math.Max(_view.Scale, scale), false);
        }

        private void FindPlayer(string name)
        {
            var model = _feed.Model;
            // Finds the first player with exactly that name, and does nothing if there is none.
            var player = model.Players.FirstOrDefault(q => q.Name == name);
            if (player == null) return;
            // Players riding a train are reached by following that train. Others are shown where
            // they stand. The player is pinned by name either way.
            model.PlayerPlace(player, out int riding);
            if (riding != 0) SetFollow(riding, true);
            else GoPlace(player.X, player.Z, 1.2);
            _pinned = new MapTarget { Kind = MapKind.Player, Name = name };
        }

        private void FindCar(int id)
        {
            var model = _feed.Model;
            if (!model.Cars.TryGetValue(id, out var car)) return;
            // A car on a train the model knows is reached by following that train. Otherwise the
            // view goes to the midpoint between the car's front and rear ends at scale 2.5 or
            // closer.
            if (car.Train != 0 && model.TrainById.ContainsKey(car.Train)) SetFollow(car.Train, true);
            else GoPlace((car.Fx + car.Rx) / 2, (car.Fz + car.Rz) / 2, 2.5);
            _pinned = new MapTarget { Kind = MapKind.Car, Index = id, Train = car.Train };
        }

        // Layers

        private bool Shown(string key)
        {
            // Maps a Shows key to its flag in the saved layers; unknown keys read as off.
            switch (key)
            {
                case "switches": return _prefs.layers.switches;
                case "signals": return _prefs.layers.signals;
                case "stations": return _prefs.layers.stations;
                case "industries": return _prefs.layers.industries;
                case "players": return _prefs.layers.players;
                case "waypoints": return _prefs.layers.waypoints;
                case "names": return _prefs.layers.names;
                case "rivers": return _prefs.layers.rivers;
                case "restrictions": return _prefs.layers.restrictions;
            }
            return false;
        }

        /// <summary>
        /// Flips the matching flag in place in `_prefs.layers`, the object the painter was given in
        /// Awake.
        /// </summary>
        private void Flip(string key)
        {
            var layers = _prefs.layers;
            switch (key)
            {
                case "switches": layers.switches = !layers.switches; break;
                case "signals": layers.signals = !layers.signals; break;
                case "stations": layers.stations = !layers.stations; break;
                case "industries": layers.industries = !layers.industries; break;
                case "players": layers.players = !layers.players; break;
                case "waypoints": layers.waypoints = !layers.waypoints; break;
                case "names": layers.names = !layers.names; break;
                case "rivers": layers.rivers = !layers.rivers; break;
                case "restrictions": layers.restrictions = !layers.restrictions; break;
            }
            // Every flip pushes the save a second into the future, so a run of clicks writes once.
            _saveAt = Time.unscaledTime + 1f;
        }

        /// <summary>
        /// The menu is placed where the chrome reports it and is as tall as its content, up to the
        /// map height minus 82 scaled units.
        /// </summary>
        private void DrawLayers(Event e, Vector2 mouse)
        {
            var menu = MapChrome.LayersMenu(_view);
            float rowH = _skin.S(32f);
            float legendH = _skin.S(20f);
            float gap = _skin.S(14f);
            // 3 headings, 14 rows (9 + 3 + 2) and 2 gaps. At scale 1 that is 60 + 448 + 28 = 536
            // units of content, plus 26 of padding.
            float height = legendH * 3 + rowH * (Shows.Length + TrackColors.Length + CarColors.Length) + gap * 2;
            float pad = _skin.S(14f);
            float padBottom = _skin.S(12f);
            float maxH = _mapLocal.height - _skin.S(82f);
            var popup = new Rect(_mapLocal.x + menu.X * _uiScale, _mapLocal.y + menu.Y * _uiScale, menu.W * _uiScale, Math.Min(height + pad + padBottom, maxH));
            _blocking.Add(popup);
            if (e.type == EventType.Repaint) _skin.Popup.Draw(popup, false, false, false, false);

            var inner = new Rect(popup.x + _skin.S(10), popup.y + pad, popup.width - _skin.S(20), popup.height - pad - padBottom);
            // The scroll view only gets a scrollbar gutter when the content is taller than the
            // visible area.
            var view = new Rect(0, 0, inner.width - (height > inner.height ? _skin.S(8) : 0), height);
            _layersScroll = GUI.BeginScrollView(inner, _layersScroll, view, false, false, GUI.skin.horizontalScrollbar, GUI.skin.verticalScrollbar);
            var local = e.mousePosition;
            bool insideScroll = inner.Contains(mouse);
            float y = 0;

            // Each heading and row moves y down by its height, so the rows stack in the order
            // listed.
            LayerHeading("Show on the map", ref y, view, legendH, e);
            foreach (var show in Shows)
            {
                if (LayerRow(show.label, Shown(show.key), false, ref y, view, rowH, e, local, insideScroll)) Flip(show.key);
            }
            y += gap;
            LayerHeading("Color the track by", ref y, view, legendH, e);
            foreach (var row in TrackColors)
            {
                if (LayerRow(row.label, _prefs.layers.track == row.key, true, ref y, view, rowH, e, local, insideScroll))
                {
                    _prefs.layers.track = row.key;
                    _saveAt = Time.unscaledTime + 1f;
                }
            }
            y += gap;
            LayerHeading("Color the cars by", ref y, view, legendH, e);
            foreach (var row in CarColors)
            {
                if (LayerRow(row.label, _prefs.layers.cars == row.key, true, ref y, view, rowH, e, local, insideScroll))
                {
                    _prefs.layers.cars = row.key;
                    _saveAt = Time.unscaledTime + 1f;
                }
            }

            GUI.EndScrollView();
        }

        /// <summary>
        /// Draws a heading at y and moves y past it.
        /// </summary>
        private void LayerHeading(string text, ref float y, Rect view, float h, Event e)
        {
            GUI.Label(new Rect(_skin.S(8), y, view.width - _skin.S(16), h), text, Vertical(_skin.Legend));
            y += h;
        }

        /// <summary>
        /// Draws a check or radio row at y, moves y past it, and returns true when a left click
        /// lands on it. The click is used up so the map underneath doesn't see it.
        /// </summary>
        private bool LayerRow(string label, bool on, bool radio, ref float y, Rect view, float rowH, Event e, Vector2 local, bool inside)
        {
            var r = new Rect(0, y, view.width, rowH);
            // y moves on before the hit test, so the row's place in the layout doesn't depend on
            // the event.
            y += rowH;
            bool hot = inside && r.Contains(local);
            if (e.type == EventType.Repaint)
            {
                if (hot) _skin.LayerHover.Draw(r, false, false, false, false);
                GUI.DrawTexture(new Rect(r.x + _skin.S(8), r.y + (rowH - _skin.S(18)) / 2f, _skin.S(18), _skin.S(18)), radio ? (on ? _skin.RadioOn : _skin.RadioOff) : (on ? _skin.CheckOn : _skin.CheckOff));
            }
            GUI.Label(new Rect(r.x + _skin.S(37), r.y, r.width - _skin.S(45), rowH), label, on ? _skin.LayerOn : _skin.LayerOff);
            if (e.type == EventType.MouseDown && e.button == 0 && hot) { e.Use(); return true; }
            return false;
        }

        // The drawer under the detectors header button: what the detectors do, whether they talk, and placing or clearing them.
        private void DrawDetectors(Event e)
        {
            // The height is added up first with the same styles, widths and spacing used for
            // drawing, so the popup background fits its content. The two passes must stay in step.
            var spots = Detectors.Current;
            bool talking = Detectors.On;
            string role = Snapshot.Role();

            float popupWidth = Math.Min(_skin.S(400f), _mapLocal.width - _skin.S(24f));
            float margin = _skin.S(18f);
            float inner = popupWidth - margin * 2;
            var popup = new Rect(_mapLocal.xMax - popupWidth - _skin.S(12f), _mapLocal.y + _skin.S(12f), popupWidth, 0f);
            float buttonH = _skin.S(36f);
            float gap = _skin.S(12f);
            float row = _skin.S(32f);
            string title = "Talking detectors";
            string about = "When a train has passed one, it calls out on the radio in a real talking detector's recorded voice: its milepost, any hot box, hot wheel (a handbrake left on) or dragging equipment by axle, then the axle count, the train's length and its speed. Players on " + DetectorChannelText() + " hear it as a voice from a mod (F9, Radio picks the channel).";

            // Only one reason is shown, in this order: no voice available, joined someone else's
            // game, voices from other mods turned off.
            string note = null;
            if (!DetectorVoice.Ready && !RadioTap.CanSpeakText)
                note = "The detectors' recorded voice is missing from the mod, and Windows' text-to-speech isn't here (Proton or Wine, say), so they stay quiet. Reinstall RailCom.";
            else if (role == "joined")
                note = "Only the host's game runs the detectors.";
            else if (!RadioTap.ModVoicesOn)
                note = "Voices from other mods is off in RailCom (F9, Radio), so the detectors stay quiet.";
            string count = spots.Count == 0 ? "No detectors on this railroad yet."
                         : spots.Count == 1 ? "1 detector on this railroad."
                         : $"{spots.Count} detectors on this railroad.";
            string hint = _placing ? "Click the track to put a detector there. Click a detector to take it away." : null;
            string clearText = "Take away every detector on this railroad?";

            // Title, description, optional note, the talk toggle row, the count line, optional
            // hint and save note, optional confirmation text, then a row of buttons.
            float height = margin + ContentHeight(_skin.TipTitle, title, inner) + _skin.S(8f) + ContentHeight(_skin.Quiet, about, inner);
            if (note != null) height += _skin.S(8f) + ContentHeight(Wrapped(_skin.WarnAmber), note, inner);
            height += gap + row + _skin.S(6f) + ContentHeight(_skin.LayerOn, count, inner);
            if (hint != null) height += _skin.S(6f) + ContentHeight(_skin.Quiet, hint, inner);
            if (_detectorNote != null) height += _skin.S(6f) + ContentHeight(_skin.WarnAmber, _detectorNote, inner);
            height += gap + (_confirmClear ? ContentHeight(_skin.Quiet, clearText, inner) + _skin.S(8f) : 0f);
            height += buttonH + margin;

            // The popup never exceeds the map height minus 24 scaled units; taller content is cut
            // off.
            popup.height = Math.Min(height, _mapLocal.height - _skin.S(24f));
            _blocking.Add(popup);
            if (e.type == EventType.Repaint) _skin.Popup.Draw(popup, false, false, false, false);

            float x = popup.x + margin, y = popup.y + margin;
            y += DrawContent(_skin.TipTitle, title, x, y, inner, e) + _skin.S(8f);
            y += DrawContent(_skin.Quiet, about, x, y, inner, e);
            if (note != null)
            {
                y += _skin.S(8f);
                y += DrawContent(Wrapped(_skin.WarnAmber), note, x, y, inner, e);
            }
            y += gap;

            var toggleRect = new Rect(x - _skin.S(8f), y, inner + _skin.S(16f), row);
            bool toggleHot = toggleRect.Contains(e.mousePosition);
            if (e.type == EventType.Repaint)
            {
                if (toggleHot) _skin.LayerHover.Draw(toggleRect, false, false, false, false);
                GUI.DrawTexture(new Rect(toggleRect.x + _skin.S(8), toggleRect.y + (row - _skin.S(18)) / 2f, _skin.S(18), _skin.S(18)), talking ? _skin.CheckOn : _skin.CheckOff);
            }
            GUI.Label(new Rect(toggleRect.x + _skin.S(37), toggleRect.y, toggleRect.width - _skin.S(45), row), "Detectors talk on the radio", talking ? _skin.LayerOn : _skin.LayerOff);
            // The detector save methods return null on success. Any other result shows the save
            // failure note.
            if (e.type == EventType.MouseDown && e.button == 0 && toggleHot) { e.Use(); _detectorNote = Detectors.SetOn(!talking) == null ? null : "Couldn't save that in detectors.json."; }
            y += row + _skin.S(6f);

            y += DrawContent(_skin.LayerOn, count, x, y, inner, e);
            if (hint != null) { y += _skin.S(6f); y += DrawContent(_skin.Quiet, hint, x, y, inner, e); }
            if (_detectorNote != null) { y += _skin.S(6f); y += DrawContent(_skin.WarnAmber, _detectorNote, x, y, inner, e); }
            y += gap;

            if (_confirmClear)
            {
                y += DrawContent(_skin.Quiet, clearText, x, y, inner, e) + _skin.S(8f);
                float bx = x;
                if (DrawButton("Take them away", _skin.Primary, ref bx, y, buttonH)) { _detectorNote = Detectors.Clear() == null ? null : "Couldn't save that in detectors.json."; _confirmClear = false; }
                // Cancel returns at once, since nothing is drawn after the button row.
                if (DrawButton("Cancel", _skin.Toggle, ref bx, y, buttonH)) { _confirmClear = false; return; }
            }
            else
            {
                float bx = x;
                if (DrawButton(_placing ? "Done" : "Place detectors", _skin.Primary, ref bx, y, buttonH))
                {
                    _placing = !_placing;
                    _detectorNote = null;
                    if (_placing) { _pinned = null; _hover = null; if (_follow != 0) SetFollow(0, false); }
                }
                // The "take all away" button only appears when detectors exist. It asks for
                // confirmation first and stops placing.
                if (spots.Count > 0 && DrawButton("Take all away", _skin.Toggle, ref bx, y, buttonH)) { _confirmClear = true; _placing = false; }
            }
        }

        // Every placed detector as a dot, with its name when zoomed in or placing: amber while talking, dim while silenced.
        private void DrawDetectorMarks(Event e)
        {
            // Draws only on Repaint and only once track data exists.
            if (e.type != EventType.Repaint || _feed.Model.Track == null) return;
            var spots = Detectors.Current;
            if (spots.Count == 0) return;
            var was = GUI.color;
            // Dots are larger while placing, so they are easier to hit and remove.
            float r = _skin.S(_placing ? 16 : 12);
            foreach (var spot in spots)
            {
                float x = _mapLocal.x + (float)(_view.SX(spot.X) * _uiScale);
                float y = _mapLocal.y + (float)(_view.SY(spot.Z) * _uiScale);
                // Dots more than one dot size outside the map area are skipped.
                if (x < _mapLocal.x - r || x > _mapLocal.xMax + r || y < _mapLocal.y - r || y > _mapLocal.yMax + r) continue;
                GUI.color = MapSkin.Ink;
                GUI.DrawTexture(new Rect(x - r / 2 - _skin.S(2), y - r / 2 - _skin.S(2), r + _skin.S(4), r + _skin.S(4)), _skin.Dot);
                GUI.color = Detectors.On ? MapSkin.Amber : MapSkin.Dim;
                GUI.DrawTexture(new Rect(x - r / 2, y - r / 2, r, r), _skin.Dot);
                // Names show while placing, or when zoomed in to scale 0.4 or more.
                if (_placing || _view.Scale >= 0.4)
                {
                    GUI.color = was;
                    _content.text = spot.Name;
                    var size = _skin.Legend.CalcSize(_content);
                    GUI.Label(new Rect(x + r / 2 + _skin.S(5f), y - size.y / 2, size.x, size.y), spot.Name, _skin.Legend);
                }
            }
            GUI.color = was;
        }

        // A click on the track puts a detector there; a click on a detector that's already there takes it away. Called from TapAt while placing.
        private void PlaceOrRemoveDetector(float x, float y)
        {
            // Clicks are given in unscaled map coordinates, and pixel distances are turned into
            // world distances by dividing by the view scale.
            var track = _feed.Model.Track;
            if (track == null) return;
            var spots = Detectors.Current;
            // The removal reach is 14 units or 12 scaled units, whichever is larger, turned into
            // world units. Example: at view scale 0.5 and UI scale 1 the reach is 14 / 0.5 = 28
            // world units. The 1e-6 floor avoids dividing by zero.
            double reach = Math.Max(14f, _skin.S(12f)) / Math.Max(_view.Scale, 1e-6);
            double wx = _view.WX(x), wz = _view.WZ(y);
            DetectorPoint hit = null;
            double bestDist = double.MaxValue;
            // The nearest detector within reach is taken, so a click between two close dots
            // removes the nearer one.
            foreach (var spot in spots)
            {
                double dist = Math.Sqrt((spot.X - wx) * (spot.X - wx) + (spot.Z - wz) * (spot.Z - wz));
                if (dist <= reach && dist < bestDist) { bestDist = dist; hit = spot; }
            }
            // A hit only removes the detector; the click never also places one.
            if (hit != null)
            {
                _detectorNote = Detectors.Remove(hit) == null ? null : "Couldn't save that in detectors.json.";
                return;
            }
            // A new detector must snap to track within 20 units or 16 scaled units, whichever is
            // larger, converted the same way. Missing the track leaves a note instead.
            double snap = Math.Max(20f, _skin.S(16f)) / Math.Max(_view.Scale, 1e-6);
            if (!DetectorPlacing.NearestTrack(track, wx, wz, snap, out var trackSpot)) { _detectorNote = "Click on the track itself."; return; }
            // There can be at most 100 detectors on a railroad.
            if (spots.Count >= 100) { _detectorNote = "That's 100 detectors, the most a railroad can have."; return; }
            // The detector takes the snapped track point rather than the raw click, with its
            // heading rounded to one decimal place.
            var added = new DetectorPoint { X = trackSpot.X, Z = trackSpot.Z, Heading = Math.Round(trackSpot.Heading, 1) };
            bool named = false;
            try { named = DetectorMileposts.Name(added, track, spots, lookNow: true); }
            catch (Exception ex) { LiveMapMod.Log?.Warning($"Live map: couldn't work out a detector's milepost: {ex.Message}"); }
            // If no milepost name can be found, whether because the lookup returned false or
            // threw, a name built from the nearby towns and places is used.
            if (!named) added.Name = DetectorPlacing.NameFor(trackSpot.X, trackSpot.Z, track.Towns, track.Places, spots);
            _detectorNote = Detectors.Add(added) == null ? null : "Couldn't save that in detectors.json.";
            if (_detectorNote == null) LiveMapMod.Log?.Info($"Live map: put a talking detector at {added.Name}");
        }

        // The drawer under the website header button: sharing status, this save's key, and the website's switches.
        private void DrawWebsite(Event e)
        {
            // The height is measured ahead of drawing, as in DrawDetectors, and both passes must
            // use the same steps.
            var settings = Settings.Current;
            var courierForStatus = Courier.Shared;
            string key = settings.key ?? "";

            float popupWidth = Math.Min(_skin.S(400f), _mapLocal.width - _skin.S(24f));
            float margin = _skin.S(18f);
            float inner = popupWidth - margin * 2;
            var popup = new Rect(_mapLocal.xMax - popupWidth - _skin.S(12f), _mapLocal.y + _skin.S(12f), popupWidth, 0f);

            string status, reason = null;
            GUIStyle statusStyle;
            string role = Snapshot.Role();
            // The status is chosen in this order: sharing turned off, no key for this save, joined
            // someone else's game, then whatever the courier reports.
            if (!settings.enabled)
            {
                status = "Sharing is off in settings.json"; statusStyle = _skin.WarnAmber;
            }
            else if (key.Length == 0)
            {
                status = "This save has no key yet"; statusStyle = _skin.WarnAmber;
                reason = "Each save has its own key. Make one for this save, then paste it on the dashboard to put it on the live map.";
            }
            else if (role == "joined")
            {
                status = "You joined someone else's game"; statusStyle = _skin.WarnAmber;
                reason = "Only the host's game shares a railroad.";
            }
            else switch (courierForStatus != null ? courierForStatus.Status : default(ShareStatus))
            {
                case ShareStatus.Sharing:
                    status = "Sharing on the live map"; statusStyle = _skin.Status;
                    reason = settings.PageUrl + (courierForStatus.Railroad != null ? "/?r=" + courierForStatus.Railroad : "");
                    break;
                case ShareStatus.Unlinked:
                    status = "Not on the website yet"; statusStyle = _skin.WarnAmber;
                    reason = "Copy your key and paste it on the dashboard. Sign in there with Discord; you need Manage Server in your Discord server.";
                    break;
                case ShareStatus.WrongKey:
                    status = "The website doesn't know this key"; statusStyle = _skin.Warn;
                    reason = "Make a new key and paste it on the dashboard.";
                    break;
                case ShareStatus.OtherSave:
                    status = "This key is another save's"; statusStyle = _skin.WarnAmber;
                    reason = (courierForStatus.StatusReason ?? "Each save needs its own key.") + " Your other saves keep their keys.";
                    break;
                case ShareStatus.Refused:
                    status = "The website turned this game away"; statusStyle = _skin.Warn;
                    reason = courierForStatus.StatusReason;
                    break;
                case ShareStatus.Unreachable:
                    status = "Can't reach the website right now"; statusStyle = _skin.WarnAmber;
                    reason = "It keeps trying.";
                    break;
                default:
                    status = "Checking with the website..."; statusStyle = _skin.Quiet;
                    break;
            }
            float buttonH = _skin.S(36f);
            float gap = _skin.S(12f);
            // When the key belongs to another save, Make-a-key replaces New key. The key label
            // says so too.
            bool otherInUse = courierForStatus != null && courierForStatus.Status == ShareStatus.OtherSave;

            string newKeyText = "Make a new key for this save? Its old one stops working, and you'll paste the new one on the dashboard. Your other saves keep theirs.";
            string controlBody = "Let the website set switches";
            float controlSwitch = _skin.S(32f);
            string controlDetail = settings.webControl ? "On: people your Discord server gives a rank that can throw switches can set them from the live map while you host. The game tells you when they do." : "Off: only players in the game set switches.";
            string talkBody = "Let the website talk on the radio";
            string talkDetail = settings.webTalk ? "On: the same people can hold Talk on the live map and talk on the radio, on the channel they pick. Players see web by their name." : "Off: nobody talks on the radio from the website.";

            // The key section appears only when a key exists. The confirmation text adds its own
            // height only while it is showing.
            float height = margin + ContentHeight(_skin.TipTitle, "Share on the website", inner) + _skin.S(8f) + ContentHeight(Wrapped(statusStyle), status, inner);
            if (reason != null) height += _skin.S(4f) + ContentHeight(_skin.Quiet, reason, inner);
            if (key.Length > 0) height += gap + _skin.S(18f) + ContentHeight(_skin.LayerOn, _showKey ? key : Masked(key), inner) + _skin.S(8f) + buttonH;
            height += gap + (_confirmNewKey ? ContentHeight(_skin.Quiet, newKeyText, inner) + _skin.S(8f) : 0f) + buttonH;
            if (key.Length > 0) height += gap + controlSwitch + _skin.S(2f) + ContentHeight(_skin.Quiet, controlDetail, inner);
            if (key.Length > 0) height += _skin.S(8f) + controlSwitch + _skin.S(2f) + ContentHeight(_skin.Quiet, talkDetail, inner);
            if (_keyProblem != null) height += _skin.S(8f) + ContentHeight(_skin.Warn, _keyProblem, inner);
            height += margin;

            popup.height = Math.Min(height, _mapLocal.height - _skin.S(24f));
            _blocking.Add(popup);
            if (e.type == EventType.Repaint) _skin.Popup.Draw(popup, false, false, false, false);

            float x = popup.x + margin, y = popup.y + margin;
            y += DrawContent(_skin.TipTitle, "Share on the website", x, y, inner, e) + _skin.S(8f);
            y += DrawContent(Wrapped(statusStyle), status, x, y, inner, e);
            if (reason != null) { y += _skin.S(4f); y += DrawContent(_skin.Quiet, reason, x, y, inner, e); }

            if (key.Length > 0)
            {
                y += gap;
                GUI.Label(new Rect(x, y, inner, _skin.S(18f)), otherInUse ? "THE KEY IN USE (ANOTHER SAVE'S)" : "THIS SAVE'S KEY", _skin.Legend);
                y += _skin.S(18f);
                y += DrawContent(_skin.LayerOn, _showKey ? key : Masked(key), x, y, inner, e) + _skin.S(8f);
                float bx = x;
                if (DrawButton(_showKey ? "Hide" : "Show", _skin.Toggle, ref bx, y, buttonH)) _showKey = !_showKey;
                // Copying shows "Copied" on the button for two seconds.
                if (DrawButton(Time.unscaledTime < _copiedUntil ? "Copied" : "Copy", _skin.Toggle, ref bx, y, buttonH))
                {
                    GUIUtility.systemCopyBuffer = key;
                    _copiedUntil = Time.unscaledTime + 2f;
                }
                y += buttonH;
            }

            y += gap;
            if (_confirmNewKey)
            {
                y += DrawContent(_skin.Quiet, newKeyText, x, y, inner, e) + _skin.S(8f);
                float bx = x;
                if (DrawButton("Make it", _skin.Primary, ref bx, y, buttonH)) MakeKey();
                if (DrawButton("Cancel", _skin.Toggle, ref bx, y, buttonH)) _confirmNewKey = false;
            }
            else
            {
                float bx = x;
                // The primary button is "make a key" when there is no key or it belongs to another
                // save; otherwise it is "open the dashboard".
                if (key.Length == 0 || otherInUse)
                {
                    if (DrawButton(otherInUse ? "Make a key for this save" : "Make a key", _skin.Primary, ref bx, y, buttonH)) MakeKey();
                }
                if (DrawButton("Open the dashboard", key.Length == 0 || otherInUse ? _skin.Toggle : _skin.Primary, ref bx, y, buttonH)) OpenDashboard();
                if (key.Length > 0 && !otherInUse && DrawButton("New key", _skin.Toggle, ref bx, y, buttonH)) _confirmNewKey = true;
            }
            y += buttonH;

            if (key.Length > 0)
            {
                y += gap;
                var controlRect = new Rect(x - _skin.S(8f), y, inner + _skin.S(16f), controlSwitch);
                bool controlHot = controlRect.Contains(e.mousePosition);
                if (e.type == EventType.Repaint)
                {
                    if (controlHot) _skin.LayerHover.Draw(controlRect, false, false, false, false);
                    GUI.DrawTexture(new Rect(controlRect.x + _skin.S(8), controlRect.y + (controlSwitch - _skin.S(18)) / 2f, _skin.S(18), _skin.S(18)), settings.webControl ? _skin.CheckOn : _skin.CheckOff);
                }
                GUI.Label(new Rect(controlRect.x + _skin.S(37), controlRect.y, controlRect.width - _skin.S(45), controlSwitch), controlBody, settings.webControl ? _skin.LayerOn : _skin.LayerOff);
                if (e.type == EventType.MouseDown && e.button == 0 && controlHot) { e.Use(); ToggleWebControl(); }
                y += controlSwitch + _skin.S(2f);
                y += DrawContent(_skin.Quiet, controlDetail, x, y, inner, e);

                y += _skin.S(8f);
                var talkRect = new Rect(x - _skin.S(8f), y, inner + _skin.S(16f), controlSwitch);
                bool talkHot = talkRect.Contains(e.mousePosition);
                if (e.type == EventType.Repaint)
                {
                    if (talkHot) _skin.LayerHover.Draw(talkRect, false, false, false, false);
                    GUI.DrawTexture(new Rect(talkRect.x + _skin.S(8), talkRect.y + (controlSwitch - _skin.S(18)) / 2f, _skin.S(18), _skin.S(18)), settings.webTalk ? _skin.CheckOn : _skin.CheckOff);
                }
                GUI.Label(new Rect(talkRect.x + _skin.S(37), talkRect.y, talkRect.width - _skin.S(45), controlSwitch), talkBody, settings.webTalk ? _skin.LayerOn : _skin.LayerOff);
                if (e.type == EventType.MouseDown && e.button == 0 && talkHot) { e.Use(); ToggleWebTalk(); }
                y += controlSwitch + _skin.S(2f);
                y += DrawContent(_skin.Quiet, talkDetail, x, y, inner, e);
            }

            if (_keyProblem != null)
            {
                y += _skin.S(8f);
                DrawContent(_skin.Warn, _keyProblem, x, y, inner, e);
            }
        }

        /// <summary>
        /// Height of the text when wrapped to the given width. A new GUIContent is allocated on
        /// every call.
        /// </summary>
        private float ContentHeight(GUIStyle style, string text, float width)
        {
            return style.CalcHeight(new GUIContent(text), width);
        }

        /// <summary>
        /// Returns the height it used, so callers can move y down by exactly that amount.
        /// </summary>
        private float DrawContent(GUIStyle style, string text, float x, float y, float width, Event e)
        {
            float h = ContentHeight(style, text, width);
            GUI.Label(new Rect(x, y, width, h), text, style);
            return h;
        }

        /// <summary>
        /// Buttons are laid out left to right. Each is as wide as its text plus 28 scaled units,
        /// and `left` moves on by that width plus an 8-unit gap.
        /// </summary>
        private bool DrawButton(string text, GUIStyle style, ref float left, float y, float height)
        {
            _content.text = text;
            float width = style.CalcSize(_content).x + _skin.S(28f);
            bool pressed = GUI.Button(new Rect(left, y, width, height), _content, style);
            left += width + _skin.S(8f);
            return pressed;
        }

        /// <summary>
        /// Wrapping, top-left copies of styles are cached per source style. Once more than 32 are
        /// cached the cache is cleared and refilled.
        /// </summary>
        private GUIStyle Wrapped(GUIStyle style)
        {
            if (_wrapped.TryGetValue(style, out var styled)) return styled;
            if (_wrapped.Count > 32) _wrapped.Clear();
            styled = new GUIStyle(style) { wordWrap = true, alignment = TextAnchor.UpperLeft };
            _wrapped[style] = styled;
            return styled;
        }

        private readonly Dictionary<GUIStyle, GUIStyle> _wrapped = new Dictionary<GUIStyle, GUIStyle>();

        /// <summary>
        /// Keys of 12 characters or fewer are fully masked. Longer keys show their first 4
        /// characters, or 7 when they start with "LM-", then dots, then their last 4.
        /// </summary>
        private static string Masked(string key)
        {
            if (key.Length <= 12) return new string('•', key.Length);
            int head = key.StartsWith("LM-") ? 7 : 4;
            return key.Substring(0, head) + "  ••••  " + key.Substring(key.Length - 4);
        }

        private void MakeKey()
        {
            // The new key is stored for this save's name. On a save error it is neither copied nor
            // announced, and the drawer shows the problem.
            string key = Settings.NewKey();
            string error = Settings.SaveKeyFor(Snapshot.SaveName(), key);
            _confirmNewKey = false;
            if (error != null)
            {
                _keyProblem = "Couldn't save the key in settings.json: " + error;
                LiveMapMod.Log?.Warning("Live map: couldn't save a new key in " + Settings.FilePath + ": " + error);
                return;
            }
            _keyProblem = null;
            // The courier is told about the new key, and the key is copied, with "Copied" shown
            // for three seconds.
            Courier.Shared?.KeyChanged();
            GUIUtility.systemCopyBuffer = key;
            _copiedUntil = Time.unscaledTime + 3f;
            LiveMapMod.Log?.Info("Live map: made a new website key for this save (saved in settings.json and copied). Paste it on " + Settings.Current.DashboardUrl);
        }

        private void ToggleWebControl()
        {
            // Flips the saved value. A save error is shown in the drawer and the setting keeps its
            // previous state.
            bool now = !Settings.Current.webControl;
            string error = Settings.SaveWebControl(now);
            if (error != null)
            {
                _keyProblem = "Couldn't save the setting in settings.json: " + error;
                LiveMapMod.Log?.Warning("Live map: couldn't save website control in " + Settings.FilePath + ": " + error);
                return;
            }
            _keyProblem = null;
            LiveMapMod.Log?.Info(now ? "Live map: website control on: people your Discord server gives a rank that can throw switches can set them from the website's map" : "Live map: website control off");
        }

        private void ToggleWebTalk()
        {
            bool now = !Settings.Current.webTalk;
            string error = Settings.SaveWebTalk(now);
            if (error != null)
            {
                _keyProblem = "Couldn't save the setting in settings.json: " + error;
                LiveMapMod.Log?.Warning("Live map: couldn't save website talk in " + Settings.FilePath + ": " + error);
                return;
            }
            _keyProblem = null;
            LiveMapMod.Log?.Info(now ? "Live map: website talk on: people your Discord server lets set switches can talk on the radio from the website's map" : "Live map: website talk off");
        }

        /// <summary>
        /// Any failure to open the browser is shown in the drawer rather than thrown.
        /// </summary>
        private void OpenDashboard()
        {
            try { Application.OpenURL(Settings.Current.DashboardUrl); }
            catch (Exception e) { _keyProblem = "Couldn't open the browser: " + e.Message; }
        }

        private void DrawTip(Event e)
        {
            // Pinned targets take priority over hovered ones. The tip is drawn only on Repaint.
            var target = _pinned ?? _hover;
            if (target == null || e.type != EventType.Repaint) return;
            var tip = MapInfo.Tip(_feed.Model, target);
            if (tip == null) return;

            float tipX, tipY;
            // A hovered car is anchored at the mouse point saved by Hover. Everything else is
            // anchored where the painter places it, and no tip is drawn when the painter finds no
            // place.
            if (target.Kind == MapKind.Car && target != _pinned) { tipX = target.X; tipY = target.Y; }
            else if (!_painter.TargetPoint(_view, target, out tipX, out tipY)) return;

            float maxW = _skin.S(270f), padX = _skin.S(14f);
            float bodyW = 0;
            var lines = new List<(TipLine line, GUIStyle style, float height)>();
            float titleH, modelH;
            // The width is the widest of the title, model line and body lines, each capped at 270
            // scaled units minus padding. Gauge rows use the widest gauge name plus 102 units for
            // the bar and percent.
            bodyW = Math.Max(bodyW, MeasureLine(_skin.TipTitle, tip.Title ?? "", maxW - padX * 2, out titleH));
            modelH = 0;
            if (!string.IsNullOrEmpty(tip.Model)) bodyW = Math.Max(bodyW, MeasureLine(_skin.TipModel, tip.Model, maxW - padX * 2, out modelH));
            float gauges = 0;
            // All gauge labels share one column width, so their bars line up.
            foreach (var l in tip.Lines) if (l.Kind == TipLineKind.Gauge) { _content.text = l.Text; gauges = Math.Max(gauges, _skin.GaugeName.CalcSize(_content).x); }
            foreach (var line in tip.Lines)
            {
                var style = line.Kind switch
                {
                    TipLineKind.Warn => _skin.TipWarn,
                    TipLineKind.Heading => _skin.TipHeading,
                    TipLineKind.State => _skin.TipState,
                    _ => _skin.TipLine,
                };
                if (line.Kind == TipLineKind.Gauge)
                {
                    lines.Add((line, _skin.GaugeName, _skin.S(21f)));
                    bodyW = Math.Max(bodyW, gauges + _skin.S(102f));
                    continue;
                }
                float w = MeasureLine(style, line.Text, maxW - padX * 2, out float h);
                if (line.Kind == TipLineKind.State) w += _skin.S(17f);
                bodyW = Math.Max(bodyW, w);
                lines.Add((line, style, h));
            }

            float height = _skin.S(12f) + titleH + (modelH > 0 ? _skin.S(2) + modelH + _skin.S(6f) : _skin.S(4f));
            foreach (var (line, style, h) in lines)
            {
                height += h;
                if (line.Kind == TipLineKind.Train) height += _skin.S(8f) + _skin.S(9f);
                else if (line.Kind == TipLineKind.Heading) height += _skin.S(6);
                else if (line.Kind == TipLineKind.State) height += _skin.S(5);
            }
            height += _skin.S(13f);
            float width = Mathf.Ceil(bodyW + padX * 2);

            // Placed beside the target, flipped to the other side when it wouldn't fit there.
            float mx = _mapLocal.x + tipX * _uiScale, my = _mapLocal.y + tipY * _uiScale;
            float x = mx + _skin.S(16);
            float y = my + _skin.S(16);
            if (x + width > _mapLocal.xMax - _skin.S(8)) x = mx - width - _skin.S(16);
            if (y + height > _mapLocal.yMax - _skin.S(8)) y = my - height - _skin.S(16);
            // The tip is kept 8 units inside the map. The Max keeps Clamp's upper bound from
            // falling below its lower bound when the tip is larger than the map, in which case it
            // sticks to the top left.
            x = Mathf.Round(Mathf.Clamp(x, _mapLocal.x + _skin.S(8), Math.Max(_mapLocal.x + _skin.S(8), _mapLocal.xMax - width - _skin.S(8))));
            y = Mathf.Round(Mathf.Clamp(y, _mapLocal.y + _skin.S(8), Math.Max(_mapLocal.y + _skin.S(8), _mapLocal.yMax - height - _skin.S(8))));
            var box = new Rect(x, y, width, height);
            _skin.Tip.Draw(box, false, false, false, false);

            float ty = y + _skin.S(12f);
            float bw = width - padX * 2;
            GUI.Label(new Rect(x + padX, ty, bw, titleH), tip.Title, _skin.TipTitle);
            ty += titleH;
            if (modelH > 0)
            {
                ty += _skin.S(2);
                GUI.Label(new Rect(x + padX, ty, bw, modelH), tip.Model, _skin.TipModel);
                ty += modelH + _skin.S(6f);
            }
            else ty += _skin.S(4f);
            foreach (var (line, style, h) in lines)
            {
                if (line.Kind == TipLineKind.Gauge)
                {
                    Gauge(new Rect(x + padX, ty, bw, h), line, gauges, _skin.S(52f));
                    ty += h;
                    continue;
                }
                if (line.Kind == TipLineKind.Train)
                {
                    ty += _skin.S(8f);
                    GUI.DrawTexture(new Rect(x + padX, ty, bw, 1), _skin.Separator);
                    ty += _skin.S(9f);
                    GUI.Label(new Rect(x + padX, ty, bw, h), line.Text, style);
                    ty += h;
                    continue;
                }
                if (line.Kind == TipLineKind.State)
                {
                    ty += _skin.S(5);
                    var dot = new Rect(x + padX, ty + h / 2f - _skin.S(4.5f), _skin.S(9), _skin.S(9));
                    var wasColor = GUI.color;
                    GUI.color = MapSkin.C(line.Tone);
                    GUI.DrawTexture(dot, _skin.Dot);
                    GUI.color = wasColor;
                    var toneStyle = new GUIStyle(style);
                    toneStyle.normal.textColor = MapSkin.C(line.Tone);
                    GUI.Label(new Rect(dot.xMax + _skin.S(8), ty, bw - _skin.S(17), h), line.Text, toneStyle);
                    ty += h;
                    continue;
                }
                if (line.Kind == TipLineKind.Heading) ty += _skin.S(6);
                GUI.Label(new Rect(x + padX, ty, bw, h), line.Text, style);
                ty += h;
            }

        }

        /// <summary>
        /// The width is capped first and the height computed at that width, so long lines wrap and
        /// grow taller instead of widening the tip.
        /// </summary>
        private float MeasureLine(GUIStyle style, string text, float maxWidth, out float height)
        {
            _content.text = text;
            float width = Math.Min(style.CalcSize(_content).x, maxWidth);
            height = style.CalcHeight(_content, width);
            return width;
        }

        // A gauge row: the factor's name, its bar, and the whole percent.
        private void Gauge(Rect r, TipLine line, float labelWidth, float barWidth)
        {
            // Draws the label in the given column, a 52-unit bar and the rounded percent. Example:
            // 37.6% fills 0.376 of the bar and reads "38%".
            GUI.Label(new Rect(r.x, r.y, labelWidth, r.height), line.Text, Vertical(_skin.GaugeName));
            var bar = new Rect(r.x + labelWidth + _skin.S(8), r.y + r.height / 2 - _skin.S(3), barWidth, _skin.S(6));
            if (Event.current.type == EventType.Repaint)
            {
                var was = GUI.color;
                GUI.color = new Color(1, 1, 1, 0.1f);
                DrawBar(bar);
                GUI.color = MapSkin.C(line.Tone);
                // The fill is never narrower than the bar is tall, so 0% still shows a small cap.
                // The percent is clamped to 0 to 100 for the fill only.
                DrawBar(new Rect(bar.x, bar.y, Mathf.Max(bar.height, bar.width * Mathf.Clamp01(line.Percent / 100f)), bar.height));
                GUI.color = was;
            }
            // Gauges flagged Empty show their percent in red.
            GUI.Label(new Rect(bar.xMax + _skin.S(8), r.y, _skin.S(40), r.height), Mathf.RoundToInt(line.Percent) + "%", Vertical(line.Empty ? _skin.GaugeValueRed : _skin.GaugeValue));
        }

        /// <summary>
        /// Draws a bar rectangle in the skin's bar style, tinted by the current GUI.color.
        /// </summary>
        private void DrawBar(Rect r) => _skin.BarStyle.Draw(r, false, false, false, false);

        /// <summary>
        /// Draws the side panel: players online when the painter shows players, then a card for
        /// each train. The followed train's card is followed by its consist. The total height is
        /// added up first to size the scroll view.
        /// </summary>
        private void DrawPanel(Event e, Vector2 mouse)
        {
            var model = _feed.Model;
            var area = _panelLocal;
            _blocking.Add(area);
            if (e.type == EventType.Repaint) GUI.DrawTexture(new Rect(area.x, area.y, 1, area.height), _skin.Separator);

            float pad = _skin.S(16f);
            var inner = new Rect(area.x + 1, area.y, area.width - 1, area.height);
            float width = inner.width - pad * 2 - _skin.S(8f);

            // The rows are reused for every event of the frame, so the heights measured here match
            // what gets drawn.
            if (_rowsFrame != Time.frameCount) { _rowsFrame = Time.frameCount; _rows = MapInfo.Trains(model); }
            var rows = _rows;
            // When players are hidden on the map, they are left out of the panel too.
            var players = _painter.PlayersShown() ? model.Players : new List<MapPlayer>();

            float height = 0;
            height += _skin.S(22);
            float playerH = _skin.S(65);
            if (players.Count > 0) height += _skin.S(30) + players.Count * (playerH + _skin.S(8)) + _skin.S(14);
            height += _skin.S(32);

            var heights = new List<float>();
            foreach (var row in rows)
            {
                float h = TrainHeight(row, width);
                // The followed train's card grows by its consist height, matching what the drawing
                // loop adds below the card.
                if (row.Id == _follow && model.TrainById.TryGetValue(row.Id, out var followed))
                    h += ConsistHeight(MapInfo.Consist(model, followed), width);
                heights.Add(h);
                height += h + _skin.S(10);
            }
            if (rows.Count == 0) height += _skin.S(70);

            var view = new Rect(0, 0, inner.width - _skin.S(8), height);
            // The content width leaves 8 scaled units for the scrollbar whether or not it shows.
            _panelScroll = GUI.BeginScrollView(inner, _panelScroll, view, false, false, GUI.skin.horizontalScrollbar, GUI.skin.verticalScrollbar);
            var local = e.mousePosition;
            bool insideScroll = inner.Contains(mouse);
            float y = _skin.S(22f);

            if (players.Count > 0)
            {
                GUI.Label(new Rect(_skin.S(24), y, width, _skin.S(20)), "Players online", _skin.SectionTitle);
                y += _skin.S(30);
                foreach (var player in players)
                {
                    var r = new Rect(pad, y, width, playerH);
                    bool hot = insideScroll && r.Contains(local);
                    if (e.type == EventType.Repaint)
                    {
                        (hot ? _skin.RowHover : _skin.Row).Draw(r, false, false, false, false);
                        var dot = new Rect(r.x + _skin.S(14), r.y + _skin.S(17), _skin.S(10), _skin.S(10));
                        var was = GUI.color;
                        GUI.color = new Color(MapSkin.Moon.r, MapSkin.Moon.g, MapSkin.Moon.b, 0.16f);
                        GUI.DrawTexture(new Rect(dot.x - _skin.S(3), dot.y - _skin.S(3), dot.width + _skin.S(6), dot.height + _skin.S(6)), _skin.Dot);
                        // A player's dot is amber while their name is in the model's on-air list,
                        // and Moon otherwise.
                        GUI.color = model.OnAir.Contains(player.Name) ? MapSkin.Amber : MapSkin.Moon;
                        GUI.DrawTexture(dot, _skin.Dot);
                        GUI.color = was;
                    }
                    float tx = r.x + _skin.S(38);
                    GUI.Label(new Rect(tx, r.y + _skin.S(10), r.xMax - tx - _skin.S(14), _skin.S(24)), player.Name, Vertical(_skin.PlayerName));
                    GUI.Label(new Rect(tx, r.y + _skin.S(34), r.xMax - tx - _skin.S(14), _skin.S(20)), model.PlayerPlace(player, out _), Vertical(_skin.PlayerWhere));
                    if (e.type == EventType.MouseDown && e.button == 0 && hot) { FindPlayer(player.Name); e.Use(); }
                    y += playerH + _skin.S(8);
                }
                y += _skin.S(14);
            }

            GUI.Label(new Rect(_skin.S(24), y, width, _skin.S(20)), "Trains on the line", _skin.SectionTitle);
            y += _skin.S(32);
            if (rows.Count == 0)
            {
                GUI.Label(new Rect(_skin.S(24), y, width - _skin.S(8), _skin.S(60)), model.Track == null ? "" : "No trains are out right now.", _skin.Quiet);
            }
            for (int i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                bool followed = row.Id == _follow;
                float cardH = TrainHeight(row, width);
                var card = new Rect(pad, y, width, cardH);
                bool hot = insideScroll && card.Contains(local);
                DrawTrain(e, row, card, followed, hot);
                // Clicking a card follows the train and zooms to it. Clicking the followed train's
                // card stops following.
                if (e.type == EventType.MouseDown && e.button == 0 && hot) { SetFollow(followed ? 0 : row.Id, !followed); e.Use(); }
                y += cardH;
                if (followed && model.TrainById.TryGetValue(row.Id, out var train))
                {
                    var lines = MapInfo.Consist(model, train);
                    var crect = new Rect(pad, y, width, ConsistHeight(lines, width));
                    DrawConsist(e, lines, crect, insideScroll, local);
                    y += crect.height;
                }
                y += _skin.S(10f);
            }
            GUI.EndScrollView();
        }

        /// <summary>
        /// Empty or null text takes no height.
        /// </summary>
        private float TextHeight(GUIStyle style, string text, float width)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            _content.text = text;
            return style.CalcHeight(_content, width);
        }

        private float TrainHeight(TrainRow row, float width)
        {
            // Must mirror DrawTrain line for line: the name beside the speed, meta, destination,
            // warning, wear and gauge rows, with the same gaps. Otherwise cards overlap or leave
            // gaps.
            float inner = width - _skin.S(54f);
            _content.text = row.Speed;
            float speedW = _skin.TrainSpeed.CalcSize(_content).x;
            float h = _skin.S(14);
            h += Math.Max(TextHeight(_skin.TrainName, row.Name, inner - speedW - _skin.S(12f)), _skin.S(22));
            h += _skin.S(3) + TextHeight(_skin.Meta, row.Meta, inner);
            if (row.To != null) h += _skin.S(1f) + TextHeight(_skin.To, row.To, inner);
            if (row.Warn != null) h += _skin.S(5) + TextHeight(_skin.Warn, row.Warn, inner);
            if (row.Wear != null) h += _skin.S(5) + TextHeight(_skin.Wear, row.Wear, inner);
            if (row.Gauges.Count > 0) h += _skin.S(9) + GaugeRows(row, inner) * _skin.S(22);
            return h + _skin.S(15);
        }

        private int GaugeRows(TrainRow row, float width)
        {
            // Simulates the same wrap as DrawTrain's gauge loop. Example: two gauges 150 wide in
            // 300 of room give 150 + 16 = 166, and 166 + 150 > 300 starts a second row, so 2 rows.
            int rows = 1;
            float across = 0;
            foreach (var g in row.Gauges)
            {
                float w = GaugeWidth(g);
                // The first gauge in a row never wraps, even when it is wider than the room.
                if (across > 0 && across + w > width) { rows++; across = 0; }
                across += w + _skin.S(16);
            }
            return rows;
        }

        /// <summary>
        /// A gauge's width is its label plus 102 scaled units for the bar, gaps and percent.
        /// </summary>
        private float GaugeWidth(TipLine g)
        {
            _content.text = g.Text;
            return _skin.GaugeName.CalcSize(_content).x + _skin.S(102);
        }

        private void DrawTrain(Event e, TrainRow row, Rect card, bool followed, bool over)
        {
            if (e.type == EventType.Repaint)
            {
                (followed ? _skin.RowOn : (over ? _skin.RowHover : _skin.Row)).Draw(card, false, false, false, false);
            }
            float inner = card.width - _skin.S(54);
            float x = card.x + _skin.S(38);

            // The speed sits to the right of the name.
            _content.text = row.Speed;
            // The speed is measured first, so the name wraps in whatever width is left to its
            // left.
            var speedSize = (row.Moving ? _skin.TrainSpeedMoving : _skin.TrainSpeed).CalcSize(_content);
            float top = card.y + _skin.S(14);
            float nameHeight = Math.Max(TextHeight(_skin.TrainName, row.Name, inner - speedSize.x - _skin.S(12f)), _skin.S(22));
            if (e.type == EventType.Repaint)
            {
                var dot = new Rect(card.x + _skin.S(16), top + _skin.S(11f) - _skin.S(5f), _skin.S(10), _skin.S(10));
                var was = GUI.color;
                if (row.Moving)
                {
                    GUI.color = new Color(MapSkin.Amber.r, MapSkin.Amber.g, MapSkin.Amber.b, 0.16f);
                    GUI.DrawTexture(new Rect(dot.x - _skin.S(4), dot.y - _skin.S(4), dot.width + _skin.S(8), dot.height + _skin.S(8)), _skin.Dot);
                    GUI.color = MapSkin.Amber;
                }
                else GUI.color = new Color(MapSkin.Dim.r, MapSkin.Dim.g, MapSkin.Dim.b, 0.55f);
                GUI.DrawTexture(dot, _skin.Dot);
                GUI.color = was;
            }
            GUI.Label(new Rect(x, top, inner - speedSize.x - _skin.S(12f), nameHeight), row.Name, _skin.TrainName);
            GUI.Label(new Rect(card.xMax - _skin.S(16) - speedSize.x, top + _skin.S(1f), speedSize.x, speedSize.y), row.Speed, row.Moving ? _skin.TrainSpeedMoving : _skin.TrainSpeed);
            top += nameHeight + _skin.S(3);
            float h = TextHeight(_skin.Meta, row.Meta, inner);
            GUI.Label(new Rect(x, top, inner, h), row.Meta, _skin.Meta);
            top += h;
            if (row.To != null)
            {
                top += _skin.S(1);
                h = TextHeight(_skin.To, row.To, inner);
                GUI.Label(new Rect(x, top, inner, h), row.To, _skin.To);
                top += h;
            }
            if (row.Warn != null)
            {
                top += _skin.S(5f);
                var style = row.WarnTone == MapColor.Red ? _skin.Warn : _skin.WarnAmber;
                h = TextHeight(style, row.Warn, inner);
                GUI.Label(new Rect(x, top, inner, h), row.Warn, style);
                top += h;
            }
            if (row.Wear != null)
            {
                top += _skin.S(5f);
                h = TextHeight(_skin.Wear, row.Wear, inner);
                GUI.Label(new Rect(x, top, inner, h), row.Wear, _skin.Wear);
                top += h;
            }
            if (row.Gauges.Count > 0)
            {
                top += _skin.S(9f);
                float across = 0;
                foreach (var g in row.Gauges)
                {
                    float w = GaugeWidth(g);
                    // Gauges flow left to right and wrap onto 22-unit rows, the same rule
                    // GaugeRows counts.
                    if (across > 0 && across + w > inner) { across = 0; top += _skin.S(22); }
                    _content.text = g.Text;
                    Gauge(new Rect(x + across, top, w, _skin.S(20)), g, _skin.GaugeName.CalcSize(_content).x, _skin.S(52));
                    across += w + _skin.S(16);
                }
            }
        }

        /// <summary>
        /// 16 scaled units of padding plus each car's row height.
        /// </summary>
        private float ConsistHeight(List<ConsistRow> lines, float width)
        {
            float h = _skin.S(16);
            foreach (var line in lines) h += CarRowHeight(line);
            return h;
        }

        /// <summary>
        /// 34 units per car, plus 19 for each optional detail or problem line.
        /// </summary>
        private float CarRowHeight(ConsistRow l) => _skin.S(34) + (string.IsNullOrEmpty(l.Line) ? 0 : _skin.S(19)) + (string.IsNullOrEmpty(l.Problem) ? 0 : _skin.S(19));

        private void DrawConsist(Event e, List<ConsistRow> lines, Rect rect, bool inside, Vector2 local)
        {
            // The consist background starts 4 units below the card so there is a visible gap
            // between them.
            if (e.type == EventType.Repaint)
            {
                _skin.Consist.Draw(new Rect(rect.x, rect.y + _skin.S(4f), rect.width, rect.height - _skin.S(4f)), false, false, false, false);
            }
            float y = rect.y + _skin.S(10f);
            foreach (var line in lines)
            {
                float rowH = CarRowHeight(line);
                var r = new Rect(rect.x + _skin.S(6f), y, rect.width - _skin.S(12f), rowH);
                bool hot = inside && r.Contains(local);
                if (e.type == EventType.Repaint && hot) _skin.ConsistHover.Draw(r, false, false, false, false);
                float x = r.x + _skin.S(10);
                float w = r.width - _skin.S(20);
                float condW = line.Condition.HasValue ? _skin.S(72) : 0f;
                GUI.Label(new Rect(x, r.y + _skin.S(7), w - condW - _skin.S(10), _skin.S(20)), line.Title, Vertical(_skin.ConsistTitle));
                if (line.Condition.HasValue)
                {
                    // Level 2 turns the condition text red using a fresh style copy, so the shared
                    // style isn't changed.
                    int level = MapInfo.ConditionLevel(line.Condition.Value);
                    var bar = new Rect(r.xMax - _skin.S(10) - condW, r.y + _skin.S(14), _skin.S(30), _skin.S(6));
                    if (e.type == EventType.Repaint)
                    {
                        var was = GUI.color;
                        GUI.color = new Color(1, 1, 1, 0.1f);
                        DrawBar(bar);
                        GUI.color = MapSkin.C(MapInfo.LevelColor(level));
                        DrawBar(new Rect(bar.x, bar.y, Mathf.Max(bar.height, bar.width * Mathf.Clamp01(line.Condition.Value / 100f)), bar.height));
                        GUI.color = was;
                    }
                    var condStyle = level == 2 ? new GUIStyle(_skin.ConsistCond) : _skin.ConsistCond;
                    if (level == 2) condStyle.normal.textColor = MapSkin.Red;
                    GUI.Label(new Rect(bar.xMax + _skin.S(6), r.y + _skin.S(7), _skin.S(36), _skin.S(20)), line.Condition.Value + "%", condStyle);
                }
                float lineY = r.y + _skin.S(27);
                if (!string.IsNullOrEmpty(line.Line))
                {
                    GUI.Label(new Rect(x, lineY, w, _skin.S(19)), line.Line, Vertical(_skin.ConsistLine));
                    lineY += _skin.S(19);
                }
                if (!string.IsNullOrEmpty(line.Problem))
                    GUI.Label(new Rect(x, lineY, w, _skin.S(19)), line.Problem, Vertical(line.Level == 2 ? _skin.ConsistWarn : _skin.ConsistWarnAmber));
                if (e.type == EventType.MouseDown && e.button == 0 && hot)
                {
                    // Clicking a car row pins that car. Following is not changed.
                    _pinned = new MapTarget { Kind = MapKind.Car, Index = line.Id };
                    e.Use();
                }
                y += rowH;
            }
        }

        private void DrawGrip(Event e, Vector2 mouse, float w, float h, int controlId)
        {
            // The grip is an 18-unit square in the bottom-right corner of the window, in
            // window-local coordinates.
            float s = _skin.S(18f);
            var grip = new Rect(w - s, h - s, s, s);
            _blocking.Add(grip);
            switch (e.type)
            {
                case EventType.Repaint:
                    var was = GUI.color;
                    GUI.color = new Color(MapSkin.Haze.r, MapSkin.Haze.g, MapSkin.Haze.b, _resizing || grip.Contains(mouse) ? 0.9f : 0.45f);
                    for (int i = 0; i < 3; i++)
                    {
                        float k = _skin.S(3 + i * 4);
                        GUI.DrawTexture(new Rect(grip.xMax - _skin.S(5) - k + _skin.S(3), grip.yMax - _skin.S(5), _skin.S(2), _skin.S(2)), _skin.White);
                        GUI.DrawTexture(new Rect(grip.xMax - _skin.S(5), grip.yMax - _skin.S(5) - k + _skin.S(3), _skin.S(2), _skin.S(2)), _skin.White);
                    }
                    GUI.color = was;
                    break;
                case EventType.MouseDown:
                    if (e.button != 0 || !grip.Contains(mouse)) return;
                    _resizing = true;
                    GUIUtility.hotControl = controlId;
                    e.Use();
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl != controlId || !_resizing) return;
                    // The wanted size puts the corner under the cursor plus half the grip, never
                    // below the scaled minimum. OnGUI applies it before drawing the window.
                    _wantSize = new Vector2(Math.Max(_skin.S(MinWidth), mouse.x + s / 2), Math.Max(_skin.S(MinHeight), mouse.y + s / 2));
                    e.Use();
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl != controlId || !_resizing) return;
                    GUIUtility.hotControl = 0;
                    _resizing = false;
                    // Release commits the pending size to the window and schedules the prefs save
                    // for a second later.
                    if (_wantSize.x > 0)
                    {
                        _window.width = _wantSize.x;
                        _window.height = _wantSize.y;
                        _wantSize = Vector2.zero;
                    }
                    _saveAt = Time.unscaledTime + 1f;
                    e.Use();
                    break;
            }
        }

        /// <summary>
        /// The view size the background was last baked at. OnGUI sets `_backW` to -1 to force a
        /// rebake after a scale change.
        /// </summary>
        private float _backW, _backH;
        /// <summary>
        /// The view scale seen on the last render. Any change stamps `_zoomedAt`, which the
        /// layer-reuse check reads.
        /// </summary>
        private double _zoomScale;

    }
}
