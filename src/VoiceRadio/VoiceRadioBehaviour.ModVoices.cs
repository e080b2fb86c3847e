using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace VoiceRadio
{
    public sealed partial class VoiceRadioBehaviour : MonoBehaviour
    {
        // ---- voices from other mods -----------------------------------------
        // Another mod talks through RadioTap. Only a host (or a player alone) sends it, as one line at a
        // time fed like the website's line: paced into 320-sample frames, sent to every player with the
        // mod and heard here under key 0.

        private void InitModVoices()
        {
            // Random.Range excludes the upper bound for ints, so the start is 1 to 59999.
            _modTxId = (ushort)UnityEngine.Random.Range(1, 60000);
            RadioTap.CanTransmitHandler = ModCanTransmit;
            RadioTap.TransmitHandler = ModTransmit;
            RadioTap.TransmitEndHandler = ModTransmitEnd;
            RadioTap.ModVoicesOnHandler = () => _settings.modVoices;
        }

        private void ShutdownModVoices()
        {
            RadioTap.CanTransmitHandler = null;
            RadioTap.TransmitHandler = null;
            RadioTap.TransmitEndHandler = null;
            RadioTap.ModVoicesOnHandler = null;
        }

        /// <summary>The channel a mod asked for, 0 being the one tuned; 0 when this player can't send
        /// mod voices there at all.</summary>
        private int ModChannel(int channel)
        {
            if (!_world || !HostsGame() || !_settings.modVoices || channel < 0 || channel > ChannelPlan.Channels) return 0;
            return channel == 0 ? _settings.radioChannel : channel;
        }

        /// <summary>The radio is free for a mod: nothing else from a mod is on the air.</summary>
        private bool ModCanTransmit(int channel)
        {
            return Thread.CurrentThread.ManagedThreadId == _mainThread && ModChannel(channel) > 0 && _modLine == null;
        }

        private void ModTransmit(int channel, string speaker, float[] samples, int count)
        {
            if (Thread.CurrentThread.ManagedThreadId != _mainThread) return;
            int ch = ModChannel(channel);
            if (ch == 0 || samples == null || count <= 0) return;
            count = Math.Min(count, samples.Length);
            string name = Protocol.CleanName(speaker);
            float now = Time.unscaledTime;
            // One line at a time: another speaker, channel, or a line already ending, waits its turn.
            if (_modLine != null && (_modLine.Speaker != name || _modLine.Channel != ch || _modLine.Ending)) return;
            if (_modLine == null) _modLine = new ModLine(name, ch, ++_modTxId, now);
            if (_modLine.Add(samples, count, now) < count)
                Log.WarnOnce("mod-voice-long", "A mod's voice was cut at 30 seconds.");
        }

        private void ModTransmitEnd(string speaker)
        {
            if (Thread.CurrentThread.ManagedThreadId != _mainThread) return;
            if (_modLine != null && _modLine.Speaker == Protocol.CleanName(speaker)) _modLine.Ending = true;
        }

        private void UpdateModLine(float now)
        {
            ModLine line = _modLine;
            if (line == null) return;
            // Losing the host, the world or the switch ends the line.
            if (!_world || !HostsGame() || !_settings.modVoices)
            {
                EndModLine(line, now);
                return;
            }
            line.Tick(now);
            while (line.TakeFrame(_modChunk, now))
            {
                int bytes = Adpcm.Encode(_modChunk, 0, ModLine.Frame, ref line.Adpcm, _modFrame, 0);
                byte flags = (byte)(line.First ? 1u : 0u);
                line.First = false;
                int length = Protocol.WriteModVoice(_packet, (byte)line.Channel, flags, line.Seq++, line.TxId, line.Speaker, _modFrame, bytes);
                if (length > 0) SendToPlayers(length, reliable: false);
                // The host hears its own mod voices under id 0.
                HearModVoice(0uL, line.Speaker, line.TxId, line.Channel, _modChunk, ModLine.Frame, now);
            }
            if (line.Done(now)) EndModLine(line, now);
        }

        private void EndModLine(ModLine line, float now)
        {
            // A line no longer current has had its end sent already.
            if (_modLine != line) return;
            _modLine = null;
            int length = Protocol.WriteModEnd(_packet, (byte)line.Channel, line.Seq++, line.TxId);
            SendToPlayers(length, reliable: true);
            if (_modVoices.TryGetValue(0uL, out Peer voice))
            {
                if (voice.RadioTx == line.TxId) CloseModVoice(voice, now, true);
                if (voice.QuietOpen && voice.QuietTx == line.TxId) CloseVoiceQuietly(false, voice, true);
            }
        }

        /// <summary>A mod or website voice from the host: voice packets are heard, an end closes its
        /// transmission for good.</summary>
        private void ReceiveModPacket(Peer p, Protocol.Message m, byte[] data, float now)
        {
            bool web = m.Type == Protocol.TypeWebVoice || m.Type == Protocol.TypeWebEnd;
            if (m.Type == Protocol.TypeModVoice || m.Type == Protocol.TypeWebVoice)
            {
                int samples = Adpcm.Decode(data, m.PayloadOffset, m.PayloadLength, _pcm, _pcm.Length);
                if (samples > 0) HearVoice(web, p.Id, m.Name, m.TxId, m.Channel, _pcm, samples, now);
                return;
            }
            Dictionary<ulong, Peer> voices = web ? _webVoices : _modVoices;
            if (!voices.TryGetValue(p.Id, out Peer v)) return;
            if (v.RadioOpen && v.RadioTx == m.TxId) CloseVoice(web, v, now, true);
            if (v.QuietOpen && v.QuietTx == m.TxId) CloseVoiceQuietly(web, v, true);
            // Latched even when it wasn't open, so a late frame of it can't open it again.
            v.HasClosedTx = true;
            v.LastClosedTx = m.TxId;
        }

        // ---- text said by Windows -------------------------------------------
        // One line at a time: Windows makes the sound on a pool thread, then it waits for the mod
        // line to be free and goes out on it under the speaker's name.

        private void InitSpeech()
        {
            RadioTap.CanSpeakTextHandler = () => WindowsSpeech.Available;
            RadioTap.TransmitTextHandler = SpeakText;
        }

        private void ShutdownSpeech()
        {
            RadioTap.CanSpeakTextHandler = null;
            RadioTap.TransmitTextHandler = null;
            ForgetSpeech();
        }

        private void ForgetSpeech()
        {
            // A line still being made finishes on its own thread and is never looked at.
            _speech = null;
        }

        private bool SpeakText(int channel, string speaker, string text, string voice)
        {
            if (Thread.CurrentThread.ManagedThreadId != _mainThread) return false;
            int ch = ModChannel(channel);
            if (ch == 0 || _speech != null || !WindowsSpeech.Available || string.IsNullOrWhiteSpace(text)) return false;
            _speech = new SpeechLine(ch, Protocol.CleanName(speaker), text, voice);
            WindowsSpeech.Start(_speech);
            return true;
        }

        private void UpdateSpeech(float now)
        {
            SpeechLine line = _speech;
            if (line == null) return;
            switch (line.Step)
            {
                case SpeechStep.Failed:
                    _speechNote = line.Error ?? "";
                    Log.WarnOnce("speech-" + _speechNote, "Text to speech: " + _speechNote);
                    _speech = null;
                    break;
                case SpeechStep.Waiting:
                    // Mod voices went off, or the host changed, while it was made: it isn't said.
                    if (ModChannel(line.Channel) == 0)
                    {
                        _speech = null;
                        break;
                    }
                    if (_modLine != null) break;          // the radio is busy: it waits its turn
                    float[] samples = line.Samples;
                    _modLine = new ModLine(line.Speaker, line.Channel, ++_modTxId, now);
                    _modLine.Add(samples, samples.Length, now);
                    _modLine.Ending = true;
                    line.Step = SpeechStep.Send;
                    _speechNote = string.IsNullOrEmpty(line.VoiceUsed) ? "" : "Last line said with " + line.VoiceUsed + ".";
                    break;
                case SpeechStep.Send:
                    // Done once its line has gone off the air.
                    if (_modLine == null) _speech = null;
                    break;
            }
        }

        // The Radio tab's test button.
        private void SayTestLine()
        {
            if (!RadioTap.TransmitTextOn(0, "Radio check", "Radio check on " + ChannelLabel(_settings.radioChannel) + ". One, two, three.", ""))
                _speechNote = "It can't talk now: host a game (or play alone) with Voices from other mods on.";
        }

        // ---- the player's own radio on the tap ------------------------------
        // Mods listening on RadioTap hear this player's own radio as the others hear it: the key-up,
        // the voice through the radio's sound and this player's tunnel, and the tail.

        private RadioEffect TapFx()
        {
            if (_tapFx == null || _tapFxStyle != _settings.radioStyle || _tapFxStatic != _settings.radioStatic)
            {
                if (_tapFx == null) _tapFx = new RadioEffect(16000, 0x7E7E7E7Eu);
                _tapFx.Configure(_settings.radioStyle, _settings.radioStatic);
                _tapFxStyle = _settings.radioStyle;
                _tapFxStatic = _settings.radioStatic;
            }
            TuneFx(_tapFx);
            return _tapFx;
        }

        private void TapMyKeyUp()
        {
            RadioEffect fx = TapFx();
            fx.Reset();
            int k = fx.RenderKeyUp(_fxScratch, 0);
            RadioTap.Key(_localName, true);
            RadioTap.Send(_localName, _fxScratch, k);
        }

        private void TapMyTail()
        {
            RadioEffect fx = TapFx();
            int n = fx.RenderTail(_fxScratch, 0, _settings.rogerBeep);
            RadioTap.Send(_localName, _fxScratch, n);
            RadioTap.Key(_localName, false);
        }

        private void ForwardMyRadio(byte codec, byte[] payload)
        {
            // Decoding costs, so it is done only for a listener.
            if (!RadioTap.Listening && !RadioTap.CleanListening) return;
            int samples = Decode(codec, payload, 0, payload.Length);
            if (samples <= 0) return;
            RadioTap.SendClean(_localName, _pcm, samples);
            RadioEffect fx = TapFx();
            fx.SetTunnel(TunnelShape.RadioLoss(_myTunnelDepth));
            fx.ProcessVoice(_pcm, 0, samples);
            RadioTap.Send(_localName, _pcm, samples);
        }

        // ---- the Bridge tab -------------------------------------------------

        // The Discord bot is being reworked and stays off (the Bridge tab says so), so nothing is
        // forwarded to it.
        private void ForwardRadioToBot(float[] pcm, int samples)
        {
        }

        /// <summary>Takes the internet chat passphrase from the settings while it is switched on.</summary>
        private void SyncCloud()
        {
            _cloudKey = _settings.cloudEnabled ? _settings.cloudKey ?? "" : "";
        }

        private void ShutdownBridge()
        {
            _cloudKey = "";
        }
    }
}
