using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;
using VoiceRadio;
using VoiceRadio.Hub;

namespace Briritor.LiveMap
{
    /// <summary>
    /// Website -> radio: what someone says in the website's talk window, played on this game's
    /// radio. While the host has website talk on, this asks talk.php (next to the map's push.php)
    /// for the pieces spoken since the last one heard. The answer has the hub's talk shape:
    /// {"pieces":[[number, base64 ADPCM, talk], ...], "talks":{talk: {"name", "end"}}, "last":
    /// number, "wait": seconds}, and goes to the radio as website voices.
    /// </summary>
    internal sealed class WebTalk : MonoBehaviour
    {
        private const int TimeoutSeconds = 15;
        private const float IdleSeconds = 1f;
        private const float RefusedSeconds = 60f;

        private UnityWebRequest _request;
        private float _next;
        private int _failures;
        /// <summary>
        /// The last piece number heard; -1 until the first answer, so talk that was over before
        /// this game asked isn't played.
        /// </summary>
        private long _heard = -1;
        private bool _urlWarned;

        private readonly List<HubMapWire.TalkPiece> _pieces = new List<HubMapWire.TalkPiece>();
        private readonly Dictionary<string, HubMapWire.TalkAbout> _talks = new Dictionary<string, HubMapWire.TalkAbout>();
        private readonly List<HubMapWire.TalkPiece> _play = new List<HubMapWire.TalkPiece>();
        private readonly List<string> _ended = new List<string>();
        private readonly float[] _pcm = new float[16000];

        private void Update()
        {
            if (_request != null)
            {
                if (!_request.isDone) return;
                Finish();
            }
            float now = Time.unscaledTime;
            if (now < _next) return;
            string role = Snapshot.Role();
            Courier courier = Courier.Shared;
            Settings settings = Settings.Current;
            if (!settings.Ready || !settings.webTalk || !Snapshot.InGame || (role != "alone" && role != "host") ||
                courier == null || courier.Status != ShareStatus.Sharing || courier.Railroad == null)
            {
                // Talk starts afresh the next time it may be heard.
                _heard = -1;
                _next = now + 1f;
                return;
            }
            Ask(courier, settings, role, now);
        }

        // The same app as the map's push.php, with talk.php in its place; null without push.php.
        private static string TalkUrl(string pushUrl)
        {
            if (string.IsNullOrEmpty(pushUrl)) return null;
            int at = pushUrl.LastIndexOf("/push.php", StringComparison.OrdinalIgnoreCase);
            return at < 0 ? null : pushUrl.Substring(0, at) + "/talk.php" + pushUrl.Substring(at + "/push.php".Length);
        }

        private void Ask(Courier courier, Settings settings, string role, float now)
        {
            string url = TalkUrl(courier.PushUrl);
            if (url == null)
            {
                if (!_urlWarned)
                {
                    _urlWarned = true;
                    LiveMapMod.Log?.Warning("Live map: website talk needs the \"url\" in " + Settings.FilePath + " to end in push.php");
                }
                _next = now + 30f;
                return;
            }
            string body = "key=" + Uri.EscapeDataString(settings.key ?? "") + "&railroad=" + Uri.EscapeDataString(courier.Railroad) +
                          "&role=" + role + "&mod=" + Uri.EscapeDataString(LiveMapMod.Version) + "&heard=" + _heard;
            try
            {
                UnityWebRequest request = new UnityWebRequest(url, UnityWebRequest.kHttpVerbPOST)
                {
                    uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body)) { contentType = "application/x-www-form-urlencoded" },
                    downloadHandler = new DownloadHandlerBuffer(),
                    disposeUploadHandlerOnDispose = true,
                    disposeDownloadHandlerOnDispose = true,
                    timeout = TimeoutSeconds,
                    redirectLimit = 0,
                };
                request.SetRequestHeader("Content-Type", "application/x-www-form-urlencoded");
                request.SendWebRequest();
                _request = request;
            }
            catch (Exception exception)
            {
                LiveMapMod.Log?.Error(exception, "Live map: couldn't ask the website for talk");
                _next = now + 10f;
            }
        }

        private void Finish()
        {
            UnityWebRequest request = _request;
            _request = null;
            float now = Time.unscaledTime;
            try
            {
                if (request.result != UnityWebRequest.Result.Success || request.responseCode != 200)
                {
                    // A refusal waits a minute; anything else backs off as the hub's polls do.
                    _failures++;
                    _next = now + (request.responseCode == 403 ? RefusedSeconds : Math.Max(1f, HubMapWire.Backoff(_failures)));
                    return;
                }
                _failures = 0;
                JObject answer = JObject.Parse(request.downloadHandler?.text ?? "{}");
                bool heard = Hear(answer);
                // More may follow straight away while someone talks.
                _next = heard ? now : now + Mathf.Clamp((float)(answer.Value<double?>("wait") ?? IdleSeconds), 0.2f, 10f);
            }
            catch (Exception exception)
            {
                _next = now + 10f;
                LiveMapMod.Log?.Error(exception, "Live map: couldn't read the website's talk");
            }
            finally
            {
                request.Dispose();
            }
        }

        // Plays what the answer holds past the last piece heard; whether anything was played or ended.
        private bool Hear(JObject answer)
        {
            _pieces.Clear();
            _talks.Clear();
            if (answer["pieces"] is JArray pieces)
                foreach (JToken token in pieces)
                    if (token is JArray t && t.Count >= 3 && t[0].Type == JTokenType.Integer)
                        _pieces.Add(new HubMapWire.TalkPiece
                        {
                            Number = t[0].Value<long>(),
                            Audio = t[1].Type == JTokenType.String ? t[1].Value<string>() : "",
                            Talk = t[2].Type == JTokenType.String ? t[2].Value<string>() : "",
                        });
            if (answer["talks"] is JObject talks)
                foreach (KeyValuePair<string, JToken> pair in talks)
                    if (pair.Value is JObject about)
                        _talks[pair.Key] = new HubMapWire.TalkAbout { Name = about.Value<string>("name"), End = about.Value<bool?>("end") == true };
            long last = answer["last"] != null && answer["last"].Type == JTokenType.Integer ? answer.Value<long>("last") : 0L;
            // The first answer only says where the talk stands.
            if (_heard < 0)
            {
                _heard = last;
                return false;
            }
            _heard = HubMapWire.TakeTalk(_heard, last, _pieces, _talks, _play, _ended);
            int channel = Radio.Channel;
            if (channel < 1 || channel > ChannelPlan.Channels) channel = Math.Max(1, Math.Min(ChannelPlan.Channels, RadioTap.DetectorChannel));
            foreach (HubMapWire.TalkPiece piece in _play)
            {
                byte[] bytes;
                try { bytes = Convert.FromBase64String(piece.Audio); }
                catch (FormatException) { continue; }
                int count = Adpcm.Decode(bytes, 0, bytes.Length, _pcm, _pcm.Length);
                if (count > 0) WebVoice.Add(piece.Talk, _talks[piece.Talk].Name ?? "", channel, _pcm, count);
            }
            foreach (string talk in _ended) WebVoice.End(talk);
            return _play.Count > 0 || _ended.Count > 0;
        }

        private void OnDestroy()
        {
            if (_request == null) return;
            try { _request.Abort(); _request.Dispose(); }
            catch (Exception) { }
            _request = null;
        }
    }
}
