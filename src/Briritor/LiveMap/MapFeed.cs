using System;
using System.Collections.Generic;
using KeyValue.Runtime;
using UnityEngine;
using Game;
using Game.State;

namespace Briritor.LiveMap
{
    /// <summary>Feeds the in-game map from the game through Snapshot. The track is read again
    /// only when the game's track version changes. The state and the details are read on their
    /// own timers. Car and player positions are moved on every update.</summary>
    internal sealed class MapFeed
    {
        // How often the game's track version is checked; the track is read again only when it
        // has changed.
        private const float VersionSeconds = 10f;

        // How often the state is read.
        private const float StateSeconds = 0.5f;
        // How often the details are read.
        private const float DetailsSeconds = 10f;

        private readonly Ids _ids = new Ids();
        private readonly Dictionary<string, Vector3> _moves = new Dictionary<string, Vector3>();
        private readonly Dictionary<int, Model.Car> _cars = new Dictionary<int, Model.Car>();
        private int _trackVersion;
        private bool _haveVersion;
        private float _nextVersion;
        private float _nextState;
        private float _nextDetails;
        private string _problem;

        public readonly MapModel Model = new MapModel();

        /// <summary>What keeps the map from reading the railroad, or null when it's fine.</summary>
        public string Problem { get; private set; }

        /// <summary>Makes the next update check the track version and read the state and the
        /// details again.</summary>
        public void Refresh()
        {
            // Zero is due at any now of 0 or more, so all three reads happen on the next Update.
            _nextVersion = _nextState = _nextDetails = 0f;
        }

        /// <summary>Reads each part of the railroad that is due, then moves the cars and
        /// players.</summary>
        public void Update(float now)
        {
            // Before the railroad loads nothing is read, Live doesn't run and the timers stay as
            // they are.
            if (!Snapshot.InGame)
            {
                Problem = "Waiting for the railroad to load";
                return;
            }

            try
            {
                // A null Track forces a version check on every update until a read succeeds.
                if (!_haveVersion || now >= _nextVersion || Model.Track == null)
                {
                    _nextVersion = now + VersionSeconds;
                    int version = Snapshot.TrackVersion();
                    if (!_haveVersion || version != _trackVersion || Model.Track == null)
                    {
                        _trackVersion = version;
                        _haveVersion = true;
                        Model.ReadTrack(Snapshot.TrackJson(version));
                        // A new track makes the state and details due in this same update, so they
                        // match the new version.
                        _nextState = _nextDetails = 0f;
                    }
                }

                if (now >= _nextState)
                {
                    _nextState = now + StateSeconds;
                    Model.ReadState(Snapshot.StateJson(_ids, _trackVersion, StateSeconds, out int _, false, _moves, false));
                    FindCars();
                }

                if (now >= _nextDetails)
                {
                    _nextDetails = now + DetailsSeconds;
                    Model.ReadDetails(Snapshot.DetailsJson(_ids, _trackVersion, false, false));
                }
                // Cleared only once every due read has succeeded.
                Problem = null;
            }
            catch (Exception exception)
            {
                // Log each different problem once. Wait at least 2 s before reading the state
                // again.
                Problem = "Couldn't read the railroad";
                // Type name plus message is the key, so a repeating error is logged once and a new
                // one is logged again.
                string line = exception.GetType().Name + exception.Message;
                if (_problem != line)
                {
                    _problem = line;
                    LiveMapMod.Log?.Error(exception, "In-game map: couldn't read the railroad");
                }
                // Max keeps any later time already set, e.g. a failure at now = 100 means no state
                // read before 102.
                _nextState = Math.Max(_nextState, now + 2f);
            }

            // A failure while moving cars and players is ignored.
            try { Live(); } catch (Exception) { }
        }

        // Looks the game's cars up by their map ids, for Live to move.
        private void FindCars()
        {
            // Rebuilt on every state read, so cars that have left the game drop out.
            _cars.Clear();
            TrainController controller = TrainController.Shared;
            if (controller == null)
            {
                return;
            }
            foreach (Model.Car car in controller.Cars)
            {
                if (car == null || string.IsNullOrEmpty(car.id))
                {
                    continue;
                }
                // Cars whose ids map to the same number keep only the last one.
                _cars[_ids.Of(car.id)] = car;
            }
        }

        // Moves the map's cars to where their bodies are now, and the players the map knows to
        // where they stand now.
        private void Live()
        {
            foreach (KeyValuePair<int, MapCar> item in Model.Cars)
            {
                Model.Car car;
                if (!_cars.TryGetValue(item.Key, out car) || car == null)
                {
                    continue;
                }
                Vector3[] bodies = car.LastBodyPosition;
                // Front and rear bodies are both needed; cars with fewer than two positions keep
                // their last place.
                if (bodies == null || bodies.Length < 2)
                {
                    continue;
                }
                MapCar target = item.Value;
                target.Fx = bodies[0].x;
                target.Fz = bodies[0].z;
                target.Rx = bodies[1].x;
                target.Rz = bodies[1].z;
            }

            if (Model.Players.Count == 0)
            {
                return;
            }
            IEnumerable<IPlayer> players = StateManager.Shared?.PlayersManager?.AllPlayers;
            if (players == null)
            {
                return;
            }
            foreach (IPlayer player in players)
            {
                if (player == null || string.IsNullOrEmpty(player.Name))
                {
                    continue;
                }
                foreach (MapPlayer known in Model.Players)
                {
                    if (known.Name != player.Name)
                    {
                        continue;
                    }
                    Vector3 at = player.GamePosition;
                    known.X = at.x;
                    known.Z = at.z;
                    // Only the first map player with that name is moved.
                    break;
                }
            }
        }
    }
}
