using System.Collections.Generic;
using System.Linq;

namespace ObveFen.Logic
{
    /// <summary>The checklist the user settled on plus the command line told to the bundled engine. Plain data, so selection and its consequences can be tested without driving any controls.</summary>
    public sealed class InstallChoices
    {
        public SortedSet<int> RevitYears { get; } = new SortedSet<int>();
        public bool AutoCad { get; set; }
        public bool AllUsers { get; set; }
        public string License { get; set; }
        public string LogFile { get; set; } = string.Empty;

        public int Count => RevitYears.Count + (AutoCad ? 1 : 0);
    }

    /// <summary>Command lines told to the bundled engine, stitched from the product, the selection and the options. The install folder handed to the Uninstaller's `_?=` has its trailing backslash dropped first.</summary>
    public static class EngineCommand
    {
        /// <summary>
        /// Switches always go out in this order: /S first, then /ALLUSERS, /REVIT, /AUTOCAD,
        /// /LICENSE, /LOG. /ALLUSERS is sent only when the product supports it, whatever was
        /// ticked.
        /// </summary>
        public static string Install(ProductInfo product, InstallChoices choices, bool autoCadBuilt)
        {
            List<string> parts = new List<string> { "/S" };
            if (product.SupportsAllUsers && choices.AllUsers) parts.Add("/ALLUSERS");
            // A Revit product always sends /REVIT, even with nothing ticked ("/REVIT=none"). Years
            // come out ascending and culture-neutral: {2025, 2023} gives "/REVIT=2023,2025".
            if (product.HasRevit)
                parts.Add("/REVIT=" + (choices.RevitYears.Count == 0
                    ? "none"
                    : string.Join(",", choices.RevitYears.Select(y => y.ToString(System.Globalization.CultureInfo.InvariantCulture)))));
            // /AUTOCAD is left out entirely, rather than sent as 0, unless the product has AutoCAD
            // and the AutoCAD part was built.
            if (product.HasAutoCad && autoCadBuilt)
                parts.Add("/AUTOCAD=" + (choices.AutoCad ? "1" : "0"));
            if (!string.IsNullOrEmpty(choices.License)) parts.Add(SetupArguments.QuoteOption("/LICENSE=", choices.License));
            if (!string.IsNullOrEmpty(choices.LogFile)) parts.Add(SetupArguments.QuoteOption("/LOG=", choices.LogFile));
            return string.Join(" ", parts);
        }

        /// <summary>Send the Uninstaller one of its silent modes, or the extra arguments given instead of them.</summary>
        public static string Uninstall(bool purge, string logFile, string installDir, string extra = null)
        {
            List<string> parts = new List<string>();
            // Non-empty extra replaces /S, /PURGE and /LOG altogether.
            if (!string.IsNullOrEmpty(extra)) parts.Add(extra);
            else
            {
                parts.Add("/S");
                if (purge) parts.Add("/PURGE");
                if (!string.IsNullOrEmpty(logFile)) parts.Add(SetupArguments.QuoteOption("/LOG=", logFile));
            }
            // _?= is always appended last, extra or not. "C:\Tools\" is sent as "_?=C:\Tools".
            parts.Add("_?=" + HostDetection.TrimOneBackslash(installDir));
            return string.Join(" ", parts);
        }
    }
}
