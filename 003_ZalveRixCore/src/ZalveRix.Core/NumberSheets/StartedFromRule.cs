using System;

namespace ZalveRix.Core.NumberSheets
{
    // Number Sheets may be started from any drawing, including the sample, and the
    // close sequence must not close the drawing it was started from.
    public enum CloseAction
    {
        CloseWithoutSaving,
        Close,
        AskSaveOrLeave,
        Refuse,
    }

    // The document a command was started from.
    public sealed class CommandStart<TDoc> where TDoc : class
    {
        public TDoc Document { get; private set; }

        public void Begin(TDoc active)
        {
            Document = active ?? throw new ArgumentNullException(nameof(active));
        }

        // Keeps the recorded document while it is still open; otherwise takes the current one.
        public void Resume(TDoc current, Func<TDoc, bool> stillOpen)
        {
            if (current == null) throw new ArgumentNullException(nameof(current));
            // A missing stillOpen check is treated as the recorded document having closed.
            if (Document == null || stillOpen == null || !stillOpen(Document))
                Document = current;
        }

        public bool IsStartedFrom(TDoc doc)
        {
            // By reference, not by name: two documents with the same file name are different here.
            return doc != null && Document != null && ReferenceEquals(doc, Document);
        }

        public bool NeedsSwitchBack(TDoc active)
        {
            return active != null && Document != null && !ReferenceEquals(active, Document);
        }
    }

    public sealed class CloseDecision
    {
        public CloseAction Action { get; set; }
        public bool SwitchBackFirst { get; set; }
    }

    public static class StartedFromRule
    {
        public static CloseDecision Decide(bool isStartDocument, bool isActive, bool openedByTool, bool openedReadOnly, bool hasUnsavedChanges)
        {
            // The start document is refused whatever the other flags say.
            if (isStartDocument)
                return new CloseDecision { Action = CloseAction.Refuse };

            CloseAction action;
            // A read-only drawing the tool opened closes without saving even when it has changes;
            // one the user opened goes on to the changes check.
            if (openedByTool && openedReadOnly)
                action = CloseAction.CloseWithoutSaving;
            else if (hasUnsavedChanges)
                action = CloseAction.AskSaveOrLeave;
            else
                action = CloseAction.Close;

            // When the drawing to close is the active one, the decision asks to switch away first.
            return new CloseDecision { Action = action, SwitchBackFirst = isActive };
        }

        public static string StartedFromText(string fileName)
        {
            return fileName + " (Number Sheets was started from it; start it from another drawing, such as the title block)";
        }
    }
}
