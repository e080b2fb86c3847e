/*
 * Gives each detector point a mile reading measured along the track from the game's own milepost
 * signs. DetectorMileposts holds static caches: the layout parsed once per track version, the
 * signs gathered from the scene and deduplicated by prefix, mileage and rounded position, and a
 * MilepostLine rebuilt when the track object or the sign count changes. Name snaps a point to the
 * nearest track within 30 units, asks the line for the mile at that spot, then numbers and names
 * it through DetectorPlacing. MilepostLine snaps every sign onto a segment and, for a query,
 * searches the track graph outward from both ends of the spot's segment to find the signs behind
 * and ahead. Forget clears every cache so the next call reparses and rescans.
 */
namespace Briritor.LiveMap {
  using System;
  using System.Collections.Generic;
  using System.Globalization;
  using Helpers;
  using Track;
  using static Track.Graph;
  using UnityEngine;
  using Object = UnityEngine.Object;

  ////
  ////  Names a detector by the game's own milepost signs: the signs are read at most every 20 s, placed on
  ////  the track, and a detector's mile is measured along the track between the signs around it.
  ///
  internal static class DetectorMileposts {
    /// <summary>
    /// Seconds of unscaled time between scene scans for signs; passing lookNow to Name skips the
    /// wait.
    /// </summary>
    private const float LookEvery = 20f;
    /// <summary>
    /// How far, in layout units, a point may lie from a track and still be named; beyond it Name
    /// returns false.
    /// </summary>
    private const double OnTrack = 30;
    /// <summary>
    /// Grows with each scan and is emptied only by Forget, so signs found once stay known even if
    /// they later leave the scene.
    /// </summary>
    private static readonly List<MilepostSign> Signs = new List<MilepostSign>();
    /// <summary>
    /// One key per recorded sign, so a rescan appends only signs not already in Signs.
    /// </summary>
    private static readonly HashSet<string> Keys = new HashSet<string>();
    /// <summary>
    /// MinValue makes the first Line call scan at once.
    /// </summary>
    private static float _nextLook = float.MinValue;
    private static MapModel _model;
    /// <summary>
    /// Paired with _model: a version that differs from this one makes Track reparse.
    /// </summary>
    private static int _modelVersion = int.MinValue;
    private static MilepostLine _line;
    private static MapTrack _lineTrack;
    /// <summary>
    /// -1 can never equal a real sign count, so the first Line call always builds a line.
    /// </summary>
    private static int _lineSigns = -1;

    ////  Between towns: forget them at the start of each one.
    internal static void Forget() {
      Signs.Clear();
      Keys.Clear();
      // Resetting the sentinels as well as the lists makes the next Track and Line calls reparse
      // and rescan straight away.
      _nextLook = float.MinValue;
      _model = null;
      _modelVersion = int.MinValue;
      _line = null;
      _lineTrack = null;
      _lineSigns = -1;
    }

    ////  The game's own layout, parsed once per layout version rather than on every call.
    internal static MapTrack Track() {
      var version = Snapshot.TrackVersion();
      // The JSON is fetched and parsed only when the version differs; the new model replaces the
      // cached one after ReadTrack returns, so a parse that throws leaves the previous model and
      // version in place.
      if (_model == null || version != _modelVersion) {
        var model = new MapModel();
        model.ReadTrack(Snapshot.TrackJson(version));
        _model = model;
        _modelVersion = version;
      }
      return _model.Track;
    }

    ////  Names a point by the nearest track within reach and the mile the signs give there.
    internal static bool Name(DetectorPoint point, MapTrack track, IEnumerable<DetectorPoint> others, bool lookNow) {
      if (point == null || track == null) return false;
      TrackSpot spot;
      // Without a track within OnTrack units nothing on the point changes.
      if (!DetectorPlacing.NearestTrack(track, point.X, point.Z, OnTrack, out spot)) return false;
      // Heading is stored, rounded to a tenth of a degree, even when no mile reading is found
      // below.
      point.Heading = Math.Round(spot.Heading, 1);
      // May rescan the scene and rebuild the line before it is queried.
      var at = Line(track, lookNow);
      double mileage;
      string prefix;
      if (at == null || at.Count == 0 || !at.At(spot, out mileage, out prefix)) return false;
      var taken = new List<DetectorPoint>();
      // The point itself is left out by reference, so renaming a point doesn't count it against
      // its own mile when tracks are numbered.
      if (others != null) foreach (var other in others) if (other != null && !ReferenceEquals(other, point)) taken.Add(other);
      point.Milepost = mileage;
      point.Prefix = prefix ?? "";
      // TrackFor gives 0 when no other point with the same prefix letters lies within 0.05 miles,
      // else one above the highest track there: a single other point at the same mile with Track 0
      // counts as 1, so this one gets 2.
      point.Track = DetectorPlacing.TrackFor(point.Prefix, mileage, taken);
      // For prefix "", mile 12.3 and track 0 this yields "MP 12.3"; with track 2 it yields "MP
      // 12.3 track 2".
      point.Name = DetectorPlacing.MilepostName(point.Prefix, mileage, point.Track);
      return true;
    }

