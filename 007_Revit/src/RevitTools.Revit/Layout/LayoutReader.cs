/*
 * Builds a LayoutInventory of a document's sheets, placed views, schedules and sheet annotations,
 * tying each one back to its host sheet by element id value. Read first fills a map of the real
 * sheets, each with its first title block. The viewport, schedule and annotation passes then look
 * items up in that map, so anything whose owner is not in it is dropped. Each item gets edit
 * decisions from EditGuard, and plan viewports also get a model-to-sheet affine built from Revit's
 * transforms. Other viewports and schedules record a TransformProblem text instead. Returning
 * false from the progress callback throws OperationCanceledException.
 */
using Autodesk.Revit.DB;
using RevitTools.Core.Layout;
using RevitTools.Revit.Hosting;
using RevitTools.Revit.Worksharing;
using ApplicationException = Autodesk.Revit.Exceptions.ApplicationException;

namespace RevitTools.Revit.Layout;

internal static class LayoutReader
{
    /// <summary>
    /// Reads placements and free annotations in a handful of collector passes, then joins them to the
    /// host sheets.
    /// </summary>
    /// <remarks>
    /// <para>A view whose crop spans several regions (<c>GetModelToProjectionTransforms</c> returns more
    /// than one) is carried over and reported in the table rather than guessed at.</para>
    /// </remarks>
    public static LayoutInventory Read(Document doc, Func<string, int, int, bool>? progress = null)
    {
        // The default callback always answers true, so a null progress means the read is never
        // cancelled.
        progress ??= (_, _, _) => true;
        var inv = new LayoutInventory { ModelName = doc.Title, Workshared = doc.IsWorkshared, NativeSavedPositions = SavedPositions.Supported };
        inv.SavedPositionNames.AddRange(SavedPositions.Names(doc));

        // Placeholder and template sheets are left out here, so the later passes skip anything
        // placed on them, since they never enter byHost.
        var sheets = new FilteredElementCollector(doc)
            .OfClass(typeof(ViewSheet)).Cast<ViewSheet>().Where(s => !s.IsPlaceholder && !s.IsTemplate).ToList();

        // Title blocks, once.
        var titleBlocks = new FilteredElementCollector(doc)
            .OfCategory(BuiltInCategory.OST_TitleBlocks).OfClass(typeof(FamilyInstance))
            .Cast<FamilyInstance>()
            .GroupBy(f => Ids.Value(f.OwnerViewId))
            .ToDictionary(g => g.Key, g => g.OrderBy(f => Ids.Value(f.Id)).ToList());

        // Keyed by the sheet's id value; the viewport pass looks hosts up by SheetId and the
        // schedule pass by OwnerViewId.
        var byHost = new Dictionary<long, (ViewSheet Sheet, LayoutSheet Info)>();
        foreach (var s in sheets)
        {
            var info = new LayoutSheet { Id = Ids.Value(s.Id), Number = s.SheetNumber, Name = s.Name };
            // Title blocks were grouped by owner view and ordered by id, so tbs[0] is the lowest
            // id and TitleBlockCount records any extras.
            if (titleBlocks.TryGetValue(info.Id, out var tbs) && tbs.Count > 0)
            {
                var tb = tbs[0];
                info.TitleBlockCount = tbs.Count;
                info.TitleBlockType = ElementFacts.FamilyType(doc, tb);
                // The box is taken in the sheet's coordinates. If it is null and the family has no
                // LocationPoint, neither the box nor the origin is set.
                var box = tb.get_BoundingBox(s);
                if (box is not null) info.TitleBlockBox = new Box2(box.Min.X, box.Min.Y, box.Max.X, box.Max.Y);
                // The family origin where there is one, otherwise the lower left corner of its box.
                if (tb.Location is LocationPoint lp)
                    info.TitleBlockOrigin = new Vec2(lp.Point.X, lp.Point.Y);
                else if (info.TitleBlockBox is { } b)
                    info.TitleBlockOrigin = new Vec2(b.MinX, b.MinY);
            }
            inv.Sheets.Add(info);
            byHost[info.Id] = (s, info);
        }

        // Viewports.
        var viewports = new FilteredElementCollector(doc).OfClass(typeof(Viewport)).Cast<Viewport>().ToList();
        // One counter is reused and reset before each pass. Progress gets the index before the
        // increment, so a pass of 40 reports 0 through 39 against 40.
        var i = 0;
        foreach (var vp in viewports)
        {
            if (!progress("Reading viewports", i++, viewports.Count)) throw new System.OperationCanceledException();
            // Viewports on sheets outside byHost are skipped without a record.
            if (!byHost.TryGetValue(Ids.Value(vp.SheetId), out var host)) continue;
            // A viewport whose view id resolves to no View is also skipped.
            if (doc.GetElement(vp.ViewId) is not View view) continue;

            inv.Items.Add(ReadViewport(doc, vp, view, host.Info));
        }

        // Schedules. They are placed without a Viewport, so the same walk that found the viewports
        // misses them.
        var schedules = new FilteredElementCollector(doc).OfClass(typeof(ScheduleSheetInstance))
            .Cast<ScheduleSheetInstance>().Where(s => !s.IsTitleblockRevisionSchedule).ToList();
        i = 0;
        foreach (var s in schedules)
        {
            if (!progress("Reading schedules", i++, schedules.Count)) throw new System.OperationCanceledException();
            if (!byHost.TryGetValue(Ids.Value(s.OwnerViewId), out var host)) continue;
            var box = s.get_BoundingBox(host.Sheet);
            // A schedule instance with no box in its sheet is not listed.
            if (box is null) continue;

            // Position is the instance's insertion point here, not a box centre. ViewName falls
            // back to the instance name when the schedule element is missing. TransformProblem
            // marks that a schedule never gets a model-to-sheet transform.
            var item = new SheetItem
            {
                Id = Ids.Value(s.Id),
                Kind = SheetItemKind.Schedule,
                SheetId = host.Info.Id, SheetNumber = host.Info.Number, SheetName = host.Info.Name,
                ViewId = Ids.Value(s.ScheduleId),
                ViewName = doc.GetElement(s.ScheduleId)?.Name ?? s.Name,
                ViewKind = "Schedule",
                Pinned = s.Pinned,
                Rotation = Turn(s.Rotation),
                Box = new Box2(box.Min.X, box.Min.Y, box.Max.X, box.Max.Y),
                Position = new Vec2(s.Point.X, s.Point.Y),
                TransformProblem = "a schedule"
            };
            // Checks both the placed schedule instance and the schedule view it shows.
            Ownership(doc, item, s.Id, s.ScheduleId);
            inv.Items.Add(item);
        }

        i = 0;
        foreach (var (sheet, info) in byHost.Values)
        {
            // Annotations are read one sheet at a time, with the same cancellation rule as the
            // other passes.
            if (!progress("Reading sheet notes and symbols", i++, byHost.Count)) throw new System.OperationCanceledException();
            ReadAnnotations(doc, sheet, info, inv);
        }

        // Sorted once, after every pass has appended its items.
        inv.Sort();
        return inv;
    }

