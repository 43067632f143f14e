using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RevitTools.Core.Layout;

namespace RevitTools.Revit.Hosting
{
    /// <summary>
    /// What is on a sheet, for the audits that compare sheets with one another: each placed element's bounding box
    /// on the sheet / each viewport's label bounds. Revit's own BoundingBoxXYZ and Outline stop in this file - the
    /// step that makes the rule engine testable, since a Box2 can be built by hand where a native Revit id cannot.
    /// </summary>
    internal static class SheetContent
    {
        /// <summary>One thing placed on a sheet: its id, its name shown to the reviewer, and its footprint.</summary>
        internal sealed class Item
        {
            public long Id { get; set; }
            public string Name { get; set; } = string.Empty;
            public Box2 Box { get; set; }
        }

        /// <summary>Everything the sheet itself owns that has an extent on it. Viewports, schedule instances,
        /// views, title blocks, elements without a category, nested family instances and a few more built-in
        /// categories are out.</summary>
        public static List<Item> Read(Document doc, ViewSheet sheet)
        {
            var items = new List<Item>();
            foreach (Element e in Elements(doc, sheet))
            {
                BoundingBoxXYZ box;
                // With the sheet as the view, the box is in sheet coordinates. Elements with no
                // box are skipped, so Read can return fewer items than Count reports.
                try { box = e.get_BoundingBox(sheet); }
                catch (Autodesk.Revit.Exceptions.ApplicationException) { box = null; }   // no extent on this view

                if (box == null) { continue; }

                // Only X and Y are kept; Z is dropped.
                items.Add(new Item
                {
                    Id = Ids.Value(e.Id),
                    Name = e.Category?.Name ?? e.Name,
                    Box = new Box2(box.Min.X, box.Min.Y, box.Max.X, box.Max.Y),
                });
            }
            return items;
        }

        /// <summary>How many things the walk above sees - the same predicate as Read.</summary>
        public static int Count(Document doc, ViewSheet sheet) => Elements(doc, sheet).Count();

        /// <summary>A viewport's label bounds when they mean something; null when Revit gives no outline or the
        /// outline is narrower or lower than a thousandth of an inch.</summary>
        public static Box2? LabelBox(Viewport vp)
        {
            try
            {
                Outline o = vp.GetLabelOutline();
                if (o == null || o.IsEmpty) { return null; }

                // 1/12000 ft is a thousandth of an inch, since 1 ft = 12 in.
                const double MinSize = 1.0 / 12000;   // feet
                var box = new Box2(o.MinimumPoint.X, o.MinimumPoint.Y, o.MaximumPoint.X, o.MaximumPoint.Y);
                // The comparison is strict, so an outline exactly MinSize wide or high counts as
                // no label.
                return box.Width > MinSize && box.Height > MinSize ? box : (Box2?)null;
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException) { return null; }   // Revit's complaints about this instance
        }

        /// <summary>
        /// This is an iterator, so the collector runs only when enumerated. Read and Count each
        /// collect again, and the try covers only the collection, not the filtering.
        /// </summary>
        private static IEnumerable<Element> Elements(Document doc, ViewSheet sheet)
        {
            IList<Element> onView;
            // Collecting with the sheet's id gives the elements visible in that view. Element
            // types are left out.
            try { onView = new FilteredElementCollector(doc, sheet.Id).WhereElementIsNotElementType().ToElements(); }
            catch (Autodesk.Revit.Exceptions.ApplicationException) { yield break; }   // the sheet left the model between runs

            foreach (Element e in onView)
            {
                if (IsContent(e, sheet)) { yield return e; }
            }
        }

        private static bool IsContent(Element e, ViewSheet sheet)
        {
            // Viewports, schedule instances and views are excluded by type here, and by category
            // below as well.
            if (e is Viewport || e is ScheduleSheetInstance || e is View) { return false; }
            // The comparison uses the integer values so it holds whatever .NET type Revit uses for
            // ElementId.
            if (Ids.Value(e.OwnerViewId) != Ids.Value(sheet.Id)) { return false; }

            Category c = e.Category;   // an element without a category is not counted
            if (c == null) { return false; }

            long bic = Ids.Value(c.Id);
            if (bic == (long)BuiltInCategory.OST_TitleBlocks || bic == (long)BuiltInCategory.OST_Viewports
                || bic == -2000107L
                || bic == (long)BuiltInCategory.OST_ScheduleGraphics)
            {
                return false;
            }

            // A nested family instance is part of its host, which is counted on its own.
            if (e is FamilyInstance f && f.SuperComponent != null) { return false; }
            return true;
        }
    }
}