    ////  The signs' line over this track, rebuilt when the track or the number of signs changes.
    private static MilepostLine Line(MapTrack track, bool lookNow) {
      // Unscaled time keeps the 20 s timer running while game time is paused or scaled.
      var now = Time.unscaledTime;
      if (lookNow || now >= _nextLook) {
        // The next scan is scheduled before scanning, so a scan that finds nothing still waits the
        // full interval.
        _nextLook = now + LookEvery;
        Look();
      }
      // A changed sign count or a new track instance (a reparse makes one) forces a rebuild;
      // otherwise the same line is reused.
      if (_line == null || !ReferenceEquals(_lineTrack, track) || _lineSigns != Signs.Count) {
        _line = new MilepostLine(track, Signs);
        _lineTrack = track;
        _lineSigns = Signs.Count;
      }
      return _line;
    }

    /// <summary>
    /// Appends every MilePost component in the scene, inactive ones included, that isn't already
    /// recorded.
    /// </summary>
    private static void Look() {
      MilePost[] signs;
      try {
        // A search that throws is logged and this scan skipped; signs from earlier scans stay.
        signs = Object.FindObjectsByType<MilePost>(FindObjectsInactive.Include, FindObjectsSortMode.None);
      } catch (Exception exception) {
        LiveMapMod.Log?.Warning("Live map: couldn't find the game's milepost signs: " + exception.Message);
        return;
      }
      if (signs == null) return;
      foreach (var sign in signs) {
        try {
          // Non-finite mileages can't be interpolated, so those signs are skipped.
          if (sign == null || float.IsNaN(sign.mileage) || float.IsInfinity(sign.mileage)) continue;
          ////  Where the game says the sign is: its track marker's place when it has one, else its transform.
          Vector3 position;
          var marker = sign.GetComponent<TrackMarker>();
          // Null both when there is no marker and when the marker has no placement; either way the
          // transform is used.
          var placed = marker != null ? marker.PositionRotation : default(PositionRotation?);
          if (placed.HasValue) position = placed.Value.Position;
          else position = WorldTransformer.WorldToGame(sign.transform.position);
          var prefix = sign.prefix ?? "";
          // Mileage to three decimals and position to whole units, so the same sign found in a
          // later scan gives the same key; prefix "" at mile 12.5 standing at (1003.4, -220.6)
          // gives "|12.5|1003|-221".
          var key = prefix
            + "|" + sign.mileage.ToString("0.###", CultureInfo.InvariantCulture)
            + "|" + Math.Round(position.x).ToString(CultureInfo.InvariantCulture)
            + "|" + Math.Round(position.z).ToString(CultureInfo.InvariantCulture);
          // HashSet.Add is false for a key already present, which skips the duplicate.
          if (!Keys.Add(key)) continue;
          Signs.Add(new MilepostSign { Prefix = prefix, Mileage = sign.mileage, X = position.x, Z = position.z });
        } catch (Exception) {
          ////  One sign behaving unexpectedly shouldn't decide the rest.
        }
      }
    }
  }

  ////
  ////  <summary>One of the game's own mileposts: where it stands, what it reads, and what it is called.</summary>
  ///
  internal sealed class MilepostSign {
    public double X;
    public double Z;
    public double Mileage;
    public string Prefix = "";
  }

  ////
  ////  The signs placed on the track: a spot is read by walking the track graph both ways to the signs
  ////  around it, and interpolating between them, or extrapolating from two on one side.
  ///
  internal sealed class MilepostLine {
    /// <summary>
    /// Signs farther than 25 units from every track are left off the line.
    /// </summary>
    private const double SignReach = 25;
    /// <summary>
    /// Distances records nodes past this distance but doesn't expand them, which bounds the search
    /// on large layouts.
    /// </summary>
    private const double MostMeters = 80000;
    private readonly MapTrack _track;
    /// <summary>
    /// Arc length of each segment, indexed like track.Segments, computed once so searches don't
    /// resample curves.
    /// </summary>
    private readonly double[] _lengths;
    /// <summary>
    /// Each usable sign with its segment and its distance from the segment's t = 0 end, which Reach
    /// pairs with KeyA.
    /// </summary>
    private readonly List<Placed> _signs = new List<Placed>();

