using Autodesk.Revit.DB;
using RevitTools.Core.Layout;
using RevitTools.Revit.Hosting;
using ApplicationException = Autodesk.Revit.Exceptions.ApplicationException;

namespace RevitTools.Revit.Layout;

/// <summary>
/// Reads and creates Revit's own saved positions.
/// </summary>
internal static class SavedPositions
{
    /// <summary>
    /// Read into LayoutInventory.NativeSavedPositions; it is always true here.
    /// </summary>
    public static bool Supported => true;

    public static string NameOf(Document doc, View view)
    {
        try
        {
            var id = view.ViewPositionId;
            // Empty when the view has no saved position or its element cannot be found.
            return Ids.IsValid(id) ? (doc.GetElement(id)?.Name ?? string.Empty) : string.Empty;
        }
        catch (ApplicationException) { return string.Empty; }
    }

    public static List<string> Names(Document doc)
    {
        try
        {
            // A failure returns no names instead of ending the layout read.
            return [.. new FilteredElementCollector(doc).OfClass(typeof(ViewPosition)).Select(e => e.Name)];
        }
        catch (ApplicationException) { return []; }
    }

    /// <summary>
    /// Creates one saved position from <paramref name="reference"/>'s position at the anchor the
    /// method calls for, assigns it to the reference's own view and to each target, and returns the
    /// name the new position was given.
    /// </summary>
    public static string CreateAndAssign(
        Document doc, string name, Viewport reference, AlignMethod method,
        BoxAnchor anchor, IEnumerable<View> targets)
    {
        // ExactPosition always uses the view origin, whatever box anchor was chosen.
        ViewAnchor theirs = method == AlignMethod.ExactPosition ? ViewAnchor.ViewOrigin : Map(anchor);
        var position = reference.GetPositionAtViewAnchor(theirs);
        var vp = ViewPosition.Create(doc, name, position, theirs);
        // The reference view is assigned too, so it shares the saved position with its targets.
        if (doc.GetElement(reference.ViewId) is View src) src.ViewPositionId = vp.Id;
        foreach (var v in targets) v.ViewPositionId = vp.Id;
        return vp.Name;
    }

    /// <summary>
    /// Any anchor not listed maps to Center.
    /// </summary>
    private static ViewAnchor Map(BoxAnchor anchor) => anchor switch
    {
        BoxAnchor.BottomRight => ViewAnchor.BottomRight,
        BoxAnchor.BottomLeft => ViewAnchor.BottomLeft,
        BoxAnchor.TopLeft => ViewAnchor.TopLeft,
        BoxAnchor.TopRight => ViewAnchor.TopRight,
        _ => ViewAnchor.Center
    };
}
