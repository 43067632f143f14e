using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace RevitTools.Core.Reports
{
    /// <summary>
    /// The name an export is saved under, worked out once so every tool names its files the
    /// same way.
    /// </summary>
    public static class ReportFiles
    {
        /// <summary>
        /// The default name a report is saved under: the tool, the model, the date.
        /// </summary>
        /// <remarks>
        /// The model leaves its <c>.rvt</c>, because that is not what the report is about and
        /// it makes the name longer to read in a save dialog. Characters a file name cannot
        /// hold become underscores.
        /// </remarks>
        public static string DefaultName(string tool, string modelName, DateTime when,
            string extension = ".xlsx")
        {
            // A blank model name becomes "Model", so the name never has an empty gap.
            string model = string.IsNullOrWhiteSpace(modelName) ? "Model" : modelName.Trim();
            // ".rvt" is stripped once, in any case, and only at the end.
            if (model.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase))
                model = model.Substring(0, model.Length - 4);

            // HHmm has no colon because ':' cannot appear in a Windows file name. The tool is
            // trimmed but not defaulted.
            string name = $"{tool.Trim()} {model} {when.ToString("yyyy-MM-dd HHmm", CultureInfo.InvariantCulture)}";
            char[] invalid = System.IO.Path.GetInvalidFileNameChars().Concat(new[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*' }).ToArray();
            // Control characters below a space also become '_'. The extension is appended after
            // the replacement, so its dot is kept.
            return new string(name.Select(c => invalid.Contains(c) || c < ' ' ? '_' : c).ToArray()) + extension;
        }
    }
}
