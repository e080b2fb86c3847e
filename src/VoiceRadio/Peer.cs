/*
 * Holds what is known of one connected player: their id, whether they run the mod, their roster
 * state, the stream players and effects built for their proximity and radio voice, and the times
 * and transmission ids of their latest packets. The hello, audio and packet time stamps start at
 * -999. DestroyAudio destroys both stream players, then clears those references, Echo and
 * RadioOpen.
 */
using UnityEngine;

namespace VoiceRadio {
	// One other player we are connected to.
	internal sealed class Peer {
		public readonly ulong Id;
		public readonly string IdText;
		public readonly bool IsLoopback;

		public bool IsModVoice;
		public bool HasMod;
		public int Channel;

		public bool InRoster;

		public float LastSeenInRoster;
		public string Name = "";
		public string Version = "";
		public float LastHelloSent = -999;
		public Component RemotePlayer;

		public int HellosUnanswered;

		public StreamPlayer Proximity;

		public TunnelFilter Echo;
		public StreamPlayer Radio;
		public RadioEffect Fx;
		public int FxStyle = -1;
		public float TunnelDepth = -1.0f;

		public bool FxStatic;

		public bool ProximityAudible;
		public float Level;
		public bool HasHead;
		public Vector3 Head;
		public float LastProximityAudio = -999f;
		public float LastRadioAudio = -999f;
		public float LastRadioPacket = -999f;

		public float LastKeyPacket = -999f;
		public RadioEffect QuietFx;
		public int QuietStyle = -1;
		public bool QuietStatic;
		public bool QuietOpen;

		public ushort QuietTx;
		public float LastQuietPacket = -999.0f;
		public int QuietChannel;

		public Peer( ulong id, bool loopback ) {
			Id = id;
			IdText = id.ToString();
			IsLoopback = loopback;
		}

		// The name they are known by, or the last four digits of their id when there is none.
		public string DisplayName {
			// Id % 10000 keeps the last four decimal digits, so 123456789 shows as "Player 6789".
			// Leading zeros are not kept, so 12340012 shows as "Player 12".
			get { return string.IsNullOrEmpty(Name) ? "Player " + (Id % 10000UL) : Name; }
		}

		public void DestroyAudio() {
			if( Proximity != null ) Proximity.Destroy();
			if( Radio != null ) Radio.Destroy();

			Proximity = null;
			Echo = null;
			Radio = null;
			RadioOpen = false;
		}

		public int KeyChannel;
		public bool RadioOpen;
		public ushort RadioTx;
	
		public bool HasClosedTx;
		public ushort LastClosedTx;
	}
}
