using Autodesk.Revit.DB;
using RevitTools.Core.Editing;

namespace RevitTools.Revit.Hosting;

/// <summary>
/// Converts a view into the model-free option a tool's view dropdown offers. Shared by
/// every tool that lets you pick the view to act in, so they all show the same kinds and
/// labels.
/// </summary>
internal static class ViewChoices
{
    /// <summary>One entry in a view dropdown.</summary>
    public static ViewPickOption Option(View v) => new(Ids.Value(v.Id), v.UniqueId, v.Name,
        ViewPicks.Label(Kind(v.ViewType), v.Name));

    /// <summary>
    /// A view type as an author phrases it (a detail view rather than "Detail"); any
    /// other type falls back to its enum name.
    /// </summary>
    public static string Kind(ViewType type) => type switch
    {
        ViewType.FloorPlan => "Floor plan",
        ViewType.CeilingPlan => "Ceiling plan",
        ViewType.EngineeringPlan => "Structural plan",
        ViewType.AreaPlan => "Area plan",
        ViewType.ThreeD => "3D view",
        ViewType.Detail => "Detail view",
        ViewType.DraftingView => "Drafting view",
        _ => type.ToString()
    };
}
