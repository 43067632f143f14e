/*
 * Binds a diffuser count session to one document. Run collects terminals in the requested scope
 * and passes them to DiffuserEngine. Select puts chosen result rows back into the Revit selection.
 * Both go through the base class, and they refuse scoped or selection work unless this document is
 * the active one.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitTools.Core.Diffusers;
using RevitTools.Revit.Hosting;
using RevitTools.Ui.Hosting;

namespace RevitTools.Revit.Diffusers;

/// <summary>
/// The count this session runs against and selects from, bound to its document. Run is the only
/// operation and Select the report's only write.
/// </summary>
internal sealed class DiffuserHost : ReportHostBase, IDiffuserHost
{
    public DiffuserHost(UIApplication app, Document doc, Action<ReportHostBase> forget) : base(app, doc, forget)
        => ModelName = doc.Title;

    public string ModelName { get; }

    public void Run(DiffuserRequest request, Action<ReportOutcome<DiffuserResult>> done)
        => RunReport("Diffuser Count", app =>
        {
            var active = app.ActiveUIDocument;
            // A whole-model count works whichever document is active, but the selection and
            // active-view scopes need this document active.
            if ((active is null || !active.Document.Equals(Document)) && request.Scope != DiffuserScope.WholeModel)
                throw new InvalidOperationException($"Switch to the model \"{Document.Title}\" first: the selection and the active view are read there.");
            var selection = request.Scope == DiffuserScope.Selection
                ? (ICollection<ElementId>)active.Selection.GetElementIds()
                : new List<ElementId>();
            var view = request.Scope == DiffuserScope.ActiveView ? active.ActiveView : null;
            var input = new DiffuserCollector(Document, request.Scope, selection, view, request.Progress).Collect();
            // This is reported as step 1 of 1, so progress shows the adding-up stage before the
            // engine runs.
            request.Progress("Adding up", 1, 1);
            return DiffuserEngine.Run(input);
        }, r => $"{r.TerminalCount} air terminals, {r.Systems.Count} system rows", done);

    public void Select(IReadOnlyList<long> elementIds, Action<string?> done)
        => Act("Select", app =>
        {
            var doc = app.ActiveUIDocument;
            if (doc is null || !doc.Document.Equals(Document))
                return $"Switch to the model \"{Document.Title}\" first: this count was run there.";
            var resolved = new List<ElementId>();
            var missing = 0;
            // Zero and below are no ElementId: they are counted as missing, not raised.
            foreach (var id in new HashSet<long>(elementIds))
            {
                var rid = Ids.Make(id);
                if (id > 0 && Document.GetElement(rid) is not null) resolved.Add(rid);
                else missing++;
            }
            // This replaces the whole current selection, even when the list is empty.
            doc.Selection.SetElementIds(resolved);
            // Null means every id resolved, and otherwise the text gives the selected and missing
            // counts.
            return missing == 0 ? null : $"Selected {resolved.Count}. {missing} no longer exist; click Run to count again.";
        }, done);
}
