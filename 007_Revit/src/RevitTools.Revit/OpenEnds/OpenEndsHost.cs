/*
 * Connects the Open Ends report screen to Revit: the constructor gathers the model's name, id,
 * units, levels and worksets into Setup, Run collects input through OpenEndsCollector and hands it
 * to OpenEndsEngine inside RunReport, and ZoomTo and Select act on reported rows through Act.
 * Setup.FormatLength is passed to the engine, so lengths in results use the same document format
 * as the collector's sizes.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using RevitTools.Core.OpenEnds;
using RevitTools.Revit.Hosting;
using RevitTools.Ui.Hosting;

namespace RevitTools.Revit.OpenEnds;

/// <summary>
/// Hosts the Open Ends report: runs it on the document and zooms to or selects the reported elements.
/// </summary>
internal sealed class OpenEndsHost : ReportHostBase, IOpenEndsHost
{
    public OpenEndsHost(UIApplication app, Document doc, Action<ReportHostBase> forget) : base(app, doc, forget)
    {
        var (id, note) = ElementFacts.ModelId(doc);
        Setup = new OpenEndsSetup
        {
            ModelName = doc.Title,
            ModelId = id,
            ModelIdNote = note,
            Metric = ElementFacts.IsMetric(doc),
            FormatLength = ElementFacts.LengthFormatter(doc),
        };
        Setup.Levels.AddRange(ElementFacts.Levels(doc));
        Setup.Worksets.AddRange(ElementFacts.Worksets(doc));
    }

    public OpenEndsSetup Setup { get; }

    public void Run(OpenEndsRequest request, Action<ReportOutcome<OpenEndsResult>> done)
    {
        RunReport(
            "Open Ends",
            app =>
            {
                // The active view, only when the report's document is the one the user is looking at.
                var activeView = app.ActiveUIDocument is { } ui && ui.Document.Equals(Document) ? app.ActiveUIDocument.ActiveView : null;
                // The active-view scope needs the report's own document in front; otherwise the
                // run fails with this message.
                if (request.Options.Scope is EndScope.ActiveView && activeView is null)
                    throw new InvalidOperationException($"Make a view of \"{Document.Title}\" active first, or pick another scope.");

                var collector = new OpenEndsCollector(Document, request.Options, request.Progress);
                var input = collector.Collect(activeView);
                // The progress callback's answer is not checked here, so cancelling has no effect
                // once the engine step begins.
                request.Progress("Checking connectors", 1, 1);
                return OpenEndsEngine.Run(input, request.Options, Setup.FormatLength);
            },
            r => $"{r.Rows.Count} rows, {r.ElementCount} elements, {r.ConnectorCount} connectors",
            done);
    }

    public void ZoomTo(OpenEnd row, Action<string?> done)
    {
        Act(
            "Zoom to",
            app =>
            {
                // Zoom to the connector position when the row has one, otherwise to the element.
                var target = row.X is not null ? new XYZ(row.X.Value, row.Y!.Value, row.Z!.Value) : null;
                return ElementFacts.ZoomTo(app, Document, Ids.Make(row.ElementId), target);
            },
            done);
    }

    public void Select(IReadOnlyList<long> elementIds, Action<string?> done)
    {
        Act(
            "Select",
            app =>
            {
                var ui = app.ActiveUIDocument;
                if (ui is null || !ui.Document.Equals(Document))
                    return $"Switch to the model \"{Document.Title}\" first: this report was run there.";
                // Starting from the current selection adds the reported elements to it instead of
                // replacing it.
                var ids = new HashSet<ElementId>(ui.Selection.GetElementIds());
                var gone = 0;
                foreach (var value in elementIds)
                {
                    var id = Ids.Make(value);
                    // Ids that no longer resolve are counted and skipped; selecting 5 ids after 2
                    // were deleted selects 3 and returns "2 of the elements no longer exist".
                    if (Document.GetElement(id) is null) { gone++; continue; }
                    ids.Add(id);
                }
                ui.Selection.SetElementIds(ids.ToList());
                // A null result means every element was found.
                return gone is 0 ? null : $"{gone} of the elements no longer exist; click Run to refresh the report.";
            },
            done);
    }
}