    /// <summary>Every text note, image and annotation symbol a sheet carries, title blocks aside, with
    /// its key (see <see cref="AnnotationKeys"/>). An image is keyed by its type name, or "Image" when
    /// it has none.</summary>
    private static void ReadAnnotations(
        Document doc, ViewSheet sheet, LayoutSheet info, LayoutInventory inv)
    {
        // Scoping the collector to the sheet's id returns only elements owned by that sheet view;
        // element types are excluded.
        var all = new FilteredElementCollector(doc, sheet.Id).WhereElementIsNotElementType();
        foreach (var elem in all)
        {
            AnnotationKind kind;
            string key;
            switch (elem)
            {
                case TextNote tn:
                    kind = AnnotationKind.TextNote; key = AnnotationKeys.Text(tn.Text);
                    break;
                case ImageInstance img:
                    kind = AnnotationKind.Image;
                    key = doc.GetElement(img.GetTypeId())?.Name ?? "Image";
                    break;
                // Only annotation-category family instances qualify, and title blocks are excluded
                // because they were already read once per sheet above.
                case FamilyInstance fi when fi.Category is { CategoryType: CategoryType.Annotation } cat
                                            && Ids.Value(cat.Id) != (long)BuiltInCategory.OST_TitleBlocks:
                    key = ElementFacts.FamilyType(doc, fi);
                    // Graphic scales are told apart from other symbols by their family type.
                    kind = AnnotationKeys.IsGraphicScale(key) ? AnnotationKind.GraphicScale : AnnotationKind.Symbol;
                    break;
                // Any other element owned by the sheet is ignored.
                default: continue;
            }

            var box = elem.get_BoundingBox(sheet);
            // Elements that have no box in the sheet are left out, even when their kind matched.
            if (box is null) continue;
            var item = new SheetAnnotation
            {
                Id = Ids.Value(elem.Id),
                SheetId = info.Id, SheetNumber = info.Number,
                Kind = kind, Key = key,
                Box = new Box2(box.Min.X, box.Min.Y, box.Max.X, box.Max.Y),
                Pinned = elem.Pinned
            };
            // Only the element itself is checked; annotations carry no view decision or view
            // owner.
            var check = EditGuard.Check(doc, elem.Id);
            item.Decision = check.Decision;
            item.Owner = check.Owner;
            inv.Annotations.Add(item);
        }
    }

