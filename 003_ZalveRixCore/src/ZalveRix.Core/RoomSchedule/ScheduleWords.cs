using System;
using System.Collections.Generic;
using System.Linq;
using ZalveRix.Core.Align;
using ZalveRix.Core.PlumbingIso;
using ZalveRix.Core.RoomExposure;

namespace ZalveRix.Core.RoomSchedule
{
    /// <summary>One piece of text in the table, with where and how it is placed.</summary>
    public sealed class TableText
    {
        public string Text { get; set; } = string.Empty;
        public Vec At { get; set; }
        public CellAlign Align { get; set; }
        public double Height { get; set; }
        public bool Bold { get; set; }
    }

    /// <summary>
    /// The table as measured lines and text, independent of the drawing API.
    ///
    /// Widths come out of the text, never out of a per-state constant.
    /// </summary>
    public sealed class TableLayout
    {
        /// <summary>
        /// These are segments in drawing units, with the origin at the table's upper left corner.
        /// </summary>
        public List<(Vec A, Vec B)> Lines { get; } = new List<(Vec, Vec)>();
        public List<TableText> Texts { get; } = new List<TableText>();

        public double Width => ColumnWidths.Sum();
        public List<double> ColumnWidths { get; } = new List<double>();
        public double Height { get; set; }

        /// <summary>
        /// This is a fraction of the text height, applied on each side of every column.
        /// </summary>
        private const double Pad = 0.8;

        /// <summary>
        /// Lay the table out at text height h. The title is 1.25 times that.
        /// The table's upper left corner is at the origin and it runs down
        /// into negative y.
        /// </summary>
        public static TableLayout Build(
            IReadOnlyList<ScheduleRow> rows, bool metric, double h)
        {
            // A zero or negative height would give zero or negative widths and bands.
            if (h <= 0) throw new ArgumentOutOfRangeException(nameof(h));
            var t = new TableLayout();
            var headers = ScheduleTable.Headers(metric);
            double pad = Pad * h;

            // Every column is its widest text plus a pad on each side.
            var colW = headers.Select(c => TextWidth(c, h, true)).ToArray();
            // Only room rows widen the first three columns, because a total's label spans all
            // three and is handled below.
            foreach (var r in rows.Where(r => r.Kind == ScheduleRowKind.Room))
            {
                colW[0] = Math.Max(colW[0], TextWidth(r.Level, h));
                colW[1] = Math.Max(colW[1], TextWidth(r.Number, h));
                colW[2] = Math.Max(colW[2], TextWidth(r.Name, h));
            }
            // Totals print bold, so they are measured bold.
            foreach (var r in rows) colW[3] = Math.Max(colW[3], TextWidth(r.AreaText, h, r.Kind != ScheduleRowKind.Room));
            for (int i = 0; i < 4; i++) t.ColumnWidths.Add(colW[i] + 2 * pad);

            // A TOTAL label spans the first three columns; the NAME column takes
            // whatever more it needs.
            foreach (var r in rows.Where(r => r.Kind != ScheduleRowKind.Room))
            {
                // This is the label's padded width minus the three columns it spans. Any shortfall
                // goes to NAME alone.
                double need = TextWidth(r.TotalLabel, h, true) + 2 * pad - (t.ColumnWidths[0] + t.ColumnWidths[1] + t.ColumnWidths[2]);
                if (need > 0) t.ColumnWidths[2] += need;
            }

            double titleH = 1.25 * h;
            double titleW = TextWidth(ScheduleTable.Title, titleH, true) + 2 * pad;
            // The title spans the whole width, so a wider title also widens NAME.
            if (titleW > t.Width) t.ColumnWidths[2] += titleW - t.Width;

            // Each row is twice the text height, and the title band is twice the title height. At
            // h = 1 these are 2 and 2.5.
            double w = t.Width, band = 2 * h, titleBand = 2 * titleH;
            var x = new double[5];
            // x[0] is 0 and x[4] is the full width. These are the column edges.
            for (int i = 0; i < 4; i++) x[i + 1] = x[i] + t.ColumnWidths[i];

            double y = 0;
            t.Lines.Add((new Vec(0, y), new Vec(w, y)));
            t.Texts.Add(new TableText { Text = ScheduleTable.Title, At = new Vec(w / 2, y - titleBand / 2), Align = CellAlign.Center, Height = titleH, Bold = true });
            y -= titleBand;

            // The rule under the title, above the column headings.
            double titleRuleEnd = y;
            t.Lines.Add((new Vec(0, y), new Vec(w, y)));
            for (int c = 0; c < 4; c++)
                t.Texts.Add(new TableText { Text = headers[c], At = new Vec((x[c] + x[c + 1]) / 2, y - band / 2), Align = CellAlign.Center, Height = h, Bold = true });
            y -= band;

            // The first stretch is the heading row, from under the title to below the headings.
            var sep = new List<(double Top, double Bot, bool Total)> { (titleRuleEnd, y, false) };
            foreach (var r in rows)
            {
                t.Lines.Add((new Vec(0, y), new Vec(w, y)));
                double cy = y - band / 2;
                if (r.Kind == ScheduleRowKind.Room)
                {
                    Cell(t, r.Level, x[0] + pad, cy, CellAlign.Left, h, false);
                    Cell(t, r.Number, x[1] + pad, cy, CellAlign.Left, h, false);
                    Cell(t, r.Name, x[2] + pad, cy, CellAlign.Left, h, false);
                    // A room with no area is centred, so its text stands apart from the
                    // right-aligned numbers.
                    if (r.AreaShown == null) Cell(t, r.AreaText, (x[3] + x[4]) / 2, cy, CellAlign.Center, h, false);
                    else Cell(t, r.AreaText, x[4] - pad, cy, CellAlign.Right, h, false);
                    sep.Add((y, y - band, false));
                }
                else
                {
                    Cell(t, r.TotalLabel, x[0] + pad, cy, CellAlign.Left, h, true);
                    Cell(t, r.AreaText, x[4] - pad, cy, CellAlign.Right, h, true);
                    sep.Add((y, y - band, true));
                }
                y -= band;
            }
            t.Lines.Add((new Vec(0, y), new Vec(w, y)));
            // y has run down into negative values, so the height is its negation.
            t.Height = -y;

            // The two outer rules run the table's full height; the rule left of
            // the area column runs from under the title to the bottom.
            t.Lines.Add((new Vec(0, 0), new Vec(0, y)));
            t.Lines.Add((new Vec(w, 0), new Vec(w, y)));
            t.Lines.Add((new Vec(x[3], titleRuleEnd), new Vec(x[3], y)));

            // The other two inner separators run down each unbroken stretch of
            // heading and room rows and stop at a total, whose label spans them.
            for (int c = 1; c <= 2; c++)
            {
                // While segTop is null, no stretch is open.
                double? segTop = null;
                double segBot = 0;
                foreach (var s in sep)
                {
                    if (s.Total)
                    {
                        // A total ends the open stretch at the bottom of the last room row above
                        // it.
                        if (segTop.HasValue) t.Lines.Add((new Vec(x[c], segTop.Value), new Vec(x[c], segBot)));
                        segTop = null;
                    }
                    else
                    {
                        if (!segTop.HasValue) segTop = s.Top;
                        segBot = s.Bot;
                    }
                }
                // This closes a stretch left open when the rows end without a total.
                if (segTop.HasValue) t.Lines.Add((new Vec(x[c], segTop.Value), new Vec(x[c], segBot)));
            }
            return t;
        }

