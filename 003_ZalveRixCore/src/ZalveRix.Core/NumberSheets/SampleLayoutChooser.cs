using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalveRix.Core.NumberSheets
{
    // Which layout of the sample drawing a Pick X or Pick Y run opens on, and which
    // layout the drawing is put back on afterwards.
    public sealed class LayoutInfo
    {
        /// <summary>
        /// Defaults to empty so the Length check in Choose does not meet a null name.
        /// </summary>
        public string Name { get; set; } = string.Empty;
        public bool IsModel { get; set; }   // the Model tab, which is not a sheet
        public int TabOrder { get; set; }
    }

    public sealed class LayoutChoice
    {
        public string Name { get; set; }    // the layout to start on; null when there is none
        public string Problem { get; set; } // what to tell the user when there is none
    }

    public static class SampleLayoutChooser
    {
        public static LayoutChoice Choose(string file, IEnumerable<LayoutInfo> layouts, string preferred, string current)
        {
            return Choose(file, layouts, preferred, current, false);
        }

        // Without keepCurrent the preferred layout comes first, then the current one, then the
        // first sheet; with keepCurrent the current layout comes before the preferred one.
        public static LayoutChoice Choose(string file, IEnumerable<LayoutInfo> layouts, string preferred, string current, bool keepCurrent)
        {
            // The Model tab and unnamed layouts are dropped; ordering by TabOrder makes paper[0]
            // the first sheet tab.
            var paper = (layouts ?? Enumerable.Empty<LayoutInfo>())
                .Where(l => !l.IsModel && l.Name.Length > 0)
                .OrderBy(l => l.TabOrder)
                .ToList();
            // With no sheet, Name stays null and only Problem is set.
            if (paper.Count == 0)
                return new LayoutChoice { Problem = SamplePickText.NoLayout(file) };

            LayoutInfo pick;
            if (!keepCurrent)
                pick = Find(paper, preferred) ?? Find(paper, current) ?? paper[0];
            else
                pick = Find(paper, current) ?? Find(paper, preferred) ?? paper[0];
            return new LayoutChoice { Name = pick.Name };
        }

        // The layout to put the drawing back on once the pick is done. Null means not at all.
        public static string RestoreTo(bool openedByTool, string before, string switchedTo)
        {
            // A drawing the tool opened is closed, not switched back; a missing name on either
            // side also means no switch.
            if (openedByTool || string.IsNullOrEmpty(before) || string.IsNullOrEmpty(switchedTo)) return null;
            // Names differing only by case are the same layout, so nothing needs restoring.
            return string.Equals(before, switchedTo, StringComparison.OrdinalIgnoreCase) ? null : before;
        }

        private static LayoutInfo Find(List<LayoutInfo> paper, string name)
        {
            // A null or empty name never matches; matching ignores case.
            return string.IsNullOrEmpty(name) ? null : paper.FirstOrDefault(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
