/*
 * Drives the license service and online licensing against a temp folder, a fixed computer and a
 * fixed date. A badly signed file is refused on install and ignored on evaluation, license terms
 * are checked for their product and computers, and the offline switch stops online licensing
 * before the client makes any call.
 */
using RevitTools.Core.Json;
using ZalveRix.Core.Licensing;
using ZalveRix.Core.Licensing.Online;
using Xunit;

namespace ZalveRix.Core.Tests;

public class LicensingTests
{
    static readonly DateTime Today = new DateTime(2026, 12, 10);
    /// <summary>
    /// A fixed machine id keeps Computer.Code the same on every run, so the activations written
    /// into test files name this computer.
    /// </summary>
    static readonly ThisComputer Computer = ThisComputer.Read(new FixedMachineId("6c1d2a9e-0f4b-4c55-9a57-3f2e8b1d7c40"));

    /// <summary>
    /// The per-user and all-users folders both sit inside the temp folder, and the clock returns
    /// the given date.
    /// </summary>
    static LicenseService Service(TempFolder folder, DateTime today) => new LicenseService(
        new LicenseLocations(Path.Combine(folder.Path, "user"), Path.Combine(folder.Path, "all")),
        TrustedKeys.Production, TrustedKeys.Revoked, BuildStamp.Current, Computer, () => today);

    /// <summary>A license file for this computer whose signature was not made by any of the product's keys.</summary>
    static string UnsignedFile(string product)
    {
        var terms = new JsonObject
        {
            { "product", product }, { "licenseId", "L-1001" }, { "edition", "standard" }, { "licensee", "A. Drafter" },
            { "seats", 1L }, { "issued", "2026-11-01" }, { "updatesUntil", "2027-11-01" },
            { "activations", new List<object> { new JsonObject { { "user", "A. Drafter" }, { "computers", new List<object> { Computer.Code } } } } },
        };
        // A bare file with empty terms and no keyId is refused by Parse instead, as the next test
        // shows.
        var file = new JsonObject { { "format", 2L }, { "license", terms }, { "keyId", "web-2026-1" }, { "signature", Convert.ToBase64String(new byte[64]) } };
        return LicenseJson.Indented(file);
    }

    [Fact]
    public void ALicenseFileWithABadSignatureIsRefusedNotInstalledAndTheTrialStillDecides()
    {
        using var folder = new TempFolder();
        var service = Service(folder, Today);

        var verdict = service.Install(UnsignedFile(LicenseData.ProductId));

        Assert.Equal(LicenseState.Invalid, verdict.State);
        Assert.Contains("signature does not match", verdict.Message);
        // Install writes nothing when the signature fails.
        Assert.False(service.AnyLicenseFileExists());
        Directory.CreateDirectory(service.Locations.PerUserFolder);
        // Writing the same file straight into the per-user location gets past Install; Evaluate
        // still does not use it, falls back to the trial and says why in the headline.
        File.WriteAllText(service.Locations.PerUserFile, UnsignedFile(LicenseData.ProductId));
        var status = service.Evaluate();
        Assert.Equal(LicenseMode.Trial, status.Mode);
        Assert.Contains("Your license file was not used", status.Headline);
    }

    [Fact]
    public void TheTermsAreThisProductsAndMustNameTheirComputers()
    {
        var ours = LicenseFile.Parse(UnsignedFile("setwise-autocad"));
        Assert.Null(ours.Data.Problem());
        Assert.Same(ours.Data.Activations[0], ours.Data.SeatFor(Computer.Code));
        Assert.Null(ours.Data.SeatFor(ThisComputer.Read(new FixedMachineId("another")).Code));
        // Writing the file out and parsing it again gives the same signed bytes.
        Assert.Equal(LicenseFile.Parse(ours.ToText()).SignedBytes(), ours.SignedBytes());

        Assert.Contains("different product", LicenseFile.Parse(UnsignedFile("revit-tools")).Data.Problem());
        ours.Data.Activations[0].Computers.Add(Computer.Code);
        Assert.Contains("twice", ours.Data.Problem());
        // An unknown edition fails at parse, while a wrong product or a repeated computer shows up
        // only through Problem().
        Assert.Throws<FormatException>(() => LicenseFile.Parse(UnsignedFile("setwise-autocad").Replace("\"standard\"", "\"lifetime\"")));
        Assert.Throws<FormatException>(() => LicenseFile.Parse("{\"format\": 2, \"license\": {}, \"signature\": \"AA==\"}"));
    }

    [Fact]
    public async Task TheOfflineSwitchTurnsOnlineLicensingOffWithoutACall()
    {
        Environment.SetEnvironmentVariable(OfflineSwitch.EnvironmentVariable, "1");
        using var folder = new TempFolder();
        using var client = new OnlineLicensingClient("1.0.0");
        // The switch is passed in as the OfflineSwitch.IsSet delegate; with it set, both calls
        // return Disabled and the client's call count stays 0.
        var online = new OnlineLicensing(Service(folder, Today), client, OfflineSwitch.IsSet, () => Today);

        var activated = await online.ActivateAsync("SW-AAAA-BBBB-CCCC", "A. Drafter");
        var trial = await online.RequestTrialAsync();

        Assert.Equal(OnlineResultKind.Disabled, activated.Kind);
        Assert.Equal(OnlineResultKind.Disabled, trial.Kind);
        Assert.Equal(0, client.CallCount);
    }
}
