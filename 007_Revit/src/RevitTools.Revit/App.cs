/*
 * Loads the add-in into Revit. On startup it logs the version and data folder, installs the
 * registry-backed machine id and offline switch, checks the license, then sets up tasks, theme,
 * ribbon, print reminder and online startup. Synchronizing with central and reloading latest both
 * go to one handler, which clears EditGuard's recorded borrow failures for that document. Shutdown
 * detaches the theme, the print reminder and both event subscriptions. Any exception during
 * startup is logged and reported to Revit as Failed.
 */
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using RevitTools.Core.Diagnostics;
using RevitTools.Core.Licensing;
using RevitTools.Revit.Commands;
using RevitTools.Revit.Developer;
using RevitTools.Revit.Hosting;
using RevitTools.Revit.Sheets;
using RevitTools.Revit.Worksharing;
using RevitTools.Ui.Platform;

namespace RevitTools.Revit;

/// <summary>Plugin identity: version, host name and assembly location.</summary>
public static class AddinInfo
{
    public const string RevitYear = "2026";
    public static string Version => typeof(AddinInfo).Assembly.GetName().Version is { } v ? $"{v.Major}.{v.Minor}.{v.Build}" : "0.0.0";
    public static string HostName => "Revit " + RevitYear;
    public static string AssemblyPath => System.Reflection.Assembly.GetExecutingAssembly().Location;
}

/// <summary>The add-in's entry point: sets up logging, licensing, theme, ribbon and ownership tracking.</summary>
public sealed class App : IExternalApplication
{
    public Result OnStartup(UIControlledApplication application)
    {
        try
        {
            Log.Info("Setwise " + AddinInfo.Version + " starting in " + AddinInfo.HostName);
            Log.Info("Data folder: " + RevitTools.Core.Diagnostics.LegacyFolders.MigrateDefault());
            RegistryMachineId.Install();
            RegistryOfflineSwitch.Install();
            LicenseResult state = License.Current.Check(LicenseCheckPoint.RibbonLoaded, "Startup");
            // A refused license does not stop startup; the add-in still loads, and the reason goes
            // only to the log.
            if (!state.Allowed)
                Log.Warn("License check at startup: " + state.Message);
            RevitTasks.Initialize();
            ForcedFailure.Register();
            HostTheme.Attach(application);
            Ribbon.Build(application);
            PrintReminder.Attach(application.ControlledApplication);
            // Both events share one handler, and OnShutdown removes the same two subscriptions.
            application.ControlledApplication.DocumentSynchronizedWithCentral += OnOwnershipRefreshed;
            application.ControlledApplication.DocumentReloadedLatest += OnOwnershipRefreshed;
            OnlineStartup.Start();
            return Result.Succeeded;
        }
        catch (Exception error)
        {
            Log.Error("Startup", error);
            return Result.Failed;
        }
    }

    public Result OnShutdown(UIControlledApplication application)
    {
        try
        {
            HostTheme.Detach(application);
            PrintReminder.Detach(application.ControlledApplication);
            application.ControlledApplication.DocumentSynchronizedWithCentral -= OnOwnershipRefreshed;
            application.ControlledApplication.DocumentReloadedLatest -= OnOwnershipRefreshed;
        }
        catch (Exception error)
        {
            Log.Error("Shutdown", error);
        }
        // Shutdown always reports success to Revit; errors during it are only logged.
        return Result.Succeeded;
    }

    /// <summary>A sync or reload refreshes element ownership, so the borrow failures
    /// recorded before it are stale.</summary>
    private static void OnOwnershipRefreshed(object? sender, RevitAPIPostDocEventArgs e)
    {
        try
        {
            // The handler can run without a document, and then there is nothing to clear.
            if (e.Document is not null)
                EditGuard.Forget(e.Document);
        }
        catch (Exception error)
        {
            Log.Error("Ownership refresh", error);
        }
    }
}
