/*
 * Runs the licence gate against files in a temporary folder, with a fixed machine id and an
 * injected clock. Online licensing is turned off for the whole module by an environment variable
 * set before any test runs. The tests cover trial start and end, refusal of a licence whose
 * signature does not verify, and the offline switch.
 */
using System.Runtime.CompilerServices;
using RevitTools.Core.Licensing;
using RevitTools.Core.Licensing.Online;
using Xunit;

namespace RevitTools.Core.Tests;

static class OnlineLicensingOff
{
    /// <summary>Online licensing is off for the whole test run, through the project's own switch.</summary>
    [ModuleInitializer]
    internal static void TurnOff() => Environment.SetEnvironmentVariable("SELFSAME_OFFLINE", "1");
}

/// <summary>The licence gate as the add-in uses it: a temporary licence folder, a fixed computer and a fixed clock.</summary>
public sealed class LicensingTests : IDisposable
{
    private static readonly DateTime Day = new(2026, 12, 10);
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "setwise-lic-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }

    /// <summary>
    /// A new service is built on each call and shares only the folder, so what one gate does
    /// reaches the next only through the files it writes.
    /// </summary>
    private LicenseService Service(DateTime today) => new(
        new LicenseLocations(Path.Combine(_folder, "user"), Path.Combine(_folder, "all")), TrustedKeys.Production,
        TrustedKeys.Revoked, BuildStamp.Current, ThisComputer.Read(new FixedMachineId("6f1c2b9e-4d3a-4e7b-9c21-5a8f0e3d7b64")), () => today);

    private FileLicenseCheck Gate(DateTime today) => new(() => Service(today), today: () => today);

    /// <summary>A well-formed standard licence for one computer, signed by nobody the build trusts.</summary>
    private static string LicenseText(string computer) =>
        "{\"format\": 2, \"license\": {\"product\": \"revit-tools\", \"licenseId\": \"SL-TEST-1\", \"edition\": \"standard\", " +
        "\"licensee\": \"Test Person\", \"seats\": 1, \"issued\": \"2026-12-01\", \"updatesUntil\": \"2027-12-01\", " +
        "\"activations\": [{\"user\": \"Test Person\", \"computers\": [\"" + computer + "\"]}]}, " +
        "\"keyId\": \"sl-2026-1\", \"signature\": \"" + Convert.ToBase64String(new byte[64]) + "\"}";

    [Fact]
    public void FreshComputerRunsOnTheTrialFromItsFirstTool()
    {
        var gate = Gate(Day);
        string trialFile = gate.Service.Locations.TrialFile;

        // Loading the ribbon is allowed without starting the trial, so no trial file exists yet.
        Assert.True(gate.Check(LicenseCheckPoint.RibbonLoaded, "Startup").Allowed);
        Assert.False(File.Exists(trialFile));

        // The first tool start writes the trial file with today's date and reports all 14 days.
        var result = gate.Check(LicenseCheckPoint.ToolStart, "Sheets");
        Assert.True(result.Allowed);
        Assert.Equal("Setwise trial: 14 days left.", result.Message);
        Assert.Contains("started=2026-12-10", File.ReadAllText(trialFile));
    }

    [Fact]
    public void TrialEndsAfterItsDaysAndASetBackClockDoesNotReopenIt()
    {
        Gate(Day).Check(LicenseCheckPoint.ToolStart, "Sheets");
        // The trial started on 10 Dec, so on 23 Dec (Day + 13) one day is left.
        Assert.Equal("Setwise trial: 1 day left.", Gate(Day.AddDays(13)).Check(LicenseCheckPoint.Apply, "Sheets").Message);

        // On 24 Dec the trial has ended, and the message gives 23 Dec as its last day.
        var ended = Gate(Day.AddDays(14)).Check(LicenseCheckPoint.Apply, "Sheets");
        Assert.False(ended.Allowed);
        Assert.Contains("trial ended on 23 Dec 2026", ended.Message);
        // Setting the clock back to 11 Dec after that is still refused.
        Assert.False(Gate(Day.AddDays(1)).Check(LicenseCheckPoint.Apply, "Sheets").Allowed);
    }

    [Fact]
    public void LicenseWithABadSignatureIsRefused()
    {
        var gate = Gate(Day);
        var locations = gate.Service.Locations;
        string text = LicenseText(gate.Service.Computer.Code);

        // Install refuses a signature that does not match and writes no per-user file.
        var verdict = gate.Service.Install(text);
        Assert.Equal(LicenseState.Invalid, verdict.State);
        Assert.Contains("signature does not match", verdict.Message);
        Assert.False(File.Exists(locations.PerUserFile));

        Directory.CreateDirectory(locations.AllUsersFolder);
        // A file copied straight into the all-users folder is still read, but Status stays on the
        // trial and says why the file is not used.
        File.WriteAllText(locations.AllUsersFile, text);
        Assert.Equal(LicenseMode.Trial, gate.Status.Mode);
        Assert.Contains("not used: The license file's signature does not match", gate.Status.Headline);
    }

    [Fact]
    public async Task OfflineSwitchStopsEveryOnlineCall()
    {
        using var client = new OnlineLicensingClient("1.0.0");
        var answers = new[]
        {
            await client.ActivateAsync("ABCDE-FGHJK-MNPQR-STVWX", "C", "U"), await client.CheckInAsync("L", "C"),
            await client.DeactivateAsync("L", "C"), await client.OfflineAsync("L", "C"), await client.TrialAsync("C"),
            await client.StatusAsync(),
        };
        // Each call returns Disabled, and CallCount below stays 0.
        Assert.All(answers, a => Assert.Equal(OnlineOutcome.Disabled, a.Outcome));
        Assert.False((await client.LatestAsync()).Item1);
        Assert.Equal(0, client.CallCount);

        var online = Gate(Day).Online;
        // The gate's online part is disabled by the same switch.
        Assert.Equal(OnlineResultKind.Disabled, (await online.ActivateAsync("ABCDE-FGHJK-MNPQR-STVWX", "Test")).Kind);
        Assert.Equal(OnlineResultKind.Disabled, (await online.RunBackgroundAsync(true)).Kind);
        // Starting online work leaves no background job running.
        OnlineStartup.Start();
        Assert.Null(OnlineBackground.Current);
    }
}