    private static SheetItem ReadViewport(Document doc, Viewport vp, View view, LayoutSheet sheet)
    {
        // Box and Position both come from the viewport's box on the sheet, so Position is the box
        // centre.
        var outline = vp.GetBoxOutline();
        var center = vp.GetBoxCenter();
        var item = new SheetItem
        {
            Id = Ids.Value(vp.Id),
            Kind = view.ViewType == ViewType.Legend ? SheetItemKind.Legend : SheetItemKind.View,
            SheetId = sheet.Id, SheetNumber = sheet.Number, SheetName = sheet.Name,
            ViewId = Ids.Value(view.Id), ViewName = view.Name,
            ViewKind = Kind(view.ViewType),
            PlanLike = view is ViewPlan,
            Scale = SafeScale(view),
            Level = (view as ViewPlan)?.GenLevel?.Name ?? string.Empty,
            Rotation = Turn(vp.Rotation),
            Pinned = vp.Pinned,
            // A dependent view: reported, not moved.
            Dependent = Ids.IsValid(view.GetPrimaryViewId()),
            Box = new Box2(outline.MinimumPoint.X, outline.MinimumPoint.Y, outline.MaximumPoint.X, outline.MaximumPoint.Y),
            Position = new Vec2(center.X, center.Y),
            SavedPosition = SavedPositions.NameOf(doc, view)
        };
        // A missing annotation-crop parameter gives null, which compares as false. A Revit
        // exception leaves both flags at their defaults.
        try
        {
            // Read the view's own switch rather than comparing boxes.
            item.AnnotationCrop = view.get_Parameter(BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE)?.AsInteger() == 1;
            // x-axis (1, 0) is upright; a nonzero Y means the box is rotated.
            if (view.CropBoxActive)
            {
                // The crop box's X axis shows its rotation. At 30° it is about (0.866, 0.5), and Y
                // = 0.5 exceeds 1e-9, so CropRotated is true.
                var bx = view.CropBox.Transform.BasisX;
                item.CropRotated = Math.Abs(bx.Y) > 1e-9;
            }
        }
        catch (ApplicationException) { } // unsupported view: leave the flags unset
        item.TitleBox = ReadTitle(vp);

        // Only ViewPlan views get a transform; every other view records why it has none.
        if (item.PlanLike) ReadTransform(vp, view, item);
        else item.TransformProblem = "not a plan view";

        Ownership(doc, item, vp.Id, view.Id);
        return item;
    }

