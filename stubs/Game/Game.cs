// Stands in for the game's session classes (namespaces Game, Game.State, Game.Weather, Game.Mow,
// Game.Messages, Network, UI, Helpers, Map.Runtime, Map.Runtime.MaskComponents): the state
// manager with its players and save, the clock and weather, track condition, multiplayer mode,
// the game's input and the world-to-game transform. StandIn.World fills them from the world file.
using System;
using System.Collections.Generic;
using System.Globalization;
using Track;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Game
{
    public struct GameDateTime
    {
        internal GameDateTime(double totalSeconds) { TotalSeconds = totalSeconds; }

        public double TotalSeconds { get; }

        public string DayString() => "Day " + ((int)Math.Floor(TotalSeconds / 86400d) + 1).ToString(CultureInfo.InvariantCulture);

        public string TimeString()
        {
            double seconds = TotalSeconds % 86400d;
            return TimeSpan.FromSeconds(Math.Floor(seconds)).ToString(@"hh\:mm", CultureInfo.InvariantCulture);
        }
    }

    // The game's clock runs as the world ticks.
    public static class TimeWeather
    {
        internal static double seconds;

        public static GameDateTime Now => new GameDateTime(seconds);
        public static int WeatherId { get; internal set; }
    }
}

namespace Game.Weather
{
    public static class WeatherSystem
    {
        internal static readonly string[] Names = { "Clear", "Cloudy", "Rain", "Storm", "Fog", "Snow" };

        public static string WeatherName(int weatherId) => weatherId >= 0 && weatherId < Names.Length ? Names[weatherId] : "Unknown";
    }
}

namespace Game.Mow
{
    public class TrackConditionController : MonoBehaviour
    {
        public static TrackConditionController Shared { get; internal set; }

        public int GetGradingClass(TrackSegment segment) => segment.GradingClass;

        public float GetCondition(TrackSegment segment) => segment.Condition;
    }
}

namespace Game.Messages
{
    // A sign a player has put up beside the track.
    public class PlayerSign
    {
        public string Kind { get; internal set; }
        public string Text { get; internal set; }
        public int? Mph { get; internal set; }
        public Vector3 Position { get; internal set; }
    }
}

namespace Game.State
{
    public struct PlayerId
    {
        internal PlayerId(ulong value) { Value = value; }

        // The player's Steam id.
        public ulong Value { get; }
    }

    public interface IPlayer
    {
        PlayerId PlayerId { get; }
        string Name { get; }
        Vector3 GamePosition { get; }
    }

    // A player's avatar in the world.
    internal sealed class Player : MonoBehaviour, IPlayer
    {
        internal ulong steamId;

        public PlayerId PlayerId => new PlayerId(steamId);
        public string Name => name;
        public Vector3 GamePosition => Helpers.WorldTransformer.WorldToGame(transform.position);
    }

    public class TrainCrew
    {
        public string Name { get; internal set; }
        public string TimetableSymbol { get; internal set; }
    }

    public class PlayersManager
    {
        internal readonly List<IPlayer> players = new List<IPlayer>();
        internal readonly Dictionary<string, TrainCrew> crews = new Dictionary<string, TrainCrew>();

        public IEnumerable<IPlayer> AllPlayers => players;
        public IPlayer LocalPlayer { get; internal set; }

        public bool TrainCrewForId(string trainCrewId, out TrainCrew trainCrew)
        {
            trainCrew = null;
            return trainCrewId != null && crews.TryGetValue(trainCrewId, out trainCrew);
        }
    }

    public class SaveManager
    {
        public string RailroadPath { get; internal set; }
        public string LoadedSaveSlug { get; internal set; }
    }

    public class StateManager : MonoBehaviour
    {
        public static StateManager Shared { get; internal set; }

        // Playing alone counts as hosting.
        public static bool IsHost => Network.Multiplayer.Mode != Network.ConnectionMode.Client;

        public SaveManager SaveManager { get; } = new SaveManager();
        public PlayersManager PlayersManager { get; } = new PlayersManager();
        public int Balance { get; internal set; }
        public string RailroadName { get; internal set; }
    }
}

namespace Network
{
    public enum ConnectionMode { Singleplayer, Host, Client }

    public static class Multiplayer
    {
        public static ConnectionMode Mode { get; internal set; }
    }
}

namespace UI
{
    public class GameInput : MonoBehaviour
    {
        public enum EscapeHandler { LowPriority }

        private static readonly SortedDictionary<EscapeHandler, Func<bool>> Handlers = new SortedDictionary<EscapeHandler, Func<bool>>();

        public static GameInput Shared { get; internal set; }

        // While paused the game's own keys do nothing.
        internal bool paused;

        public InputActionAsset inputActions { get; internal set; }

        public void SetPaused(bool paused) { this.paused = paused; }

        public static void RegisterEscapeHandler(EscapeHandler priority, Func<bool> handler) => Handlers[priority] = handler;

        public static void UnregisterEscapeHandler(EscapeHandler priority) => Handlers.Remove(priority);

        // Escape goes to the handlers in priority order until one takes it.
        private void Update()
        {
            if (Keyboard.current == null || !Keyboard.current[Key.Escape].wasPressedThisFrame) return;
            foreach (Func<bool> handler in new List<Func<bool>>(Handlers.Values))
                if (handler()) return;
        }
    }
}

namespace UI.Common
{
    public enum ToastPosition { Top }

    // A toast shows on the game's screen for a while; here it goes to the log.
    public static class Toast
    {
        public static void Present(string message, ToastPosition position)
        {
            Debug.Log("[Game] toast: " + message);
        }
    }
}

namespace Helpers
{
    // The world is laid out around a moving origin; the game's coordinates stay put.
    public static class WorldTransformer
    {
        internal static Vector3 offset;

        public static Vector3 WorldToGame(Vector3 world) => world - offset;

        internal static Vector3 GameToWorld(Vector3 game) => game + offset;
    }
}

namespace Map.Runtime.MaskComponents
{
    public class RiverPath : MonoBehaviour
    {
        public enum RiverPathStyle { River }

        public struct Point
        {
            public Vector3 position;
            public float width;
        }

        public RiverPathStyle style;

        // The river's points in world coordinates.
        public List<Point> TransformedPoints { get; internal set; } = new List<Point>();
    }
}
