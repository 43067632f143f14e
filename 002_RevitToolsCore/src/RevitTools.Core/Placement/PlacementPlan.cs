using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using RevitTools.Core.Layout;
using RevitTools.Core.Styles;

namespace RevitTools.Core.Placement
{
    /// <summary>What the window asks the layer for.</summary>
    public sealed class PlacerRequest
    {
        public List<long> ViewIds { get; set; } = new List<long>();
        public PlacerOrder Order { get; set; } = PlacerOrder.ByNumber;
        /// <summary>The title block by name, what the user asked for.</summary>
        public string TitleBlockType { get; set; } = string.Empty;
        /// <summary>
        /// The sheets the user picked to place on, as Revit element ids.
        /// </summary>
        public List<long> SheetIds { get; set; } = new List<long>();
        public bool CreateSheets { get; set; } = true;
        public NewSheetRule NewSheets { get; set; } = new NewSheetRule();
        /// <summary>The gap between viewports, in the layout's units.</summary>
        public double Gap { get; set; } = 0.020833333333333332;
        /// <summary>The viewport type by name.</summary>
        public string ViewportType { get; set; } = string.Empty;
        /// <summary>
        /// Where the user moved a view to, keyed by its Revit element id; in sheet
        /// coordinates. Empty where nothing was moved.
        /// </summary>
        public Dictionary<long, Vec2> Moves { get; set; } = new Dictionary<long, Vec2>();
        /// <summary>Whether a ticked legend goes on every sheet.</summary>
        public bool LegendsOnEverySheet { get; set; }
    }

    public sealed class PlacementRow
    {
        public long ViewId { get; set; }
        public string ViewName { get; set; } = string.Empty;
        public PlaceableKind Kind { get; set; }
        public PlacementStatus Status { get; set; }
        /// <summary>The sheet this view goes on; negative where the view was not placed.</summary>
        public int SheetIndex { get; set; } = -1;
        /// <summary>The sheet's number and name.</summary>
        public string SheetNumber { get; set; } = string.Empty;
        public string SheetName { get; set; } = string.Empty;
        /// <summary>The why, plain, for every row that was not placed; empty where it was placed.</summary>
        public string Reason { get; set; } = string.Empty;
        public bool NewSheet { get; set; }
        public int Row { get; set; }
        public int Order { get; set; }
        /// <summary>Where the viewport goes.</summary>
        public Box2 Box { get; set; }
        /// <summary>The box's top-left corner.</summary>
        public Vec2 TopLeft { get { return Box.Anchor(BoxAnchor.TopLeft); } }
        /// <summary>Who else has work on the view.</summary>
        public string Owner { get; set; } = string.Empty;
        /// <summary>
        /// Set on the rows of a legend that goes on every sheet.
        /// </summary>
        public bool EverySheet { get; set; }
        /// <summary>Where it was placed by hand rather than where the layout put it.</summary>
        public bool Moved { get; set; }
        /// <summary>Why the row's place clashes; empty where it does not.</summary>
        public string Conflict { get; set; } = string.Empty;
        public string StatusText { get { return Status.ToString(); } }
        public string WarningText { get { return string.Join("; ", Warnings); } }
        public List<string> Warnings { get; } = new List<string>();
    }

