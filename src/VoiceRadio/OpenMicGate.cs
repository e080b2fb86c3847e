using System.Collections.Generic;

namespace VoiceRadio {
	// The voice gate for open mic, kept apart from the Unity audio: frames at or above `Threshold` open it, a
	// hangover keeps it open across short pauses, and a few frames held back while closed go out ahead of a word.
	internal sealed class OpenMicGate {
		public float Threshold = 0.015f;

		// Frames the gate stays open after the last one loud enough.
		public const int HangoverFrames = 20;

		// Frames held back while closed and sent ahead of a word when the gate opens.
		public const int PreRollFrames = 3;
		private readonly Queue<byte[]> _held = new Queue<byte[]>();
		private int _hold;
		public bool Open { get; private set; }

		public void Reset() {
			_held.Clear();

			_hold = 0;
			Open = false;
		}

		public void Process(byte[] frame, double rms, List<byte[]> output) {
			bool speech = rms >= Threshold;
			// Loud frames reload the hangover. Quiet frames while open count it down.
			if( speech ) _hold = HangoverFrames;
			if( speech || _hold > 0 ) {
				if( !Open ) {
					Open = true;
					while( _held.Count > 0 ) output.Add(_held.Dequeue());
				}

				output.Add(frame);
				if( !speech ) _hold--;
			} else {
				Open = false;
				// Frames are queued by reference, so the caller must not reuse a buffer after
				// passing it in.
				_held.Enqueue(frame);
				while( _held.Count > PreRollFrames) _held.Dequeue();
			}
		}
	}
}
