using System;

namespace ZalveRix.Core.Harness
{
    /// <summary>
    /// One end to end scenario: says plainly what is done, and what a checker can see afterwards.
    /// </summary>
    public sealed class Scenario
    {
        /// <summary>
        /// Internal, so scenarios are made only inside this assembly, as the catalog does. Callers
        /// can read them but cannot add their own.
        /// </summary>
        internal Scenario(string id, string checklist, string title, string expect)
        {
            Id = id;
            Checklist = checklist;
            Title = title;
            Expect = expect;
        }

        /// <summary>The scenario's small id, e.g. "SA03".</summary>
        public string Id { get; }
        /// <summary>
        /// The checklist section the scenario belongs to, e.g. "Add-in" or "Number Sheets".
        /// </summary>
        public string Checklist { get; }
        public string Title { get; }

        /// <summary>What the scenario decides is done: one sentence of plain words.</summary>
        public string Expect { get; }
    }

    /// <summary>
    /// The outcome of one scenario run. It carries the scenario itself, so a report can show the
    /// id, title and expectation without looking them up again.
    /// </summary>
    public sealed class ScenarioResult
    {
        /// <summary>
        /// Observed is the scenario's evidence as a single string, and DurationMs is the time the
        /// run took.
        /// </summary>
        internal ScenarioResult(Scenario scenario, ScenarioStatus status, string observed, long durationMs)
        {
            this.Scenario = scenario;
            Status = status;
            Observed = observed;
            DurationMs = durationMs;
        }

        public Scenario Scenario { get; }
        public ScenarioStatus Status { get; }
        public string Observed { get; }
        public long DurationMs { get; }
    }

    /// <summary>
    /// One message box the add-in did not wait for, with the answer it was given.
    /// </summary>
    public sealed class DialogRecord
    {
        public DialogRecord(DateTime timeUtc, string kind, string id, string message, string choice)
        {
            TimeUtc = timeUtc;
            Kind = kind;
            Id = id;
            Message = message;
            Choice = choice;
        }

        public DateTime TimeUtc { get; }

        /// <summary>"msgbox" for a Windows message box, "taskdialog" for a TaskDialog.</summary>
        public string Kind { get; }

        /// <summary>
        /// The message id of a TaskDialog, e.g. "createPipes"; empty for a message box, whose only identity is its
        /// words.
        /// </summary>
        public string Id { get; }

        /// <summary>The words the box showed, header included.</summary>
        public string Message { get; }

        /// <summary>The answer a scenario was given for this box, e.g. "Yes".</summary>
        public string Choice { get; }
    }
}
