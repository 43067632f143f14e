using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RevitTools.Core.Placement
{
    /// <summary>
    /// The words the user reads, and a few small rules around them. One place for all of it
    /// so the window and its report cannot disagree with each other or with the model.
    /// </summary>
    public static class PlacerText
    {
        public const string ChosenSheetHead = "YOUR SHEET";

        public const string CloseAfterMoveHeading = "Close without placing?";

        public const string ToolName = "Place Views";

        public const string NotPlaced = "Not placed";

        public const string NoReasonGiven =
            "Not placed: Setwise could not say why. Send the log (Files and Logs)";

        /// <summary>
        /// The sheet in the user's hand and whether the views fit on it, or null when there is
        /// nothing to say: no plan, a problem, a conflict, nothing picked, nothing that can go,
        /// or anything but one existing sheet holding every view that can go.
        /// </summary>
        public static string ChosenSheetFits(PlacementPlan plan, string sheetNumber,
            string sheetName, int picked)
        {
            if (plan == null || plan.Problem.Length > 0 || plan.HasConflict || picked <= 0)
                return null;
            var cannot = CannotGoAnywhere(plan);
            // For example, with 5 picked and 2 that cannot go, 3 will be placed. Zero or fewer
            // gives null.
            var willPlace = picked - cannot.Count;
            if (willPlace <= 0)
                return null;

            // Everything that can go will; and it makes one sheet, which already exists.
            if (plan.PlaceCount != willPlace
                || plan.Rows.Any(r => r.Status != PlacementStatus.Place
                    && !cannot.Contains(r.ViewId)))
                return null;
            // There must be exactly one used sheet, and it must already exist.
            if (plan.UsedSheets.Count != 1 || plan.UsedSheets[0].New)
                return null;

            // Trim drops the stray space when the number or the name is empty.
            var head = (sheetNumber + " " + sheetName).Trim();
            // The wording changes at 1 and 2. Three or more reads "All 3 views fit on it."
            return head + "\n" + (cannot.Count == 0
                ? (willPlace == 1 ? "The view fits on it."
                    : willPlace == 2 ? "Both views fit on it." : "All " + Views(willPlace) + " fit on it.")
                : (willPlace == 1 ? "The view that can be placed fits on it."
                    : "The " + Views(willPlace) + " that can be placed fit on it.")
                  + " " + CannotGoText(cannot.Count));
        }

        /// <summary>The views the run leaves where they are because no sheet will hold them.</summary>
        public static HashSet<long> CannotGoAnywhere(PlacementPlan plan)
        {
            var ids = new HashSet<long>();
            if (plan == null)
                return ids;
            // The reasons are matched by their exact opening words, ordinally. A row is counted
            // here only if its reason starts with one of these strings. A legend with rows on
            // several sheets is counted once, because its id goes into a set.
            foreach (var r in plan.Rows.Where(r => r.Status != PlacementStatus.Place))
                if (r.Reason.StartsWith("Skipped: the view is empty (Revit cannot place an empty view)", StringComparison.Ordinal)
                    || r.Reason.StartsWith("Skipped: Revit will not place this view", StringComparison.Ordinal)
                    || r.Reason.StartsWith("Refused: larger than the placement area", StringComparison.Ordinal)
                    || r.Reason.StartsWith("Refused: already on sheet", StringComparison.Ordinal))
                    ids.Add(r.ViewId);
            return ids;
        }

        /// <summary>
        /// Said when the user closes the window after moving views in the preview.
        /// </summary>
        public static string CloseAfterMoveText(int moved)
        {
            return "You moved " + Views(moved) + " in the preview. Nothing is placed, and "
                + (moved == 1 ? "the move is" : "the moves are") + " lost if you close now.";
        }

        public static string CannotGoText(int n)
        {
            return (n == 1 ? "The other picked view cannot" : "The other " + N(n) + " picked views cannot")
                + " be placed on any sheet (listed above the preview).";
        }

        /// <summary>
        /// Said when a view to place clashes where it is, naming the first such view and
        /// counting the others; empty where nothing clashes.
        /// </summary>
        public static string ConflictText(PlacementPlan plan)
        {
            if (plan == null)
                return string.Empty;
            var conflicting = plan.Rows.Where(r => r.Status == PlacementStatus.Place
                && r.Conflict.Length > 0).ToList();
            if (conflicting.Count == 0)
                return string.Empty;

            var first = conflicting[0];
            // The first letter is lowered to follow "is red: ". For example, "Overlaps A" becomes
            // "overlaps A".
            var because = first.Conflict.Length == 0 ? string.Empty
                : char.ToLowerInvariant(first.Conflict[0]) + first.Conflict.Substring(1);
            var message = first.ViewName + " is red: " + because + ".";
            if (conflicting.Count > 1)
                message += " " + (conflicting.Count - 1) + (conflicting.Count == 2
                    ? " other moved view is" : " other moved views are") + " red too.";
            return message + " Move it again before you place.";
        }

        public static string Kind(PlaceableKind kind)
        {
            switch (kind)
            {
                case PlaceableKind.DraftingView: return "Drafting view";
                case PlaceableKind.DetailView:   return "Detail view";
                case PlaceableKind.Legend:       return "Legend";
                case PlaceableKind.FloorPlan:    return "Floor plan";
                case PlaceableKind.CeilingPlan:  return "Ceiling plan";
                case PlaceableKind.Section:      return "Section";
                case PlaceableKind.Elevation:    return "Elevation";
                case PlaceableKind.ThreeD:       return "3D view";
                // Any kind not listed above, including one added to the enum later, reads
                // "Schedule".
                default:                         return "Schedule";
            }
        }

        /// <summary>
        /// Grouped with commas in the invariant culture: 1234 gives "1,234".
        /// </summary>
        public static string N(int n) { return n.ToString("#,0", CultureInfo.InvariantCulture); }

        public static string Views(int n) { return N(n) + (n == 1 ? " view" : " views"); }

        public static string Sheets(int n) { return N(n) + (n == 1 ? " sheet" : " sheets"); }

        public static string Ticked(int ticked)
        {
            return ticked == 0
                ? "Tick the views to place, pick where they go, then click Preview."
                : N(ticked) + " ticked. Click Preview to see where "
                  + (ticked == 1 ? "it goes." : "they go.");
        }

        /// <summary>
        /// The rows that are not placed first, then the placed ones, each group in the
        /// order the user put them in.
        /// </summary>
        public static List<PlacementRow> InListOrder(IEnumerable<PlacementRow> rows)
        {
            // A null input gives an empty list. Each row's position in the input is the tie-break,
            // so within each group the user's order stays.
            return (rows ?? Enumerable.Empty<PlacementRow>())
                .Select((r, i) => new { r, i })
                .OrderBy(x => x.r.Status == PlacementStatus.Place ? 1 : 0)
                .ThenBy(x => x.i)
                .Select(x => x.r)
                .ToList();
        }

        /// <summary>
        /// What the user reads once the views are on their sheets.
        /// </summary>
        public static string Placed(int verified, int planned, int existingMoved)
        {
            // For example, 3 verified of 5 planned reads "3 of 5 views are where the preview put
            // them".
            var status = verified >= planned
                ? (planned == 1 ? "The view is on its sheet."
                    : "All " + N(planned) + " views are on their sheets.")
                : N(verified) + " of " + Views(planned) + " are where the preview put them;"
                  + " check the others in the result report (Export result...).";
            if (existingMoved > 0)
                status += " " + Views(existingMoved) + " that " + (existingMoved == 1 ? "was" : "were")
                    + " already on a sheet moved; check " + (existingMoved == 1 ? "it." : "them.");
            return status;
        }

        public static string Note(PlaceableView v)
        {
            if (v == null)
                throw new ArgumentNullException("v");
            var notes = new List<string>();
            if (v.Placed)
                notes.Add("Already on " + string.Join(", ", v.OnSheetNumbers)
                    + (v.Kind == PlaceableKind.Legend ? " (a legend can go on many sheets)" : string.Empty) + ".");
            if (v.Owner.Length > 0)
                notes.Add("Owned by " + v.Owner + ": it will be skipped until they synchronize.");
            if (v.IsEmpty)
                notes.Add("Empty view: it cannot be placed.");
            return string.Join(" ", notes);
        }

        /// <summary>
        /// The kinds with their counts, for the filter: All first, then every kind,
        /// biggest first.
        /// </summary>
        public static List<KeyValuePair<string, int>> KindCounts(IEnumerable<PlaceableView> views)
        {
            // The views are listed once, so the input is enumerated only a single time.
            var all = views.ToList();
            var kinds = new List<KeyValuePair<string, int>> { new KeyValuePair<string, int>("All", all.Count) };
            // Ties in count are broken by kind name, ordinally, so the filter order stays the same
            // from run to run.
            kinds.AddRange(all.GroupBy(v => v.KindText)
                .OrderByDescending(g => g.Count())
                .ThenBy(g => g.Key, StringComparer.Ordinal)
                .Select(g => new KeyValuePair<string, int>(g.Key, g.Count())));
            return kinds;
        }

        public static string GoesOn(PlacementRow row)
        {
            if (row == null)
                throw new ArgumentNullException("row");
            return row.Status == PlacementStatus.Place
                ? row.SheetNumber + (row.NewSheet ? " (new)" : string.Empty)
                : NotPlaced;
        }

        public static string Headline(PlacementPlan plan)
        {
            if (plan == null)
                throw new ArgumentNullException("plan");
            if (plan.Problem.Length > 0)
                return plan.Problem;
            var placed = plan.Rows.Where(r => r.Status == PlacementStatus.Place).ToList();
            if (placed.Count == 0)
                return "Nothing can be placed: see the reasons in the list.";

            // Sheets are counted once each by number, however many views go on them.
            var sheets = placed.Select(r => r.SheetNumber).Distinct(StringComparer.Ordinal).ToList();
            // Every row that is not placed counts, including each per-sheet row of an every-sheet
            // legend.
            var unplaced = plan.Rows.Count - placed.Count;
            var fresh = placed.Where(r => r.NewSheet).Select(r => r.SheetNumber)
                .Distinct(StringComparer.Ordinal).ToList();
            var where = sheets.Count == 1
                ? sheets[0] + (fresh.Count == 1 ? " (a new sheet)" : string.Empty)
                : Sheets(sheets.Count) + (fresh.Count > 0
                    ? " (" + N(fresh.Count) + " new: " + string.Join(", ", fresh) + ")"
                    : string.Empty);
            return Views(placed.Count) + (placed.Count == 1 ? " goes on " : " go on ") + where + "."
                + (unplaced == 0 ? " Nothing else changes." : " " + Views(unplaced) + (unplaced == 1 ? " is" : " are")
                    + " not placed: see why at the top of the list.");
        }

        /// <summary>Each skipped or refused row as its name and its reason.</summary>
        public static List<string> NotPlacedLines(PlacementPlan plan)
        {
            var lines = new List<string>();
            if (plan == null)
                return lines;
            foreach (var r in plan.Rows.Where(r => r.Status != PlacementStatus.Place))
            {
                // A blank reason is replaced rather than shown as an empty line. A period is added
                // only when the reason does not already end with one.
                var reason = string.IsNullOrWhiteSpace(r.Reason) ? NoReasonGiven : r.Reason.Trim();
                // A row for every sheet names its sheet on its own line.
                var onSheet = r.EverySheet && r.SheetNumber.Length > 0 ? " (on " + r.SheetNumber + ")" : string.Empty;
                lines.Add(r.ViewName + onSheet + ": " + reason + (reason.EndsWith(".", StringComparison.Ordinal) ? string.Empty : "."));
            }
            return lines;
        }

        public static string PlaceButton(PlacementPlan plan)
        {
            // The button offers placing only when the plan can be applied.
            return plan != null && plan.CanApply ? "Place " + Views(plan.PlaceCount) : "Nothing to place";
        }
    }
}
