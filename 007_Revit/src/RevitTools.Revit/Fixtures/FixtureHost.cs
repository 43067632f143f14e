/*
 * Connects the plumbing-fixture units window to the model it was opened on. Read checks the active
 * model for the selection and active-view scopes, then runs FixtureCollector. It hands the raw
 * FixtureInput to RunReport with a count of the fixtures read, with no engine step between. Select
 * and ZoomTo act on the listed ids after checking that this host's Document is still the active
 * model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.UI;
using RevitTools.Core.Fixtures;
using RevitTools.Revit.Hosting;
using RevitTools.Ui.Hosting;
using UiScope = RevitTools.Ui.Hosting.FixtureScope;

namespace RevitTools.Revit.Fixtures;

/// <summary>
/// The plumbing-fixture units window's live host. The read runs the fixture collector
/// with its throttled cancel checks; the found fixtures can then be selected or zoomed to.
/// </summary>
internal sealed class FixtureHost : ReportHostBase, IFixtureHost
{
    public FixtureHost(UIApplication app, Autodesk.Revit.DB.Document doc, Action<ReportHostBase> forget)
        : base(app, doc, forget)
    {
        // The title is captured once, when the host is made.
        ModelName = doc.Title;
    }

    public string ModelName { get; }

    public void Read(FixtureRequest request, Action<ReportOutcome<FixtureInput>> done)
        => RunReport("Fixture Unit Totals",
            app =>
            {
                var uiDoc = app.ActiveUIDocument;
                // Only the whole-model scope may run while another model is active; in that case
                // uiDoc is not used below.
                if ((uiDoc is null || !uiDoc.Document.Equals(Document)) && request.Scope != UiScope.WholeModel)
                    throw new InvalidOperationException(
                        $"Switch to the model \"{Document.Title}\" first: the selection and the active view are read there.");
                // Only the current-selection scope reads the selection, and only the
                // active-view scope reads the view.
                System.Collections.Generic.ICollection<Autodesk.Revit.DB.ElementId> selection =
                    request.Scope != UiScope.Selection
                        ? (System.Collections.Generic.ICollection<Autodesk.Revit.DB.ElementId>)new List<Autodesk.Revit.DB.ElementId>()
                        : uiDoc.Selection.GetElementIds();
                // Left null unless the active-view scope is chosen.
                var view = request.Scope == UiScope.ActiveView ? uiDoc.ActiveView : null;
                return new FixtureCollector(Document, request.Scope, selection, view,
                    request.Progress).Collect();
            },
            r => r.Items.Count + " plumbing fixtures read",
            done);

    public void Select(IReadOnlyList<long> elementIds, Action<string?> done)
        => Act("Select", app =>
        {
            var uiDoc = app.ActiveUIDocument;
            if (uiDoc is null || !uiDoc.Document.Equals(Document))
                return $"Switch to the model \"{Document.Title}\" first: this list was made there.";
            var ids = new List<Autodesk.Revit.DB.ElementId>();
            var vanished = 0;
            // Duplicate ids count once. Ids of zero or below, or ids whose elements no longer
            // exist, are counted as vanished rather than selected.
            foreach (var v in elementIds.Distinct())
            {
                var id = Ids.Make(v);
                if (v > 0 && Document.GetElement(id) is not null) ids.Add(id);
                else vanished++;
            }
            // Replaces the current selection, even when nothing was found.
            uiDoc.Selection.SetElementIds(ids);
            // Returns null when every id was found. Otherwise it returns a message with the
            // selected and vanished counts.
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
