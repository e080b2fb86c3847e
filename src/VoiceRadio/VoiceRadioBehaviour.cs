using System;
using System.Collections.Generic;
using Briritor.LiveMap;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Network;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Networking;
using VoiceRadio.Hub;

namespace VoiceRadio
{
    public sealed partial class VoiceRadioBehaviour : MonoBehaviour
    {
        // == companion voice line ==
        // A website caller becomes another peer, except their voice arrives as float PCM, never as the
        // codec frames every peer sends. The slot, the graph node, the pass-through state and the
        // radio effect are all per-peer and shared, so browser callers reuse them as they are.

        private void HearModVoice(ulong key, string speaker, ushort txId, int channel, float[] pcm, int samples, float now)
        {
            HearVoice(web: false, key, speaker, txId, channel, pcm, samples, now);
        }

        // A board caller joins the radio the same way a website caller does: through the player's audio
        // and its effects. Both lines are fed PCM instead of codec frames, so they differ only in which
        // table holds them and what they are called.
        private void HearVoice(bool web, ulong key, string speaker, ushort txId, int channel, float[] pcm, int samples, float now)
        {
            if (!VoicesOn(web)) return;

            // On another channel a caller is not blocked, it is just not coming through this radio, so
            // cueing up a spare channel still picks up whoever is on it.
            if (channel != _settings.radioChannel)
            {
                HearVoiceQuietly(web, key, speaker, txId, channel, pcm, samples, now);
                return;
            }

            Dictionary<ulong, Peer> voices = web ? _webVoices : _modVoices;
            string tag = web ? WebTag : ModTag;
            if (!voices.TryGetValue(key, out Peer v))
            {
                v = new Peer(key, loopback: false)
                {
                    IsModVoice = true,
                    HasMod = true,
                    TunnelDepth = -1f
                };
                voices[key] = v;
            }

            // A transmission that already went out must not be reopened, or a stale frame (one the
            // network reordered behind the close) would cut the voice off mid-sentence.
            if (v.HasClosedTx && v.LastClosedTx == txId) return;
            // A board caller whose name matches a player's is shown as "AI voice", so a caller
            // never appears under a player's name. An empty name falls back to "Website" or "AI
            // voice" depending on the line.
            string who = web
                ? (string.IsNullOrEmpty(speaker) ? "Website" : speaker)
                : (string.IsNullOrEmpty(speaker) || IsPlayerName(speaker) ? "AI voice" : speaker);

            // Created once per caller key and kept until the caller is forgotten.
            if (v.Radio == null) v.Radio = new StreamPlayer(_audioRoot, (web ? "Radio (web) " : "Radio (mod) ") + key, false);

            // Each caller keeps their own effect. A shared one would carry its filter and noise tails
            // from one person's voice into the next, and two callers would come out through the same
            // static.
            if (v.Fx == null || v.FxStyle != _settings.radioStyle || v.FxStatic != _settings.radioStatic)
            {
                // Seed is the key XOR a per-line constant, truncated to 32 bits by the unchecked
                // cast. The same key on the mod and web lines therefore gets different noise. For
                // example, key 5 on the mod line gives 0xA1A1A1A4.
                if (v.Fx == null) v.Fx = new RadioEffect(16000, unchecked((uint)(key ^ (web ? 0xB2B2B2B2u : 0xA1A1A1A1u))));
                v.Fx.Configure(_settings.radioStyle, _settings.radioStatic);
                v.FxStyle = _settings.radioStyle;
                v.FxStatic = _settings.radioStatic;
            }
            TuneFx(v.Fx);

            // A change of transmission or of caller ends the one before it. Without this, the next
            // caller's PCM would feed the same player and come out through the first one's squelch.
            if (!v.RadioOpen || v.RadioTx != txId || v.Name != who)
            {
                if (v.RadioOpen) CloseVoice(web, v, now, false);
                v.Name = who;
                v.RadioOpen = true;
                v.RadioTx = txId;

                // The effect is reset before the key-up sound, so nothing from the previous
                // transmission carries into it. The key-up is keyed and sent before any voice so
                // the tap hears the opening first.
                v.Fx.Reset();
                int k = v.Fx.RenderKeyUp(_fxScratch, 0);
                RadioTap.Key(who + tag, true);
                RadioTap.Send(who + tag, _fxScratch, k);
                v.Radio.Push(_fxScratch, k, now);
            }

            // Peak hold: the level only rises here. UpdateVoices decays it each frame.
            float level = Rms(pcm, samples);
            if (level > v.Level) v.Level = level;

            // Recorded clean, before the effect.
            RadioTap.SendClean(who + tag, pcm, samples);

            // The listener's own tunnel shadows the call. Set each buffer rather than stored, so
            // reaching daylight again clears it at once.
            v.Fx.SetTunnel(TunnelShape.RadioLoss(_myTunnelDepth));
            // ProcessVoice works on pcm in place: the buffer sent to the tap and pushed after this
            // line is the effected one. The clean copy therefore has to be sent before this call,
            // or the tap would record the effect twice over.
            v.Fx.ProcessVoice(pcm, 0, samples);
            RadioTap.Send(who + tag, pcm, samples);
            v.Radio.Push(pcm, samples, now);
            v.LastRadioAudio = now;
            // LastRadioPacket drives the timeout close in UpdateVoices. LastRadioAudio drives
            // forgetting the peer and the panel's "heard" status.
            v.LastRadioPacket = now;
        }

