using System;
using System.Collections.Generic;
using System.Linq;
using ZalveRix.Core.Align;
using ZalveRix.Core.RoomExposure;

namespace ZalveRix.Core.PlumbingIso
{
    /// <summary>
    /// How a block read from a plan is sorted for the isometric, kept separate
    /// from the drawing so every decision here is a number, not a screenshot.
    /// </summary>
    public static class IsoReading
    {
        /// <summary>
        /// The size, in feet, under which a block with no other role is read
        /// as a symbol. It is matched on size, never on block name, so a plan
        /// off any firm's library reads the same.
        /// </summary>
        public const double SymbolSizeFt = 2.0;

        /// <summary>
        /// What a block is for, from where its name and size put it. Decides
        /// whether it becomes a fixture, a keynote mark or nothing at all.
        /// </summary>
        public static BlockRole RoleOf(string blockName, string layer, string label, double width, double height, double unitsPerFoot, bool isXref)
        {
            // The tests run in priority order, so a block matching several takes the first role. A
            // cleanout block named like a keynote is still a Cleanout.
            if (isXref) return BlockRole.Contents;
            if (PipeLayers.IsCleanout(blockName, label)) return BlockRole.Cleanout;
            if (Keynotes.IsKeynoteBlockName(blockName)) return BlockRole.Keynote;
            if (Keynotes.IsCalloutBlockName(blockName)) return BlockRole.Callout;
            if (FixtureTags.IsTagBlockName(blockName)) return BlockRole.Tag;
            if (PlumbingParts.LooksLikePart(blockName, layer, label)) return BlockRole.Part;
            if (PipeLayers.LooksLikeFixture(blockName, layer)) return BlockRole.Fixture;

            // A unit scale of zero or less falls back to 12. At 12 units a foot the limit is 24,
            // so an 18 by 30 block is Contents, not Symbol.
            double limit = SymbolSizeFt * (unitsPerFoot > 0 ? unitsPerFoot : 12.0);
            // A negative width or height is read as Contents.
            return width >= 0 && height >= 0 && width < limit && height < limit
                ? BlockRole.Symbol
                : BlockRole.Contents;
        }
    }

    /// <summary>A chip and the line beside it. Warn is which colour it is.</summary>
    public sealed class IsoReportLine
    {
        internal IsoReportLine(string chip, string text, bool warn, Vec? at = null, int? count = null, IReadOnlyList<string>? items = null)
        {
            // A null Items becomes an empty array, so readers never check for null.
            Chip = chip; Text = text; Warn = warn; At = at; Count = count; Items = items ?? Array.Empty<string>();
        }
        public string Chip { get; }
        public string Text { get; }
        public bool Warn { get; }
        public Vec? At { get; }
        /// <summary>How many things this line is about, for a line whose chip is the plural of them.</summary>
        public int? Count { get; }
        /// <summary>
        /// Whole things, one to a row, under the line, for a line that is a list of things a
        /// checker will go looking for: the cleanout number, the pipe a size is missing from.
        /// Empty for a line whose text already says what it is.
        /// </summary>
        public IReadOnlyList<string> Items { get; }
    }

