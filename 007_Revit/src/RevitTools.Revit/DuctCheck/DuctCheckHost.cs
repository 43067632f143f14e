/*
 * Connects the Duct Velocity and Friction window to the model it was opened on. Run collects ducts
 * in the requested scope, reports a "Checking" step, then passes the input and the request's
 * limits to DuctCheckEngine. It hands the result to RunReport along with a summary line of duct,
 * checked and listed counts. Select and ZoomTo act on ids from that report, and both first check
 * that the active model is still this host's Document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.UI;
using RevitTools.Core.DuctCheck;
using RevitTools.Revit.Hosting;
using RevitTools.Ui.Hosting;
using UiScope = RevitTools.Ui.Hosting.DuctScope;

namespace RevitTools.Revit.DuctCheck;

/// <summary>
/// The Duct Velocity and Friction window's live host. The check runs the collector with
/// its throttled cancel checks and then the pure engine over what it read.
/// </summary>
internal sealed class DuctCheckHost : ReportHostBase, IDuctCheckHost
{
    public DuctCheckHost(UIApplication app, Autodesk.Revit.DB.Document doc, Action<ReportHostBase> forget)
        : base(app, doc, forget)
    {
        // The title is captured once, when the host is made.
        ModelName = doc.Title;
    }

    public string ModelName { get; }

    public void Run(DuctCheckRequest request, Action<ReportOutcome<DuctResult>> done)
        => RunReport("Duct Velocity and Friction",
            app =>
            {
                var uiDoc = app.ActiveUIDocument;
                // The selection and active-view scopes read from the active UI document, so they
                // need it to be this model. The whole-model scope runs even when another model is
                // active, and in that case uiDoc is never dereferenced below.
                if ((uiDoc is null || !uiDoc.Document.Equals(Document)) && request.Scope != UiScope.WholeModel)
                    throw new InvalidOperationException(
                        $"Switch to the model \"{Document.Title}\" first: the selection and the active view are read there.");
                // Only the current-selection scope reads the selection, and only the
                // active-view scope reads the view.
                System.Collections.Generic.ICollection<Autodesk.Revit.DB.ElementId> selection =
                    request.Scope != UiScope.Selection
                        ? (System.Collections.Generic.ICollection<Autodesk.Revit.DB.ElementId>)new List<Autodesk.Revit.DB.ElementId>()
                        : uiDoc.Selection.GetElementIds();
                // Left null for the other scopes; the collector reads the view only in the
                // active-view scope.
                var view = request.Scope == UiScope.ActiveView ? uiDoc.ActiveView : null;
                var input = new DuctCheckCollector(Document, request.Scope, selection, view,
                    request.Progress).Collect();
                // Marks the step after reading. Its return value is ignored, so a cancel is
                // honoured only during the read.
                request.Progress("Checking", 1, 1);
                return DuctCheckEngine.Run(input, request.Limits);
            },
            r => r.DuctCount + " ducts, " + r.Checked + " checked, " + r.Rows.Count + " listed",
            done);

    public void Select(IReadOnlyList<long> elementIds, Action<string?> done)
        => Act("Select", app =>
        {
            var uiDoc = app.ActiveUIDocument;
            if (uiDoc is null || !uiDoc.Document.Equals(Document))
                return $"Switch to the model \"{Document.Title}\" first: this list was made there.";
            var ids = new List<Autodesk.Revit.DB.ElementId>();
            var vanished = 0;
            // Duplicate ids count once. An id of zero or below, or one that no longer resolves,
            // counts as vanished. For example, [5, 5, 9, -1] with 9 deleted selects 5 and reports
            // "Selected 1. 2 no longer exist".
            foreach (var v in elementIds.Distinct())
            {
                var id = Ids.Make(v);
                if (v > 0 && Document.GetElement(id) is not null) ids.Add(id);
                else vanished++;
            }
            // Replaces the current selection, even when none of the ids were found.
            uiDoc.Selection.SetElementIds(ids);
            return vanished == 0
                ? null
                : $"Selected {ids.Count}. {vanished} no longer exist; click Run again.";
        }, done);

    /// <summary>
    /// Zooming is delegated to ElementFacts.ZoomTo for this host's Document.
    /// </summary>
    public void ZoomTo(long elementId, Action<string?> done)
        => Act("Zoom to", app => ElementFacts.ZoomTo(app, Document, Ids.Make(elementId), null), done);
}
