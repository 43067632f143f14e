using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using ApplicationException = Autodesk.Revit.Exceptions.ApplicationException;

namespace RevitTools.Revit.Hosting;

/// <summary>
/// Which tags live where: a view to the tags shown in it, and back again. Shared by the
/// tag tools that work a view at a time.
/// </summary>
internal static class TagViews
{
    /// <summary>
    /// Whether a view is in a dependent family: it depends on a primary view, or other
    /// views depend on it.
    /// </summary>
    public static bool InDependentFamily(Document doc, View view) =>
        ViewCrops.Primary(doc, view) is not null || ViewCrops.HasDependents(view);

    /// <summary>
    /// Maps each tag in the given views that belong to a dependent family to the views it
    /// shows in, read straight off each view's own tags. Each view is read once; a view
    /// that cannot be read is skipped. See <see cref="InDependentFamily"/>.
    /// </summary>
    public static Dictionary<long, List<long>> ShownIn(Document doc, IEnumerable<View> views)
    {
        // Tags shown in no qualifying view are absent. No views, or none in a dependent family,
        // gives an empty map.
        var shownIn = new Dictionary<long, List<long>>();

        // Views outside a dependent family are dropped. Repeated views collapse to the first with
        // that id, so each is read once.
        var uniqueViews = views
            .Where(v => InDependentFamily(doc, v))
            .GroupBy(v => Ids.Value(v.Id))
            .Select(g => g.First());

        foreach (var view in uniqueViews)
        {
            IList<ElementId> tagIds;
            try
            {
                tagIds = new FilteredElementCollector(doc, view.Id)
                    .OfClass(typeof(IndependentTag))
                    .ToElementIds()
                    .ToList();
            }
            catch (ApplicationException)
            {
                // A view whose tags cannot be collected adds nothing, and the other views are
                // still mapped.
                continue;
            }

            var viewValue = Ids.Value(view.Id);
            foreach (var tagId in tagIds)
            {
                var tagValue = Ids.Value(tagId);
                // The first sight of a tag starts its list of views.
                if (!shownIn.TryGetValue(tagValue, out var holders))
                    shownIn[tagValue] = holders = [];
                // Keeps each view listed at most once per tag.
                if (!holders.Contains(viewValue))
                    holders.Add(viewValue);
            }
        }

        return shownIn;
    }
}