    /// <summary>
    /// What the palette prints, worked out beside the drawing so it can be
    /// tested without one.
    ///
    /// A CHIP is the plural of a THING. More than one thing is counted, and
    /// the whole things are listed under it.
    /// </summary>
    public static class IsoReport
    {
        public static List<IsoReportLine> Build(IsoDiagram d, DiagramKind kind)
        {
            // The lines come out in a fixed order, and the "On layer" line is always last.
            if (d == null) throw new ArgumentNullException(nameof(d));
            bool water = kind == DiagramKind.DomesticWater;
            var lines = new List<IsoReportLine>();

            lines.Add(new IsoReportLine("Labeled", IsoText.LabeledLine(d.LabeledCount, d.FixtureCount), false));

            // The two reasons a connection came out with no size, kept apart because
            // they are checked differently: an empty tag is a size that was left
            // blank, a fixture with no tag has none drawn.
            var emptyTags = new List<Unlabeled>();
            foreach (var u in d.Unlabeled) if (u.Tagged) emptyTags.Add(u);
            var noTag = new List<string>();
            foreach (var u in d.Unlabeled) if (!u.Tagged) noTag.Add(u.Description);

            foreach (var u in emptyTags)
                lines.Add(Line("No size found", u.Description + " (empty size tag in the diagram)", warn: true, at: u.DiagramAt));
            // Each empty tag gets its own line with its place, then one summary line lists them
            // all.
            if (emptyTags.Count > 0)
                lines.Add(Line("Fill in sizes", IsoText.EmptyTagsLine(emptyTags.Count), warn: true,
                    items: emptyTags.Select(u => u.Description).ToList()));

            if (noTag.Count > 0)
                lines.Add(Line("Fixture connections with no size (no tag drawn)", Count(noTag.Count, "pipe") + ": " + string.Join("; ", noTag),
                    warn: true, items: noTag));

            if (d.Untagged.Count > 0)
            {
                var names = d.Untagged.Select(u => u.Description).ToList();
                lines.Add(Line("No tag found", IsoText.NoTagLine(names), warn: true, at: d.Untagged[0].DiagramAt, items: names));
            }

            if (d.GuessedTags.Count > 0)
            {
                var names = d.GuessedTags.Select(u => u.Description).ToList();
                lines.Add(Line("Tag guessed, check", IsoText.GuessedTagLine(names), warn: true, at: d.GuessedTags[0].DiagramAt, items: names));
            }

            if (d.Relabels.Count > 0)
            {
                // The tags of mixing valves that have one, once each, in ordinal order.
                var committed = d.Parts
                    .Where(p => p.Part == RiserPart.MixingValve && p.Tag.Length > 0)
                    .Select(p => p.Tag).Distinct(StringComparer.Ordinal).OrderBy(t => t, StringComparer.Ordinal).ToList();
                foreach (var (was, now) in d.Relabels)
                    lines.Add(Line("Relabeled", IsoText.RelabelLine(was, now, committed), warn: true));
            }

            if (d.KeynotesRead > 0)
                lines.Add(Line("Keynotes", IsoText.KeynotesReadLine(d.KeynotesRead), warn: false));
            foreach (string u in d.UnreadKeynotes)
                lines.Add(Line("Keynotes not read", u, warn: true));

            // Valves and pieces of equipment are not pipes and do not count as
            // pipe sizes read, so they are counted into their own line and each
            // name says what it is rather than quoting the block that drew it.
            if (d.Parts.Count > 0)
            {
                var names = d.Parts.Select(p => PlumbingParts.Describe(p.Part, p.Tag)).ToList();
                lines.Add(Line("Valves and equipment", IsoText.PartsLine(
                    d.Parts.Count(p => p.IsValve), d.Parts.Count(p => !p.IsValve)) + ": " + string.Join("; ", names), warn: false, items: names));
            }

            // Each one is a specific thing to check, so each one is reported on its own.
            foreach (var u in d.PartsListed)
                lines.Add(Line(IsoText.PartsListedChip(u), u, warn: true));
            foreach (var u in d.StacksToCheck)
                lines.Add(Line("Riser to check", u, warn: true));

            var stackNotes = d.StackRecords.Select(s => s.Note.Text).ToList();
            if (d.StackCount > 0)
            {
                // Stack notes are shown only when every stack has one. Otherwise the line has no
                // count and no items.
                bool named = stackNotes.Count == d.StackCount;
                lines.Add(new IsoReportLine(water ? "Risers" : "Stacks",
                    IsoText.StacksLine(d.StackCount, water) + (named ? ": " + string.Join("; ", stackNotes) : string.Empty),
                    warn: false, count: named ? d.StackCount : (int?)null, items: named ? stackNotes : null));
            }

            if (d.Checks.Count > 0)
                lines.Add(Line("Check", IsoText.ChecksLine(d.Checks.Count), warn: true, items: d.Checks.Select(c => c.Description).ToList()));
            foreach (var u in d.Checks)
                lines.Add(Line("Check", u.Description, warn: true, at: u.DiagramAt));

            // Cleanout lines are made only for drainage diagrams, never for domestic water.
            if (!water)
            {
                // Code cleanouts on their own line, as a list, and kept off the word
                // "cleanouts". The chip says IPC so it is not mistaken for the firm's
                // keyed noting. One per line, in order.
                if (d.CodeCleanouts.Count > 0)
                {
                    var list = d.CodeCleanouts.Select(c => c.Fixture + " (" + IsoText.CodeCleanoutStateWord(c.State) + ")").ToList();
                    lines.Add(Line("Code cleanouts (IPC 708)", IsoText.CodeCleanoutsLine(list),
                        warn: d.CodeCleanouts.Any(c => c.State == CodeCleanoutState.Listed || c.State == CodeCleanoutState.Added), items: list));
                }

                var (added, listed) = CleanoutTags(d);
                // Floored at 0: 5 plan cleanouts with 2 added leaves 3 unplaced.
                int unplaced = System.Math.Max(0, d.PlanCleanoutCount - added.Count);
                if (d.PlanCleanoutCount > 0 || listed.Count > 0)
                    lines.Add(new IsoReportLine("Cleanouts", IsoText.CleanoutsLine(added, unplaced, listed),
                        warn: listed.Count > 0 || unplaced > 0,
                        count: added.Count + listed.Count, items: added.Concat(listed).ToList()));
            }

            // How the plan's symbols were read, then the pipes off them that are
            // called out rather than given a length: the trap they dip into and
            // the arm from the fixture.
            var plan = RiserSymbols.PlanOf(d);
            if (plan != null)
            {
                if (water)
                    lines.Add(Line("Symbols", RiserSymbolText.OutlinesLine(plan.OutlineFixtures), warn: false));
                else
                    lines.Add(Line("Symbols", plan.FirmBlocks
                        ? RiserSymbolText.SymbolsLine(plan.FirmFixtures, plan.PairsFileName, plan.Cleanouts, plan.Vtrs)
                        : RiserSymbolText.TrapsLine(plan.TrapFixtures, plan.PlainFixtures), warn: false));
                foreach (var n in plan.TrapOnly)
                    lines.Add(Line("Trap only", n.Text, warn: true, at: n.DiagramAt + plan.Shift));
                foreach (var n in plan.FixtureArm)
                    lines.Add(Line("Fixture arm", n.Text, warn: true, at: n.DiagramAt + plan.Shift));
                foreach (string u in plan.Problems)
                    lines.Add(Line("Symbols", u, warn: true));
            }

            lines.Add(Line("On layer", "P-ISOM, grouped, so it moves as one", warn: false));
            return lines;
        }

