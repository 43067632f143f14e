/*
 * Opens the Style Cleanup window for the active model, keeping the window and its host in static
 * fields. If the window is still visible, running the command again brings it forward, warning
 * first when the active model is a different one. Otherwise a new host and window are created.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitTools.Revit.Styles;
using RevitTools.Ui.Windows;

namespace RevitTools.Revit.Commands;

[Transaction(TransactionMode.Manual)]
public sealed class StyleCleanupCommand : CommandBase
{
    private static StyleCleanupWindow? _window;
    private static StyleCleanupHost? _host;

    protected override string Name => "Style Cleanup";

    protected override bool Modifies => true;

    protected override Result Run(UIApplication app, UIDocument uidoc)
    {
        if (_window is { IsVisible: true } && _host != null)
        {
            // A second copy would hold a host on one model while a save, a close or another model belongs to another.
            if (!_host.Document.Equals(uidoc.Document))
            {
                ThemedTaskDialog.AlreadyOpen("Style Cleanup", _host.Document.Title,
                    "Close that window to clean up this model.");
            }
            _window.Activate();
            return Result.Succeeded;
        }

        _host = new StyleCleanupHost(app, uidoc.Document, Forget);
        _window = new StyleCleanupWindow(app.MainWindowHandle, _host);
        _window.Show();
        return Result.Succeeded;
    }

    /// <summary>
    /// Clears the fields only when called with the current host, so a stale host cannot reset a
    /// newer window.
    /// </summary>
    private static void Forget(Hosting.ReportHostBase host)
    {
        if (!ReferenceEquals(host, _host))
        {
            return;
        }

        _host = null;
        _window = null;
    }
}
