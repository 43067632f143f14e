/*
 * The test saves through UserSettings, reads each setting back, and checks that sections it never
 * wrote survive in the same settings.json. Construction points XDG_CONFIG_HOME at a temporary
 * folder and throws unless the settings path now lies inside it, so the user's own file is never
 * touched. Dispose puts the variable back and deletes the folder.
 */
using RevitTools.Core.Json;
using RevitTools.Core.Ribbon;
using ZalveRix.Core.DuctLines;
using ZalveRix.Core.PlumbingIso;
using ZalveRix.Ui.Diagnostics;
using Xunit;

namespace ZalveRix.Ui.Tests;

/// <summary>SWSETTINGS: what SettingsWindow's Save writes through UserSettings, read back as the window and the commands read it.</summary>
public sealed class UserSettingsTests : IDisposable
{
    readonly string _folder = Directory.CreateTempSubdirectory("zui-settings-").FullName;
    /// <summary>
    /// This is kept so Dispose can restore it; when the variable was unset it is null, and
    /// restoring null clears it again.
    /// </summary>
    readonly string? _config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public UserSettingsTests()
    {
        // settings.json is in the user's ApplicationData folder, which .NET takes from XDG_CONFIG_HOME off Windows.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _folder);
        // The folder must be checked after setting the variable, because the settings path comes
        // from it.
        if (!AppPaths.SettingsFile.StartsWith(_folder, StringComparison.Ordinal))
            throw new InvalidOperationException("Not run: settings.json would be the user's own, " + AppPaths.SettingsFile);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _config);
        Directory.Delete(_folder, true);
    }

    [Fact]
    public void WhatTheSettingsWindowSavesReadsBackAndTheOtherSettingsStay()
    {
        Directory.CreateDirectory(AppPaths.Root);
        // The file is seeded with a window width and the iso symbols, which none of the saves
        // below write.
        File.WriteAllText(AppPaths.SettingsFile, "{\"windows\": {\"Settings\": {\"width\": 800}}, \"iso\": {\"isoSymbols\": \"firm\"}}");
        var tools = new[] { new RibbonToolEntry("SWALIGN", "Tools", "Align"), new RibbonToolEntry("SWISO", "Tools", "Plumbing Isometric") };
        var style = new LabelStyle { Font = "Consolas", PrintedHeightIn = 3.0 / 32, UnderlineFixtures = false };
        var fittings = new DuctFittings { Elbows = ElbowStyle.SquareWithVanes, Branches = BranchStyle.StraightTee, InnerRadius = 1.5,
            TransitionAngle = 45, LongestFlexFt = 8, SupplyFlex = false, ReturnFlex = true, ExhaustFlex = true, RiseDiagonal = false };

        // In SettingsWindow.Save's order.
        Assert.True(UserSettings.SaveIsoLabelStyle(style));
        Assert.True(UserSettings.SaveDuctFittings(fittings));
        // The full tool list and the hidden set both go in; only tools in the list count.
        Assert.True(UserSettings.SaveHiddenRibbonTools(tools, new HashSet<string> { "SWISO" }));

        var s = UserSettings.IsoLabelStyle();
        Assert.Equal(("Consolas", 3.0 / 32, false), (s.Font, s.PrintedHeightIn, s.UnderlineFixtures));
        var f = UserSettings.DuctFittings();
        Assert.Equal((ElbowStyle.SquareWithVanes, BranchStyle.StraightTee, 1.5, 45.0, 8.0, false, true, true, false),
            (f.Elbows, f.Branches, f.InnerRadius, f.TransitionAngle, f.LongestFlexFt, f.SupplyFlex, f.ReturnFlex, f.ExhaustFlex, f.RiseDiagonal));
        Assert.Equal(new[] { "SWISO" }, UserSettings.HiddenRibbonTools(tools));
        // "firm", seeded before the saves, is still read as firm blocks.
        Assert.True(UserSettings.IsoSymbols().FirmBlocks);
        // The seeded width comes back as a long, 800L, and not as a double.
        Assert.Equal(800L, ((JsonObject)new SettingsFile(AppPaths.SettingsFile).ReadSection("windows").Get("Settings")).Get("width"));
    }
}
