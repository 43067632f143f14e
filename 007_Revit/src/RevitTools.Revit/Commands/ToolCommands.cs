/*
 * Each tool command keeps its tool's modeless window in a static OneWindow that all runs of that
 * command class share. Run hands OneWindow.Open two factories: one builds the tool's host on the
 * active document with OneWindow's Forget as its callback, and the other builds the window on that
 * host, given Revit's main window handle. A run while that window is visible only activates it,
 * and warns first when the active document differs from the host's. Once Forget is called with the
 * current host, the next run builds a new host and window.
 */
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitTools.Revit.Diffusers;
using RevitTools.Revit.DuctCheck;
using RevitTools.Revit.Fixtures;
using RevitTools.Revit.Hosting;
using RevitTools.Revit.OpenEnds;
using RevitTools.Revit.OutsideAir;
using RevitTools.Revit.Placement;
using RevitTools.Revit.Takeoff;
using RevitTools.Ui.Windows;

namespace RevitTools.Revit.Commands;

/// <summary>A tool's one window and its host on one model, as SheetCreatorCommand keeps them: run again, the open
/// window comes to the front, and a run from another model is told the window belongs to the first.</summary>
internal sealed class OneWindow<THost>(string tool, string todo) where THost : ReportHostBase
{
    /// <summary>
    /// Null until the first Open and again after Forget; a window that is no longer visible counts
    /// as gone even while this field still holds it.
    /// </summary>
    private Window? _window;
    private THost? _host;

    /// <summary>
    /// uidoc is read in both branches, so it must not be null when a tool command reaches this.
    /// </summary>
    public Result Open(UIApplication app, UIDocument uidoc,
        Func<UIApplication, Document, Action<ReportHostBase>, THost> host, Func<THost, Window> window)
    {
        // Reuse needs the window shown and a host still held; in any other case a fresh host and
        // window replace whatever the fields hold.
        if (_window is { IsVisible: true } && _host != null)
        {
            // A second copy would hold a host on one model while a save, a close or another model belongs to another.
            if (!_host.Document.Equals(uidoc.Document))
            {
                ThemedTaskDialog.AlreadyOpen(tool, _host.Document.Title, todo);
            }
            _window.Activate();
            return Result.Succeeded;
        }

        // The host is built first because the window factory takes it, and Forget goes to the host
        // as the callback that clears both fields.
        _host = host(app, uidoc.Document, Forget);
        _window = window(_host);
        _window.Show();
        return Result.Succeeded;
    }

    /// <summary>
    /// The reference check stops a late call from a host that was already replaced from clearing
    /// the newer host and window.
    /// </summary>
    private void Forget(ReportHostBase host)
    {
        if (!ReferenceEquals(host, _host))
        {
            return;
        }

        _host = null;
        _window = null;
    }
}

[Transaction(TransactionMode.Manual)]
public sealed class DiffuserCountCommand : CommandBase
{
    /// <summary>
    /// Static, so one window for this tool is shared by every DiffuserCountCommand instance; the
    /// two strings are the tool name and the instruction that AlreadyOpen shows.
    /// </summary>
    private static readonly OneWindow<DiffuserHost> Tool = new("Diffuser Count", "Close that window to count diffusers in this model.");

    protected override string Name => "Diffuser Count";

    protected override bool Modifies => false;

    protected override Result Run(UIApplication app, UIDocument uidoc) => Tool.Open(app, uidoc,
        (a, doc, forget) => new DiffuserHost(a, doc, forget), host => new DiffuserWindow(app.MainWindowHandle, host));
}

[Transaction(TransactionMode.Manual)]
public sealed class TakeoffCommand : CommandBase
{
    private static readonly OneWindow<TakeoffHost> Tool = new("Takeoff", "Close that window to take off this model.");

    protected override string Name => "Takeoff";

    protected override bool Modifies => false;

    protected override Result Run(UIApplication app, UIDocument uidoc) => Tool.Open(app, uidoc,
        (a, doc, forget) => new TakeoffHost(a, doc, forget), host => new TakeoffWindow(app.MainWindowHandle, host));
}

[Transaction(TransactionMode.Manual)]
public sealed class DuctCheckCommand : CommandBase
{
    private static readonly OneWindow<DuctCheckHost> Tool = new("Duct Velocity", "Close that window to check ducts in this model.");

    protected override string Name => "Duct Velocity";

    protected override bool Modifies => false;

    protected override Result Run(UIApplication app, UIDocument uidoc) => Tool.Open(app, uidoc,
        (a, doc, forget) => new DuctCheckHost(a, doc, forget), host => new DuctCheckWindow(app.MainWindowHandle, host));
}

[Transaction(TransactionMode.Manual)]
public sealed class OutsideAirCommand : CommandBase
{
    private static readonly OneWindow<OutsideAirHost> Tool = new("Outside Air Check", "Close that window to check the rooms of this model.");

    protected override string Name => "Outside Air Check";

    protected override bool Modifies => false;

    protected override Result Run(UIApplication app, UIDocument uidoc) => Tool.Open(app, uidoc,
        (a, doc, forget) => new OutsideAirHost(a, doc, forget), host => new OutsideAirWindow(app.MainWindowHandle, host));
}

[Transaction(TransactionMode.Manual)]
public sealed class FixtureUnitsCommand : CommandBase
{
    private static readonly OneWindow<FixtureHost> Tool = new("Fixture Unit Totals", "Close that window to total the fixtures of this model.");

    protected override string Name => "Fixture Unit Totals";

    protected override bool Modifies => false;

    protected override Result Run(UIApplication app, UIDocument uidoc) => Tool.Open(app, uidoc,
        (a, doc, forget) => new FixtureHost(a, doc, forget), host => new FixtureUnitsWindow(app.MainWindowHandle, host));
}

[Transaction(TransactionMode.Manual)]
public sealed class OpenEndsCommand : CommandBase
{
    private static readonly OneWindow<OpenEndsHost> Tool = new("Open Ends", "Close that window to list the open ends of this model.");

    protected override string Name => "Open Ends";

    protected override bool Modifies => false;

    protected override Result Run(UIApplication app, UIDocument uidoc) => Tool.Open(app, uidoc,
        (a, doc, forget) => new OpenEndsHost(a, doc, forget), host => new OpenEndsWindow(app.MainWindowHandle, host));
}

[Transaction(TransactionMode.Manual)]
public sealed class PlaceViewsCommand : CommandBase
{
    private static readonly OneWindow<ViewPlacerHost> Tool = new("Place Views", "Close that window to place views in this model.");

    protected override string Name => "Place Views";

    /// <summary>
    /// A read-only model makes CommandBase fail with its message before Tool.Open runs, so no host
    /// or window is built for it.
    /// </summary>
    protected override bool Modifies => true;

    protected override Result Run(UIApplication app, UIDocument uidoc) => Tool.Open(app, uidoc,
        (a, doc, forget) => new ViewPlacerHost(a, doc, forget), host => new PlaceViewsWindow(app.MainWindowHandle, host));
}