    /// <summary>
    /// The outline of the viewport's title label, or null when Revit gives none.
    /// An empty outline is <c>(0,0)-(0,0)</c> rather than absent, so that is checked too.
    /// </summary>
    private static Box2? ReadTitle(Viewport vp)
    {
        try
        {
            var o = vp.GetLabelOutline();
            if (o is null) return null;
            var title = new Box2(o.MinimumPoint.X, o.MinimumPoint.Y, o.MaximumPoint.X, o.MaximumPoint.Y);
            // An empty (0,0)-(0,0) outline has zero width and gives null. So does any outline
            // whose width or height is not above 1e-6.
            return title.Width > 1e-6 && title.Height > 1e-6 ? title : null;
        }
        catch (ApplicationException) { return null; }
    }

    private static void ReadTransform(Viewport vp, View view, SheetItem item)
    {
        try
        {
            // Any count other than one is reported, including zero, with the count in the message,
            // such as "split into 2 parts".
            var tw = view.GetModelToProjectionTransforms();
            if (tw.Count != 1)
            {
                item.TransformProblem = "the crop region is split into " + tw.Count + " parts";
                return;
            }
            // The model point is first taken into projection space and then onto the sheet, so the
            // product is a single model-to-sheet transform.
            var m = vp.GetProjectionToSheetTransform().Multiply(tw[0].GetModelToProjectionTransform());
            // If the model Z axis lands with any X or Y part on the sheet, a point's height would
            // shift its sheet position. A 2D affine cannot hold that, so the view is reported
            // instead.
            if (Math.Abs(m.BasisZ.X) > 1e-9 || Math.Abs(m.BasisZ.Y) > 1e-9)
            {
                item.TransformProblem = "the view does not look straight down";
                return;
            }
            // The Z terms are dropped: the in-plane part of m is passed, BasisX.X and BasisY.X
            // first, then BasisX.Y and BasisY.Y, then the origin.
            item.ModelToSheet = new Affine2(m.BasisX.X, m.BasisY.X, m.BasisX.Y, m.BasisY.Y, m.Origin.X, m.Origin.Y);
        }
        catch (ApplicationException e)
        {
            // Revit's own message is kept so the reason shows in the report.
            item.TransformProblem = "Revit gives no transform: " + e.Message;
        }
    }

    /// <summary>
    /// The placed element's decision is always recorded. The view's decision is recorded only when
    /// the view id is valid; otherwise ViewDecision and ViewOwner keep their defaults.
    /// </summary>
    private static void Ownership(Document doc, SheetItem item, ElementId placed, ElementId view)
    {
        var p = EditGuard.Check(doc, placed);
        item.Decision = p.Decision;
        item.Owner = p.Owner;
        if (!Ids.IsValid(view)) return;
        var w = EditGuard.Check(doc, view);
        item.ViewDecision = w.Decision;
        item.ViewOwner = w.Owner;
    }

    private static int SafeScale(View view)
    {
        // A view whose scale Revit cannot give reports 0.
        try { return view.Scale; } catch (ApplicationException) { return 0; }
    }

    /// <summary>
    /// Anything but the two quarter turns maps to None.
    /// </summary>
    private static SheetRotation Turn(ViewportRotation r) => r switch
    {
        ViewportRotation.Clockwise => SheetRotation.Clockwise,
        ViewportRotation.Counterclockwise => SheetRotation.Counterclockwise,
        _ => SheetRotation.None
    };

    /// <summary>
    /// View types not listed fall back to the enum name, so ViewType.Rendering becomes "Rendering".
    /// </summary>
    private static string Kind(ViewType t) => t switch
    {
        ViewType.FloorPlan => "Floor plan",
        ViewType.CeilingPlan => "Ceiling plan",
        ViewType.EngineeringPlan => "Structural plan",
        ViewType.AreaPlan => "Area plan",
        ViewType.Legend => "Legend",
        ViewType.DraftingView => "Drafting view",
        ViewType.ThreeD => "3D view",
        ViewType.Section => "Section",
        ViewType.Elevation => "Elevation",
        ViewType.Detail => "Detail view",
        _ => t.ToString()
    };
}
