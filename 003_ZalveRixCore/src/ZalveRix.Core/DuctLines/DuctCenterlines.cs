using System.Collections.Generic;
using ZalveRix.Core.Align;

namespace ZalveRix.Core.DuctLines {
  // Centerlines as the plan draws them, turned into the straight runs the builder reads.
  public static class DuctCenterlines {
    // A polyline piece from a to b with its bulge (tan of a quarter of its angle, positive
    // counterclockwise): straight, it is a to b; curved, it becomes the corner where the
    // tangents at its two ends meet, so a drawn elbow reads as two runs that turn there.
    public static List<Vec> BulgeToCorner(Vec a, Vec b, double bulge) {
      if (System.Math.Abs(bulge) < 1e-9 || System.Math.Abs(bulge) >= 1.0) return new List<Vec> { a, b };
      Vec d = b - a;
      double k = bulge / (1.0 - bulge * bulge);
      return new List<Vec> { a, (a + b) * 0.5 + new Vec(d.Y * k, -d.X * k), b };
    }
  }
}
