/*
 * Connects the Viewport Align window to one Revit document. Read and Preview wrap a layout read,
 * and for Preview a plan from the job, in RunReport. Apply re-reads the model and rebuilds the
 * plan, and only writes when the plan's fingerprint matches the one the user confirmed. It then
 * takes edit rights for every element it will touch and moves them in a single transaction.
 * Afterwards it reads the sheets again to verify the result. The other actions run through Act,
 * where each lambda returns null on success or a message for the user.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RevitTools.Core.Diagnostics;
using RevitTools.Core.Editing;
using RevitTools.Core.Layout;
using RevitTools.Revit.Hosting;
using RevitTools.Revit.Worksharing;
using RevitTools.Ui.Hosting;

namespace RevitTools.Revit.Layout;

/// <summary>
/// The Viewport Align window's port onto Revit.
/// </summary>
internal class ViewportAlignHost : ReportHostBase, IViewportAlignHost
{
    // A thousandth of an inch, in feet.
    private const double Tolerance = 8.333333333333333e-05;

    /// <summary>
    /// Setup is filled once here from the document and the caller's selected item id; nothing later
    /// in this class refreshes it.
    /// </summary>
    public ViewportAlignHost(UIApplication app, Document doc, Action<ReportHostBase> forget, long selectedItemId)
        : base(app, doc, forget)
    {
        Setup = new ViewportAlignSetup
        {
            ModelName = doc.Title,
            Workshared = doc.IsWorkshared,
            NativeSavedPositions = SavedPositions.Supported,
            SelectedItemId = selectedItemId
        };
    }

    /// <inheritdoc />
    public ViewportAlignSetup Setup { get; }

    /// <inheritdoc />
    public void Read(
        Func<string, int, int, bool> progress,
        Action<ReportOutcome<LayoutInventory>> done) =>
        RunReport(
            "Viewport Align read",
            _ => LayoutReader.Read(Document, progress),
            i => $"{i.Sheets.Count} sheets, {i.Items.Count} viewports and schedules read",
            done);

    /// <inheritdoc />
    public void Preview(LayoutJob job, Action<ReportOutcome<LayoutPlan>> done) =>
        RunReport(
            "Viewport Align preview",
            _ => job.PlanFor(LayoutReader.Read(Document, job.Progress)),
            p => p.Summary(),
            done);

    /// <inheritdoc />
    public void Apply(LayoutJob job, string confirmedFingerprint, Action<ReportOutcome<LayoutApplyResult>> done) =>
        RunReport(
            "Viewport Align apply",
            _ =>
            {
                // The plan is rebuilt from a fresh read instead of reusing the preview's plan, so
                // that the fingerprint comparison below reflects the model as it is now.
                var inventory = LayoutReader.Read(Document, job.Progress);
                var plan = job.PlanFor(inventory);
                var result = new LayoutApplyResult { Plan = plan };

                // The model may have changed since the preview; applying a plan the user did not see would move things
                // to unintended positions or create a position that does not exist.
                if (!string.Equals(plan.Fingerprint(), confirmedFingerprint, StringComparison.Ordinal))
                {
                    // No element has been written yet; the result carries the new plan so the
                    // caller can show it in place of the stale one.
                    result.Replanned = true;
                    return result;
                }

                if (!plan.CanApply)
                {
                    result.Outcome.Messages.Add("Nothing to apply.");
                    return result;
                }

                // Take every object the plan writes before the transaction starts.
                var rows = plan.Rows.Where(r => r.Status == LayoutRowStatus.Move).ToList();
                // The ids to obtain are each Move row's element, plus, for rows that assign a
                // Saved Position, the view of the matching inventory item, because the assignment
                // writes to that view. Rows with no matching inventory item add no view id.
                var editing = rows.Select(r => RevitTools.Revit.Hosting.Ids.Make(r.ItemId))
                    .Concat(rows.Where(r => r.AssignSavedPosition)
                        .Select(r => inventory.Items.FirstOrDefault(i => i.Id == r.ItemId))
                        .Where(i => i is not null).Select(i => RevitTools.Revit.Hosting.Ids.Make(i!.ViewId)));
                // If any of these cannot be obtained, nothing is written: the plan is rebuilt from
                // another read and the reason comes from EditGuard.LostMessage.
                var checkout = EditGuard.Obtain(Document, editing);
                if (checkout.Missing > 0)
                {
                    result.Plan = job.PlanFor(LayoutReader.Read(Document, job.Progress));
                    result.Replanned = true;
                    result.ReplanReason = EditGuard.LostMessage(checkout);
                    return result;
                }

                result.Outcome.ItemsBefore = inventory.Items.Count;
                var messages = new List<string>();
                var created = string.Empty;
                // The value returned by BulkEdit.Run decides below whether the result is verified
                // and whether the created Saved Position is reported.
                var committed = BulkEdit.Run(Document, "Setwise: Viewport Align", step =>
                {
                    var t = step("Viewport Align");
                    t.Start();

                    // The count is taken before it is incremented, so the first row reports 0 of
                    // rows.Count and the last reports rows.Count - 1.
                    var done = 0;
                    foreach (var row in rows)
                    {
                        if (!job.Progress("Moving viewports", done++, rows.Count))
                        {
                            // Throwing here means Commit below is never reached for this
                            // transaction.
                            throw new OperationCanceledException();
                        }

                        // A missing element aborts the whole batch rather than skipping the row,
                        // so the moves are never partly applied.
                        var element = Document.GetElement(RevitTools.Revit.Hosting.Ids.Make(row.ItemId))
                            ?? throw new InvalidOperationException("A viewport of the plan no longer exists.");

                        // A viewport that already sits on its target position is not written.
                        if (row.Distance <= Tolerance)
                        {
                            continue;
                        }

                        if (row.Unpin)
                        {
                            element.Pinned = false;
                        }

                        MoveTo(element, row.After);

                        // Restored inside this transaction, so Esc or a failure rolls back the pin as well as the move.
                        if (row.Unpin)
                        {
                            element.Pinned = true;
                        }
                    }

                    // An empty name means the plan asks for no Saved Position. Schedules among the
                    // rows drop out of the targets because the Viewport cast yields null for them.
                    if (plan.NativeSavedPosition.Length > 0)
                    {
                        var reference = Document.GetElement(RevitTools.Revit.Hosting.Ids.Make(plan.ReferenceId)) as Viewport
                            ?? throw new InvalidOperationException("The reference viewport no longer exists.");
                        var targets = rows.Where(r => r.AssignSavedPosition)
                            .Select(r => Document.GetElement(RevitTools.Revit.Hosting.Ids.Make(r.ItemId)) as Viewport)
                            .Where(v => v is not null)
                            .Select(v => Document.GetElement(v!.ViewId) as View)
                            .Where(v => v is not null).Select(v => v!).ToList();
                        created = SavedPositions.CreateAndAssign(
                            Document, plan.NativeSavedPosition, reference, plan.Method, plan.Anchor, targets);
                    }

                    // Any status other than Committed is turned into an exception, so this step is
                    // never silently lost.
                    if (t.Commit() != TransactionStatus.Committed)
                    {
                        throw new InvalidOperationException(BulkEdit.NotCommitted("moves"));
                    }
                }, messages, true);

                result.Outcome.Applied = committed;
                result.Outcome.Messages.AddRange(messages);

                // The re-read runs even when nothing was committed, so ItemsAfter is always
                // filled.
                var after = LayoutReader.Read(Document, progress: null);
                result.Outcome.ItemsAfter = after.Items.Count;
                if (committed)
                {
                    result.Outcome.SavedPositionCreated = created;
                    LayoutVerify.Check(plan, after, result.Outcome);
                    // For example, with 10 Move rows of which 8 read back at the planned position,
                    // the message begins "2 of the moved items".
                    if (result.Outcome.Verified != rows.Count)
                    {
                        result.Outcome.Messages.Add(
                            $"{rows.Count - result.Outcome.Verified} of the moved items did not read back at the " +
                            $"planned position{(created.Length > 0 ? " (Revit placed them by the Saved Position)" : string.Empty)}; " +
                            "check them in the result report.");
                    }

                    // A null LargestModelError compares as false here, so the ! dereference only
                    // runs when a value exists.
                    if (result.Outcome.LargestModelError > Tolerance)
                    {
                        result.Outcome.Messages.Add(
                            $"A moved plan is {LayoutUnits.Inches(result.Outcome.LargestModelError!.Value)} in off the reference " +
                            "for the same model point.");
                    }

                    // Apply only moves elements, so any change in the count was made by something
                    // else.
                    if (result.Outcome.ItemsAfter != result.Outcome.ItemsBefore)
                    {
                        result.Outcome.Messages.Add(
                            $"The number of viewports and schedules on sheets changed from " +
                            $"{result.Outcome.ItemsBefore} to {result.Outcome.ItemsAfter} (Setwise deleted none).");
                    }
                }

                return result;
            },
            r => $"{(r.Replanned ? "re-planned" : r.Outcome.Applied ? "applied" : "not applied")}, {r.Plan?.Summary() ?? string.Empty}",
            done);

    /// <summary>
    /// Positions are sheet coordinates in feet. A viewport keeps the Z of its box centre and a
    /// schedule keeps the Z of its point. Any other element type throws, which aborts the
    /// surrounding transaction.
    /// </summary>
    private static void MoveTo(Element e, Vec2 to)
    {
        if (e is Viewport v)
        {
            // Keeps the viewport's own scale; only the centre moves.
            var centre = v.GetBoxCenter();
            v.SetBoxCenter(new XYZ(to.X, to.Y, centre.Z));
        }
        else if (e is ScheduleSheetInstance s)
        {
            s.Point = new XYZ(to.X, to.Y, s.Point.Z);
        }
        else
        {
            throw new InvalidOperationException($"Element {e.Id} is not a viewport or a schedule on a sheet.");
        }
    }

    /// <inheritdoc />
    public void SelectedItem(Action<long?, string> done)
    {
        // found is set inside the lambda and read by the completion callback, so the id reaches
        // done together with the message.
        long? found = null;
        Act(
            "Use selected",
            app =>
            {
                var ui = app.ActiveUIDocument;
                // Comparing with != true covers three cases: no active document, a null UI
                // document, and a different model being active.
                if (ui?.Document?.Equals(Document) != true)
                {
                    return $"Switch to the model \"{Document.Title}\" first.";
                }

                // The first viewport or schedule in the selection wins; any further ones are
                // ignored.
                foreach (var id in ui.Selection.GetElementIds())
                {
                    var element = Document.GetElement(id);
                    if (element is Viewport or ScheduleSheetInstance)
                    {
                        found = RevitTools.Revit.Hosting.Ids.Value(id);
                        return null;
                    }
                }

                return "Select a viewport on a sheet first (open the sheet and click the viewport).";
            },
            message => done(found, message));
    }

    /// <inheritdoc />
    public void PickZone(Action<ReportOutcome<ZonePick>> done)
    {
        ZonePick? pick = null;
        var cancelled = false;
        Act(
            "Draw keep-out zone",
            app =>
            {
                var ui = app.ActiveUIDocument;
                if (ui?.Document?.Equals(Document) != true)
                {
                    return $"Switch to the model \"{Document.Title}\" first.";
                }

                // The sheet must be the active view, because the box is picked in that view's
                // coordinates.
                if (ui.ActiveView is not ViewSheet sheet)
                {
                    return "Open a sheet with the title block first, then click Draw again.";
                }

                // Every sheet of a type shares the type's keep-out zones, so the zone belongs to the type of this
                // sheet's title block.
                var titleBlock = new FilteredElementCollector(Document, sheet.Id)
                    .OfCategory(BuiltInCategory.OST_TitleBlocks).OfClass(typeof(FamilyInstance))
                    .Cast<FamilyInstance>().OrderBy(f => RevitTools.Revit.Hosting.Ids.Value(f.Id)).FirstOrDefault();
                // When a sheet holds several title blocks, the one with the lowest element id is
                // used, so the choice is repeatable.
                if (titleBlock is null)
                {
                    return $"Sheet {sheet.SheetNumber} has no title block; keep-out zones are kept per title block type.";
                }

                // The zone is kept relative to the title block's own placement.
                var origin = titleBlock.Location is LocationPoint point
                    ? new Vec2(point.Point.X, point.Point.Y)
                    : Vec2.Zero;

                PickedBox drawn;
                try
                {
                    // Esc raises Revit's OperationCanceledException. This is reported as a
                    // cancellation with no error message, not as a failure.
                    drawn = ui.Selection.PickBox(PickBoxStyle.Directional,
                        "Setwise: click two corners of the keep-out zone (Esc cancels)");
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    cancelled = true;
                    return null;
                }

                // For example, with the title block at (1, 1) and corners drawn at (1.5, 1.2) and
                // (2, 2), the stored box is (0.5, 0.2, 1, 1).
                var box = new Box2(drawn.Min.X - origin.X, drawn.Min.Y - origin.Y,
                    drawn.Max.X - origin.X, drawn.Max.Y - origin.Y);
                // A box with either side at or below a thousandth of an inch is rejected. This
                // catches two clicks on nearly the same point.
                if (box.Width <= Tolerance || box.Height <= Tolerance)
                {
                    return "The zone has no width or height; draw it again.";
                }

                pick = new ZonePick
                {
                    TitleBlockType = ElementFacts.FamilyType(Document, titleBlock),
                    SheetNumber = sheet.SheetNumber,
                    Box = box
                };
                return null;
            },
            message => done(new ReportOutcome<ZonePick> { Result = pick, Error = message, Cancelled = cancelled }));
    }

    /// <inheritdoc />
    public void Select(IReadOnlyList<long> ids, Action<string?> done) =>
        Act(
            "Select",
            app =>
            {
                var ui = app.ActiveUIDocument;
                if (ui?.Document?.Equals(Document) != true)
                {
                    return $"Switch to the model \"{Document.Title}\" first.";
                }

                // The ids are added to the current selection instead of replacing it; the set
                // drops duplicates.
                var selection = new HashSet<ElementId>(ui.Selection.GetElementIds());
                var missing = 0;
                foreach (var id in ids)
                {
                    var element = RevitTools.Revit.Hosting.Ids.Make(id);
                    if (Document.GetElement(element) is null)
                    {
                        missing++;
                        continue;
                    }

                    selection.Add(element);
                }

                // The selection is still applied when some ids are missing; only the existing ones
                // are added.
                ui.Selection.SetElementIds(selection.ToList());
                return missing == 0
                    ? null
                    : $"{missing} of the items no longer exist; click Read sheets to refresh.";
            },
            done);

    /// <inheritdoc />
    public void ZoomTo(long id, Action<string?> done) =>
        Act("Zoom to", app => ElementFacts.ZoomTo(app, Document, RevitTools.Revit.Hosting.Ids.Make(id), null), done);

    /// <inheritdoc />
    public void ReloadLatest(Action<string?> done) =>
        Act(
            "Reload Latest",
            app =>
            {
                if (!Document.IsWorkshared)
                {
                    return "This model is not workshared.";
                }

                // If ReloadLatest throws, EditGuard.Forget and the log line below are not reached.
                Document.ReloadLatest(new ReloadLatestOptions());
                EditGuard.Forget(Document);
                Log.Info($"Reload Latest on {Document.Title} (clicked by the user in the Viewport Align window)");
                return null;
            },
            done);
}
