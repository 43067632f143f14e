using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitTools.Core.Diagnostics;
using RevitTools.Core.Marks;
using RevitTools.Core.Reports;

namespace RevitTools.Revit.Hosting
{
    /// <summary>
    /// Reads about an element or a category that several tools need alike: its workset, its family and type, its
    /// text parameters, the levels and the worksets of a model, how to turn feet into the model's unit, and how to
    /// zoom to a result.
    ///
    /// Everything here swallows Revit's own complaints (element has been deleted, parameter has no value): an
    /// unreadable detail is an empty cell, never a failed report.
    /// </summary>
    internal static class ElementFacts
    {
        public static bool TemporaryHideIsolate(View view)
        {
            // Any Revit API error reads as no temporary hide or isolate.
            try { return view.IsTemporaryHideIsolateActive(); }
            catch (Autodesk.Revit.Exceptions.ApplicationException) { return false; }
        }

        /// <summary>
        /// Material tags are not element tags, and neither are tags whose material flag can't be
        /// read.
        /// </summary>
        public static bool IsElementTag(IndependentTag tag)
        {
            // Material tags stay out even though they are tags.
            try { if (tag.IsMaterialTag) { return false; } }
            catch (Autodesk.Revit.Exceptions.ApplicationException) { return false; }

            Category category = tag.Category;

            // A tag whose category no longer resolves still is an annotation: count it with the others.
            if (category == null) { return true; }

            // Two more tag categories stay out by their built-in ids.
            long bic = Ids.Value(category.Id);
            // Built-in category ids are negative, so a user category never matches these two.
            return bic != -2005029L && bic != -2005027L;
        }

        /// <summary>
        /// OST_ plus an identifier Revit knows. Enum.TryParse accepts any integer string too, handing back a value
        /// no Category answers to; such a key is rejected rather than matched against a guess.
        /// </summary>
        public static bool TryCategory(string key, out BuiltInCategory bic)
            => System.Enum.TryParse(key, false, out bic)
               && System.Enum.IsDefined(typeof(BuiltInCategory), bic)
               && key.StartsWith("OST_", System.StringComparison.Ordinal);

        /// <summary>The element's built-in category as the key of its member: "OST_Walls". Null for a category
        /// without one.</summary>
        public static string CategoryKey(Element e)
        {
            Category category = e.Category;
            if (category == null) { return null; }

            long id = Ids.Value(category.Id);
            // Built-in categories have negative ids within int range. Zero or above, or below
            // int.MinValue, gives null. An id with no defined member still casts, and its name is
            // then its digits.
            return id >= 0 || id < int.MinValue ? null : ((BuiltInCategory)(int)id).ToString();
        }

        public static string WorksetName(Document doc, Element e)
        {
            // Outside worksharing there is no workset to name, so the result is empty.
            if (!doc.IsWorkshared) { return string.Empty; }

            try { return doc.GetWorksetTable().GetWorkset(e.WorksetId)?.Name ?? string.Empty; }
            catch (Autodesk.Revit.Exceptions.ApplicationException) { return string.Empty; }
        }

        public static string FamilyType(Document doc, Element e)
        {
            ElementType type = doc.GetElement(e.GetTypeId()) as ElementType;
            // With no type, the element's own name is used. A type with an empty family name gives
            // the type name alone; otherwise the form is Family: Type.
            return type == null
                ? e.Name
                : (type.FamilyName.Length > 0 ? type.FamilyName + ": " : string.Empty) + type.Name;
        }

        /// <summary>The name of the element's level, or of an MEP curve's reference level; empty when it has none.</summary>
        public static string LevelName(Document doc, Element e)
        {
            // An invalid LevelId gives null from GetElement, so an MEP curve falls back on its
            // reference level.
            Level level = doc.GetElement(e.LevelId) as Level ?? (e as MEPCurve)?.ReferenceLevel;
            return level?.Name ?? string.Empty;
        }

        public static string Text(Parameter p)
        {
            if (p == null || !p.HasValue) { return string.Empty; }

            // Text parameters give their raw text. Others give the value as the model formats it,
            // units included.
            return (p.StorageType == StorageType.String ? p.AsString() : p.AsValueString()) ?? string.Empty;
        }

        /// <summary>The names of the project levels, ordered by elevation, each name once.</summary>
        public static System.Collections.Generic.List<string> Levels(Document doc)
        {
            // Levels are ordered by elevation before Distinct, so a name used on two levels keeps
            // the lower one's place.
            return new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .OrderBy(l => l.Elevation).Select(l => l.Name).Distinct(System.StringComparer.Ordinal).ToList();
        }

