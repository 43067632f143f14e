/*
 * Does the Revit-side work of the Sheets window. Each public method hands a label, a work
 * function, a summary formatter and the caller's callback to RunReport or Act. Applying a sheet
 * plan and the drawing index follow the same path: read the model, plan, show a preview, then
 * compare the fresh plan's fingerprint with the one the user confirmed and re-plan instead of
 * writing when they differ. Writes happen only after EditGuard.Obtain clears every target element,
 * inside one transaction run through BulkEdit.Run. The IndexRecord file, keyed by the model id,
 * lists the schedules this tool created and stores the last index run; a later run uses it to find
 * its own schedule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitTools.Core.Editing;
using RevitTools.Core.Sheets;
using RevitTools.Revit.Hosting;
using RevitTools.Revit.Worksharing;
using RevitTools.Ui.Hosting;

namespace RevitTools.Revit.Sheets
{
    /// <summary>
    /// The Sheets window's engine: reading the sheets, previewing and
    /// applying a plan as one batch, the drawing index schedule and its
    /// record, Reload Latest and opening a sheet.
    /// </summary>
    internal sealed class SheetsHost : ReportHostBase, ISheetsHost
    {
        /// <summary>
        /// Builds Setup once from the document; only Item1 of the pair ElementFacts.ModelId returns
        /// is kept, and that id later decides where the index record lives.
        /// </summary>
        public SheetsHost(UIApplication app, Document doc, System.Action<ReportHostBase> forget)
            : base(app, doc, forget)
        {
            var identity = ElementFacts.ModelId(doc);
            Setup = new SheetsSetup
            {
                ModelName = doc.Title,
                ModelId = identity.Item1,
                Workshared = doc.IsWorkshared,
            };
        }

        /// <summary>
        /// Fixed for the life of the host, so RecordPath and every record load use the ModelId read
        /// at construction.
        /// </summary>
        public SheetsSetup Setup { get; }

        /// <summary>
        /// Worked out again on each access from Setup.ModelId; nothing is cached.
        /// </summary>
        private string RecordPath => IndexRecord.DefaultPath(Setup.ModelId);

        /// <summary>
        /// Reads the record from disk on every call, so a save made by RecordIndexRun or
        /// DrawingIndex shows up on the next load.
        /// </summary>
        public IndexRecord LoadIndexRecord() => IndexRecord.Load(RecordPath, Setup.ModelId);

        public void LoadSheets(System.Action<ReportOutcome<SheetModel>> done)
        {
            // Reads every sheet without a progress callback; with 42 sheets the summary line reads
            // "42 sheets read".
            RunReport("Sheets", app => SheetsReader.ReadSheets(Document),
                model => model.Sheets.Count + " sheets read", done);
        }

        public void PreviewSheets(SheetsRequest request,
            System.Action<ReportOutcome<SheetPlan>> done)
        {
            // A preview plans from a fresh read each time and writes nothing; the summary is the
            // plan's own Summary text.
            RunReport("Sheets preview",
                app => request.Planner(SheetsReader.ReadSheets(Document, request.Progress)),
                plan => plan.Summary(), done);
        }

        public void ApplySheets(SheetsRequest request, string confirmedFingerprint,
            System.Action<ReportOutcome<ApplyResult<SheetPlan>>> done)
        {
            // Reads and plans again rather than reusing the preview's plan, so the fingerprint
            // check below compares against the model as it is now.
            RunReport("Sheets apply", app =>
            {
                var model = SheetsReader.ReadSheets(Document, request.Progress);
                var plan = request.Planner(model);
                var result = new ApplyResult<SheetPlan> { Plan = plan };

                // If the model changed since the preview, the new plan's fingerprint differs. The
                // result then carries the new plan with Replanned set, nothing is written, and the
                // user must confirm again.
                if (!string.Equals(plan.Fingerprint(), confirmedFingerprint,
                        System.StringComparison.Ordinal)) {
                    result.Replanned = true;
                    return result;
                }
                // A plan with nothing to apply returns with a message; Applied is never set on
                // this path.
                if (!plan.CanApply) {
                    result.Outcome.Messages.Add("Nothing to apply.");
                    return result;
                }
                // No pre-pass on numbers: a renumbering to the number another
                // rename frees up is legitimate, and a real clash is refused
                // by Revit with its own message.
                foreach (SheetPlanRow row in plan.Rows.Where(r => r.Changes)) {
                    // Only rows that create a sheet (no SheetId) or change its number or name are
                    // checked; rows that change parameters only skip this check.
                    if (!row.SheetId.HasValue || row.OldNumber != row.NewNumber
                        || row.OldName != row.NewName) {
                        if (!NamingUtils.IsValidName(row.NewNumber) || !NamingUtils.IsValidName(row.NewName)) {
                            result.Outcome.Messages.Add("Nothing was changed: Revit refuses the number or name "
                                + (row.Line > 0 ? "of line " + row.Line + " " : "")
                                + "(" + row.NewNumber + " " + row.NewName + ").");
                            return result;
                        }
                    }
                }

                // The ids to check out are the changed existing sheets plus every renumber step's
                // sheet; a row without a SheetId has no element yet and adds nothing.
                var wanted = plan.Rows.Where(r => r.Changes
                        && r.SheetId.HasValue).Select(r => r.SheetId.Value)
                    .Concat(plan.Steps.Select(s => s.SheetId)).Select(Ids.Make);
                var checkout = EditGuard.Obtain(Document, wanted);
                // If any element could not be obtained, a fresh plan is read and returned with
                // Replanned set and EditGuard's reason, before any write.
                if (checkout.Missing > 0) {
                    result.Plan = request.Planner(
                        SheetsReader.ReadSheets(Document, request.Progress));
                    result.Replanned = true;
                    result.ReplanReason = EditGuard.LostMessage(checkout);
                    return result;
                }

                // One title names both the transaction and, after "Setwise: ", the BulkEdit run;
                // any kind other than Set, Create or Rename is labelled "Sheet Index".
                string title = plan.Kind == SheetPlanKind.Set ? "Sheets"
                    : plan.Kind == SheetPlanKind.Create ? "Sheets create"
                    : plan.Kind == SheetPlanKind.Rename ? "Sheets rename and renumber"
                    : "Sheet Index";
                var warnings = new List<string>();
                // The callback gets a transaction from step, runs all writes in it and throws when
                // Commit does not return Committed. Applied is set only when BulkEdit.Run returns
                // true.
                if (BulkEdit.Run(Document, "Setwise: " + title, step =>
                {
                    var t = step(title);
                    t.Start();
                    ApplySheetPlan(plan, result.Outcome, request.Progress);
                    if (t.Commit() != TransactionStatus.Committed)
                        throw new System.InvalidOperationException(BulkEdit.NotCommitted("changes"));
                }, warnings, allowForcedFailure: true)) {
                    result.Outcome.Applied = true;
                }
                // Warnings collected by BulkEdit.Run are passed on whether or not the run applied.
                result.Outcome.Messages.AddRange(warnings);

                // The drawing index is a record too; only a run that
                // actually changed something writes it, like the numbering.
                if (result.Outcome.Applied
                    && (plan.Kind == SheetPlanKind.Index
                        || (plan.Kind == SheetPlanKind.Set
                            && plan.Rows.Any(r => r.Parameters.Any(p => p.IsNumbering))))
                    && request.IndexOptions != null)
                    RecordIndexRun(request.IndexOptions);
                // Added only after a non-Index apply in which some row had a non-empty old number
                // and changed it; a row with an empty old number cannot be referenced yet, so it
                // does not count.
                if (result.Outcome.Applied && plan.Kind != SheetPlanKind.Index
                    && plan.Rows.Any(r => r.Changes && r.OldNumber.Length > 0
                        && r.OldNumber != r.NewNumber))
                    result.Outcome.Messages.Add(
                        "Sheet numbers in callouts, sections and elevations update by themselves; "
                        + "sheet numbers typed in text notes do not.");
                return result;
            },
                r => (r.Replanned ? "re-planned" : r.Outcome.Applied ? "applied" : "not applied")
                     + ", " + (r.Plan?.Summary() ?? ""), done);
        }

        /// <summary>
        /// The plan's writes inside the caller's transaction: a Set goes to
        /// ApplySetPlan; a Renumber takes its numbering steps, then its
        /// renames; the other kinds create, convert or rename sheet by sheet
        /// and then write each sheet's parameters.
        /// </summary>
        private void ApplySheetPlan(SheetPlan plan, ApplyOutcome outcome,
            Func<string, int, int, bool> progress)
        {
            // Runs inside the transaction opened in ApplySheets; any exception thrown here,
            // including a cancel, leaves that transaction uncommitted.
            var doc = Document;
            // Only rows marked Changes are written; the others in the plan are left untouched.
            var rows = plan.Rows.Where(r => r.Changes).ToList();
            // A row without a title block id gives InvalidElementId, which is what
            // ViewSheet.Create and ConvertToRealSheet then receive.
            ElementId TitleBlock(SheetPlanRow r) =>
                r.TitleBlockId is { } id ? Ids.Make(id) : ElementId.InvalidElementId;
            // Used only for rows that already have a SheetId; a sheet deleted since planning
            // throws with its old number, which aborts the batch.
            ViewSheet Existing(SheetPlanRow r) =>
                doc.GetElement(Ids.Make(r.SheetId.Value)) as ViewSheet
                ?? throw new System.InvalidOperationException(
                    "Sheet " + r.OldNumber + " no longer exists.");

            int step = 0;
            // Steps and rows together form one progress range; only the Rename branch counts
            // against this total.
            int total = plan.Steps.Count + rows.Count;
            ViewSheet ExistingById(long id) =>
                doc.GetElement(Ids.Make(id)) as ViewSheet
                ?? throw new System.InvalidOperationException("A sheet no longer exists.");
            // A Set gets its own writer, which receives these local helpers so both writers
            // resolve sheets and title blocks the same way.
            if (plan.Kind == SheetPlanKind.Set) {
                ApplySetPlan(plan, rows, outcome, progress, Existing, TitleBlock);
                return;
            }
            if (plan.Kind == SheetPlanKind.Rename) {
                // Numbers are set in the order the planner gave the steps, so a number one step
                // frees is already free when a later step takes it. A false from progress cancels
                // the run by throwing.
                foreach (RenumberStep st in plan.Steps) {
                    if (!progress("Renumbering sheets", step++, total)) throw new System.OperationCanceledException();
                    ExistingById(st.SheetId).SheetNumber = st.To;
                }
                // Names are written afterwards, and only for rows whose name changes; number-only
                // rows are fully handled by the steps.
                foreach (SheetPlanRow r in rows.Where(r => r.OldName != r.NewName))
                    Existing(r).Name = r.NewName;
                return;
            }
            foreach (SheetPlanRow r in rows) {
                // Create and Index plans count progress against the rows alone; the label switches
                // to "Writing Sheet X of Y" for Index.
                if (!progress(plan.Kind == SheetPlanKind.Index
                        ? "Writing Sheet X of Y" : "Creating and renaming sheets", step++, rows.Count)) {
                    throw new System.OperationCanceledException();
                }
                ViewSheet vs;
                if (r.Action == SheetAction.NewSheet) {
                    vs = ViewSheet.Create(doc, TitleBlock(r));
                    vs.SheetNumber = r.NewNumber;
                    vs.Name = r.NewName;
                    // CreatedIds maps the plan line to the new sheet's id value, so the caller can
                    // tie each created sheet back to its line.
                    outcome.CreatedIds[r.Line] = Ids.Value(vs.Id);
                } else if (r.Action == SheetAction.NewPlaceholder) {
                    // A placeholder is created without a title block; number and name are set
                    // right after.
                    vs = ViewSheet.CreatePlaceholder(doc);
                    vs.SheetNumber = r.NewNumber;
                    vs.Name = r.NewName;
                    outcome.CreatedIds[r.Line] = Ids.Value(vs.Id);
                } else {
                    vs = Existing(r);
                    // Converting gives the sheet the row's title block, and the name is assigned
                    // only when it differs from the one the sheet already has.
                    if (r.Action == SheetAction.ConvertPlaceholder) {
                        vs.ConvertToRealSheet(TitleBlock(r));
                        if (vs.Name != r.NewName) vs.Name = r.NewName;
                    } else if (r.Action == SheetAction.Rename) {
                        vs.Name = r.NewName;
                    }
                }
                // Each parameter is looked up by name on the sheet, new or existing. A missing one
                // throws with the sheet's new number, which aborts the whole batch rather than
                // skipping that value.
                foreach (ParameterChange pc in r.Parameters) {
                    Autodesk.Revit.DB.Parameter p = SheetsReader.FindByName(vs, pc.Parameter)
                        ?? throw new System.InvalidOperationException(
                            "Sheet " + r.NewNumber + " has no parameter " + pc.Parameter + ".");
                    SheetsReader.Write(p, pc.Value, pc.Parameter + " on sheet " + r.NewNumber);
                }
            }
        }

        /// <summary>
        /// The Set's writes: the numbering steps first, then each planned
        /// sheet in order - a new one created with its number and name, an
        /// existing one converted or renamed - followed by its parameters.
        /// </summary>
        private void ApplySetPlan(SheetPlan plan, System.Collections.Generic.List<SheetPlanRow> rows,
            ApplyOutcome outcome, Func<string, int, int, bool> progress,
            Func<SheetPlanRow, ViewSheet> existing, Func<SheetPlanRow, ElementId> titleBlock)
        {
            var doc = Document;
            // One counter covers both loops, so the progress bar spans steps and rows: with 3
            // steps and 5 rows the total is 8, and the rows report 3 to 7.
            int step = 0;
            int total = plan.Steps.Count + rows.Count;
            // Every renumber step runs before any sheet is created or renamed, so new sheets take
            // their numbers only after the existing ones have moved.
            foreach (RenumberStep s in plan.Steps) {
                if (!progress("Renumbering sheets", step++, total)) throw new System.OperationCanceledException();
                (doc.GetElement(Ids.Make(s.SheetId)) as ViewSheet
                    ?? throw new System.InvalidOperationException("A sheet no longer exists.")).SheetNumber = s.To;
            }
            foreach (SheetPlanRow r in rows) {
                if (!progress("Creating and changing sheets", step++, total))
                    throw new System.OperationCanceledException();
                ViewSheet vs;
                switch (r.Action) {
                    // Both kinds of new sheet record their id under the plan line, as in the other
                    // writer.
                    case SheetAction.NewSheet:
                        vs = ViewSheet.Create(doc, titleBlock(r));
                        vs.SheetNumber = r.NewNumber;
                        vs.Name = r.NewName;
                        outcome.CreatedIds[r.Line] = Ids.Value(vs.Id);
                        break;
                    case SheetAction.NewPlaceholder:
                        vs = ViewSheet.CreatePlaceholder(doc);
                        vs.SheetNumber = r.NewNumber;
                        vs.Name = r.NewName;
                        outcome.CreatedIds[r.Line] = Ids.Value(vs.Id);
                        break;
                    case SheetAction.ConvertPlaceholder: {
                        vs = existing(r);
                        vs.ConvertToRealSheet(titleBlock(r));
                        if (vs.Name != r.NewName) vs.Name = r.NewName;
                        break;
                    }
                    // Covers renames and any other action on an existing sheet. The name is
                    // written only when the plan changes it and the sheet does not already carry
                    // it, so parameter-only rows never touch the name.
                    default: {
                        vs = existing(r);
                        if (r.OldName != r.NewName && vs.Name != r.NewName) vs.Name = r.NewName;
                        break;
                    }
                }
                // Parameters are written after the sheet has its final number and name, so a
                // missing parameter is reported under the new number.
                foreach (ParameterChange pc in r.Parameters) {
                    Autodesk.Revit.DB.Parameter p = SheetsReader.FindByName(vs, pc.Parameter)
                        ?? throw new System.InvalidOperationException(
                            "Sheet " + r.NewNumber + " has no parameter " + pc.Parameter + ".");
                    SheetsReader.Write(p, pc.Value, pc.Parameter + " on sheet " + r.NewNumber);
                }
            }
        }

        /// <summary>
        /// Called only after a committed apply. The record gets the time, the options, and a
        /// fingerprint of the sheet set as it stands after the commit.
        /// </summary>
        private void RecordIndexRun(SheetIndexOptions options)
        {
            try {
                var record = LoadIndexRecord();
                record.IndexUpdated = System.DateTime.Now;
                record.Options = options;
                // Reading the sheets again after the commit makes the fingerprint describe the
                // result, not the plan.
                record.Fingerprint = SheetIndexPlanner.SetFingerprint(
                    SheetsReader.ReadSheets(Document), options);
                record.Save(RecordPath);
            }
            catch (System.Exception e) when (e is System.IO.IOException
                or System.UnauthorizedAccessException) {
                // A file or permission error is only logged; the committed changes stay in the
                // model, and any other exception is left to propagate.
                RevitTools.Core.Diagnostics.Log.Warn("Sheet index record not saved: " + e.Message);
            }
        }

        private static bool IsSheetList(ViewSchedule v)
        {
            // A schedule counts as a sheet list when its category is Sheets; if reading the
            // definition raises a Revit API exception, it counts as not one.
            try {
                return v.Definition.CategoryId
                       == new ElementId(BuiltInCategory.OST_Sheets);
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException) {
                return false;
            }
        }

        /// <summary>
        /// Serves both preview and apply: a null confirmedFingerprint previews only, while a
        /// non-null one applies when it still matches.
        /// </summary>
        public void DrawingIndex(DrawingIndexSpec spec, string confirmedFingerprint,
            System.Action<ReportOutcome<DrawingIndexState>> done)
        {
            RunReport("Drawing index", app =>
            {
                var doc = Document;
                var state = new DrawingIndexState();
                // The offered fields start with the localized labels for sheet number and sheet
                // name, followed by each sheet parameter name not already listed, compared
                // exactly.
                state.AvailableFields.Add(LabelUtils.GetLabelFor(BuiltInParameter.SHEET_NUMBER));
                state.AvailableFields.Add(LabelUtils.GetLabelFor(BuiltInParameter.SHEET_NAME));
                state.AvailableFields.AddRange(
                    SheetsReader.ReadSheets(doc).SheetParameters.Select(p => p.Name)
                        .Where(n => !state.AvailableFields.Contains(n)));

                var record = LoadIndexRecord();
                // Uses the first schedule in the record that still resolves to an element and is a
                // sheet list; deleted entries and other view types are skipped.
                var existing = record.CreatedSchedules.Select(u => doc.GetElement(u) as ViewSchedule)
                    .FirstOrDefault(v => v != null && IsSheetList(v));
                if (existing != null) state.ExistingName = existing.Name;

                // Problems are checked in turn (the spec itself, then a name clash, then edit
                // permission), and the first one found wins.
                string problem = spec.Problem(state.AvailableFields);
                // Any view at all can clash. The match is case-insensitive on the trimmed name, so
                // a spec name of "Drawing Index " clashes with "drawing index", unless that view
                // is the tool's own schedule.
                var clash = new FilteredElementCollector(doc).OfClass(typeof(View))
                    .Cast<View>().FirstOrDefault(v =>
                        string.Equals(v.Name, spec.Name.Trim(), System.StringComparison.OrdinalIgnoreCase)
                        && (existing == null || v.Id != existing.Id));
                if (problem == null && clash != null)
                    problem = "A view named \"" + clash.Name + "\" already exists; the tool never edits "
                        + "a schedule it did not create. Pick another name.";
                if (problem == null && existing != null) {
                    // Permission is checked only for an existing schedule; creating a new one
                    // needs no checkout.
                    var permit = EditGuard.Check(doc, existing.Id);
                    if (permit.Decision != EditDecision.Edit)
                        problem = permit.Reason + ".";
                }
                // A state with a problem returns before any preview or fingerprint is built.
                if (problem != null) {
                    state.Problem = problem;
                    return state;
                }

                DrawingIndexUpdate update;
                bool unchanged = false;
                if (existing == null) {
                    // With no schedule yet, the update is planned against empty fields and sort
                    // levels, and the preview describes creating one.
                    update = spec.Update(new List<string>(), new List<SortLevel>());
                    state.Preview.Add("Create the sheet list schedule \"" + spec.Name.Trim()
                                      + "\" (a native Revit schedule that updates itself)");
                    state.Preview.Add("Fields: " + string.Join(", ", spec.Fields));
                    state.Preview.Add(spec.SortField.Length == 0 ? "No sort"
                        : "Sort by " + spec.SortField + (spec.Descending ? " (descending)" : " (ascending)"));
                } else {
                    var def = existing.Definition;
                    // The current fields are read in display order, together with the sort levels,
                    // so the update can report only what actually differs.
                    var current = def.GetFieldOrder()
                        .Select(id => def.GetField(id).GetName()).ToList();
                    update = spec.Update(current, ReadSortLevels(def));
                    if (!string.Equals(existing.Name, spec.Name.Trim(), System.StringComparison.Ordinal))
                        state.Preview.Add("Rename the schedule to \"" + spec.Name.Trim() + "\"");
                    state.Preview.AddRange(update.Changes);
                    // An empty preview at this point, with no rename line and no changes, means
                    // the schedule already matches. Kept lines are listed only when something does
                    // change.
                    if (state.Preview.Count == 0) {
                        unchanged = true;
                        state.Preview.Add("The drawing index \"" + existing.Name + "\" already matches: nothing to change");
                    } else {
                        state.Preview.AddRange(update.Kept);
                    }
                }
                // The fingerprint covers the schedule's UniqueId (empty when none exists) and the
                // preview text, so any change that alters the preview or swaps the schedule fails
                // the confirm.
                state.Fingerprint = spec.Fingerprint(existing?.UniqueId ?? "", state.Preview);

                // A null confirmation ends the preview here, with the fingerprint for the UI to
                // send back.
                if (confirmedFingerprint == null) return state;
                if (!string.Equals(state.Fingerprint, confirmedFingerprint, System.StringComparison.Ordinal)) {
                    state.Replanned = true;
                    return state;
                }
                // A confirmed run with nothing to change writes nothing, and Applied stays false.
                if (unchanged) return state;
                if (existing != null) {
                    // Only an existing schedule is checked out; its reason is read again so the
                    // message reflects the current owner.
                    var cleared = EditGuard.Obtain(doc, new[] { existing.Id });
                    if (cleared.Missing > 0) {
                        state.Problem = EditGuard.Check(doc, existing.Id).Reason
                                        + ". Nothing was changed.";
                        return state;
                    }
                }

                ViewSchedule schedule = null;
                var warnings = new List<string>();
                if (BulkEdit.Run(doc, "Setwise: Drawing index", step =>
                {
                    var t = step("Drawing index");
                    t.Start();
                    // Assigned inside the callback so the code after the run can see which
                    // schedule was created.
                    schedule = existing ?? ViewSchedule.CreateSheetList(doc);
                    Configure(schedule, spec, update, state.Messages);
                    if (t.Commit() != TransactionStatus.Committed)
                        throw new InvalidOperationException(BulkEdit.NotCommitted("schedule"));
                }, warnings, allowForcedFailure: true)) {
                    state.Applied = true;
                }
                state.Messages.AddRange(warnings);
                // Only a newly created schedule is added to the record; an existing one is already
                // listed there. A failed save leaves the schedule in place and says so.
                if (state.Applied && existing == null && schedule != null) {
                    try {
                        record.CreatedSchedules.Add(schedule.UniqueId);
                        record.Save(RecordPath);
                    }
                    catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException) {
                        state.Messages.Add("The schedule was created, but the record "
                            + "that lets this tool update it later was not saved: " + e.Message);
                    }
                }
                return state;
            },
                s => (s.Replanned ? "changed since the preview"
                      : s.Applied ? "applied" : "previewed")
                     + (s.Problem.Length > 0 ? ": " + s.Problem : ""), done);
        }

        private static List<SortLevel> ReadSortLevels(ScheduleDefinition def)
        {
            // Each sort or group level becomes a SortLevel whose Source is its index. A level
            // counts as grouped if it shows a header, a footer or a blank line. With two levels,
            // Source is 0 and 1.
            var list = new List<SortLevel>();
            for (int i = 0; i < def.GetSortGroupFieldCount(); i++) {
                ScheduleSortGroupField f = def.GetSortGroupField(i);
                list.Add(new SortLevel
                {
                    Field = def.GetField(f.FieldId).GetName(),
                    Descending = f.SortOrder == ScheduleSortOrder.Descending,
                    Grouped = f.ShowHeader || f.ShowFooter || f.ShowBlankLine,
                    Source = i,
                });
            }
            return list;
        }

        /// <summary>
        /// Renames the schedule, sets its fields in the spec's order and,
        /// when the sort changed, rebuilds its sort levels.
        /// </summary>
        private static void Configure(ViewSchedule schedule, DrawingIndexSpec spec,
            DrawingIndexUpdate update, List<string> messages)
        {
            var def = schedule.Definition;
            // The trimmed spec name is written only when it differs, compared with case.
            if (!string.Equals(schedule.Name, spec.Name.Trim(), System.StringComparison.Ordinal))
                schedule.Name = spec.Name.Trim();

            // The current levels, captured whole with their grouping,
            // before they are cleared.
            var untouched = new List<ScheduleSortGroupField>();
            for (int i = 0; i < def.GetSortGroupFieldCount(); i++) untouched.Add(def.GetSortGroupField(i));
            // Levels are cleared only when the sort changes; otherwise the schedule's own levels
            // stay as they are.
            if (update.SortChanged) def.ClearSortGroupFields();

            // The field order is copied to a list before removal, because removing fields changes
            // that order; any field whose name the spec does not list is removed.
            foreach (ScheduleFieldId id in def.GetFieldOrder().ToList())
                if (!spec.Fields.Contains(def.GetField(id).GetName())) def.RemoveField(id);

            var doc = schedule.Document;
            IList<SchedulableField> available = def.GetSchedulableFields();
            var order = new List<ScheduleFieldId>();
            // Maps each remaining field's name to its id with ordinal comparison; if two fields
            // share a name, the later one wins.
            var existing = new Dictionary<string, ScheduleFieldId>(System.StringComparer.Ordinal);
            foreach (ScheduleFieldId id in def.GetFieldOrder())
                existing[def.GetField(id).GetName()] = id;
            // The order follows spec.Fields: fields already present are reused, missing ones are
            // added from the schedulable fields by exact name, and unmatched names are skipped
            // with a message.
            foreach (string name in spec.Fields) {
                if (existing.TryGetValue(name, out ScheduleFieldId have)) {
                    order.Add(have);
                    continue;
                }
                SchedulableField candidate = available.FirstOrDefault(
                    f => string.Equals(f.GetName(doc), name, System.StringComparison.Ordinal));
                if (candidate == null) {
                    messages.Add("The field \"" + name + "\" is not offered for sheet lists; add it by hand.");
                    continue;
                }
                ScheduleField added = def.AddField(candidate);
                existing[name] = added.FieldId;
                order.Add(added.FieldId);
            }
            // An empty order is never applied; SetFieldOrder runs only when at least one field was
            // placed.
            if (order.Count > 0) def.SetFieldOrder(order);

            if (!update.SortChanged) return;
            // A level read from the schedule is added back whole, keeping its
            // grouping, with the planned direction; a new one is added plain.
            foreach (SortLevel level in update.Sort) {
                var order2 = level.Descending ? ScheduleSortOrder.Descending : ScheduleSortOrder.Ascending;
                // A Source inside the captured range reuses that original level object with the
                // planned direction. Other levels fall back to a plain level on the named field,
                // and a field that was never added drops its level.
                if (level.Source >= 0 && level.Source < untouched.Count) {
                    ScheduleSortGroupField keep = untouched[level.Source];
                    keep.SortOrder = order2;
                    def.AddSortGroupField(keep);
                } else if (existing.TryGetValue(level.Field, out ScheduleFieldId id)) {
                    def.AddSortGroupField(new ScheduleSortGroupField(id, order2));
                }
            }
        }

        public void ReloadLatest(System.Action<string> done)
        {
            Act("Reload Latest", app =>
            {
                // A returned string reports a refusal; null reports success, as in OpenSheet.
                if (!Document.IsWorkshared) return "This model is not workshared.";
                Document.ReloadLatest(new ReloadLatestOptions());
                // EditGuard's state for this document is dropped after the reload, so later checks
                // start from the reloaded model.
                EditGuard.Forget(Document);
                RevitTools.Core.Diagnostics.Log.Info("Reload Latest on " + Document.Title
                    + " (clicked by the user in the Sheets window)");
                return null;
            }, done);
        }

        public void OpenSheet(long sheetId, System.Action<string> done)
        {
            Act("Open sheet", app =>
            {
                UIDocument uidoc = app.ActiveUIDocument;
                // The sheet is opened only when the active document is this host's model, so the
                // view change lands in the right window.
                if (uidoc == null || !uidoc.Document.Equals(Document))
                    return "Switch to the model \"" + Document.Title + "\" first.";
                // The id comes from an earlier read; a deleted sheet, or an element that is not a
                // sheet, returns a message asking for a fresh preview.
                if (!(Document.GetElement(Ids.Make(sheetId)) is ViewSheet sheet))
                    return "The sheet no longer exists. Click Preview to refresh.";
                // A placeholder has no view to show, so it is refused before RequestViewChange is
                // called.
                if (sheet.IsPlaceholder) return "A placeholder sheet cannot be opened.";
                uidoc.RequestViewChange(sheet);
                return null;
            }, done);
        }
    }
}
