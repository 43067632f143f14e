/*
 * FileLicenseCheck is tested over a LicenseService built in a per-test temporary folder, with a
 * fixed machine id and an injected clock so trial days can be stepped. Service and check are
 * rebuilt for each call, so state carries over only through the trial file on disk. Ribbon checks
 * leave that file alone, the first command check creates it, and after fourteen days both check
 * points refuse.
 */
using ZalveRix.Core.Licensing;
using ZalveRix.Ui.Licensing;
using Xunit;

namespace ZalveRix.Ui.Tests;

public sealed class LicenseCheckTests : IDisposable
{
    static readonly DateTime Today = new DateTime(2026, 12, 10);
    /// <summary>
    /// Each test instance gets its own temporary folder, which Dispose deletes with everything in
    /// it.
    /// </summary>
    readonly string _folder = Directory.CreateTempSubdirectory("zui-").FullName;

    public LicenseCheckTests()
    {
        // The log is the shared one, pointed at this product's folder on first use; here it writes in the test's folder.
        _ = ZalveRix.Ui.Diagnostics.Log.CurrentFile;
        RevitTools.Core.Diagnostics.AppPaths.Logs = Path.Combine(_folder, "logs");
    }

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// Each call builds a fresh service whose clock always returns the given day.
    /// </summary>
    LicenseService Service(DateTime today) => new LicenseService(
        new LicenseLocations(Path.Combine(_folder, "user"), Path.Combine(_folder, "all")), TrustedKeys.Production,
        TrustedKeys.Revoked, BuildStamp.Current, ThisComputer.Read(new FixedMachineId("6c1d2a9e-0f4b-4c55-9a57-3f2e8b1d7c40")), () => today);

    /// <summary>
    /// The check and the service it builds share the same day.
    /// </summary>
    FileLicenseCheck Check(DateTime today) => new FileLicenseCheck(() => Service(today), () => true, () => today);

    [Fact]
    public void TheRibbonOnlyLooksTheFirstCommandStartsTheTrialWithItsDailyReminder()
    {
        var check = Check(Today);
        var trialFile = Service(Today).Locations.TrialFile;

        // Showing the ribbon is allowed but does not start the trial file.
        var ribbon = check.Check(LicenseCheckPoint.Ribbon, "Ribbon");
        Assert.True(ribbon.Allowed);
        Assert.Null(ribbon.TrialReminder);
        Assert.False(File.Exists(trialFile));

        // The first command check starts the trial and shows the reminder as the message.
        var command = check.Check(LicenseCheckPoint.Command, "SWSHEETSET");
        Assert.True(command.Allowed);
        Assert.Equal("Setwise for AutoCAD trial: 14 days left.", command.Message);
        Assert.Equal("Setwise for AutoCAD trial: 14 days left.", command.TrialReminder);
        Assert.True(File.Exists(trialFile));

        // A second command on the same day gets no reminder. The next day, with 13 days left, it
        // comes back.
        Assert.Null(check.Check(LicenseCheckPoint.Command, "SWALIGN").TrialReminder);
        Assert.Equal("Setwise for AutoCAD trial: 13 days left.", Check(Today.AddDays(1)).Check(LicenseCheckPoint.Command, "SWALIGN").TrialReminder);
    }

    [Fact]
    public void AfterTheTrialEveryPointRefusesWithWhereToAddALicense()
    {
        // This starts the trial on the first day, so fourteen days later it has ended.
        Check(Today).Check(LicenseCheckPoint.Command, "SWAREA");

        foreach (var point in new[] { LicenseCheckPoint.Command, LicenseCheckPoint.Ribbon })
        {
            var ended = Check(Today.AddDays(14)).Check(point, "Number Sheets");
            Assert.False(ended.Allowed);
            // The refusal begins with the name passed to Check.
            Assert.StartsWith("Number Sheets needs a Setwise for AutoCAD license.", ended.Message);
            Assert.Contains("Enter license key", ended.Message);
            Assert.Null(ended.TrialReminder);
        }
    }
}
