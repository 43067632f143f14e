using Autodesk.Revit.DB;

using RevitTools.Core.Layout;
using RevitTools.Core.Placement;
using RevitTools.Revit.Hosting;
using RevitTools.Revit.Worksharing;

using ApplicationException = Autodesk.Revit.Exceptions.ApplicationException;
using Ids = RevitTools.Revit.Hosting.Ids;

namespace RevitTools.Revit.Placement;

#region PlacerReader

/// <summary>Reads the document once into the inventory the placer works on. Shallow: placements only, never view contents.</summary>
internal static class PlacerReader
{
  /// <summary>Reading a title block's lines stops once this many have been collected.</summary>
  private const int MaxTitleBlockLines = 4000;

  /// <summary>The most (in feet, one inch) a placed box may exceed its drawn extent on either axis for the excess to count as padding.</summary>
  private const double MaxBoxPad = 1.0 / 12.0;

  /// <summary>The title block's drawn lines in sheet coordinates: every bound line and polyline segment of its geometry, nested instances walked up to six levels deep, and the straight edges of solids.</summary>
  internal static List<Segment2> TitleBlockLines(FamilyInstance titleBlock, View sheet)
  {
    List<Segment2> result = [];
    GeometryElement geometry;
    try { geometry = titleBlock.get_Geometry(new Options { View = sheet }); }
    catch (ApplicationException)
    { return result; }
    void Walk(GeometryElement g, int depth)
    {
      // Depth 0 is the title block itself; nested instances deeper than six levels are not walked.
      if (g is null || depth > 6)
        return;
      foreach (GeometryObject go in g)
      {
        // The cap is checked before each object and inside each loop that adds segments, so the
        // list never exceeds MaxTitleBlockLines.
        if (result.Count >= MaxTitleBlockLines)
          return;
        switch (go)
        {
          case Line l when l.IsBound:
            // Z is dropped: segments are two-dimensional in sheet coordinates.
            XYZ a = l.GetEndPoint(0), b = l.GetEndPoint(1);
            result.Add(new Segment2(a.X, a.Y, b.X, b.Y));
            break;
          case PolyLine pl:
            IList<XYZ> pts = pl.GetCoordinates();
            for (int i = 1; i < pts.Count; i++)
            {
              if (result.Count >= MaxTitleBlockLines)
                break;
              result.Add(new Segment2(pts[i - 1].X, pts[i - 1].Y, pts[i].X, pts[i].Y));
            }
            break;
          case GeometryInstance nested:
            Walk(nested.GetInstanceGeometry(), depth + 1);
            break;
          case Solid solid:
            foreach (Edge e in solid.Edges)
            {
              if (result.Count >= MaxTitleBlockLines)
                return;
              if (e.AsCurve() is Line l && l.IsBound)
              {
                XYZ start = l.GetEndPoint(0), end = l.GetEndPoint(1);
                result.Add(new Segment2(start.X, start.Y, end.X, end.Y));
              }
            }
            break;
        }
      }
    }
    Walk(geometry, 0);
    return result;
  }

  /// <summary>The title block's lines read from its family document: bound lines of curve elements and filled-region outlines, mapped into sheet coordinates through the instance's transform. Empty when the family cannot be opened for editing or reading fails.</summary>
  internal static List<Segment2> FamilyLines(Document doc, FamilyInstance titleBlock)
  {
    // EditFamily cannot run while a transaction is open or on a read-only document; those cases
    // and non-editable families give an empty list.
    if (doc.IsModifiable || doc.IsReadOnly || titleBlock.Symbol?.Family is not { IsEditable: true } family)
      return [];
    Document? fdoc = null;
    try
    {
      fdoc = doc.EditFamily(family);
      List<Segment2> result = [];
      // Family geometry is in family coordinates; the instance transform takes it onto the sheet.
      Transform toSheet = titleBlock.GetTransform();
      void Add(Curve? c)
      {
        // Arcs and unbound curves are skipped; only straight bound lines become segments.
        if (result.Count >= MaxTitleBlockLines || c is not Line { IsBound: true })
          return;
        XYZ a = toSheet.OfPoint(c.GetEndPoint(0)), b = toSheet.OfPoint(c.GetEndPoint(1));
        result.Add(new Segment2(a.X, a.Y, b.X, b.Y));
      }
      foreach (CurveElement ce in new FilteredElementCollector(fdoc).OfClass(typeof(CurveElement)).Cast<CurveElement>())
        Add(ce.GeometryCurve);
      foreach (FilledRegion fr in new FilteredElementCollector(fdoc).OfClass(typeof(FilledRegion)).Cast<FilledRegion>())
      {
        foreach (CurveLoop loop in fr.GetBoundaries())
          foreach (Curve c in loop)
            Add(c);
      }
      return result;
    }
    catch (ApplicationException)
    {
      return [];
    }
    catch (InvalidOperationException)
    {
      return [];
    }
    finally
    {
      // The family document is closed without saving, also after a failed read; a failure to close
      // is ignored.
      try { fdoc?.Close(false); }
      catch (ApplicationException)
      { }
    }
  }

