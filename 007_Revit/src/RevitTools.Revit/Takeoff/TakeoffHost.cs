/*
 * Binds a takeoff window to one Revit document, keeping its title and model id from construction.
 * It collects, selects and zooms through the inherited RunReport and Act helpers, which hand each
 * callback the UIApplication. Run maps the window's scope choice, refuses selection or view scopes
 * unless the bound document is the active one, and passes a one-line summary with the result to
 * done.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitTools.Core.Takeoff;
using RevitTools.Revit.Hosting;
using RevitTools.Ui.Hosting;

namespace RevitTools.Revit.Takeoff;

/// <summary>The name- and id-based seam of the takeoff's window (see <see cref="ITakeoffHost"/>).</summary>
internal sealed class TakeoffHost : ReportHostBase, ITakeoffHost
{
    public TakeoffHost(UIApplication app, Document doc, Action<ReportHostBase> forget)
        : base(app, doc, forget)
    {
        ModelName = doc.Title;
        // Only the first item of the value ModelId returns is kept.
        ModelId = ElementFacts.ModelId(doc).Item1;
    }

    public string ModelName { get; }
    public string ModelId { get; }

    public void Run(TakeoffRequest request, Action<ReportOutcome<TakeoffInput>> done) =>
        RunReport("Takeoff", app =>
        {
            var active = app.ActiveUIDocument;
            var here = active != null && active.Document.Equals(Document);
            // Any choice other than Selection or ActiveView falls back to the whole model.
            var scope = request.Scope switch
            {
                TakeoffScopeChoice.Selection => TakeoffScope.Selection,
                TakeoffScopeChoice.ActiveView => TakeoffScope.ActiveView,
                _ => TakeoffScope.WholeModel,
            };
            // A whole-model takeoff reads only Document, so it may run while another model is
            // active.
            if (!here && scope is not TakeoffScope.WholeModel)
            {
                throw new InvalidOperationException($"Switch to the model \"{Document.Title}\" first: the selection and the active view are read there.");
            }
            // Other scopes get an empty id list, not the current selection.
            var ids = scope is TakeoffScope.Selection && active != null
                ? (ICollection<ElementId>)active.Selection.GetElementIds()
                : new List<ElementId>();
            var view = scope == TakeoffScope.ActiveView ? active?.ActiveView : null;
            var input = new TakeoffCollector(Document, scope, ids, view, request.ReadSheets, request.Progress).Collect();
            if (scope == TakeoffScope.Selection)
            {
                // Replaces the collector's scope text with the picked count, e.g. three ids give
                // "Current selection (3 picked)".
                input.ScopeText = $"Current selection ({ids.Count} picked)";
            }
            return input;
        }, r => $"{r.Items.Count} elements, sheets {(r.SheetsRead ? "read" : "not read")}", done);

    /// <summary>
    /// The id is built for every value, but only positive values count as usable.
    /// </summary>
    private static bool TryHost(long value, out ElementId id)
    {
        id = Ids.Make(value);
        return value > 0;
    }

    public void Select(IReadOnlyList<long> ids, Action<string?> done)
    {
        Act("Select", app =>
        {
            var active = app.ActiveUIDocument;
            if (active == null || !active.Document.Equals(Document))
            {
                return $"Switch to the model \"{Document.Title}\" first: this takeoff was run there.";
            }
            var found = new List<ElementId>();
            var gone = 0;
            // Duplicates are counted once: ids [5, 5, -1] with element 5 present give one found
            // and one gone.
            foreach (var value in ids.Distinct())
            {
                if (TryHost(value, out var id) && Document.GetElement(id) != null)
                {
                    found.Add(id);
                }
                else
                {
                    gone++;
                }
            }
            // The selection is replaced even when nothing was found, which clears it.
            active.Selection.SetElementIds(found);
            // Null tells the caller that every requested element was selected.
            return gone == 0 ? null : $"Selected {found.Count}. {gone} no longer exist; click Run.";
        }, done);
    }

    /// <summary>
    /// Unlike Select, this method makes no active-document check before the call.
    /// </summary>
    public void ZoomTo(long id, Action<string?> done) =>
        Act("Zoom to", app => ElementFacts.ZoomTo(app, Document, Ids.Make(id), null), done);
}
