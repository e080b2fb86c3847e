/*
 * Runs the outgoing side of the voice radio. Each frame it reads hotkeys to choose between nearby
 * talk (mode 0) and radio (mode 1), starts and stops the selected capture source, and wraps
 * captured chunks into protocol packets for modded roster peers. Each transmission gets a new id
 * and a fresh sequence, with its first packet flagged, radio keep-alives and a reliable end
 * packet. With Steam voice, the end is held back through _drainMode until capture stops draining.
 * Website talk handed in through WebVoice is paced by a ModLine and sent as web voice, with one
 * later talk queued.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Steamworks;
using UnityEngine;

namespace VoiceRadio;

public sealed partial class VoiceRadioBehaviour : MonoBehaviour
{
	private string _cloudKey = "";

	private readonly Dictionary<ulong, Peer> _peers = new Dictionary<ulong, Peer>();

	private readonly List<GameBridge.RosterEntry> _roster = new List<GameBridge.RosterEntry>();

	private readonly List<ulong> _removeScratch = new List<ulong>();

	private string _localName = "";

	private string _sessionKind = "";

	/// <summary>
	/// -1 when silent, 0 for nearby talk, 1 for radio, as chosen in UpdateTransmit.
	/// </summary>
	private int _txMode = -1;

	/// <summary>
	/// Mode whose end packet is still owed while Steam voice drains, or -1 when none is owed.
	/// </summary>
	private int _drainMode = -1;

	/// <summary>
	/// Copied from settings at BeginTransmission, so changing channel mid-transmission doesn't move
	/// the packets already under way.
	/// </summary>
	private int _txChannel = 1;

	private readonly SteamVoiceCapture _steamMic = new SteamVoiceCapture();

	private readonly UnityMicCapture _gameMic = new UnityMicCapture();

	private readonly List<byte[]> _frames = new List<byte[]>();

	private readonly byte[] _packet = new byte[65536];

	private float _lastSentVoice = -999f;

	private float _lastRadioSignal = -999f;

	private readonly byte[] _meterBuffer = new byte[65536];

	private readonly float[] _pcm = new float[64000];

	private readonly float[] _fxScratch = new float[16000];

	private byte[] _decompressed = new byte[65536];

	private byte[] _steamIn = new byte[16384];

	private float _myTunnelDepth = -1f;

	private readonly float[] _webChunk = new float[ModLine.Frame];

	private readonly byte[] _webFrame = new byte[Adpcm.EncodedSize(ModLine.Frame)];

	private readonly Dictionary<ulong, Peer> _webVoices = new Dictionary<ulong, Peer>();

	private readonly List<float> _nextSamples = new List<float>();

	private readonly float[] _modChunk = new float[ModLine.Frame];

	private readonly byte[] _modFrame = new byte[Adpcm.EncodedSize(ModLine.Frame)];

	private readonly Dictionary<ulong, Peer> _modVoices = new Dictionary<ulong, Peer>();

	private readonly List<ulong> _modForget = new List<ulong>();

	private readonly List<Orders.Order> _ordersShown = new List<Orders.Order>();

	private short[] _botOutBuf = new short[16000];

	private float _myLocomotiveAt = -1f;

	private int _tapFxStyle = -1;

	private int _hostDetectorChannel = 1;

	private float _planSendAt = -1f;

	private readonly Rect[] _nameRects = new Rect[ChannelPlan.Channels];

	private readonly List<RadioRect> _radioParts = new List<RadioRect>();

	private int _nameEditIndex = -1;

	private string _nameEdit = "";

	private static readonly Color OrderInk = new Color(0.73f, 0.65f, 1f, 1f);

	private string _speechNote = "";

	private Rect _windowRect = new Rect(-1f, -1f, 540f, 680f);

	private static readonly string[] TabNames = new string[6] { "Talk", "Radio", "Sound", "Players", "Display", "Bridge" };

	private static readonly string[] NearbyModes = new string[2] { "Hold to talk", "Press to toggle" };

	private static readonly string[] MicSources = new string[2] { "Steam voice", "Game microphone" };

	private static readonly string[] RadioStyles = new string[3] { "Light", "Normal", "Heavy" };

	private static readonly string[] Sides = new string[2] { "Left", "Right" };

	private static readonly Color[] AvatarColors = new Color[6]
	{
		new Color(0.49f, 0.88f, 0.63f),
		new Color(1f, 0.7f, 0.28f),
		new Color(0.55f, 0.75f, 1f),
		new Color(0.95f, 0.55f, 0.75f),
		new Color(0.75f, 0.62f, 1f),
		new Color(0.98f, 0.85f, 0.4f)
	};

	private List<string> _proxConflicts = new List<string>();

	private List<string> _radioConflicts = new List<string>();

	private List<string> _menuConflicts = new List<string>();

	private List<string> _panelConflicts = new List<string>();

	private string[] _micDevices = new string[0];

	private readonly GUIContent _content = new GUIContent();

	private readonly float[] _edgeY = new float[2];

	private readonly List<Action> _deferred = new List<Action>();

	private readonly List<TagItem> _tags = new List<TagItem>();

	private readonly List<TagItem> _edgeTags = new List<TagItem>();

	private static readonly Comparison<TagItem> FarthestFirst = (TagItem a, TagItem b) => b.Distance.CompareTo(a.Distance);

	private static readonly Comparison<TagItem> ById = (TagItem a, TagItem b) => a.Peer.Id.CompareTo(b.Peer.Id);

	private string _updLatest = "";

	private string _updInstalled = "";

	private string _updError = "";

	private string _updTestNote = "";

	private static readonly string[] UpdateBases = new string[2] { "https://updates.example/voice/update/", "https://mirror.example/voice/mod/" };

	private static readonly string[] TestUpdateBases = new string[2] { "https://updates.example/voice/update/test/", "https://mirror.example/voice/mod/test/" };

	private void UpdateTransmit(float now)
	{
		bool hotkeysAllowed = InputAllowed();
		if (_settings.proximityToggle)
		{
			if (hotkeysAllowed && PttBinding.WasPressedThisFrame(_settings.proximityKey))
			{
				_proxLatched = !_proxLatched;
				PlayBlip(_proxLatched);
			}
		}
		else
		{
			_proxLatched = false;
		}
		// The radio key takes priority: holding both transmits on radio.
		int newMode = -1;
		if (hotkeysAllowed && MicReady())
		{
			if (PttBinding.IsHeld(_settings.radioKey))
			{
				newMode = 1;
			}
			else if (_settings.proximityToggle ? _proxLatched : PttBinding.IsHeld(_settings.proximityKey))
			{
				newMode = 0;
			}
		}
		if (newMode != _txMode)
		{
			if (_txMode != -1)
			{
				EndTransmission(now);
			}
			// While a radio transmission is still draining, nearby talk is held back until the
			// drain finishes and the radio end has been sent.
			if (newMode == 0 && _drainMode == 1)
			{
				newMode = -1;
			}
			if (newMode != -1)
			{
				BeginTransmission(newMode, now);
			}
		}
		// The open-mic gate applies only to toggled nearby talk. Hold-to-talk and radio send every
		// frame.
		_gameMic.GateEnabled = _settings.proximityToggle && _txMode == 0;
		_gameMic.GateThreshold = _settings.openMicThreshold;
		_frames.Clear();
		if (_settings.micSource == 0)
		{
			if (_steamReady)
			{
				_steamMic.Poll(now, _frames);
			}
			// Chunks that arrive during a drain are still sent under the mode that was draining.
			int drain = _txMode != -1 ? _txMode : _drainMode;
			if (drain != -1)
			{
				for (int n = 0; n < _frames.Count; n++)
				{
					SendVoice(drain, Protocol.CodecSteam, _frames[n], now);
				}
			}
			// The owed end packet goes out once the Steam capture has finished draining.
			if (_drainMode != -1 && _txMode == -1 && !_steamMic.Draining)
			{
				SendEnd(_drainMode, now);
				_drainMode = -1;
			}
		}
		else
		{
			if (_gameMic.Active)
			{
				_gameMic.Poll(_settings.micGain, _frames);
			}
			if (_txMode != -1)
			{
				for (int m = 0; m < _frames.Count; m++)
				{
					SendVoice(_txMode, Protocol.CodecAdpcm16, _frames[m], now);
				}
			}
		}
		if (_txMode == 1 && now - _lastRadioSignal >= KeepAliveInterval)
		{
			SendKeepAlive(now);
		}
		UpdateOwnLevel();
	}

	private void UpdateOwnLevel()
	{
		if (_settings.micSource == 1)
		{
			_myLevel = _gameMic.Level;
			return;
		}
		// Decays the meter by e^(-8·dt). At 60 fps that is about 0.875 per frame.
		_myLevel *= Mathf.Exp(-Time.unscaledDeltaTime * 8f);
		// Steam chunks are decompressed for the meter only while the menu or overlay is showing.
		if (_frames.Count == 0 || !_steamReady || (!_menuOpen && !_settings.showOverlay))
		{
			return;
		}
		for (int n = 0; n < _frames.Count; n++)
		{
			byte[] x = _frames[n];
			if (SteamUser.DecompressVoice(x, (uint)x.Length, _meterBuffer, (uint)_meterBuffer.Length, out var written, 16000u) == EVoiceResult.k_EVoiceResultOK)
			{
				int samples = (int)written / 2;
				double sum = 0.0;
				for (int i = 0; i < samples; i++)
				{
					// Reads 16-bit little-endian samples and scales them to [-1, 1).
					float v = (short)(_meterBuffer[2 * i] | (_meterBuffer[2 * i + 1] << 8)) / 32768f;
					sum += v * v;
				}
				if (samples > 0)
				{
					_myLevel = Mathf.Max(_myLevel, (float)Math.Sqrt(sum / samples));
				}
			}
		}
	}

	private static float Rms(float[] data, int count)
	{
		if (count <= 0)
		{
			return 0f;
		}
		double sum = 0.0;
		for (int n = 0; n < count; n++)
		{
			sum += data[n] * data[n];
		}
		return (float)Math.Sqrt(sum / count);
	}

	/// <summary>
	/// Any end packet still owed is sent first, so receivers see the old transmission close before
	/// the new id starts.
	/// </summary>
	private void BeginTransmission(int mode, float now)
	{
		if (_drainMode != -1)
		{
			SendEnd(_drainMode, now);
			_drainMode = -1;
		}
		_txMode = mode;
		_txId++;
		_seq = 0;
		_txFirstPacket = true;
		_txChannel = _settings.radioChannel;
		if (_settings.micSource == 0)
		{
			try
			{
				_steamMic.Begin(now);
			}
			catch (Exception ex)
			{
				Log.WarnOnce("steam-voice-start", "Couldn't start Steam voice: " + ex.Message);
			}
		}
		else
		{
			if (!_gameMic.Active)
			{
				StartGameMic();
			}
			// Pre-roll is included only if more than 0.2 s has passed since the last game-mic
			// transmission ended, so quick re-keys don't repeat audio already sent.
			bool includePreRoll = now - _gameMic.LastTransmissionEnd > 0.2f;
			_gameMic.BeginTransmission(includePreRoll);
		}
		if (mode == 1)
		{
			SendKeepAlive(now);
			if (_settings.localRadioSounds)
			{
				PlayLocal(_keyUpClip);
			}
			TapMyKeyUp();
		}
	}

	private void EndTransmission(float now)
	{
		// _txMode is cleared before any sending, so UpdateTransmit sees no transmission even if a
		// later step throws.
		int mode = _txMode;
		_txMode = -1;
		if (mode == -1)
		{
			return;
		}
		if (_settings.micSource == 0)
		{
			try
			{
				_steamMic.End(now);
			}
			catch
			{
			}
			// For Steam voice, the end packet is deferred until draining ends; UpdateTransmit
			// sends it.
			_drainMode = mode;
		}
		else
		{
			// For the game mic, the padded final frames are flushed and the end is sent at once,
			// because there is nothing left to drain.
			_frames.Clear();
			_gameMic.EndTransmission(_frames, now);
			for (int n = 0; n < _frames.Count; n++)
			{
				SendVoice(mode, Protocol.CodecAdpcm16, _frames[n], now);
			}
			_frames.Clear();
			SendEnd(mode, now);
		}
		if (mode == 1 && _settings.localRadioSounds)
		{
			PlayLocal(_settings.rogerBeep ? _tailBeepClip : _tailClip);
		}
	}

	private void SendVoice(int mode, byte codec, byte[] payload, float now)
	{
		// Only the first packet of a transmission carries flag 1.
		byte flags = (byte)(_txFirstPacket ? 1u : 0u);
		_txFirstPacket = false;
		int length = Protocol.WriteVoice(_packet, (byte)mode, (byte)_txChannel, codec, flags, _seq++, _txId, payload, payload.Length);
		// A zero length means the packet was not written, so nothing is sent and no timestamps
		// change.
		if (length > 0)
		{
			Broadcast(length, reliable: false, now);
			_lastSentVoice = now;
			if (mode == 1)
			{
				_lastRadioSignal = now;
				ForwardMyRadio(codec, payload);
			}
		}
	}

	private void SendKeepAlive(float now)
	{
		int length = Protocol.WriteKeepAlive(_packet, Protocol.ModeRadio, (byte)_txChannel, _seq++, _txId);
		Broadcast(length, reliable: false, now);
		_lastRadioSignal = now;
	}

	private void SendEnd(int mode, float now)
	{
		int length = Protocol.WriteEnd(_packet, (byte)mode, (byte)_txChannel, _seq++, _txId);
		Broadcast(length, reliable: true, now);
		if (mode == 1)
		{
			TapMyTail();
		}
	}

	private void Broadcast(int length, bool reliable, float now)
	{
		int reached = 0;
		if (_steamReady && _transport != null)
		{
			foreach (Peer peer in _peers.Values)
			{
				if (!peer.IsLoopback && peer.InRoster && peer.HasMod && _transport.Send(peer.Id, _packet, length, reliable))
				{
					reached++;
				}
			}
		}
		// Counts only the peers whose send succeeded on this call.
		_peersReached = reached;
		// Loopback feeds the same packet straight back into HandlePacket, so you can hear yourself
		// without a network.
		if (_loopbackEnabled)
		{
			Peer loopbackPeer = EnsureLoopbackPeer();
			HandlePacket(loopbackPeer, _packet, length, now);
		}
	}

	private Peer EnsureLoopbackPeer()
	{
		if (_loopback == null)
		{
			_loopback = new Peer(1uL, loopback: true)
			{
				Name = "You (test)",
				HasMod = true,
				InRoster = true
			};
			// The loopback peer lives under id 1 in _peers, so Broadcast skips it through
			// IsLoopback.
			_peers[1uL] = _loopback;
		}
		return _loopback;
	}

	private void SetLoopback(bool enabled)
	{
		_loopbackEnabled = enabled;
		if (!enabled && _loopback != null)
		{
			_loopback.DestroyAudio();
			_peers.Remove(1uL);
			_loopback = null;
		}
	}

	private void StartGameMic()
	{
		if (!_gameMic.Start(_settings.micDevice))
		{
			Log.WarnOnce("mic-" + _gameMic.Problem, "Game microphone: " + _gameMic.Problem);
		}
	}

	/// <summary>
	/// Runs in this order: end the current transmission, send any owed drain end, stop Steam
	/// capture, then switch. No transmission survives the change.
	/// </summary>
	private void SwitchMicSource(int source)
	{
		float now = Time.unscaledTime;
		if (_txMode != -1)
		{
			EndTransmission(now);
		}
		if (_drainMode != -1)
		{
			SendEnd(_drainMode, now);
			_drainMode = -1;
		}
		try
		{
			_steamMic.Abort();
		}
		catch
		{
		}
		_settings.micSource = source;
		if (source == 1)
		{
			// The game mic starts here only when _world is set; otherwise BeginTransmission starts
			// it later.
			if (_world)
			{
				StartGameMic();
			}
		}
		else
		{
			_gameMic.Stop();
		}
		MarkDirty();
	}

	private void RebuildLocalFx()
	{
		RadioEffect fx = new RadioEffect(16000, 12648430u);
		fx.Configure(_settings.radioStyle, _settings.radioStatic);
		// The three renders share _fxScratch, so MakeClip must copy each result out before the
		// next render overwrites it.
		_keyUpClip = MakeClip("VoiceRadio KeyUp", _fxScratch, fx.RenderKeyUp(_fxScratch, 0), _keyUpClip);
		fx.Reset();
		_tailClip = MakeClip("VoiceRadio Tail", _fxScratch, fx.RenderTail(_fxScratch, 0, rogerBeep: false), _tailClip);
		fx.Reset();
		_tailBeepClip = MakeClip("VoiceRadio TailBeep", _fxScratch, fx.RenderTail(_fxScratch, 0, rogerBeep: true), _tailBeepClip);
	}

	/// <summary>
	/// Destroys the previous clip first and returns null for an empty render, so a failed rebuild
	/// leaves no stale clip.
	/// </summary>
	private static AudioClip MakeClip(string name, float[] data, int count, AudioClip previous)
	{
		if (previous != null)
		{
			UnityEngine.Object.Destroy(previous);
		}
		if (count <= 0)
		{
			return null;
		}
		AudioClip clip = AudioClip.Create(name, count, 1, 16000, stream: false);
		float[] fitted = new float[count];
		Array.Copy(data, fitted, count);
		clip.SetData(fitted, 0);
		return clip;
	}

	private void PlayLocal(AudioClip clip)
	{
		if (clip != null && _localFx != null)
		{
			// The volume is the product of the three settings scaled by 0.55. For example, 1 × 0.8
			// × 0.5 × 0.55 gives 0.22.
			float v = Mathf.Clamp01(_settings.masterVolume * _settings.radioVolume * _settings.radioSfxVolume * 0.55f);
			if (v > 0f)
			{
				_localFx.PlayOneShot(clip, v);
			}
		}
	}

	private void TuneFx(RadioEffect fx)
	{
		fx.SfxGain = _settings.radioSfxVolume;
		fx.StaticGain = _settings.radioStaticVolume;
	}

	private void InitWebVoices()
	{
		// Random starting id; StartWebLine pre-increments it for each talk.
		_webTxId = (ushort)UnityEngine.Random.Range(1, 60000);
		WebVoice.AddHandler = WebAdd;
		WebVoice.EndHandler = WebEnd;
	}

	private void ShutdownWebVoices()
	{
		WebVoice.AddHandler = null;
		WebVoice.EndHandler = null;
	}

	/// <summary>
	/// Ignores calls made off the main thread and accepts them only while this player hosts a
	/// world. More samples for the current talk are appended. A different talk marks the current
	/// line as ending and is buffered, up to ModLine.MaxSamples; a third talk replaces the buffered
	/// one.
	/// </summary>
	private void WebAdd(string talk, string name, int channel, float[] samples, int count)
	{
		if (Thread.CurrentThread.ManagedThreadId != _mainThread)
		{
			return;
		}
		if (!_world || !HostsGame() || string.IsNullOrEmpty(talk) || samples == null || count <= 0)
		{
			return;
		}
		if (channel < 1 || channel > ChannelPlan.Channels)
		{
			return;
		}
		count = Math.Min(count, samples.Length);
		float now = Time.unscaledTime;
		string cleanName = Protocol.CleanName(name);
		if (cleanName.Length == 0)
		{
			cleanName = "Website";
		}
		if (_webLine != null && _webTalk == talk)
		{
			// Add returns how many samples it accepted. Fewer than count means the talk was cut.
			if (!_webLine.Ending && _webLine.Add(samples, count, now) < count)
			{
				Log.WarnOnce("web-voice-long", "Website talk was cut at 30 seconds.");
			}
			return;
		}
		if (_webLine == null)
		{
			StartWebLine(talk, cleanName, channel, now);
			_webLine.Add(samples, count, now);
			return;
		}
		_webLine.Ending = true;
		if (_nextTalk != talk)
		{
			_nextTalk = talk;
			_nextName = cleanName;
			_nextChannel = channel;
			_nextEnded = false;
			_nextSamples.Clear();
		}
		for (int n = 0; n < count && _nextSamples.Count < ModLine.MaxSamples; n++)
		{
			_nextSamples.Add(samples[n]);
		}
	}

	/// <summary>
	/// Marks the live talk or the queued talk as ending, whichever matches.
	/// </summary>
	private void WebEnd(string talk)
	{
		if (Thread.CurrentThread.ManagedThreadId != _mainThread)
		{
			return;
		}
		if (_webLine != null && _webTalk == talk)
		{
			_webLine.Ending = true;
		}
		else if (_nextTalk == talk)
		{
			_nextEnded = true;
		}
	}

	private void StartWebLine(string talk, string speaker, int channel, float now)
	{
		_webLine = new ModLine(speaker, channel, ++_webTxId, now)
		{
			Prebuffer = 4800,
			StartPieces = 2,
			Rebuffer = 4800,
			IdleEndSeconds = 3f
		};
		_webTalk = talk;
		Log.Info("Website talk: " + speaker + " on channel " + channel);
	}

	private void UpdateWebLine(float now)
	{
		ModLine line = _webLine;
		if (line == null)
		{
			return;
		}
		// Leaving the world or losing host ends the line and drops any queued talk.
		if (!_world || !HostsGame())
		{
			EndWebLine(line, now);
			_nextTalk = null;
			_nextSamples.Clear();
			return;
		}
		line.Tick(now);
		// Sends every frame the line has ready at this time.
		while (line.TakeFrame(_webChunk, now))
		{
			SendWebFrame(line, now);
		}
		if (!line.Done(now))
		{
			return;
		}
		EndWebLine(line, now);
		// The queued talk starts right after the current one ends, with its buffered samples and
		// any end already received.
		if (_nextTalk != null)
		{
			StartWebLine(_nextTalk, _nextName, _nextChannel, now);
			float[] buffered = _nextSamples.ToArray();
			_webLine.Add(buffered, buffered.Length, now);
			if (_nextEnded)
			{
				_webLine.Ending = true;
			}
			_nextTalk = null;
			_nextSamples.Clear();
		}
	}

	private void SendWebFrame(ModLine line, float now)
	{
		int bytes = Adpcm.Encode(_webChunk, 0, ModLine.Frame, ref line.Adpcm, _webFrame, 0);
		byte flags = (byte)(line.First ? 1u : 0u);
		line.First = false;
		int length = Protocol.WriteWebVoice(_packet, (byte)line.Channel, flags, line.Seq++, line.TxId, line.Speaker, _webFrame, bytes);
		if (length > 0)
		{
			SendToPlayers(length, reliable: false);
		}
		// The host also hears its own web line locally under peer id 0, because it is not sent
		// back to itself.
		HearVoice(web: true, 0uL, line.Speaker, line.TxId, line.Channel, _webChunk, ModLine.Frame, now);
	}

	private void EndWebLine(ModLine line, float now)
	{
		// Ignores a line that has already been replaced, so no end packet is sent twice.
		if (_webLine != line)
		{
			return;
		}
		_webLine = null;
		_webTalk = null;
		int length = Protocol.WriteWebEnd(_packet, (byte)line.Channel, line.Seq++, line.TxId);
		SendToPlayers(length, reliable: true);
		if (_webVoices.TryGetValue(0uL, out var voice))
		{
			if (voice.RadioTx == line.TxId)
			{
				CloseVoice(web: true, voice, now, latch: true);
			}
			if (voice.QuietOpen && voice.QuietTx == line.TxId)
			{
				CloseVoiceQuietly(web: true, voice, latch: true);
			}
		}
	}

	/// <summary>
	/// Releases held radio keys and audio for every web voice before clearing the map.
	/// </summary>
	private void ForgetWebVoices()
	{
		if (_webLine != null)
		{
			try
			{
				EndWebLine(_webLine, Time.unscaledTime);
			}
			catch
			{
			}
			_webLine = null;
		}
		_nextTalk = null;
		_nextSamples.Clear();
		foreach (Peer peer in _webVoices.Values)
		{
			if (peer.RadioOpen)
			{
				RadioTap.Key(peer.Name + WebTag, down: false);
			}
			if (peer.QuietOpen)
			{
				RadioTap.KeyOn(peer.QuietChannel, peer.Name + WebTag, false);
			}
			peer.DestroyAudio();
		}
		_webVoices.Clear();
	}
}
