using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace ZalveRix.Core.Harness
{
    /// <summary>
    /// The results of one run of the built in check, and their two forms on disk: a machine
    /// readable file of the steps, their results and what each showed, and a review file a
    /// person can read.
    ///
    /// Every step carries its id, charter, title, expectation, result, what was seen, evidence
    /// and milliseconds, alongside the same summary counts and the same way of deciding a
    /// verdict.
    ///
    /// A result that is none of pass, fail or skip is kept separate from failures, because the
    /// run itself broke, and the message can say so instead of blaming the product for
    /// something that has nothing to do with it.
    /// </summary>
    ///
    /// <remarks>
    ///     The file is written without a byte order mark. <c>System.Text.Encoding.UTF8</c>
    ///     writes one, and a reader that loads the file as text has to know how to skip it.
    /// </remarks>
    public sealed class SelfTestReport
    {
        public const string Schema = "selfsame-unattended-results/1";

        private readonly List<ScenarioResult> _results = new List<ScenarioResult>();
        private readonly List<DialogRecord> _dialogs = new List<DialogRecord>();
        private readonly List<string> _notes = new List<string>();
        private readonly Func<DateTime> _clock;

        public SelfTestReport(
            IReadOnlyList<Scenario> catalog,
            string product,
            string productVersion,
            string host,
            string build,
            string runFolder,
            Func<DateTime> clock = null)
        {
            Catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
            Product = product;
            ProductVersion = productVersion;
            Host = host;
            Build = build;
            RunFolder = runFolder;
            // A supplied clock fixes both Started and finished, so a test can compare whole files.
            _clock = clock ?? (() => DateTime.UtcNow);
            Started = _clock();
        }

        /// <summary>
        ///     What was offered to run, in the order it should read. A step that did not run
        ///     still appears in the file, with the reason it did not.
        /// </summary>
        public IReadOnlyList<Scenario> Catalog { get; }

        public string Product { get; }
        public string ProductVersion { get; }
        public string Host { get; }
        public string Build { get; }

        /// <summary>
        ///     The folder this run writes to, and creates if it does not exist.
        /// </summary>
        public string RunFolder { get; }

        public DateTime Started { get; }

        public IReadOnlyList<ScenarioResult> Results => _results;
        public IReadOnlyList<DialogRecord> Dialogs => _dialogs;
        public IReadOnlyList<string> Notes => _notes;

        /// <summary>
        ///     Something true about how this run was made rather than what a step observed.
        ///     They are written down because a run that makes the build look broken and a run
        ///     that finds a real break look exactly alike afterwards otherwise.
        /// </summary>
        public void Note(string line)
        {
            _notes.Add(line);
        }

        public void Dialog(DialogRecord record)
        {
            _dialogs.Add(record);
        }

        public ScenarioStatus? StatusOf(string id)
        {
            // The last result for an id wins, so a step run twice reports its latest run. Null
            // means it never ran.
            return _results.LastOrDefault(r => r.Scenario.Id == id)?.Status;
        }

        /// <summary>
        ///     Whether a step ended in a pass. This is what a later step waits on, so it waits
        ///     on a pass and not on something that did not run, which is a different answer.
        /// </summary>
        public bool Passed(string id)
        {
            // A step that never ran and a step that was skipped both give false here.
            return StatusOf(id) == ScenarioStatus.Pass;
        }

        public ScenarioStatus Run(string id, Action<ScenarioContext> body)
        {
            // An id outside the catalog throws before the body runs, and nothing is recorded for
            // it.
            var scenario = Catalog.FirstOrDefault(s => s.Id == id)
                ?? throw new ArgumentException("Scenario " + id + " is not in this run's catalog.", nameof(id));
            var context = new ScenarioContext();
            var clock = Stopwatch.StartNew();
            ScenarioStatus status;
            string failure = null;

            try
            {
                // The catch clauses must stay specific before general. C# rejects a catch
                // (Exception) placed above them.
                body(context);
                status = ScenarioStatus.Pass;
            }
            catch (ExpectationFailedException miss)
            {
                status = ScenarioStatus.Fail;
                failure = "Failed: " + miss.Message;
            }
            catch (ScenarioSkippedException why)
            {
                status = ScenarioStatus.Skip;
                failure = "Skipped: " + why.Message;
            }
            catch (Exception thrown)
            {
                // Anything else is the harness failing rather than the product, and it is kept
                // apart from a failure because of what it implies for what to do next.
                status = ScenarioStatus.Error;
                failure = "Harness error: " + thrown.GetType().Name + ": " + thrown.Message;
            }

            var observed = new List<string>(context.Observed);
            if (failure != null)
            {
                // The failure line goes last. The review file's "Needs a look" list shows only the
                // last line.
                observed.Add(failure);
            }

            _results.Add(new ScenarioResult(scenario, status, string.Join("\n", observed), clock.ElapsedMilliseconds));
            return status;
        }

        /// <summary>
        ///     Says a step did not run, and why, without the caller having to open a context
        ///     just to say so.
        /// </summary>
        public void Skip(string id, string reason)
        {
            // This goes through Run, so an id outside the catalog throws here too.
            Run(id, c => c.Skip(reason));
        }

        /// <summary>
        ///     Everything in the catalog, in catalog order, whether it ran or not. A step that
        ///     left without writing a result is written here as a harness error rather than
        ///     being allowed to vanish, because vanishing is indistinguishable from passing.
        /// </summary>
        public IReadOnlyList<ScenarioResult> Complete()
        {
            var all = new List<ScenarioResult>();
            foreach (var scenario in Catalog)
            {
                // Run may have recorded an id more than once. Results keeps every entry, but here
                // each catalog entry yields exactly one row.
                var recorded = _results.LastOrDefault(r => r.Scenario.Id == scenario.Id);
                all.Add(recorded ?? new ScenarioResult(
                    scenario,
                    ScenarioStatus.Error,
                    "Harness error: the run ended before this scenario.",
                    0));
            }
            return all;
        }

        public IDictionary<ScenarioStatus, int> Summary()
        {
            var all = Complete();
            // Every status gets a key, even with a count of zero, so the indexing below never
            // misses a key.
            return Enum.GetValues(typeof(ScenarioStatus)).Cast<ScenarioStatus>()
                .ToDictionary(s => s, s => all.Count(r => r.Status == s));
        }

        public string Verdict()
        {
            var counts = Summary();
            // Skips never fail a run. A catalog that is empty or entirely skipped gives "pass".
            return counts[ScenarioStatus.Fail] == 0 && counts[ScenarioStatus.Error] == 0 ? "pass" : "fail";
        }

        /// <summary>Writes both files, and returns the machine readable one.</summary>
        public string Write(string commit = "")
        {
            // Read once and handed to both files, so the two agree on when the run finished.
            var finished = _clock();
            Directory.CreateDirectory(RunFolder);

            var json = Path.Combine(RunFolder, "results.json");
            File.WriteAllText(json, ToJson(finished, commit), new UTF8Encoding(false));
            File.WriteAllText(Path.Combine(RunFolder, "results.md"), ToMarkdown(finished), new UTF8Encoding(false));
            return json;
        }

        public string ToJson(DateTime finished, string commit = "")
        {
            var summary = Summary();
            var sb = new StringBuilder();
            sb.Append("{\n");
            Field(sb, 1, "schema", Schema);
            Field(sb, 1, "product", Product);
            Field(sb, 1, "version", ProductVersion);
            Field(sb, 1, "commit", commit);
            Field(sb, 1, "where", "local");
            Field(sb, 1, "host", Host);
            Field(sb, 1, "build", Build);
            Field(sb, 1, "started", Time(Started));
            Field(sb, 1, "finished", Time(finished));
            Field(sb, 1, "runFolder", RunFolder);
            Field(sb, 1, "verdict", Verdict());
            // "fail" counts harness errors too, and harnessErrors counts them again on their own,
            // so pass + fail + notRun is the number of steps. Example: 5 Pass, 1 Fail, 2 Error and
            // 1 Skip give pass 5, fail 3, notRun 1, harnessErrors 2.
            sb.Append("  \"summary\": { \"pass\": ").Append(summary[ScenarioStatus.Pass])
                .Append(", \"fail\": ").Append(summary[ScenarioStatus.Fail] + summary[ScenarioStatus.Error])
                .Append(", \"notRun\": ").Append(summary[ScenarioStatus.Skip])
                .Append(", \"harnessErrors\": ").Append(summary[ScenarioStatus.Error])
                .Append(" },\n");
            // Joined with separators only, so an empty list writes [] and no trailing comma
            // appears.
            sb.Append("  \"notes\": [").Append(string.Join(", ", _notes.Select(Quote))).Append("],\n");

            sb.Append("  \"steps\": [\n");
            var all = Complete();
            for (var i = 0; i < all.Count; i++)
            {
                var r = all[i];
                sb.Append("    { ")
                    .Append("\"id\": ").Append(Quote(r.Scenario.Id))
                    .Append(", \"charter\": ").Append(Quote(r.Scenario.Checklist))
                    .Append(", \"title\": ").Append(Quote(r.Scenario.Title))
                    .Append(", \"expect\": ").Append(Quote(r.Scenario.Expect))
                    .Append(", \"result\": ").Append(Quote(ResultWord(r.Status)))
                    .Append(", \"seen\": ").Append(Quote(r.Observed))
                    .Append(", \"evidence\": []")
                    .Append(", \"durationMs\": ").Append(r.DurationMs.ToString(CultureInfo.InvariantCulture))
                    .Append(" }")
                    .Append(i < all.Count - 1 ? ",\n" : "\n");
            }
            sb.Append("  ],\n");

            sb.Append("  \"dialogs\": [\n");
            for (var i = 0; i < _dialogs.Count; i++)
            {
                var d = _dialogs[i];
                sb.Append("    { \"time\": ").Append(Quote(Time(d.TimeUtc)))
                    .Append(", \"kind\": ").Append(Quote(d.Kind))
                    .Append(", \"id\": ").Append(Quote(d.Id))
                    .Append(", \"message\": ").Append(Quote(d.Message))
                    .Append(", \"choice\": ").Append(Quote(d.Choice))
                    .Append(" }")
                    .Append(i < _dialogs.Count - 1 ? ",\n" : "\n");
            }
            sb.Append("  ]\n}\n");
            return sb.ToString();
        }

        public string ToMarkdown(DateTime finished)
        {
            var summary = Summary();
            var all = Complete();
            var sb = new StringBuilder();
            sb.Append("# ").Append(Product).Append(" self-test: ").Append(Verdict().ToUpperInvariant()).Append("\n\n");
            sb.Append(summary[ScenarioStatus.Pass]).Append(" pass, ")
                .Append(summary[ScenarioStatus.Fail] + summary[ScenarioStatus.Error]).Append(" fail (")
                .Append(summary[ScenarioStatus.Error]).Append(" of them harness errors), ")
                .Append(summary[ScenarioStatus.Skip]).Append(" not run.\n\n");
            sb.Append("- Version ").Append(ProductVersion).Append(" in ").Append(Host)
                .Append(" (").Append(Build).Append(")\n");
            sb.Append("- Started ").Append(Time(Started)).Append(", finished ").Append(Time(finished)).Append('\n');
            sb.Append("- Run folder `").Append(RunFolder).Append("`\n\n");

            // Harness errors are listed alongside failures, each labelled so the two can be told
            // apart.
            var broken = all.Where(r => r.Status == ScenarioStatus.Fail || r.Status == ScenarioStatus.Error).ToList();
            if (broken.Count > 0)
            {
                sb.Append("## Needs a look\n\n");
                foreach (var r in broken)
                {
                    sb.Append("- **").Append(r.Scenario.Id).Append(' ').Append(Cell(r.Scenario.Title))
                        .Append("** (").Append(r.Status == ScenarioStatus.Error ? "harness error" : "fail")
                        .Append("): ").Append(Cell(LastLine(r.Observed))).Append('\n');
                }
                sb.Append('\n');
            }

            sb.Append("## Steps\n\n");
            sb.Append("| ID | Charter | Check | Result | What was seen |\n");
            sb.Append("| --- | --- | --- | --- | --- |\n");
            foreach (var r in all)
            {
                sb.Append("| ").Append(r.Scenario.Id)
                    .Append(" | ").Append(Cell(r.Scenario.Checklist))
                    .Append(" | ").Append(Cell(r.Scenario.Title))
                    .Append(" | ").Append(ResultWord(r.Status))
                    .Append(" | ").Append(Cell(r.Observed))
                    .Append(" |\n");
            }

            sb.Append("\n## Dialogs\n\n");
            if (_dialogs.Count == 0)
            {
                // With no dialogs the loop below writes nothing, so this line is the whole
                // section.
                sb.Append("None appeared.\n");
            }
            foreach (var d in _dialogs)
            {
                sb.Append("- ").Append(Time(d.TimeUtc)).Append(' ').Append(d.Kind)
                    .Append(" `").Append(Cell(d.Id)).Append("`: ").Append(Cell(d.Message))
                    .Append(". Answered: ").Append(Cell(d.Choice)).Append('\n');
            }

            if (_notes.Count > 0)
            {
                sb.Append("\n## Harness notes\n\n");
                foreach (var n in _notes)
                {
                    sb.Append("- ").Append(Cell(n)).Append('\n');
                }
            }
            return sb.ToString();
        }

        // The words the two files use for a result, so that a reader and a script both know
        // what a result can be.
        public static string ResultWord(ScenarioStatus status)
        {
            switch (status)
            {
                case ScenarioStatus.Pass: return "pass";
                case ScenarioStatus.Skip: return "not run";
                // Fail and Error both read "fail". The difference survives only in the
                // harnessErrors count and the "Needs a look" label.
                default: return "fail";
            }
        }

        private static string LastLine(string text)
        {
            // Observed text has no "\r", since Run joins lines with "\n" only. For a failed step
            // the last line is the failure message.
            var lines = text.Split('\n');
            return lines[lines.Length - 1];
        }

        private static string Cell(string text)
        {
            // The order matters. "\r" is dropped before "\n" becomes <br>, and "|" is escaped so a
            // cell cannot split a table row. Example: "a|b\r\nc" becomes "a\|b<br>c".
            return (text ?? string.Empty).Replace("\r", string.Empty).Replace("\n", "<br>").Replace("|", "\\|");
        }

        private static string Time(DateTime utc)
        {
            // A value whose Kind is Local or Unspecified is shifted as if it were local time. The
            // default clock's UtcNow passes through unchanged.
            return utc.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        private static void Field(StringBuilder sb, int depth, string name, string value)
        {
            // Every field ends in a comma. That holds only because "summary" and the rest always
            // follow these fields.
            sb.Append(new string(' ', depth * 2)).Append(Quote(name)).Append(": ").Append(Quote(value)).Append(",\n");
        }

        public static string Quote(string value)
        {
            var sb = new StringBuilder("\"");
            var text = value ?? string.Empty;
            for (var i = 0; i < text.Length; i++)
            {
                var c = text[i];
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20)
                        {
                            sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            sb.Append(c);
                        }
                        break;
                }
            }
            return sb.Append('"').ToString();
        }
    }
}
