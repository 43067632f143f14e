using Autodesk.Revit.DB;
using RevitTools.Core.Editing;

namespace RevitTools.Revit.Hosting
{
    /// <summary>Whether the model can be edited at all - the guard behind the tools that write to a model's own
    /// properties. Checking it up front names the reason once rather than letting each tool fail its own way; the
    /// decision takes the two flags (ReadOnlyRule).</summary>
    internal static class ModelState
    {
        /// <summary>True when the model can't be written: the document or its file is read-only.</summary>
        public static bool IsReadOnly(Document doc)
            => ReadOnlyRule.Refuses(doc.IsReadOnly, doc.IsReadOnlyFile);
    }
}
