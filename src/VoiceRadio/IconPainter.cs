using System;

namespace VoiceRadio {
	// Signed distance functions for drawing the mod's little 2D icons: negative inside the shape, positive
	// outside, zero on the boundary. Coordinates are unit: one corner is (0, 0) and the opposite one (1, 1).
	// Each icon is drawn once, never per frame.
	internal static class IconPainter {
		/// <summary>
		/// Signed distance for a point (x, y) in whatever units the caller uses: unit coordinates
		/// for icons, pixels for Render.
		/// </summary>
		public delegate float Sdf( float x, float y );

		public struct Rgba {
			public float R, G, B, A;
			public Rgba( float r, float g, float b, float a ) { R = r; G = g; B = b; A = a; }
			public static readonly Rgba White = new Rgba( 1f, 1f, 1f, 1f );
		}

		private static float Clamp01( float v ) { return v < 0f ? 0f : v > 1f ? 1f : v; }
		private static float Len( float x, float y ) { return (float)Math.Sqrt( x * x + y * y ); }

		// ---------- shapes ----------

		// A filled circle.
		public static float Circle( float px, float py, float cx, float cy, float r ) {
			// Exact distance: zero on the rim, -r at the centre.
			return Len( px - cx, py - cy ) - r;
		}

		// A rectangle with rounded corners, half `hx` by `hy` from its middle.
		public static float RoundedBox( float px, float py, float cx, float cy, float hx, float hy, float r ) {
			// q measures how far the point lies past the box shrunk by r on each side; growing
			// that inner box back by r rounds the corners. Example for the speaker box (hx 0.10,
			// hy 0.115, r 0.03) at its centre: qx -0.07, qy -0.085, result -0.07 - 0.03 = -0.10,
			// the distance to the nearer side.
			float qx = Math.Abs( px - cx ) - ( hx - r );
			float qy = Math.Abs( py - cy ) - ( hy - r );
			float ox = Math.Max( qx, 0f );
			float oy = Math.Max( qy, 0f );
			// The Len term covers points outside the inner box and the Min term points inside it.
			// Only one of the two is non-zero.
			return Len( ox, oy ) + Math.Min( Math.Max( qx, qy ), 0f ) - r;
		}

		// A rounded capsule from one point to another.
		public static float Capsule( float px, float py, float ax, float ay, float bx, float by, float r ) {
			float pax = px - ax, pay = py - ay, vx = bx - ax, vy = by - ay;
			// t is the projection onto the segment, clamped to its ends so the ends come out
			// round.
			float t = Clamp01( ( pax * vx + pay * vy ) / ( vx * vx + vy * vy ) );
			return Len( pax - vx * t, pay - vy * t ) - r;
		}

		// A circle outline, `thickness` wide.
		public static float Ring( float px, float py, float cx, float cy, float r, float thickness ) {
			// Abs folds the circle into a band centred on r, half the thickness to each side.
			// Example: r 0.17 and thickness 0.075 give a band from 0.1325 to 0.2075.
			return Math.Abs( Len( px - cx, py - cy ) - r ) - thickness * 0.5f;
		}

		// A convex polygon given as (x, y) pairs in order; either winding works.
		public static float Polygon( float px, float py, float[] xy ) {
			// The first pass sums twice the signed area (shoelace) only for its sign, so every
			// normal points outward whatever the winding.
			int n = xy.Length / 2;
			float area = 0f;
			for ( int i = 0; i < n; i++ ) {
				int j = ( i + 1 ) % n;
				area += xy[i * 2] * xy[j * 2 + 1] - xy[j * 2] * xy[i * 2 + 1];
			}
			// Inside, the largest distance to an edge line is exact. Outside near a vertex it is
			// less than the true distance, which still gives a clean edge at the zero line. This
			// holds only for convex shapes.
			float side = area >= 0 ? 1f : -1f;
			// With no vertices the loop never runs and every point reads as inside. An odd
			// trailing value is ignored.
			float m = float.MinValue;
			for ( int i = 0; i < n; i++ ) {
				int j = ( i + 1 ) % n;
				float xr = xy[j * 2] - xy[i * 2], yr = xy[j * 2 + 1] - xy[i * 2 + 1], l = Len( xr, yr );
				float nx = side * yr / l, ny = -side * xr / l;
				float d = ( px - xy[i * 2] ) * nx + ( py - xy[i * 2 + 1] ) * ny;
				if ( d > m ) m = d;
			}
			return m;
		}

