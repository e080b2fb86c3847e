/*
 * Captures the local player's voice from one of two sources and hands it to the caller as byte
 * chunks on each Poll. SteamVoiceCapture starts and stops Steam voice recording and pulls
 * compressed Steam voice buffers into the supplied list. After End it keeps draining for a short
 * while, so speech Steam buffered before the stop still arrives. UnityMicCapture records a looping
 * one-second Unity microphone clip at 16 kHz and, on each Poll, reads the newly written samples,
 * applies gain and updates a level meter. It keeps a short pre-roll ring and, while transmitting,
 * encodes 320-sample Adpcm frames, optionally through an open-mic gate.
 */
using System;
using System.Collections.Generic;
using Steamworks;
using UnityEngine;

namespace VoiceRadio;

internal sealed class SteamVoiceCapture
{
	/// <summary>
	/// Scratch space for GetVoice. Each result is copied into a new array of exactly the written
	/// length, so this buffer is reused on every call.
	/// </summary>
	private readonly byte[] _buffer = new byte[32768];

	/// <summary>
	/// Time End was called. Draining is forced off 0.8 s after this, even if Steam keeps reporting
	/// data.
	/// </summary>
	private float _drainStarted;

	private float _recordingSince;

	public bool Recording { get; private set; }

	public bool Draining { get; private set; }

	public float LastDataTime { get; private set; }

	public string Problem { get; private set; }

	public void Begin(float now)
	{
		SteamUser.StartVoiceRecording();
		Recording = true;
		Draining = false;
		_recordingSince = now;
		// Each recording starts with no voice seen, so an earlier one's data can't hide the warning.
		LastDataTime = 0f;
		Problem = null;
	}

	/// <summary>
	/// Only acts while recording. It switches to draining so that Poll keeps collecting voice Steam
	/// buffered before the stop.
	/// </summary>
	public void End(float now)
	{
		if (Recording)
		{
			SteamUser.StopVoiceRecording();
			Recording = false;
			Draining = true;
			_drainStarted = now;
		}
	}

	/// <summary>
	/// Stops at once without a drain phase. An exception from the stop call is swallowed, so a
	/// source switch can always finish.
	/// </summary>
	public void Abort()
	{
		if (Recording || Draining)
		{
			try
			{
				SteamUser.StopVoiceRecording();
			}
			catch
			{
			}
		}
		Recording = false;
		Draining = false;
	}

	public void Poll(float now, List<byte[]> chunks)
	{
		if (!Recording && !Draining)
		{
			return;
		}
		// Reads at most 8 buffers per call, which bounds the work done in one frame.
		for (int n = 0; n < 8; n++)
		{
			EVoiceResult result = SteamUser.GetAvailableVoice(out var available);
			// While draining, NotRecording means Steam has nothing more to hand over, so the drain
			// ends early. While still recording, it only ends this poll.
			if (result == EVoiceResult.k_EVoiceResultNotRecording)
			{
				if (!Draining)
				{
					break;
				}
				Draining = false;
				return;
			}
			if (result == EVoiceResult.k_EVoiceResultNoData || available == 0)
			{
				break;
			}
			if (result != EVoiceResult.k_EVoiceResultOK)
			{
				Problem = Describe(result);
				break;
			}
			// Requests compressed data. The caller sends these chunks as they are and decompresses
			// them only for metering.
			result = SteamUser.GetVoice(bWantCompressed: true, _buffer, (uint)_buffer.Length, out var written);
			if (result == EVoiceResult.k_EVoiceResultOK && written > 0)
			{
				byte[] chunk = new byte[(int)written];
				Buffer.BlockCopy(_buffer, 0, chunk, 0, (int)written);
				chunks.Add(chunk);
				LastDataTime = now;
				Problem = null;
			}
			else
			{
				if (result == EVoiceResult.k_EVoiceResultNotRecording)
				{
					if (Draining)
					{
						Draining = false;
					}
					return;
				}
				if (result == EVoiceResult.k_EVoiceResultNoData)
				{
					break;
				}
				Problem = Describe(result);
				break;
			}
		}
		if (Draining && now - _drainStarted > 0.8f)
		{
			Draining = false;
		}
		// Warns only after more than 3 s of recording with no chunk and no other problem. For
		// example, Begin at 10.0 and a poll at 13.1 with LastDataTime still 0 sets the message;
		// any later chunk clears it.
		if (Recording && LastDataTime <= 0f && now - _recordingSince > 3f && Problem == null)
		{
			Problem = "No voice from Steam yet. If you're talking, check the mic in Steam > Settings > Voice, or switch to Game microphone.";
		}
	}

