/*
 * Connects Railroader's mod and world events to the mod's pieces. Loading sets up logging, clears
 * the bridge caches and builds a persistent root object with the radio behaviour and the account
 * link and maps on it. World load and unload then forward to each piece, each inside its own try,
 * so one failure is logged without skipping the rest. EnsureBehaviour does nothing once a
 * behaviour exists, so calling it again on every world load retries a start that failed.
 */
using System;
using UnityEngine;
using Railroader.Modding;
using VoiceRadio.Hub;

namespace VoiceRadio
{
    /// <summary>
    /// Railroader calls these.
    /// </summary>
    public sealed class VoiceRadioMod : IModEntryPoint, IWorldLifecycle
    {
        public const string Version = "0.6.25";

        private IModContext _context;
        private GameObject _root;
        private VoiceRadioBehaviour _behaviour;

        public void OnModLoad(IModContext context)
        {
            // Stored before EnsureBehaviour, which reads ModDirectory from it and falls back to
            // Application.persistentDataPath when it is null.
            _context = context;
            // Runs first so that every later step, including a failed start, can log.
            Log.Init(context.Log);
            // Whatever was cached earlier is from the base game only.
            GameBridge.ResetCaches();
            Log.Info("RailComPro " + Version + " loaded");
            EnsureBehaviour();
        }

        public void OnModUnload()
        {
            // The live map and the behaviour are shut down in separate try blocks, so a failure in
            // one still lets the other stop.
            try { Briritor.LiveMap.LiveMapHost.Shutdown(); }
            catch (Exception e) { Log.Error("Error while stopping the live map", e); }
            try
            {
                if (_behaviour != null) _behaviour.Shutdown();
            }
            catch (Exception e)
            {
                Log.Error("Error while shutting down", e);
            }
            // Destroying the root removes every component on it. Clearing the fields lets a later
            // EnsureBehaviour build everything again.
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _root = null;
            _behaviour = null;
        }

        // World load/unload: everything tied to a session is started again for
        // each one.
        public void OnWorldLoad()
        {
            // Called again here so a start that failed at mod load gets another try on each world
            // load.
            EnsureBehaviour();
            if (_behaviour != null) _behaviour.OnWorldLoaded();
            try { Briritor.LiveMap.LiveMapHost.WorldLoaded(); }
            catch (Exception e) { Log.Error("Couldn't start the live map", e); }
            try
            {
                if (VoiceRadio.Hub.HubMaps.Shared != null)
                {
                    VoiceRadio.Hub.HubMaps.Shared.WorldLoaded();
                }
            }
            catch (Exception e)
            {
                Log.Error("RailroaderHub: couldn't start the live maps for this world", e);
            }
        }

        public void OnWorldUnload()
        {
            try
            {
                // Unloading runs in the reverse order of loading: hub maps, the live map and the
                // account link first, and the behaviour last.
                if (VoiceRadio.Hub.HubMaps.Shared != null)
                {
                    VoiceRadio.Hub.HubMaps.Shared.WorldUnloaded();
                }
            }
            catch (Exception e)
            {
                Log.Error("RailroaderHub: couldn't close the live maps for this world", e);
            }

            try { Briritor.LiveMap.LiveMapHost.WorldUnloaded(); }
            catch (Exception e) { Log.Error("Couldn't stop the live map", e); }
            try
            {
                if (VoiceRadio.Hub.HubLink.Shared != null)
                {
                    VoiceRadio.Hub.HubLink.Shared.WorldUnloaded();
                }
            }
            catch (Exception e)
            {
                Log.Error("RailroaderHub: couldn't finish counting for this world", e);
            }
            if (_behaviour != null) _behaviour.OnWorldUnloaded();
        }

        private void EnsureBehaviour()
        {
            if (_behaviour != null) return;
            try
            {
                _root = new GameObject("VoiceRadioMod");
                // Keeps the root and its components alive across Unity scene loads, since the
                // object belongs to the mod and not to a world.
                UnityEngine.Object.DontDestroyOnLoad(_root);
                _behaviour = _root.AddComponent<VoiceRadioBehaviour>();
                _behaviour.Init(_context != null ? _context.ModDirectory : Application.persistentDataPath);
                // The account link lives on the mod's root object, not on the world.
                try
                {
                    // HubMaps needs link.Site, so the link has to start first, and if it throws
                    // the maps are never started. The inner catch keeps a hub failure from tearing
                    // down the behaviour that was already set up.
                    HubLink link = HubLink.Start(_root,
                        _context != null ? _context.ModDirectory : Application.persistentDataPath);
                    HubMaps.Start(_root,
                        _context != null ? _context.ModDirectory : Application.persistentDataPath,
                        link.Site);
                }
                catch (Exception e)
                {
                    Log.Error("Couldn't start the RailroaderHub connection", e);
                }
            }
            catch (Exception e)
            {
                Log.Error("Couldn't start RailComPro", e);
                if (_root != null) UnityEngine.Object.Destroy(_root); // so a retry starts from nothing
                _root = null;
                _behaviour = null;
            }
        }
    }
}
