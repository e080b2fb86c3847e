/*
 * Keeps the short on screen notices for switches thrown, signal codes set and words spoken. Each
 * new notice goes to the front of Shown, which holds only the three newest. Notices marked for
 * sending also join Outbox, which keeps the twenty newest. Expire drops shown notices older than
 * ShowSeconds, going by Since, which is read from Unity's unscaled clock. Static flags also hold
 * hub radio and talk state.
 */
using System.Collections.Generic;

namespace VoiceRadio {
	// The on screen notices: a switch thrown or a signal code set, and words spoken, shown a while and then dropped.
	internal static class Notices {
		internal sealed class Notice {
			internal string Who;
			internal string Place;
			internal bool Near;

			internal bool Reversed;
			internal float Since;

			internal bool IsCode;
			internal string Text;

			internal int Signal = -1;

			internal int Setting = -1;
		}

		internal const float ShowSeconds = 7f;
		private const int MostShown = 3;
		private const int MostWaiting = 20;

		internal static bool RadioOnHub;
		internal static bool HostRadioOnHub;
		internal static int HostRadioChannel;
		internal static int RadioOnHubChannel;
		internal static bool HostTalkOnHub;
		internal static bool TalkOnHub;
		internal static readonly List<Notice> Shown = new List<Notice>();
		internal static readonly Queue<Notice> Outbox = new Queue<Notice>();

		internal static void Switch(string who, string place, bool near, bool reversed, bool send) {
			Add(new Notice {
				Who = string.IsNullOrEmpty(who) ? "A dispatcher" : who,
				Place = place ?? "",
				Near = near,
				Reversed = reversed,
				Since = UnityEngine.Time.unscaledTime
			}, send);
		}

		internal static void Code(string who, string interlocking, int signal, int setting, bool send) {
			// A code notice counts as reversed only when the setting is 1. Signal and Setting stay
			// at -1 on every other notice.
			Add(new Notice { Who = string.IsNullOrEmpty(who) ? "A dispatcher" : who, Place = interlocking ?? "", Reversed = setting == 1, IsCode = true, Signal = signal, Setting = setting, Since = UnityEngine.Time.unscaledTime }, send);
		}

		// Words shown on screen only, never sent.
		internal static void Words(string text) {
			Add(new Notice { Who = "", Text = text, Since = UnityEngine.Time.unscaledTime }, false);
		}

		/// <summary>
		/// Inserting at index 0 keeps Shown newest first, so trimming its last entry drops the
		/// oldest. Outbox also drops its oldest, from the front.
		/// </summary>
		private static void Add(Notice notice, bool send) {
			Shown.Insert( 0, notice);
			if( Shown.Count > MostShown) Shown.RemoveAt(Shown.Count - 1);

			if( !send ) return;
			Outbox.Enqueue(notice);

			while( Outbox.Count > MostWaiting ) Outbox.Dequeue();
		}

		internal static void Expire(float now) { Shown.RemoveAll(notice => now - notice.Since > ShowSeconds); }

		// Drops everything shown and waiting, and the hub flags with it.
		internal static void Clear() {
			// The host flags and the host channel are left as they are.
			RadioOnHub = false;
			RadioOnHubChannel = 0;
			TalkOnHub = false;
			Shown.Clear();
			Outbox.Clear();
		}
	}

}
