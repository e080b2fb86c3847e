using System;
using UnityEngine;

namespace Briritor.LiveMap
{
    /// <summary>
    /// Game -> website: every few seconds (the settings' interval) a picture of the game for the
    /// Courier to send, while this game plays alone or hosts and the Courier has sent the last
    /// one. The track goes along only when the website hasn't got this version of it, the car
    /// details now and then, and on leaving one last state that says the railroad went offline.
    /// It also runs the radio for the website while sharing the radio is on.
    /// </summary>
    internal sealed class Publisher : MonoBehaviour
    {
        private const float DetailsSeconds = 15f;

        private Ids _ids = new Ids();
        private float _next;
        private float _nextDetails;
        private string _save;
        private bool _radio;
        /// <summary>
        /// The last batch sent, so leaving can say offline with the same save, key and role.
        /// </summary>
        private Batch _last;

        private void Update()
        {
            Settings settings = Settings.Current;
            // The radio follows the setting while the share runs.
            if (settings.shareRadio != _radio)
            {
                _radio = settings.shareRadio;
                if (_radio) Radio.Start("web");
                else Radio.Stop("web");
            }
            if (_radio) Radio.Update();

            float now = Time.unscaledTime;
            Courier courier = Courier.Shared;
            if (now < _next || courier == null || !courier.Idle) return;
            _next = now + 1f;
            try
            {
                if (!Snapshot.InGame) return;
                string role = Snapshot.Role();
                if (role != "alone" && role != "host") return;
                Publish(courier, settings, role, now);
            }
            catch (Exception exception)
            {
                LiveMapMod.Log?.Error(exception, "Live map: couldn't read the game for the website");
            }
        }

        private void Publish(Courier courier, Settings settings, string role, float now)
        {
            // Each save has its own key: point the key at this one before anything goes.
            string save = Snapshot.SaveName();
            bool keyChanged = Settings.UseSave(save);
            if (save != _save)
            {
                _save = save;
                _ids = new Ids();
                courier.SaveChanged();
            }
            else if (keyChanged)
            {
                courier.KeyChanged();
            }
            if (!settings.Ready) return;
            _next = now + (float)settings.Interval;

            int version = Snapshot.TrackVersion();
            Batch batch = new Batch { Role = role, Save = save, Key = settings.key };
            if (courier.ServerTrackVersion != version) batch.Track = Snapshot.TrackJson(version);
            batch.State = Snapshot.StateJson(_ids, version, settings.Interval, out int _);
            // The details go with a new track, so the cars on it are described at once.
            if (batch.Track != null || now >= _nextDetails)
            {
                batch.Details = Snapshot.DetailsJson(_ids, version);
                _nextDetails = now + DetailsSeconds;
            }
            _last = batch;
            courier.Send(batch);
        }

        private void OnDestroy()
        {
            if (_radio)
            {
                _radio = false;
                Radio.Stop("web");
            }
            // The Courier outlives the share, so the offline state still goes out.
            Courier courier = Courier.Shared;
            if (courier == null || _last == null) return;
            try
            {
                courier.Send(new Batch { State = Snapshot.MarkOffline(_last.State), Offline = true, Role = _last.Role, Save = _last.Save, Key = _last.Key });
            }
            catch (Exception exception)
            {
                LiveMapMod.Log?.Error(exception, "Live map: couldn't tell the website the railroad went offline");
            }
            _last = null;
        }
    }
}