        /// <summary>The model's user worksets by name in natural order. Empty in a model that isn't
        /// workshared.</summary>
        public static System.Collections.Generic.List<string> Worksets(Document doc)
        {
            if (!doc.IsWorkshared) { return new System.Collections.Generic.List<string>(); }

            return new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset).ToWorksets()
                .Select(w => w.Name).OrderBy(n => n, NaturalComparer.Instance).ToList();
        }

        /// <summary>How a length in feet is written in the model's own unit: 12'-10 7/32" in an imperial model
        /// and 3923 mm in a metric one. Falls back on the feet-and-inches form when Revit won't format.</summary>
        public static System.Func<double, string> LengthFormatter(Document doc)
        {
            Units units = doc.GetUnits();

            // Units are read when the formatter is made; a later change to the model's units is
            // not seen.
            return feet =>
            {
                // false asks for the display form, not the editing form.
                try { return UnitFormatUtils.Format(units, SpecTypeId.Length, feet, false); }
                catch (Autodesk.Revit.Exceptions.ApplicationException) { return ReportContext.FeetInches(feet); }
            };
        }

        /// <summary>Whether the model's display unit system is metric. False when Revit won't say.</summary>
        public static bool IsMetric(Document doc)
        {
            try { return doc.DisplayUnitSystem == DisplayUnit.METRIC; }
            catch (Autodesk.Revit.Exceptions.ApplicationException) { return false; }
        }

        /// <summary>What a report sheet has to say about where its numbers came from: the model as its file names
        /// it, the Revit build and this tool's, who ran it, when.</summary>
        public static RunContext Context(UIApplication app, Document doc)
        {
            string modelPath = doc.PathName;
            try
            {
                // A detached copy no longer has a central, so its own path is kept.
                if (doc.IsWorkshared && !doc.IsDetached)
                {
                    ModelPath central = doc.GetWorksharingCentralModelPath();
                    if (central != null) { modelPath = ModelPathUtils.ConvertModelPathToUserVisiblePath(central); }
                }
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException) { /* no central path: the document's own path will have to do */ }

            return new RunContext
            {
                ModelName = doc.Title,
                ModelPath = modelPath,
                RevitVersion = "Revit " + app.Application.VersionNumber + " (" + app.Application.SubVersionNumber
                    + ", build " + app.Application.VersionBuild + ")",
                ToolVersion = AddinInfo.Version + " for " + AddinInfo.HostName,
                User = System.Environment.UserName,
                When = System.DateTime.Now,
            };
        }

        /// <summary>The central model's own identity when there is one, the Revit file's otherwise; the note is
        /// the sentence a detached copy wants next to Accepted.</summary>
        public static (string ModelId, string Note) ModelId(Document doc)
        {
            try
            {
                // Every local copy shares the central GUID, so the id is the central model's
                // rather than one copy's.
                if (doc.IsWorkshared && !doc.IsDetached) { return ("central-" + doc.WorksharingCentralGUID.ToString("D"), string.Empty); }
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException) { /* no central: the document's own id will have to do */ }

            // Without a central, the file's CreationGUID is the key. The note is set only for a
            // detached copy.
            return ("doc-" + doc.CreationGUID.ToString("D"),
                doc.IsDetached ? "Detached copy: Accepted marks are kept for this copy only." : string.Empty);
        }

