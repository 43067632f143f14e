using System.Collections.Generic;

namespace ZalveRix.Core.NumberSheets
{
    /// <summary>
    /// The port to the drawings: reading a layout, writing the numbers to a copy, and
    /// reading them back, so the rest can be tested without AutoCAD.
    /// </summary>
    public interface ISheetDrawingAccess
    {
        /// <summary>Reads one named layout's own rows.</summary>
        SheetLayoutRead ReadLayout(string path, string layoutName);

        /// <summary>
        /// Writes every edit from <paramref name="sourcePath"/> to its copy at <paramref name="tempPath"/>.
        /// </summary>
        void WriteNumbers(string sourcePath, string tempPath, string layoutName, IReadOnlyList<NumberEdit> edits);

        /// <summary>Checks the written copy against the edits.</summary>
        string Verify(string originalPath, string newPath, string layoutName, IReadOnlyList<NumberEdit> edits);
    }
}