        // Carries a caller on a channel other than the one selected, once and quietly. Nothing is pushed
        // into the player's radio, so it cannot come through this set by accident, but it is still fed to
        // the tap, which is what lets a channel cued up on a spare one be listened back. Nobody is fully
        // hidden any more: cueing up a spare channel has to show who else is out there.
        private void HearVoiceQuietly(bool web, ulong key, string speaker, ushort txId, int channel, float[] pcm, int samples, float now)
        {
            // With no channel listening on the tap there is nowhere for a quiet stream to go, so
            // nothing is created or kept.
            if (!RadioTap.ChannelsListening) return;

            Dictionary<ulong, Peer> voices = web ? _webVoices : _modVoices;
            string tag = web ? WebTag : ModTag;
            if (!voices.TryGetValue(key, out Peer v))
            {
                v = new Peer(key, loopback: false) { IsModVoice = true, HasMod = true, TunnelDepth = -1f };
                voices[key] = v;
            }
            if (v.HasClosedTx && v.LastClosedTx == txId) return;
            string who = web
                ? (string.IsNullOrEmpty(speaker) ? "Website" : speaker)
                : (string.IsNullOrEmpty(speaker) || IsPlayerName(speaker) ? "AI voice" : speaker);

            // The quiet effect uses its own constants, so its noise differs from the same caller's
            // selected-channel effect. Its state stays separate when the caller moves between
            // channels.
            if (v.QuietFx == null) v.QuietFx = new RadioEffect(16000, unchecked((uint)(key ^ (web ? 0xC3C3C3C3u : 0xD4D4D4D4u))));
            if (v.QuietStyle != _settings.radioStyle || v.QuietStatic != _settings.radioStatic)
            {
                v.QuietFx.Configure(_settings.radioStyle, _settings.radioStatic);
                v.QuietStyle = _settings.radioStyle;
                v.QuietStatic = _settings.radioStatic;
            }
            TuneFx(v.QuietFx);

            // A change of channel also ends the quiet transmission, so the tail and key release
            // land on the channel it was keyed on.
            if (!v.QuietOpen || v.QuietTx != txId || v.QuietChannel != channel || v.Name != who)
            {
                if (v.QuietOpen) CloseVoiceQuietly(web, v, false);
                v.Name = who;
                v.QuietOpen = true;
                v.QuietTx = txId;
                v.QuietChannel = channel;

                v.QuietFx.Reset();
                int k = v.QuietFx.RenderKeyUp(_fxScratch, 0);
                RadioTap.KeyOn(channel, who + tag, true);
                RadioTap.SendOn(channel, who + tag, _fxScratch, k);
            }

            // The channel is known, and it is not the one selected, so this is a stream worth listening
            // back. Recorded clean, as on the selected channel.
            RadioTap.SendCleanOn(channel, who + tag, pcm, samples);
            // Quiet listening is never shadowed by the listener's tunnel. Unlike the selected
            // channel, the loss is always zero here.
            v.QuietFx.SetTunnel(0f);
            v.QuietFx.ProcessVoice(pcm, 0, samples);
            RadioTap.SendOn(channel, who + tag, pcm, samples);
            v.LastQuietPacket = now;
            // LastRadioAudio is updated as well, so a caller heard only quietly is not forgotten
            // by UpdateVoices while still talking.
            v.LastRadioAudio = now;
        }

        // Ends a quiet transmission: the effect's tail goes to the tap, then the key is released.
        private void CloseVoiceQuietly(bool web, Peer v, bool latch)
        {
            // Closing twice does nothing, so timeouts and explicit closes can overlap.
            if (!v.QuietOpen) return;
            v.QuietOpen = false;
            // Only a latched close blocks later frames with the same txId. Timeouts and caller
            // changes pass false and leave the way open.
            if (latch)
            {
                v.HasClosedTx = true;
                v.LastClosedTx = v.QuietTx;
            }
            string tag = web ? WebTag : ModTag;
            if (v.QuietFx != null)
            {
                TuneFx(v.QuietFx);
                int n = v.QuietFx.RenderTail(_fxScratch, 0, _settings.rogerBeep);
                RadioTap.SendOn(v.QuietChannel, v.Name + tag, _fxScratch, n);
            }

            RadioTap.KeyOn(v.QuietChannel, v.Name + tag, false);
        }

        private void CloseModVoice(Peer v, float now, bool latch) => CloseVoice(false, v, now, latch);

