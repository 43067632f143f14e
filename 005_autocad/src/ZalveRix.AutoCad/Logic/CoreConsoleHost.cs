using System;

namespace ZalveRix.AutoCad.Logic
{
    // Tells the headless accoreconsole apart from the full AutoCAD application.
    public static class HostKind
    {
        // A host that cannot prove it is the full application is treated as headless.
        public static bool IsCoreConsole(string processName, bool hasAcMgd)
        {
            return IsCoreConsole(processName, () => hasAcMgd);
        }

        // The process check stays first so accoreconsole never reaches the acmgd probe.
        public static bool IsCoreConsole(string processName, Func<bool> hasAcMgd)
        {
            var name = (processName ?? string.Empty).Trim();
            // Strips ".exe", so "accoreconsole.exe" and "accoreconsole" both match, in any letter
            // case.
            if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                name = name.Substring(0, name.Length - 4);
            bool byName = string.Equals(name, "accoreconsole", StringComparison.OrdinalIgnoreCase);
            return byName || !hasAcMgd();
        }
    }
}
