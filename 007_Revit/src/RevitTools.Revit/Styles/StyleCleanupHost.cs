/*
 * Connects the Style Cleanup stage to one open Revit document. It reads the model's types and
 * instances, plans retyping against a standard, and applies that plan. It also copies standard
 * types in from another open document. Each public operation passes a work lambda to RunReport or
 * Act and answers through its done callback. Both apply paths first re-plan from the current model
 * and compare the plan's fingerprint with the one the user confirmed. Only then do they edit,
 * inside BulkEdit.Run with a single transaction, and afterwards read the model again to check what
 * landed. Other documents are found by a key built from title and path.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitTools.Core.Styles;
using RevitTools.Revit.Hosting;
using RevitTools.Revit.Worksharing;
using RevitTools.Ui.Hosting;

namespace RevitTools.Revit.Styles;

/// <summary>
/// The Style Cleanup stage, wired to a model. Analyze only reads. Apply
/// re-plans and refuses (re-planning and reporting) when the fresh plan is
/// not the one the user confirmed and when EditGuard cannot obtain every
/// element. One transaction, one Undo step; the old types stay in the
/// project, and nothing is purged.
/// </summary>
internal sealed class StyleCleanupHost : ReportHostBase, IStyleCleanupHost
{
    /// <summary>
    /// The forget callback goes to the base unchanged. Setup is filled once here from the
    /// document's title, worksharing flag and units, and nothing in this class refreshes it later.
    /// </summary>
    public StyleCleanupHost(UIApplication app, Document doc, System.Action<ReportHostBase> forget)
        : base(app, doc, forget)
    {
        Setup = new StyleCleanupSetup
        {
            ModelName = doc.Title,
            Workshared = doc.IsWorkshared,
            Metric = ElementFacts.IsMetric(doc)
        };
    }

    public StyleCleanupSetup Setup { get; }

    /// <summary>
    /// progress takes a stage label, a done count and a total. In the apply loop below, a false
    /// return cancels the edit.
    /// </summary>
    public void Read(System.Func<string, int, int, bool> progress,
                     System.Action<ReportOutcome<StyleInventory>> done)
    {
        // Analyze passes ownership: true, the same as Plan, so the inventory shown matches what
        // planning sees. The source-document and after-apply reads pass false.
        RunReport<StyleInventory>("Style Cleanup analyze",
            app => StyleReader.Read(Document, ownership: true, progress),
            i => i.Types.Count + " types, " + i.Instances.Count + " instances read",
            done);
    }

    // ---- Preview / Apply -------------------------------------------------

    private StylePlan Plan(StyleRequest request)
    {
        // The model is read fresh on every call rather than reusing an earlier inventory, so
        // Preview and Apply plan from the state the edit will meet.
        var inv = StyleReader.Read(Document, ownership: true, request.Progress);
        request.Progress("Planning", 1, 1);
        // RevitCheck is handed to the planner as a callback, so each instance/target pair is
        // checked against Revit itself.
        return StylePlanner.Plan(inv, request.Standard, request.Choices, RevitCheck);
    }

    /// <summary>
    /// Asks Revit whether the element accepts the target type: null when it
    /// does, otherwise the reason, kept with that one instance.
    /// </summary>
    private string RevitCheck(StyleInstance instance, long targetTypeId)
    {
        // The stored long id is turned back into an ElementId. A null element means the instance
        // was deleted after it was read.
        var element = Document.GetElement(Ids.Make(instance.Id));
        if (element == null) return "The element no longer exists.";
        try
        {
            // A Revit API exception is turned into a reason string, so one awkward element gets
            // its own message instead of aborting the whole plan. For example, What = "Dimension"
            // gives "...for this dimension.".
            return element.IsValidType(Ids.Make(targetTypeId))
                ? null
                : "Revit does not accept this type for this " + instance.What.ToLowerInvariant() + ".";
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException ex)
        {
            return "Revit refuses: " + ex.Message;
        }
    }

    public void Preview(StyleRequest request, System.Action<ReportOutcome<StylePlan>> done)
    {
        // Preview runs exactly the planning that Apply repeats, and only reports its Summary;
        // nothing in the model is touched.
        RunReport<StylePlan>("Style Cleanup preview",
            app => Plan(request),
            p => p.Summary(), done);
    }

    public void Apply(StyleRequest request, string confirmedFingerprint,
                      System.Action<ReportOutcome<StyleApplyResult<StylePlan>>> done)
    {
        RunReport<StyleApplyResult<StylePlan>>("Style Cleanup apply", app =>
        {
            // The plan is rebuilt from the current model, and its fingerprint is compared
            // ordinally with the confirmed one below.
            var plan = Plan(request);
            var result = new StyleApplyResult<StylePlan> { Plan = plan };

            // The model may have moved since the user confirmed, and then
            // applying that older plan changes elements the user never approved.
            if (string.Equals(plan.Fingerprint(), confirmedFingerprint,
                              System.StringComparison.Ordinal) == false)
            {
                // The fresh plan is already in result, so the caller can show it for a new
                // confirmation; this returns before any edit.
                result.Replanned = true;
                return result;
            }
            // The fingerprint matched, but the plan itself says there is nothing it can apply.
            if (!plan.CanApply)
            {
                result.Outcome.Messages.Add("Nothing to apply.");
                return result;
            }

            // Only instances that will really change are requested, meaning Change status with a
            // target type, so unchanged elements are never asked for.
            var check = EditGuard.Obtain(Document, plan.Changes
                .Where(c => c.Status == StyleChangeStatus.Change && c.ToTypeId != null)
                .Select(c => Ids.Make(c.InstanceId)));
            if (check.Missing > 0)
            {
                // When any element could not be obtained, the plan is rebuilt once more so the
                // returned plan reflects the model after the attempt. The reason text comes from
                // EditGuard.
                result.Plan = Plan(request);
                result.Replanned = true;
                result.ReplanReason = EditGuard.LostMessage(check);
                return result;
            }

            // This read happens before the edit and supplies TypesBefore. For example, 5 changes
            // with 3 going to type 100 and 2 to type 200 make two batches, two ChangeTypeId calls,
            // and total = 5.
            var types = StyleReader.Types(Document);
            // Group by destination: one ChangeTypeId call per target type.
            var batches = plan.Changes
                .Where(c => c.Status == StyleChangeStatus.Change && c.ToTypeId != null)
                .GroupBy(c => c.ToTypeId.Value)
                .Select(g => (Target: Ids.Make(g.Key),
                              Ids: g.Select(c => Ids.Make(c.InstanceId)).ToList()))
                .ToList();
            var total = batches.Sum(b => b.Ids.Count);
            var messages = new System.Collections.Generic.List<string>();
            // The step callback creates the transaction by name, and messages collects whatever
            // BulkEdit.Run reports. committed is its boolean result.
            var committed = BulkEdit.Run(Document, "Setwise: Style Cleanup",
                step =>
                {
                    var tx = step("Style Cleanup");
                    tx.Start();
                    var done = 0;
                    foreach (var (target, ids) in batches)
                    {
                        // Progress is checked before each batch, so a cancel takes effect between
                        // batches and leaves the step before Commit.
                        if (request.Progress("Changing types", done, total) == false)
                            throw new System.OperationCanceledException();
                        // Each target is re-checked just before use, since it may have been
                        // deleted after planning; one missing target stops all remaining batches.
                        if (!(Document.GetElement(target) is ElementType))
                            throw new System.InvalidOperationException(
                                "A target type no longer exists.");
                        Element.ChangeTypeId(Document, ids, target);
                        done += ids.Count;
                    }
                    // Any commit status other than Committed becomes an exception carrying
                    // BulkEdit's wording.
                    if (tx.Commit() != TransactionStatus.Committed)
                        throw new System.InvalidOperationException(
                            BulkEdit.NotCommitted("changes"));
                }, messages, true);

            // These fields are filled whether or not the edit committed, and TypesAfter is read
            // even after a failure.
            result.Outcome.Applied = committed;
            result.Outcome.Messages.AddRange(messages);
            result.Outcome.TypesBefore = types.Count;
            var inv = StyleReader.Read(Document, ownership: false, null);
            result.Outcome.TypesAfter = inv.Types.Count;
            if (committed)
            {
                // Maps each instance id to the type id it now has, for comparing with the plan.
                var now = inv.Instances.ToDictionary(i => i.Id, i => i.TypeId);
                // An instance counts as verified only if it is still in the new inventory and its
                // type equals the planned target.
                result.Outcome.Verified = plan.Changes.Count(c =>
                    c.Status == StyleChangeStatus.Change && now.TryGetValue(c.InstanceId, out var t) &&
                    t == c.ToTypeId);
                var counts = inv.CountByType();
                // A source type is listed as unused only when counts holds it with zero instances
                // and it has no other uses. A type absent from counts is not listed.
                foreach (var m in plan.Mappings.Where(m => m.Changes > 0))
                {
                    var old = inv.Type(m.FromTypeId);
                    if (old != null && counts.TryGetValue(old.Id, out var still) && still == 0 &&
                        old.OtherUses.Count == 0)
                        result.Outcome.NowUnused.Add(old.Name);
                }
                // For example, ChangeCount 10 and Verified 8 add "2 of the changed elements did
                // not read back...".
                if (result.Outcome.Verified != plan.ChangeCount)
                    result.Outcome.Messages.Add(
                        (plan.ChangeCount - result.Outcome.Verified) +
                        " of the changed elements did not read back with the new type; check them in the result report.");
                // This step deletes no types, so any change in the type count is reported together
                // with both numbers.
                if (result.Outcome.TypesAfter != result.Outcome.TypesBefore)
                    result.Outcome.Messages.Add(
                        "The number of text and dimension types changed from " +
                        result.Outcome.TypesBefore + " to " + result.Outcome.TypesAfter +
                        " (Setwise deleted none).");
            }
            return result;
        },
        r => (r.Replanned ? "re-planned" : (r.Outcome.Applied ? "applied" : "not applied")) +
             ", " + (r.Plan?.Summary() ?? ""), done);
    }

    // ---- Copy standard types in ------------------------------------------

    private static string Key(Document d) => d.Title + "|" + d.PathName;

    /// <summary>The open document with that key right now (the window's list
    /// may be a moment old), or null when it was closed.</summary>
    private Document Other(UIApplication app, string key)
    {
        // Uses the same filter as OpenDocuments (not this document, not a family, not linked), so
        // a listed key resolves while that document stays open. The first match wins.
        foreach (Document d in app.Application.Documents)
            if (!d.Equals(Document) && !d.IsFamilyDocument && !d.IsLinked && Key(d) == key) return d;
        return null;
    }

    public void OpenDocuments(System.Action<ReportOutcome<System.Collections.Generic.List<OpenDocumentChoice>>> done)
    {
        RunReport("Style Cleanup open documents", app =>
        {
            // The list is rebuilt on every call from the documents open at that moment.
            var list = new System.Collections.Generic.List<OpenDocumentChoice>();
            foreach (Document d in app.Application.Documents)
                if (!d.Equals(Document) && !d.IsFamilyDocument && !d.IsLinked)
                    list.Add(new OpenDocumentChoice { Key = Key(d), Title = d.Title });
            return list;
        }, l => l.Count + " other documents open", done);
    }

    public void ReadOther(string key, System.Action<ReportOutcome<StyleInventory>> done)
    {
        RunReport("Style Cleanup read template", app =>
        {
            // A closed document becomes an exception whose text RunReport passes on to the user.
            var other = Other(app, key) ?? throw new System.InvalidOperationException(
                "That document is no longer open. Open it again, then pick it.");
            return StyleReader.Read(other, ownership: false, null);
        }, i => i.Types.Count + " types read from " + i.ModelName, done);
    }

    /// <summary>Analyze and plan on the destination, exactly as Apply would.</summary>
    private CopyInPlan PlanCopy(UIApplication app, CopyInRequest request, out Document source)
    {
        source = Other(app, request.SourceKey)
            ?? throw new System.InvalidOperationException(
                "The source document is no longer open. Open it again, then pick it.");
        // Both documents are read with ownership: false, destination first, and share the
        // request's progress callback.
        var target = StyleReader.Read(Document, ownership: false, request.Progress);
        var model = StyleReader.Read(source, ownership: false, request.Progress);
        return CopyInPlanner.Plan(request.Standard, target, model, source.Title, request.Only);
    }

    public void PreviewCopyIn(CopyInRequest request,
                              System.Action<ReportOutcome<CopyInPlan>> done)
    {
        // The source document is not needed for a preview, so the out value is discarded.
        RunReport("Style Cleanup copy-in preview", app => PlanCopy(app, request, out _),
            p => p.CopyCount + " to copy", done);
    }

    public void ApplyCopyIn(CopyInRequest request, string confirmedFingerprint,
                            System.Action<ReportOutcome<StyleApplyResult<CopyInPlan>>> done)
    {
        RunReport<StyleApplyResult<CopyInPlan>>("Style Cleanup copy-in apply", app =>
        {
            // The same re-plan and ordinal fingerprint check as Apply, done before any edit.
            var model = PlanCopy(app, request, out var source);
            var result = new StyleApplyResult<CopyInPlan> { Plan = model };
            if (string.Equals(model.Fingerprint(), confirmedFingerprint,
                              System.StringComparison.Ordinal) == false)
            {
                result.Replanned = true;
                return result;
            }
            // Only rows marked Copy that have a source type id are sent to Revit.
            var rows = model.Rows.Where(r => r.Action == CopyInAction.Copy &&
                                             r.SourceTypeId != null).ToList();
            if (rows.Count == 0)
            {
                result.Outcome.Messages.Add("Nothing to copy.");
                return result;
            }
            // Revit may bring dependents along while it copies a chosen type,
            // so the result lists what was chosen plus what Revit brought
            // along, each named as it is.
            var typesBefore = new System.Collections.Generic.HashSet<ElementId>(
                new FilteredElementCollector(Document).WhereElementIsElementType().ToElementIds());
            // TypesBefore counts only what StyleReader treats as a type, which is a different set
            // from the snapshot above.
            result.Outcome.TypesBefore = StyleReader.Types(Document).Count;
            var messages = new System.Collections.Generic.List<string>();
            var committed = BulkEdit.Run(Document, "Setwise: Copy standard types in",
                step =>
                {
                    var tx = step("Copy standard types in");
                    tx.Start();
                    var options = new CopyPasteOptions();
                    // On a name clash the destination type is kept, so a chosen type may not be
                    // created at all; the check after commit reports that case.
                    options.SetDuplicateTypeNamesHandler(new KeepDestinationTypes());
                    // All chosen ids go in one call with the identity transform.
                    ElementTransformUtils.CopyElements(source,
                        rows.Select(r => Ids.Make(r.SourceTypeId.Value)).ToList(),
                        Document, Transform.Identity, options);
                    if (tx.Commit() != TransactionStatus.Committed)
                        throw new System.InvalidOperationException(
                            BulkEdit.NotCommitted("copy"));
                }, messages, true);
            result.Outcome.Applied = committed;
            result.Outcome.Messages.AddRange(messages);
            if (committed)
            {
                // Any type id missing from the snapshot is new and is labelled by its kind.
                foreach (var id in new FilteredElementCollector(Document)
                             .WhereElementIsElementType().ToElementIds())
                {
                    if (typesBefore.Contains(id)) continue;
                    var type = Document.GetElement(id);
                    result.Outcome.Created.Add((type is TextNoteType ? "Text type: "
                        : type is DimensionType ? "Dimension type: "
                        : "Also brought along: ") + type?.Name);
                }
                var after = StyleReader.Read(Document, false, null);
                result.Outcome.TypesAfter = after.Types.Count;
                // A row counts as created when some type has the same KindText and the same name,
                // ignoring case.
                foreach (var row in rows)
                    if (!after.Types.Any(t => t.KindText == row.KindText &&
                            string.Equals(t.Name, row.Name,
                                          System.StringComparison.OrdinalIgnoreCase)))
                        result.Outcome.Messages.Add("\"" + row.Name + "\" was not created (Revit used an existing type instead).");
            }
            return result;
        },
        r => (r.Replanned ? "re-planned" : (r.Outcome.Applied ? "copied" : "not copied")) +
             ", " + r.Outcome.Created.Count + " types created",
        done);
    }

    // ---- Into the model --------------------------------------------------

    public void Select(System.Collections.Generic.IReadOnlyList<long> elementIds,
                       System.Action<string> done)
    {
        // The current selection is extended, not replaced. Ids that no longer resolve are counted
        // instead of added.
        Act("Select", app =>
        {
            var uiDoc = app.ActiveUIDocument;
            // Selection works only in the active UI document, so another active model gets a
            // message instead.
            if (uiDoc == null || !uiDoc.Document.Equals(Document))
                return "Switch to the model \"" + Document.Title + "\" first.";
            var ids = new System.Collections.Generic.HashSet<ElementId>(uiDoc.Selection.GetElementIds());
            var gone = 0;
            foreach (var raw in elementIds)
            {
                var id = Ids.Make(raw);
                if (Document.GetElement(id) == null) { gone++; continue; }
                ids.Add(id);
            }
            // For example, 2 elements already selected plus 3 requested ids, one of them deleted,
            // leave 4 selected and report "1 of the elements no longer exist".
            uiDoc.Selection.SetElementIds(ids.ToList());
            return gone == 0 ? null
                : gone + " of the elements no longer exist; click Analyze to refresh.";
        }, done);
    }

    public void ZoomTo(long elementId, System.Action<string> done)
    {
        Act("Zoom to", app => ElementFacts.ZoomTo(app, Document, Ids.Make(elementId), null), done);
    }

    /// <summary>
    /// Explicit: runs only when the user clicks it, never as a side effect
    /// of Analyze or Apply.
    /// </summary>
    public void ReloadLatest(System.Action<string> done)
    {
        Act("Reload Latest", app =>
        {
            // Reload is refused on a non-workshared model before any call is made.
            if (!Document.IsWorkshared) return "This model is not workshared.";
            Document.ReloadLatest(new Autodesk.Revit.DB.ReloadLatestOptions());
            // EditGuard.Forget is reached only after ReloadLatest returns without throwing.
            EditGuard.Forget(Document);
            Core.Diagnostics.Log.Info("Reload Latest on " + Document.Title +
                                      " (clicked by the user in the Style Cleanup window)");
            return null;
        }, done);
    }

    /// <summary>Copying in never replaces a destination type.</summary>
    private sealed class KeepDestinationTypes : IDuplicateTypeNamesHandler
    {
        /// <summary>
        /// A duplicate name always resolves to the type already in the destination.
        /// </summary>
        public DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args)
            => DuplicateTypeAction.UseDestinationTypes;
    }
}