        // Ends a caller's transmission on the selected channel with the effect's tail.
        private void CloseVoice(bool web, Peer v, float now, bool latch)
        {
            if (!v.RadioOpen) return;
            v.RadioOpen = false;
            if (latch)
            {
                v.HasClosedTx = true;
                v.LastClosedTx = v.RadioTx;
            }
            string tag = web ? WebTag : ModTag;
            if (v.Radio != null && v.Fx != null)
            {
                // The tail is rendered and sent before the key is released, so it is heard as part
                // of the transmission.
                TuneFx(v.Fx);
                int n = v.Fx.RenderTail(_fxScratch, 0, _settings.rogerBeep);
                RadioTap.Send(v.Name + tag, _fxScratch, n);
                v.Radio.Push(_fxScratch, n, now);
            }
            RadioTap.Key(v.Name + tag, false);
        }

        private void UpdateModVoices(float now)
        {
            // The lines are updated before their voices, so anything they close this frame is seen
            // by the voice update.
            UpdateModLine(now);
            UpdateWebLine(now);
            UpdateVoices(web: false, now);
            UpdateVoices(web: true, now);
        }

        private void UpdateVoices(bool web, float now)
        {
            Dictionary<ulong, Peer> voices = web ? _webVoices : _modVoices;
            if (voices.Count == 0) return;

            // "Voices is off" has to cut the line itself. The master switch alone could not: the line
            // keeps receiving, so simply closing it strands the caller on the radio mid-sentence.
            bool on = VoicesOn(web);
            // Per-frame decay factor for the peak level, independent of frame rate. At 60 fps (dt
            // ≈ 0.0167 s) it is about 0.89, and the level halves in about 0.1 s (ln 2 / 7).
            float peak = Mathf.Exp(-Time.unscaledDeltaTime * 7f);
            // Capped at 4. For example, master 1.5 × radio 3 = 4.5 plays at 4.
            float gain = Mathf.Min(4f, _settings.masterVolume * _settings.radioVolume);

            // Keys are collected first and removed after the loop, since a Dictionary cannot be
            // changed while it is being enumerated.
            _modForget.Clear();
            foreach (KeyValuePair<ulong, Peer> kv in voices)
            {
                Peer v = kv.Value;
                v.Level *= peak;

                // Timeouts and "voices off" close without latching, so the caller can come back on
                // the same transmission.
                if (v.RadioOpen && (now - v.LastRadioPacket > RadioTimeout || !on)) CloseVoice(web, v, now, false);
                if (v.QuietOpen && (now - v.LastQuietPacket > RadioTimeout || !on || !RadioTap.ChannelsListening)) CloseVoiceQuietly(web, v, false);
                if (v.Radio != null)
                {
                    // The player is muted rather than stopped, so it keeps ticking and resumes in
                    // step when voices are turned back on.
                    if (v.Radio.Source != null) v.Radio.Source.mute = !on;
                    v.Radio.SetVolume(gain);
                    v.Radio.Tick(now);
                }
                // A peer is dropped only once both its selected and quiet transmissions are closed
                // and nothing has been heard for ModVoiceForget.
                if (!v.RadioOpen && !v.QuietOpen && now - v.LastRadioAudio > ModVoiceForget) _modForget.Add(kv.Key);
            }

            foreach (ulong key in _modForget)
            {
                voices[key].DestroyAudio();
                voices.Remove(key);
            }
        }

        private void ForgetModVoices()
        {
            // The pass-through routes are the mod line's, so they go with its members.
            if (_modLine != null)
            {
                // Any failure while ending the line is swallowed, so the voices below are still
                // released.
                try { EndModLine(_modLine, Time.unscaledTime); } catch { }
                _modLine = null;
            }
            foreach (Peer v in _modVoices.Values)
            {
                // Release open keys too, so none lingers on the tap once forgotten.
                if (v.RadioOpen) RadioTap.Key(v.Name + ModTag, false);
                if (v.QuietOpen) RadioTap.KeyOn(v.QuietChannel, v.Name + ModTag, false);
                v.DestroyAudio();
            }
            _modVoices.Clear();
            ForgetWebVoices();
        }

        // ---- orders ---------------------------------------------------------

        // Each pending order goes out to every participant running the mod, so a mid-journey joiner
        // does not have to ask the host to resend the plan.
        private void SendOrders()
        {
            if (Orders.Outbox.Count == 0) return;

            // Only a host with a ready transport relays; otherwise the outbox is just drained.
            bool relayed = _steamReady && _transport != null && HostsGame();
            // The outbox is emptied either way. When not relayed, the dequeued orders are simply
            // dropped.
            while (Orders.Outbox.Count > 0)
            {
                Orders.Order order = Orders.Outbox.Dequeue();
                if (relayed)
                {
                    int n = Protocol.WriteOrder(_packet, order.Number, order.State, order.To, order.Text, order.By, order.AckBy, order.Locos);
                    foreach (Peer p in _peers.Values)
                    {
                        // Only roster members running the mod are sent orders; the local loopback
                        // peer is skipped.
                        if (p.IsLoopback || !p.InRoster || !p.HasMod) continue;
                        _transport.Send(p.Id, _packet, n, receipt: true);
                    }
                }
            }
        }

