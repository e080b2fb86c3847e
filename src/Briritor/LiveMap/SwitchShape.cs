using System;
using System.Collections.Generic;

namespace Briritor.LiveMap
{
    // The shape of a switch's two legs near its points, as Snapshot samples them: each leg a list
    // of x, z pairs, one every Step metres out from the points. The legs run side by side until
    // they part; the map draws them that far, so it can show which way the switch is set.
    internal static class SwitchShape
    {
        // The distance between samples, as SampleLegs walks them.
        internal const double Step = 2;

        // Two legs this far apart (8 ft 4 in, centre to centre) have parted.
        internal const double Parted = 2.56032;

        internal static double Separation(float ax, float az, float bx, float bz)
        {
            double dx = ax - bx, dz = az - bz;
            return Math.Sqrt(dx * dx + dz * dz);
        }

        // How far out from the points the legs part: the first sample pair that stands Parted
        // apart, or the last pair sampled when they never do. A leg whose run ends sooner (at a
        // junction or the end of track) bounds it, since the track beyond is another one.
        internal static double BreakDistance(List<double> normal, List<double> reverse, double runNormal, double runReverse)
        {
            int pairs = Math.Min(normal.Count, reverse.Count) / 2;
            double at = pairs * Step;
            for (int i = 0; i < pairs; i++)
            {
                if (Separation((float)normal[i * 2], (float)normal[i * 2 + 1], (float)reverse[i * 2], (float)reverse[i * 2 + 1]) >= Parted)
                {
                    at = (i + 1) * Step;
                    break;
                }
            }
            return Math.Max(0, Math.Min(at, Math.Min(runNormal, runReverse)));
        }

        // One leg as a JSON array of the points up to the pivot, each as its offset from the
        // switch's point in whole 1/scale metres: [dx, dz, dx, dz, ...].
        internal static void WriteLeg(JsonOut j, float x0, float z0, List<double> leg, double pivot, int scale)
        {
            j.Arr();
            // The small allowance keeps a pivot that lands on a sample from losing it to rounding.
            for (int i = 0; i + 1 < leg.Count && (i / 2 + 1) * Step <= pivot + 1e-6; i += 2)
                j.Val((int)Math.Round((leg[i] - x0) * scale)).Val((int)Math.Round((leg[i + 1] - z0) * scale));
            j.EndArr();
        }
    }
}
