/*
 * Turns a stored push-to-talk binding string into live button state, a control path and a readable
 * label, and captures a new binding from whatever is pressed. Each call parses the string again
 * and asks Keyboard.current or Mouse.current again, so nothing is kept between calls and a missing
 * device reads as not pressed or null. Any string that is neither a usable key nor one of the
 * three extra mouse buttons, Cancel included, is never held and has no control path.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace VoiceRadio
{
    // The push to talk key as a string, because that's what option storage holds: "Key:<Key enum name>" or "Mouse:Middle|Back|Forward".
    // Keys and mouse buttons are read through the Input System.
    internal static class PttBinding
    {
        /// <summary>
        /// CaptureAny returns this when Esc is pressed; it has neither prefix, so the other methods
        /// treat it as no binding and Display shows it as written.
        /// </summary>
        public const string Cancel = "CANCEL";

        // "Key:X" -> the Key, false if it doesn't parse or is None.
        private static bool TryKey(string binding, out Key key)
        {
            key = Key.None;
            if (binding == null || !binding.StartsWith("Key:", System.StringComparison.Ordinal)) return false;
            // The prefix match is case-sensitive but the enum name match is not, so "Key:space"
            // gives Key.Space; a name that isn't a Key member throws and becomes false.
            try { key = (Key)System.Enum.Parse(typeof(Key), binding.Substring(4), true); return key != Key.None; }
            catch { return false; }
        }

        private static ButtonControl MouseButton(string binding)
        {
            if (binding == null || !binding.StartsWith("Mouse:", System.StringComparison.Ordinal)) return null;
            var m = Mouse.current;
            if (m == null) return null;
            // Only the text after the six-character "Mouse:" prefix is compared, and exactly, so
            // "Mouse:middle" gives null.
            switch (binding.Substring(6))
            {
                case "Middle": return m.middleButton;
                case "Back": return m.backButton;
                case "Forward": return m.forwardButton;
                default: return null;
            }
        }

        private static bool IsCtrlKey(Key k) => k == Key.LeftCtrl || k == Key.RightCtrl;

        public static bool IsHeld(string binding)
        {
            if (TryKey(binding, out var key))
            {
                var kb = Keyboard.current;
                if (kb == null) return false;
                var kc = kb[key];
                if (kc == null || !kc.isPressed) return false;
                // a key that isn't ctrl doesn't count while ctrl is held
                if (!IsCtrlKey(key) && kb.ctrlKey.isPressed) return false;
                return true;
            }
            // Any binding that isn't a usable key ends up here, including an unparsable "Key:"
            // string, which finds no mouse button and returns false.
            var button = MouseButton(binding);
            return button != null && button.isPressed;
        }

        public static bool WasPressedThisFrame(string binding)
        {
            if (TryKey(binding, out var key))
            {
                var kb = Keyboard.current;
                if (kb == null) return false;
                var kc = kb[key];
                // True only on the frame the key goes down, so holding it counts as one press; the
                // Ctrl rule still applies on that frame.
                if (kc == null || !kc.wasPressedThisFrame) return false;
                if (!IsCtrlKey(key) && kb.ctrlKey.isPressed) return false; // same rule as IsHeld
                return true;
            }
            var button = MouseButton(binding);
            return button != null && button.wasPressedThisFrame;
        }

        // While assigning the key, the first key or extra mouse button pressed this frame.
        public static string CaptureAny()
        {
            var kb = Keyboard.current;
            if (kb != null)
            {
                // Esc backs out without touching the stored binding, you can't bind Esc to this.
                if (kb.escapeKey.wasPressedThisFrame) return Cancel;
                // When several keys go down in the same frame, the first one in allKeys order
                // wins.
                foreach (var kc in kb.allKeys)
                {
                    if (kc == null || !kc.wasPressedThisFrame || kc.keyCode == Key.None || kc.keyCode == Key.Escape) continue;
                    return "Key:" + kc.keyCode;
                }
            }
            var mouse = Mouse.current;
            if (mouse != null)
            {
                // left and right mouse and the scroll wheel are never offered
                if (mouse.middleButton.wasPressedThisFrame) return "Mouse:Middle";
                if (mouse.backButton.wasPressedThisFrame) return "Mouse:Back";
                if (mouse.forwardButton.wasPressedThisFrame) return "Mouse:Forward";
            }
            // Null means no key, Esc or extra mouse button went down this frame.
            return null;
        }

        // The Input System control path for a binding.
        public static string ControlPath(string binding)
        {
            if (TryKey(binding, out var key))
            {
                // kc.name is the control's own name, not the Key enum name, and with no keyboard
                // connected the path is null.
                var kc = Keyboard.current?[key];
                return kc == null ? null : "<Keyboard>/" + kc.name;
            }
            if (binding != null && binding.StartsWith("Mouse:", System.StringComparison.Ordinal))
            {
                switch (binding.Substring(6))
                {
                    case "Middle": return "<Mouse>/middleButton";
                    case "Back": return "<Mouse>/backButton";
                    case "Forward": return "<Mouse>/forwardButton";
                }
            }
            return null;
        }

        // A readable name for a binding.
        public static string Display(string binding)
        {
            // Null and empty both show as "(none)".
            if (string.IsNullOrEmpty(binding)) return "(none)";
            if (binding.StartsWith("Mouse:", System.StringComparison.Ordinal))
            {
                switch (binding.Substring(6))
                {
                    case "Middle": return "Middle Mouse";
                    case "Back": return "Mouse 4";
                    case "Forward": return "Mouse 5";
                    default: return binding.Substring(6);
                }
            }
            // Strings with neither prefix, such as Cancel, are shown exactly as stored.
            if (!binding.StartsWith("Key:", System.StringComparison.Ordinal)) return binding;
            string name = binding.Substring(4);
            // Only a single digit after "Digit" is shortened, so "Digit7" (length 6) becomes "7".
            if (name.StartsWith("Digit", System.StringComparison.Ordinal) && name.Length == 6) return name.Substring(5);
            switch (name)
            {
                case "Backquote": return "`";
                case "Minus": return "-";
                case "Equals": return "=";
                case "LeftBracket": return "[";
                case "RightBracket": return "]";
                case "Semicolon": return ";";
                case "Quote": return "'";
                case "Comma": return ",";
                case "Period": return ".";
                case "Slash": return "/";
                case "Backslash": return "\\";
            }
            // Any other name is split into words by putting a space before each capital that
            // follows a non-capital, so "PageDown" becomes "Page Down" while a run of capitals
            // stays together.
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                if (i > 0 && char.IsUpper(c) && !char.IsUpper(name[i - 1])) sb.Append(' '); // LeftShift→Left Shift, LeftAlt→Left Alt
                sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