        // A player who just received the mod learns the standing plan too, rather than missing every
        // order given before they joined.
        private void SendOrdersTo(Peer p)
        {
            if (_transport == null || p.IsLoopback || !HostsGame()) return;
            foreach (Orders.Order order in Orders.List)
            {
                // Only open orders (State 1) are sent to a newcomer. Acknowledged or cancelled
                // ones are left out.
                if (order.State != Orders.Active) continue;
                int n = Protocol.WriteOrder(_packet, order.Number, order.State, order.To, order.Text, order.By, order.AckBy, order.Locos);
                _transport.Send(p.Id, _packet, n, receipt: true);
            }
        }

        // A participant taking an order relayed by the host.
        private void ReceiveOrder(Peer p, Protocol.Message m, float now)
        {
            // A participant takes only the host's orders.
            if (HostsGame() || p.Id != _hostPlanFrom) return;
            // Checked before Take, so the log line appears only the first time an order number
            // arrives, not on each update.
            bool had = Orders.Find(m.Number) != null;
            Orders.Order order = Orders.Take(m.Number, m.Flags, m.Place, m.Text, m.Name, m.AckBy, m.Locos, now, false, null);
            if (order != null && !had)
                Log.Info($"Order {order.Number} to {order.To} from {order.By}: {order.Text}");
        }

        // The host gathers who has the order in hand, and tells the host's own board.
        private void ReceiveOrderAck(Peer p, Protocol.Message m, float now)
        {
            if (!HostsGame()) return;
            // Falls back to the sender's display name when the message carries none.
            string by = string.IsNullOrEmpty(m.Name) ? p.DisplayName : m.Name;
            if (Orders.Acknowledge(m.Number, by, now)) OrderAcknowledged(m.Number, by);
        }

        // The player answers an open order: the host records it at once, a participant sends it to
        // the host.
        private void AcknowledgeOrder(Orders.Order order)
        {
            if (order == null || order.State != Orders.Active) return;
            float now = Time.unscaledTime;
            string by = string.IsNullOrEmpty(_localName) ? "A player" : Protocol.CleanName(_localName);

            if (HostsGame())
            {
                if (Orders.Acknowledge(order.Number, by, now)) OrderAcknowledged(order.Number, by);
                return;
            }
            // A participant who does not yet know the host's id sends nothing and leaves AckSent
            // false, so the button stays available.
            if (_transport == null || _hostPlanFrom == 0) return;
            int n = Protocol.WriteOrderAck(_packet, order.Number, by);
            _transport.Send(_hostPlanFrom, _packet, n, receipt: true);
            // From here the card shows "Sending…" in place of the button, and no second
            // acknowledgement is offered.
            order.AckSent = true;
        }

        private static void OrderAcknowledged(int number, string by)
        {
            Log.Info($"Order {number} acknowledged by {by}");
            HubMaps hub = HubMaps.Shared;
            if (hub != null) hub.Acknowledged(number, by);
        }

        // The order card, pinned where the radio panel is not. It draws nothing when there are no
        // orders, which is the common case, and everything otherwise.
        private void DrawOrders(float now)
        {
            // A zero rect is what makes UpdateOrdersBlocker hide the blocker.
            if (!_world || Orders.List.Count == 0)
            {
                _ordersRect = Rect.zero;
                return;
            }
            Orders.Shown(now, _ordersShown);
            if (_ordersShown.Count == 0)
            {
                _ordersRect = Rect.zero;
                return;
            }

            // Which locomotive this player is in, so their own train's orders stand out. There is no
            // event for getting into a locomotive, so it is checked the way the clock is: now and then,
            // and at once while the order screen is up.
            if (now - _myLocomotiveAt > 1f || now < _myLocomotiveAt)
            {
                _myLocomotiveAt = now;
                _myLocomotive = GameBridge.SelectedLocomotiveId();
            }

            UiTheme t = _theme;
            // The width is 380 scaled units, but never more than 40% of the screen.
            float w = Mathf.Min(t.S(380f), Screen.width * 0.4f);

            // The corner follows the on-screen list so a tracker does not cover the cards.
            float x = _settings.overlayCorner == 0 ? Screen.width - w - t.S(18f) : t.S(18f);
            float top = t.S(112f);
            float y = top;

            const int showAtMost = 3;
            int drawn = 0;
            // The newest orders are at the end of the list, so it is walked backwards. With five
            // shown, the three newest get cards and a line reads "2 more orders standing".
            for (int i = _ordersShown.Count - 1; i >= 0 && drawn < showAtMost; i--, drawn++)
            {
                y = OrderCard(_ordersShown[i], x, y, w, now) + t.S(8f);
            }
            int hidden = _ordersShown.Count - drawn;
            if (hidden > 0)
            {
                Rect more = new Rect(x, y, w, t.S(28f));
                // Boxes are drawn only on Repaint, while labels run in every pass. This keeps the
                // layout the same across events.
                if (Event.current.type == EventType.Repaint)
                {
                    GUI.color = Color.white;
                    GUI.Box(more, GUIContent.none, t.HudCard);
                }
                GUI.Label(new Rect(x + t.S(14f), y, w - t.S(28f), t.S(28f)),
                    hidden == 1 ? "1 more order standing" : hidden + " more orders standing", t.SmallMid);
                y += t.S(28f) + t.S(8f);
            }
            GUI.color = Color.white;
            // Covers every card and the overflow line, from the first card's top to below the last
            // item, for the click blocker.
            _ordersRect = new Rect(x, top, w, y - top);
        }