    public MilepostLine(MapTrack track, IEnumerable<MilepostSign> signs) {
      _track = track;
      _lengths = new double[track != null ? track.Segments.Count : 0];
      if (track == null) return;
      for (var index = 0; index < track.Segments.Count; index++)
        _lengths[index] = DetectorPlacing.PartLength(track.Segments[index], 1);
      if (signs == null) return;
      foreach (var sign in signs) {
        if (sign == null || double.IsNaN(sign.Mileage) || double.IsInfinity(sign.Mileage)) continue;
        TrackSpot spot;
        if (!DetectorPlacing.NearestTrack(track, sign.X, sign.Z, SignReach, out spot)) continue;
        _signs.Add(new Placed {
          Sign = sign,
          Segment = spot.Segment,
          Along = DetectorPlacing.PartLength(track.Segments[spot.Segment], spot.T),
        });
      }
    }

    public int Count {
      get { return _signs.Count; }
    }

    public bool At(TrackSpot spot, out double mileage, out string prefix) {
      mileage = 0;
      prefix = "";
      // False when there are no placed signs or the spot's segment index is out of range.
      if (_track == null || _signs.Count == 0 || spot.Segment < 0 || spot.Segment >= _track.Segments.Count) return false;
      var segment = _track.Segments[spot.Segment];
      var along = DetectorPlacing.PartLength(segment, spot.T);
      var length = _lengths[spot.Segment];
      // Seeded with the distance from the spot back to KeyA, so every value in fromA is a distance
      // from the spot itself.
      var fromA = Distances(segment.KeyA, along, spot.Segment);
      // Same through the KeyB end, seeded with the rest of the segment; both searches skip the
      // spot's own segment so a path can't cross back over the spot.
      var fromB = Distances(segment.KeyB, Math.Max(0, length - along), spot.Segment);
      var found = new List<Found>();
      foreach (var placed in _signs) {
        // A sign on the spot's own segment is measured directly: behind (side 0) when it is nearer
        // KeyA than the spot, ahead (side 1) otherwise, including exactly at the spot.
        if (placed.Segment == spot.Segment) {
          var offset = placed.Along - along;
          found.Add(new Found { Placed = placed, Side = offset < 0 ? 0 : 1, Meters = Math.Abs(offset) });
          continue;
        }
        var behind = Reach(fromA, placed);
        var ahead = Reach(fromB, placed);
        // A sign that neither search reaches plays no part.
        if (double.IsInfinity(behind) && double.IsInfinity(ahead)) continue;
        // The sign is counted on the side it is nearer by track; a tie counts as behind.
        found.Add(behind <= ahead
          ? new Found { Placed = placed, Side = 0, Meters = behind }
          : new Found { Placed = placed, Side = 1, Meters = ahead });
      }
      if (found.Count == 0) return false;
      found.Sort((x, y) => x.Meters.CompareTo(y.Meters));
      var nearest = found[0];
      // The nearest sign's prefix chooses the line, so signs of another prefix never mix into the
      // reading.
      prefix = nearest.Placed.Sign.Prefix ?? "";
      Found before = null;
      Found after = null;
      // After the sort the first same-prefix candidate on each side is the nearest one there.
      foreach (var candidate in found) {
        if ((candidate.Placed.Sign.Prefix ?? "") != prefix) continue;
        if (candidate.Side == 0 && before == null) before = candidate;
        if (candidate.Side == 1 && after == null) after = candidate;
      }
      double value;
      // Interpolation needs a sign on each side with different mileages; behind at 10.0 and 300 m,
      // ahead at 11.0 and 100 m, the span is 400 and the value 10.0 + 1.0 × 300 / 400 = 10.75,
      // stored as 10.8.
      if (before != null && after != null && Math.Abs(before.Placed.Sign.Mileage - after.Placed.Sign.Mileage) > 1e-6) {
        var span = before.Meters + after.Meters;
        // A zero span means both signs stand at the spot, so the behind sign's mileage is used.
        value = span > 1e-6
          ? before.Placed.Sign.Mileage + (after.Placed.Sign.Mileage - before.Placed.Sign.Mileage) * before.Meters / span
          : before.Placed.Sign.Mileage;
      } else {
        // Extrapolation takes the next same-prefix sign on the nearest's side that is at least 50
        // m farther with a different mileage; nearest 5.0 at 100 m and farther 5.5 at 900 m give
        // 0.5 / 800 per metre, so 5.0 - 0.0625 = 4.9375, stored as 4.9. Without one the nearest's
        // mileage stands.
        Found farther = null;
        foreach (var candidate in found) {
          if (ReferenceEquals(candidate, nearest) || candidate.Side != nearest.Side) continue;
          if ((candidate.Placed.Sign.Prefix ?? "") != prefix) continue;
          if (candidate.Meters - nearest.Meters < 50) continue;
          if (Math.Abs(candidate.Placed.Sign.Mileage - nearest.Placed.Sign.Mileage) < 1e-6) continue;
          farther = candidate;
          break;
        }
        value = nearest.Placed.Sign.Mileage;
        if (farther != null) {
          var perMeter = (farther.Placed.Sign.Mileage - nearest.Placed.Sign.Mileage) / (farther.Meters - nearest.Meters);
          value -= perMeter * nearest.Meters;
        }
      }
      // Rounded to a tenth with halves away from zero and held at 0 or above.
      mileage = Math.Max(0, Math.Round(value, 1, MidpointRounding.AwayFromZero));
      return true;
    }