    /// <summary>One sheet the plan fills, existing or new.</summary>
    public sealed class PlannedSheet
    {
        /// <summary>Null where the sheet will be created.</summary>
        public long? ExistingId { get; set; }
        public string Number { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public bool New => ExistingId == null;
        public string Label => Number + " " + Name + (New ? " (new)" : string.Empty);
        public List<Segment2> TitleBlockLines { get; } = new List<Segment2>();
        public Box2? TitleBlockBox { get; set; }
        public List<(string Name, Box2 Box)> KeepOuts { get; } = new List<(string Name, Box2 Box)>();
        /// <summary>
        /// The sheet's origin: the viewport offset the layout works against.
        /// </summary>
        public Vec2 Origin { get; set; }
        /// <summary>The usable area, in sheet coordinates, relative to the origin.</summary>
        public Box2 Area { get; set; }
        public List<PlacedItem> Existing { get; } = new List<PlacedItem>();
        public List<PlacementRow> Placements { get; } = new List<PlacementRow>();
        /// <summary>Why this sheet is skipped: who has work on it. Blank where it is not skipped.</summary>
        public string Reason { get; set; } = string.Empty;
        public string Owner { get; set; } = string.Empty;
        public bool Skipped { get; set; }

        /// <summary>Both new or both the same existing sheet, with the same number.</summary>
        public bool IsSameSheetAs(PlannedSheet other)
        {
            // Two new sheets both have a null id, so for them the number alone decides. Numbers
            // are compared ignoring case, so "a101" and "A101" count as the same sheet.
            return other != null && New == other.New && ExistingId == other.ExistingId
                && string.Equals(Number, other.Number, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>The whole answer, what the panel shows and the layer applies.</summary>
    public sealed class PlacementPlan
    {
        public PlacerRequest Request { get; set; } = new PlacerRequest();
        public long TitleBlockTypeId { get; set; }
        public string TitleBlockType { get; set; } = string.Empty;
        /// <summary>
        /// The viewport type's id; null where there is none.
        /// </summary>
        public long? ViewportTypeId { get; set; }
        public string ViewportTypeText { get; set; } = string.Empty;
        public TitleSpace Title { get; set; } = TitleSpace.Zero;
        /// <summary>The chosen area, relative to its sheet's origin.</summary>
        public Box2 AreaRelative { get; set; }
        public string AreaSource { get; set; } = string.Empty;
        /// <summary>Every sheet the plan touches, existing or new.</summary>
        public List<PlannedSheet> Sheets { get; } = new List<PlannedSheet>();
        public List<PlacementRow> Rows { get; } = new List<PlacementRow>();
        public int Count(PlacementStatus s) { return Rows.Count(r => r.Status == s); }
        public int PlaceCount => Count(PlacementStatus.Place);
        public List<PlannedSheet> NewSheets => Sheets.Where(s => s.New).ToList();
        /// <summary>
        /// Skipped sheets and sheets with nothing to place are left out, so the sheet counts in the
        /// summary and the confirm text cover only sheets that receive a view.
        /// </summary>
        public List<PlannedSheet> UsedSheets => Sheets.Where(s => !s.Skipped && s.Placements.Count > 0).ToList();
        /// <summary>
        /// Applying needs no Problem, at least one view to place and no clash. A clash on a row
        /// that is not placed does not block.
        /// </summary>
        public bool CanApply => Problem.Length == 0 && PlaceCount > 0 && !HasConflict;

        /// <summary>
        /// Whether a view to place clashes where it is.
        /// </summary>
        public bool HasConflict
        {
            // Only rows with status Place count, so a skipped or refused row that clashes never
            // holds up the run.
            get { return Rows.Any(r => r.Status == PlacementStatus.Place && r.Conflict.Length > 0); }
        }
        public List<string> Notes { get; } = new List<string>();
        public string Problem { get; set; } = string.Empty;

        /// <summary>Plain English, for the panel, not for control flow.</summary>
        public string Summary()
        {
            // A problem replaces the whole summary; no counts are shown with it.
            if (Problem.Length > 0)
                return Problem;
            var sheets = UsedSheets;
            var fresh = sheets.Where(s => s.New).ToList();
            var text = PlacerText.Views(PlaceCount) + " placed on " + PlacerText.Sheets(sheets.Count)
                + (fresh.Count > 0 ? " (" + PlacerText.N(fresh.Count) + " new: " + NewNumbers(fresh) + ")" : string.Empty);
            // Place is left out here because the opening clause already counts it. Skipped always
            // comes before Refused.
            foreach (var status in new[] { PlacementStatus.Skipped, PlacementStatus.Refused })
            {
                var n = Count(status);
                if (n > 0)
                    text += "; " + PlacerText.N(n) + " " + status.ToString().ToLowerInvariant();
            }
            var idle = Sheets.Count(x => x.Skipped);
            if (idle > 0)
                text += "; " + PlacerText.Sheets(idle) + " skipped";
            return text + ".";
        }

        /// <summary>
        /// The numbers of the given sheets; past six, the first five and the last.
        /// </summary>
        private static string NewNumbers(List<PlannedSheet> sheets)
        {
            // Up to six numbers are listed in full. With eight sheets A1 to A8 the text is "A1,
            // A2, A3, A4, A5 ... A8".
            if (sheets.Count > 6)
                return string.Join(", ", sheets.Take(5).Select(x => x.Number))
                    + " ... " + sheets[sheets.Count - 1].Number;
            return string.Join(", ", sheets.Select(x => x.Number));
        }

        /// <summary>What the user is asked before anything is placed.</summary>
        public string ConfirmText()
        {
            var lines = new List<string>();
            var sheets = UsedSheets;
            var fresh = sheets.Where(s => s.New).ToList();
            lines.Add("Place " + PlacerText.Views(PlaceCount) + " on " + PlacerText.Sheets(sheets.Count)
                + (fresh.Count > 0
                    ? ", " + PlacerText.N(fresh.Count) + " of them new (" + NewNumbers(fresh) + ") with the title block " + TitleBlockType
                    : string.Empty) + ".");
            lines.Add("Viewport type: " + ViewportTypeText + ".");

            var skipped = Rows.Where(r => r.Status == PlacementStatus.Skipped).ToList();
            // Grouping and ordering use ordinal comparison, so the same plan always gives the same
            // text.
            foreach (var owned in skipped.Where(r => r.Owner.Length > 0)
                .GroupBy(r => r.Owner, StringComparer.Ordinal)
                .OrderBy(g => g.Key, StringComparer.Ordinal))
                lines.Add("Skip " + PlacerText.Views(owned.Count()) + " owned by " + owned.Key + ".");
            // Skipped rows with no owner are counted with the refused rows under "not placed".
            // Rows with an owner are reported by owner above.
            var unplaced = skipped.Count(r => r.Owner.Length == 0) + Count(PlacementStatus.Refused);

            // Only skipped sheets with an owner are listed. A sheet skipped for any other reason
            // is not named here.
            foreach (var owned in Sheets.Where(s => s.Skipped && s.Owner.Length > 0)
                .GroupBy(s => s.Owner, StringComparer.Ordinal)
                .OrderBy(g => g.Key, StringComparer.Ordinal))
                lines.Add("Skip " + PlacerText.Sheets(owned.Count()) + " owned by " + owned.Key + ".");

            if (unplaced > 0)
                lines.Add(PlacerText.Views(unplaced) + (unplaced == 1 ? " is" : " are")
                    + " not placed (see why at the top of the preview).");
            lines.Add("Nothing already on a sheet is moved, and nothing is deleted.");
            lines.Add("Continue?");
            // The lines are joined with spaces into one paragraph for the prompt.
            return string.Join(" ", lines);
        }

        /// <summary>A hash of everything the plan would do, to tell whether it has changed.</summary>
        public string Fingerprint()
        {
            var text = new StringBuilder();
            var request = Request;
            // Changing any value that feeds this text changes the hash, so two plans match only if
            // every field listed here matches. Ids use the invariant culture, and a missing
            // viewport type writes "-". Doubles go through Exact so that any change to gap, area,
            // origin or box shows.
            text.Append(TitleBlockType).Append('|').Append(TitleBlockTypeId).Append('|')
                .Append(ViewportTypeId?.ToString(CultureInfo.InvariantCulture) ?? "-").Append('|')
                .Append(request.Order).Append('|')
                .Append(LayoutUnits.Exact(request.Gap)).Append('|')
                .Append(request.CreateSheets).Append('|')
                .Append(request.LegendsOnEverySheet).Append('|')
                .Append(AreaRelative.Exact()).Append('|')
                .Append(Problem).Append('\n');
            // Sheets and rows are written in list order, so reordering either list alone gives a
            // different fingerprint. A new sheet writes "new" in place of its id.
            foreach (var sheet in Sheets)
                text.Append(sheet.ExistingId?.ToString(CultureInfo.InvariantCulture) ?? "new").Append('|')
                    .Append(sheet.Number).Append('|')
                    .Append(sheet.Name).Append('|')
                    .Append(sheet.Origin.Exact()).Append('|')
                    .Append(sheet.Skipped).Append('|')
                    .Append(sheet.Owner).Append('|')
                    .Append(sheet.Reason).Append('\n');
            foreach (var row in Rows)
                text.Append(row.ViewId).Append('|')
                    .Append(row.Status).Append('|')
                    .Append(row.SheetNumber).Append('|')
                    .Append(row.Order).Append('|')
                    .Append(row.Box.Exact()).Append('|')
                    .Append(row.Owner).Append('|')
                    .Append(row.Reason).Append('\n');
            return StylePlanner.Hash(text.ToString());
        }
    }
}
