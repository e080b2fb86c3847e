using System;
using System.Collections.Generic;
using Game.State;
using Model;
using Network;
using TMPro;
using UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace VoiceRadio
{
    /// <summary>
    /// The game side of the radio, through the game's own classes: who is playing, where they are,
    /// where this player hears from, and the game's keys.
    /// </summary>
    internal static class GameBridge
    {
        /// <summary>A player's avatar stands on its feet; the voice comes from this far above them.</summary>
        public const float HeadHeight = 1.6f;

        public struct RosterEntry
        {
            public ulong SteamId;
            public string Name;
            public Component RemotePlayer;
        }

        private static AudioListener _listener;

        /// <summary>Forgets what was looked up before, so it is found again in the world now loaded.</summary>
        public static void ResetCaches()
        {
            _listener = null;
        }

        /// <summary>Every player in the game, this one included. False when there is no game to read.</summary>
        public static bool TryGetRoster(List<RosterEntry> roster)
        {
            IEnumerable<IPlayer> players = StateManager.Shared?.PlayersManager?.AllPlayers;
            if (players == null) return false;
            foreach (IPlayer player in players)
            {
                if (player == null) continue;
                roster.Add(new RosterEntry { SteamId = player.PlayerId.Value, Name = player.Name, RemotePlayer = player as Component });
            }
            return true;
        }

        public static string LocalName()
        {
            return StateManager.Shared?.PlayersManager?.LocalPlayer?.Name ?? "";
        }

        public static string SessionKind()
        {
            switch (Multiplayer.Mode)
            {
                case ConnectionMode.Host: return "Multiplayer (host)";
                case ConnectionMode.Client: return "Multiplayer";
                default: return "Single player";
            }
        }

        public static bool TryGetAvatarHead(Component remotePlayer, out Vector3 head)
        {
            head = default(Vector3);
            if (remotePlayer == null) return false;
            head = remotePlayer.transform.position + Vector3.up * HeadHeight;
            return true;
        }

        /// <summary>Where this player hears from: the game's audio listener, else the main camera.</summary>
        public static Transform ListenerTransform()
        {
            if (_listener == null || !_listener.enabled)
            {
                _listener = null;
                foreach (AudioListener listener in UnityEngine.Object.FindObjectsByType<AudioListener>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                    if (listener.enabled) { _listener = listener; break; }
            }
            if (_listener != null) return _listener.transform;
            Camera camera = Camera.main;
            return camera != null ? camera.transform : null;
        }

        /// <summary>Whether one of the game's text fields has the keyboard.</summary>
        public static bool IsTextInputFocused()
        {
            GameObject selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            if (selected == null) return false;
            TMP_InputField tmpField = selected.GetComponent<TMP_InputField>();
            if (tmpField != null && tmpField.isFocused) return true;
            UnityEngine.UI.InputField field = selected.GetComponent<UnityEngine.UI.InputField>();
            return field != null && field.isFocused;
        }

        /// <summary>Holds the game's own keys while the player types into one of ours.</summary>
        public static void SetGameKeysPaused(bool paused)
        {
            if (GameInput.Shared != null) GameInput.Shared.SetPaused(paused);
        }

        /// <summary>
        /// The game's actions that the same key or button sets off. The UI map is left out, and so are
        /// composites that need a modifier held.
        /// </summary>
        public static List<string> FindConflicts(string binding)
        {
            var found = new List<string>();
            InputControl control = Control(binding);
            InputActionAsset asset = GameInput.Shared != null ? GameInput.Shared.inputActions : null;
            if (control == null || asset == null) return found;
            foreach (InputActionMap map in asset.actionMaps)
            {
                if (map == null || string.Equals(map.name, "UI", StringComparison.OrdinalIgnoreCase)) continue;
                foreach (InputAction action in map.actions)
                {
                    var bindings = action.bindings;
                    for (int i = 0; i < bindings.Count; i++)
                    {
                        bool composite = bindings[i].isComposite, modifier = false, match = !composite && Matches(bindings[i], control);
                        // A composite's parts follow it; one with a modifier needs another key held.
                        for (; composite && i + 1 < bindings.Count && bindings[i + 1].isPartOfComposite; i++)
                        {
                            if ((bindings[i + 1].name ?? "").StartsWith("modifier", StringComparison.OrdinalIgnoreCase)) modifier = true;
                            else if (Matches(bindings[i + 1], control)) match = true;
                        }
                        if (match && !modifier && !found.Contains(action.name)) found.Add(action.name);
                    }
                }
            }
            return found;
        }

        private static bool Matches(InputBinding binding, InputControl control)
        {
            return !string.IsNullOrEmpty(binding.effectivePath) && InputControlPath.Matches(binding.effectivePath, control);
        }

        // The key or mouse button of a PttBinding string.
        private static InputControl Control(string binding)
        {
            if (binding == null) return null;
            if (binding.StartsWith("Key:", StringComparison.Ordinal))
            {
                if (Keyboard.current == null || !Enum.TryParse(binding.Substring(4), true, out Key key) || key == Key.None) return null;
                return Keyboard.current[key];
            }
            Mouse mouse = Mouse.current;
            if (mouse == null || !binding.StartsWith("Mouse:", StringComparison.Ordinal)) return null;
            switch (binding.Substring(6))
            {
                case "Middle": return mouse.middleButton;
                case "Back": return mouse.backButton;
                case "Forward": return mouse.forwardButton;
                default: return null;
            }
        }

        /// <summary>The car id of the locomotive this player has selected, null when none.</summary>
        public static string SelectedLocomotiveId()
        {
            BaseLocomotive loco = TrainController.Shared != null ? TrainController.Shared.SelectedLocomotive : null;
            return loco != null ? loco.id : null;
        }
    }
}