        private float OrderCard(Orders.Order o, float x, float y, float w, float now)
        {
            UiTheme t = _theme;
            bool forMe = Orders.ForMe(o, _myLocomotive);
            float pad = t.S(14f);
            float inner = w - pad * 2f - t.S(4f);
            // Text from other players is escaped before it goes into rich-text labels.
            string body = Escape(o.Text);
            float bodyH = Mathf.Max(t.S(20f), t.Body.CalcHeight(Content(body), inner));
            float head = t.S(22f), row = t.S(30f);
            float gap = t.S(8f);
            float h = pad + head + t.S(4f) + bodyH + gap + row + pad - t.S(4f);
            Rect r = new Rect(x, y, w, h);

            // A closed order fades; an open one does not. The countdown is the host's to run, so a
            // client only ever shows the state the host has already worked out.
            float fade = o.State == Orders.Active ? 1f : Mathf.Clamp01(Orders.LingerSeconds - (now - o.ChangedAt));

            // State 1 is open, 2 is acknowledged, and any other state is shown as cancelled.
            Color ink = o.State == Orders.Acknowledged ? UiTheme.Nearby : o.State == Orders.Cancelled ? UiTheme.TextDim : forMe ? UiTheme.Accent : OrderInk;
            if (Event.current.type == EventType.Repaint)
            {
                GUI.color = new Color(1f, 1f, 1f, fade);
                GUI.Box(r, GUIContent.none, t.HudCard);

                GUI.color = new Color(ink.r, ink.g, ink.b, fade);
                GUI.DrawTexture(new Rect(x, y + t.S(8f), t.S(4f), h - t.S(16f)), t.White);
            }
            GUI.color = new Color(1f, 1f, 1f, fade);

            float ix = x + pad + t.S(4f);

            // An order for this player's own train says so first.
            string toWho = forMe ? "<b>for your train</b>, " + Escape(o.To) : "to <b>" + Escape(o.To) + "</b>";
            string header = "<color=#" + ColorUtility.ToHtmlStringRGB(ink) + "><b>ORDER " + o.Number + "</b></color>" + "   " + toWho;
            GUI.Label(new Rect(ix, y + pad - t.S(2f), inner - t.S(30f), head), header, t.HudText);
            // Only open orders can be put away. The change is deferred so the card list does not
            // change mid-pass.
            if (o.State == Orders.Active && GUI.Button(new Rect(x + w - pad - t.S(24f), y + pad - t.S(4f), t.S(26f), t.S(26f)), new GUIContent("×", "Put this order away on your screen"), t.Close))
            {
                // A local copy is captured so the deferred action acts on this card's order.
                Orders.Order away = o;
                Defer(() => away.Hidden = true);
            }

            float bodyY = y + pad + head + t.S(4f) - t.S(2f);
            GUI.Label(new Rect(ix, bodyY, inner, bodyH), body, t.Body);

            float rowY = bodyY + bodyH + gap;
            GUI.Label(new Rect(ix, rowY, inner - t.S(118f), row), "from <b>" + Escape(o.By) + "</b>", t.SmallMid);
            Rect bt = new Rect(x + w - pad - t.S(112f), rowY, t.S(112f), row);
            if (o.State == Orders.Active)
            {
                if (o.AckSent) GUI.Label(bt, "Sending…", t.SmallMid);
                else if (GUI.Button(bt, "Got it", t.Primary))
                {
                    Orders.Order taken = o;
                    Defer(() => AcknowledgeOrder(taken));
                }
            }
            else
            {
                string outcome = o.State == Orders.Acknowledged
                    ? "<color=#" + ColorUtility.ToHtmlStringRGB(UiTheme.Nearby) + ">Got it</color>" + (string.IsNullOrEmpty(o.AckBy) ? "" : ": " + Escape(o.AckBy))
                    : "<color=#" + ColorUtility.ToHtmlStringRGB(UiTheme.Danger) + ">Cancelled</color>";
                GUI.Label(new Rect(x + w - pad - t.S(170f), rowY, t.S(170f), row), outcome, t.HudSub);
            }

            GUI.color = Color.white;
            return y + h;
        }

        // The card has to stop a click reaching the map, or a press that went to Got it would also
        // close the layer behind it.
        private void UpdateOrdersBlocker()
        {
            // Shown again every frame while cards are drawn, so the blocker follows the rect as
            // cards are added or fade.
            if (_world && _ordersRect.width > 0f && _ordersRect.height > 0f)
            {
                if (_ordersBlocker == null) _ordersBlocker = new ClickBlocker("VoiceRadioOrdersBlocker");
                _ordersBlocker.Create(transform);
                _ordersBlocker.Show(_ordersRect);
            }
            else if (_ordersBlocker != null)
            {
                _ordersBlocker.Hide();
            }
        }