	private static string Describe(EVoiceResult result)
	{
		return result switch
		{
			EVoiceResult.k_EVoiceResultNotInitialized => "Steam voice isn't available", 
			EVoiceResult.k_EVoiceResultRestricted => "Steam voice chat is restricted on this account", 
			EVoiceResult.k_EVoiceResultDataCorrupted => "Steam voice data error", 
			_ => "Steam voice: " + result.ToString(), 
		};
	}
}
internal sealed class UnityMicCapture
{
	/// <summary>
	/// Sample rate of the mic clip and of the encoded stream. At this rate a 320-sample frame is 20
	/// ms.
	/// </summary>
	public const int Rate = 16000;

	public const int FrameSamples = 320;

	/// <summary>
	/// 1920 samples is 120 ms of audio kept from before a transmission starts.
	/// </summary>
	private const int PreRollSamples = 1920;

	private string _device;

	private AudioClip _clip;

	private int _readPos;

	/// <summary>
	/// Holds the samples from one Poll. Its size of Rate caps a single read at one second of audio.
	/// </summary>
	private float[] _read = new float[Rate];

	/// <summary>
	/// GetData arrays cached by length so that repeated read sizes reuse an array. At most 64
	/// different lengths are cached; other lengths get a fresh array each time.
	/// </summary>
	private readonly Dictionary<int, float[]> _readPool = new Dictionary<int, float[]>();

	/// <summary>
	/// Two seconds of samples waiting to be cut into whole frames. Input beyond this is dropped.
	/// </summary>
	private readonly float[] _pending = new float[32000];

	private int _pendingCount;

	private readonly float[] _preRoll = new float[PreRollSamples];

	private int _preRollPos;

	private bool _preRollFull;

	private Adpcm.State _state;

	private bool _transmitting;

	public bool GateEnabled;

	private readonly OpenMicGate _gate = new OpenMicGate();

	/// <summary>
	/// Starts far in the past, so the first transmission always includes pre-roll.
	/// </summary>
	public float LastTransmissionEnd = -999f;

	public float GateThreshold
	{
		get
		{
			return _gate.Threshold;
		}
		set
		{
			_gate.Threshold = value;
		}
	}

	public bool GateOpen => _gate.Open;

	public bool Active => _clip != null;

	public string DeviceName
	{
		get
		{
			if (!string.IsNullOrEmpty(_device))
			{
				return _device;
			}
			return "Default";
		}
	}

	public float Level { get; private set; }

	public string Problem { get; private set; }

	public bool Start(string device)
	{
		Stop();
		string[] devices;
		try
		{
			devices = Microphone.devices;
		}
		catch (Exception ex)
		{
			Problem = "Microphone unavailable (" + ex.GetType().Name + ")";
			return false;
		}
		if (devices == null || devices.Length == 0)
		{
			Problem = "No microphone found";
			return false;
		}
		// An empty or unlisted device name becomes null, which Unity treats as the default
		// microphone.
		_device = (string.IsNullOrEmpty(device) || Array.IndexOf(devices, device) < 0) ? null : device;
		try
		{
			_clip = Microphone.Start(_device, loop: true, 1, Rate);
		}
		catch (Exception ex)
		{
			_clip = null;
			Problem = "Microphone failed to start (" + ex.GetType().Name + ")";
			return false;
		}
		if (_clip == null)
		{
			Problem = "Microphone failed to start";
			return false;
		}
		_readPos = 0;
		_pendingCount = 0;
		_preRollPos = 0;
		_preRollFull = false;
		Problem = null;
		return true;
	}

	public void Stop()
	{
		if (_clip != null)
		{
			try
			{
				Microphone.End(_device);
			}
			catch
			{
			}
			UnityEngine.Object.Destroy(_clip);
		}
		_clip = null;
		_transmitting = false;
		_pendingCount = 0;
		Level = 0f;
	}

	/// <summary>
	/// Resets the Adpcm state and the gate so that each transmission encodes from scratch.
	/// </summary>
	public void BeginTransmission(bool includePreRoll)
	{
		_transmitting = true;
		_state = default(Adpcm.State);
		_pendingCount = 0;
		_gate.Reset();
		if (!includePreRoll)
		{
			return;
		}
		// Copies the ring oldest first. For example, with the ring full and _preRollPos at 500,
		// samples 500–1919 are copied, then 0–499. If the ring is not yet full, only 0 up to
		// _preRollPos is copied.
		int count = (_preRollFull ? PreRollSamples : _preRollPos);
		int start = (_preRollFull ? _preRollPos : 0);
		for (int n = 0; n < count; n++)
		{
			_pending[_pendingCount++] = _preRoll[(start + n) % PreRollSamples];
		}
	}

