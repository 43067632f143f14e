using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using ApplicationException = Autodesk.Revit.Exceptions.ApplicationException;

namespace RevitTools.Revit.Hosting;

/// <summary>
/// A view's dependent relations, read from the model: the primary view it depends on,
/// and whether other views depend on it.
/// </summary>
internal static class ViewCrops
{
    /// <summary>The view this one is a dependent of, or null if it is not one.</summary>
    public static View? Primary(Document doc, View view)
    {
        try
        {
            // A view that is not a dependent has an invalid primary id and gives null. So does an
            // id that does not resolve to a View.
            var primaryId = view.GetPrimaryViewId();
            return Ids.IsValid(primaryId) ? doc.GetElement(primaryId) as View : null;
        }
        catch (ApplicationException)
        {
            // A view that throws here counts as not a dependent.
            return null;
        }
    }

    /// <summary>Whether this view has any dependent views.</summary>
    public static bool HasDependents(View view)
    {
        // A view that throws here counts as having no dependents.
        try { return view.GetDependentViewIds().Any(); }
        catch (ApplicationException) { return false; }
    }
}
