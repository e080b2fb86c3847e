namespace Briritor.LiveMap {
  using System;
  using System.Collections.Generic;
  using System.Globalization;

  ////
  ////  WHERE THE TRACK IS.  The player's own track, sampled along every segment's curve in 24 steps, and
  ////  the stretch a point stands on.
  ////
  internal static class DetectorPlacing {
    internal const int Steps = 24;
    /// <summary>
    /// Coordinates only, for callers that don't need the segment or heading.
    /// </summary>
    public static bool NearestTrack(
      MapTrack track, double x, double z, double reach, out double tx, out double tz
    ) {
      TrackSpot spot;
      var found = NearestTrack(track, x, z, reach, out spot);
      tx = spot.X;
      tz = spot.Z;
      return found;
    }

    public static bool NearestTrack(MapTrack track, double x, double z, double reach, out TrackSpot spot) {
      spot = new TrackSpot();
      if (track == null || reach <= 0) return false;
      // Starts at reach squared, so only points within reach count. The <= lets a later equal
      // distance win.
      var best = reach * reach;
      var found = false;
      foreach (var segment in track.Segments) {
        // Segments whose box, widened by reach, misses the point are not sampled.
        if (x < segment.X0 - reach || x > segment.X1 + reach
          || z < segment.Z0 - reach || z > segment.Z1 + reach)
          continue;
        var prior = MapModel.BezierAt(segment, 0);
        for (var step = 1; step <= Steps; step++) {
          var next = MapModel.BezierAt(segment, step / (double)Steps);
          var dx = next[0] - prior[0];
          var dz = next[1] - prior[1];
          var lengthSquared = dx * dx + dz * dz;
          // The nearest point on each of the 24 chords, clamped to its ends. A chord of no length
          // gives its start.
          var t = lengthSquared > 1e-9 ? ((x - prior[0]) * dx + (z - prior[1]) * dz) / lengthSquared : 0.0;
          if (t < 0) t = 0;
          if (t > 1) t = 1;
          var fx = prior[0] + dx * t;
          var fz = prior[1] + dz * t;
          var distanceSquared = (fx - x) * (fx - x) + (fz - z) * (fz - z);
          if (distanceSquared <= best) {
            best = distanceSquared;
            spot = new TrackSpot {
              Segment = segment.Index,
              T = ((step - 1) + t) / Steps,
              X = fx,
              Z = fz,
              Heading = HeadingOf(dx, dz),
            };
            found = true;
          }
          prior = next;
        }
      }
      return found;
    }

    ////  Travel heading folded into 0-180 degrees, since a track runs both ways.

    internal static double HeadingOf(double dx, double dz) {
      var heading = Math.Atan2(dx, dz) * 180.0 / Math.PI;
      // Atan2 of (dx, dz) measures from +z toward +x in -180 to 180. Adding 180 to negatives folds
      // opposite directions together, so -90 reads 90 and 180 reads 0.
      if (heading < 0) heading += 180.0;
      if (heading >= 180.0) heading -= 180.0;
      return heading;
    }

    ////  How long a line's swept part is, in the layout's own units.

    internal static double PartLength(MapSeg segment, double t) {
      // Summed over chords, so a little under the curve's true length, with the last chord ending
      // at t itself. A t of 0.5 sums the first 12 chords.
      if (t <= 0) return 0;
      if (t > 1) t = 1;
      double meters = 0;
      var prior = MapModel.BezierAt(segment, 0);
      for (var step = 1; step <= Steps; step++) {
        var mid = step / (double)Steps;
        var done = mid >= t;
        var point = MapModel.BezierAt(segment, done ? t : mid);
        meters += Math.Sqrt((point[0] - prior[0]) * (point[0] - prior[0])
          + (point[1] - prior[1]) * (point[1] - prior[1]));
        if (done) break;
        prior = point;
      }
      return meters;
    }
    ////  A placement's name from the game's milepost: the prefix's letters, the mile to a tenth, and the
    ////  track where more than one shares that mile.

    internal static string MilepostName(string prefix, double mileage, int track) {
      var letters = Letters(prefix);
      var named = "MP " + (letters.Length > 0 ? letters + " " : "")
        + mileage.ToString("0.0", CultureInfo.InvariantCulture);
      // Tracks 0 and 1 get no suffix.
      return track <= 1 ? named : named + " track " + track.ToString(CultureInfo.InvariantCulture);
    }
    ////  The letters of a prefix as the game wrote it, upper-cased; nothing where they aren't one to three
    ////  letters, or are "MP" itself, so a letterless reading isn't spoken as "MP MP".

    internal static string Letters(string prefix) {
      // Spaces and dashes are trimmed from both ends, so " -ab- " gives "AB".
      var letters = (prefix ?? "").Trim().Trim('-').Trim();
      if (letters.Length == 0 || letters.Length > 3 ||
        string.Equals(letters, "MP", StringComparison.OrdinalIgnoreCase)) return "";
      // Any character but an ASCII letter gives no letters at all.
      foreach (var c in letters) if (c < 'A' || c > 'Z') if (c < 'a' || c > 'z') return "";
      return letters.ToUpperInvariant();
    }
    ////  One above the furthest track of this name at its mile (detectors placed at the same mile in the
    ////  same place read the same, so they can't be told apart any other way).

    internal static int TrackFor(string prefix, double mileage, IEnumerable<DetectorPoint> others) {
      var track = 0;
      if (others != null) {
        foreach (var other in others) {
          if (other == null || !other.Milepost.HasValue) continue;
          if (Letters(other.Prefix) != Letters(prefix)) continue;
          // Miles within 0.05 count as the same mile.
          if (Math.Abs(other.Milepost.Value - mileage) > 0.05) continue;
          // A track of 0 counts as 1, so the second detector at a mile is track 2 and the third is
          // track 3; one alone stays 0.
          track = Math.Max(track, Math.Max(1, other.Track));
        }
      }
      return track == 0 ? 0 : track + 1;
    }

    ////  What to call a place: the nearest town within twice its radius (or 1,500, whichever is more), else
    ////  the nearest named place within 1,500, else "Detector" numbered; cut to 22 characters and made unique.
    ///
    internal static string NameFor(
      double x, double z,
      IEnumerable<MapTown> towns, IEnumerable<MapPlace> places,
      IList<DetectorPoint> taken
    ) {
      string name = null;
      var seen = double.MaxValue;
      if (towns != null) {
        foreach (var town in towns) {
          if (string.IsNullOrEmpty(town.Name)) continue;
          var distance = Math.Sqrt((town.X - x) * (town.X - x)
            + (town.Z - z) * (town.Z - z));
          // A town must be within the larger of twice its radius and 1,500, and nearer than any
          // town so far.
          if (distance >= Math.Max(town.Radius * 2, 1500.0) || distance >= seen) continue;
          seen = distance;
          name = town.Name;
        }
      }
      // Places are searched only when no town matched.
      if (name == null && places != null) {
        foreach (var place in places) {
          if (string.IsNullOrEmpty(place.Name)) continue;
          var distance = Math.Sqrt((place.X - x) * (place.X - x)
            + (place.Z - z) * (place.Z - z));
          if (distance < 1500.0 && distance < seen) {
            seen = distance;
            name = place.Name;
          }
        }
      }
      // taken must not be null, since it numbers the fallback and is searched for clashes.
      if (name == null) name = "Detector " + (taken.Count + 1).ToString(CultureInfo.InvariantCulture);
      if (name.Length > 22) name = name.Substring(0, 22).Trim();
      var unique = name;
      // The number goes after the cut name, so a unique name can run past 22. With "Elm" and "Elm
      // 2" taken, the result is "Elm 3". Names clash regardless of case.
      for (var n = 2; Taken(taken, unique); n++)
        unique = name + " " + n.ToString(CultureInfo.InvariantCulture);
      return unique;
    }

    private static bool Taken(IList<DetectorPoint> taken, string name) {
      foreach (var other in taken) if (string.Equals(other.Name, name, StringComparison.OrdinalIgnoreCase)) return true;
      return false;
    }

  }
}