		public static float Union( float a, float b ) { return Math.Min( a, b ); }
		/// <summary>
		/// Keeps a only where b is outside, so b is cut away.
		/// </summary>
		public static float Subtract( float a, float b ) { return Math.Max( a, -b ); }
		public static float Intersect( float a, float b ) { return Math.Max( a, b ); }

		// ---------- turning shapes into pixels ----------

		// Draws `sdf` into `w` by `h` pixels of `color`, ramping the edge over a pixel's width.
		public static byte[] Render( int w, int h, Sdf sdf, Rgba color ) {
			byte[] bytes = new byte[w * h * 4];
			for ( int row = 0; row < h; row++ ) {
				for ( int col = 0; col < w; col++ ) {
					// Samples at pixel centres. With the distance in pixels, -0.5 gives full cover
					// and +0.5 gives none, a one-pixel ramp.
					float cover = Clamp01( 0.5f - sdf( col + 0.5f, row + 0.5f ) ) * color.A;
					Put( bytes, ( row * w + col ) * 4, color.R, color.G, color.B, cover );
				}
			}
			return bytes;
		}

		// Draws a unit shape (the coordinates above) into a square. The distance stretches with the size, so the
		// edge ramp stays one pixel wide.
		public static byte[] RenderIcon( int size, Sdf unitSdf ) {
			// Dividing by size maps the pixel to unit space, and multiplying back turns the
			// distance into pixels. Example at size 32: a unit distance of 0.05 becomes 1.6 px.
			return Render( size, size, (x, y) => unitSdf(x / size, y / size) * size, Rgba.White );
		}

		// A rounded rectangle of flat colour with its border blended in, alpha too. `border` runs inward.
		public static byte[] RoundedRect( int radius, float borderWidth, Rgba fill, Rgba border, out int size ) {
			// Half-extent and corner radius are both set by radius, so the shape fills the square
			// with a pixel of margin each side. Example: radius 8 gives 18 px.
			size = radius * 2 + 2;
			byte[] bytes = new byte[size * size * 4];
			float mid = size * 0.5f;
			for ( int row = 0; row < size; row++ ) {
				for ( int col = 0; col < size; col++ ) {
					float distance = RoundedBox( col + 0.5f, row + 0.5f, mid, mid, radius, radius, radius );
					float outside = Clamp01( 0.5f - distance );
					// Fill cover is the shape pulled in by borderWidth, and the border is the band
					// between that and the outer edge. With no border the band is zero.
					float inside = borderWidth > 0 ? Clamp01( 0.5f - ( distance + borderWidth ) ) : outside;
					float ring = outside - inside;
					float a = fill.A * inside + border.A * ring;
					float r = 0f, g = 0f, b = 0f;
					if ( a > 0 ) {
						// Colours are alpha-weighted averages, so they are divided by the summed
						// alpha. Fully transparent pixels stay black.
						r = ( fill.R * fill.A * inside + border.R * border.A * ring ) / a;
						g = ( fill.G * fill.A * inside + border.G * border.A * ring ) / a;
						b = ( fill.B * fill.A * inside + border.B * border.A * ring ) / a;
					}
					Put( bytes, ( row * size + col ) * 4, r, g, b, a );
				}
			}
			return bytes;
		}

