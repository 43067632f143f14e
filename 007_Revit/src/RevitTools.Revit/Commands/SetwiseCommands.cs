using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using RevitTools.Ui.Windows;

namespace RevitTools.Revit.Commands;

/// <summary>Files and Logs: where Setwise keeps its files, and which tools show on the ribbon.</summary>
[Transaction(TransactionMode.Manual)]
public sealed class SettingsCommand : CommandBase
{
    protected override string Name => "Files and Logs";

    protected override bool Modifies => false;

    protected override Result Run(UIApplication app, UIDocument uidoc)
    {
        new SettingsWindow(app.MainWindowHandle, Ribbon.Tools(), Ribbon.ApplyHiddenTools).ShowDialog();
        return Result.Succeeded;
    }
}

/// <summary>About / License: the version, the license and its activation.</summary>
[Transaction(TransactionMode.Manual)]
public sealed class AboutCommand : CommandBase
{
    protected override string Name => "About / License";

    protected override bool Modifies => false;

    protected override Result Run(UIApplication app, UIDocument uidoc)
    {
        new LicenseWindow(app.MainWindowHandle, AddinInfo.Version, AddinInfo.HostName).ShowDialog();
        return Result.Succeeded;
    }
}
