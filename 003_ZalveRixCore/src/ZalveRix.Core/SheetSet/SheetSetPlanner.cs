using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZalveRix.Core.NumberSheets;

namespace ZalveRix.Core.SheetSet
{
    /// <summary>
    /// What Make the Sheet Set will do with each row of the list, before it does anything:
    /// the file each sheet becomes, and why a sheet is not made. The disk is asked, not read.
    /// </summary>
    public static class SheetSetPlanner
    {
        public static SheetSetPlan Plan(List<SheetRow> rows, string template, string folder, string pattern,
            string project, bool replace, Func<string, bool> exists, Func<string, bool> openInCad)
        {
            var plan = new SheetSetPlan { Folder = (folder ?? string.Empty).Trim() };
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (SheetRow row in rows)
            {
                var planned = new SheetPlanRow { Row = row, Layout = row.Number.Trim(), FileName = FileName(pattern, row, project) };
                plan.Rows.Add(planned);
                if (planned.FileName.Length > 0 && plan.Folder.Length > 0) planned.Path = Path.Combine(plan.Folder, planned.FileName);
                if (row.Background.Trim().Length > 0 && plan.Folder.Length > 0)
                {
                    string saved = NumberSet.Relative(plan.Folder, row.Background.Trim());
                    planned.Background = new SheetBackground { Path = saved, FullPath = Path.IsPathRooted(saved) };
                }

                // Ticked only picks rows for Set background; every row with a number is made.
                if (row.Number.Trim().Length == 0) planned.Status = SheetStatus.NoNumber;
                else if (planned.FileName.Length == 0) planned.Status = SheetStatus.NoFileName;
                // Two rows that come out as one file name would make one drawing twice.
                else if (!taken.Add(planned.FileName)) planned.Status = SheetStatus.SameFileName;
                else if (planned.Background != null && !exists(row.Background.Trim())) planned.Status = SheetStatus.BackgroundMissing;
                else if (planned.Path.Length > 0 && openInCad(planned.Path)) planned.Status = SheetStatus.OpenInAutoCad;
                else if (planned.Path.Length > 0 && exists(planned.Path)) planned.Status = replace ? SheetStatus.WillReplace : SheetStatus.FileExists;
                else planned.Status = SheetStatus.WillMake;
            }

            if ((template ?? string.Empty).Trim().Length == 0) plan.Blocker = "Choose the template drawing the sheets are made from.";
            else if (!exists(template.Trim())) plan.Blocker = "The template " + template.Trim() + " cannot be found.";
            else if (plan.Folder.Length == 0) plan.Blocker = "Choose the folder the sheets are made in.";
            return plan;
        }

        /// <summary>The pattern with the row's number, title and the project filled in, ".dwg" at the end; empty when nothing is left.</summary>
        private static string FileName(string pattern, SheetRow row, string project)
        {
            string name = (pattern ?? string.Empty).Replace(SheetSetNames.Placeholders[0], row.Number.Trim())
                .Replace(SheetSetNames.Placeholders[1], row.Title.Trim()).Replace(SheetSetNames.Placeholders[2], (project ?? string.Empty).Trim());
            name = new string(name.Select(c => c < ' ' || "\\/:*?\"<>|".IndexOf(c) >= 0 ? '-' : c).ToArray()).Trim();
            if (name.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase)) name = name.Substring(0, name.Length - 4).Trim();
            return name.Length == 0 ? string.Empty : name + ".dwg";
        }
    }

    /// <summary>The whole planned run, built once so the list, the button and the run agree.</summary>
    public sealed class SheetSetPlan
    {
        public List<SheetPlanRow> Rows { get; } = new List<SheetPlanRow>();
        public string Folder { get; set; } = string.Empty;

        /// <summary>Why nothing at all can be made (no template, no folder), or null.</summary>
        public string Blocker { get; set; }

        public int RunCount { get { return Rows.Count(r => r.WillRun); } }
        public bool CanRun { get { return Blocker == null && RunCount > 0; } }
    }

    /// <summary>One row of the list and the drawing it becomes.</summary>
    public sealed class SheetPlanRow
    {
        public SheetRow Row { get; set; }
        public SheetStatus Status { get; set; }
        public string FileName { get; set; } = string.Empty;
        public string Path { get; set; } = string.Empty;

        /// <summary>The layout tab's name: the sheet number.</summary>
        public string Layout { get; set; } = string.Empty;

        /// <summary>How the background drawing is attached, or null for none.</summary>
        public SheetBackground Background { get; set; }

        public bool WillRun { get { return Status == SheetStatus.WillMake || Status == SheetStatus.WillReplace; } }
    }

    /// <summary>The path a background is attached by: relative to the sheet's folder, or in full when it is on another drive.</summary>
    public sealed class SheetBackground
    {
        public string Path { get; set; } = string.Empty;
        public bool FullPath { get; set; }
    }
}
