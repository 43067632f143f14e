using Autodesk.Revit.DB;
using RevitTools.Core.Diagnostics;
using RevitTools.Revit.Developer;
using RevitTools.Revit.Hosting;
using RevitTools.Ui.Hosting;

namespace RevitTools.Revit.Worksharing;

/// <summary>Runs a batch as several small transactions inside one transaction group, so a
/// failure anywhere rolls back everything. Each step's warnings are collected and deleted,
/// so the group does not roll back for them; errors roll it back.</summary>
internal static class BulkEdit
{
    /// <summary>Runs the steps in one transaction group on the document. Warnings are added to
    /// the list; on any failure the whole group is rolled back and the reason added too.</summary>
    public static bool Run(Document doc, string name,
        Action<Func<string, Transaction>> steps, List<string> warnings, bool allowForcedFailure = true)
    {
        if (ModelState.IsReadOnly(doc))
            throw new InvalidOperationException("The model is read-only.");
        using (ModelEditScope.Enter())
        using (var group = new TransactionGroup(doc, name))
        {
        group.Start();
        // Each step's transaction, kept so it can be rolled back and disposed when the group ends.
        var open = new List<Transaction>();
        var errors = new List<string>();
        Transaction NextStep(string stepName)
        {
            var t = new Transaction(doc, stepName);
            FailureHandlingOptions options = t.GetFailureHandlingOptions();
            // All steps share the same two lists, so messages accumulate across the whole batch.
            options.SetFailuresPreprocessor(new FailureCollector(warnings, errors));
            options.SetClearAfterRollback(true);
            t.SetFailureHandlingOptions(options);
            open.Add(t);
            return t;
        }
        try
        {
            steps(NextStep);
            // Developer test: the forced error must make its own transaction roll back.
            if (allowForcedFailure && ForcedFailure.Enabled)
            {
                Transaction forced = NextStep("Developer test: forced error");
                forced.Start();
                ForcedFailure.Post(doc);
                // The preprocessor answers the posted error with ProceedWithRollBack, so any other
                // status means failures were not handled as intended; throwing rolls back the
                // whole group.
                if (forced.Commit() != TransactionStatus.RolledBack)
                    throw new InvalidOperationException(NotCommitted("forced test error"));
            }
            // Assimilate merges all the step transactions into one undo entry.
            group.Assimilate();
            return true;
        }
        catch (Exception error)
        {
            Log.Error(name + ": rolled back", error);
            // A step that threw may leave its transaction still Started; it is rolled back here,
            // before the group.
            foreach (Transaction t in open)
                if (t.IsValidObject && t.GetStatus() is TransactionStatus.Started)
                    t.RollBack();
            if (group.HasStarted())
                group.RollBack();
            // Revit's own error texts are shown when there are any; otherwise the exception
            // message is.
            warnings.Add(errors.Count > 0
                ? "Nothing was changed: Revit refused the change (" + string.Join("; ", errors) + "). The whole Apply was rolled back."
                : "Nothing was changed: " + error.Message);
            return false;
        }
        finally
        {
            foreach (Transaction t in open)
                t.Dispose();
        }
        }
    }

    /// <summary>The message for a transaction Revit did not commit as expected.</summary>
    public static string NotCommitted(string what) => "Revit did not accept the " + what + ".";

    internal sealed class FailureCollector(List<string> warnings, List<string> errors) : IFailuresPreprocessor
    {
        public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
        {
            bool fatal = false;
            foreach (FailureMessageAccessor message in accessor.GetFailureMessages())
            {
                FailureSeverity severity = message.GetSeverity();
                if (severity == FailureSeverity.Warning)
                {
                    warnings.Add("Warning: " + message.GetDescriptionText());
                    // Deleting the warning lets the step commit instead of stopping on it.
                    accessor.DeleteWarning(message);
                }
                else if (severity != FailureSeverity.None)
                {
                    fatal = true;
                    errors.Add(message.GetDescriptionText());
                }
            }
            if (!fatal)
                return FailureProcessingResult.Continue;
            // Clearing after rollback keeps the refused failures from being posted again.
            FailureHandlingOptions options = accessor.GetFailureHandlingOptions();
            options.SetClearAfterRollback(true);
            accessor.SetFailureHandlingOptions(options);
            return FailureProcessingResult.ProceedWithRollBack;
        }
    }
}
