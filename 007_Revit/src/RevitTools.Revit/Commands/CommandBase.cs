using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitTools.Core.Diagnostics;
using RevitTools.Revit.Hosting;

namespace RevitTools.Revit.Commands;

/// <summary>What every ribbon command does alike: runs <see cref="Run"/> on the active document, refuses a read-only
/// model to a command that changes it, and logs an error instead of letting it reach Revit.</summary>
public abstract class CommandBase : IExternalCommand
{
    /// <summary>The command's name in the log.</summary>
    protected abstract string Name { get; }

    /// <summary>True when the command can change the model, so a read-only model is refused.</summary>
    protected abstract bool Modifies { get; }

    /// <summary>The command itself. <paramref name="uidoc"/> is null only for a command available with no model open.</summary>
    protected abstract Result Run(UIApplication app, UIDocument uidoc);

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            UIApplication app = commandData.Application;
            UIDocument uidoc = app.ActiveUIDocument;
            if (Modifies && uidoc != null && ModelState.IsReadOnly(uidoc.Document))
            {
                message = Name + " changes the model, and this model is read-only.";
                return Result.Failed;
            }

            Log.Info(Name + (uidoc == null ? string.Empty : " on " + uidoc.Document.Title));
            return Run(app, uidoc);
        }
        catch (Exception error)
        {
            Log.Error(Name, error);
            message = error.Message;
            return Result.Failed;
        }
    }
}
