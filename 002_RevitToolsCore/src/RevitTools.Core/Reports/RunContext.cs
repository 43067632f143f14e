using System;

namespace RevitTools.Core.Reports
{
    /// <summary>
    /// One stamp for everything a run writes out, so its outputs never disagree about which
    /// model or moment they describe.
    /// </summary>
    public sealed class RunContext
    {
        /// <summary>The title, project or model name <i>as the file names it</i>.</summary>
        public string ModelName { get; set; } = string.Empty;

        /// <summary>Where on disk it lives. Empty for a model that has never been saved.</summary>
        public string ModelPath { get; set; } = string.Empty;

        /// <summary>The Revit version the run was made in.</summary>
        public string RevitVersion { get; set; } = string.Empty;

        /// <summary>The exact installed build, so an exported file says which one produced it.</summary>
        public string ToolVersion { get; set; } = string.Empty;

        /// <summary>The person behind the run, or empty when Revit will not say.</summary>
        public string User { get; set; } = string.Empty;

        /// <summary>The moment of the run; defaults to when the stamp was made.</summary>
        public DateTime When { get; set; } = DateTime.Now;
    }
}