        /// <summary>
        /// The width of a run of text at height h, from its characters' advances.
        /// Bold text runs 6% wider.
        /// </summary>
        public static double TextWidth(string text, double h, bool bold = false)
        {
            double w = 0;
            string s = text ?? string.Empty;
            for (int i = 0; i < s.Length; i++)
                w += Advance(s[i]);
            // Advances are summed in thousandths of the em. "ROOM" sums to 3,111, which is about
            // 4.345 times h.
            return w / 1000.0 / 0.716 * h * (bold ? 1.06 : 1);
        }

        // Arial advance widths, in thousandths of the em.
        private static double Advance(char c)
        {
            // Every digit has one width, so numbers with the same count of digits line up.
            if (c >= '0' && c <= '9') return 556;    // digits are tabular
            switch (c)
            {
                case ' ': case '!': case ',': case '.': case '/': case ':': case ';': case 'I': case 'f': case 't': return 278;
                case 'i': case 'j': case 'l': return 222;
                case '\'': case '|': return 191;
                case '(': case ')': case '-': case 'r': return 333;
                case 'J': case 'c': case 'k': case 's': case 'v': case 'x': case 'y': case 'z': return 500;
                case 'L': return 556;
                case 'F': case 'T': case 'Z': return 611;
                case 'C': case 'D': case 'H': case 'N': case 'R': case 'U': case 'w': return 722;
                case 'G': case 'O': case 'Q': return 778;
                case 'M': case 'm': return 833;
                case 'W': return 944;
                case '#': case '&': return 667;
                default:
                    // Any other capital is 667. Everything else, including characters outside
                    // ASCII, is 556.
                    return c >= 'A' && c <= 'Z' ? 667 : 556;
            }
        }

        private static void Cell(TableLayout t, string text, double x, double y, CellAlign align, double h, bool bold)
        {
            // A blank cell adds no text object.
            if (string.IsNullOrEmpty(text)) return;
            t.Texts.Add(new TableText { Text = text, At = new Vec(x, y), Align = align, Height = h, Bold = bold });
        }
    }
}