        private void DestroyOrdersBlocker()
        {
            if (_ordersBlocker != null) _ordersBlocker.Destroy();
            _ordersBlocker = null;
        }

        private bool RadioPanelShown => _world && _settings != null && _settings.showRadioPanel;

        // Show or hide the handheld from wherever the player is.
        private void ToggleRadioPanel()
        {
            _settings.showRadioPanel = !_settings.showRadioPanel;
            // A drag in progress is dropped, so the panel does not jump when it is shown again.
            _radioDrag = false;
            MarkDirty();
        }

        // A drag stops the moment the button comes up, wherever it was let go.
        private void UpdateRadioPanelInput()
        {
            if (!_radioDrag) return;

            Mouse mouse = Mouse.current;
            if (!RadioPanelShown || mouse == null || !mouse.leftButton.isPressed)
            {
                _radioDrag = false;
                MarkDirty();
            }
        }

        // The quiet tick of a real selector sliding past a position.
        private void PlayChannelBeep()
        {
            if (!_world || _localFx == null) return;
            if (_channelClip == null) _channelClip = MakeBlip("VoiceRadio Channel", 1568f, 1568f);

            // Kept within 0..1. At full master and effects volume the blip plays at 0.16.
            float gain = Mathf.Clamp01(_settings.masterVolume * _settings.radioSfxVolume * 0.16f);
            if (gain > 0f) _localFx.PlayOneShot(_channelClip, gain);
        }

        // The handheld itself. The part layout comes from RadioPanelLayout.
        private void DrawRadioPanel(float now)
        {
            UiTheme t = _theme;
            float s = t.Scale;
            bool keypad = _settings.radioPanelKeypad;
            // Parts are rebuilt only when the keypad mode changes, not every frame.
            if (!_radioPartsBuilt || _radioPartsKeypad != keypad)
            {
                RadioPanelLayout.Build(_radioParts, keypad);
                _radioPartsBuilt = true;
                _radioPartsKeypad = keypad;
            }

            float x = _settings.radioPanelX;
            float y = _settings.radioPanelY;
            // Stored positions are in unscaled units and multiplied by the scale for pixels. At
            // scale 1.5, x = 100 sits at 150 px.
            RadioPanelLayout.Place(ref x, ref y, keypad, Screen.width / s, Screen.height / s);
            _radioRect = new Rect(Mathf.Round(x * s), Mathf.Round(y * s),
                RadioPanelLayout.Width * s, RadioPanelLayout.Height(keypad) * s);

            // The window is drawn over the menu's footprint, so the menu has first claim on the
            // pointer and a press lands on whichever one it is actually over.
            Event e = Event.current;
            Vector2 mouse = e.mousePosition;
            bool block = _menuOpen && _windowRect.Contains(mouse);
            float lx = (mouse.x - _radioRect.x) / s;
            float ly = (mouse.y - _radioRect.y) / s;
            RadioRect hot = default;
            // While dragging, nothing counts as hovered, so controls do not light up under the
            // moving panel.
            bool onHot = !block && !_radioDrag && RadioPanelLayout.Hit(_radioParts, lx, ly, out hot);
            bool inside = !block && RadioPanelLayout.Inside(_radioParts, lx, ly);

            // The release is read raw, so a drag ends even when the event was already used.
            if (_radioDrag && e.rawType == EventType.MouseUp)
            {
                _radioDrag = false;
                MarkDirty();
            }

            switch (e.type)
            {
                case EventType.MouseDown:
                    // Anywhere that is not a control picks the body up.
                    if (onHot && (e.button == 0 || (e.button == 1 && hot.Part == RadioPart.Knob)))
                    {
                        PressRadio(hot, e.button);
                        e.Use();
                    }
                    else if (inside && e.button == 0)
                    {
                        _radioDrag = true;
                        _radioDragOffset = mouse - _radioRect.position;
                        e.Use();
                    }
                    return;

                case EventType.MouseDrag:
                    if (_radioDrag)
                    {
                        // Stored back in unscaled units and kept from going past the left or top
                        // edge.
                        _settings.radioPanelX = Mathf.Max(0f, (mouse.x - _radioDragOffset.x) / s);
                        _settings.radioPanelY = Mathf.Max(0f, (mouse.y - _radioDragOffset.y) / s);
                        e.Use();
                    }
                    return;

                case EventType.ScrollWheel:
                    // Over the panel, the wheel turns the dial when that option is on.
                    if (inside && _settings.radioPanelWheel)
                    {
                        // Wheel up (negative delta) steps the channel up.
                        int step = e.delta.y < 0f ? 1 : -1;
                        Defer(() => ChangeChannel(step, "the handheld radio's wheel"));
                        e.Use();
                    }
                    return;

                case EventType.Repaint:
                    PaintRadio(t, s, onHot ? hot : default, onHot, now);
                    return;
            }
        }

