/*
 * Tests the installer's decisions against fixture registries and files. It covers which Revit and
 * AutoCAD hosts are found, when preflight stops an install and with which exit code, and how
 * choices become the engine's command line. It also covers uninstall planning and the parsing of
 * setup switches.
 */
using ObveFen.Logic;
using Xunit;

namespace ObveFen.Tests;

public class HostDetectionTests
{
    [Fact]
    public void Finds_revit_years_from_uninstall_entries_and_default_folders_but_not_lt_or_missing_exe()
    {
        const string u = HostDetection.UninstallKey;
        var registry = new FixtureRegistry()
            .Set(u + "\\{R25}", "DisplayName", "Autodesk Revit 2025").Set(u + "\\{R25}", "InstallLocation", @"D:\Revit25\")
            .Set(u + "\\{LT}", "DisplayName", "Autodesk Revit 2026 LT").Set(u + "\\{LT}", "InstallLocation", @"D:\RevitLT")
            .Set(u + "\\{R24}", "DisplayName", "Autodesk Revit 2024").Set(u + "\\{R24}", "InstallLocation", @"D:\Gone");
        // Only the 2025 entry has its exe under its InstallLocation. The LT entry has an exe,
        // 2024's folder has none, and 2027 is known only from its default folder under the program
        // files root.
        var files = new FixtureFiles(@"D:\Revit25\Revit.exe", @"D:\RevitLT\Revit.exe", @"C:\PF\Autodesk\Revit 2027\Revit.exe");

        var result = HostDetection.Detect(registry, files, @"C:\PF", withAutoCad: false);

        Assert.Equal(new[] { 2025, 2027 }, result.RevitYears);
        Assert.Contains(result.Log, line => line.Contains("Skipped") && line.Contains("Revit 2024"));
        // The last log line gives each year a count: 0 for 2023, and 0 for 2024 because its exe is
        // missing even though it has an entry.
        Assert.StartsWith("Found: Revit 2023=0 2024=0 2025=1", result.Log[^1]);
    }

    [Fact]
    public void Finds_autocad_only_for_the_engines_releases_with_acad_exe()
    {
        const string a = HostDetection.AutoCadKey;
        var registry = new FixtureRegistry()
            .Set(a + @"\R23.1\ACAD-9001:409", "AcadLocation", @"D:\Old")
            .Set(a + @"\R24.3\ACAD-7101:409", "AcadLocation", @"D:\Acad2024\");
        // acad.exe exists under D:\Old, yet the R23.1 entry gives false.
        Assert.False(HostDetection.Detect(registry, new FixtureFiles(@"D:\Old\acad.exe"), @"C:\PF", withAutoCad: true, withRevit: false).AutoCad);
        // The R24.3 entry with acad.exe under its AcadLocation counts.
        Assert.True(HostDetection.Detect(registry, new FixtureFiles(@"D:\Acad2024\acad.exe"), @"C:\PF", withAutoCad: true, withRevit: false).AutoCad);
        // With no registry entries, acad.exe in the default AutoCAD 2023 folder is enough; the
        // last two arguments are withAutoCad and withRevit, by position.
        Assert.True(HostDetection.Detect(new FixtureRegistry(), new FixtureFiles(@"C:\PF\Autodesk\AutoCAD 2023\acad.exe"), @"C:\PF", true, false).AutoCad);
    }
}

public class PreflightTests
{
    /// <summary>
    /// The third install name holds two add-in file names separated by a semicolon; the tests reach
    /// them through AddinFileNames.
    /// </summary>
    private static readonly ProductInfo Setwise = ProductInfo.For("Setwise").WithInstallNames("Setwise", "Setwise-Setup.log", "Setwise.addin;RevitTools.Revit.dll", "");

    [Fact]
    public void Stops_a_per_user_install_over_an_all_users_install_with_8()
    {
        var registry = new FixtureRegistry().Set(Setwise.UninstallKeyPath, "UninstallString", @"C:\PF\Setwise\Uninstall.exe");
        // The second argument is false for a per-user install. An existing uninstall entry stops
        // it with exit code 8, while the all-users check below passes with null.
        var stop = Preflight.Check(Setwise, false, registry, new FixtureFiles(), @"C:\PF", @"C:\PD");
        Assert.Equal(8, stop.ExitCode);
        Assert.Null(Preflight.Check(Setwise, true, registry, new FixtureFiles(), @"C:\PF", @"C:\PD"));

        // Without the entry, the add-in file (any of them, here the last) for all users of a Revit year before 2027 stops it.
        var files = new FixtureFiles(@"C:\PD\Autodesk\Revit\Addins\2026\" + Setwise.AddinFileNames[^1]);
        Assert.Equal(8, Preflight.Check(Setwise, false, new FixtureRegistry(), files, @"C:\PF", @"C:\PD").ExitCode);
    }

    [Fact]
    public void Stops_with_9_when_the_revit_2027_add_in_is_under_program_files()
    {
        var files = new FixtureFiles(@"C:\PF\Autodesk\Revit\Addins\2027\" + "RevitTools.Revit.dll");
        var stop = Preflight.Check(Setwise, false, new FixtureRegistry(), files, @"C:\PF", @"C:\PD");
        // An add-in file in the 2027 add-ins folder under the program files root gives a different
        // stop, 9.
        Assert.Equal(9, stop.ExitCode);
        // Outcome.ForInstall keeps the preflight code.
        Assert.Equal(9, Outcome.ForInstall(Setwise, stop.ExitCode, @"C:\PF").ExitCode);
    }

    [Fact]
    public void Lets_a_clean_machine_through()
    {
        // Null means no stop: nothing is registered and no add-in file exists.
        Assert.Null(Preflight.Check(Setwise, false, new FixtureRegistry(), new FixtureFiles(), @"C:\PF", @"C:\PD"));
    }
}

public class EngineAndUninstallTests
{
    [Fact]
    public void Install_choices_become_the_engine_command()
    {
        var product = ProductInfo.For("Setwise");
        var choices = new InstallChoices { AllUsers = true, License = @"C:\My Docs\key.lic", LogFile = @"C:\t\setup.log" };
        choices.RevitYears.Add(2026);
        choices.RevitYears.Add(2024);
        // Years added as 2026 then 2024 come out sorted as "2024,2026". The licence path has a
        // space and is quoted; the log path has none and is not.
        Assert.Equal("/S /ALLUSERS /REVIT=2024,2026 /LICENSE=\"C:\\My Docs\\key.lic\" /LOG=C:\\t\\setup.log",
            EngineCommand.Install(product, choices, autoCadBuilt: false));
        // Default choices give only the silent switch and "/REVIT=none", with no /ALLUSERS,
        // licence or log.
        Assert.Equal("/S /REVIT=none", EngineCommand.Install(product, new InstallChoices(), false));
    }

    [Fact]
    public void Uninstall_plan_reads_the_mode_and_cleans_the_install_and_temp_folders()
    {
        // Only the [Install] section counts: Mode in [Other] and the ";" comment line are passed
        // over. The key matches in any case and with spaces around "=", and "allusers" comes back
        // as "AllUsers".
        Assert.Equal("AllUsers", UninstallPlan.ModeFromIni("[Other]\nMode=CurrentUser\n[Install]\r\n; note\r\nmode = allusers\r\n"));
        // An unrecognised value gives "CurrentUser".
        Assert.Equal("CurrentUser", UninstallPlan.ModeFromIni("[Install]\nMode=Whatever"));
        // The command pauses with ping before deleting, then removes Setup.exe. Next it removes
        // the install folder and its parent with plain rmdir, which leaves any folder that is not
        // empty. Last it removes the temp folder with everything in it. Trailing backslashes are
        // dropped from each path.
        var cleanup = UninstallPlan.CleanupArguments(@"C:\Apps\Dalvoto\Setwise\", true, @"C:\Temp\ObveFen-1\");
        Assert.Equal("/d /c \"ping -n 4 127.0.0.1 >nul & del /f /q \"C:\\Apps\\Dalvoto\\Setwise\\Setup.exe\" & rmdir \"C:\\Apps\\Dalvoto\\Setwise\""
            + " & rmdir \"C:\\Apps\\Dalvoto\" & rmdir /s /q \"C:\\Temp\\ObveFen-1\"\"", cleanup);
        // True adds /PURGE. The folder goes last after "_?=", unquoted and without its trailing
        // backslash.
        Assert.Equal("/S /PURGE /LOG=C:\\l.log _?=C:\\Apps\\Setwise", EngineCommand.Uninstall(true, @"C:\l.log", @"C:\Apps\Setwise\"));
        // IsInside matches despite the different case and the forward slashes.
        Assert.True(UninstallPlan.IsInside(@"c:/temp/ObveFen-1/Setup.exe", @"C:\Temp\"));
    }
}

public class SetupArgumentsTests
{
    [Fact]
    public void Silent_switch_is_exact_and_case_sensitive_while_others_are_not()
    {
        Assert.True(SetupArguments.FromCommandLine("Setup.exe /S").Silent);
        // "/s" in lower case is not the silent switch.
        Assert.False(SetupArguments.FromCommandLine("Setup.exe /s").Silent);
        var args = SetupArguments.FromCommandLine("\"C:\\Program Files\\Setup.exe\" /UNINSTALL /allusers");
        Assert.True(args.Uninstall);
        Assert.True(args.AllUsers);
        // Tail is what follows the quoted program path, kept as written, and "/allusers" in lower
        // case still sets AllUsers.
        Assert.Equal("/UNINSTALL /allusers", args.Tail);
    }

    [Fact]
    public void License_with_a_quoted_path_keeps_its_spaces_and_round_trips()
    {
        // Quotes may wrap the whole option or only its value, and both forms are stripped from the
        // path.
        var args = SetupArguments.FromTail("/S \"/LICENSE=C:\\My Files\\key.lic\" /LOG=\"C:\\a b\\s.log\"");
        Assert.Equal(@"C:\My Files\key.lic", args.License);
        Assert.Equal(@"C:\a b\s.log", args.Log);
        Assert.Null(args.Revit);
        // QuoteOption's output parses back to the same path, spaces included.
        Assert.Equal(args.License, SetupArguments.FromTail(SetupArguments.QuoteOption("/LICENSE=", args.License)).License);
    }
}
