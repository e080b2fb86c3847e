/*
 * Builds, at a given UI scale, the textures, fonts and GUIStyles the mod's IMGUI windows draw
 * with, plus a copy of the game's GUISkin whose default label, button, window, box, text field,
 * slider, scrollbar and scroll view styles are replaced by them. Build must run before any style
 * or texture is read. It calls Destroy first, so each rebuild frees the previous textures and skin
 * copy, and it sets Ready only after the last style is assigned. Every texture comes from Solid,
 * Tex or Icon, which record it in _owned for that release. Fonts are looked up once into static
 * fields shared by all instances and freed only by DestroyFonts; pixel metrics pass through Px or
 * S, while the colors stay fixed.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using Font = UnityEngine.Font;

namespace VoiceRadio
{
    // Palette, sprites and styles for the mod windows
    internal sealed class UiTheme
    {
        /// <summary>
        /// True from the end of Build until the next Destroy, which also runs at the start of every
        /// Build.
        /// </summary>
        public bool Ready { get; private set; }

        /// <summary>
        /// Multiplier that S and Px apply to every pixel metric; textures and styles reflect the
        /// scale given to the latest Build.
        /// </summary>
        public float Scale { get; private set; }
        /// <summary>
        /// A copy of the base skin, owned by this theme and destroyed along with the textures.
        /// </summary>
        public GUISkin Skin { get; private set; }

        /// <summary>
        /// Palette colors are static and unscaled; Panel's alpha of 0.97 lets the scene show
        /// faintly through windows.
        /// </summary>
        public static readonly Color Panel = new Color(0.075f, 0.082f, 0.098f, 0.97f);
        public static readonly Color Line = new Color(0.18f, 0.20f, 0.23f, 1f);
        public static readonly Color CardBg = new Color(0.112f, 0.122f, 0.145f, 1f);
        public static readonly Color Text = new Color(0.92f, 0.93f, 0.94f, 1f);
        public static readonly Color TextDim = new Color(0.60f, 0.63f, 0.67f, 1f);
        public static readonly Color Accent = new Color(1f, 0.70f, 0.28f, 1f);
        public static readonly Color Nearby = new Color(0.49f, 0.88f, 0.63f, 1f);
        public static readonly Color Danger = new Color(1f, 0.50f, 0.45f, 1f);
        public static readonly Color Dispatch = new Color(0.36f, 0.84f, 0.98f, 1f);
        public static readonly Color Track = new Color(0.24f, 0.26f, 0.30f, 1f);
        /// <summary>
        /// At 0.84 alpha the HUD background is more translucent than Panel.
        /// </summary>
        public static readonly Color HudBg = new Color(0.055f, 0.062f, 0.075f, 0.84f);
        // the LCD and keys of the radio face
        public static readonly Color Lcd = new Color(1f, 0.74f, 0.34f, 1f);
        /// <summary>
        /// Same hue as Lcd at 62% alpha, for secondary LCD text.
        /// </summary>
        public static readonly Color LcdDim = new Color(1f, 0.74f, 0.34f, 0.62f);
        public static readonly Color KeyInk = new Color(0.10f, 0.08f, 0.04f, 1f);

        /// <summary>
        /// Each Build replaces these with new instances; a reference kept from before a rebuild
        /// still points at textures that Destroy has freed.
        /// </summary>
        public GUIStyle Window, Title, Body, BodyBold, Dim, Small, Section,
            Card, Button, Primary, Keycap, KeycapListening, Segment, Tab, Switch, Chip, Big, Close,
            HudCard, TagFill, TagRing, TagText, HudText, HudSub, Initial,
            SliderBare, Thumb, Warn, RowLabel, RowValue, SmallMid, CenterBold, IconButton,
            Field, RadioBody, RadioAntenna, RadioKnob, RadioLcd, RadioKey, RadioKeyHover, RadioKeyOn,
            RadioBrand, RadioGlyph, LcdSmall, LcdBig, LcdName, LcdStatus, RadioKeyText;

        /// <summary>
        /// Each is recorded in _owned and destroyed on the next Build or Destroy.
        /// </summary>
        public Texture2D White, IconSpeaker, IconMuted, IconMic, IconRadio, IconSwitch, IconSignal,
            Pointer, ChevronLeft, ChevronRight, Dot, Bar;

        // Re-scaled with the UI scale slider: rounded corners and generated icon sizes
        // otherwise stay where they were when the setting changes
        public void Build(float scale, GUISkin baseSkin)
        {
            // Releases the textures from the previous scale instead of leaking them, and clears
            // Ready so a Build that fails partway leaves it false.
            Destroy();
            Scale = scale;
            // Must come before the styles, since TextStyle and MakeButton read Regular and Bold
            // and compare them.
            FindFonts();

            White = Solid(Color.white);
            Bar = Rounded(2f, 0f, Color.white, Color.clear);
            // Base size 40 scaled, then bounded: at scale 0.5 Px gives 20, clamped to 32; at scale
            // 3 it gives 120, clamped to 96.
            int icon = Mathf.Clamp(Px(40f), 32, 96);
            IconSpeaker = Icon(icon, IconPainter.Speaker);
            IconMuted = Icon(icon, IconPainter.SpeakerMuted);
            IconMic = Icon(icon, IconPainter.Mic);
            IconRadio = Icon(icon, IconPainter.Radio);
            IconSwitch = Icon(icon, IconPainter.TrackSwitch);
            IconSignal = Icon(icon, IconPainter.SignalHead);
            // Pointer and Dot use their own base sizes and bounds (24 within 16–64, 48 within
            // 32–128).
            Pointer = Icon(Mathf.Clamp(Px(24f), 16, 64), IconPainter.PointerDown);
            ChevronLeft = Icon(icon, IconPainter.ChevronLeft);
            ChevronRight = Icon(icon, IconPainter.ChevronRight);
            Dot = Icon(Mathf.Clamp(Px(48f), 32, 128), IconPainter.Dot);

            // A copy so any GUIStyle we leave unset still looks like the game's.
            Skin = UnityEngine.Object.Instantiate(baseSkin);
            // HideAndDontSave keeps the copy out of the scene and out of scene unloads, so it is
            // freed only through _owned.
            Skin.hideFlags = HideFlags.HideAndDontSave;
            _owned.Add(Skin);

            // Text styles copy the base skin's label rather than the skin copy; sizes are given at
            // scale 1 and scaled inside TextStyle.
            Body = TextStyle(baseSkin.label, Regular, 14, Text);
            BodyBold = TextStyle(baseSkin.label, Bold, 14, Text, true);
            Dim = TextStyle(baseSkin.label, Regular, 13, TextDim);
            Small = TextStyle(baseSkin.label, Regular, 12, TextDim);
            Section = TextStyle(baseSkin.label, Bold, 11, Accent, true);
            // The margin puts a gap above the heading and under it, so the group reads
            // as one unit
            Section.margin = new RectOffset(Px(4f), 0, Px(14f), Px(6f));
            Title = TextStyle(baseSkin.label, Bold, 17, Text, true);
            Title.wordWrap = false;
            Title.alignment = TextAnchor.MiddleLeft;
            RowLabel = TextStyle(baseSkin.label, Regular, 14, Text);
            RowLabel.alignment = TextAnchor.MiddleLeft;
            RowLabel.wordWrap = false;
            RowLabel.clipping = TextClipping.Clip;
            RowValue = TextStyle(baseSkin.label, Regular, 13, TextDim);
            RowValue.alignment = TextAnchor.MiddleLeft;
            RowValue.wordWrap = false;
            SmallMid = TextStyle(baseSkin.label, Regular, 12, TextDim);
            SmallMid.alignment = TextAnchor.MiddleLeft;
            SmallMid.wordWrap = false;
            CenterBold = TextStyle(baseSkin.label, Bold, 14, Text, true);
            CenterBold.alignment = TextAnchor.MiddleCenter;
            CenterBold.wordWrap = false;
            Big = TextStyle(baseSkin.label, Bold, 30, Text, true);
            Big.alignment = TextAnchor.MiddleCenter;
            Big.wordWrap = false;
            Warn = TextStyle(baseSkin.label, Regular, 12, Danger);
            HudText = TextStyle(baseSkin.label, Bold, 14, Text, true);
            HudText.wordWrap = false;
            HudText.alignment = TextAnchor.MiddleLeft;
            HudText.clipping = TextClipping.Clip;
            HudSub = TextStyle(baseSkin.label, Regular, 12, TextDim);
            HudSub.wordWrap = false;
            HudSub.alignment = TextAnchor.LowerRight;
            TagText = TextStyle(baseSkin.label, Bold, 14, Text, true);
            TagText.wordWrap = false;
            TagText.alignment = TextAnchor.MiddleLeft;
            // Overflow lets a long tag extend past its rect instead of being cut.
            TagText.clipping = TextClipping.Overflow;
            // Near-black ink, unlike the light text of the other styles.
            Initial = TextStyle(baseSkin.label, Bold, 14, new Color(0.08f, 0.09f, 0.10f), true);
            Initial.alignment = TextAnchor.MiddleCenter;
            Initial.wordWrap = false;

            // A rounded panel rather than GUI.window's square default
            const float pad = 14f;
            // Boxed puts this one texture in every state, so the window looks the same focused or
            // not; the padding is scaled per edge.
            Window = Boxed(baseSkin.window, Rounded(12f, 1f, Panel, Line),
                new RectOffset(Px(18f), Px(18f), Px(14f), Px(16f)));
            // The title color is set for onNormal too, because IMGUI draws the focused window with
            // its on state.
            Window.normal.textColor = Window.onNormal.textColor = Text;
            Window.onNormal.background = Window.normal.background;

            Card = Boxed(baseSkin.box, Rounded(9f, 1f, CardBg, Line),
                new RectOffset(Px(pad), Px(pad), Px(12f), Px(12f)));
            // The bottom margin spaces cards stacked one after another.
            Card.margin = new RectOffset(0, 0, 0, Px(8f));

            // Zero padding leaves all content placement to the caller.
            HudCard = Boxed(new GUIStyle(), Rounded(10f, 0f, HudBg, Color.clear), new RectOffset(0, 0, 0, 0));
            TagFill = Boxed(new GUIStyle(), Rounded(8f, 0f, new Color(0.05f, 0.056f, 0.068f, 0.88f), Color.clear), new RectOffset(0, 0, 0, 0));
            // Transparent fill with a white outline at least 1.5 px thick: at scale 0.5, S(2) is
            // 1, and Mathf.Max lifts it to 1.5.
            TagRing = Boxed(new GUIStyle(), Rounded(8f, Mathf.Max(1.5f, S(2f)), Color.clear, Color.white), new RectOffset(0, 0, 0, 0));
            // Normal, hover and pressed textures share a 7 px radius, so they are the same size
            // and MakeButton's single border fits all three.
            Button = MakeButton(baseSkin.button, Regular, 13, Text,
                Rounded(7f, 1f, new Color(0.16f, 0.175f, 0.205f), new Color(0.25f, 0.27f, 0.31f)),
                Rounded(7f, 1f, new Color(0.20f, 0.22f, 0.26f), new Color(0.32f, 0.35f, 0.40f)),
                Rounded(7f, 1f, new Color(0.13f, 0.14f, 0.17f), new Color(0.25f, 0.27f, 0.31f)));
            // Dark ink on amber; hover brightens it and pressing darkens it.
            Primary = MakeButton(baseSkin.button, Bold, 13, new Color(0.10f, 0.08f, 0.04f),
                Rounded(7f, 0f, Accent, Color.clear),
                Rounded(7f, 0f, new Color(1f, 0.78f, 0.42f), Color.clear),
                Rounded(7f, 0f, new Color(0.88f, 0.6f, 0.22f), Color.clear), true);
            // The pressed keycap gains an amber outline.
            Keycap = MakeButton(baseSkin.button, Bold, 14, Text,
                Rounded(6f, 1.5f, new Color(0.13f, 0.145f, 0.17f), new Color(0.36f, 0.39f, 0.44f)),
                Rounded(6f, 1.5f, new Color(0.17f, 0.19f, 0.22f), new Color(0.50f, 0.53f, 0.58f)),
                Rounded(6f, 1.5f, new Color(0.11f, 0.12f, 0.14f), Accent), true);
            Keycap.name = "vrkeycap";
            // Listening: amber ring and lettering, so the key capturing input stands out
            KeycapListening = new GUIStyle(Keycap);
            // Only normal and hover are replaced, so pressing a listening key still shows Keycap's
            // active texture.
            KeycapListening.normal.background = KeycapListening.hover.background =
                Rounded(6f, 2f, new Color(0.20f, 0.15f, 0.07f), Accent);
            KeycapListening.normal.textColor = KeycapListening.hover.textColor = Accent;
            // With no normal texture the close glyph is bare text until hovered; active falls back
            // to the hover texture, and the border is taken from it.
            Close = MakeButton(baseSkin.button, Regular, 20, TextDim, null,
                Rounded(6f, 0f, new Color(1f, 1f, 1f, 0.08f), Color.clear), null);
            Close.hover.textColor = Text;
            // S rather than Px, so the fixed size is not rounded to whole pixels.
            Close.fixedWidth = S(30f);
            Close.fixedHeight = S(30f);
            // The extra bottom padding raises the glyph a little inside the square.
            Close.padding = new RectOffset(0, 0, 0, Px(3f));

            // A Button with even padding for icon content
            IconButton = new GUIStyle(Button);
            IconButton.name = "vriconbutton";
            IconButton.padding = new RectOffset(Px(7f), Px(7f), Px(7f), Px(7f));

            // One rounded bar with the selected step filled; the selection is drawn via
            // onNormal/onHover/onActive, which persist while the step is toggled on
            Segment = MakeButton(baseSkin.button, Regular, 13, TextDim,
                Rounded(7f, 1f, new Color(0.12f, 0.13f, 0.155f), Line),
                Rounded(7f, 1f, new Color(0.16f, 0.175f, 0.205f), new Color(0.28f, 0.30f, 0.34f)),
                Rounded(7f, 1f, new Color(0.10f, 0.11f, 0.13f), Line), true);
            // Unselected steps use dim text that brightens on hover.
            Segment.hover.textColor = Text;
            // The selected fill uses the same 7 px radius, so the border metric computed from the
            // normal texture still matches it.
            Segment.onNormal.background = Segment.onHover.background = Segment.onActive.background =
                Rounded(7f, 0f, Accent, Color.clear);
            Segment.onNormal.textColor = Segment.onHover.textColor = Segment.onActive.textColor =
                new Color(0.10f, 0.08f, 0.04f);
            // MakeButton was given Regular with bold requested; switching to the Bold font here
            // makes every step bold whether or not a separate bold font was found.
            Segment.font = Bold;
            Segment.margin = new RectOffset(Px(2f), Px(2f), Px(2f), Px(2f));
            Segment.name = "vrsegment";

            // Tabs: labels with no box of their own, the active one underlined in amber
            Tab = MakeButton(baseSkin.button, Bold, 13, TextDim, null, null, null, true);
            Tab.name = "vrtab";
            // A fully transparent 2×2 texture.
            Tab.hover.background = Solid(Color.clear);
            Tab.hover.textColor = Text;
            Tab.onNormal.background = Tab.onHover.background = Tab.onActive.background = Underline();
            Tab.onNormal.textColor = Tab.onHover.textColor = Tab.onActive.textColor = Text;
            // The bottom border of Px(3)+1 matches Underline's stripe: at scale 1 the texture is
            // 6×7 with 3 filled rows, so 4 bottom rows stay unstretched and the stripe keeps its
            // thickness at any tab width.
            Tab.border = new RectOffset(2, 2, 2, Px(3f) + 1);
            Tab.padding = new RectOffset(Px(10f), Px(10f), Px(8f), Px(10f));
            Tab.margin = new RectOffset(0, Px(2f), 0, 0);

            // A sunken text field with an accent border while focused
            Field = MakeButton(baseSkin.textField, Regular, 13, Text,
                Rounded(6f, 1f, new Color(0.085f, 0.093f, 0.112f), new Color(0.25f, 0.27f, 0.31f)),
                Rounded(6f, 1f, new Color(0.10f, 0.11f, 0.13f), new Color(0.34f, 0.37f, 0.42f)),
                null);
            Field.name = "vrfield";
            // Focus swaps in a 1.5 px amber outline of the same radius, so the field does not
            // shift.
            Field.focused.background = Field.onFocused.background =
                Rounded(6f, 1.5f, new Color(0.10f, 0.11f, 0.13f), Accent);
            Field.richText = false; // the typed text is shown as typed, never as markup
            Field.alignment = TextAnchor.MiddleLeft;
            Field.clipping = TextClipping.Clip;
            Field.wordWrap = false;
            Field.padding = new RectOffset(Px(8f), Px(8f), Px(4f), Px(5f));
            // The fixed height is S, not Px, so it is not rounded to whole pixels.
            Field.fixedHeight = S(30f);

            // The two-way radio face
            RadioBody = Boxed(new GUIStyle(), Rounded(14f, 1.5f, new Color(0.085f, 0.092f, 0.108f, 0.97f), new Color(0.27f, 0.29f, 0.33f)), new RectOffset(0, 0, 0, 0));
            RadioAntenna = Boxed(new GUIStyle(), Rounded(5f, 1f, new Color(0.06f, 0.065f, 0.078f, 1f), new Color(0.20f, 0.22f, 0.25f)), new RectOffset(0, 0, 0, 0));
            RadioKnob = Boxed(new GUIStyle(), Rounded(4f, 1f, new Color(0.15f, 0.16f, 0.19f, 1f), new Color(0.32f, 0.34f, 0.39f)), new RectOffset(0, 0, 0, 0));
            RadioLcd = Boxed(new GUIStyle(), Rounded(6f, 1f, new Color(0.05f, 0.043f, 0.028f, 1f), new Color(0.24f, 0.18f, 0.09f)), new RectOffset(0, 0, 0, 0));
            RadioKey = Boxed(new GUIStyle(), Rounded(6f, 1f, new Color(0.15f, 0.165f, 0.195f), new Color(0.26f, 0.28f, 0.32f)), new RectOffset(0, 0, 0, 0));
            RadioKeyHover = Boxed(new GUIStyle(), Rounded(6f, 1f, new Color(0.21f, 0.23f, 0.27f), new Color(0.40f, 0.43f, 0.48f)), new RectOffset(0, 0, 0, 0));
            // The pressed or lit key is a flat amber fill with no outline.
            RadioKeyOn = Boxed(new GUIStyle(), Rounded(6f, 0f, Accent, Color.clear), new RectOffset(0, 0, 0, 0));
            RadioBrand = TextStyle(baseSkin.label, Bold, 9, TextDim, true);
            RadioBrand.alignment = TextAnchor.MiddleLeft;
            RadioBrand.wordWrap = false;
            RadioBrand.padding = new RectOffset(0, 0, 0, 0);
            RadioGlyph = TextStyle(baseSkin.label, Bold, 14, TextDim, true);
            RadioGlyph.alignment = TextAnchor.MiddleCenter;
            RadioGlyph.wordWrap = false;
            RadioGlyph.padding = new RectOffset(0, 0, 0, Px(2f));
            LcdSmall = TextStyle(baseSkin.label, Bold, 9, LcdDim, true);
            LcdSmall.alignment = TextAnchor.MiddleCenter;
            LcdSmall.wordWrap = false;
            LcdSmall.padding = new RectOffset(0, 0, 0, 0);
            // Overflow lets the large LCD readout exceed its rect instead of clipping.
            LcdBig = TextStyle(baseSkin.label, Bold, 34, Lcd, true);
            LcdBig.alignment = TextAnchor.MiddleCenter;
            LcdBig.wordWrap = false;
            LcdBig.padding = new RectOffset(0, 0, 0, 0);
            LcdBig.clipping = TextClipping.Overflow;
            LcdName = TextStyle(baseSkin.label, Bold, 16, Lcd, true);
            LcdName.alignment = TextAnchor.MiddleLeft;
            LcdName.wordWrap = false;
            // richText off so names with angle brackets show literally
            LcdName.richText = false;
            LcdName.padding = new RectOffset(0, 0, 0, 0);
            LcdName.clipping = TextClipping.Clip;
            LcdStatus = TextStyle(baseSkin.label, Bold, 9, LcdDim, true);
            LcdStatus.alignment = TextAnchor.MiddleLeft;
            LcdStatus.wordWrap = false;
            LcdStatus.richText = false; // a device name can carry any string, brackets included
            LcdStatus.padding = new RectOffset(0, 0, 0, 0);
            LcdStatus.clipping = TextClipping.Clip;
            RadioKeyText = TextStyle(baseSkin.label, Bold, 12, Text, true);
            RadioKeyText.alignment = TextAnchor.MiddleCenter;
            RadioKeyText.wordWrap = false;
            RadioKeyText.padding = new RectOffset(0, 0, 0, 0);

            // A pill with its knob set left or right, amber when on
            Switch = new GUIStyle();
            // At scale 1 this is 40×22; the textures are painted at exactly this size and
            // fixedWidth and fixedHeight match, so the pill is never stretched.
            int w = Px(40f), h = Px(22f);
            Switch.normal.background = Switch.hover.background = Switch.active.background =
                Tex(w, h, IconPainter.Switch(w, h, false, Rgba(Track), IconPainter.Rgba.White));
            Switch.onNormal.background = Switch.onHover.background = Switch.onActive.background =
                Tex(w, h, IconPainter.Switch(w, h, true, Rgba(Accent), IconPainter.Rgba.White));
            Switch.fixedWidth = w;
            Switch.fixedHeight = h;
            Switch.margin = new RectOffset(0, 0, Px(2f), Px(2f));

            Chip = Boxed(new GUIStyle(baseSkin.label), Rounded(9f, 0f, Color.white, Color.clear),
                new RectOffset(Px(8f), Px(8f), 0, 0));
            // The height is set to the texture's own height, so only the width stretches and the
            // rounded ends keep their shape.
            Chip.fixedHeight = Chip.normal.background.height;
            Chip.font = Bold;
            // Sized directly with Px because Chip is not built through TextStyle.
            Chip.fontSize = Px(11f);
            Chip.alignment = TextAnchor.MiddleCenter;
            Chip.wordWrap = false;
            Chip.richText = true;
            Chip.margin = new RectOffset(0, Px(6f), Px(2f), Px(2f));

            // The slider knob: a rounded amber pill
            Thumb = new GUIStyle(baseSkin.horizontalSliderThumb);
            // The knob outline is at least 1.5 px, as for TagRing.
            Texture2D thumbTex = Rounded(7f, Mathf.Max(1.5f, S(2f)), Accent, new Color(0.10f, 0.08f, 0.04f));
            Thumb.normal.background = Thumb.hover.background = Thumb.active.background =
                Thumb.focused.background = thumbTex;
            // With a zero border and fixed size equal to the texture, the knob is drawn at its
            // native size without slicing.
            Thumb.border = new RectOffset(0, 0, 0, 0);
            Thumb.padding = new RectOffset(0, 0, 0, 0);
            Thumb.overflow = new RectOffset(0, 0, 0, 0);
            Thumb.margin = new RectOffset(0, 0, 0, 0);
            Thumb.fixedWidth = thumbTex.width;
            Thumb.fixedHeight = thumbTex.height;

            SliderBare = new GUIStyle(baseSkin.horizontalSlider);
            // No background, so this style draws no track of its own; its height equals the knob
            // so the knob fits the slider row.
            SliderBare.normal.background = SliderBare.hover.background = SliderBare.active.background =
                SliderBare.focused.background = null;
            SliderBare.fixedHeight = thumbTex.height;
            SliderBare.border = new RectOffset(0, 0, 0, 0);
            SliderBare.padding = new RectOffset(0, 0, 0, 0);
            SliderBare.overflow = new RectOffset(0, 0, 0, 0);
            SliderBare.margin = new RectOffset(0, 0, Px(5f), Px(5f));

            // Only these slots of the copy are replaced; every other style in it stays as the
            // game's.
            Skin.font = Regular;
            Skin.label = Body;
            Skin.button = Button;
            Skin.window = Window;
            Skin.box = Card;
            Skin.textField = Field;
            Skin.settings.cursorColor = Text;
            // Accent at 45% alpha, so selected text stays readable.
            Skin.settings.selectionColor = new Color(Accent.r, Accent.g, Accent.b, 0.45f);
            Skin.horizontalSlider = SliderBare;
            Skin.horizontalSliderThumb = Thumb;

            // A thin rounded scrollbar without a track background
            Texture2D gripTex = Rounded(3f, 0f, new Color(1f, 1f, 1f, 0.22f), Color.clear);
            // The same 9-slice formula as Boxed, leaving the grip's corners unstretched.
            int unit = (gripTex.width - 2) / 2 + 1;

            GUIStyle track = new GUIStyle(baseSkin.verticalScrollbar);
            track.normal.background = null;
            // The bar is as wide as the grip texture; grip.fixedWidth of 0 then lets the grip fill
            // that width.
            track.fixedWidth = gripTex.width;
            track.border = new RectOffset(0, 0, 0, 0);
            track.padding = new RectOffset(0, 0, 0, 0);
            track.margin = new RectOffset(Px(4f), 0, 0, 0);
            Skin.verticalScrollbar = track;

            GUIStyle grip = new GUIStyle(baseSkin.verticalScrollbarThumb);
            grip.normal.background = grip.hover.background = grip.active.background = gripTex;
            grip.border = new RectOffset(unit, unit, unit, unit);
            grip.fixedWidth = 0;
            grip.padding = new RectOffset(0, 0, 0, 0);
            grip.margin = new RectOffset(0, 0, 0, 0);
            Skin.verticalScrollbarThumb = grip;

            GUIStyle scroll = new GUIStyle(baseSkin.scrollView);
            scroll.normal.background = null;
            // The right padding here and the track's left margin keep content clear of the
            // scrollbar.
            scroll.padding = new RectOffset(0, Px(4f), 0, 0);
            Skin.scrollView = scroll;

            // Set last, after every style and Skin slot is assigned.
            Ready = true;
        }

        /// <summary>
        /// Unrounded scaling, used where fractional sizes are acceptable.
        /// </summary>
        public float S(float v) => v * Scale;
        /// <summary>
        /// Rounds and never returns less than 1: at scale 1.5, Px(14) is 21; at scale 0.25, Px(2)
        /// rounds to 0 and becomes 1, so thin gaps and lines never vanish.
        /// </summary>
        public int Px(float v) => Mathf.Max(1, Mathf.RoundToInt(v * Scale));

        /// <summary>
        /// Holds every texture and the skin copy; fonts are not in it.
        /// </summary>
        readonly List<UnityEngine.Object> _owned = new List<UnityEngine.Object>();

        /// <summary>
        /// Unity's null check skips entries that are already destroyed; the style fields are left
        /// as they are and keep referencing the freed textures until the next Build.
        /// </summary>
        public void Destroy()
        {
            foreach (UnityEngine.Object o in _owned)
                if (o != null) UnityEngine.Object.Destroy(o);
            _owned.Clear();
            Ready = false;
        }

        // Releases the OS fallback font and forgets the looked-up game fonts
        public static void DestroyFonts()
        {
            // Only the OS font was created here; the game fonts belong to the game and are just
            // forgotten.
            if (_osFont != null) UnityEngine.Object.Destroy(_osFont);
            _osFont = null;
            _gameBold = null;
            _gameRegular = null;
            // Clearing this makes the next FindFonts search again; themes that already ran
            // FindFonts keep their Regular and Bold references.
            _fontsLooked = false;
        }

        public UnityEngine.Font Regular { get; private set; }
        public UnityEngine.Font Bold { get; private set; }

        /// <summary>
        /// Static, so the search result is shared by every theme instance.
        /// </summary>
        static Font _gameRegular, _gameBold, _osFont;
        static bool _fontsLooked;

        void FindFonts()
        {
            // The search runs once until DestroyFonts, even when it found nothing, so later Builds
            // reuse the result.
            if (!_fontsLooked)
            {
                _fontsLooked = true;
                _gameRegular = FindGameFont("Montserrat-Medium", "Montserrat-Regular");
                _gameBold = FindGameFont("Montserrat-SemiBold", "Montserrat-Bold");
                // The OS font is tried only when no regular game font was found; a missing bold
                // alone leaves Bold equal to Regular.
                if (_gameRegular == null)
                {
                    // Fall back to an OS font when the game's fonts are not found
                    try
                    {
                        // Candidate OS font names are tried as a list; 14 is only the font's
                        // default size, since every style sets its own. On failure the font stays
                        // null and the styles keep the base skin's font.
                        _osFont = Font.CreateDynamicFontFromOSFont(new[] { "Segoe UI", "Arial", "Liberation Sans", "DejaVu Sans" }, 14);
                        if (_osFont != null) _osFont.hideFlags = HideFlags.HideAndDontSave;
                    }
                    catch { _osFont = null; }
                }
            }
            Regular = _gameRegular != null ? _gameRegular : _osFont;
            // When no bold font is found, Bold equals Regular, and TextStyle and MakeButton then
            // synthesize bold; both being null also counts as equal.
            Bold = _gameBold != null ? _gameBold : Regular;
        }

        // The game's own UI fonts: the dynamic source font of a matching TMP_FontAsset,
        // else a matching dynamic Font
        static Font FindGameFont(params string[] names)
        {
            try
            {
                // The outer loop is over assets, so the first matching asset in enumeration order
                // wins, not the first name in the list. The match is a case-insensitive prefix, so
                // an asset named "Montserrat-Medium SDF" matches.
                foreach (var asset in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                {
                    if (asset == null) continue;
                    foreach (var name in names)
                    {
                        if (!asset.name.StartsWith(name, StringComparison.OrdinalIgnoreCase)) continue;
                        var f = asset.sourceFontFile;
                        // Only a dynamic font can be rendered at the varying sizes these styles
                        // set.
                        if (f != null && f.dynamic) return f;
                    }
                }
                // A second pass over plain Font objects, in case no TMP asset matched.
                foreach (var f in Resources.FindObjectsOfTypeAll<Font>())
                {
                    if (f == null || !f.dynamic) continue;
                    foreach (var name in names)
                        if (f.name.StartsWith(name, StringComparison.OrdinalIgnoreCase)) return f;
                }
            }
            catch (Exception e) { Log.WarnOnce("fonts", "Couldn't use the game's font, falling back (" + e.GetType().Name + ")"); }
            // Reached both when nothing matches and after an exception, which is logged only once
            // under the "fonts" key.
            return null;
        }

        // A bold variant is synthesized when the game has no separate bold cut
        GUIStyle TextStyle(GUIStyle baseStyle, Font font, int size, Color color, bool bold = false)
        {
            // Backgrounds are cleared in normal, hover and active so labels draw no box; padding
            // and margin are 2 px scaled.
            GUIStyle s = new GUIStyle(baseStyle);
            s.font = font;
            s.fontSize = Px(size);
            // Example: BodyBold asks for bold. When a separate bold font exists it is passed in
            // and the style stays Normal; when Bold equals Regular, Unity synthesizes the bold.
            s.fontStyle = bold && Bold == Regular ? FontStyle.Bold : FontStyle.Normal;
            s.richText = true;
            s.wordWrap = true;
            s.normal.textColor = s.hover.textColor = s.active.textColor = color;
            s.normal.background = s.hover.background = s.active.background = null;
            s.padding = new RectOffset(0, 0, Px(2f), Px(2f));
            s.margin = new RectOffset(0, 0, Px(2f), Px(2f));
            return s;
        }

        // A 9-slice panel style with the same texture in every state
        GUIStyle Boxed(GUIStyle baseStyle, Texture2D tex, RectOffset padding)
        {
            GUIStyle s = new GUIStyle(baseStyle);
            // Example: a 24 px texture gives (22)/2+1 = 12, so each border takes half; 25 px gives
            // 12 as well, leaving one column and row to stretch, and the corners are never scaled.
            int r = (tex.width - 2) / 2 + 1;
            // The same texture in all eight states, so hover, press and toggled-on leave the look
            // unchanged.
            s.normal.background = s.hover.background = s.active.background = s.focused.background = tex;
            s.onNormal.background = s.onHover.background = s.onActive.background = s.onFocused.background = tex;
            s.border = new RectOffset(r, r, r, r);
            s.padding = padding;
            s.overflow = new RectOffset(0, 0, 0, 0);
            return s;
        }

        // Keeps the same 9-slice border metric for every interactive state, so a
        // pointer landing between two states' textures never shifts the button; only
        // the tone changes. Border comes from the normal state, else the hover one.
        GUIStyle MakeButton(GUIStyle baseStyle, Font font, int size, Color text,
            Texture2D normal, Texture2D hover, Texture2D active, bool bold = false)
        {
            GUIStyle s = new GUIStyle(baseStyle);
            s.font = font;
            s.fontSize = Px(size);
            // As in TextStyle: bold is synthesized only when asked for and no bold font was found.
            s.fontStyle = bold && Bold == Regular ? FontStyle.Bold : FontStyle.Normal;
            s.richText = true;
            s.alignment = TextAnchor.MiddleCenter;
            s.normal.background = normal;
            // Missing textures fall back in the order active→hover→normal; for Close, with only
            // hover given, both hover and active use it.
            s.hover.background = hover != null ? hover : normal;
            s.active.background = active != null ? active : (hover != null ? hover : normal);
            s.focused.background = normal;
            s.onNormal.background = normal;
            s.onHover.background = s.hover.background;
            s.onActive.background = s.active.background;
            // One text color for every state; callers override individual states afterwards, as
            // Segment and Close do.
            s.normal.textColor = s.hover.textColor = s.active.textColor = s.focused.textColor = text;
            s.onNormal.textColor = s.onHover.textColor = s.onActive.textColor = text;
            Texture2D basis = normal != null ? normal : hover;
            // The normal texture sets the border, else the hover one; with neither, as for Tab,
            // the border is 0.
            int r = basis != null ? (basis.width - 2) / 2 + 1 : 0;
            s.border = new RectOffset(r, r, r, r);
            s.padding = new RectOffset(Px(12f), Px(12f), Px(6f), Px(7f));
            s.margin = new RectOffset(Px(2f), Px(2f), Px(2f), Px(2f));
            s.overflow = new RectOffset(0, 0, 0, 0);
            return s;
        }

        // An amber underline along the bottom rows of a transparent texture
        Texture2D Underline()
        {
            // Width is fixed at 6; height is Px(3)+4, so at scale 2 the texture is 6×10 with rows
            // 0–5 filled. LoadRawTextureData puts row 0 at the bottom, which places the stripe at
            // the bottom edge.
            int h = Px(3f) + 4, w = 6;
            byte[] px = new byte[w * h * 4];
            for (int y = 0; y < Px(3f); y++)
                for (int x = 0; x < w; x++)
                {
                    int i = (y * w + x) * 4;
                    // The byte cast truncates: 0.70×255 = 178.5 becomes 178.
                    px[i] = (byte)(Accent.r * 255f);
                    px[i + 1] = (byte)(Accent.g * 255f);
                    px[i + 2] = (byte)(Accent.b * 255f);
                    px[i + 3] = 255;
                }
            return Tex(w, h, px);
        }

        Texture2D Rounded(float radius, float border, Color fill, Color line)
        {
            int size;
            // Only the radius is scaled, with a 2 px minimum; the border width is used as given,
            // so callers pass S(...) when they want it to scale. RoundedRect returns the square
            // size it painted.
            byte[] rgba = IconPainter.RoundedRect(Mathf.Max(2, Mathf.RoundToInt(radius * Scale)),
                border, Rgba(fill), Rgba(line), out size);
            return Tex(size, size, rgba);
        }

        Texture2D Icon(int size, IconPainter.Sdf sdf)
        {
            byte[] rgba = IconPainter.RenderIcon(size, sdf);
            // Mipmaps with trilinear filtering keep icons smooth when drawn smaller than their
            // size; Apply(true) builds the mip chain.
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, true);
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;
            Color32[] px = new Color32[size * size];
            // Repacks the painter's RGBA byte quads into Color32 for SetPixels32.
            for (int i = 0; i < px.Length; i++)
                px[i] = new Color32(rgba[i * 4], rgba[i * 4 + 1], rgba[i * 4 + 2], rgba[i * 4 + 3]);
            tex.SetPixels32(px);
            tex.Apply(true, false);
            _owned.Add(tex);
            return tex;
        }

        Texture2D Solid(Color c)
        {
            // A 2×2 texture without mipmaps in one flat color.
            var t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            t.hideFlags = HideFlags.HideAndDontSave;
            t.SetPixels(new[] { c, c, c, c });
            t.Apply(false, false);
            _owned.Add(t);
            return t;
        }

        Texture2D Tex(int w, int h, byte[] rgba)
        {
            // The rgba array must hold exactly w×h×4 bytes in RGBA32 order, first row at the
            // bottom.
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.hideFlags = HideFlags.HideAndDontSave;
            // Clamp keeps bilinear filtering from blending in pixels from the opposite edge.
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.LoadRawTextureData(rgba);
            tex.Apply(false, false);
            _owned.Add(tex);
            return tex;
        }

        /// <summary>
        /// Copies the color's components one-to-one into IconPainter's Rgba.
        /// </summary>
        static IconPainter.Rgba Rgba(Color c) => new IconPainter.Rgba(c.r, c.g, c.b, c.a);
    }
}