    ////  How far a placed sign is along the track from the nodes reached, through whichever end is nearer.
    private double Reach(Dictionary<long, double> distances, Placed placed) {
      var segment = _track.Segments[placed.Segment];
      var best = double.PositiveInfinity;
      double toA;
      if (distances.TryGetValue(segment.KeyA, out toA)) best = Math.Min(best, toA + placed.Along);
      double toB;
      if (distances.TryGetValue(segment.KeyB, out toB))
        best = Math.Min(best, toB + Math.Max(0, _lengths[placed.Segment] - placed.Along));
      return best;
    }

    ////  Shortest distances along the track from one node to every node within reach, never using one segment.
    private Dictionary<long, double> Distances(long start, double startMeters, int skip) {
      var reached = new Dictionary<long, double>();
      var heap = new MinHeap();
      heap.Push(startMeters, start);
      while (heap.Count > 0) {
        double meters;
        long key;
        heap.Pop(out meters, out key);
        if (reached.ContainsKey(key)) continue;
        reached[key] = meters;
        List<int> segments;
        // Nodes with no entry in Nodes are recorded as reached but lead nowhere.
        if (meters > MostMeters || !_track.Nodes.TryGetValue(key, out segments)) continue;
        foreach (var index in segments) {
          if (index == skip) continue;
          var segment = _track.Segments[index];
          // A segment whose two ends share one key leads back to the same node and is skipped by
          // the check below.
          var next = segment.KeyA == key ? segment.KeyB : segment.KeyA;
          if (next != key && !reached.ContainsKey(next)) heap.Push(meters + _lengths[index], next);
        }
      }
      return reached;
    }

    private sealed class Placed {
      public MilepostSign Sign;
      public int Segment;
      public double Along;
    }

    /// <summary>
    /// Side 0 is behind the spot (toward KeyA of its segment), 1 ahead; Meters is the track
    /// distance from the spot.
    /// </summary>
    private sealed class Found {
      public Placed Placed;
      public int Side;
      public double Meters;
    }

    /// <summary>
    /// A binary min-heap on parallel lists ordered by meters; the children of index i sit at 2i + 1
    /// and 2i + 2.
    /// </summary>
    private sealed class MinHeap {
      private readonly List<double> _meters = new List<double>();
      private readonly List<long> _keys = new List<long>();

      public int Count {
        get { return _meters.Count; }
      }

      /// <summary>
      /// Appends at the end and swaps upward while the parent is larger.
      /// </summary>
      public void Push(double meters, long key) {
        _meters.Add(meters);
        _keys.Add(key);
        var index = _meters.Count - 1;
        while (index > 0) {
          var parent = (index - 1) / 2;
          if (_meters[parent] <= _meters[index]) break;
          Swap(index, parent);
          index = parent;
        }
      }

      /// <summary>
      /// Needs Count &gt; 0; moves the last entry to the root and swaps it down past its smaller
      /// child.
      /// </summary>
      public void Pop(out double meters, out long key) {
        meters = _meters[0];
        key = _keys[0];
        var last = _meters.Count - 1;
        _meters[0] = _meters[last];
        _keys[0] = _keys[last];
        _meters.RemoveAt(last);
        _keys.RemoveAt(last);
        var index = 0;
        while (true) {
          var left = index * 2 + 1;
          if (left >= _meters.Count) break;
          var smaller = left + 1 < _meters.Count && _meters[left + 1] < _meters[left] ? left + 1 : left;
          if (_meters[index] <= _meters[smaller]) break;
          Swap(index, smaller);
          index = smaller;
        }
      }

      private void Swap(int first, int second) {
        var meters = _meters[first];
        _meters[first] = _meters[second];
        _meters[second] = meters;
        var key = _keys[first];
        _keys[first] = _keys[second];
        _keys[second] = key;
      }
    }
  }

}
