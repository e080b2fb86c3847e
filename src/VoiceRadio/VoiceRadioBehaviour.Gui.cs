using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace VoiceRadio
{
    /// <summary>
    /// The in-game half: capture the microphone and fly it to the right seats; take what the others
    /// send and speak it where each voice belongs (where they are, or in your head over the radio).
    /// </summary>
    public sealed partial class VoiceRadioBehaviour : MonoBehaviour
    {
        /// <summary>
        /// One voice to draw this frame: an on-screen tag (Screen and Radio set) or an edge arrow
        /// (Right set).
        /// </summary>
        private struct TagItem
        {
            public Peer Peer;
            public Vector3 Screen;
            public float Distance;
            public bool Radio;
            public float Alpha;
            public bool Right;
        }

        /// <summary>Tears down what the UI holds: the paused game keys, the radio panel, the blockers and the theme.</summary>
        private void DestroyUi()
        {
            // The flag is cleared before the bridge call, so a throwing call still leaves us not
            // holding the game's keys.
            if (_gameKeysPaused)
            {
                _gameKeysPaused = false;
                try { GameBridge.SetGameKeysPaused(false); } catch { /* keys may already be gone */ }
            }
            DestroyRadioPanel();
            DestroyOrdersBlocker();
            if (_blocker != null) _blocker.Destroy();
            _blocker = null;
            if (_theme != null) _theme.Destroy();
        }

        /// <summary>Per frame: the menu hotkey (while nothing's being typed), the radio panel toggle, reset of a text field once the menu is closed, holding the game's keys while one of our fields is typed into, and the key-capture listener for a rebind.</summary>
        private void UpdateUiInput()
        {
            if (_settings == null) return;

            // While a rebind listens, the rest of the input is skipped, so the key pressed to bind
            // can't also toggle the menu or the panel in the same frame.
            if (_rebinding != null)
            {
                string key = PttBinding.CaptureAny();
                // A null result keeps the rebind waiting across frames; "CANCEL" ends it with the
                // binding unchanged.
                if (key == null) return;                       // no key yet
                if (key != "CANCEL")
                {
                    switch (_rebinding)
                    {
                        case "prox": _settings.proximityKey = key; break;
                        case "radio": _settings.radioKey = key; break;
                        case "menu": _settings.menuKey = key; break;
                        case "panel": _settings.radioPanelKey = key; break;
                    }
                    MarkDirty();
                    // Conflicts are read again so the nudges match the key just bound.
                    RefreshConflicts();
                }
                _rebinding = null;
                return;
            }

            bool typing = false;
            // If the bridge throws, typing stays false and the hotkeys keep working.
            try { typing = GameBridge.IsTextInputFocused(); } catch { /* bridge gone */ }

            // The menu-open hotkey must never fire while something else owns the keyboard, our
            // own text fields included
            if (!typing && !_fieldFocused && PttBinding.WasPressedThisFrame(_settings.menuKey))
            {
                _menuOpen = !_menuOpen;
                if (_menuOpen) RefreshConflicts();             // find the game's other bindings on your keys, for the nudges
            }
            // The handheld radio panel: its own toggle
            if (!typing && !_fieldFocused && _world && PttBinding.WasPressedThisFrame(_settings.radioPanelKey))
                ToggleRadioPanel();

            UpdateRadioPanelInput();

            // With the menu closed nothing of ours is being typed into: give up the text field
            if (!_menuOpen && (_fieldFocused || _nameEditIndex >= 0)) StopTyping();

            // Game keys: off while one of our text boxes is being typed into.
            bool shouldPause = _menuOpen && _fieldFocused;
            // The bridge is called only when the wanted state changes, not every frame. On failure
            // the flag still takes the new state, so the call isn't retried each frame.
            if (shouldPause != _gameKeysPaused)
            {
                _gameKeysPaused = shouldPause;
                try { GameBridge.SetGameKeysPaused(shouldPause); }
                catch (Exception e) { Log.WarnOnce("game-keys", $"Couldn't hold the game's keys while typing: {e.GetType().Name}"); }
            }
        }

        private void StopTyping()
        {
            _fieldFocused = false;
            _nameEditIndex = -1;
            GUIUtility.keyboardControl = 0;      // give the keyboard back to the game
        }

        private void RefreshConflicts()
        {
            _proxConflicts = SafeConflicts(_settings.proximityKey);
            _radioConflicts = SafeConflicts(_settings.radioKey);
            _menuConflicts = SafeConflicts(_settings.menuKey);
            _panelConflicts = SafeConflicts(_settings.radioPanelKey);
        }

        private static List<string> SafeConflicts(string binding)
        {
            // A failure gives an empty list, so the window shows no nudges instead of breaking.
            try { return GameBridge.FindConflicts(binding); }
            catch (Exception e) { Log.WarnOnce("conflicts", $"Couldn't read the game's key bindings: {e.GetType().Name}"); return new List<string>(0); }
        }

        private void OnGUI()
        {
            if (_settings == null || _theme == null) return;

            // Built once per scale, and retried on a timer if a build ever fails instead of trying every frame.
            float scale = Mathf.Max(0.75f, Screen.height / 1080f) * _settings.uiScale;
            // Snapped to steps of 0.05 so a small resize doesn't rebuild the theme. Example: 1440
            // / 1080 = 1.333 at uiScale 1 gives 1.35; a 720-high screen gives 0.667, lifted to
            // 0.75.
            scale = Mathf.Round(scale * 20f) / 20f;
            if (!_theme.Ready || Math.Abs(_theme.Scale - scale) > 0.001f)
            {
                // Until the retry time passes, nothing at all is drawn.
                if (Time.unscaledTime < _themeRetryAt) return;
                try { _theme.Build(scale, GUI.skin); }
                catch (Exception e)
                {
                    _themeRetryAt = Time.unscaledTime + 5f;
                    Log.WarnOnce("theme", $"Couldn't build the UI theme: {e.GetType().Name}: {e.Message}");
                    return;
                }
            }

            UiTheme ui = _theme;
            // Skin and colors are restored in finally, so the game's own IMGUI never keeps our
            // skin, even when drawing throws.
            GUISkin savedSkin = GUI.skin;
            Color savedColor = GUI.color, savedBg = GUI.backgroundColor;
            GUI.skin = ui.Skin;
            try
            {
                float now = Time.unscaledTime;
                if (_world && Event.current.type == EventType.Repaint)
                {
                    // DrawHud sets _hudBottom; it doesn't run here, so the value is cleared by
                    // hand.
                    if (!_settings.showOverlay) _hudBottom = 0f;     // without the overlay there is no stack
                    // Tags are drawn before the stack, so the edge arrows use the stack bottom
                    // from the previous repaint.
                    if (_settings.showOverheadTags) DrawOverheadTags(now);
                    if (_settings.showOverlay) DrawHud(now);          // the loop-status stack
                    if (!_menuOpen && now < _hintUntil) DrawHint();
                }

                // Our radio panel: its own window, not gated on the overlay.
                if (RadioPanelShown) DrawRadioPanel(now);

                // The update toast sits below the key hint while that is up.
                bool hinted = _world && now < _hintUntil;
                // 70 is the key hint's top; 120 clears the 40-high hint. The toast then pushes the
                // notices down another 48 (40 high plus 8).
                float toastTop = ui.S(hinted ? 120f : 70f);
                if (!_menuOpen && now < _updateToastUntil && Event.current.type == EventType.Repaint)
                {
                    DrawUpdateToast(hinted);
                    toastTop += ui.S(48f);
                }

                // Scripted dispatches, under the toast
                if (_world && Notices.Shown.Count > 0 && Event.current.type == EventType.Repaint)
                    DrawNotices(now, toastTop);

                // Unlike the cards above, this runs on every event, not only Repaint.
                DrawOrders(now);

                if (_menuOpen)
                {
                    // A bare click somewhere else means "I'm done typing": give the keys back
                    if (_fieldFocused && Event.current.rawType == EventType.MouseDown && !_windowRect.Contains(Event.current.mousePosition))
                        StopTyping();

                    // A negative x is taken as a window never placed.
                    if (_windowRect.x < 0) { _windowRect.x = ui.S(80f); _windowRect.y = ui.S(80f); }
                    // height follows the screen
                    _windowRect.width = ui.S(540f);
                    // Example at scale 1 on a 720-high screen: min(690, 720 - 40) = 680.
                    _windowRect.height = Mathf.Min(ui.S(690f), Screen.height - ui.S(40f));
                    _windowRect = GUI.Window(WindowId, _windowRect, DrawWindow, GUIContent.none, ui.Window);
                    // Pulls a dragged window back onto the screen. Max(0, …) keeps the range valid
                    // when the window is wider than the screen.
                    _windowRect.x = Mathf.Clamp(_windowRect.x, 0f, Mathf.Max(0f, Screen.width - _windowRect.width));
                    _windowRect.y = Mathf.Clamp(_windowRect.y, 0f, Mathf.Max(0f, Screen.height - _windowRect.height));
                }
            }
            catch (Exception e)
            {
                Log.WarnOnce("ongui", $"UI problem: {e.GetType().Name}: {e.Message}");
            }
            finally
            {
                GUI.skin = savedSkin;
                GUI.color = savedColor;
                GUI.backgroundColor = savedBg;
            }

            // Runs once per frame on Repaint, after the window has settled this frame's rect.
            if (Event.current != null && Event.current.type == EventType.Repaint)
            {
                UpdateBlocker();
                UpdateRadioBlocker();
                UpdateOrdersBlocker();
            }
        }

        private void UpdateBlocker()
        {
            if (_blocker == null) return;
            if (_menuOpen)
            {
                _blocker.Create(transform);
                _blocker.Show(_windowRect);
            }
            else
            {
                _blocker.Hide();
            }
        }

        private GUIContent Content(string text)
        {
            // One shared GUIContent is reused, so no new one is made per call. The result is
            // overwritten by the next call, so use it first.
            _content.text = text;
            _content.image = null;
            return _content;
        }

        /// <summary>
        /// Scales the existing alpha rather than replacing it: 0.8 with a = 0.5 gives 0.4.
        /// </summary>
        private static Color WithAlpha(Color c, float a) => new Color(c.r, c.g, c.b, c.a * a);

        // ---------------------------------------------------------------- the page + the tags

        /// <summary>A tag over the head of each voice you hear right now (nearby, or on the radio when radio tags are on), fading out once they stop. Nearby voices off the screen get an arrow at its edge instead.</summary>
        private void DrawOverheadTags(float now)
        {
            Camera cam = Camera.main;
            if (cam == null) return;
            Vector3 camPos = cam.transform.position;
            _tags.Clear();
            _edgeTags.Clear();

            foreach (Peer p in _peers.Values)
            {
                if (!p.HasHead || IsMuted(p)) continue;
                bool nearby = p.ProximityAudible && now - p.LastProximityAudio < 0.8f;
                // Radio only counts when the voice isn't nearby, so someone both near and on the
                // radio gets a single, nearby tag.
                bool radio = !nearby && _settings.showRadioTags && (p.RadioOpen || now - p.LastRadioAudio < 0.8f);
                if (!nearby && !radio) continue;

                // An open radio counts as zero quiet, so the tag stays fully shown while they hold
                // the key.
                float quiet = nearby ? now - p.LastProximityAudio : p.RadioOpen ? 0f : now - p.LastRadioAudio;
                // Full for 0.35 s, then a linear fade reaching 0 at 0.8 s. Example: 0.575 s quiet
                // gives 0.5.
                float alpha = quiet < 0.35f ? 1f : Mathf.Clamp01(1f - (quiet - 0.35f) / 0.45f);
                if (alpha <= 0.01f) continue;

                Vector3 head = p.Head + Vector3.up * 0.55f;
                float distance = Vector3.Distance(camPos, head);
                // Radio tags past 800 m are dropped; nearby voices have no cap here.
                if (radio && distance > 800f) continue;

                Vector3 screen = cam.WorldToScreenPoint(head);
                // z above 0.3 means in front of the camera. Only x is checked: a head above or
                // below the screen still gets a tag, which DrawTag clamps vertically. Off-screen
                // radio voices get nothing.
                if (screen.z > 0.3f && screen.x >= 0f && screen.x <= Screen.width)
                {
                    _tags.Add(new TagItem { Peer = p, Screen = screen, Distance = distance, Radio = radio, Alpha = alpha });
                }
                else if (nearby)
                {
                    // Side comes from camera-local x, which stays right for heads behind the
                    // camera, where screen x is mirrored.
                    bool right = cam.transform.InverseTransformPoint(head).x >= 0f;
                    _edgeTags.Add(new TagItem { Peer = p, Distance = distance, Alpha = alpha, Right = right });
                }
            }

            // The nearest drawn last, so it sits on top
            _tags.Sort(FarthestFirst);
            for (int i = 0; i < _tags.Count; i++) DrawTag(_tags[i], now);

            if (_edgeTags.Count > 0)
            {
                var ui = _theme;
                // Ordered with ById rather than by distance.
                _edgeTags.Sort(ById);
                float top = Screen.height * 0.55f;
                _edgeY[0] = _edgeY[1] = top;
                // On the overlay's side the arrows start under the loop-status stack
                if (_hudBottom > 0f)
                {
                    // Corner 0 draws the stack on the left (see DrawHud), any other value on the
                    // right, matching side index 1 for Right.
                    int hudSide = _settings.overlayCorner != 0 ? 1 : 0;
                    _edgeY[hudSide] = Mathf.Max(top, _hudBottom + ui.S(10f));
                }
                for (int i = 0; i < _edgeTags.Count; i++)
                {
                    int side = _edgeTags[i].Right ? 1 : 0;
                    float used = DrawEdgeArrow(_edgeTags[i], _edgeY[side], now);
                    // A 0 means no room left, so that column stops growing.
                    if (used > 0f) _edgeY[side] += used + ui.S(6f);
                }
            }
            GUI.color = Color.white;
        }

        /// <summary>One tag over a head: shrinks with distance, kept on the screen, with a pointer down to the head while that fits.</summary>
        private void DrawTag(TagItem tag, float now)
        {
            var ui = _theme;
            Peer p = tag.Peer;
            // Example: nearby at 14 m gives 1.15 - 0.2 = 0.95, and from about 37 m it sits at
            // 0.62. Radio stays at 1 up to 45 m, and 450 m gives 0.55, held at 0.62.
            float scale = tag.Radio
                ? Mathf.Clamp(1.05f - tag.Distance / 900f, 0.62f, 1f)
                : Mathf.Clamp(1.15f - tag.Distance / 70f, 0.62f, 1.1f);
            Color accent = tag.Radio ? UiTheme.Accent : UiTheme.Nearby;
            string label = ShortName(p, 20);
            if (tag.Radio) label = label + "  ·  CH " + _settings.radioChannel;

            // TagText is shared by every tag; its size is set per tag and put back at the end.
            int savedFontSize = ui.TagText.fontSize;
            ui.TagText.fontSize = Mathf.Max(9, Mathf.RoundToInt(ui.Px(14f) * scale));
            Vector2 textSize = ui.TagText.CalcSize(Content(label));
            float h = ui.S(30f) * scale, iconD = ui.S(17f) * scale, pad = ui.S(10f) * scale;
            float gap = ui.S(7f) * scale, barsW = ui.S(15f) * scale, pointerH = ui.S(8f) * scale;
            float w = pad + iconD + gap + textSize.x + gap + barsW + pad;
            float margin = ui.S(8f);

            float anchorX = tag.Screen.x;
            // WorldToScreenPoint counts y from the bottom; GUI counts from the top.
            float anchorY = Screen.height - tag.Screen.y;
            // Max keeps the clamp range valid when the tag is wider than the screen.
            float x = Mathf.Clamp(anchorX - w * 0.5f, margin, Mathf.Max(margin, Screen.width - w - margin));
            float y = anchorY - pointerH - h;
            float minY = margin;
            float maxY = Mathf.Max(minY, Screen.height - margin - pointerH - h);
            // The pointer only shows when the tag sits at its own spot; a clamped tag would point
            // at the wrong place.
            bool pointerFits = y >= minY && y <= maxY;
            y = Mathf.Clamp(y, minY, maxY);

            Rect r = new Rect(Mathf.Round(x), Mathf.Round(y), Mathf.Round(w), Mathf.Round(h));
            GUI.color = new Color(1f, 1f, 1f, tag.Alpha);
            GUI.Box(r, GUIContent.none, ui.TagFill);

            if (pointerFits)
            {
                float inset = ui.S(9f) * scale + pointerH;
                // Keeps the pointer clear of the rounded corners; a narrow tag centers it.
                float pointerX = r.width > inset * 2f ? Mathf.Clamp(anchorX, r.x + inset, r.xMax - inset) : r.center.x;
                GUI.color = new Color(0.05f, 0.056f, 0.068f, 0.88f * tag.Alpha);
                GUI.DrawTexture(new Rect(pointerX - pointerH, r.yMax - 1f, pointerH * 2f, pointerH), ui.Pointer);
            }

            GUI.color = WithAlpha(accent, 0.9f * tag.Alpha);
            GUI.Box(r, GUIContent.none, ui.TagRing);
            GUI.color = WithAlpha(accent, tag.Alpha);
            GUI.DrawTexture(new Rect(r.x + pad, r.y + (h - iconD) * 0.5f, iconD, iconD), tag.Radio ? ui.IconRadio : ui.IconSpeaker);

            Rect textRect = new Rect(r.x + pad + iconD + gap, r.y, textSize.x + 2f, h);
            GUI.color = new Color(0f, 0f, 0f, 0.6f * tag.Alpha);
            GUI.Label(new Rect(textRect.x + 1f, textRect.y + 1f, textRect.width, textRect.height), label, ui.TagText);
            GUI.color = new Color(1f, 1f, 1f, tag.Alpha);
            GUI.Label(textRect, label, ui.TagText);

            DrawBars(new Rect(r.xMax - pad - barsW, r.y + h * 0.3f, barsW, h * 0.4f), p.Level, WithAlpha(accent, tag.Alpha), now, (int)(p.Id & 0xFFFF));
            ui.TagText.fontSize = savedFontSize;
        }

        /// <summary>An arrow at the screen's edge for a nearby voice that's behind you or off to the side. Returns the height used, or 0 when there's no room left.</summary>
        private float DrawEdgeArrow(TagItem tag, float y, float now)
        {
            var ui = _theme;
            Peer p = tag.Peer;
            bool right = tag.Right;
            float alpha = tag.Alpha;
            float h = ui.S(28f), chevron = ui.S(13f), pad = ui.S(9f), gap = ui.S(6f), barsW = ui.S(13f);
            // No room once the arrow would come within 8 px of the bottom.
            if (y + h > Screen.height - ui.S(8f)) return 0f;

            string label = ShortName(p, 20);
            int savedFontSize = ui.TagText.fontSize;
            ui.TagText.fontSize = ui.Px(13f);
            Vector2 textSize = ui.TagText.CalcSize(Content(label));
            float w = pad + chevron + gap + textSize.x + gap + barsW + pad;
            y = Mathf.Round(y);
            Rect r = right
                ? new Rect(Mathf.Round(Screen.width - w - ui.S(14f)), y, Mathf.Round(w), h)
                : new Rect(Mathf.Round(ui.S(14f)), y, Mathf.Round(w), h);

            GUI.color = new Color(1f, 1f, 1f, alpha);
            GUI.Box(r, GUIContent.none, ui.TagFill);
            GUI.color = WithAlpha(UiTheme.Nearby, 0.9f * alpha);
            GUI.Box(r, GUIContent.none, ui.TagRing);

            float cx = r.x + pad;
            GUI.color = WithAlpha(UiTheme.Nearby, alpha);
            // The chevron sits on the screen-edge side: left arrows lead with it, right arrows end
            // with it.
            if (!right)
            {
                GUI.DrawTexture(new Rect(cx, r.y + (h - chevron) * 0.5f, chevron, chevron), ui.ChevronLeft);
                cx += chevron + gap;
            }
            GUI.color = new Color(1f, 1f, 1f, alpha);
            GUI.Label(new Rect(cx, r.y, textSize.x + 2f, h), label, ui.TagText);
            cx += textSize.x + gap;
            DrawBars(new Rect(cx, r.y + h * 0.3f, barsW, h * 0.4f), p.Level, WithAlpha(UiTheme.Nearby, alpha), now, (int)(p.Id & 0xFFFF));
            if (right)
            {
                GUI.color = WithAlpha(UiTheme.Nearby, alpha);
                GUI.DrawTexture(new Rect(cx + barsW + gap, r.y + (h - chevron) * 0.5f, chevron, chevron), ui.ChevronRight);
            }

            ui.TagText.fontSize = savedFontSize;
            GUI.color = Color.white;
            return h;
        }

        /// <summary>Four bouncing level bars; the seed keeps different speakers out of step.</summary>
        private void DrawBars(Rect r, float level, Color color, float now, int seed)
        {
            float barW = r.width / 7f;
            // A level of 0.2 already gives full loudness.
            float loudness = Mathf.Clamp01(level * 5f);
            Color savedColor = GUI.color;
            GUI.color = color;
            for (int i = 0; i < 4; i++)
            {
                // Wobble runs from 0.1 to 1, with each bar's own speed and phase.
                float wobble = 0.55f + 0.45f * Mathf.Sin(now * (9f + i * 2.3f) + seed * 0.37f + i * 1.9f);
                // Bars never drop below 20% of the height.
                float barH = Mathf.Lerp(0.2f, 1f, loudness * wobble) * r.height;
                // Four bars, each a seventh of the width, with a bar-wide gap between: 7 widths in
                // all.
                GUI.DrawTexture(new Rect(r.x + i * barW * 2f, r.yMax - barH, Mathf.Max(1f, barW), barH), _theme.White);
            }
            GUI.color = savedColor;
        }

        private void DrawHud(float now)
        {
            var ui = _theme;
            float w = ui.S(300f), h = ui.S(38f), gap = ui.S(6f);
            float x = _settings.overlayCorner == 0 ? ui.S(18f) : Screen.width - w - ui.S(18f);
            float y = Screen.height * 0.26f;     // about a quarter of the way down
            float firstY = y;

            bool noOneElse = CountPeersWithMod() == 0 && !_loopbackEnabled;

            if (_txMode == 1)
                y = HudCard(x, y, w, h, ui.IconRadio, UiTheme.Accent, "On the radio", noOneElse ? "no one else has the mod" : Escape(ChannelLabel(_txChannel)), _myLevel, now, 7) + gap;

            if (_proxLatched)
            {
                // only while nearby is actually our transmission: the moment you go handheld the
                // tab means just that, so it stops saying "Talking nearby" (the feature's own name)
                bool nearbyTx = _txMode == 0;
                // micSource 0 goes by mic data in the last 0.3 s; any other source uses the game
                // mic's gate.
                bool talking = nearbyTx && (_settings.micSource == 0 ? now - _steamMic.LastDataTime < 0.3f : _gameMic.GateOpen);
                string sub = !nearbyTx ? "paused"
                    : noOneElse ? "no one else has the mod"
                    : PttBinding.Display(_settings.proximityKey) + " to turn off";
                y = HudCard(x, y, w, h, ui.IconMic, talking ? UiTheme.Nearby : UiTheme.TextDim, "Nearby mic on", sub, nearbyTx ? _myLevel : 0f, now, 3) + gap;
            }
            else if (_txMode == 0)
            {
                y = HudCard(x, y, w, h, ui.IconMic, UiTheme.Nearby, "Talking nearby", noOneElse ? "no one else has the mod" : null, _myLevel, now, 3) + gap;
            }

            foreach (Peer p in _peers.Values)
            {
                if (IsMuted(p)) continue;
                int seed = (int)(p.Id & 0xFFFF);
                // On the radio
                if (p.RadioOpen || now - p.LastRadioAudio < 0.35f)
                    y = HudCard(x, y, w, h, ui.IconRadio, UiTheme.Accent, ShortName(p, 20), Escape(ChannelLabel(_settings.radioChannel)), p.Level, now, seed) + gap;
                // Nearby: only while they're actually voice-active AND audible
                else if (now - p.LastProximityAudio < 0.35f && p.ProximityAudible)
                    y = HudCard(x, y, w, h, ui.IconSpeaker, UiTheme.Nearby, ShortName(p, 20), DistanceText(p), p.Level, now, seed) + gap;
            }

            // AI crew over the radio, listed just like people
            if (_settings.modVoices)
                foreach (Peer p in _modVoices.Values)
                {
                    if (!(p.RadioOpen || now - p.LastRadioAudio < 0.35f)) continue;
                    y = HudCard(x, y, w, h, ui.IconRadio, UiTheme.Accent, ShortName(p, 20), "AI · " + Escape(ChannelLabel(_settings.radioChannel)), p.Level, now, p.RadioTx & 0xFFFF) + gap;
                }

            // People joined from the web page: the same list, told apart by the word in sub
            if (_settings.webVoices)
                foreach (Peer p in _webVoices.Values)
                {
                    if (!(p.RadioOpen || now - p.LastRadioAudio < 0.35f)) continue;
                    // The XOR keeps a web voice out of step with an AI voice that has the same
                    // RadioTx.
                    y = HudCard(x, y, w, h, ui.IconRadio, UiTheme.Accent, ShortName(p, 20), "web · " + Escape(ChannelLabel(_settings.radioChannel)), p.Level, now, (p.RadioTx & 0xFFFF) ^ 0x5A5A) + gap;
                }

            // Remember where the stack ended this frame, so the edge arrows sit under it instead of on it.
            _hudBottom = y > firstY ? y : 0f;
            GUI.color = Color.white;
        }

        /// <summary>One line item in the stack. Returns the y for the next one.</summary>
        private float HudCard(float x, float y, float w, float h, Texture2D icon, Color accent, string title, string sub, float level, float now, int seed)
        {
            var ui = _theme;
            float iconD = ui.S(18f);
            float barsW = ui.S(20f);
            float bx = x + ui.S(45f);
            float rightX = x + w - barsW - ui.S(12f);

            // A long detail must not run under the title nor off the card's edge:
            // when both can't sit on one line, the detail takes a line of its own under the title, and
            // the card grows to take it (DrawHud sizes the next one off this y, so it stacks cleanly).
            float width = rightX - ui.S(8f) - bx;
            float titleW = ui.HudText.CalcSize(Content(title)).x;
            float subW = string.IsNullOrEmpty(sub) ? 0f : ui.HudSub.CalcSize(Content(sub)).x;
            // Example at scale 1: the space is 300 - 20 - 12 - 8 - 45 = 215. A 120 title with a 90
            // detail needs 220, so the detail moves down and the card grows to 50.
            bool subOwnLine = subW > 0f && titleW + ui.S(10f) + subW > width;
            if (subOwnLine) h = ui.S(50f);

            Rect r = new Rect(x, y, w, h);
            GUI.color = Color.white;
            GUI.Box(r, GUIContent.none, ui.HudCard);
            GUI.color = accent;
            GUI.DrawTexture(new Rect(r.x + ui.S(6f), r.y + ui.S(9f), ui.S(3f), h - ui.S(18f)), ui.White);

            float iy = r.y + (h - iconD) * 0.5f;
            GUI.DrawTexture(new Rect(r.x + ui.S(17f), iy, iconD, iconD), icon);

            float bh = ui.S(16f);
            DrawBars(new Rect(rightX, r.y + (h - bh) * 0.5f, barsW, bh), level, accent, now, seed);

            GUI.color = Color.white;
            if (subOwnLine)
            {
                GUI.Label(new Rect(bx, r.y + ui.S(6f), width, ui.S(20f)), title, ui.HudText);
                // HudSub is shared, so its alignment is put back after this one label.
                var prev = ui.HudSub.alignment;
                ui.HudSub.alignment = TextAnchor.MiddleLeft;
                GUI.Label(new Rect(bx, r.y + ui.S(25f), width, ui.S(18f)), sub, ui.HudSub);
                ui.HudSub.alignment = prev;
            }
            else
            {
                // The detail is drawn in a rect exactly its width, ending 8 before the bars.
                if (subW > 0f) GUI.Label(new Rect(rightX - ui.S(8f) - subW, r.y, subW, h), sub, ui.HudSub);
                GUI.Label(new Rect(bx, r.y, width - (subW > 0f ? subW + ui.S(10f) : 0f), h), title, ui.HudText);
            }

            return y + h;
        }

        private string DistanceText(Peer p)
        {
            Transform ear = GameBridge.ListenerTransform();
            // Loopback and headless peers get no distance, so their card shows the title only.
            if (ear == null || !p.HasHead || p.IsLoopback) return null;
            return Mathf.RoundToInt(Vector3.Distance(ear.position, p.Head)) + " m";
        }

        /// <summary>"hold KEY to talk nearby     hold KEY for radio (channel)     KEY handheld radio     KEY settings": one line, in the center, while the hint is showing. Key names come in bold.</summary>
        private void DrawHint()
        {
            var ui = _theme;
            // <b> marks the key names
            string nearby = _settings.proximityToggle
                ? "<b>" + PttBinding.Display(_settings.proximityKey) + "</b> nearby mic on/off"
                : "hold <b>" + PttBinding.Display(_settings.proximityKey) + "</b> to talk nearby";
            string text = nearby + "     hold <b>" + PttBinding.Display(_settings.radioKey) + "</b> for radio (" + Escape(ChannelLabel(_settings.radioChannel))
                + ")     <b>" + PttBinding.Display(_settings.radioPanelKey) + "</b> handheld radio"
                + "     <b>" + PttBinding.Display(_settings.menuKey) + "</b> settings";
            int savedFontSize = ui.HudText.fontSize;
            ui.HudText.richText = true;
            Vector2 textSize = ui.HudText.CalcSize(Content(text));
            float h = ui.S(40f), iconD = ui.S(18f);
            float gap1 = ui.S(14f), gap2 = ui.S(10f), gap3 = ui.S(14f);
            float w = gap1 + iconD + gap2 + textSize.x + gap3;
            Rect r = new Rect((Screen.width - w) * 0.5f, ui.S(70f), w, h);
            GUI.color = Color.white;
            GUI.Box(r, GUIContent.none, ui.HudCard);
            GUI.color = UiTheme.Accent;
            GUI.DrawTexture(new Rect(r.x + gap1, r.y + (h - iconD) * 0.5f, iconD, iconD), ui.IconRadio);
            GUI.color = Color.white;
            GUI.Label(new Rect(r.x + gap1 + iconD + gap2, r.y, textSize.x + 2f, h), text, ui.HudText);
            ui.HudText.fontSize = savedFontSize;
        }

        /// <summary>The dispatches from the map, one card each, fading in and out. A plain text notice shows the radio icon, a coded interlocking the signal icon,
        /// a thrown switch the switch icon; the generated ones end in "from the map".</summary>
        private void DrawNotices(float now, float top)
        {
            var ui = _theme;
            Notices.Expire(now);
            int savedFontSize = ui.HudText.fontSize;
            ui.HudText.richText = true;
            float y = top;
            foreach (Notices.Notice n in Notices.Shown)
            {
                float age = now - n.Since;
                // Fades in over 0.18 s and out over the last 0.6 s of 7 s. Example: at 6.7 s alpha
                // is 0.5; past 7 s it is 0.
                float alpha = Mathf.Clamp01(Mathf.Min(age / 0.18f, (Notices.ShowSeconds - age) / 0.6f));
                string text;
                if (n.Text != null) text = n.Text;
                else if (n.IsCode)
                {
                    var parts = new List<string>(2);
                    // Setting and Signal below 0 leave their part out. Setting 1 reads reversed,
                    // other values normal. Signal 0 is at stop, 1 right, anything else left.
                    if (n.Setting >= 0) parts.Add("switch <b>" + (n.Setting == 1 ? "reversed" : "normal") + "</b>");
                    if (n.Signal >= 0) parts.Add("signals <b>" + (n.Signal == 0 ? "at stop" : n.Signal == 1 ? "right" : "left") + "</b>");
                    string code = string.IsNullOrEmpty(n.Place) ? "an interlocking" : "<b>" + Escape(n.Place) + "</b>";
                    text = "<b>" + Escape(n.Who) + "</b> coded " + code + (parts.Count > 0 ? ": " + string.Join(", ", parts) : "") + "  <color=#9aa3ad>from the map</color>";
                }
                else
                {
                    string place = string.IsNullOrEmpty(n.Place) ? "a switch" : "the switch " + (n.Near ? "near" : "at") + " <b>" + Escape(n.Place) + "</b>";
                    text = "<b>" + Escape(n.Who) + "</b> set " + place + " to <b>" + (n.Reversed ? "reversed" : "normal") + "</b>  <color=#9aa3ad>from the map</color>";
                }
                Vector2 textSize = ui.HudText.CalcSize(Content(text));
                float h = ui.S(40f), iconD = ui.S(18f), gap1 = ui.S(14f), gap2 = ui.S(10f);
                float w = gap1 + iconD + gap2 + textSize.x + gap1;
                Rect r = new Rect((Screen.width - w) * 0.5f, y, w, h);
                GUI.color = new Color(1f, 1f, 1f, alpha);
                GUI.Box(r, GUIContent.none, ui.HudCard);
                GUI.color = new Color(UiTheme.Dispatch.r, UiTheme.Dispatch.g, UiTheme.Dispatch.b, alpha);
                GUI.DrawTexture(new Rect(r.x + gap1, r.y + (h - iconD) * 0.5f, iconD, iconD), n.Text != null ? ui.IconRadio : n.IsCode ? ui.IconSignal : ui.IconSwitch);
                GUI.color = new Color(1f, 1f, 1f, alpha);
                GUI.Label(new Rect(r.x + gap1 + iconD + gap2, r.y, textSize.x + 2f, h), text, ui.HudText);
                y += h + ui.S(6f);
            }
            ui.HudText.fontSize = savedFontSize;
            GUI.color = Color.white;
        }

        /// <summary>The note that a downloaded update is installed and needs a restart; it sits below the key hint while that is showing.</summary>
        private void DrawUpdateToast(bool belowHint)
        {
            var ui = _theme;
            string text = "RailComPro <b>" + Escape(VersionName(_updLatest, _updLatestTest)) + "</b> is installed. Restart the game to use it.";
            int savedFontSize = ui.HudText.fontSize;
            ui.HudText.richText = true;
            Vector2 textSize = ui.HudText.CalcSize(Content(text));
            float h = ui.S(40f), iconD = ui.S(18f), gap1 = ui.S(14f), gap2 = ui.S(10f);
            float w = gap1 + iconD + gap2 + textSize.x + gap1;
            Rect r = new Rect((Screen.width - w) * 0.5f, ui.S(belowHint ? 120f : 70f), w, h);
            GUI.color = Color.white;
            GUI.Box(r, GUIContent.none, ui.HudCard);
            GUI.color = UiTheme.Nearby;
            GUI.DrawTexture(new Rect(r.x + gap1, r.y + (h - iconD) * 0.5f, iconD, iconD), ui.IconRadio);
            GUI.color = Color.white;
            GUI.Label(new Rect(r.x + gap1 + iconD + gap2, r.y, textSize.x + 2f, h), text, ui.HudText);
            ui.HudText.fontSize = savedFontSize;
        }

        private void DrawWindow(int id)
        {
            try { DrawWindowContents(); }
            catch (ExitGUIException) { throw; }
            catch (Exception e) { Log.WarnOnce("window", $"Settings window problem: {e.GetType().Name}: {e.Message}"); }
        }
    }
}
