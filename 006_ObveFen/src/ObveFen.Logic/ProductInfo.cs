namespace ObveFen.Logic
{
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// One selectable part of an add-in installer: a Revit year or the AutoCAD bundle.
    /// </summary>
    public sealed class ComponentInfo
    {
        /// <summary>The component id.</summary>
        public string Id { get; }

        /// <summary>The page caption, e.g. "Revit 2023".</summary>
        public string Label { get; }

        /// <summary>The description line on the Components page.</summary>
        public string Description { get; }

        /// <summary>The Revit year, 0 for a non-Revit component.</summary>
        public int RevitYear { get; }

        /// <summary>Everything that is not Revit is AutoCAD.</summary>
        public bool IsAutoCad => RevitYear == 0;

        /// <summary>
        /// Creates one selectable installer component.
        /// </summary>
        /// <param name="id">The component id.</param>
        /// <param name="label">The short page label.</param>
        /// <param name="description">The longer app/host description.</param>
        /// <param name="revitYear">The Revit year, or 0 for a non-Revit component.</param>
        public ComponentInfo(
            string id,
            string label,
            string description,
            int revitYear = 0)
        {
            Id = id;
            Label = label;
            Description = description;
            RevitYear = revitYear;
        }
    }

    /// <summary>
    /// The products this setup engine can install, with their names and page texts,
    /// plus a factory for a standalone product.
    /// </summary>
    public sealed class ProductInfo
    {
        /// <summary>
        /// Welcome appends this after a blank line on an unkeyed build.
        /// </summary>
        public const string UnkeyedNote =
            "TEST BUILD: this build has no production license key and accepts no license file. "
            + "Do not distribute it.";

        /// <summary>
        /// The leading space matters because DisplayName appends this straight after the version,
        /// e.g. "Setwise v1.8.38 (UNKEYED ...".
        /// </summary>
        public const string UnkeyedLabel = " (UNKEYED TEST BUILD - licenses not accepted)";

        /// <summary>The Components page heading.</summary>
        public const string VersionsHeading = "Installs for the versions found on this computer";

        /// <summary>
        /// The hint text in VersionsSummary names the button by this same wording.
        /// </summary>
        public const string ChooseVersionsLabel = "Choose versions";

        /// <summary>The product name shown in titles.</summary>
        public string Name { get; private set; } = string.Empty;

        /// <summary>The product's full name.</summary>
        public string LongName { get; private set; } = string.Empty;

        /// <summary>The name of the product's uninstall registry key.</summary>
        public string UninstallKeyName { get; private set; } = string.Empty;

        /// <summary>The installer log file name.</summary>
        public string LogFileName { get; private set; } = string.Empty;

        /// <summary>The first add-in file name.</summary>
        public string AddinFileName { get; private set; } = string.Empty;

        /// <summary>
        /// Stays empty until WithInstallNames is called on a copy, so the add-in file checks in
        /// Preflight find nothing on a bare profile.
        /// </summary>
        public IReadOnlyList<string> AddinFileNames { get; private set; } = System.Array.Empty<string>();

        /// <summary>The Revit group's explanation on the Components page.</summary>
        public string RevitGroupDescription { get; private set; } = string.Empty;

        public string NothingSelectedMessage { get; private set; } = string.Empty;

        /// <summary>
        /// Welcome adds the test build notice to this text on an unkeyed build.
        /// </summary>
        public string WelcomeText { get; private set; } = string.Empty;

        public string LicenseTop { get; private set; } = string.Empty;

        public string LicenseCheckbox { get; private set; } = string.Empty;

        public string FinishTitle { get; private set; } = string.Empty;

        public string FinishText { get; private set; } = string.Empty;

        /// <summary>The "close this host, then Retry" message.</summary>
        public string HostsRunningMessage { get; private set; } = string.Empty;

        public string HostsRunningHeading { get; private set; } = string.Empty;

        /// <summary>
        /// Empty for Backcheck and for standalone products.
        /// </summary>
        public string TrademarkNotice { get; private set; } = string.Empty;

        /// <summary>Shown on the uninstaller's purge page.</summary>
        public string PurgeDetails { get; private set; } = string.Empty;

        /// <summary>
        /// Private, so profiles come only from the factories below and Standalone. MemberwiseClone
        /// copies keep the Id.
        /// </summary>
        private ProductInfo(string id)
        {
            Id = id;
        }

        /// <summary>
        /// The Id also builds EngineFileName, so "Setwise" gives "Setwise-Setup-engine.exe". For
        /// matches it without regard to case.
        /// </summary>
        public string Id { get; }

        /// <summary>
        /// The registry path of the product's uninstall entry.
        /// </summary>
        public string UninstallKeyPath =>
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + UninstallKeyName;

        /// <summary>The engine executable's file name.</summary>
        public string EngineFileName => Id + "-Setup-engine.exe";

        /// <summary>
        /// HasRevit and HasAutoCad drive Components, HostsLine and CloseHostsLine. When both are
        /// false, the product is standalone.
        /// </summary>
        public bool HasRevit { get; private set; }

        public bool HasAutoCad { get; private set; }

        /// <summary>True when the product can also be installed for all users.</summary>
        public bool SupportsAllUsers { get; private set; }

        /// <summary>True when the preflight also looks for all-users add-in files under ProgramData.</summary>
        public bool ChecksProgramDataAddins { get; private set; }

        /// <summary>Also removes the install folder's parent when it is empty.</summary>
        public bool RemoveEmptyInstallParent { get; private set; }

        /// <summary>Replaces the default license-page bottom text; null uses the default.</summary>
        public string LicenseBottomOverride { get; private set; }

        /// <summary>
        /// Null on the add-in profiles. It is set together with FinishRunFile on standalone
        /// products and Backcheck.
        /// </summary>
        public string FinishRunText { get; private set; }

        /// <summary>The file the finish page offers to start; null omits the checkbox.</summary>
        public string FinishRunFile { get; private set; }
        /// <summary>
        /// The checkboxes listed on the Components page: each supported Revit year that
        /// was built, then the AutoCAD bundle when it was built.
        /// </summary>
        public IReadOnlyList<ComponentInfo> Components(
            IEnumerable<int> builtYears,
            bool autoCadBuilt)
        {
            // The order is Revit years in SupportedRevitYears order, whatever order builtYears
            // has, then AutoCAD last.
            var components = new List<ComponentInfo>();
            if (HasRevit)
            {
                // The set drops duplicate built years. A built year missing from
                // SupportedRevitYears is never listed.
                var years = new HashSet<int>(builtYears);
                foreach (var year in SupportedRevitYears)
                {
                    if (!years.Contains(year))
                    {
                        continue;
                    }

                    // 2023 to 2024 map to .NET Framework 4.8, 2025 to 2026 map to .NET 8, and
                    // later years map to .NET 10. For example, 2025 gives "Revit 2025 (.NET 8).".
                    var runtime = year <= 2024 ? ".NET Framework 4.8" : year <= 2026 ? ".NET 8" : ".NET 10";
                    components.Add(new ComponentInfo(
                        "Revit" + year,
                        "Revit " + year,
                        "Revit " + year + " (" + runtime + ").",
                        year));
                }
            }

            // The AutoCAD component needs both a product that has AutoCAD and a build of it.
            // RevitYear 0 makes IsAutoCad true.
            if (HasAutoCad && autoCadBuilt)
            {
                components.Add(new ComponentInfo(
                    "AutoCAD",
                    "AutoCAD 2023-2027 (including AutoCAD MEP)",
                    "The AutoCAD bundle (autoloader). Loads in AutoCAD 2023-2027 and verticals such as AutoCAD MEP (one build each for 2023-2024, 2025-2026 and 2027). Not AutoCAD LT.",
                    0));
            }

            return components;
        }

        /// <summary>
        /// A standalone product has neither host, so it shows no Components page, and the license
        /// text then says Install rather than Next.
        /// </summary>
        public bool HasComponentsPage => HasRevit || HasAutoCad;

        /// <summary>
        /// This uses the same test as HasComponentsPage. InstallSubtitle picks HostsLine when it is
        /// true.
        /// </summary>
        public bool IsAddIn => HasRevit || HasAutoCad;

        /// <summary>The hosts line for an add-in; empty for a standalone product.</summary>
        public string HostsLine =>
            HasRevit && HasAutoCad ? "for Autodesk® Revit® and AutoCAD®"
                : HasRevit ? "for Autodesk® Revit®"
                    : HasAutoCad ? "for Autodesk® AutoCAD®" : string.Empty;

        /// <summary>No extra steps are listed.</summary>
        public IReadOnlyList<string> Steps => System.Array.Empty<string>();

        /// <summary>
        /// The install page title.
        /// </summary>
        /// <param name="version">For example "v1.8.38".</param>
        /// <param name="unkeyed">True only for an unkeyed test build.</param>
        public string InstallTitle(string version, bool unkeyed)
        {
            return "Install " + DisplayName(version, unkeyed);
        }

        /// <summary>
        /// The hosts line for an add-in, otherwise the given tagline.
        /// </summary>
        public string InstallSubtitle(string tagline)
        {
            return IsAddIn ? HostsLine : tagline;
        }

        /// <summary>Asks to close the hosts before installing; empty for a standalone product.</summary>
        public string CloseHostsLine =>
            HasRevit && HasAutoCad ? "Close Revit and AutoCAD before you click Install."
                : HasRevit ? "Close Revit before you click Install."
                    : HasAutoCad ? "Close AutoCAD before you click Install." : string.Empty;

        /// <summary>The ticked versions as one line, or a hint when none is ticked.</summary>
        /// <param name="ticked">The currently ticked components.</param>
        public string VersionsSummary(IEnumerable<ComponentInfo> ticked)
        {
            // An AutoCAD component appears as "AutoCAD" rather than its long label. Revit years
            // use their label, e.g. "Revit 2024".
            var names = ticked.Select(c => c.IsAutoCad ? "AutoCAD" : c.Label).ToList();
            if (names.Count == 0)
            {
                // The wording depends on the hosts. Revit only gives "No Revit version is ticked.
                // Click Choose versions to pick one." AutoCAD only gives "AutoCAD is not ticked.
                // ..."
                return (HasRevit && HasAutoCad ? "No Revit or AutoCAD version"
                        : HasRevit ? "No Revit version" : "AutoCAD")
                    + (HasRevit ? " is ticked" : " is not ticked")
                    + ". Click Choose versions to pick one.";
            }

            return JoinWithAnd(names);
        }

        /// <summary>Joins items as "a, b and c".</summary>
        public static string JoinWithAnd(IReadOnlyList<string> items)
        {
            // ["Revit 2024", "Revit 2025", "AutoCAD"] gives "Revit 2024, Revit 2025 and AutoCAD",
            // with no comma before "and". An empty list gives an empty string.
            return items.Count switch
            {
                0 => string.Empty,
                1 => items[0],
                _ => string.Join(", ", items.Take(items.Count - 1)) + " and " + items[items.Count - 1],
            };
        }

        /// <summary>
        /// The product name with its version, marked when the build is unkeyed.
        /// </summary>
        /// <param name="version">For example "v1.8.38".</param>
        /// <param name="unkeyed">True only for an unkeyed test build.</param>
        public string DisplayName(string version, bool unkeyed)
        {
            // For example, "Setwise" with "v1.8.38" gives "Setwise v1.8.38", with UnkeyedLabel
            // appended on an unkeyed build.
            return Name + " " + version + (unkeyed ? UnkeyedLabel : string.Empty);
        }

        /// <summary>
        /// The welcome text, followed by the test build notice on an unkeyed build.
        /// </summary>
        public string Welcome(bool unkeyed)
        {
            // A blank line separates the welcome text from the test build notice.
            return unkeyed ? WelcomeText + "\n\n" + UnkeyedNote : WelcomeText;
        }

        /// <summary>The text under the license agreement.</summary>
        public string LicenseBottom(string version, bool unkeyed)
        {
            // A non-null override replaces the whole default text. The default names the next
            // button from HasComponentsPage: Next when versions are chosen first, Install
            // otherwise.
            return LicenseBottomOverride
                ?? "If you accept the terms of the agreement, click the check box below. "
                + "You must accept the agreement to install "
                + DisplayName(version, unkeyed) + ". "
                + (HasComponentsPage ? "Click Next to continue." : "Click Install to start the installation.");
        }

        /// <summary>A copy with the installation's names set.</summary>
        /// <param name="addinFileName">One or more add-in file names separated by ';'.</param>
        /// <param name="purgeDetails">Shown on the uninstaller's purge page.</param>
        public ProductInfo WithInstallNames(
            string uninstallKeyName,
            string logFileName,
            string addinFileName,
            string purgeDetails)
        {
            // MemberwiseClone makes a shallow copy, so the shared profile in All keeps its empty
            // install names. Every other property is carried over as is.
            var copy = (ProductInfo)MemberwiseClone();
            copy.UninstallKeyName = uninstallKeyName ?? string.Empty;
            copy.LogFileName = logFileName ?? string.Empty;
            // "a.addin; b.addin;;" gives ["a.addin", "b.addin"]. A null string, or one holding
            // only separators and blanks, gives an empty list.
            copy.AddinFileNames = (addinFileName ?? string.Empty)
                .Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries)
                .Select(n => n.Trim())
                .Where(n => n.Length > 0)
                .ToArray();
            // AddinFileName is the first name in the list, or empty when there is none.
            copy.AddinFileName = copy.AddinFileNames.Count > 0 ? copy.AddinFileNames[0] : string.Empty;
            copy.PurgeDetails = purgeDetails ?? string.Empty;
            return copy;
        }

        /// <param name="id">Case-insensitive ProductId.</param>
        public static ProductInfo For(string id)
        {
            // This returns the shared instance from All, not a copy. Install names are set on
            // copies made by WithInstallNames.
            foreach (var product in All)
            {
                if (string.Equals(product.Id, id, System.StringComparison.OrdinalIgnoreCase))
                {
                    return product;
                }
            }

            // An unknown or null id throws. Standalone products are never found here because they
            // are not in All.
            throw new System.ArgumentException(
                "Unknown product '" + id + "'. Use ScheduleLink, Setwise, SetwiseAutoCad or Backcheck.",
                "id");
        }

        /// <summary>The Revit years the add-ins support.</summary>
        public static readonly int[] SupportedRevitYears =
        {
            2023, 2024, 2025, 2026, 2027,
        };

        /// <summary>Every known product.</summary>
        public static IReadOnlyList<ProductInfo> All { get; } = new[]
        {
            ScheduleLink(),
            Setwise(),
            SetwiseAutoCad(),
            Backcheck(),
        };

        /// <summary>A standalone product named by SetupName.</summary>
        public static ProductInfo Standalone(
            string name,
            string welcome,
            string finishText,
            string exeFile)
        {
            // Names that are empty or only whitespace are refused because the name builds every
            // title, the finish text and the running-host message.
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new System.ArgumentException("A standalone product needs SetupName in its installer/ObveFen.props.", "name");
            }

            // SupportsAllUsers and both host flags stay false. So Preflight always passes, no
            // Components page is shown, and HostsLine is empty.
            return new ProductInfo("Standalone")
            {
                Name = name,
                LongName = name,
                RemoveEmptyInstallParent = true,
                WelcomeText = welcome ?? string.Empty,
                LicenseTop = "Please read the License Agreement. Press Page Down to see the rest.",
                LicenseCheckbox = "I accept the terms of the License Agreement",
                LicenseBottomOverride = null,
                FinishTitle = name + " is installed",
                FinishText = finishText ?? string.Empty,
                FinishRunText = "Start " + name + " now",
                FinishRunFile = string.IsNullOrWhiteSpace(exeFile) ? null : exeFile,
                HostsRunningHeading = name + " is running",
                HostsRunningMessage = "Close " + name + ", then Retry.",
            };
        }

        /// <summary>The Schedule Link profile.</summary>
        private static ProductInfo ScheduleLink() => new ProductInfo("ScheduleLink")
            {
                Name = "Schedule Link",
                LongName = "Schedule Link for Autodesk® Revit® and AutoCAD®",
                HasRevit = true,
                HasAutoCad = true,
                SupportsAllUsers = true,
                RevitGroupDescription =
                    "The Revit add-in, one copy per Revit year. Years found on this computer are ticked. "
                    + "You may tick a year you will install later; or, after adding a Revit year, "
                    + "run this installer again and tick it.",
                NothingSelectedMessage =
                    "No supported Revit or AutoCAD was found. Tick the versions to install.",
                WelcomeText =
                    "This installs Schedule Link for Autodesk® Revit® and AutoCAD®.\n\n"
                    + "Revit and AutoCAD versions found on this computer are ticked on the next page; you can change the selection.\n\n"
                    + "Close Revit and AutoCAD before continuing.",
                LicenseTop = "Read the license agreement. It starts with how Schedule Link uses the internet.",
                LicenseCheckbox = "I accept the license agreement",
                LicenseBottomOverride = "Tick I accept to install Schedule Link. If you do not accept, choose Cancel.",
                FinishTitle = "Schedule Link is installed",
                FinishText =
                    "Start Revit or AutoCAD and look for the Schedule Link tab.\n\n"
                    + "Every feature works for 14 days from the first command you use, with no signup. "
                    + "To add your license, click About / License on the Schedule Link tab and enter "
                    + "the license key from your order email.",
                HostsRunningHeading = "Revit or AutoCAD is running",
                HostsRunningMessage = "Close Revit and AutoCAD, then Retry.",
                TrademarkNotice = "Autodesk, Revit and AutoCAD are registered trademarks of Autodesk, Inc.",
            };

        /// <summary>Setwise Revit-only.</summary>
        private static ProductInfo Setwise() => new ProductInfo("Setwise")
            {
                Name = "Setwise",
                LongName = "Setwise for Autodesk® Revit® by Dalvoto Labs",
                HasRevit = true,
                SupportsAllUsers = true,
                ChecksProgramDataAddins = true,
                RemoveEmptyInstallParent = true,
                RevitGroupDescription =
                    "The Revit add-in, one copy per Revit year. Years found on this computer are ticked.",
                NothingSelectedMessage = "No supported Revit was found. Tick the Revit versions to install.",
                WelcomeText =
                    "This installs Setwise for Autodesk® Revit® by Dalvoto Labs.\n\n"
                    + "The Revit versions found on this computer are ticked on the next page; you can change the selection.\n\n"
                    + "Close Revit before continuing.",
                LicenseTop = "Read the license agreement. It starts with how Setwise uses the internet.",
                LicenseCheckbox = "I accept the license agreement",
                LicenseBottomOverride = "Tick I accept to install Setwise. If you do not accept, choose Cancel.",
                FinishTitle = "Setwise is installed",
                FinishText =
                    "Start Revit and look for the Setwise tab.\n\n"
                    + "Every tool works for 14 days from the first command you use, with no signup. "
                    + "To add your license, click About on the Setwise tab and enter the license key from your order email.",
                HostsRunningHeading = "Revit is running",
                HostsRunningMessage = "Close every Revit window, then Retry.",
                TrademarkNotice = "Autodesk and Revit are registered trademarks of Autodesk, Inc.",
            };

        /// <summary>Setwise AutoCAD-only.</summary>
        private static ProductInfo SetwiseAutoCad() => new ProductInfo("SetwiseAutoCad")
            {
                Name = "Setwise for AutoCAD",
                LongName = "Setwise for Autodesk® AutoCAD®",
                HasAutoCad = true,
                SupportsAllUsers = true,
                RemoveEmptyInstallParent = true,
                NothingSelectedMessage = "No supported AutoCAD was found. Tick AutoCAD to install.",
                WelcomeText =
                    "This installs Setwise for Autodesk® AutoCAD®.\n\n"
                    + "If AutoCAD is found on this computer, it is ticked on the next page; you can change the selection.\n\n"
                    + "Close AutoCAD before continuing.",
                LicenseTop = "Read the license agreement. It starts with how Setwise for AutoCAD uses the internet.",
                LicenseCheckbox = "I accept the license agreement",
                LicenseBottomOverride = "Tick I accept to install Setwise for AutoCAD. If you do not accept, choose Cancel.",
                FinishTitle = "Setwise for AutoCAD is installed",
                FinishText =
                    "Start AutoCAD and look for the Setwise tab.\n\n"
                    + "Every tool works for 14 days from the first command you use, with no signup. "
                    + "To add your license, click About / License on the Setwise tab and enter the license key from your order email.",
                HostsRunningHeading = "AutoCAD is running",
                HostsRunningMessage = "Close every AutoCAD window, then Retry.",
                TrademarkNotice = "Autodesk and AutoCAD are registered trademarks of Autodesk, Inc.",
            };

        /// <summary>The Backcheck profile.</summary>
        private static ProductInfo Backcheck() => new ProductInfo("Backcheck")
            {
                Name = "Backcheck",
                LongName = "Backcheck",
                RemoveEmptyInstallParent = true,
                WelcomeText =
                    "This installs Backcheck for you, in your own Programs folder. "
                    + "No administrator rights are needed.\n\n"
                    + "Your projects stay in the folders you choose. For its license only, "
                    + "Backcheck contacts dalvotolabs.example; IT can turn that off.",
                LicenseTop = "Please read the License Agreement. Press Page Down to see the rest.",
                LicenseCheckbox = "I accept the terms of the License Agreement",
                LicenseBottomOverride = null,
                FinishTitle = "Backcheck is installed",
                FinishText =
                    "Start Backcheck from the Start menu.\n\n"
                    + "Every feature works during the trial, which starts when you first open a project. "
                    + "To add your license, choose Help, License in Backcheck and enter the license key "
                    + "from your license email (or activate offline with the Backcheck.lic file).",
                FinishRunText = "Start Backcheck now",
                FinishRunFile = "Backcheck.exe",
                HostsRunningHeading = "Backcheck is running",
                HostsRunningMessage = "Close Backcheck (your work is already saved), then Retry.",
            };
    }
}
