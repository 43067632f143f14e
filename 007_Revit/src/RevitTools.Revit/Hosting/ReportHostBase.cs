using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using RevitTools.Core.Diagnostics;
using RevitTools.Ui.Hosting;

namespace RevitTools.Revit.Hosting
{
    /// <summary>
    /// The part every tool host has in common: owning a document, reading from it only inside Revit's execution, and
    /// telling the tool's own window when the model changes or goes away.
    ///
    /// Revit keeps subscriptions to application-level events for as long as the application lives, so the host has to
    /// forget itself once its model goes away. Working out which close the host owns lives here rather than in each
    /// host.
    /// </summary>
    internal abstract class ReportHostBase : IModelWatch
    {
        private readonly Autodesk.Revit.ApplicationServices.Application _app;
        private readonly System.Action<ReportHostBase> _forget;
        private bool _detached;
        private int? _closingId;   // the id of this host's document during DocumentClosing, awaited by DocumentClosed

        protected ReportHostBase(UIApplication app, Document doc, System.Action<ReportHostBase> forget)
        {
            Document = doc;
            _app = app.Application;
            _forget = forget;

            // Reuses the shared runner so every host posts to one queue. If none exists yet, this
            // constructor has to run on Revit's thread, because Initialize creates the
            // ExternalEvent.
            Tasks = RevitTasks.Instance ?? RevitTasks.Initialize();

            // Revit holds these handlers, and the host with them, until Detach's posted
            // unsubscribe runs. Nothing else removes them.
            _app.DocumentChanged += OnDocumentChanged;
            _app.DocumentClosing += OnDocumentClosing;
            _app.DocumentClosed += OnDocumentClosed;
        }

        /// <summary>Raised when this host's model changes.</summary>
        public event System.EventHandler ModelChanged;

        /// <summary>Raised when this host's model has closed.</summary>
        public event System.EventHandler ModelClosed;

        public Document Document { get; }

        /// <summary>Reports run here: elements are only read inside Revit's execution.</summary>
        protected RevitTasks Tasks { get; }

        /// <summary>
        /// Runs one report pass: <paramref name="work"/> reads the model on Revit's thread, then the outcome is
        /// handed back where <paramref name="done"/> can show it. Errors and cancellation both come back as an
        /// outcome, so the tab always leaves its busy state instead of spinning on a failure.
        /// </summary>
        protected void RunReport<T>(string tool, System.Func<UIApplication, T> work, System.Func<T, string> logLine,
            System.Action<ReportOutcome<T>> done) where T : class
        {
            Tasks.Post(app =>
            {
                var outcome = new ReportOutcome<T>();
                // Taken before the context is read, so Seconds and the logged time cover
                // ElementFacts.Context as well as the work.
                System.DateTime started = System.DateTime.Now;
                try
                {
                    // Checked on Revit's own thread, when the pass actually runs.
                    if (!Document.IsValidObject)
                    {
                        outcome.Error = "The model this window was opened for is closed. Close the window and run the tool again.";
                    }
                    else
                    {
                        outcome.Context = ElementFacts.Context(app, Document);
                        outcome.Result = work(app);
                        // Seconds is set only on success. On an error or a cancel it keeps its
                        // default.
                        outcome.Seconds = (System.DateTime.Now - started).TotalSeconds;
                        Log.Info(tool + " on " + Document.Title + ": " + logLine(outcome.Result) + ", "
                            + ElementFacts.Seconds(started) + " s");
                    }
                }
                catch (System.OperationCanceledException)
                {
                    // A cancel is not logged and leaves Error unset, so done can tell a cancel
                    // apart from a failure.
                    outcome.Cancelled = true;
                }
                catch (System.Exception e)
                {
                    Log.Error(tool, e);
                    outcome.Error = tool + " stopped because of an unexpected problem: " + e.Message
                        + "\n\nDetails are in " + Log.CurrentFile;
                }

                // This sits outside the try, so done is called exactly once for every outcome. An
                // exception thrown by done itself goes to RevitTasks.Execute, which logs it and
                // moves on to the next task.
                done(outcome);
            });
        }

        /// <summary>
        /// Runs a small change of the document (writing marks, selecting one element) on Revit's thread and reports
        /// one sentence - the shape RunReport gives a report, for the actions that are not a report.
        /// </summary>
        protected void Act(string what, System.Func<UIApplication, string> work, System.Action<string> done)
        {
            Tasks.Post(app =>
            {
                string reply;
                // Any exception from the work, cancellation included, becomes the reply sentence.
                // Act has no separate cancelled state.
                try { reply = Document.IsValidObject ? work(app) : "The model this window was opened for is closed."; }
                catch (System.Exception e)
                {
                    Log.Error(what, e);
                    reply = what + " did not work: " + e.Message;
                }

                done(reply);
            });
        }

        private void OnDocumentChanged(object sender, DocumentChangedEventArgs e)
        {
            try
            {
                // The handlers stay subscribed until the posted unsubscribe runs. Events arriving
                // between Detach and that iteration are ignored here.
                if (_detached) { return; }

                Document changed = e.GetDocument();
                // Changes in other open models raise nothing.
                if (changed != null && changed.Equals(Document)) { ModelChanged?.Invoke(this, System.EventArgs.Empty); }
            }
            catch (System.Exception ex)
            {
                Log.Error("DocumentChanged", ex);
            }
        }

        private void OnDocumentClosing(object sender, DocumentClosingEventArgs e)
        {
            try
            {
                if (_detached) { return; }

                // The id is remembered so DocumentClosed, which no longer carries the document, can match it.
                Document closing = e.Document;
                // Only this host's own document sets the id. Closings of other models leave a
                // pending id alone.
                if (closing != null && closing.Equals(Document)) { _closingId = e.DocumentId; }
            }
            catch (System.Exception ex)
            {
                Log.Error("DocumentClosing", ex);
            }
        }

        private void OnDocumentClosed(object sender, DocumentClosedEventArgs e)
        {
            try
            {
                // DocumentClosed events for other documents, or ones with no matching
                // DocumentClosing, are dropped.
                if (_detached || _closingId == null || e.DocumentId != _closingId.Value) { return; }
                // The id is cleared before the status check, so a failed close leaves nothing
                // pending. A later attempt passes through DocumentClosing again.
                _closingId = null;

                if (e.Status != RevitAPIEventStatus.Succeeded) { return; }   // a close that did not succeed left the model open

                // The host does not detach itself here. ModelClosed is raised once per successful
                // close of its own model.
                ModelClosed?.Invoke(this, System.EventArgs.Empty);
            }
            catch (System.Exception ex)
            {
                Log.Error("DocumentClosed", ex);
            }
        }

        /// <summary>
        /// Stops listening. The unsubscribing is deferred to a Revit iteration, where none of the handlers above is
        /// executing, and the host is forgotten there.
        /// </summary>
        public void Detach()
        {
            // A second call posts nothing, so _forget runs at most once.
            if (_detached) { return; }
            // This is set before posting so the handlers return at once until the posted
            // unsubscribe runs.
            _detached = true;

            Tasks.Post(app =>
            {
                app.Application.DocumentChanged -= OnDocumentChanged;
                app.Application.DocumentClosing -= OnDocumentClosing;
                app.Application.DocumentClosed -= OnDocumentClosed;
                // Runs after the handlers are removed, on Revit's thread.
                _forget(this);
            });
        }
    }
}
