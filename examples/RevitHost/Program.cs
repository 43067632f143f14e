// Revit's part, done with the stand-ins of stubs/Revit: create the host objects, start the add-in as Revit does when
// it reads Setwise.addin, and run one command through CommandBase.Execute as a ribbon click does.
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitTools.Revit;
using RevitTools.Revit.Commands;

internal static class Program
{
    // Revit calls add-ins on its one STA user-interface thread.
    [STAThread]
    private static void Main()
    {
        var ribbon = new UIControlledApplication(new ControlledApplication());
        var addin = new App();
        Console.WriteLine("OnStartup: " + addin.OnStartup(ribbon));
        foreach (RibbonPanel panel in ribbon.Panels)
            Console.WriteLine($"  {panel.TabName} > {panel.Name}: {string.Join(", ", panel.Items.Select(i => i.Name))}");

        // Sheets changes the model, and this one is read-only: CommandBase refuses it before the command opens its window.
        var app = new Application();
        var doc = new Document { Title = "Example", IsReadOnly = true, Application = app };
        var uiapp = new UIApplication(app) { ActiveUIDocument = new UIDocument(doc) };
        string message = string.Empty;
        Result result = new SheetCreatorCommand().Execute(new ExternalCommandData(uiapp), ref message, new ElementSet());
        Console.WriteLine($"Sheets on the read-only \"{doc.Title}\": {result} ({message})");

        Console.WriteLine("OnShutdown: " + addin.OnShutdown(ribbon));
    }
}
