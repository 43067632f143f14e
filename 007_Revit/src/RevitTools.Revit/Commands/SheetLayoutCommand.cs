using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitTools.Revit.Layout;
using RevitTools.Ui.Windows;

namespace RevitTools.Revit.Commands;

[Transaction(TransactionMode.Manual)]
public sealed class SheetLayoutCommand : CommandBase
{
    private static SheetLayoutWindow? _window;
    private static SheetLayoutHost? _host;

    protected override string Name => "Sheet Layout";

    protected override bool Modifies => true;

    protected override Result Run(UIApplication app, UIDocument uidoc)
    {
        // A visible window is reused and stays on its own model. A viewport picked now is not
        // passed to it.
        if (_window is { IsVisible: true } && _host != null)
        {
            // A second copy would hold a host on one model while a save, a close or another model belongs to another.
            if (!_host.Document.Equals(uidoc.Document))
            {
                ThemedTaskDialog.AlreadyOpen("Sheet Layout", _host.Document.Title,
                    "Close that window to lay out sheets in this model.");
            }
            // Another model only gets a warning. The command still reports success.
            _window.Activate();
            return Result.Succeeded;
        }

        // A picked viewport, if there is one, is handed to the window.
        var viewport = uidoc.Selection.GetElementIds()
            .Select(id => uidoc.Document.GetElement(id))
            .OfType<Viewport>().FirstOrDefault();

        // 0 means no viewport was picked. Only the first viewport in the selection is passed; any
        // others are ignored.
        _host = new SheetLayoutHost(app, uidoc.Document, Forget,
            viewport == null ? 0 : Hosting.Ids.Value(viewport.Id));
        _window = new SheetLayoutWindow(app.MainWindowHandle, _host);
        _window.Show();
        return Result.Succeeded;
    }

    /// <summary>
    /// A late callback from an older host must not clear the newer window and host.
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
