using System;
using System.Linq;
using ZalveRix.Core.Align;

namespace ZalveRix.Core.DuctLines {
  // A corridor as a grid of cells, for telling whether a point is near it.
  public sealed class DuctCorridor {
    readonly bool[] _in;
    readonly int _nx, _ny;
    readonly Vec _origin;
    readonly double _cell;

    /// <summary>
    /// The grid is row-major, with cell (x, y) at y * nx + x. Area is the count of inside cells
    /// times cell squared.
    /// </summary>
    internal DuctCorridor(string name, bool[] inside, int nx, int ny, Vec origin, double cell,
      double wallAir) {
      Name = name;
      _in = inside;
      _nx = nx;
      _ny = ny;
      _origin = origin;
      _cell = cell;
      WallAir = wallAir;
      Area = inside.Count(x => x) * cell * cell;
    }

    public string Name { get; }
    public double Area { get; }
    // Added to every reach asked of Near.
    public double WallAir { get; }

    // True when a cell of this corridor has its centre within WallAir plus `reach` of p.
    public bool Near(Vec p, double reach) {
      // Only cells in the square around p are visited, clamped to the grid. The distance is
      // measured to a cell's centre, so touching a cell's edge is not enough.
      double r = WallAir + reach;
      int x0 = (int)Math.Floor((p.X - r - _origin.X) / _cell);
      int x1 = (int)Math.Floor((p.X + r - _origin.X) / _cell);
      int y0 = (int)Math.Floor((p.Y - r - _origin.Y) / _cell);
      int y1 = (int)Math.Floor((p.Y + r - _origin.Y) / _cell);
      for (int y = Math.Max(0, y0); y <= Math.Min(_ny - 1, y1); y++)
        for (int x = Math.Max(0, x0); x <= Math.Min(_nx - 1, x1); x++) {
          if (!_in[y * _nx + x]) continue;
          var c = new Vec(_origin.X + (x + 0.5) * _cell, _origin.Y + (y + 0.5) * _cell);
          if ((c - p).Length <= r) return true;
        }
      return false;
    }
  }
}
