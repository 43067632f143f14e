/*
 * Opens the Sheets window, on its Create tab for this command, keeping one window and its host in
 * static fields shared by every caller of SheetsWindowHost.Open. While that window is visible, a
 * call only switches its tab and brings it forward, warning first if the active model differs.
 * Otherwise a new host and window are made for the active document.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitTools.Revit.Sheets;
using RevitTools.Ui.Windows;

namespace RevitTools.Revit.Commands;

[Transaction(TransactionMode.Manual)]
public sealed class SheetCreatorCommand : CommandBase
{
    protected override string Name => "Sheets";

    protected override bool Modifies => true;

    protected override Result Run(UIApplication app, UIDocument uidoc) =>
        SheetsWindowHost.Open(app, uidoc, SheetsTab.Create, Name);
}

internal static class SheetsWindowHost
{
    private static SheetsWindow? _window;
    private static SheetsHost? _host;

    public static Result Open(UIApplication app, UIDocument uidoc, SheetsTab tab, string tool)
    {
        if (_window is { IsVisible: true } && _host != null)
        {
            // A second copy would hold a host on one model while a save, a close or another model belongs to another.
            if (!_host.Document.Equals(uidoc.Document))
            {
                ThemedTaskDialog.AlreadyOpen("The Sheets window", _host.Document.Title,
                    "Close it to work on this model.");
            }
            _window.ShowTab(tab);
            _window.Activate();
            return Result.Succeeded;
        }

        _host = new SheetsHost(app, uidoc.Document, Forget);
        _window = new SheetsWindow(app.MainWindowHandle, _host, tab);
        _window.Show();
        return Result.Succeeded;
    }

    private static void Forget(Hosting.ReportHostBase host)
    {
        // A call from an older host is ignored, so it cannot clear the fields of the current one.
        if (!ReferenceEquals(host, _host))
        {
            return;
        }

        _host = null;
        _window = null;
    }
}
