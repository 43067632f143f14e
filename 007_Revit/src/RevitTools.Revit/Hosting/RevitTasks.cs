using System;
using System.Collections.Generic;
using Autodesk.Revit.UI;
using RevitTools.Core.Diagnostics;

namespace RevitTools.Revit.Hosting
{
    /// <summary>
    /// Runs small actions on Revit's own thread, which is the only place that may touch the model. One shared
    /// ExternalEvent drains a queue of ours, so a request whose raise Revit refuses still runs at the next one
    /// that gets through instead of being lost.
    /// </summary>
    internal sealed class RevitTasks : IExternalEventHandler
    {
        private ExternalEvent _event;
        private readonly object _gate = new object();
        private readonly Queue<Action<UIApplication>> _queue = new Queue<Action<UIApplication>>();

        private RevitTasks() { }

        public static RevitTasks Instance { get; private set; }

        /// <summary>Creates the shared runner. Call on Revit's thread (inside an ExternalCommand.Execute) - the
        /// API's contract.</summary>
        public static RevitTasks Initialize()
        {
            // A second call returns the existing runner, so only one ExternalEvent ever exists.
            if (Instance != null) { return Instance; }

            var runner = new RevitTasks();
            runner._event = ExternalEvent.Create(runner);
            Instance = runner;
            return runner;
        }

        public int Pending
        {
            get { lock (_gate) { return _queue.Count; } }
        }

        /// <summary>Queues an action and asks Revit to run it; the queue keeps everything the reviewer asked for
        /// instead of dropping all but the last request.</summary>
        public void Post(Action<UIApplication> work)
        {
            if (work == null) { throw new ArgumentNullException(nameof(work)); }

            // The action is enqueued before Raise, so it is already in the queue whenever Execute
            // drains it.
            lock (_gate) { _queue.Enqueue(work); }

            ExternalEventRequest? result = _event?.Raise();
            // On Denied or TimedOut the action stays queued. No retry is made here.
            if (result == ExternalEventRequest.Denied || result == ExternalEventRequest.TimedOut)
            {
                Log.Warn("Revit did not accept the request (" + result + "); it runs at the next one.");
            }
        }

        public void Execute(UIApplication app)
        {
            while (true)
            {
                Action<UIApplication> work;
                lock (_gate)
                {
                    // Draining runs until the queue is empty, including actions posted by the work
                    // itself while it ran.
                    if (_queue.Count == 0) { break; }
                    work = _queue.Dequeue();
                }

                // The lock is released before the work runs, so Post from other threads is not
                // held up. A failing action is logged and the rest still run.
                try { work(app); }
                catch (Exception e) { Log.Error("Revit task", e); }
            }
        }

        public string GetName() => "Setwise";
    }
}
