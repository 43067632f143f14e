using System;
using System.Linq;

namespace ZalveRix.Core.NumberSheets
{
    // One Pick X or Pick Y run: which of X or Y is being picked, what the sample drawing
    // is, and how the run ended. The end is stored once and never changed afterwards.
    public sealed class SamplePickSession
    {
        public SamplePickSession(NumberSet set, string sampleFile, bool forY, string returnDocument)
        {
            Set = set ?? throw new ArgumentNullException(nameof(set));
            SampleFile = sampleFile ?? throw new ArgumentNullException(nameof(sampleFile));
            ForY = forY;
            // A missing return document is stored as empty.
            ReturnDocument = returnDocument ?? string.Empty;
        }

        public NumberSet Set { get; }
        public string SampleFile { get; }
        public bool ForY { get; }
        public string ReturnDocument { get; }

        // Whether the pick opened the sample itself, and the layout it was on before.
        public bool OpenedByTool { get; set; }
        public string PreviousLayout { get; set; }
        public SamplePickEnd End { get; private set; }
        public string Message { get; private set; }

        public string Which { get { return ForY ? "Y" : "X"; } }
        public bool Ran { get { return End != SamplePickEnd.None; } }

        public bool IsSample(string documentName) { return SamePaths.Same(documentName, SampleFile); }

        // The current layout is kept unless the tool opened the sample and it is one of the set's files.
        public bool KeepsCurrentLayout
        {
            // True when the user opened the sample, or when the sample is not one of the set's
            // files.
            get { return !OpenedByTool || !Set.Files.Any(f => SamePaths.Same(f, SampleFile)); }
        }

        // A drawing already open is never closed; one the tool opened is closed.
        public bool ShouldCloseSample { get { return OpenedByTool; } }

        public void Finish(SamplePickEnd end, string message)
        {
            // The first real end wins; None is ignored, so an end can never be cleared.
            if (End != SamplePickEnd.None || end == SamplePickEnd.None) return;
            End = end;
            Message = message;
        }

        public void Apply(PickOutcome outcome)
        {
            if (outcome == null) throw new ArgumentNullException(nameof(outcome));
            // Once the run has ended, further outcomes are ignored, so a second click cannot
            // overwrite X or Y.
            if (Ran) return;
            if (outcome.Pick == null)
            {
                Finish(SamplePickEnd.Refused, outcome.Refusal ?? "That is not a text object. Click the text that holds the number.");
                return;
            }
            if (ForY)
            {
                Set.Y = outcome.Pick;
                // The look is replaced only when one was read; otherwise the earlier look stays.
                if (outcome.Look != null) Set.YLook = outcome.Look;
            }
            else
            {
                Set.X = outcome.Pick;
                if (outcome.Look != null) Set.Look = outcome.Look;
                // One text that holds both numbers, like "3 OF 5", answers both questions.
                if (outcome.Pair) Set.Combined = true;
            }
            Finish(SamplePickEnd.Picked, Which + " picked on layout \"" + outcome.Pick.Layout + "\"" +
                (outcome.Pair ? ". It reads like 3 OF 5, so one text holds both numbers." : "."));
        }
    }
}
