namespace ZalveRix.Core.Ribbon
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>One ribbon tool: its key (the command), the panel it sits on and its button label.</summary>
    public sealed class RibbonToolEntry
    {
        public RibbonToolEntry(string key, string panel, string label)
        {
            Key = key ?? throw new ArgumentNullException(nameof(key));
            Panel = panel ?? throw new ArgumentNullException(nameof(panel));
            Label = label ?? throw new ArgumentNullException(nameof(label));
        }

        public string Key { get; }
        public string Panel { get; }
        public string Label { get; }

        /// <summary>A two-line button label ("Number\nSheets") as one line, as a list shows it.</summary>
        public static string OneLine(string ribbonText)
            => string.Join(" ", (ribbonText ?? string.Empty).Split(new[] { '\n', '\r', ' ' }, StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>Which ribbon panels stay: a setting can only hide a tool, never add one.</summary>
    public static class RibbonChoice
    {
        /// <summary>The panels in first-seen order.</summary>
        public static IReadOnlyList<string> Panels(IEnumerable<RibbonToolEntry> tools)
            => tools.Select(t => t.Panel).Distinct(StringComparer.Ordinal).ToList();

        /// <summary>True when the panel keeps at least one tool that is not hidden, so an empty panel is left out.</summary>
        public static bool PanelShown(IEnumerable<RibbonToolEntry> tools, string panel, ICollection<string> hidden)
            => tools.Any(t => string.Equals(t.Panel, panel, StringComparison.Ordinal) && !hidden.Contains(t.Key));
    }

    /// <summary>The words of the ribbon part of Settings.</summary>
    public static class RibbonTexts
    {
        /// <summary>The Setwise panel's two buttons, always shown: the way back to this page and to the license.</summary>
        public static readonly string[] AlwaysShownTools = { "Settings", "About / License" };

        public static string Shown(int shown, int total) => shown + " of " + total + " tools shown";
    }
}
