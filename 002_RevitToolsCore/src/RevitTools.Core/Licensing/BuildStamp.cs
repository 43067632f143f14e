using System;
using System.Linq;
using System.Reflection;

namespace RevitTools.Core.Licensing
{
    /// <summary>
    /// The stamp stamped onto THIS build of an assembly. The Version, RevitToolsReleaseDate and
    /// RevitToolsV1ReleaseDate values in a project file are the single source of truth: they are
    /// compiled into the assembly as AssemblyMetadata (with a plain assembly Version from Version,
    /// so manifests and logs report it).
    /// </summary>
    public sealed class BuildStamp
    {
        /// <param name="version">The build's version. 0.x.y is a pre-1.0 build.</param>
        /// <param name="releaseDate">When this build was released.</param>
        /// <param name="v1ReleaseDate">The date of the first 1.0 build, if known.</param>
        public BuildStamp(Version version, DateTime releaseDate, DateTime? v1ReleaseDate)
        {
            Version = version ?? throw new ArgumentNullException("version");
            // The time of day is dropped, so release dates compare as whole days.
            ReleaseDate = releaseDate.Date;
            V1ReleaseDate = v1ReleaseDate?.Date;
        }

        public Version Version { get; }

        public DateTime ReleaseDate { get; }

        /// <summary>The date of the first 1.0 build, if known. A pre-1.0 build may leave this empty.</summary>
        public DateTime? V1ReleaseDate { get; }

        /// <summary>True for a pre-1.0 build (Version 0.x).</summary>
        public bool IsPreV1 => Version.Major < 1;

        /// <summary>The version as it is shown and compared: "0.4.0", "1.0.0".</summary>
        public string VersionText => Version.Major + "." + Version.Minor + "." + Math.Max(0, Version.Build);

        /// <summary>
        /// The date a founding license is measured against: the first 1.0 build, falling back to this
        /// build's own release date.
        /// </summary>
        public DateTime V1DateForFounding => V1ReleaseDate ?? ReleaseDate;

        /// <summary>The stamp of the running build, read from its own assembly metadata.</summary>
        public static BuildStamp Current => _current ?? (_current = FromAssembly(typeof(BuildStamp).Assembly));

        /// <summary>
        /// Builds the stamp from an assembly's compiled metadata. A missing or malformed release date
        /// falls back to 1 January 2000; a missing or malformed V1 date leaves it empty.
        /// </summary>
        public static BuildStamp FromAssembly(Assembly assembly)
        {
            // The attributes are read once into a list so each lookup does not query the assembly
            // again. When a key repeats, the first one wins.
            var meta = assembly.GetCustomAttributes<AssemblyMetadataAttribute>().ToList();
            string Value(string key) => meta.FirstOrDefault(m => m.Key == key)?.Value;

            // An assembly without a version counts as 0.0.0, so it reads as a pre-1.0 build.
            var assemblyVersion = assembly.GetName().Version ?? new Version(0, 0, 0);
            var release = LicenseData.TryParseDate(Value("RevitToolsReleaseDate"), out var r)
                ? r
                : new DateTime(2000, 1, 1);
            var v1 = LicenseData.TryParseDate(Value("RevitToolsV1ReleaseDate"), out var v)
                ? v
                : (DateTime?)null;
            // Build is -1 when the version has only two parts, and it is clamped to 0, so 1.2
            // becomes 1.2.0. The revision is dropped. This keeps VersionText and Version in
            // agreement.
            return new BuildStamp(new Version(
                assemblyVersion.Major,
                assemblyVersion.Minor,
                Math.Max(0, assemblyVersion.Build)), release, v1);
        }
        /// <summary>
        /// This is cached without a lock. Two threads racing may each build a stamp, but both are
        /// read from the same metadata.
        /// </summary>
        private static BuildStamp _current;
    }
}