	public void EndTransmission(List<byte[]> frames, float now)
	{
		if (!_transmitting)
		{
			return;
		}
		LastTransmissionEnd = now;
		if (_pendingCount > 0)
		{
			// Pads the last partial frame with silence. For example, 700 pending samples become
			// 960, which gives three frames.
			while (_pendingCount % FrameSamples != 0 && _pendingCount < _pending.Length)
			{
				_pending[_pendingCount++] = 0f;
			}
			DrainFrames(frames);
		}
		_transmitting = false;
		_pendingCount = 0;
	}

	public void Poll(float gain, List<byte[]> frames)
	{
		if (_clip == null)
		{
			return;
		}
		int writePos;
		try
		{
			writePos = Microphone.GetPosition(_device);
		}
		catch
		{
			return;
		}
		if (writePos < 0)
		{
			return;
		}
		int clipSamples = _clip.samples;
		// Handles wrap-around in the looping clip. For example, with 16000 samples, _readPos at
		// 15800 and writePos at 200, available is 400: 200 samples are read from 15800, then 200
		// from 0.
		int available = writePos - _readPos;
		if (available < 0)
		{
			available += clipSamples;
		}
		if (available <= 0)
		{
			return;
		}
		if (available > _read.Length)
		{
			available = _read.Length;
		}
		int first = Math.Min(available, clipSamples - _readPos);
		ReadSegment(_readPos, first, 0);
		if (first < available)
		{
			ReadSegment(0, available - first, first);
		}
		_readPos = (_readPos + available) % clipSamples;
		double sum = 0.0;
		for (int n = 0; n < available; n++)
		{
			float v = _read[n] * gain;
			if (v > 1f)
			{
				v = 1f;
			}
			else if (v < -1f)
			{
				v = -1f;
			}
			_read[n] = v;
			sum += v * v;
		}
		float chunkLevel = (float)Math.Sqrt(sum / available);
		// The meter jumps up at once but falls by 15% per poll when the new chunk is quieter.
		Level = Math.Max(chunkLevel, Level * 0.85f);
		if (_transmitting)
		{
			int room = _pending.Length - _pendingCount;
			// If the pending buffer is full, the samples that don't fit are discarded rather than
			// overwriting queued audio.
			int take = Math.Min(room, available);
			Array.Copy(_read, 0, _pending, _pendingCount, take);
			_pendingCount += take;
			DrainFrames(frames);
		}
		// The pre-roll ring is fed on every poll, transmitting or not, so it always holds the
		// latest 120 ms.
		for (int n = 0; n < available; n++)
		{
			_preRoll[_preRollPos] = _read[n];
			_preRollPos++;
			if (_preRollPos >= PreRollSamples)
			{
				_preRollPos = 0;
				_preRollFull = true;
			}
		}
	}

	private void ReadSegment(int clipOffset, int count, int dstOffset)
	{
		if (!_readPool.TryGetValue(count, out var data))
		{
			data = new float[count];
			if (_readPool.Count < 64)
			{
				_readPool[count] = data;
			}
		}
		_clip.GetData(data, clipOffset);
		Array.Copy(data, 0, _read, dstOffset, count);
	}

	/// <summary>
	/// Encodes whole frames in order, because _state carries Adpcm prediction from one frame to the
	/// next. The gate judges each frame by the RMS of its unencoded samples. Any leftover partial
	/// frame is moved to the front of the buffer.
	/// </summary>
	private void DrainFrames(List<byte[]> frames)
	{
		int pos = 0;
		while (_pendingCount - pos >= FrameSamples)
		{
			byte[] encoded = new byte[Adpcm.EncodedSize(FrameSamples)];
			Adpcm.Encode(_pending, pos, FrameSamples, ref _state, encoded, 0);
			if (!GateEnabled)
			{
				frames.Add(encoded);
			}
			else
			{
				double sum = 0.0;
				for (int n = 0; n < FrameSamples; n++)
				{
					float v = _pending[pos + n];
					sum += v * v;
				}
				_gate.Process(encoded, Math.Sqrt(sum / FrameSamples), frames);
			}
			pos += FrameSamples;
		}
		if (pos > 0)
		{
			Array.Copy(_pending, pos, _pending, 0, _pendingCount - pos);
			_pendingCount -= pos;
		}
	}
}
