/*
 * Holds the measured sheets and placed drawings that alignment works on, and the plan built from
 * them. LayoutInventory keeps lists of sheets, items and annotations, looked up by id with linear
 * scans, and Sort reorders the sheet and item lists in place so that items follow their sheet.
 * LayoutPlan holds one LayoutRow per item, each with a before and an after position. From those
 * rows it derives the summary line, the confirmation text and a hash fingerprint of what the
 * dialogue showed. AlignRequest carries the choices a plan is made from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RevitTools.Core.Editing;
using RevitTools.Core.Marks;

namespace RevitTools.Core.Layout
{
    /// <summary>
    /// One sheet of the model.
    /// </summary>
    public sealed class LayoutSheet
    {
        public long Id { get; set; }
        public string Number { get; set; } = "";
        public string Name { get; set; } = "";
        /// <summary>
        /// Number and Name are joined with one space, so a sheet with both empty gives a label of a
        /// single space.
        /// </summary>
        public string Label => Number + " " + Name;
        public int TitleBlockCount { get; set; }
        public string TitleBlockType { get; set; } = "";
        public Vec2 TitleBlockOrigin { get; set; }
        public Box2? TitleBlockBox { get; set; }
    }

    /// <summary>
    /// A placed drawing — a viewport or a schedule.
    /// </summary>
    public sealed class SheetItem
    {
        public long Id { get; set; }
        public SheetItemKind Kind { get; set; }
        public long SheetId { get; set; }
        public long ViewId { get; set; }
        public string SheetNumber { get; set; } = "";
        public string SheetName { get; set; } = "";
        public string ViewName { get; set; } = "";
        /// <summary>
        /// Sheet number and view name are joined with ": ", as in "A101: Level 1".
        /// </summary>
        public string Label => SheetNumber + ": " + ViewName;
        public string ViewKind { get; set; } = "";
        public bool PlanLike { get; set; }
        public string Level { get; set; } = "";
        public int Scale { get; set; }
        /// <summary>
        /// Empty for a zero or negative Scale; otherwise, for example, Scale 100 gives "1:100",
        /// formatted with the invariant culture so the digits do not depend on the machine's
        /// locale.
        /// </summary>
        public string ScaleText => Scale > 0
            ? "1:" + Scale.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : "";
        public SheetRotation Rotation { get; set; }
        public bool CropRotated { get; set; }
        public bool Dependent { get; set; }
        public bool AnnotationCrop { get; set; }
        public bool Pinned { get; set; }
        /// <summary>Why it is pinned, in the terms Revit uses. Empty when it is not.</summary>
        public string Owner { get; set; } = "";
        public string ViewOwner { get; set; } = "";
        /// <summary>The Saved Position it is placed at right now.</summary>
        public string SavedPosition { get; set; } = "";
        public Box2 Box { get; set; }
        public Box2? TitleBox { get; set; }
        public Vec2 Position { get; set; }
        public string TransformProblem { get; set; } = "";
        /// <summary>
        /// ModelExtents below maps Box back through the inverse of this transform, and is null when
        /// this is absent or not invertible.
        /// </summary>
        public Affine2? ModelToSheet { get; set; }
        /// <summary>Model space the drawing displays.</summary>
        public Box2? ModelExtents =>
            ModelToSheet.HasValue && ModelToSheet.Value.IsInvertible
                ? (Box2?)Box.Through(ModelToSheet.Value.Inverse())
                : null;
        public EditDecision Decision { get; set; }
        public EditDecision ViewDecision { get; set; }
    }

    /// <summary>
    /// Everything Alignment looks at, the model's sheets and their drawings, measured once.
    /// </summary>
    public sealed class LayoutInventory
    {
        public string ModelName { get; set; } = "";
        public bool Workshared { get; set; }
        public bool NativeSavedPositions { get; set; }
        /// <summary>Saved Positions as Revit names them, case included.</summary>
        public List<string> SavedPositionNames { get; } = new List<string>();

        public List<LayoutSheet> Sheets { get; } = new List<LayoutSheet>();
        public List<SheetItem> Items { get; } = new List<SheetItem>();
        public List<SheetAnnotation> Annotations { get; } = new List<SheetAnnotation>();

        /// <summary>
        /// These filters are lazy, so they reflect the list at the time they are enumerated, not
        /// when they are called.
        /// </summary>
        public IEnumerable<SheetAnnotation> AnnotationsOn(long sheetId) =>
            Annotations.Where(a => a.SheetId == sheetId);

        /// <summary>
        /// Sheet and Item scan the whole list and return null when no id matches; with duplicate
        /// ids the first in list order wins.
        /// </summary>
        public LayoutSheet Sheet(long id) => Sheets.FirstOrDefault(s => s.Id == id);
        public SheetItem Item(long id) => Items.FirstOrDefault(i => i.Id == id);
        public IEnumerable<SheetItem> OnSheet(long sheetId) => Items.Where(i => i.SheetId == sheetId);

        /// <summary>Sheets in number order, and everything on them in sheet order as well.
        /// Sorting within a sheet is by kind and then by view name.</summary>
        public void Sort()
        {
            // OrderBy is stable, so sheets with equal numbers keep their previous relative order.
            var byId = Sheets.OrderBy(s => s.Number, NaturalComparer.Instance).ToList();
            Sheets.Clear();
            Sheets.AddRange(byId);

            // Maps each sheet id to its new position; ToDictionary throws if two sheets share an
            // id.
            var order = byId.Select((s, i) => (s.Id, i)).ToDictionary(p => p.Id, p => p.i);
            // Items whose SheetId matches no sheet get int.MaxValue and go last. Ties are broken
            // by the Kind enum value, then by view name ignoring case, then by Id, so with unique
            // ids the result does not depend on the starting order.
            var items = Items
                .OrderBy(i => order.TryGetValue(i.SheetId, out var x) ? x : int.MaxValue)
                .ThenBy(i => i.Kind)
                .ThenBy(i => i.ViewName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(i => i.Id).ToList();
            // Items is get-only, so it is cleared and refilled rather than replaced.
            Items.Clear();
            Items.AddRange(items);
        }
    }

    /// <summary>
    /// One row of the preview.
    /// </summary>
    public sealed class LayoutRow
    {
        public long ItemId { get; set; }
        public SheetItemKind Kind { get; set; }
        public long SheetId { get; set; }
        public string SheetNumber { get; set; } = "";
        public string SheetName { get; set; } = "";
        public string ViewName { get; set; } = "";
        public string Scale { get; set; } = "";
        public LayoutRowStatus Status { get; set; }
        /// <summary>Where it is, and where it is sent.</summary>
        public Vec2 Before { get; set; }
        public Vec2 After { get; set; }
        /// <summary>
        /// Delta and Distance are recomputed from After and Before on every read, so they stay in
        /// step when either changes.
        /// </summary>
        public Vec2 Delta => After - Before;
        public double Distance => Delta.Length;
        public bool Unpin { get; set; }
        public bool AssignSavedPosition { get; set; }
        /// <summary>Why it is being moved, or why it was not, in one line.</summary>
        public string Reason { get; set; } = "";
        /// <summary>Why it is held in place, in the terms Revit uses.</summary>
        public string Owner { get; set; } = "";
        public List<string> Warnings { get; } = new List<string>();
        /// <summary>
        /// The warnings joined by "; ", or empty when there are none.
        /// </summary>
        public string WarningText => string.Join("; ", Warnings);

        public string StatusText
        {
            get
            {
                // Any status other than Move shows its enum name unchanged.
                if (Status != LayoutRowStatus.Move) return Status.ToString();
                // Nothing moves when the Saved Position is already where it is needed, but the
                // row is still a change.
                return AssignSavedPosition && Distance <= 8.333333333333333e-05
                    ? "Assign"
                    : "Move";
            }
        }
    }

    /// <summary>
    /// What Alignment means to do.
    /// </summary>
    public sealed class LayoutPlan
    {
        public string Title { get; set; } = "";
        public string Reference { get; set; } = "";
        public long ReferenceId { get; set; }
        public AlignMethod Method { get; set; }
        public BoxAnchor Anchor { get; set; }
        public string NativeSavedPosition { get; set; } = "";
        public string Problem { get; set; } = "";
        public List<LayoutRow> Rows { get; } = new List<LayoutRow>();
        public List<string> Notes { get; } = new List<string>();
        /// <summary>
        /// Each call scans every row; CanApply therefore needs an empty Problem and at least one
        /// Move row.
        /// </summary>
        public int Count(LayoutRowStatus s) => Rows.Count(r => r.Status == s);
        public int ChangeCount => Count(LayoutRowStatus.Move);
        public bool CanApply => Problem.Length == 0 && ChangeCount > 0;

        /// <summary>
        /// N formats with a thousands separator in the invariant culture, e.g. 1234 gives "1,234";
        /// Things gives "1 view" but "0 views" and "2 views".
        /// </summary>
        static string N(int n) => n.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture);
        static string Things(int n) => N(n) + (n == 1 ? " view" : " views");

        public string Summary()
        {
            // A non-empty Problem replaces the whole summary.
            if (Problem.Length > 0) return Problem;
            var moved = Rows.Where(r => r.Status == LayoutRowStatus.Move).ToList();
            var sheets = moved.Select(r => r.SheetId).Distinct().Count();
            // For example, 3 Move rows on 2 sheets with no Saved Position read "3 views move on 2
            // sheets"; with one named, the verb becomes getting that Saved Position.
            var s = Things(moved.Count) + (NativeSavedPosition.Length > 0
                ? " get the Saved Position \"" + NativeSavedPosition + "\""
                : " move") + " on " + N(sheets) + (sheets == 1 ? " sheet" : " sheets");
            // The largest move is only added when something moves, because Max throws on an empty
            // sequence.
            if (moved.Count > 0)
                s += " (largest move " + LayoutUnits.Inches(moved.Max(r => r.Distance))
                    + " in)";
            // Counts for these three statuses are appended in this fixed order and only when above
            // zero, e.g. "; 2 skipped".
            foreach (var t in new[] { LayoutRowStatus.Unchanged, LayoutRowStatus.Skipped, LayoutRowStatus.Refused })
            {
                var n = Count(t);
                if (n > 0) s += "; " + N(n) + " " + t.ToString().ToLowerInvariant();
            }
            // Only Move rows are checked for warnings, so warnings on skipped or refused rows are
            // not counted here.
            var warned = moved.Count(r => r.Warnings.Count > 0);
            if (warned > 0) s += "; " + N(warned) + " with warnings";
            return s + ".";
        }

        /// <summary>What the confirmation asks, in plain words.</summary>
        public string ConfirmText()
        {
            var moved = Rows.Where(r => r.Status == LayoutRowStatus.Move).ToList();
            var sheets = moved.Select(r => r.SheetId).Distinct().Count();
            var lines = new List<string>();
            // The first sentence describes either creating and assigning the named Saved Position
            // or a plain move.
            lines.Add(NativeSavedPosition.Length > 0
                ? "Create the Saved Position \"" + NativeSavedPosition + "\" from " + Reference
                  + " and assign it to " + Things(moved.Count) + " on " + N(sheets)
                  + (sheets == 1 ? " sheet." : " sheets.")
                : "Move " + Things(moved.Count) + " on " + N(sheets)
                  + (sheets == 1 ? " sheet." : " sheets."));

            var unpin = moved.Count(r => r.Unpin);
            if (unpin > 0) lines.Add("Unpin, move and pin again " + N(unpin) + ".");

            var skipped = Rows.Where(r => r.Status == LayoutRowStatus.Skipped).ToList();
            // Skipped rows with an Owner get one sentence per distinct owner, grouped and sorted
            // by exact text.
            foreach (var g in skipped.Where(r => r.Owner.Length > 0)
                .GroupBy(r => r.Owner, StringComparer.Ordinal)
                .OrderBy(g => g.Key, StringComparer.Ordinal))
                lines.Add("Skip " + N(g.Count()) + " owned by " + g.Key + ".");

            // These two counts depend on the exact Reason prefixes, so changing the wording of
            // those reasons elsewhere changes them.
            var pinned = skipped.Count(r => r.Owner.Length == 0
                && r.Reason.StartsWith("Skipped: pinned", StringComparison.Ordinal));
            if (pinned > 0) lines.Add("Skip " + N(pinned) + " pinned.");

            var sharedOff = skipped.Count(r => r.Owner.Length == 0
                && r.Reason.StartsWith("Skipped: uses a Saved Position", StringComparison.Ordinal));
            if (sharedOff > 0) lines.Add("Skip " + N(sharedOff) + " that use a Saved Position.");

            // The remainder keeps every skipped row counted exactly once: 5 skipped with 2 owned,
            // 1 pinned and 0 using a Saved Position leaves 2 under "see the preview".
            var other = skipped.Count - skipped.Count(r => r.Owner.Length > 0) - pinned - sharedOff;
            if (other > 0) lines.Add("Skip " + N(other) + " (see the preview for why).");

            var refused = Count(LayoutRowStatus.Refused);
            if (refused > 0) lines.Add("Refuse " + N(refused) + ".");
            // Each read of PlacementProblemCount asks AlignPlanner about every Move row again.
            var problems = PlacementProblemCount;
            if (problems > 0)
                lines.Add(N(problems) + " " + (problems == 1 ? "would" : "would")
                    + " overlap or leave the title block (each says so in the preview).");
            lines.Add("Nothing is deleted; crops, scales, rotations and title blocks are not changed.");
            lines.Add("Continue?");
            // The sentences are joined with single spaces into one paragraph.
            return string.Join(" ", lines);
        }

        /// <summary>Rows whose new placement is known to be bad.</summary>
        public int PlacementProblemCount => Rows.Count(r =>
            r.Status == LayoutRowStatus.Move && AlignPlanner.PlacementProblems(r).Count > 0);

        /// <summary>
        /// When any move has a known placement problem, going back becomes the default choice.
        /// </summary>
        public bool GoBackIsDefault => PlacementProblemCount > 0;

        /// <summary>Identifies what the dialogue showed.</summary>
        public string Fingerprint()
        {
            var b = new System.Text.StringBuilder();
            // The plan's settings form the first line, then each row gets its own line of
            // '|'-separated fields. A change to any listed row field changes the hash, while view
            // names, scales and warnings are not part of it.
            b.Append(Title).Append('|').Append(ReferenceId).Append('|').Append(Method)
                .Append('|').Append(Anchor).Append('|').Append(NativeSavedPosition)
                .Append('|').Append(Problem).Append('\n');
            foreach (var r in Rows)
                b.Append(r.ItemId).Append('|').Append(r.Status).Append('|')
                    .Append(r.Before.Exact()).Append('>').Append(r.After.Exact()).Append('|')
                    .Append(r.Unpin).Append('|').Append(r.AssignSavedPosition).Append('|')
                    .Append(r.Owner).Append('|').Append(r.Reason).Append('\n');
            // Only the hash of the text is returned, so two fingerprints can be compared for
            // equality but not read back.
            return Styles.StylePlanner.Hash(b.ToString());
        }
    }

    /// <summary>What aligning is being asked to do.</summary>
    public sealed class AlignRequest
    {
        public long ReferenceId { get; set; }
        public AlignMethod Method { get; set; }
        public BoxAnchor Anchor { get; set; }
        public bool IncludePinned { get; set; }
        public string NativeSavedPosition { get; set; } = "";
        /// <summary>
        /// The ids of the items to align; starts as an empty list and can be replaced.
        /// </summary>
        public List<long> TargetIds { get; set; } = new List<long>();
    }
}