        /// <summary>Selects one element, switches the active view to where it lives and zooms to the place. Null
        /// on success; a sentence for the reviewer when there is nothing to zoom to.</summary>
        public static string ZoomTo(UIApplication app, Document doc, ElementId id, XYZ point)
        {
            UIDocument uidoc = app.ActiveUIDocument;
            // Element ids belong to one document, so a report from another model must not select
            // in the active one.
            if (uidoc == null || !uidoc.Document.Equals(doc))
            {
                return "Switch to the model \"" + doc.Title + "\" first: this report was run there.";
            }

            Element e = doc.GetElement(id);
            if (e == null) { return "The element no longer exists. Click Run to refresh the report."; }

            // A view-specific element: switch to its owner view and select it there.
            if (e.OwnerViewId != ElementId.InvalidElementId)
            {
                View owner = doc.GetElement(e.OwnerViewId) as View;
                if (owner != null && !owner.IsTemplate)
                {
                    if (!uidoc.ActiveView.Id.Equals(owner.Id)) { uidoc.RequestViewChange(owner); }
                    uidoc.Selection.SetElementIds(new System.Collections.Generic.List<ElementId> { id });
                    return null;
                }
            }

            // When the active view does not show the element, try the plan of its level first and let
            // ShowElements take it from there.
            bool placed = point != null && ActiveViewShows(uidoc, id);
            // Only a view that doesn't show the element is swapped for a level plan.
            if (!placed && !ActiveViewShows(uidoc, id)) { OpenLevelPlan(uidoc, e); }

            if (!placed) { uidoc.ShowElements(new System.Collections.Generic.List<ElementId> { id }); }
            uidoc.Selection.SetElementIds(new System.Collections.Generic.List<ElementId> { id });

            if (point != null)
            {
                // 3 feet either side keeps the element on screen next to its neighbours.
                UIView open = uidoc.GetOpenUIViews().FirstOrDefault(v => v.ViewId == uidoc.ActiveView.Id);
                if (open != null)
                {
                    const double HalfSide = 3.0;
                    open.ZoomAndCenterRectangle(
                        point - new XYZ(HalfSide, HalfSide, HalfSide),
                        point + new XYZ(HalfSide, HalfSide, HalfSide));
                }
            }

            return null;
        }

        /// <summary>
        /// Makes a floor or ceiling plan of the element's level the active view, if one of them shows the element.
        ///
        /// The level is the element's own, or an MEP curve's reference level. Open plans come first, then floor
        /// plans before ceiling plans, then by name. No level or no such plan: no change.
        /// </summary>
        private static void OpenLevelPlan(UIDocument uidoc, Element element)
        {
            try
            {
                Document doc = uidoc.Document;

                ElementId level = element.LevelId;
                // A null or invalid LevelId falls back on an MEP curve's reference level. Having
                // no level at all ends the search.
                if (level == null || level == ElementId.InvalidElementId)
                {
                    if (element is MEPCurve pipe && pipe.ReferenceLevel != null) { level = pipe.ReferenceLevel.Id; }
                }
                if (level == null || level == ElementId.InvalidElementId) { return; }

                // The views open in the UI; their plans are tried first.
                var open = new System.Collections.Generic.HashSet<ElementId>(uidoc.GetOpenUIViews().Select(v => v.ViewId));

                foreach (ViewPlan view in new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                    .Where(v => !v.IsTemplate
                        && (v.ViewType == ViewType.FloorPlan || v.ViewType == ViewType.CeilingPlan)
                        && v.GenLevel != null && v.GenLevel.Id == level)
                    .OrderByDescending(v => open.Contains(v.Id))     // open plans first
                    .ThenBy(v => v.ViewType == ViewType.FloorPlan ? 0 : 1)
                    .ThenBy(v => v.Name, System.StringComparer.OrdinalIgnoreCase))
                {
                    // A plan on the right level can still crop or hide the element, so only a plan
                    // that collects it is made active.
                    bool placed = new FilteredElementCollector(doc, view.Id)
                        .WherePasses(new ElementIdSetFilter(new System.Collections.Generic.List<ElementId> { element.Id })).Any();
                    if (!placed) { continue; }

                    // A failure here is logged below, and the view stays as it was.
                    if (!uidoc.ActiveView.Id.Equals(view.Id)) { uidoc.ActiveView = view; }
                    return;
                }
            }
            catch (System.Exception e) when (e is Autodesk.Revit.Exceptions.ApplicationException or System.InvalidOperationException or System.ArgumentException)
            {
                Log.Warn("Zoom to: the level plan was not opened (" + e.Message + ").");
            }
        }

        /// <summary>Whether the view the reviewer is looking at places the element. False for a sheet, a schedule,
        /// a template, or a view that does not show it.</summary>
        public static bool ActiveViewShows(UIDocument uidoc, ElementId id)
        {
            View view = uidoc.ActiveView;
            if (view == null || view.IsTemplate || view is ViewSheet || view is ViewSchedule) { return false; }

            // A view that can't take a view-scoped collector throws ArgumentException and reads as
            // not showing the element.
            try
            {
                return new FilteredElementCollector(uidoc.Document, view.Id)
                    .WherePasses(new ElementIdSetFilter(new System.Collections.Generic.List<ElementId> { id })).Any();
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException) { return false; }
        }

        /// <summary>
        /// Invariant culture: 2.5 seconds reads 2.5 everywhere, never 2,5. Local time is used, so a
        /// clock change during the run skews the result.
        /// </summary>
        public static string Seconds(System.DateTime started)
            => (System.DateTime.Now - started).TotalSeconds.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
    }
}