		// A pill with a round knob that sits at its on or off end.
		public static byte[] Switch( int w, int h, bool on, Rgba track, Rgba knob ) {
			float radius = h * 0.5f;
			// The knob is inset by at least 2 px or 12% of the height. Example h 20: radius 10,
			// inset 2.4, knobR 7.6.
			float knobR = radius - Math.Max( 2f, h * 0.12f );
			// Centred one radius in from the end, so the knob sits in the pill's round cap.
			float kx = on ? w - radius : radius;
			byte[] bytes = new byte[w * h * 4];
			for ( int row = 0; row < h; row++ ) {
				for ( int col = 0; col < w; col++ ) {
					float px = col + 0.5f, py = row + 0.5f;
					float trackC = Clamp01( 0.5f - RoundedBox( px, py, w * 0.5f, h * 0.5f, w * 0.5f, h * 0.5f, radius ) );
					float knobC = Clamp01( 0.5f - Circle( px, py, kx, h * 0.5f, knobR ) );
					// The knob is laid over the track: the track only shows where the knob does
					// not cover.
					float a = track.A * trackC * ( 1f - knobC ) + knob.A * knobC;
					float r = 0f, g = 0f, b = 0f;
					if ( a > 0 ) {
						r = ( track.R * track.A * trackC * ( 1f - knobC ) + knob.R * knob.A * knobC ) / a;
						g = ( track.G * track.A * trackC * ( 1f - knobC ) + knob.G * knob.A * knobC ) / a;
						b = ( track.B * track.A * trackC * ( 1f - knobC ) + knob.B * knob.A * knobC ) / a;
					}
					Put( bytes, ( row * w + col ) * 4, r, g, b, a );
				}
			}
			return bytes;
		}

		// Writes one RGBA pixel, each channel clamped and rounded to a byte.
		private static void Put( byte[] data, int i, float r, float g, float b, float a ) {
			// The cast truncates, so adding 0.5 rounds to the nearest byte.
			data[i] = (byte)( Clamp01( r ) * 255f + 0.5f );
			data[i + 1] = (byte)( Clamp01( g ) * 255f + 0.5f );
			data[i + 2] = (byte)( Clamp01( b ) * 255f + 0.5f );
			data[i + 3] = (byte)( Clamp01( a ) * 255f + 0.5f );
		}

		// ---------- our icons ----------
		// Every icon the mod draws gets its shape here, built from flat filled areas alone.

		// A speaker: a box and a cone, with waves reaching out to its right.
		private static readonly float[] Cone = { 0.30f, 0.40f, 0.30f, 0.60f, 0.54f, 0.81f, 0.54f, 0.19f };
		private static float SpeakerBody( float x, float y) {
			return Union(RoundedBox(x, y, 0.21f, 0.5f, 0.10f, 0.115f, 0.03f), Polygon(x, y, Cone));
		}

		// `count` arcs to the right of the speaker.
		private static float Waves( float x, float y, int count ) {
			// Starts outside everywhere, so a count of zero draws nothing.
			float sdf = 1f;
			for ( int i = 0; i < count; i++ ) {
				float r = 0.17f + 0.15f * i;
				float arc = Ring( x, y, 0.5f, 0.5f, r, 0.075f );
				// Negative only where |y - 0.5| < 1.15 (x - 0.5), which keeps the right-facing
				// part of each ring.
				float wedge = Math.Abs( y - 0.5f ) - ( x - 0.5f ) * 1.15f;
				sdf = Union( sdf, Intersect( arc, wedge ) );
			}
			return sdf;
		}

		public static float Speaker( float x, float y ) { return Union( SpeakerBody( x, y ), Waves( x, y, 2 ) ); }

		// A speaker with a cross beside it.
		public static float SpeakerMuted( float x, float y) {
			float cross = Union( Capsule( x, y, 0.64f, 0.38f, 0.86f, 0.62f, 0.045f ),
				Capsule( x, y, 0.64f, 0.62f, 0.86f, 0.38f, 0.045f ) );
			return Union( SpeakerBody(x, y), cross);
		}

