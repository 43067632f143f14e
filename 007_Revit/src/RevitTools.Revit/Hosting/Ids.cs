using Autodesk.Revit.DB;

namespace RevitTools.Revit.Hosting
{
    /// <summary>
    /// Revit's element identity, isolated so the rest of the adapter doesn't know which .NET type Revit hands
    /// out this build. Everything above this line wants one number, whichever the host gives it.
    ///
    /// Find the call sites through the `Ids.` qualifier, not bare `.Value` (Parameter.AsDouble() and friends
    /// return true .NET doubles and must never be rewritten).
    /// </summary>
    internal static class Ids
    {
        /// <summary>The integer id behind an element; -1 is Revit's "no id".</summary>
        public static long Value(ElementId id) => id.Value;

        /// <summary>The element id for a stored integer id.</summary>
        public static ElementId Make(long value) => new ElementId(value);

        /// <summary>True when the id names an element; treats null as false.</summary>
        public static bool IsValid(ElementId id) => id != null && id != ElementId.InvalidElementId;
    }
}
