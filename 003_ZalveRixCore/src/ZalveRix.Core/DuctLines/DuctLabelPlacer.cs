using System;
using System.Collections.Generic;
using System.Linq;
using ZalveRix.Core.Align;

namespace ZalveRix.Core.DuctLines
{
    /// <summary>Puts each drawn duct's size label on it: inside where the text fits across the duct,
    /// else beside it with a leader. The plumbing counterpart is IsoLayout's LabelPlacer.</summary>
    public static class DuctLabelPlacer
    {
        /// <summary>The straight stretch of one drawn duct that a label may sit on.</summary>
        public sealed class Piece
        {
            public Piece(DuctSize size, Vec a, Vec dir, double len, double w, double from, double to)
            { Size = size; A = a; Dir = dir; Len = len; W = w; From = from; To = to; }
            public DuctSize Size { get; }
            public Vec A { get; }
            public Vec Dir { get; }
            public double Len { get; }
            public double W { get; }
            public double From { get; }
            public double To { get; }
        }

        /// <summary>Moves the engineer's size texts onto their drawn ducts, labels the sizes typed for
        /// unsized runs and the round necks drawn to diffusers. A second text on a duct already labelled
        /// is dropped.</summary>
        public static void Place(DuctInput input, DuctPlan plan, DuctResult r, Dictionary<DuctEdge, Piece> pieces,
            List<(Vec, Vec)> sources, Action<string, Vec> problem, List<(DuctEdge E, Piece P)> necks)
        {
            var upf = input.UnitsPerFoot > 0 ? input.UnitsPerFoot : 12;
            var h = DuctLabels.Height(input.PlotScale, upf);
            r.LabelHeight = h;
            var lines = r.Lines.Select(l => (l.A, l.B)).Concat(sources).ToList();
            foreach (var p in r.Polylines.Where(p => !p.Ribs))
                for (int i = 0; i + 1 < p.Points.Count; i++) lines.Add((p.Points[i], p.Points[i + 1]));
            var labelled = new HashSet<DuctEdge>();
            foreach (var kv in plan.LabelEdges.OrderBy(k => k.Key))
            {
                if (!pieces.TryGetValue(kv.Value, out var piece) || !DuctLabels.CanMove(input, r, kv.Key)) continue;
                if (!labelled.Add(kv.Value)) { r.DroppedTexts.Add(kv.Key); continue; }
                r.Labels.Add(Label(kv.Key, -1, plan.Form.Write(plan.Sizes[kv.Value]), piece, h, kv.Value.Layer, null, false, lines));
            }
            foreach (var run in plan.UnsizedRuns)
            {
                if (!input.TypedSizes.TryGetValue(run.Index, out var typed) || typed == null) continue;
                var edge = run.Edges.Where(pieces.ContainsKey).OrderByDescending(e => e.Length).FirstOrDefault();
                if (edge == null || labelled.Contains(edge)) continue;
                labelled.Add(edge);
                r.Labels.Add(Label(-1, run.Index, plan.Form.Write(typed), pieces[edge], h, edge.Layer, typed, false, lines));
            }
            foreach (var (e, p) in necks)
                r.Labels.Add(Label(-1, -1, plan.Form.Write(p.Size), p, h, e.Layer, p.Size, true, lines));
            foreach (var l in r.Labels.Where(l => !l.Clear))
                problem("The " + l.Text + " size label crosses a line: move it by hand", l.At);
        }

        private static DuctLabel Label(int text, int run, string words, Piece p, double h, string layer, DuctSize size, bool neck,
            List<(Vec, Vec)> lines)
        {
            var angle = DuctLabels.Readable(p.Dir);
            var length = DuctLabels.Length(words, h);
            var mid = p.A + p.Dir * ((p.From + p.To) / 2);
            var inside = DuctLabels.FitsInside(p.W, h) && length <= p.To - p.From;
            var side = mid + p.Dir.Perp * (p.W / 2);
            var at = inside ? mid : side + p.Dir.Perp * (h * 1.5);
            var clear = !Crossed(new DuctPlanText(at, words, angle, h * 0.9, length * 0.9), h, lines);
            return new DuctLabel(text, words, at, angle, h, length, inside, inside ? mid : side, inside ? mid : side + p.Dir.Perp * h,
                clear, run, layer, size, false, neck);
        }

        /// <summary>Whether any of the lines runs through the text's box.</summary>
        public static bool Crossed(DuctPlanText text, double labelHeight, List<(Vec, Vec)> lines)
        {
            double hh = (double.IsNaN(text.Height) ? labelHeight : text.Height) / 2;
            double hw = (double.IsNaN(text.Width) ? DuctLabels.Length(text.Text, hh * 2) : text.Width) / 2;
            double angle = double.IsNaN(text.Angle) ? 0 : text.Angle;
            var u = new Vec(Math.Cos(angle), Math.Sin(angle));
            Vec Local(Vec p) => new Vec((p - text.At).Dot(u), (p - text.At).Dot(u.Perp));
            return lines.Any(l => Hits(Local(l.Item1), Local(l.Item2), hw, hh));
        }

        // Liang-Barsky: whether the segment p-q meets the box of half sizes hw, hh about the origin.
        private static bool Hits(Vec p, Vec q, double hw, double hh)
        {
            double t0 = 0, t1 = 1, dx = q.X - p.X, dy = q.Y - p.Y;
            foreach (var (d, e) in new[] { (-dx, p.X + hw), (dx, hw - p.X), (-dy, p.Y + hh), (dy, hh - p.Y) })
            {
                if (Math.Abs(d) < 1e-12) { if (e < 0) return false; continue; }
                if (d < 0) t0 = Math.Max(t0, e / d); else t1 = Math.Min(t1, e / d);
                if (t0 > t1) return false;
            }
            return true;
        }
    }
}