		// A microphone's head, the fork of its stand, the stand and a bar for its foot.
		public static float Mic( float x, float y) {
			float head = Capsule( x, y, 0.5f, 0.52f, 0.5f, 0.74f, 0.125f );
			// Keeps only the part of the ring with y below 0.58.
			float cradle = Intersect( Ring( x, y, 0.5f, 0.56f, 0.215f, 0.065f ), y - 0.58f );
			float stand = Capsule( x, y, 0.5f, 0.33f, 0.5f, 0.19f, 0.035f );
			float foot = Capsule( x, y, 0.37f, 0.17f, 0.63f, 0.17f, 0.035f );
			return Union( Union( head, cradle ), Union( stand, foot ) );
		}

		// A radio: a box with an aerial, a dial window cut out of it and grille bars cut below.
		public static float Radio( float x, float y ) {
			float box = RoundedBox( x, y, 0.53f, 0.4f, 0.2f, 0.3f, 0.06f );
			float aerial = Capsule( x, y, 0.40f, 0.66f, 0.40f, 0.93f, 0.04f );
			float dial = RoundedBox( x, y, 0.53f, 0.55f, 0.12f, 0.07f, 0.02f );
			// Three grille bars cut out of the front.
			float bars = 1f;
			for ( int i = 0; i < 3; i++ ) bars = Union( bars, Capsule( x, y, 0.43f, 0.22f + 0.075f * i, 0.63f, 0.22f + 0.075f * i, 0.018f ) );
			// The cut-outs come after the union so they go through box and aerial alike.
			return Subtract( Subtract( Union( box, aerial ), dial ), bars );
		}

		// A track switch: a straight rail, a diverging rail and a round point marker.
		public static float TrackSwitch( float x, float y) {
			float rail = Capsule( x, y, 0.36f, 0.1f, 0.36f, 0.9f, 0.075f );
			float bar = Union( Capsule( x, y, 0.36f, 0.34f, 0.56f, 0.62f, 0.075f ),
				Capsule( x, y, 0.56f, 0.62f, 0.7f, 0.9f, 0.075f ) );
			float point = Circle( x, y, 0.76f, 0.26f, 0.115f );
			return Union( Union( rail, bar ), point );
		}

		// A signal: a pole with a base, and a head with two lamp holes in it.
		public static float SignalHead( float x, float y) {
			return Subtract(
				Subtract(
					Union(
						Union( Capsule( x, y, 0.5f, 0.10f, 0.5f, 0.50f, 0.065f ),
							Capsule( x, y, 0.34f, 0.09f, 0.66f, 0.09f, 0.06f ) ),
						RoundedBox( x, y, 0.5f, 0.68f, 0.18f, 0.25f, 0.13f ) ),
					Circle( x, y, 0.5f, 0.79f, 0.085f ) ),
				Circle( x, y, 0.5f, 0.57f, 0.085f ) );
		}

		// A filled triangle.
		public static float PointerDown( float x, float y) {
			return Polygon(x, y, new float[] { 0.5f, 0.12f, 0.08f, 0.88f, 0.92f, 0.88f });
		}

		// Chevrons, stroked 0.085 of the icon wide.
		public static float ChevronLeft( float x, float y) {
			return Union( Capsule( x, y, 0.62f, 0.82f, 0.36f, 0.50f, 0.085f ),
				Capsule( x, y, 0.36f, 0.50f, 0.62f, 0.18f, 0.085f ) );
		}

		/// <summary>
		/// Mirrors ChevronLeft across x = 0.5.
		/// </summary>
		public static float ChevronRight( float x, float y) { return ChevronLeft(1f - x, y); }

		// A dot.
		public static float Dot( float x, float y) { return Circle( x, y, 0.5f, 0.5f, 0.42f); }
	}
}
