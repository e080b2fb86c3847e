using System;

namespace VoiceRadio {
	// The reception line for one sender on this player's headset. Pure policy, kept free of the game and of audio so
	// it can be exercised on its own: time goes in as `now`, audio comes out as 320-sample frames.
	internal sealed class ModLine {
		public const int Rate = 16000;
		public const int Frame = 320;
		/// <summary>
		/// 30 s at 16000 samples a second, the most one line ever takes.
		/// </summary>
		public const int MaxSamples = 480000;
		/// <summary>
		/// 0.1 s of credit granted up front, so the first frame is not held for pacing.
		/// </summary>
		public const int Lead = 1600;
		public const float IdleEnd = 1.5f;

		public readonly string Speaker;
		public readonly int Channel;
		public readonly ushort TxId;
		public int Prebuffer;

		// How long after the first input the initial gather gives up waiting, and how long without input ends the line.
		public float StartWithin = 2.0f;
		public float IdleEndSeconds = IdleEnd;

		// How many of the largest pieces seen the initial gather waits for.
		public int StartPieces;

		// Samples gathered again after the line has run dry.
		public int Rebuffer;

		public ushort Seq;

		public Adpcm.State Adpcm;

		public bool Ending;
		private int _head;
		private int _count;
		private int _taken;

		private float _lastTick;
		private double _credit = Lead;

		private float _lastInput = 0;

		public bool First = true;

		private bool _started;
		private int _dries = 0;
		private float _firstInput = -1.0f;
		private int _largestAdd = 0;
		/// <summary>
		/// 1.5 s, the cap on any gather target.
		/// </summary>
		private const int Most = 24000;
		/// <summary>
		/// 2 s to start with. It grows in Add.
		/// </summary>
		private float[] _queue = new float[32000];
		public ModLine( string speaker, int channel, ushort txId, float now ) {
			Speaker = speaker;
			Channel = channel;
			TxId = txId;
			_lastTick = now;
			_lastInput = now;
		}

		public int Waiting { get { return _count; } }

		// How many samples went in. A packet longer than the room left is kept to what fits, and a line with
		// nothing left to take is Ending there and then.
		public int Add( float[] samples, int count, float now ) {
			// _taken only ever grows over the line's life, so the limit counts all input, not what
			// is waiting.
			count = Math.Min(count, MaxSamples - _taken);
			if( count < 0 ) count = 0;
			// Reaching the cap exactly also ends the line.
			if( _taken + count >= MaxSamples ) Ending = true;

			if( count == 0 )
				return 0;
			if( _head + _count + count > _queue.Length ) {
				// Compacts the ring to its start, growing it (up to `MaxSamples`) only when the data would not fit.
				int needed = count + _count;
				// Example: a 32000 ring holding 30000 with 4000 arriving needs 34000, so it grows
				// to 64000. Otherwise the data is only moved to the front.
				float[] bigger = needed > _queue.Length ? new float[Math.Min( MaxSamples, Math.Max( _queue.Length * 2, needed ) )] : _queue;
				Array.Copy( _queue, _head, bigger, 0, _count );
				_queue = bigger;
				_head = 0;
			}
			Array.Copy( samples, 0, _queue, _head + _count, count );
			_count += count;
			_taken += count;
			_lastInput = now;
			if( count > _largestAdd ) _largestAdd = count;
			if( _firstInput < 0 ) _firstInput = now;
			return count;
		}

		public bool Finishing( float now ) { return Ending || now - _lastInput > IdleEndSeconds; }

		public void Tick( float now ) {
			// Credit builds at 16 samples per ms and is capped at six frames (1920), so a stall
			// cannot release a burst of more than that.
			_credit = Math.Min( Frame * 6, _credit + ( now - _lastTick ) * Rate );
			_lastTick = now;
		}

		// Takes one 320-sample frame for the reader, paced by the credit earned in `Tick`.
		public bool TakeFrame( float[] chunk, float now ) {
			if( !_started ) {
				if( !Gathered( now ) && !Finishing( now ) ) return false;
				_started = true;
			}
			if( _credit < Frame ) return false;
			int take;
			if( _count >= Frame ) take = Frame;
			else if( _count > 0 && Finishing( now ) ) take = _count;
			else {
				// Ran dry while the sender is still going: gather again before playing on.
				if( Rebuffer > 0 && !Finishing( now ) ) { _started = false; _dries++; }
				return false;
			}
			Array.Clear( chunk, 0, Frame );
			Array.Copy( _queue, _head, chunk, 0, take );
			_head += take;
			_count -= take;
			// Resetting the head when the queue empties saves compaction later.
			if( _count == 0 ) _head = 0;
			_credit -= Frame;
			return true;
		}

		// How many times the line has run dry.
		public int Dries { get { return _dries; } }

		private bool Gathered( float now ) {
			if( _dries == 0 ) {
				if( _count < Prebuffer ) return false;

				// With StartPieces at zero the target is zero, so play starts as soon as Prebuffer
				// is met.
				if( _count >= Math.Min( Most, StartPieces * _largestAdd ) ) return true;

				return _firstInput >= 0 && now - _firstInput >= StartWithin;
			}

			// Each further dry asks for more before playing again.
			int need = Math.Max(Rebuffer + (_dries - 1) * (Rebuffer / 2), _largestAdd + Frame);
			return _count >= Math.Min( Most, need );
		}

		public bool Done( float now ) { return _count == 0 && Finishing( now ); }
	}
}
