namespace ZalveRix.Core
{
    /// <summary>What the program calls itself, kept in one place.</summary>
    public static class ProductName
    {
        /// <summary>The license section's second row.</summary>
        public const string LicenseMoreOptions = "License details, activating offline, installing a license file, removing the license";

        /// <summary>The shortest form.</summary>
        public const string Short = "Setwise";

        /// <summary>The usual form: "Setwise for AutoCAD".</summary>
        public const string Plain = "Setwise for AutoCAD";

        /// <summary>The full product name, with the AutoCAD trademark attribution.</summary>
        public const string Long = "Setwise for Autodesk® AutoCAD®";

        /// <summary>The name of the folder its saved data goes in.</summary>
        public const string DataFolder = "SetwiseAutoCAD";

        /// <summary>The vendor name.</summary>
        public const string Maker = "VelviFen";

        /// <summary>The version line: product, version, early-access marker and the host it runs in.</summary>
        public static string VersionLine(string versionText, bool earlyAccess, string hostName)
        {
            // Without early access the marker is left out, along with its leading space.
            return "Setwise for AutoCAD " + versionText
                + (earlyAccess ? " early access" : string.Empty)
                + ". Running in " + hostName + ".";
        }
    }
}
