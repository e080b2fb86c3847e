using System;
using System.Collections.Generic;

namespace VoiceRadio {
	// Train orders: numbered, addressed to locomotives, and moved from active to acknowledged or cancelled.
	internal static class Orders {
		internal sealed class Order {
			internal int Number;
			internal float Since;
			internal float ChangedAt;
			internal string To = "";
			internal string Text = "";
			internal string By = "";
			internal string AckBy = "";

			internal byte State = Active;
			internal string[] Locos = new string[0];

			internal bool Hidden;

			internal object Source;
			internal bool AckSent;
		}

		internal const byte Active = 1;
		internal const byte Acknowledged = 2;
		internal const byte Cancelled = 3;

		internal const int MostKept = 30;

		internal const int MostLocos = 4;

		internal const int MaxTextBytes = 250;

		// How long an order no longer active stays on the panel.
		internal const float LingerSeconds = 8f;
		internal static readonly List<Order> List = new List<Order>();
		internal static readonly Queue<Order> Outbox = new Queue<Order>();
		internal static Order Find(int number) {
			for( int i = 0 ; i < List.Count ; i++ )
				if( List[i].Number == number )
					return List[i];

			return null;
		}

		// Adds or updates an order by number. An active order arriving again with new text over one no longer
		// active is taken as a revision and starts afresh.
		internal static Order Take(int number, byte state, string to, string text, string by, string ackBy,
												   string[] locos, float now, bool send, object source = null) {
			// Returns null and queues nothing for a non-positive number or an unknown state.
			if( number <= 0 || state < Active || state > Cancelled ) return null;
			Order order = Find(number);

			// && binds tighter than ||. A new order counts as a revision too, which lets it take
			// an empty loco list.
			bool revise = order == null || state == Active && order.State != Active && !string.IsNullOrEmpty(text) && text != order.Text;
			if( order == null ) {
				order = new Order { Number = number, Since = now, ChangedAt = now };
				List.Add(order);
				while( List.Count > MostKept ) List.RemoveAt(0);
			} else if( revise ) {
				order.Since = now;
				order.ChangedAt = now;
				order.Hidden = false;
				// A revision clears the old acknowledgement, so it must be given again.
				order.AckBy = "";
			}

			// Fields are taken where given and kept where not.
			if( !string.IsNullOrEmpty(to) ) order.To = to;
			if( !string.IsNullOrEmpty(text) ) order.Text = text;
			if( !string.IsNullOrEmpty(by) ) order.By = by;
			// ackBy is stored only with Acknowledged, and even an empty one overwrites.
			if( ackBy != null && state == Acknowledged ) order.AckBy = ackBy;

			// An empty list replaces the locos only on a revision, so a plain update never clears
			// them.
			if( locos != null && ( locos.Length > 0 || revise ) ) order.Locos = locos;
			// A state change shows the order again and marks its acknowledgement as not yet sent.
			if( state != order.State ) {
				order.State = state;
				order.ChangedAt = now;
				order.AckSent = false;
				order.Hidden = false;
			}

			if( source != null ) order.Source = source;
			if( send ) Queue(order);
			return order;
		}

		internal static bool Acknowledge(int number, string by, float now) {
			Order order = Find(number);
			if( order == null || order.State != Active ) return false;
			order.State = Acknowledged;
			order.AckBy = string.IsNullOrEmpty(by) ? "A player" : by;
			order.ChangedAt = now;
			order.AckSent = false;
			order.Hidden = false;
			Queue(order);
			return true;
		}

		internal static bool Cancel(int number, float now) {
			Order order = Find(number);
			if( order == null ) return false;
			// Already cancelled: reports success without queuing again.
			if( order.State == Cancelled ) return true;
			order.State = Cancelled;
			order.ChangedAt = now;
			order.AckSent = false;
			order.Hidden = false;
			Queue(order);
			return true;
		}

		private static void Queue(Order order) {
			Outbox.Enqueue(order);
			while( Outbox.Count > 64) Outbox.Dequeue();
		}

		// What the order panel is to show: every active order, and others for a while after they changed.
		internal static List<Order> Shown(float now, List<Order> into) {
			into.Clear();
			foreach (var order in List)
				if( !order.Hidden && (order.State == Active || now - order.ChangedAt < LingerSeconds) )
					into.Add(order);
			return into;
		}

		internal static bool ForMe(Order order, string myLocomotive) {
			// An exact, case-sensitive match against the loco names.
			return order != null && !string.IsNullOrEmpty(myLocomotive) && Array.IndexOf(order.Locos, myLocomotive) >= 0;
		}

		internal static void Clear() {
			List.Clear();
			Outbox.Clear();
		}

		// ---------- one line of words in ----------

		// Collapses control characters and runs of white space into single spaces, trims both ends and cuts the
		// text at `max` characters.
		internal static string CleanText( string text, int max = 240) {
			if( string.IsNullOrEmpty(text)) return "";

			var sink = new System.Text.StringBuilder(System.Math.Min(text.Length, max + 8));
			bool pending = false;
			foreach (char letter in text) {
				if( char.IsControl(letter) || char.IsWhiteSpace(letter) ) {
					// pending is set only after output has begun, so leading white space is
					// dropped. Trailing space never lands because a space is only added before the
					// next letter.
					pending = sink.Length > 0;
					continue;
				}

				if( pending ) {
					// A space with no room for the letter after it ends the text.
					if( sink.Length + 1 >= max ) break;
					sink.Append(' ');
					pending = false;
				}

				sink.Append(letter);
				// max counts every character kept, spaces included.
				if( sink.Length >= max ) break;
			}

			// Never leaves half of a surrogate pair at the end.
			if( sink.Length > 0 && char.IsHighSurrogate(sink[sink.Length - 1]) ) sink.Length -= 1;

			return sink.ToString();
		}
	}
}
