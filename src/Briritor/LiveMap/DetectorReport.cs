namespace Briritor.LiveMap {
  using System.Collections.Generic;

  ////
  ////  A DEFECT DETECTOR'S OWN POINT: where it stands, what it is called, and the game's milepost it reads.
  ///
  internal sealed class DetectorPoint {
    /// <summary>
    /// Replaced by the milepost name where the signs give a mile.
    /// </summary>
    public string Name;
    public double X;
    public double Z;

    ////  The game's mile reading here, where the mileposts give one.
    public double? Milepost;

    ////  Which of the mile's tracks - 0 where one track is the only one at that mile.
    public int Track;

    ////  Which way the track runs here, in degrees.
    public double? Heading;

    ////  The milepost prefix as the game wrote it.
    public string Prefix = "";

  }

  ////
  ////  One defect in a report: what kind, on which axle and side, and on which car.
  ///
  internal sealed class DetectorDefect {
    public DefectKind Kind;
    public int Axle;
    public int Side;
    public string Car;
  }

  ////
  ////  What a run says: the detector, how many cars and axles it saw, the speed, the length, and its defects.
  ///
  internal sealed class DetectorReport {
    public DetectorPoint Detector;
    public int Cars;
    public int Axles;
    public int Mph;
    public int Feet;
    /// <summary>
    /// Filled in place; the list itself is never replaced.
    /// </summary>
    public readonly List<DetectorDefect> Defects = new List<DetectorDefect>();
  }

}
