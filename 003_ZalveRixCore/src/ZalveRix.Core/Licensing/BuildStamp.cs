using System;
using System.Linq;
using System.Reflection;

namespace ZalveRix.Core.Licensing
{
    // The build's version and dates, read from the assembly's AssemblyMetadata.
    // A build that was not given a release date reads as 2000-01-01.
    public sealed class BuildStamp
    {
        private static BuildStamp _current;

        public BuildStamp(Version version, DateTime releaseDate, DateTime? v1ReleaseDate)
        {
            Version = version ?? throw new ArgumentNullException(nameof(version));
            // Dates are cut to the day, so a release date never carries a time of day.
            ReleaseDate = releaseDate.Date;
            V1ReleaseDate = v1ReleaseDate?.Date;
        }

        public Version Version { get; }
        public DateTime ReleaseDate { get; }

        // The release date of version 1, or null when it was not given.
        public DateTime? V1ReleaseDate { get; }

        public bool IsPreV1 { get { return Version.Major < 1; } }

        // The version 1 date, or the release date when there is none.
        public DateTime V1DateForFounding
        {
            // Falls back to the release date, so a build without a version 1 date uses its own
            // date.
            get { return V1ReleaseDate ?? ReleaseDate; }
        }

        public string VersionText
        {
            // Version.Build is -1 when the version has only two parts; this prints "2.5" as
            // "2.5.0".
            get { return Version.Major + "." + Version.Minor + "." + Math.Max(0, Version.Build); }
        }

        public static BuildStamp Current
        {
            // Read from this assembly on first use and reused afterwards.
            get { return _current ?? (_current = FromAssembly(typeof(BuildStamp).Assembly)); }
        }

        // Reads the AssemblyMetadata attributes of the given assembly.
        public static BuildStamp FromAssembly(Assembly assembly)
        {
            var meta = assembly.GetCustomAttributes<AssemblyMetadataAttribute>().ToList();
            string Value(string key)
            {
                return meta.FirstOrDefault(m => m.Key == key)?.Value;
            }

            // An assembly without a version reads as 0.0.0, which counts as pre-V1.
            Version version = assembly.GetName().Version ?? new Version(0, 0, 0);
            DateTime releaseDate = LicenseData.TryParseDate(Value("ZalveRixReleaseDate"), out DateTime parsed)
                ? parsed
                : new DateTime(2000, 1, 1);
            DateTime? v1 = LicenseData.TryParseDate(Value("ZalveRixV1ReleaseDate"), out DateTime v1Parsed) ? (DateTime?)v1Parsed : null;
            return new BuildStamp(new Version(version.Major, version.Minor, Math.Max(0, version.Build)), releaseDate, v1);
        }
    }
}