        private void PressRadio(RadioRect button, int mouseButton)
        {
            switch (button.Part)
            {
                case RadioPart.Knob:
                    // A real dial: left goes up, right goes down.
                    int turn = mouseButton == 1 ? -1 : 1;
                    Defer(() => ChangeChannel(turn, "the handheld radio's knob"));
                    break;
                case RadioPart.Prev:
                    Defer(() => ChangeChannel(-1, "the handheld radio's arrows"));
                    break;
                case RadioPart.Next:
                    Defer(() => ChangeChannel(1, "the handheld radio's arrows"));
                    break;
                case RadioPart.Key:
                {
                    int ch = button.Index;
                    // The index is copied so the deferred call uses this key's channel.
                    Defer(() => SetChannel(ch, "the handheld radio's key " + ch));
                    break;
                }
                case RadioPart.Collapse:
                    _settings.radioPanelKeypad = !_settings.radioPanelKeypad;
                    MarkDirty();
                    break;
                case RadioPart.Close:
                    _settings.showRadioPanel = false;
                    MarkDirty();
                    break;
            }
        }

        private Rect RadioPixels(RadioRect r, float s) => new Rect(
            _radioRect.x + r.X * s, _radioRect.y + r.Y * s, r.W * s, r.H * s);

        // Who is currently coming through, for the panel's status line. Players first, then mod
        // voices, then website callers; a muted player does not show here.
        private string RadioHeard(float now)
        {
            foreach (Peer p in _peers.Values)
            {
                if (IsMuted(p)) continue;
                // A 0.35 s hang after the last audio keeps the name from flickering between
                // packets.
                if (p.RadioOpen || now - p.LastRadioAudio < 0.35f) return p.DisplayName;
            }
            if (_settings.modVoices)
            {
                foreach (Peer p in _modVoices.Values)
                {
                    if (p.RadioOpen || now - p.LastRadioAudio < 0.35f) return p.DisplayName;
                }
            }
            if (_settings.webVoices)
            {
                foreach (Peer p in _webVoices.Values)
                {
                    if (p.RadioOpen || now - p.LastRadioAudio < 0.35f) return p.DisplayName;
                }
            }
            return "";
        }

        private void PaintRadio(UiTheme t, float s, RadioRect hot, bool anyHot, float now)
        {
            int ch = _settings.radioChannel;
            bool transmitting = _txMode == 1;
            string heard = transmitting ? "" : RadioHeard(now);
            // 0 means no key is pointed at, or the pointed key is already the current channel.
            int pointed = anyHot && hot.Part == RadioPart.Key && hot.Index != ch ? hot.Index : 0;

            string status = RadioPanelLayout.Status(pointed, pointed > 0 ? ChannelName(pointed) : "",
                transmitting, heard, _sessionKind.StartsWith("Multiplayer", StringComparison.Ordinal), PlayersOn(ch));
            string name = ChannelName(ch);

            GUI.color = Color.white;
            for (int i = 0; i < _radioParts.Count; i++)
            {
                RadioRect part = _radioParts[i];
                Rect r = RadioPixels(part, s);
                bool hovered = anyHot && hot.Part == part.Part && hot.Index == part.Index;

                switch (part.Part)
                {
                    case RadioPart.Antenna:
                        GUI.Box(r, GUIContent.none, t.RadioAntenna);
                        break;
                    case RadioPart.Knob:
                        GUI.Box(r, GUIContent.none, t.RadioKnob);
                        // Four position notches with the current one lit.
                        for (int n = 0; n < 4; n++)
                        {
                            // Channels cycle over four notches. Channel 1 lights notch 0, and
                            // channel 5 lights notch 0 again.
                            GUI.color = n == (ch - 1) % 4 ? UiTheme.Accent : (hovered ? UiTheme.TextDim : UiTheme.Track);
                            GUI.DrawTexture(new Rect(r.x + (4f + n * 5.4f) * s, r.y + 4f * s,
                                Mathf.Max(1f, 2f * s), r.height - 8f * s), t.White);
                        }
                        GUI.color = Color.white;
                        break;
                    case RadioPart.Body:
                        GUI.Box(r, GUIContent.none, t.RadioBody);
                        break;
                    case RadioPart.Led:
                        GUI.color = transmitting ? UiTheme.Danger : heard.Length > 0 ? UiTheme.Nearby : UiTheme.Track;
                        GUI.DrawTexture(r, t.Dot);
                        GUI.color = Color.white;
                        break;
                    case RadioPart.Brand:
                        GUI.Label(r, "RAILCOM", t.RadioBrand);
                        break;
                    case RadioPart.Collapse:
                    case RadioPart.Close:
                        if (hovered) GUI.Box(r, GUIContent.none, t.RadioKeyHover);
                        SetTextColor(t.RadioGlyph, hovered ? UiTheme.Text : UiTheme.TextDim);
                        GUI.Label(r, part.Part == RadioPart.Close ? "×" : (_settings.radioPanelKeypad ? "–" : "+"), t.RadioGlyph);
                        break;
                    case RadioPart.Lcd:
                        GUI.Box(r, GUIContent.none, t.RadioLcd);
                        break;
                    case RadioPart.LcdCh:
                        GUI.Label(r, "CH", t.LcdSmall);
                        break;
                    case RadioPart.LcdNumber:
                        GUI.Label(r, ch.ToString(), t.LcdBig);
                        break;
                    case RadioPart.LcdName:
                    {
                        string text = RadioPanelLayout.NameText(name);
                        int normal = t.LcdName.fontSize;
                        // The style is shared, so the size is set only for this label and restored
                        // right after.
                        t.LcdName.fontSize = FitLcdName(t, text, r.width - 3f * s, normal);
                        SetTextColor(t.LcdName, name.Length == 0 ? UiTheme.LcdDim : UiTheme.Lcd);
                        GUI.Label(r, text, t.LcdName);
                        t.LcdName.fontSize = normal;
                        break;
                    }
                    case RadioPart.LcdStatus:
                        SetTextColor(t.LcdStatus, transmitting && pointed == 0 ? UiTheme.Danger : UiTheme.LcdDim);
                        GUI.Label(r, status, t.LcdStatus);
                        break;
                    case RadioPart.Prev:
                    case RadioPart.Next:
                        GUI.Box(r, GUIContent.none, hovered ? t.RadioKeyHover : t.RadioKey);
                        float arrow = 16f * s;
                        GUI.color = hovered ? UiTheme.Text : UiTheme.TextDim;
                        GUI.DrawTexture(new Rect(r.x + (r.width - arrow) * 0.5f, r.y + (r.height - arrow) * 0.5f,
                            arrow, arrow), part.Part == RadioPart.Prev ? t.ChevronLeft : t.ChevronRight);
                        GUI.color = Color.white;
                        break;
                    case RadioPart.Key:
                    {
                        bool on = part.Index == ch;
                        GUI.Box(r, GUIContent.none, on ? t.RadioKeyOn : (hovered ? t.RadioKeyHover : t.RadioKey));
                        bool marked = ChannelName(part.Index).Length > 0;
                        SetTextColor(t.RadioKeyText, on ? UiTheme.KeyInk : (marked || hovered ? UiTheme.Text : UiTheme.TextDim));
                        GUI.Label(r, part.Index.ToString(), t.RadioKeyText);
                        break;
                    }
                }
            }
            GUI.color = Color.white;
        }

