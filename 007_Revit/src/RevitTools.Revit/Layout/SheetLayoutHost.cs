using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using RevitTools.Core.Editing;
using RevitTools.Core.Layout;
using RevitTools.Revit.Hosting;
using RevitTools.Revit.Worksharing;
using RevitTools.Ui.Hosting;

namespace RevitTools.Revit.Layout;

/// <summary>
/// The live half of Sheet Layout: reading a sheet's layout, ask only for the sheet that is
/// actually open, and move the standard items set out of the way in one GroupEdit.
/// </summary>
internal sealed class SheetLayoutHost
    : ViewportAlignHost, ISheetLayoutHost
{
    /// <summary>
    /// "Take me there" has to open a sheet that is not open yet, and a view change asked for from
    /// the same command does not reliably land. Waiting for the view to actually arrive and
    /// revealing the issue then is what sticks.
    /// </summary>
    private EventHandler<ViewActivatedEventArgs>? _waitForSheet;

    public SheetLayoutHost(UIApplication app, Document doc,
        Action<ReportHostBase>? forget, long selectedItemId)
        : base(app, doc, forget, selectedItemId)
    { }

    // ------------------------------------------------------------ sheet
    public void ActiveSheet(Action<ActiveSheetInfo?, string?> done)
    {
        // Set inside the action and handed to done only when no message came back.
        ActiveSheetInfo? info = null;
        Act("Use the open sheet", app =>
        {
            var ui = app.ActiveUIDocument;
            // The selection and active view must belong to this host's document, or the ids would
            // be from another model.
            if (ui is null || !ui.Document.Equals(Document))
                return $"Switch to the model \"{Document.Title}\" first.";
            if (ui.ActiveView is not ViewSheet sheet)
                return "Open the sheet that is laid out right first (double-click it in the "
                    + "Project Browser), then click Save from this sheet.";
            info = new ActiveSheetInfo { SheetId = Ids.Value(sheet.Id) };
            foreach (var id in ui.Selection.GetElementIds())
                info.SelectedIds.Add(Ids.Value(id));
            return null;
        }, message => done(message is null ? info : null, message));
    }

    // ------------------------------------------------------------ standard items
    public void PreviewStandard(StandardJob job, Action<ReportOutcome<StandardPlan>> done)
    {
        RunReport("Sheet Layout standard items preview", _ =>
        {
            var inventory = LayoutReader.Read(Document, job.Progress);
            return job.PlanFor(inventory);
        }, plan => plan.Summary(), done);
    }

    public void ApplyStandard(StandardJob job, string? confirmedFingerprint,
        Action<ReportOutcome<StandardApplyResult>> done)
    {
        RunReport("Sheet Layout standard items apply", _ =>
        {
            // Apply reads the model again rather than trusting the previewed plan; the fingerprint
            // then shows whether anything moved in between.
            var inventory = LayoutReader.Read(Document, job.Progress);
            var plan = job.PlanFor(inventory);
            var outcome = new StandardApplyResult { Plan = plan };

            // The anchor or the set changed since Preview: hand back the new plan instead of
            // moving by the old numbers.
            if (!string.Equals(plan.Fingerprint(), confirmedFingerprint, StringComparison.Ordinal))
            {
                outcome.Replanned = true;
                return outcome;
            }
            if (!plan.CanApply)
            {
                outcome.Messages.Add("Nothing to move.");
                return outcome;
            }

            // Only items that are out of place are moved and later verified.
            var rows = plan.Rows.Where(r => r.Status == StandardStatus.OutOfPlace).ToList();
            // Check the items out before the move, not when the transaction opens: a
            // checked-in element cannot be changed there.
            var checkout = EditGuard.Obtain(Document, rows.Select(r => Ids.Make(r.ElementId)));
            // Missing counts items that could not be checked out.
            if (checkout.Missing > 0)
            {
                // Another user took part of the set between reading and the checkout: re-plan and
                // show the user the set that is actually there now.
                outcome.Plan = job.PlanFor(LayoutReader.Read(Document, job.Progress));
                outcome.Replanned = true;
                outcome.ReplanReason = EditGuard.LostMessage(checkout);
                return outcome;
            }
            // A single step is used, so a cancel thrown in the loop also rolls the whole run back.
            var applied = BulkEdit.Run(Document, "Setwise: Standard items", startNext =>
            {
                // One step covers the whole job. A failed move rolls this step back, so a run is
                // applied whole or not at all.
                var step = startNext("Standard items");
                step.Start();
                var moved = 0;
                foreach (var row in rows)
                {
                    if (!job.Progress("Moving items", moved++, rows.Count))
                        throw new OperationCanceledException();
                    var id = Ids.Make(row.ElementId);

                    // Another user may have deleted one since the plan was read: tell them so
                    // instead of moving nothing.
                    if (Document.GetElement(id) is null)
                        throw new InvalidOperationException(
                            "An item of the plan no longer exists.");

                    var delta = row.Delta;
                    // Z stays 0; items move only in the sheet plane.
                    ElementTransformUtils.MoveElement(Document, id, new XYZ(delta.X, delta.Y, 0));
                }
                if (step.Commit() != TransactionStatus.Committed)
                    throw new InvalidOperationException(BulkEdit.NotCommitted("moves"));
            }, outcome.Messages, allowForcedFailure: true);
            outcome.Applied = applied;

            if (applied)
            {
                // Tell the user what actually stood: read each moved item back and compare its
                // corner with the planned spot.
                var after = LayoutReader.Read(Document, null);
                foreach (var row in rows)
                {
                    // The id is looked for among annotations first, then among viewports and
                    // schedules.
                    var box = after.Annotations
                            .Where(a => a.Id == row.ElementId).Select(a => (Box2?)a.Box).FirstOrDefault()
                        ?? after.Items.Where(i => i.Id == row.ElementId).Select(i => (Box2?)i.Box)
                            .FirstOrDefault();
                    // 0.00016666666666666666 ft is 1/6000 ft, or 0.002 inch, between the planned
                    // and read-back lower left corners.
                    if (box is not null
                        && ((new Vec2(box.Value.MinX, box.Value.MinY) - row.To).Length
                            <= 0.00016666666666666666))
                        outcome.Verified++;
                }
                if (outcome.Verified != rows.Count)
                    outcome.Messages.Add($"{rows.Count - outcome.Verified} of the moved items "
                        + "did not read back at the planned spot; check them on their sheets.");
            }
            return outcome;
        }, outcome => (outcome.Replanned ? "re-planned"
                        : outcome.Applied ? "applied" : "not applied")
                    + ", " + (outcome.Plan?.Summary() ?? ""),
            done);
    }

    // ------------------------------------------------------------ warnings
    public void ShowIssue(long sheetId, IReadOnlyList<long> ids, Box2 area, Action<string?> done)
    {
        Act("Take me there", app =>
        {
            var on = app.ActiveUIDocument;
            if (on is null || !on.Document.Equals(Document))
                return $"Switch to the model \"{Document.Title}\" first.";
            if (Document.GetElement(Ids.Make(sheetId)) is not ViewSheet sheet)
                return "That sheet no longer exists. Check the sheets again.";

            // Ids that no longer resolve are dropped; the count difference is reported below.
            var ok = ids.Select(Ids.Make).Where(id => Document.GetElement(id) is not null).ToList();

            // A request that ran before may have been left waiting for its sheet; it would
            // fire now and light that issue back up after this one was chosen.
            StopWaitingForSheet(app);

            if (!on.ActiveView.Id.Equals(sheet.Id))
            {
                // Captured so the handler compares against this request's sheet, not a later one.
                var sheetId = sheet.Id;

                // Wait for the sheet itself to arrive, and reveal the issue from there.
                _waitForSheet = (_, args) =>
                {
                    if (args.CurrentActiveView is null
                        || !args.CurrentActiveView.Id.Equals(sheetId))
                        return;
                    // Unhooked before revealing, so a later view switch to the same sheet does not
                    // reveal again.
                    StopWaitingForSheet(app);
                    if (app.ActiveUIDocument is not null)
                        Reveal(app.ActiveUIDocument);
                };
                app.ViewActivated += _waitForSheet;
                // Asynchronous: the sheet arrives later, through the handler above.
                on.RequestViewChange(sheet);
            }
            on.Selection.SetElementIds(ok);
            // When the sheet is not open yet, no UI view matches and this does nothing. The
            // handler reveals the area once the sheet arrives.
            Reveal(on);

            return ok.Count != ids.Count
                ? "One of the two items no longer exists. Click Check this sheet again."
                : null;

            // Frame the issue rather than the whole sheet: the two items can be at opposite corners.
            void Reveal(UIDocument target)
            {
                // Only a view showing this sheet is zoomed.
                var view = target.GetOpenUIViews().FirstOrDefault(v => v.ViewId.Equals(sheet.Id));
                view?.ZoomAndCenterRectangle(new XYZ(area.MinX, area.MinY, 0),
                    new XYZ(area.MaxX, area.MaxY, 0));
            }
        }, done);
    }

    private void StopWaitingForSheet(UIApplication app)
    {
        // Nothing to do when no request is waiting. Clearing the field keeps a later call from
        // removing the handler twice.
        if (_waitForSheet is null)
            return;
        app.ViewActivated -= _waitForSheet;
        _waitForSheet = null;
    }
}
