using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ZalveRix.Core.PlumbingIso
{
    /// <summary>
    /// The drawing's own keynote list — what each numbered tag on the pipes means, laid out
    /// on the schematic sheet as a heading followed by the numbered items. Numbers repeat
    /// across drawings, so a number has to be read here rather than taken from a built-in
    /// glossary.
    /// </summary>
    public sealed class KeynoteList
    {
        /// <summary>
        /// One item of the list: its number ("2", "2A"), optionally parenthesised or followed
        /// by "." or ")", then the item's text when the line carries any.
        /// </summary>
        private static readonly Regex Item = new Regex(
            @"^\s*\(?(?<n>[0-9]{1,2}[A-Z]?)\s*(?:[.)]\)?|\))?(?:\s+(?<t>.*))?$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>Nothing read.</summary>
        public static KeynoteList None { get; } = new KeynoteList(
            new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase),
            new HashSet<string>(System.StringComparer.OrdinalIgnoreCase));

        private readonly Dictionary<string, string> _notes;
        private readonly HashSet<string> _conflicting;

        private KeynoteList(Dictionary<string, string> notes, HashSet<string> conflicting)
        {
            _notes = notes;
            _conflicting = conflicting;
        }

        /// <summary>
        /// Number to meaning, in the drawing's own words, with runs of whitespace collapsed.
        /// </summary>
        public IReadOnlyDictionary<string, string> Notes => _notes;

        /// <summary>
        /// Numbers the same drawing gives DIFFERENT meanings. They are worth reporting; they
        /// are not safely readable.
        /// </summary>
        public IReadOnlyCollection<string> Conflicting => _conflicting;

        /// <summary>True when there was anything to read.</summary>
        public bool Found => _notes.Count > 0 || _conflicting.Count > 0;

        /// <summary>
        /// What a keynote number MEANS, or null when it is unknown or has conflicting meanings.
        /// </summary>
        public string NoteOf(string number) =>
            _conflicting.Contains(Keynotes.CleanNumber(number)) ? null
            : _notes.TryGetValue(Keynotes.CleanNumber(number), out var n) ? n : null;

        /// <summary>Builds the list from already-read pairs.</summary>
        public static KeynoteList Of(IEnumerable<KeyValuePair<string, string>> pairs)
        {
            var notes = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            var conflict = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var p in pairs)
                Add(notes, conflict, p.Key, p.Value);
            return new KeynoteList(notes, conflict);
        }

        /// <summary>
        /// A number repeated with the same meaning (ignoring case, spacing and punctuation) is
        /// not in conflict; the first wording is kept. Only a number the drawing gives two
        /// DIFFERENT meanings becomes conflicting.
        /// </summary>
        private static void Add(Dictionary<string, string> notes, HashSet<string> conflicting, string number, string note)
        {
            number = Keynotes.CleanNumber(number);
            note = Regex.Replace(note ?? string.Empty, @"\s+", " ").Trim();
            // A number whose note is still empty after the continuation lines is dropped here
            // rather than stored.
            if (number.Length == 0 || note.Length == 0)
                return;
            if (notes.TryGetValue(number, out var existing))
            {
                // Only letters and digits are compared, so "Gate-valve." and "GATE VALVE" agree.
                if (!string.Equals(Simple(existing), Simple(note), System.StringComparison.OrdinalIgnoreCase))
                    conflicting.Add(number);
                return;
            }
            notes[number] = note;
        }

        private static string Simple(string s) => Regex.Replace(s, @"[^A-Za-z0-9]+", string.Empty);

        public static KeynoteList Read(IEnumerable<SheetText> texts)
        {
            var notes = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            var conflicting = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            var all = (texts ?? Enumerable.Empty<SheetText>()).Where(t => t.Text.Trim().Length > 0).ToList();
            var used = new System.Collections.Generic.HashSet<SheetText>();

            foreach (var heading in all)
            {
                var lines = Lines(heading.Text);
                if (lines.Count == 0 || !Keynotes.IsHeading(lines[0]))
                    continue;
                // The heading is marked used so that no other list's column reads it as an item.
                used.Add(heading);

                var items = new List<(string Number, string Note)>();
                if (lines.Count > 1)
                    Parse(lines.Skip(1), items);

                // Another notes or legend heading level with this one and to its right bounds
                // the column; without one the column runs sixty heading heights wide.
                double lh = heading.Height;
                var right = all
                    .Where(o => o != heading && o.Space == heading.Space
                        && o.At.X > heading.At.X + lh
                        && System.Math.Abs(o.At.Y - heading.At.Y) <= lh * 2
                        && Lines(o.Text).Take(1).Any(l => Regex.IsMatch(l, @"\bNOTES?\b|\bLEGEND\b", RegexOptions.IgnoreCase)))
                    .Select(o => o.At.X)
                    .DefaultIfEmpty(heading.At.X + lh * 60)
                    .Min();

                // Texts already taken by an earlier list are skipped. The column starts just under
                // the heading, reaches 150 heading heights down and 4 to the left. It is ordered
                // top to bottom, then left to right, which is the order the rows are built in.
                var column = all.Where(t => !used.Contains(t) && t.Space == heading.Space
                        && t.At.Y < heading.At.Y - lh * 0.3
                        && t.At.Y >= heading.At.Y - lh * 150
                        && t.At.X >= heading.At.X - lh * 4
                        && t.At.X < System.Math.Min(right, heading.At.X + lh * 60))
                    .OrderByDescending(t => t.At.Y).ThenBy(t => t.At.X).ToList();

                var rows = new List<List<SheetText>>();
                foreach (var t in column)
                {
                    var row = rows.LastOrDefault();
                    // Each text is compared with the row's first text, not its latest one, so a
                    // row cannot drift downwards one slightly lower text at a time.
                    if (row != null && System.Math.Abs(row[0].At.Y - t.At.Y) <= System.Math.Max(row[0].Height, t.Height) * 0.6)
                        row.Add(t);
                    else
                        rows.Add(new List<SheetText> { t });
                }

                // A row too far below the one before it ends the list; the allowed gap grows
                // with the number of lines the row's first text wraps onto.
                double prevY = heading.At.Y, prevH = lh;
                var cells = new List<string>();
                foreach (var sr in rows)
                {
                    double h = sr.Max(x => x.Height);
                    // For example, with heights of 2.5 and a one-line first text, a gap of up to
                    // 11.25 is allowed. If that text wraps onto three lines, the limit is 11.25 +
                    // 2 × 2.5 × 1.7 = 19.75.
                    if (prevY - sr[0].At.Y > System.Math.Max(h, prevH) * 4.5 + (Lines(sr[0].Text).Count - 1) * h * 1.7)
                        break;
                    // Another keynotes heading starts a list of its own.
                    if (sr.Count > 0 && Lines(sr[0].Text).Count > 0 && Keynotes.IsHeading(Lines(sr[0].Text)[0]))
                        break;
                    // Texts of the row are taken left to right until one lies too far past the
                    // end of the previous one.
                    var cell = new List<SheetText>();
                    foreach (var c in sr.OrderBy(t => t.At.X))
                    {
                        var last = cell.LastOrDefault();
                        // A text's end is estimated as its longest line's length × height × 0.7.
                        // For example, ten characters at height 2 starting at X = 0 end near 14. A
                        // text at X = 27 is then 13 past it, over the 12 allowed, so the row stops
                        // there.
                        if (last != null && c.At.X - (last.At.X + Lines(last.Text).Select(l => l.Length).DefaultIfEmpty(0).Max() * last.Height * 0.7) > System.Math.Max(last.Height, c.Height) * 6)
                            break;
                        cell.Add(c);
                    }
                    // A single multi-line text is split into its lines, so an unnumbered line
                    // continues the item above it.
                    if (cell.Count == 1 && Lines(cell[0].Text).Count > 1)
                        cells.AddRange(Lines(cell[0].Text));
                    else
                        cells.Add(string.Join(" ", cell.Select(c => string.Join(" ", Lines(c.Text)))));
                    foreach (var c in cell) used.Add(c);
                    // The next gap is measured from this row's first text and scaled by this row's
                    // tallest height.
                    prevY = sr[0].At.Y;
                    prevH = h;
                }
                // The cells share the items list with the heading's own lines, so an unnumbered
                // first cell continues the last item written inside the heading text.
                Parse(cells, items);

                // The first reading of a number wins; a different later one marks it conflicting.
                foreach (var (n, t) in items)
                    Add(notes, conflicting, n, t);
            }
            return new KeynoteList(notes, conflicting);
        }

        /// <summary>
        /// Items run one after another, so a line that is not itself numbered continues the
        /// note above it rather than becoming a keynote of its own.
        /// </summary>
        private static void Parse(IEnumerable<string> lines, List<(string Number, string Note)> items)
        {
            foreach (var raw in lines)
            {
                var line = raw.Trim();
                if (line.Length == 0)
                    continue;
                var m = Item.Match(line);
                // Only a bare number or a number followed by text with a letter starts an item. A
                // line like "12 150" carries no letter, so it continues the note above instead of
                // becoming keynote 12.
                if (m.Success && (!m.Groups["t"].Success || Regex.IsMatch(m.Groups["t"].Value, "[A-Za-z]")))
                {
                    // A bare number keeps an empty note, so the following unnumbered line becomes
                    // its text. For example, "5" then "GATE VALVE" gives 5 = "GATE VALVE".
                    items.Add((m.Groups["n"].Value, m.Groups["t"].Success ? m.Groups["t"].Value : string.Empty));
                    continue;
                }
                // Unnumbered lines met before any item have nothing to continue and are dropped.
                if (items.Count > 0)
                {
                    var last = items[items.Count - 1];
                    items[items.Count - 1] = (last.Number, (last.Note + " " + line).Trim());
                }
            }
        }

        private static List<string> Lines(string text) =>
            (text ?? string.Empty).Split('\n')
                .Select(l => Regex.Replace(l, @"\s+", " ").Trim())
                .Where(l => l.Length > 0)
                .ToList();
    }
}
