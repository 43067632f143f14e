using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitTools.Core.Layout
{
    /// <summary>One thing that overlaps something else, or stands too close to it.</summary>
    public sealed class OverlapIssue
    {
        /// <summary>The sheet the problem is on.</summary>
        public long SheetId { get; set; }

        /// <summary>The number of that sheet.</summary>
        public string SheetNumber { get; set; } = string.Empty;

        /// <summary>Which one comes first, for example "The title of 1 - Ground floor plan".</summary>
        public string First { get; set; } = string.Empty;

        /// <summary>Which one it runs into.</summary>
        public string Second { get; set; } = string.Empty;

        /// <summary>How far the two run into each other, in feet, when they overlap. Less than zero when they do not.</summary>
        public double Depth { get; set; }

        /// <summary>The Revit elements behind the two, so a fix can select them.</summary>
        public List<long> Ids { get; } = new List<long>();

        /// <summary>The depth or the gap, in inches.</summary>
        public string By
        {
            get
            {
                // Depth is negative for a gap, so it is negated here to show a positive distance.
                return Overlaps
                    ? LayoutUnits.Inches(Depth) + " in"
                    : LayoutUnits.Inches(-Depth) + " in apart";
            }
        }

        /// <summary>The two things, joined, for example "The view A overlaps the title of 1 - Ground floor plan".</summary>
        public string Sentence
        {
            get { return First + (Overlaps ? " overlaps " : " is too close to ") + Second; }
        }

        /// <summary>Where it is, for the second line of the notification.</summary>
        public string Detail
        {
            get
            {
                return "On sheet " + SheetNumber + ". "
                    + (Overlaps ? "They overlap by " + By + "." : "They are only " + By + ".");
            }
        }

        /// <summary>Whether the two actually overlap, as opposed to standing too close to each other.</summary>
        public bool Overlaps
        {
            // A thousandth of an inch in feet, the same slip the finder uses. Anything shallower,
            // including edges that only touch, counts as too close rather than overlapping.
            get { return Depth > 8.333333333333333e-05; }
        }

        /// <summary>A text key that stays the same when the layout is re-read, for the list of ones already seen.</summary>
        public string Key { get; set; } = string.Empty;

        /// <summary>The area the two cover together, on the sheet.</summary>
        public Box2 Area { get; set; }
    }

    /// <summary>
    /// Finds what on a sheet overlaps or stands too close to something else: viewports, their titles,
    /// schedules and annotations, and the keep-out zones of the sheet's title block.
    /// </summary>
    public static class OverlapFinder
    {
        /// <summary>The words a keep-out zone is named with in a problem.</summary>
        public const string KeepOutLabel = "the keep-out zone ";

        /// <summary>
        /// Reads the sheets and returns what is wrong with them, in sheet order and deepest first on each sheet.
        /// <paramref name="tightness"/> is how close two things may stand, in feet, and still count as a problem;
        /// <paramref name="ignored"/> holds the ones already seen, by their <see cref="OverlapIssue.Key"/>, which
        /// are left out.
        /// </summary>
        public static List<OverlapIssue> Run(LayoutInventory inventory, IEnumerable<long> sheetIds,
            double tightness, ISet<string> ignored = null, ViewportAlignSettings zones = null)
        {
            // A null sheetIds fails at Distinct below instead.
            if (inventory == null) { throw new ArgumentNullException(nameof(inventory)); }

            var problems = new List<OverlapIssue>();
            // A thousandth of an inch, in feet.
            double slip = 8.333333333333333e-05;
            // Distinct stops a sheet that is asked for twice from being reported twice.
            foreach (long id in sheetIds.Distinct()) {
                LayoutSheet sheet = inventory.Sheet(id);
                // A sheet id the inventory does not know is skipped, not reported.
                if (sheet == null) { continue; }

                // Everything on the sheet, grouped, so a view and its own title are not compared.
                var parts = new List<Part>();
                // Each annotation and schedule gets a group of its own. A view shares its group
                // with its title, so the two are never compared with each other.
                int nextGroup = 0;
                foreach (SheetAnnotation note in inventory.AnnotationsOn(id)) {
                    parts.Add(new Part
                    {
                        Id = note.Id,
                        Group = ++nextGroup,
                        Role = Role.Annotation,
                        Label = note.Label,
                        Box = note.Box,
                    });
                }
                foreach (SheetItem item in inventory.OnSheet(id)) {
                    if (item.Kind == SheetItemKind.Schedule) {
                        parts.Add(new Part
                        {
                            Id = item.Id,
                            Group = ++nextGroup,
                            Role = Role.Schedule,
                            Label = "Schedule \"" + item.ViewName + "\"",
                            Box = item.Box,
                        });
                    } else {
                        int group = ++nextGroup;
                        parts.Add(new Part { Id = item.Id, Group = group, Role = Role.View, Label = "the view " + item.ViewName, Box = item.Box });
                        if (item.TitleBox.HasValue) {
                            parts.Add(new Part { Id = item.Id, Group = group, Role = Role.Title,
                                Label = "the title of " + item.ViewName, Box = item.TitleBox.Value });
                        }
                    }
                }

                // Each unordered pair is compared once, because j starts after i.
                for (int i = 0; i < parts.Count; i++) {
                    for (int j = i + 1; j < parts.Count; j++) {
                        Part a = parts[i];
                        Part b = parts[j];
                        if (a.Group == b.Group || !Counts(a.Role, b.Role)) { continue; }
                        double depth = Depth(a.Box, b.Box);
                        // When two parts do not overlap, depth is their gap negated, so this drops
                        // pairs that are further apart than the tightness. The slip keeps a gap
                        // equal to the tightness, give or take rounding, in the report.
                        // Overlapping pairs always pass.
                        if (-depth > tightness + slip) { continue; }

                        // The annotation comes first, the other one second.
                        if (b.Role == Role.Annotation && a.Role != Role.Annotation) { Part swap = a; a = b; b = swap; }
                        // The two labels are sorted so the key is the same whichever part came
                        // first, for example "A101|Symbol \"X\"|the view B". Two pairs with the
                        // same labels on one sheet share a key, so ignoring one ignores both.
                        string key = sheet.Number + "|" + string.Join("|", new[] { a.Label, b.Label }
                            .OrderBy(v => v, StringComparer.Ordinal));
                        if (ignored != null && ignored.Contains(key)) { continue; }
                        var issue = new OverlapIssue
                        {
                            SheetId = id,
                            SheetNumber = sheet.Number,
                            First = Capital(a.Label),
                            Second = b.Label,
                            Depth = depth,
                            Area = a.Box.Union(b.Box),
                            Key = key,
                        };
                        issue.Ids.Add(a.Id);
                        // A view and its title carry the same element id, so that id is added only
                        // once.
                        if (b.Id != a.Id) { issue.Ids.Add(b.Id); }
                        problems.Add(issue);
                    }
                }

                // The keep-out zones of the sheet's title block, measured from its lower-left corner and
                // moved onto the sheet.
                if (zones != null) {
                    foreach (KeepOutZone zone in zones.Zones(sheet.TitleBlockType)) {
                        Box2 area = zone.OnSheet(sheet.TitleBlockOrigin);
                        string zoneLabel = KeepOutLabel + "\"" + zone.Name + "\"";
                        foreach (Part part in parts) {
                            double depth = Depth(part.Box, area);
                            // Keep-out zones only report real overlaps. The tightness does not
                            // apply to them.
                            if (depth <= slip) { continue; }
                            // This key is not sorted: the part comes first and the zone second.
                            // The zone prefix keeps these keys apart from the pair keys.
                            string zoneKey = sheet.Number + "|" + part.Label + "|" + zoneLabel;
                            if (ignored != null && ignored.Contains(zoneKey)) { continue; }
                            var zoneIssue = new OverlapIssue
                            {
                                SheetId = id,
                                SheetNumber = sheet.Number,
                                First = Capital(part.Label),
                                Second = zoneLabel,
                                Depth = depth,
                                Area = part.Box.Union(area),
                                Key = zoneKey,
                            };
                            // A zone has no element, so only the part's id is kept.
                            zoneIssue.Ids.Add(part.Id);
                            problems.Add(zoneIssue);
                        }
                    }
                }
            }

            // In sheet order, the deepest first on each sheet.
            return problems
                .OrderBy(i => inventory.Sheets.FindIndex(s => s.Id == i.SheetId))
                .ThenByDescending(i => i.Depth)
                .ThenBy(i => i.First, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// Whether two kinds of thing are compared. Two views, two schedules or two titles are not;
        /// an annotation is compared with everything.
        /// </summary>
        private static bool Counts(Role a, Role b)
        {
            // An annotation is compared with every other part, including another annotation.
            if (a == Role.Annotation || b == Role.Annotation) { return true; }
            if (a == Role.View && b == Role.View) { return false; }
            if (a == Role.Schedule && b == Role.Schedule) { return false; }
            if (a == Role.Title && b == Role.Title) { return false; }
            // The pairs left are a view against a schedule or another view's title, and a title
            // against a schedule.
            return true;
        }

        private static string Capital(string text)
        {
            // An empty label is returned as it is. The invariant culture keeps the capital the
            // same whatever the machine's culture.
            return text.Length == 0 ? text : char.ToUpper(text[0], System.Globalization.CultureInfo.InvariantCulture) + text.Substring(1);
        }

        /// <summary>
        /// How far two outlines run into each other, in feet: the depth of their overlap if they do overlap, or
        /// the gap between them, negated, if they do not.
        /// </summary>
        public static double Depth(Box2 a, Box2 b)
        {
            // Each line gives the overlap along one axis, which is negative when the boxes are
            // apart on that axis. For (0,0)-(2,2) and (1,1)-(4,3) both are 1, so the depth is 1.
            double overlapX = Math.Min(a.MaxX, b.MaxX) - Math.Max(a.MinX, b.MinX);
            double overlapY = Math.Min(a.MaxY, b.MaxY) - Math.Max(a.MinY, b.MinY);
            // The shallower axis is how far one box must move to clear the other. Boxes that only
            // touch have zero on an axis, fall through, and return a gap of zero.
            if (overlapX > 0 && overlapY > 0) { return Math.Min(overlapX, overlapY); }

            double gapX = Math.Max(0, -overlapX);
            double gapY = Math.Max(0, -overlapY);
            // This is the straight-line distance between the nearest edges or corners. Boxes
            // (0,0)-(1,1) and (4,5)-(6,6) are 3 and 4 apart on the two axes, so the result is -5.
            // When the boxes are apart along one axis only, it is that axis's gap.
            return -Math.Sqrt(gapX * gapX + gapY * gapY);
        }

        private enum Role { Annotation, View, Title, Schedule }

        /// <summary>
        /// Each part is one thing on the sheet taking part in the checks. A group is shared only by
        /// a viewport and its title.
        /// </summary>
        private sealed class Part
        {
            public long Id;
            public int Group;
            public Role Role;
            public Box2 Box;
            public string Label = string.Empty;
        }
    }
}