        private static void SetTextColor(GUIStyle style, Color color)
        {
            GUIStyleState normal = style.normal;
            style.hover.textColor = style.active.textColor = color;
            normal.textColor = color;
        }

        /// <summary>The largest font size, down to half the normal one, at which the name fits its
        /// width. The result is cached per text and scale.</summary>
        private int FitLcdName(UiTheme t, string text, float width, int normal)
        {
            // The cache is keyed on text and scale only.
            if (_lcdNameFor == text && _lcdNameScale == t.Scale) return _lcdNameSize;
            int size = normal;
            // The size never falls below half the normal size or below 6. Normal 20 stops at 10;
            // normal 10 stops at 6.
            int floor = Mathf.Max(6, normal / 2);
            t.LcdName.fontSize = size;
            while (size > floor && t.LcdName.CalcSize(Content(text)).x > width) t.LcdName.fontSize = --size;
            _lcdNameFor = text;
            _lcdNameScale = t.Scale;
            _lcdNameSize = size;
            return size;
        }

        private void UpdateRadioBlocker()
        {
            if (RadioPanelShown && _theme != null && _theme.Ready && _radioRect.width > 0f)
            {
                if (_radioBlocker == null) _radioBlocker = new ClickBlocker("VoiceRadioRadioBlocker");
                _radioBlocker.Create(transform);
                _radioBlocker.Show(_radioRect);
            }
            else if (_radioBlocker != null)
            {
                _radioBlocker.Hide();
            }
        }

        private void DestroyRadioPanel()
        {
            if (_radioBlocker != null) _radioBlocker.Destroy();
            _radioBlocker = null;
            if (_channelClip != null) UnityEngine.Object.Destroy(_channelClip);
            _channelClip = null;
        }

        /// <summary>Queue something that must not change the GUI layout from inside its pass.</summary>
        private void Defer(Action action)
        {
            // At most 32 actions are queued; any beyond that are dropped.
            if (_deferred.Count < 32) _deferred.Add(action);
        }

        private void RunDeferred()
        {
            if (_deferred.Count == 0) return;
            // The queue is copied and cleared first, so an action that defers another runs on the
            // next pass. Each action runs through Guard on its own.
            Action[] queued = _deferred.ToArray();
            _deferred.Clear();
            foreach (Action action in queued) Guard("ui-action", action);
        }

        // ---- UI construction ------------------------------------------------

        /// <summary>Create the click blocker and the theme.</summary>
        private void InitUi()
        {
            _blocker = new ClickBlocker("VoiceRadioClickBlocker");
            _theme = new UiTheme();
        }
    }
}