  /// <summary>Reads sheets, their placements, title blocks, viewport types and placeable views into an inventory; throws OperationCanceledException when progress returns false.</summary>
  public static PlacerInventory Read(Document doc, Func<string, int, int, bool>? progress = null)
  {
    // With no callback, progress always continues.
    progress ??= static (_, _, _) => true;
    PlacerInventory inventory = new PlacerInventory { ModelName = doc.Title, Workshared = doc.IsWorkshared };
    // Placeholder sheets stay here so their numbers are reported as taken, but they get no entry
    // in byView and no placements.
    List<ViewSheet> sheets = [.. new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().Where(static s => !s.IsTemplate)];
    inventory.SheetNumbers.AddRange(sheets.Select(static s => s.SheetNumber));
    // Grouped by owning sheet and ordered by id, so the first title block of a sheet is the same
    // on every read.
    Dictionary<long, List<FamilyInstance>> titleBlocks = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_TitleBlocks).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().GroupBy(static f => Ids.Value(f.OwnerViewId)).ToDictionary(static g => g.Key, static g => g.OrderBy(static f => Ids.Value(f.Id)).ToList());
    Dictionary<long, (ViewSheet view, PlacerSheet model)> byView = [];
    Dictionary<long, Box2> tbByType = [];
    Dictionary<long, List<Segment2>> tbLinesByType = [];
    foreach (ViewSheet sv in sheets.Where(static s => !s.IsPlaceholder))
    {
      PlacerSheet sheet = new PlacerSheet { Id = Ids.Value(sv.Id), Number = sv.SheetNumber, Name = sv.Name };
      if (titleBlocks.TryGetValue(sheet.Id, out List<FamilyInstance>? tb) && tb.Count > 0)
      {
        FamilyInstance first = tb[0];
        sheet.TitleBlockCount = tb.Count;
        sheet.TitleBlockType = ElementFacts.FamilyType(doc, first);
        if (first.get_BoundingBox(sv) is BoundingBoxXYZ tbb)
          sheet.TitleBlockBox = new Box2(tbb.Min.X, tbb.Min.Y, tbb.Max.X, tbb.Max.Y);
        if (first.Location is LocationPoint lp)
          sheet.TitleBlockOrigin = new Vec2(lp.Point.X, lp.Point.Y);
        else if (sheet.TitleBlockBox is { } box)
          sheet.TitleBlockOrigin = new Vec2(box.MinX, box.MinY);
        // One extent and one set of lines per title-block type, relative to the title block's origin on the first sheet that uses it.
        long typeId = Ids.Value(first.GetTypeId());
        // Only the first sheet using a type sets its extent. Example: a box (1,1)-(4,3) with
        // origin (1,1) is stored as (0,0)-(3,2).
        if (sheet.TitleBlockBox is { } tbExtent && !tbByType.ContainsKey(typeId))
          tbByType[typeId] = tbExtent.Moved(Vec2.Zero - sheet.TitleBlockOrigin);
        if (!tbLinesByType.ContainsKey(typeId))
        {
          List<Segment2> lines = TitleBlockLines(first, sv);
          // Without a border run at least half the title block's shorter side, the family's own lines are used when there are any.
          if (sheet.TitleBlockBox is { } tbBox && !PlacerPlanner.BorderRuns(lines).Any(r => r.Length >= Math.Min(tbBox.Width, tbBox.Height) / 2))
          {
            List<Segment2> fromFamily = FamilyLines(doc, first);
            if (fromFamily.Count > 0)
              lines = fromFamily;
          }
          // Example: with origin (1,2), a segment starting at (1.5,2.5) starts at (0.5,0.5).
          tbLinesByType[typeId] = [.. lines.Select(l => l.Moved(Vec2.Zero - sheet.TitleBlockOrigin))];
        }
      }
      OwnershipCheck ownership = EditGuard.Check(doc, sv.Id);
      sheet.Decision = ownership.Decision;
      sheet.Owner = ownership.Owner;
      inventory.Sheets.Add(sheet);
      byView[sheet.Id] = (sv, sheet);
    }
    Dictionary<long, List<PlacerSheet>> onSheets = [];
    // A view may be on several sheets; each sheet is recorded once per view.
    void On(long viewId, PlacerSheet sheet)
    {
      if (!onSheets.TryGetValue(viewId, out List<PlacerSheet>? l))
        onSheets[viewId] = l = [];
      if (!l.Contains(sheet))
        l.Add(sheet);
    }
    List<Viewport> viewports = [.. new FilteredElementCollector(doc).OfClass(typeof(Viewport)).Cast<Viewport>()];
    Dictionary<long, TitleSpace> titleSpace = [];
    // Paddings start at zero and only grow: each is the largest accepted excess over all viewports
    // or schedule instances.
    double viewPadWidth = 0, viewPadHeight = 0, schedulePadWidth = 0, schedulePadHeight = 0;
    int done = 0;
    foreach (Viewport vp in viewports)
    {
      if (!progress("Reading viewports", done++, viewports.Count))
        throw new OperationCanceledException();
      // Viewports on placeholder sheets are skipped.
      if (!byView.TryGetValue(Ids.Value(vp.SheetId), out (ViewSheet view, PlacerSheet model) sheetPair))
        continue;
      Outline o = vp.GetBoxOutline();
      Box2 box = new Box2(o.MinimumPoint.X, o.MinimumPoint.Y, o.MaximumPoint.X, o.MaximumPoint.Y);
      Box2 padded = box;
      if (doc.GetElement(vp.ViewId) is View placedView && Kind(placedView) is { } placeableKind && placeableKind != PlaceableKind.Schedule)
        try
        {
          // How far a viewport's box exceeds its view's outline is the padding every non-schedule view is grown by.
          Autodesk.Revit.DB.BoundingBoxUV outline = placedView.Outline;
          double padExcessW = box.Width - (outline.Max.U - outline.Min.U), padExcessH = box.Height - (outline.Max.V - outline.Min.V);
          // Example: a box 0.55 wide over a 0.5 wide outline gives 0.05; an excess of 0.1 (over
          // one inch, 0.0833) or a negative one is ignored.
          if (padExcessW >= 0 && padExcessH >= 0 && padExcessW < MaxBoxPad && padExcessH < MaxBoxPad)
          {
            viewPadWidth = Math.Max(viewPadWidth, padExcessW);
            viewPadHeight = Math.Max(viewPadHeight, padExcessH);
          }
        }
        catch (ApplicationException)
        { }
      // The viewport's label widens its box, and the space the label takes is kept per viewport type.
      if (SheetContent.LabelBox(vp) is { } label)
      {
        // Box includes the label; ViewBox keeps the viewport box without it.
        padded = padded.Union(label);
        long typeId = Ids.Value(vp.GetTypeId());
        TitleSpace space = TitleSpace.FromLabel(box, label);
        // Per viewport type, the largest label space seen is kept.
        titleSpace[typeId] = titleSpace.TryGetValue(typeId, out TitleSpace prior) ? prior.Max(space) : space;
      }
      sheetPair.model.Items.Add(new PlacedItem
      {
        Id = Ids.Value(vp.Id),
        ViewId = Ids.Value(vp.ViewId),
        Name = doc.GetElement(vp.ViewId)?.Name ?? string.Empty,
        Box = padded,
        ViewBox = box
      });
      On(Ids.Value(vp.ViewId), sheetPair.model);
    }
    foreach (ScheduleSheetInstance si in new FilteredElementCollector(doc).OfClass(typeof(ScheduleSheetInstance)).Cast<ScheduleSheetInstance>().Where(static s => !s.IsTitleblockRevisionSchedule))
    {
      if (!byView.TryGetValue(Ids.Value(si.OwnerViewId), out (ViewSheet view, PlacerSheet model) sheetPair))
        continue;
      BoundingBoxXYZ? bb = si.get_BoundingBox(sheetPair.view);
      // The excess is measured against the size drawn from the table data, and only when that size
      // is positive.
      if (bb is not null && doc.GetElement(si.ScheduleId) is ViewSchedule vs && Kind(vs) == PlaceableKind.Schedule)
      {
        PlaceableView drawn = new PlaceableView();
        Size(vs, drawn);
        double padExcessW = bb.Max.X - bb.Min.X - drawn.Width, padExcessH = bb.Max.Y - bb.Min.Y - drawn.Height;
        if (drawn.Width > 0 && drawn.Height > 0 && padExcessW >= 0 && padExcessH >= 0 && padExcessW < MaxBoxPad && padExcessH < MaxBoxPad)
        {
          schedulePadWidth = Math.Max(schedulePadWidth, padExcessW);
          schedulePadHeight = Math.Max(schedulePadHeight, padExcessH);
        }
      }
      // Only an instance with a box on the sheet becomes an item; every instance still marks its schedule as placed there.
      if (bb is not null)
        sheetPair.model.Items.Add(new PlacedItem
        {
          Id = Ids.Value(si.Id),
          ViewId = Ids.Value(si.ScheduleId),
          Name = doc.GetElement(si.ScheduleId)?.Name ?? si.Name,
          Box = new Box2(bb.Min.X, bb.Min.Y, bb.Max.X, bb.Max.Y)
        });
      // Runs even for an instance with no box, so its schedule still counts as placed on this
      // sheet.
      On(Ids.Value(si.ScheduleId), sheetPair.model);
    }
    // The rest of each sheet's content is added as items that placements keep clear of.
    foreach ((ViewSheet view, PlacerSheet model) in byView.Values)
      foreach (SheetContent.Item c in SheetContent.Read(doc, view))
        model.Items.Add(new PlacedItem { Id = c.Id, Name = c.Name, Box = c.Box, IsContent = true });
    foreach (FamilySymbol symbol in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_TitleBlocks).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>())
    {
      long id = Ids.Value(symbol.Id);
      PlacerTitleBlock titleBlock = new PlacerTitleBlock
      {
        Id = id,
        Name = (symbol.FamilyName.Length > 0 ? $"{symbol.FamilyName}: " : string.Empty) + symbol.Name,
        Extent = tbByType.TryGetValue(id, out Box2 eb) ? eb : (Box2?)null
      };
      // Lines relative to the title block's origin; none when no sheet uses this type.
      if (tbLinesByType.TryGetValue(id, out List<Segment2>? lines))
        titleBlock.Lines.AddRange(lines);
      inventory.TitleBlocks.Add(titleBlock);
    }
    // The default viewport type and its similar types, each with the label space measured for it.
    ElementId defaultType = doc.GetDefaultElementTypeId(ElementTypeGroup.ViewportType);
    if (Ids.IsValid(defaultType) && doc.GetElement(defaultType) is ElementType vpType)
    {
      inventory.DefaultViewportType = vpType.Name;
      // Distinct lists the default type once; Title is null when no viewport of that type has a
      // label.
      foreach (ElementId typeId in vpType.GetSimilarTypes().Concat([defaultType]).Distinct())
        if (doc.GetElement(typeId) is ElementType similar)
          inventory.ViewportTypes.Add(new ViewportTypeInfo { Id = Ids.Value(typeId), Name = similar.Name, Title = titleSpace.TryGetValue(Ids.Value(typeId), out TitleSpace space) ? space : null });
    }
    // Views are read after viewports and schedule instances, because the paddings and onSheets
    // come from those loops.
    List<View> views = [.. new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Where(static v => !v.IsTemplate)];
    // The sheet ids for the placement check, built once.
    List<ElementId> sheetIds = [.. inventory.Sheets.Select(static x => Ids.Make(x.Id))];
    done = 0;
    foreach (View view in views)
    {
      if (!progress("Reading views", done++, views.Count))
        throw new OperationCanceledException();
      if (Kind(view) is not { } kind)
        continue;
      PlaceableView item = new PlaceableView { Id = Ids.Value(view.Id), Name = view.Name, Kind = kind, Scale = SafeScale(view), IsKeynoteLegend = view is ViewSchedule keynoteLegend && keynoteLegend.ViewType == ViewType.Legend };
      Size(view, item);
      // Schedules grow by the schedule padding, every other kind by the viewport padding.
      if (item.Width > 0 && item.Height > 0)
      {
        // Example: an outline 1.0 wide with viewPadWidth 0.05 becomes 1.05. Zero-size views stay
        // zero.
        item.Width += item.Kind == PlaceableKind.Schedule ? schedulePadWidth : viewPadWidth;
        item.Height += item.Kind == PlaceableKind.Schedule ? schedulePadHeight : viewPadHeight;
      }
      if (onSheets.TryGetValue(item.Id, out List<PlacerSheet>? on))
      {
        item.OnSheetIds.AddRange(on.Select(static s => s.Id));
        item.OnSheetNumbers.AddRange(on.Select(static s => s.Number));
      }
      // CanPlace reads OnSheetIds, so those are filled first.
      item.CanPlace = CanPlace(doc, view, item, sheetIds);
      OwnershipCheck vOwn = EditGuard.Check(doc, view.Id);
      item.Decision = vOwn.Decision;
      item.Owner = vOwn.Owner;
      inventory.Views.Add(item);
    }
    inventory.Sort();
    return inventory;
  }

  /// <summary>The placeable kind of a view, or null when it is not placed by the placer: titleblock-revision and internal keynote schedules, and view types without a kind.</summary>
  private static PlaceableKind? Kind(View view)
  {
    if (view is ViewSchedule schedule)
      return schedule.IsTitleblockRevisionSchedule || schedule.IsInternalKeynoteSchedule ? null : PlaceableKind.Schedule;
    // EngineeringPlan and AreaPlan are treated as floor plans.
    return view.ViewType switch
    {
      ViewType.DraftingView => PlaceableKind.DraftingView,
      ViewType.Detail => PlaceableKind.DetailView,
      ViewType.Legend => PlaceableKind.Legend,
      ViewType.FloorPlan or ViewType.EngineeringPlan or ViewType.AreaPlan => PlaceableKind.FloorPlan,
      ViewType.CeilingPlan => PlaceableKind.CeilingPlan,
      ViewType.Section => PlaceableKind.Section,
      ViewType.Elevation => PlaceableKind.Elevation,
      ViewType.ThreeD => PlaceableKind.ThreeD,
      _ => null
    };
  }

  /// <summary>Whether a view can be placed: a schedule when it is not a template or special schedule and has fields; an already placed view other than a legend always; otherwise when the document allows it on the first sheet it is not yet on.</summary>
  private static bool CanPlace(Document doc, View view, PlaceableView item, List<ElementId> sheets)
  {
    try
    {
      if (view is ViewSchedule schedule)
        return !schedule.IsTemplate && !schedule.IsTitleblockRevisionSchedule && !schedule.IsInternalKeynoteSchedule && schedule.Definition.GetFieldCount() > 0;
      if (item.Placed && item.Kind != PlaceableKind.Legend)
        return true;
      HashSet<long> on = [.. item.OnSheetIds];
      // The check uses the first sheet in sheetIds the view is not on; with none left, or no
      // sheets, the view counts as placeable.
      ElementId? free = sheets.FirstOrDefault(id => !on.Contains(Ids.Value(id)));
      return free is null || Viewport.CanAddViewToSheet(doc, free, view.Id);
    }
    catch (ApplicationException)
    {
      // Any Revit failure makes the view not placeable.
      return false;
    }
  }

  /// <summary>The drawn extent of a view: a schedule's widest header or body section by the summed row heights, any other view's outline.</summary>
  private static void Size(View view, PlaceableView item)
  {
    // On a Revit failure the size is left as it was.
    try
    {
      if (view is ViewSchedule schedule)
      {
        TableData data = schedule.GetTableData();
        double width = 0, height = 0;
        // Width is the wider of header and body; height sums the rows of both. Example: header 2.0
        // wide with one 0.1 row, body 1.8 wide with rows summing 0.6, gives 2.0 by 0.7.
        foreach (SectionType s in new[] { SectionType.Header, SectionType.Body })
        {
          TableSectionData section = data.GetSectionData(s);
          // A missing section adds nothing.
          if (section is null)
            continue;
          double w = 0;
          for (int i = section.FirstColumnNumber; i <= section.LastColumnNumber; i++)
            w += section.GetColumnWidth(i);
          for (int r = section.FirstRowNumber; r <= section.LastRowNumber; r++)
            height += section.GetRowHeight(r);
          width = Math.Max(width, w);
        }
        item.Width = width;
        item.Height = height;
        return;
      }
      Autodesk.Revit.DB.BoundingBoxUV? bb = view.Outline;
      // Without an outline, width and height are left unchanged.
      if (bb is null)
        return;
      // Negative spans clamp to zero.
      item.Width = Math.Max(0, bb.Max.U - bb.Min.U);
      item.Height = Math.Max(0, bb.Max.V - bb.Min.V);
    }
    catch (ApplicationException)
    { }
  }

  private static int SafeScale(View view)
  {
    // 0 when Revit cannot report the scale.
    try { return view.Scale; }
    catch (ApplicationException)
    { return 0; }
  }
}
#endregion PlacerReader
