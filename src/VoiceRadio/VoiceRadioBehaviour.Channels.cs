using System;
using System.Collections.Generic;
using UnityEngine;

namespace VoiceRadio
{
    public sealed partial class VoiceRadioBehaviour : MonoBehaviour
    {
        // ---- the game -------------------------------------------------------

        /// <summary>This player hosts the game, or plays alone.</summary>
        private bool HostsGame()
        {
            return !_sessionKind.StartsWith("Multiplayer", StringComparison.Ordinal)
                || _sessionKind.StartsWith("Multiplayer (host", StringComparison.Ordinal);
        }

        /// <summary>Whether the player wants to hear the website's voices (web) or other mods' voices.</summary>
        private bool VoicesOn(bool web) => web ? _settings.webVoices : _settings.modVoices;

        /// <summary>Whether a name is this player's or another player's in the game, case aside.</summary>
        private bool IsPlayerName(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            if (string.Equals(name, _localName, StringComparison.OrdinalIgnoreCase)) return true;
            foreach (Peer p in _peers.Values)
            {
                if (!p.IsLoopback && string.Equals(name, p.Name, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>The other players with the mod whose radio is on a channel.</summary>
        private int PlayersOn(int channel)
        {
            int count = 0;
            foreach (Peer p in _peers.Values)
            {
                if (!p.IsLoopback && p.InRoster && p.HasMod && p.Channel == channel) count++;
            }
            return count;
        }

        /// <summary>Sends the packet to every player with the mod. Unlike Broadcast, the player never hears it back.</summary>
        private void SendToPlayers(int length, bool reliable)
        {
            if (!_steamReady || _transport == null || length <= 0) return;
            foreach (Peer p in _peers.Values)
            {
                if (!p.IsLoopback && p.InRoster && p.HasMod) _transport.Send(p.Id, _packet, length, reliable);
            }
        }

        // ---- channels -------------------------------------------------------

        /// <summary>A channel's name, "" when it has none.</summary>
        private string ChannelName(int channel) => ChannelPlan.Name(ChannelNames, channel);

        /// <summary>A channel as the window shows it: "CH 2" or "CH 2 · Mainline".</summary>
        private string ChannelLabel(int channel)
        {
            string name = ChannelName(channel);
            return name.Length == 0 ? "CH " + channel : "CH " + channel + " · " + name;
        }

        /// <summary>The channel the detectors call on: the host's when following its plan.</summary>
        private int DetectorChannel() => FollowsHost ? _hostDetectorChannel : _settings.detectorChannel;

        private void InitChannels()
        {
            RadioTap.ChannelNameHandler = ChannelName;
            RadioTap.DetectorChannelHandler = DetectorChannel;
        }

        private void ShutdownChannels()
        {
            RadioTap.ChannelNameHandler = null;
            RadioTap.DetectorChannelHandler = null;
        }

        /// <summary>Tunes the radio; how says what did it, for the log.</summary>
        private void SetChannel(int channel, string how)
        {
            if (channel < 1 || channel > ChannelPlan.Channels || channel == _settings.radioChannel) return;
            _settings.radioChannel = channel;
            MarkDirty();
            PlayChannelBeep();
            // The others learn the new channel at once, not at the next keep-alive hello.
            BroadcastHello(Time.unscaledTime);
            Log.Info("Radio on " + ChannelLabel(channel) + ", with " + how);
        }

        /// <summary>The nine channel names on the Radio tab, and the channel the detectors call on.
        /// Joined to a game, they are the host's and only shown.</summary>
        private void ChannelNamesCard()
        {
            UiTheme t = _theme;
            Section("Channel names");
            BeginCard();
            bool own = !FollowsHost;
            GUILayout.Label(own
                ? "What each channel is called on the radio. When you host, everyone in your game sees these."
                : "The host names the channels in this game.", t.Small);
            for (int i = 0; i < ChannelPlan.Channels; i++)
            {
                BeginRow("Channel " + (i + 1));
                string saved = ChannelName(i + 1);
                if (!own)
                {
                    GUILayout.Label(Escape(saved), t.Body, GUILayout.Height(t.S(34f)));
                }
                else
                {
                    // While a name is typed, the field keeps what was typed, trailing space and all;
                    // the settings keep it clean.
                    string control = NameControl + i;
                    if (_nameEditIndex != i && GUI.GetNameOfFocusedControl() == control)
                    {
                        _nameEditIndex = i;
                        _nameEdit = saved;
                    }
                    string shown = _nameEditIndex == i ? _nameEdit : saved;
                    _nameRects[i] = GUILayoutUtility.GetRect(t.S(220f), t.S(30f),
                        GUILayout.Width(t.S(220f)), GUILayout.Height(t.S(30f)));
                    GUI.SetNextControlName(control);
                    string typed = GUI.TextField(_nameRects[i], shown, ChannelPlan.MaxNameLength, t.Field);
                    // An empty field says what the radio shows for it.
                    if (typed.Length == 0 && Event.current.type == EventType.Repaint)
                    {
                        GUI.color = UiTheme.TextDim;
                        GUI.Label(_nameRects[i], "  no name: CH " + (i + 1), t.Small);
                        GUI.color = Color.white;
                    }
                    if (typed != shown)
                    {
                        _nameEditIndex = i;
                        _nameEdit = typed;
                        _settings.channelNames[i] = ChannelPlan.CleanName(typed);
                        MarkDirty();
                    }
                }
                EndRow();
            }

            int detector = DetectorChannel();
            BeginRow("Detectors call on");
            if (own && GUILayout.Button(new GUIContent(t.ChevronLeft), t.IconButton,
                    GUILayout.Width(t.S(34f)), GUILayout.Height(t.S(32f))))
            {
                Defer(() => { _settings.detectorChannel = RadioPanelLayout.Step(detector, -1); MarkDirty(); });
            }
            GUILayout.Label(Escape(ChannelLabel(detector)), t.CenterBold,
                GUILayout.Width(t.S(150f)), GUILayout.Height(t.S(32f)));
            if (own && GUILayout.Button(new GUIContent(t.ChevronRight), t.IconButton,
                    GUILayout.Width(t.S(34f)), GUILayout.Height(t.S(32f))))
            {
                Defer(() => { _settings.detectorChannel = RadioPanelLayout.Step(detector, 1); MarkDirty(); });
            }
            EndRow();
            EndCard();
        }

        // ---- the host's channel plan -----------------------------------------

        /// <summary>The host's plan as it stands: the detector channel, the names and whether the radio
        /// is heard on the hub.</summary>
        private int WritePlan(byte[] buf)
        {
            return Protocol.WritePlan(buf, _settings.detectorChannel, _settings.channelNames,
                Notices.HostRadioOnHub, Notices.HostRadioChannel, Notices.HostTalkOnHub);
        }

        private void SendPlan(Peer p)
        {
            if (_transport == null || p.IsLoopback || !HostsGame()) return;
            int n = WritePlan(_packet);
            _transport.Send(p.Id, _packet, n, receipt: true);
        }

        /// <summary>The host sends its plan again as soon as it changes; the hellos carry it as well.</summary>
        private void UpdatePlan(float now)
        {
            // Looked at once a second.
            if (now < _planSendAt || !HostsGame()) return;
            _planSendAt = now + 1f;
            int n = WritePlan(_planBytes);
            if (n == _planSentLength && _planBytes.AsSpan(0, n).SequenceEqual(_planSent.AsSpan(0, n))) return;
            Buffer.BlockCopy(_planBytes, 0, _planSent, 0, n);
            _planSentLength = n;
            foreach (Peer p in _peers.Values)
            {
                if (!p.IsLoopback && p.InRoster && p.HasMod) SendPlan(p);
            }
        }

        /// <summary>A joined player takes the host's plan: its names, its detector channel and what it
        /// shares on the hub.</summary>
        private void ReceivePlan(Peer p, Protocol.Message m)
        {
            if (HostsGame()) return;
            if (_hostPlanFrom != p.Id) Log.Info("Following " + p.DisplayName + "'s channel plan");
            _hostPlanFrom = p.Id;
            _hostNames = m.Names;
            _hostDetectorChannel = m.DetectorChannel;
            // The flag byte as WritePlan makes it: bit 0 radio on the hub, bit 1 talk too, the
            // channel above.
            Notices.RadioOnHub = (m.Flags & 1) != 0;
            Notices.TalkOnHub = (m.Flags & 2) != 0;
            Notices.RadioOnHubChannel = m.Flags >> 4;
        }

        private void ForgetHostPlan()
        {
            _hostPlanFrom = 0;
            _hostNames = null;
            _hostDetectorChannel = 1;
            Notices.RadioOnHub = false;
            Notices.TalkOnHub = false;
            Notices.RadioOnHubChannel = 0;
        }

        // ---- notices --------------------------------------------------------

        /// <summary>The host sends each notice from the map to every player with the mod; anyone else
        /// just empties the outbox.</summary>
        private void SendNotices()
        {
            if (Notices.Outbox.Count == 0) return;
            bool relayed = _steamReady && _transport != null && HostsGame();
            while (Notices.Outbox.Count > 0)
            {
                Notices.Notice n = Notices.Outbox.Dequeue();
                if (!relayed) continue;
                int length = n.IsCode
                    ? Protocol.WriteCodeNotice(_packet, n.Who, n.Place, n.Signal, n.Setting)
                    : Protocol.WriteSwitchNotice(_packet, n.Who, n.Place, n.Near, n.Reversed);
                SendToPlayers(length, true);
            }
        }
    }
}
