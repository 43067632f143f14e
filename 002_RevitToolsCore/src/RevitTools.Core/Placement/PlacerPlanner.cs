/*
 * Plans which requested views go on which sheets and where, using only 2D boxes, sizes and
 * segments. Plan is the entry point: it checks the request, resolves the title block, viewport
 * type and placement area, then pulls the area in off the title block's border (AreaFor, then
 * InsideBorder over the runs BorderRuns joins). It then sorts each view into refused, skipped or
 * candidate rows. Candidates are ordered and FillSheet packs them with RowPacker, first onto the
 * picked sheets and then onto new sheets when CreateSheets is on, removing each placed view from a
 * shared pending list. ApplyMoves then repositions rows the user dragged and records a conflict
 * for each.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RevitTools.Core.Editing;
using RevitTools.Core.Layout;
using RevitTools.Core.Marks;

namespace RevitTools.Core.Placement
{
    /// <summary>
    /// Layout planning for View Placer, in plain geometry (no Revit types): which of the user's views go on
    /// which sheet, and where.
    /// </summary>
    public static class PlacerPlanner
    {
        /// <summary>
        /// Reason texts for rows: those starting with Skipped go with PlacementStatus.Skipped and
        /// those starting with Refused go through Refuse, so the first word always matches the
        /// status Plan sets.
        /// </summary>
        public const string EmptyReason = "Skipped: the view is empty (Revit cannot place an empty view)";
        public const string NotPlaceableReason = "Skipped: Revit will not place this view";
        public const string TooLargeReason = "Refused: larger than the placement area";
        public const string NoRoomReason = "Skipped: no room left on the picked sheets";
        public const string AlreadyPlacedReason = "Refused: already on sheet";

        /// <summary>How far a line must pass into an area to count as crossing it (1/100 in).</summary>
        public const double CrossingInset = 1.0 / 1200.0;

        /// <summary>How far views keep off the title block's border (1/8 in).</summary>
        public const double BorderClearance = 1.0 / 96.0;

        public const double SquareTolerance = 1.0 / 1200.0;

        /// <summary>Half an inch: the margin left inside a title block with no saved area, and the largest gap bridged in a border run.</summary>
        public const double BorderGap = 1.0 / 24.0;

        /// <summary>How many of a title block's lines cross the placement area.</summary>
        public static int TitleBlockCrossings(PlacerTitleBlock titleBlock, Box2 areaRelative)
        {
            // Lines shorter than BorderClearance (1/8 in) are ignored, so short strokes never
            // count. A line must pass at least CrossingInset (1/100 in) inside the area. Plan
            // counts crossings both before and after the area is pulled inside the border.
            return titleBlock.Lines.Count(l => l.Length >= BorderClearance
                                               && l.CrossesInside(areaRelative, CrossingInset, 1.0 / 12000));
        }

        /// <summary>
        /// The placement area pulled in off the title block's border runs that cross it. Null when nothing is left.
        /// </summary>
        public static Box2? InsideBorder(PlacerTitleBlock titleBlock, Box2 area)
        {
            // With no title block there is no border to avoid, so the area comes back unchanged.
            if (titleBlock == null) return area;
            var minX = area.MinX;
            var minY = area.MinY;
            var maxX = area.MaxX;
            var maxY = area.MaxY;
            var midX = (area.MinX + area.MaxX) / 2;
            var midY = (area.MinY + area.MaxY) / 2;
            // The test zone is the area grown by BorderClearance on every side, so a border line
            // just outside the area (within 1/8 in) still pushes the matching edge in.
            var zone = new Box2(
                area.MinX - BorderClearance, area.MinY - BorderClearance,
                area.MaxX + BorderClearance, area.MaxY + BorderClearance);
            var runs = BorderRuns(titleBlock.Lines);
            // A run crossing the enlarged area that stretches across at least half of it is the border.
            foreach (var run in runs)
            {
                // Runs that do not cross the grown zone leave the area alone, whatever their
                // length.
                if (!run.CrossesInside(zone, CrossingInset, 1.0 / 12000)) continue;
                var across = Math.Abs(run.B.X - run.A.X);
                var along = Math.Abs(run.B.Y - run.A.Y);
                // A vertical run is one whose X spread is at most 1/12000 ft (1/1000 in) and whose
                // length is at least half the area's height. Shorter runs are ignored here.
                if (across <= 1.0 / 12000 && along >= area.Height / 2)
                {
                    var x = (run.A.X + run.B.X) / 2;
                    // A run left of the area's centre raises the left edge to BorderClearance past
                    // it; a run on or right of centre lowers the right edge. Example: an area from
                    // x=0 to 30 with a border at x=0.5 gives minX = 0.5 + 1/96 ≈ 0.5104. Max and
                    // Min keep the tightest of several runs and never widen the area.
                    if (x < midX) minX = Math.Max(minX, x + BorderClearance);
                    else maxX = Math.Min(maxX, x - BorderClearance);
                }
                else if (along <= 1.0 / 12000 && across >= area.Width / 2)
                {
                    // Horizontal runs work the same way on Y: below the centre they raise the
                    // bottom edge, on or above it they lower the top edge.
                    var y = (run.A.Y + run.B.Y) / 2;
                    if (y < midY) minY = Math.Max(minY, y + BorderClearance);
                    else maxY = Math.Min(maxY, y - BorderClearance);
                }
            }
            // Null when the clearances leave 1/1000 in or less in either direction; Plan reports
            // that as an area lying outside the border.
            if (maxX - minX <= 1.0 / 12000 || maxY - minY <= 1.0 / 12000) return null;
            return new Box2(minX, minY, maxX, maxY);
        }

        /// <summary>
        /// The title block's vertical and horizontal lines, collinear pieces joined into one run wherever the gap
        /// between them is at most <see cref="BorderGap"/>.
        /// </summary>
        public static List<Segment2> BorderRuns(IEnumerable<Segment2> lines)
        {
            // Each piece is kept as (coordinate, start, end, length) with start at most end, so
            // Join can sort and merge pieces no matter which way each line was drawn.
            var vertical = new List<(double X, double Y0, double Y1, double Length)>();
            var horizontal = new List<(double Y, double X0, double X1, double Length)>();
            foreach (var l in lines ?? Enumerable.Empty<Segment2>())
            {
                var length = l.Length;
                // Strokes shorter than 1/8 in are dropped before joining.
                if (length < BorderClearance) continue;
                var across = Math.Abs(l.B.X - l.A.X);
                var along = Math.Abs(l.B.Y - l.A.Y);
                // Only lines within 1/100 in of vertical or horizontal are kept, and slanted lines
                // are ignored. The coordinate is the midpoint's X for vertical pieces and Y for
                // horizontal ones.
                if (across <= 1.0 / 1200.0)
                    vertical.Add(((l.A.X + l.B.X) / 2, Math.Min(l.A.Y, l.B.Y), Math.Max(l.A.Y, l.B.Y), length));
                else if (along <= 1.0 / 1200.0)
                    horizontal.Add(((l.A.Y + l.B.Y) / 2, Math.Min(l.A.X, l.B.X), Math.Max(l.A.X, l.B.X), length));
            }
            var result = new List<Segment2>();
            // Vertical runs come first in the result, then horizontal ones.
            foreach (var (x, y0, y1) in Join(vertical))
                result.Add(new Segment2(x, y0, x, y1));
            foreach (var (y, x0, x1) in Join(horizontal))
                result.Add(new Segment2(x0, y, x1, y));
            return result;
        }

        /// <summary>
        /// Groups pieces by coordinate after sorting on it, then merges each group's pieces along
        /// the line into runs, each reported at the group's weighted coordinate.
        /// </summary>
        static IEnumerable<(double Coordinate, double From, double To)> Join(
            List<(double Coordinate, double From, double To, double Length)> pieces)
        {
            var groups = new List<List<(double Coordinate, double From, double To, double Length)>>();
            foreach (var piece in pieces.OrderBy(p => p.Coordinate))
            {
                var group = groups.Count > 0 ? groups[groups.Count - 1] : null;
                // New pieces are compared with the group's first piece, not its last, so a group
                // spans at most 1/100 in and a slow drift cannot chain far-apart lines into one
                // group.
                if (group != null && piece.Coordinate - group[0].Coordinate <= 1.0 / 1200.0) group.Add(piece);
                else groups.Add(new List<(double, double, double, double)> { piece });
            }
            foreach (var group in groups)
            {
                var total = group.Sum(p => p.Length);
                // The run's coordinate is the length-weighted mean of its pieces, so long pieces
                // outweigh short ones. Example: pieces at x=1.0 (length 9) and x=1.0005 (length 1)
                // give x=1.00005. The guard avoids dividing by a zero total.
                var coordinate = group.Sum(p => p.Coordinate * p.Length) / (total > 0 ? total : 1);
                double? from = null, to = null;
                // Pieces are visited by start. A piece starting within BorderGap (1/2 in) of the
                // current run's end extends that run; otherwise the run is emitted and a new one
                // begins. Example: 0–5 and 5.03–9 merge into 0–9, while 0–5 and 5.1–9 stay two
                // runs.
                foreach (var piece in group.OrderBy(q => q.From))
                {
                    if (!from.HasValue)
                    {
                        from = piece.From;
                        to = piece.To;
                        continue;
                    }
                    // Pieces closer than the border gap belong to the same run.
                    if (piece.From <= to.Value + BorderGap)
                    {
                        // Max keeps the run's end when a piece lies wholly inside the current run.
                        to = Math.Max(to.Value, piece.To);
                        continue;
                    }
                    yield return (coordinate, from.Value, to.Value);
                    from = piece.From;
                    to = piece.To;
                }
                // Emits the group's last open run, which the loop above never reaches.
                if (from.HasValue) yield return (coordinate, from.Value, to.Value);
            }
        }

        /// <summary>A short description of the placement area, for a refusal reason.</summary>
        public static string AreaWords(Box2 used, Box2 asSaved, bool clipped, string source, bool lessZones)
        {
            // Starts with the size of the area used. When clipped, it names the area as given,
            // calling it saved when the source text starts with "saved", and says it was kept
            // inside the border. Otherwise it appends the source text, if there is one.
            var words = "the placement area is " + used.SizeText();
            if (clipped) words += ", the " + (source.StartsWith("saved", StringComparison.Ordinal) ? "saved " : string.Empty) +
                                  asSaved.SizeText() + " kept inside the title block's border";
            else if (source.Length > 0) words += ", " + source;
            if (lessZones) words += ", less its keep-out zones";
            return words;
        }

        /// <summary>Whether the title block's border could be read from its lines.</summary>
        public static bool BorderKnown(PlacerTitleBlock titleBlock, Box2 area)
        {
            // The border counts as known when any joined run is at least half the area's smaller
            // side. For example, an area 30 by 20 needs a run of 10 or more.
            return titleBlock != null && BorderRuns(titleBlock.Lines).Any(r => r.Length >= Math.Min(area.Width, area.Height) / 2);
        }

        /// <summary>
        /// Compares each coordinate within 1e-9; Plan uses this to tell whether InsideBorder pulled
        /// the area in.
        /// </summary>
        static bool SameBox(Box2 a, Box2 b) =>
            Math.Abs(a.MinX - b.MinX) < 1e-9 && Math.Abs(a.MinY - b.MinY) < 1e-9 &&
            Math.Abs(a.MaxX - b.MaxX) < 1e-9 && Math.Abs(a.MaxY - b.MaxY) < 1e-9;

        /// <summary>
        /// The placement area for a title block, from the settings, or the title block's extent less a 1/2 in margin
        /// when nothing is saved for it (null when neither is known).
        /// </summary>
        public static Box2? AreaFor(PlacerTitleBlock titleBlock, ViewPlacerSettings settings, out string source)
        {
            source = string.Empty;
            if (titleBlock == null) return null;
            // A saved area always wins over the title block's extent.
            var saved = settings?.Area(titleBlock.Name);
            if (saved != null)
            {
                source = "saved for this title block";
                return saved;
            }
            var extent = titleBlock.Extent;
            if (extent == null) return null;
            var area = extent.Value;
            var gap = BorderGap;
            // Null when the extent is no more than 1 in along either side, since a 1/2 in margin
            // on both sides would leave nothing.
            if (area.Width <= 2 * gap || area.Height <= 2 * gap) return null;
            source = "the title block less a 1/2 in margin (no area saved)";
            return new Box2(area.MinX + gap, area.MinY + gap, area.MaxX - gap, area.MaxY - gap);
        }

        /// <summary>The views in the requested order; ties keep a stable order by name and id.</summary>
        public static List<PlaceableView> Ordered(IEnumerable<PlaceableView> views, PlacerOrder order)
        {
            var list = views.ToList();
            switch (order)
            {
                case PlacerOrder.ByName:
                    // Sorts by case-insensitive name, then by case-sensitive name, then by id, so
                    // equal names still come out in one fixed order whatever the input order.
                    return list.OrderBy(v => v.Name, StringComparer.OrdinalIgnoreCase)
                               .ThenBy(v => v.Name, StringComparer.Ordinal)
                               .ThenBy(v => v.Id).ToList();
                case PlacerOrder.ByNumber:
                    // Uses the same tie-breaks as ByName, with NaturalComparer as the main key.
                    return list.OrderBy(v => v.Name, NaturalComparer.Instance)
                               .ThenBy(v => v.Name, StringComparer.Ordinal)
                               .ThenBy(v => v.Id).ToList();
                default:
                    // Any other order keeps the order the views were given in.
                    return list;
            }
        }

        /// <summary>
        /// Plans the placement of the requested views: which are refused or skipped, and which go on which of the
        /// picked (or new) sheets, where.
        /// </summary>
        public static PlacementPlan Plan(PlacerInventory inventory, PlacerRequest request, ViewPlacerSettings settings, ViewportAlignSettings alignSettings)
        {
            if (inventory == null) throw new ArgumentNullException(nameof(inventory));
            if (request == null) throw new ArgumentNullException(nameof(request));
            // Inventory and request are required, while missing settings fall back to defaults.
            if (settings == null) settings = new ViewPlacerSettings();
            if (alignSettings == null) alignSettings = new ViewportAlignSettings();

            // Every early return hands back this plan with Problem set and no sheets or rows.
            var plan = new PlacementPlan { Request = request, TitleBlockType = request.TitleBlockType ?? string.Empty };
            var gap = request.Gap;
            // The gap is in feet, so 0.5 is the 6 in the message names. NaN is tested explicitly
            // because both range comparisons are false for it.
            if (double.IsNaN(gap) || gap < 0 || gap > 0.5)
            {
                plan.Problem = "The gap must be between 0 and 6 in.";
                return plan;
            }

            var titleBlock = inventory.TitleBlock(plan.TitleBlockType);
            if (titleBlock == null)
            {
                plan.Problem = plan.TitleBlockType.Length == 0
                    ? "Pick a title block type."
                    : "The title block type \"" + plan.TitleBlockType + "\" is not loaded in this model.";
                return plan;
            }
            // From here on the plan carries the inventory's own name and id for the title block,
            // not the requested text.
            plan.TitleBlockType = titleBlock.Name;
            plan.TitleBlockTypeId = titleBlock.Id;

            var vpName = (request.ViewportType ?? string.Empty).Trim();
            if (vpName.Length > 0)
            {
                // Viewport types match by name ignoring case, and an unknown name stops planning.
                var picked = inventory.ViewportTypes.FirstOrDefault(t => string.Equals(t.Name, vpName, StringComparison.OrdinalIgnoreCase));
                if (picked == null)
                {
                    plan.Problem = "The viewport type \"" + vpName + "\" is not in this model. Pick another one.";
                    return plan;
                }
                plan.ViewportTypeId = picked.Id;
                plan.ViewportTypeText = picked.Name;
            }
            else
            {
                // A blank name leaves ViewportTypeId null, so the default viewport type is used.
                plan.ViewportTypeText = inventory.DefaultViewportType.Length > 0
                    ? inventory.DefaultViewportType + " (Revit's default)"
                    : "Revit's default";
            }

            // The picked type, or otherwise the default type found by name, supplies the title
            // space added to each view's footprint. When neither is found, TitleSpace.Zero adds
            // nothing.
            var vpType = plan.ViewportTypeId.HasValue
                ? inventory.ViewportTypes.FirstOrDefault(t => t.Id == plan.ViewportTypeId.Value)
                : inventory.ViewportTypes.FirstOrDefault(t => string.Equals(t.Name, inventory.DefaultViewportType, StringComparison.OrdinalIgnoreCase));
            plan.Title = vpType?.Title ?? TitleSpace.Zero;
            // The note is added only when a non-schedule view is requested, since schedules get no
            // title space.
            if (vpType != null && !vpType.Title.HasValue &&
                request.ViewIds.Select(viewId => inventory.View(viewId)).Any(v => v != null && v.Kind != PlaceableKind.Schedule))
            {
                plan.Notes.Add("The title size of viewport type \"" + vpType.Name + "\" is not known yet (none is on a sheet): rows leave no room for view titles. Place one view of this type by hand, then Preview again.");
            }

            if (request.CreateSheets)
            {
                // Numbering is checked up front, before any packing is done.
                var numberingProblem = SheetNumbering.Problem(request.NewSheets);
                if (numberingProblem != null)
                {
                    plan.Problem = numberingProblem;
                    return plan;
                }
            }

            var area = AreaFor(titleBlock, settings, out var source);
            if (!area.HasValue)
            {
                plan.Problem = "No placement area for \"" + titleBlock.Name + "\": no sheet uses this title block yet. Save a placement area for it first (type it in inches from the title block's insertion point).";
                return plan;
            }
            // Crossings are counted on the area as given, and remaining on the clipped area. The
            // warning below can therefore say whether clipping kept views clear of the lines.
            var crossings = TitleBlockCrossings(titleBlock, area.Value);
            var inside = InsideBorder(titleBlock, area.Value);
            if (!inside.HasValue)
            {
                plan.Problem = "The placement area for \"" + titleBlock.Name + "\" (" + area.Value.SizeText() +
                               ") lies outside the title block's border. Save a placement area inside the border.";
                return plan;
            }
            // When InsideBorder changed nothing, clipped stays false and refusal texts name only
            // the area used.
            var clipped = !SameBox(inside.Value, area.Value);
            var asSaved = area.Value;
            var placeArea = inside.Value;
            plan.AreaRelative = placeArea;
            plan.AreaSource = source;
            plan.Notes.Add("Placement area: " + placeArea.SizeText() + ", " + source +
                           (clipped ? ", kept inside the title block's border" : string.Empty) + ".");
            if (!BorderKnown(titleBlock, placeArea))
                plan.Notes.Add("Setwise could not read the border of this title block, so it cannot keep views off the border by itself. Check that the placement area is inside the border.");
            // The extent check allows 1/1000 in of slack.
            if (titleBlock.Extent.HasValue && !titleBlock.Extent.Value.Contains(placeArea, 1.0 / 12000))
                plan.Notes.Add("Warning: the placement area reaches outside the title block.");
            var remaining = TitleBlockCrossings(titleBlock, placeArea);
            if (crossings > 0)
            {
                plan.Notes.Add("Warning: the placement area crosses " + (crossings == 1 ? "1 line" : crossings + " lines") +
                               " of the title block (its border or title strip, drawn in the preview): " +
                               (remaining == 0 ? "views are kept inside the border for this run." : "views placed near the edge may overlap it.") +
                               " Save a placement area inside the border.");
            }

            var zones = alignSettings.Zones(titleBlock.Name);
            // The saved area is checked directly because source may instead describe an area taken
            // from the extent.
            if (zones.Count == 0 && !settings.Area(titleBlock.Name).HasValue)
                plan.Notes.Add("No keep-out zones and no saved placement area for this title block: views may be placed over the title strip. Save a placement area, or keep-out zones in Viewport Align.");
            if (vpName.Length > 0 && request.ViewIds.Select(viewId => inventory.View(viewId)).Any(v => v?.Kind == PlaceableKind.Schedule))
                plan.Notes.Add("Schedules have no viewport type; they are placed as schedules.");

            var waiting = new List<PlacementRow>();
            var candidates = new List<(PlaceableView View, PlacementRow Row)>();
            var legends = new List<PlaceableView>();
            // Keep-out zones are taken at a zero origin so they line up with the relative
            // placement area in the fit test below.
            var zoneBoxes = zones.Select(z => z.OnSheet(Vec2.Zero)).ToList();
            // Duplicate ids are handled once. Checks run in order and a view gets only the first
            // reason that applies: missing, already placed (legends excepted), not placeable,
            // empty, not editable, then too large even for an empty area.
            foreach (var viewId in request.ViewIds.Distinct())
            {
                var view = inventory.View(viewId);
                if (view == null)
                {
                    waiting.Add(new PlacementRow
                    {
                        ViewId = viewId,
                        ViewName = "(element " + viewId.ToString(CultureInfo.InvariantCulture) + ")",
                        Status = PlacementStatus.Refused,
                        Reason = "Refused: no longer in the model"
                    });
                    continue;
                }
                var row = NewRow(view);
                // Legends are exempt from the already-placed refusal, so a legend can go on more
                // than one sheet.
                if (view.Kind != PlaceableKind.Legend && view.Placed)
                {
                    Refuse(row, AlreadyPlacedReason + " " + string.Join(", ", view.OnSheetNumbers) +
                                (view.Kind == PlaceableKind.Schedule ? " (View Placer places a schedule once)" : " (Revit places a view on one sheet only)"));
                }
                else if (!view.CanPlace)
                {
                    row.Status = PlacementStatus.Skipped;
                    row.Reason = NotPlaceableReason + (view.Kind == PlaceableKind.Schedule
                        ? " (a schedule Revit does not place on sheets)"
                        : " (Revit reports it cannot go on a sheet: an empty view, or one Revit refuses for another reason)");
                }
                else if (view.IsEmpty)
                {
                    row.Status = PlacementStatus.Skipped;
                    row.Reason = EmptyReason;
                }
                else if (view.Decision != EditDecision.Edit)
                {
                    row.Status = PlacementStatus.Skipped;
                    row.Reason = OwnershipRules.Reason(view.Decision, view.Owner);
                    if (view.Decision == EditDecision.SkipOwnedByOther)
                        row.Owner = string.IsNullOrWhiteSpace(view.Owner) ? "another user" : view.Owner;
                }
                else if (!RowPacker.FitsAlone(placeArea, zoneBoxes, Footprint(view, plan.Title), gap))
                {
                    Refuse(row, TooLargeReason + " (" + view.SizeText + "; " +
                                AreaWords(placeArea, asSaved, clipped, source, zoneBoxes.Count > 0) + ")");
                }

                // Non-placeable rows wait. Legends are repeated on every sheet only when the
                // request asks; otherwise they are packed like any other view.
                if (row.Status != PlacementStatus.Place) waiting.Add(row);
                else if (request.LegendsOnEverySheet && view.Kind == PlaceableKind.Legend) legends.Add(view);
                else candidates.Add((view, row));
            }

            // Ordered works on views, so this map finds each view's row again; the ids are unique
            // after Distinct.
            var rowOf = candidates.ToDictionary(q => q.View.Id, q => q.Row);
            var pending = new List<(PlaceableView View, PlacementRow Row)>(
                Ordered(candidates.Select(q => q.View), request.Order).Select(v => (v, rowOf[v.Id])));
            var legendPlaced = new HashSet<long>();
            var jumps = new List<(PlacementRow Row, string Ahead)>();
            // Picked sheets are filled in NaturalComparer order of their numbers, with ties broken
            // by id. Missing sheets sort with an empty number.
            var sheets = request.SheetIds.Distinct()
                .Select(sheetId => (Id: sheetId, Sheet: inventory.Sheet(sheetId)))
                .OrderBy(t => t.Sheet?.Number ?? string.Empty, NaturalComparer.Instance)
                .ThenBy(t => t.Id)
                .ToList();

            foreach (var (sheetId, sheet) in sheets)
            {
                if (sheet == null)
                {
                    plan.Sheets.Add(new PlannedSheet
                    {
                        ExistingId = sheetId,
                        Number = "(element " + sheetId.ToString(CultureInfo.InvariantCulture) + ")",
                        Skipped = true,
                        Reason = "Skipped: the sheet no longer exists"
                    });
                    continue;
                }
                // The relative placement area is moved by the sheet's title block origin into
                // sheet coordinates.
                var planned = new PlannedSheet
                {
                    ExistingId = sheet.Id,
                    Number = sheet.Number,
                    Name = sheet.Name,
                    TitleBlockBox = sheet.TitleBlockBox,
                    Origin = sheet.TitleBlockOrigin,
                    Area = placeArea.Moved(sheet.TitleBlockOrigin)
                };
                // Title block lines are drawn only when the type matches. The sheet is added to
                // the plan either way, so the preview can show why it was skipped.
                var sameType = string.Equals(sheet.TitleBlockType, titleBlock.Name, StringComparison.OrdinalIgnoreCase);
                if (sameType)
                    planned.TitleBlockLines.AddRange(titleBlock.Lines.Select(l => l.Moved(sheet.TitleBlockOrigin)));
                planned.Existing.AddRange(sheet.Items);
                foreach (var zone in zones)
                    planned.KeepOuts.Add((zone.Name, zone.OnSheet(sheet.TitleBlockOrigin)));
                plan.Sheets.Add(planned);

                if (!sameType)
                {
                    planned.Skipped = true;
                    planned.Reason = "Skipped: the title block is " +
                                     (sheet.TitleBlockType.Length == 0 ? "missing" : "\"" + sheet.TitleBlockType + "\"") +
                                     ", not \"" + titleBlock.Name + "\"";
                }
                else if (sheet.Decision != EditDecision.Edit)
                {
                    planned.Skipped = true;
                    planned.Reason = OwnershipRules.Reason(sheet.Decision, sheet.Owner);
                    if (sheet.Decision == EditDecision.SkipOwnedByOther)
                        planned.Owner = string.IsNullOrWhiteSpace(sheet.Owner) ? "another user" : sheet.Owner;
                }
                else
                {
                    // This reason is only informational: the sheet is still filled, using its
                    // first title block.
                    if (sheet.TitleBlockCount > 1)
                        planned.Reason = "The sheet has " + sheet.TitleBlockCount + " title blocks; the first is used";
                    var sheetLegends = new List<PlaceableView>();
                    // Each legend already on this sheet gets a skipped row for the sheet, and the
                    // rest are packed first.
                    foreach (var legend in legends)
                    {
                        if (legend.OnSheetIds.Contains(sheet.Id))
                            waiting.Add(SheetRow(NewRow(legend), planned, PlacementStatus.Skipped, "Skipped: already on this sheet", true));
                        else
                            sheetLegends.Add(legend);
                    }
                    // plan.Sheets.Count - 1 is this sheet's index, set by the Add above.
                    FillSheet(planned, plan.Sheets.Count - 1, sheetLegends, pending, gap, plan.Title, waiting, legendPlaced, false, jumps);
                }
            }

            // New sheets are added until pending is empty. Each pass either places at least one
            // view or refuses the first pending view, so the loop always ends.
            if (pending.Count > 0 && request.CreateSheets)
            {
                var numbering = new SheetNumbering(request.NewSheets, inventory.SheetNumbers);
                while (pending.Count > 0)
                {
                    // A new sheet uses the title block's own frame: origin zero, with the relative
                    // area and lines unmoved and no existing items.
                    var fresh = new PlannedSheet { TitleBlockBox = titleBlock.Extent, Origin = Vec2.Zero, Area = placeArea };
                    fresh.TitleBlockLines.AddRange(titleBlock.Lines);
                    foreach (var zone in zones)
                        fresh.KeepOuts.Add((zone.Name, zone.OnSheet(Vec2.Zero)));
                    var before = pending.Count;
                    // This sheet's rows and legend ids are collected apart from the plan's, so
                    // they are kept only if the sheet places a view.
                    var freshWaiting = new List<PlacementRow>();
                    var freshLegends = new HashSet<long>();
                    FillSheet(fresh, plan.Sheets.Count, legends, pending, gap, plan.Title, freshWaiting, freshLegends, true, jumps);
                    // No view fitted beside the every-sheet legends, and FillSheet has then undone
                    // the sheet. The first pending view is refused so the next pass can make
                    // progress.
                    if (pending.Count == before)
                    {
                        var first = pending[0];
                        pending.RemoveAt(0);
                        Refuse(first.Row, "Refused: larger than the placement area next to the legends placed on every sheet");
                        waiting.Add(first.Row);
                        continue;
                    }
                    (string Number, string Name) next;
                    try
                    {
                        // A sheet number is taken only once the sheet is known to be useful; a
                        // numbering failure ends planning with its message.
                        next = numbering.Next();
                    }
                    catch (InvalidOperationException ex)
                    {
                        plan.Problem = ex.Message;
                        return plan;
                    }
                    fresh.Number = next.Number;
                    fresh.Name = next.Name;
                    // Rows were filled before the number existed, so each is stamped now,
                    // including skipped legend rows.
                    foreach (var placed in fresh.Placements.Concat(freshWaiting))
                    {
                        placed.SheetNumber = fresh.Number;
                        placed.SheetName = fresh.Name;
                    }
                    waiting.AddRange(freshWaiting);
                    // Legends count as placed only once their sheet is kept.
                    foreach (var legendId in freshLegends) legendPlaced.Add(legendId);
                    plan.Sheets.Add(fresh);
                }
            }

            PlannedSheet blocked = null;
            // When every picked sheet was skipped, the first one's reason explains why the
            // leftover views were not placed.
            if (sheets.Count > 0 && plan.Sheets.Count(ps => !ps.New) > 0 && plan.Sheets.Where(ps => !ps.New).All(ps => ps.Skipped))
                blocked = plan.Sheets.First(ps => !ps.New && ps.Skipped);
            foreach (var (_, row) in pending)
            {
                row.Status = PlacementStatus.Skipped;
                if (sheets.Count == 0)
                    row.Reason = "Skipped: no sheet picked and \"Create new sheets\" is off";
                else if (blocked != null)
                    row.Reason = "Skipped: the picked sheet " + blocked.Number + " cannot take views (" +
                                 (blocked.Reason.StartsWith("Skipped: ", StringComparison.Ordinal)
                                     ? blocked.Reason.Substring("Skipped: ".Length)
                                     : blocked.Reason) + ")";
                else
                    row.Reason = NoRoomReason + " (tick \"Create new sheets\")";
                waiting.Add(row);
            }

            // Each legend never placed gets a single row, unless it already has a waiting row, for
            // example one skipped on a particular sheet.
            foreach (var legend in legends.Where(l => !legendPlaced.Contains(l.Id)))
            {
                if (waiting.Any(w => w.ViewId == legend.Id)) continue;
                var row = NewRow(legend);
                row.EverySheet = true;
                row.Status = PlacementStatus.Skipped;
                row.Reason = "Skipped: no sheet of the plan has room for it";
                waiting.Add(row);
            }

            // Moves are applied before rows are collected, so the collected rows carry their
            // dragged boxes and conflicts.
            ApplyMoves(plan, request);
            foreach (var planned in plan.Sheets)
                plan.Rows.AddRange(planned.Placements);
            // Each note names the first skipped view that the placed view was moved ahead of.
            foreach (var (row, ahead) in jumps.Where(j => j.Row.Status == PlacementStatus.Place))
                plan.Notes.Add("Order changed: " + row.ViewName + " is placed on " + row.SheetNumber + " ahead of " + ahead + ", to use the room left there.");
            // Placed rows come first, sheet by sheet in plan order, then every refused or skipped
            // row.
            plan.Rows.AddRange(waiting);
            foreach (var planned in plan.Sheets.Where(ps => !ps.Skipped && !ps.New && ps.Placements.Count == 0))
                planned.Reason = planned.Reason.Length > 0 ? planned.Reason : "Nothing more fits on this sheet";
            return plan;
        }

        /// <summary>Moves the placements the user dragged in the preview and notes what each moved one runs into.</summary>
        static void ApplyMoves(PlacementPlan plan, PlacerRequest request)
        {
            // With no moves the plan stays exactly as packed.
            if (request.Moves.Count == 0) return;
            foreach (var sheet in plan.Sheets.Where(x => !x.Skipped))
            {
                // Rows for legends on every sheet are never moved. A move gives the new lower-left
                // corner and keeps the box's width and height.
                foreach (var moved in sheet.Placements.Where(r => !r.EverySheet && request.Moves.ContainsKey(r.ViewId)))
                {
                    var to = request.Moves[moved.ViewId];
                    moved.Box = new Box2(to.X, to.Y, to.X + moved.Box.Width, to.Y + moved.Box.Height);
                    moved.Moved = true;
                }
                // Only moved rows are checked. Each keeps just the first conflict found, tested in
                // this order: placement area, other placed views, existing sheet items, then
                // keep-out zones.
                foreach (var row in sheet.Placements.Where(r => r.Moved))
                {
                    // The footprint adds title space back for non-schedules, matching the sizes
                    // used when packing.
                    var footprint = FootprintOf(row, plan.Title);
                    // The conflict is cleared first so a row moved clear of trouble shows none.
                    row.Conflict = string.Empty;
                    if (!sheet.Area.Contains(footprint, 1.0 / 12000))
                        row.Conflict = "Outside the placement area";
                    foreach (var other in sheet.Placements.Where(r => !ReferenceEquals(r, row) && r.Status == PlacementStatus.Place))
                    {
                        if (row.Conflict.Length == 0 && Overlaps(footprint, FootprintOf(other, plan.Title)))
                            row.Conflict = "Overlaps " + other.ViewName;
                    }
                    foreach (var item in sheet.Existing)
                    {
                        if (row.Conflict.Length == 0 && Overlaps(footprint, item.Box))
                            row.Conflict = "Overlaps " + (item.Name.Length > 0 ? item.Name : "something on the sheet");
                    }
                    foreach (var (zoneName, zoneBox) in sheet.KeepOuts)
                    {
                        if (row.Conflict.Length == 0 && Overlaps(footprint, zoneBox))
                            row.Conflict = "Overlaps the keep-out zone " + zoneName;
                    }
                }
            }
        }

        static Box2 FootprintOf(PlacementRow row, TitleSpace title)
        {
            // row.Box holds the view without its title space (FillSheet stores title.ViewBox of
            // the packed box), so Footprint grows it back for every kind except schedules.
            return row.Kind != PlaceableKind.Schedule ? title.Footprint(row.Box) : row.Box;
        }

        public static bool Overlaps(Box2 a, Box2 b)
        {
            // Strict overlap with a 1e-6 margin: boxes that only touch, or overlap by less than
            // that, do not count.
            return a.MinX < b.MaxX - 1e-6 && b.MinX < a.MaxX - 1e-6 && a.MinY < b.MaxY - 1e-6 && b.MinY < a.MaxY - 1e-6;
        }

        static bool SameSequence(PlaceableKind a, PlaceableKind b)
        {
            // Drafting and detail views share one sequence; every other kind matches only itself.
            bool Detail(PlaceableKind k) => k == PlaceableKind.DraftingView || k == PlaceableKind.DetailView;
            return a == b || Detail(a) && Detail(b);
        }

        /// <summary>
        /// Packs the legends and as many pending views as fit onto one sheet; a later view may jump ahead of skipped
        /// ones when none of them is of its own sequence.
        /// </summary>
        static void FillSheet(PlannedSheet ps, int sheetIndex, List<PlaceableView> legends,
                              List<(PlaceableView View, PlacementRow Row)> pending, double gap, TitleSpace title,
                              List<PlacementRow> waiting, HashSet<long> legendPlaced, bool isNew,
                              List<(PlacementRow Row, string Ahead)> jumps)
        {
            // Obstacles for packing are the keep-out zones and the items already on the sheet.
            var blocked = ps.KeepOuts.Select(k => k.Item2).Concat(ps.Existing.Select(e => e.Box)).ToList();
            var sheetLegends = legends.ToList();
            List<PackedItem> packed;
            while (true)
            {
                // Legends come first in the size list. The loop relies on the packed items being a
                // prefix of the sizes: if fewer items than legends were packed, the first legend
                // left out (at index packed.Count) is dropped with a skipped row and the packing
                // is redone.
                var sizes = sheetLegends.Select(l => Footprint(l, title))
                    .Concat(pending.Select(p => Footprint(p.View, title))).ToList();
                packed = RowPacker.Fill(ps.Area, blocked, sizes, gap);
                if (packed.Count >= sheetLegends.Count) break;
                var dropped = sheetLegends[packed.Count];
                sheetLegends.RemoveAt(packed.Count);
                waiting.Add(SheetRow(NewRow(dropped), ps, PlacementStatus.Skipped, "Skipped: no room on this sheet", true));
            }

            // The pending views packed by that fill are the first packed.Count minus the legend
            // count, by their position in pending.
            var chosen = Enumerable.Range(0, packed.Count - sheetLegends.Count).ToList();
            // Starts one past the first view that failed. Each later view is tried alone, appended
            // after those already chosen, and kept only if the whole set still packs. Example:
            // with pending A, B, C, D and only A and B packed, D (n=3) is tried unless C is of D's
            // sequence.
            for (var n = chosen.Count + 1; n < pending.Count; n++)
            {
                var kind = pending[n].View.Kind;
                var skipped = Enumerable.Range(0, n).Where(j => !chosen.Contains(j)).ToList();
                // A view may not jump ahead of a skipped view of its own sequence, so views of one
                // sequence keep their relative order.
                if (skipped.Any(j => SameSequence(pending[j].View.Kind, kind))) continue;
                var sizes = sheetLegends.Select(l => Footprint(l, title))
                    .Concat(chosen.Select(c => Footprint(pending[c].View, title)))
                    .Concat(new[] { Footprint(pending[n].View, title) }).ToList();
                var tried = RowPacker.Fill(ps.Area, blocked, sizes, gap);
                if (tried.Count != sizes.Count) continue;
                chosen.Add(n);
                packed = tried;
                // Records the first skipped view's name for the order-change note.
                jumps.Add((pending[n].Row, pending[skipped[0]].View.Name));
            }

            var order = 0;
            foreach (var item in packed)
            {
                PlacementRow row;
                // item.Index points into the size list: legends first, then the chosen pending
                // views in ascending order.
                if (item.Index < sheetLegends.Count)
                {
                    var legend = sheetLegends[item.Index];
                    row = NewRow(legend);
                    row.EverySheet = true;
                    legendPlaced.Add(legend.Id);
                }
                else
                {
                    row = pending[chosen[item.Index - sheetLegends.Count]].Row;
                }
                row.Status = PlacementStatus.Place;
                row.SheetIndex = sheetIndex;
                row.SheetNumber = ps.Number;
                row.SheetName = ps.Name;
                row.NewSheet = isNew;
                row.Row = item.Row;
                // Order counts from 1 on each sheet, following the packer's output order.
                row.Order = ++order;
                // Schedules have no title, so the packed box is their own box; other views store
                // the packed box less title space.
                row.Box = row.Kind == PlaceableKind.Schedule ? item.Box : title.ViewBox(item.Box);
                ps.Placements.Add(row);
            }

            // A new sheet that would hold only legends is abandoned: its rows are marked skipped
            // and removed, and pending is left untouched so the caller sees no progress.
            if (chosen.Count == 0 && sheetLegends.Count > 0 && isNew)
            {
                foreach (var row in ps.Placements) row.Status = PlacementStatus.Skipped;
                ps.Placements.Clear();
                return;
            }
            // Removes from the highest index down so the lower indices stay valid.
            foreach (var index in chosen.OrderByDescending(c => c))
                pending.RemoveAt(index);
        }

        static Size2 Footprint(PlaceableView v, TitleSpace title)
        {
            // Non-schedule views are grown by the viewport type's title space, and schedules keep
            // their own size.
            return v.Kind != PlaceableKind.Schedule ? title.Grow(v.Width, v.Height) : new Size2(v.Width, v.Height);
        }

        static PlacementRow NewRow(PlaceableView v)
        {
            // New rows start as Place, and the checks in Plan or FillSheet change that status when
            // needed.
            return new PlacementRow { ViewId = v.Id, ViewName = v.Name, Kind = v.Kind, Status = PlacementStatus.Place };
        }

        static PlacementRow SheetRow(PlacementRow row, PlannedSheet ps, PlacementStatus status, string reason, bool everyCopy)
        {
            // Stamps a row with its status, reason and sheet; Plan and FillSheet use it for legend
            // rows only.
            row.Status = status;
            row.Reason = reason;
            row.SheetNumber = ps.Number;
            row.SheetName = ps.Name;
            row.EverySheet = everyCopy;
            return row;
        }

        static void Refuse(PlacementRow row, string reason)
        {
            row.Status = PlacementStatus.Refused;
            row.Reason = reason;
        }
    }
}