        /// <summary>
        /// The cleanout numbers that were ADDED, then the cleanout numbers the
        /// diagram's text still lists that no added cleanout pairs off against.
        /// </summary>
        public static (List<string> Added, List<string> Listed) CleanoutTags(IsoDiagram d)
        {
            // Throws on a null diagram. Added is returned whole, and only its copy in remaining is
            // used up.
            if (d == null) throw new ArgumentNullException(nameof(d));

            // One per cleanout added, in the order of the checks.
            var added = d.Checks
                .Select(c => System.Text.RegularExpressions.Regex.Match(c.Description, @"^(?:[^:]*: )?Cleanout (\S+) added "))
                .Where(m => m.Success).Select(m => m.Groups[1].Value).ToList();

            // Every cleanout tag written in the diagram, in order.
            var listed = d.Texts
                .Where(t => t.Kind == IsoTextKind.Cleanout)
                .Select(t => t.Text)
                .ToList();

            var stillListed = new List<string>();
            var remaining = new List<string>(added);
            foreach (var number in listed)
                if (!remaining.Remove(number)) stillListed.Add(number);
            return (added, stillListed);
        }

        private static string Count(int n, string word) => IsoText.Count(n, word);

        /// <summary>
        /// What this line looks like as a row: a sentence on one line, OR a head
        /// with the whole things listed under it, never both.
        /// </summary>
        public static IsoReportRow Layout(IsoReportLine line)
        {
            if (line == null) throw new ArgumentNullException(nameof(line));
            // Only these two chips turn into lists, and only with more than one item. The chip
            // text must match the text Build writes.
            if (line.Items.Count > 1 && line.Chip == "Code cleanouts (IPC 708)")
                return new IsoReportRow(Count(line.Items.Count, "place") + ", one per line:", line.Items, folded: false);
            if (line.Items.Count > 1 && line.Chip == "Fixture connections with no size (no tag drawn)")
                return new IsoReportRow(Count(line.Items.Count, "pipe") + ". Size them by hand where the plan gives no size.", line.Items, folded: true);
            return new IsoReportRow(line.Text, Array.Empty<string>(), folded: false);
        }

        static IsoReportLine Line(string chip, string text, bool warn, Vec? at = null, IReadOnlyList<string>? items = null)
            => new IsoReportLine(chip, text, warn, at, items?.Count, items);
    }

    /// <summary>
    /// What <see cref="IsoReport.Layout"/> decided, and what the palette prints from it.
    /// </summary>
    public sealed class IsoReportRow
    {
        internal IsoReportRow(string head, IReadOnlyList<string> under, bool folded)
        { Head = head; Under = under; Folded = folded; }

        /// <summary>The line on its own, or the head a list is printed under.</summary>
        public string Head { get; }
        /// <summary>The things, one to a row, under the head. Empty when the head is the whole line.</summary>
        public IReadOnlyList<string> Under { get; }
        /// <summary>Whether the things under the head were folded to fit. Always false when there are none.</summary>
        public bool Folded { get; }
    }
}
