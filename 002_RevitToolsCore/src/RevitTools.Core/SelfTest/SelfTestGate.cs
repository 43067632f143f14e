using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using RevitTools.Core.Json;
using RevitTools.Core.Synthetic;

namespace RevitTools.Core.SelfTest
{
	/// <summary>
	/// The rules that keep the self-test from ever touching user work: where it may read from, where it may
	/// write to, and which model it may edit or close. Pure, so they are tested without Revit.
	/// </summary>
	public static class SelfTestGate
	{
		/// <summary>The only folder the self-test writes to; the harness passes it in <see cref="OutputVariable"/>.</summary>
		public const string Root = @"C:\RT-Test\selftest";

		/// <summary>
		/// Names of the environment variables that pass run settings in. The text of OnlyVariable
		/// is parsed by Only.
		/// </summary>
		public const string OutputVariable = "SETWISE_SELFTEST_OUT";
		public const string ExitVariable = "SETWISE_SELFTEST_EXIT";
		public const string TemplateVariable = "SETWISE_SELFTEST_TEMPLATE";
		public const string OnlyVariable = "SETWISE_SELFTEST_ONLY";

		/// <summary>
		/// Why the self-test may not run from here, or null when it may. Two developer keys must be on,
		/// and the folder must be the harness's own.
		/// </summary>
		public static string Refusal(bool releaseBuild, DeveloperSettings settings, string outputFolder, int openDocuments)
		{
			// A release build is refused before the settings are looked at, so no setting can turn
			// the self-test on there.
			if (releaseBuild) return "The self-test is not part of release builds.";
			// Missing settings count as off. Both keys must be true.
			if (settings == null || !settings.SyntheticTestModels || !settings.SelfTest)
				return "The self-test is off. Set \"syntheticTestModels\": true and \"selfTest\": true in the developer section of settings.json by hand.";
			if (string.IsNullOrWhiteSpace(outputFolder))
				return "No output folder.";
			// The path must be under the root, not just share its prefix: C:\RT-Test\selftest-old
			// is refused.
			if (!IsUnder(outputFolder, Root))
				return "The output folder must be under " + Root + " (got " + outputFolder + ").";
			// Even one open document refuses the run. Close or discard is then never asked about
			// work the self-test did not make.
			if (openDocuments > 0)
				return "Close every model and family first. The self-test runs only in a Revit session with nothing else open, so it can never touch or discard other work.";
			return null;
		}

		/// <summary>
		/// `{Root}\yyyy-MM-dd\HHmmss`, for when the harness passed no output folder.
		/// </summary>
		public static string DefaultOutput(DateTime started)
			=> Root + '\\' + started.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + '\\'
				+ started.ToString("HHmmss", CultureInfo.InvariantCulture);

		/// <summary>True when the path is under <paramref name="root"/> (or the root itself).</summary>
		public static bool IsUnder(string path, string root)
		{
			if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(root)) return false;
			// Any "..", even inside a name like "a..b", is refused before GetFullPath could
			// resolve it to somewhere else.
			if (path.Contains("..")) return false;
			string p, r;
			try
			{
				// Trailing separators are trimmed so "C:\RT-Test\selftest\" compares equal to the
				// root. Comparison ignores case, as Windows paths do.
				p = Path.GetFullPath(path).TrimEnd('\\', '/');
				r = Path.GetFullPath(root).TrimEnd('\\', '/');
			}
			catch (Exception error) when (error is ArgumentException || error is NotSupportedException || error is PathTooLongException)
			{
				return false;
			}
			// A separator is appended to the root so C:\RT-Test\selftest2 does not count as under
			// C:\RT-Test\selftest.
			return string.Equals(p, r, StringComparison.OrdinalIgnoreCase)
				|| p.StartsWith(r + '\\', StringComparison.OrdinalIgnoreCase)
				|| p.StartsWith(r + '/', StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Null when a document may be edited and closed by the self-test: a synthetic model the
		/// self-test created and built this session, saved under <see cref="Root"/>, not workshared, not a family.
		/// </summary>
		public static string DocumentRefusal(string pathName, bool workshared, bool family,
			IEnumerable<string> createdThisSession, bool built)
		{
			// The order decides which reason is reported. Family and workshared documents are
			// refused even when they sit under Root.
			if (family) return "a family document";
			if (workshared) return "a workshared model";
			if (string.IsNullOrEmpty(pathName)) return "an unsaved model the self-test did not create";
			if (!IsUnder(pathName, Root)) return "a model outside " + Root;
			// Both sides go through GetFullPath, so two spellings of the same file match. pathName
			// already passed IsUnder, so it resolves.
			if (!(createdThisSession ?? Enumerable.Empty<string>()).Any(
				p => string.Equals(Path.GetFullPath(p), Path.GetFullPath(pathName), StringComparison.OrdinalIgnoreCase)))
				return "a model the self-test did not create in this Revit session";
			// Having been created this session is not enough. Content must also have been built,
			// or the document is still refused.
			if (!built) return "a model whose synthetic content was not built by the self-test";
			return null;
		}

		/// <summary>Where a synthetic model is saved and the seed it is built from.</summary>
		public static string ModelPath(string outputFolder, string kind)
			=> outputFolder.TrimEnd('\\', '/') + @"\work\" + "selftest-" + kind + ".rvt";

		/// <summary>
		/// Seed and models share the work folder. A model kind of "seed" would give this same file
		/// name.
		/// </summary>
		public static string SeedPath(string outputFolder)
			=> outputFolder.TrimEnd('\\', '/') + @"\work\selftest-seed.rvt";

		/// <summary>The entries named in SETWISE_SELFTEST_ONLY; empty when none are named.</summary>
		public static HashSet<string> Only(string text)
			=> new HashSet<string>((text ?? string.Empty).Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries)
				.Select(s => s.Trim()), StringComparer.OrdinalIgnoreCase);
	}

	/// <summary>One check that ran unattended, what it observed, and how long it took.</summary>
	public sealed class CheckResult
	{
		/// <summary>Step id in docs/workstation-checklist.md, e.g. "17.5".</summary>
		public string Id { get; set; } = string.Empty;
		public string Model { get; set; } = string.Empty;
		public string Title { get; set; } = string.Empty;

		/// <summary>What the checklist says to expect, for the report's Expected column.</summary>
		public string Expect { get; set; } = string.Empty;

		/// <summary>
		/// A check stays NotRun until Record is called for it, whatever Skip adds to Seen.
		/// </summary>
		public CheckStatus Status { get; set; } = CheckStatus.NotRun;

		/// <summary>Plain sentences on what the tool said: messages, counts, labels. One line each.</summary>
		public List<string> Seen { get; } = new List<string>();

		/// <summary>Wall time of the whole check, seconds. Zero when it was not timed.</summary>
		public double Seconds { get; set; }
	}

	/// <summary>A modal dialog seen during the run, and how it was answered.</summary>
	public sealed class DialogSeen
	{
		public DateTime At { get; set; }
		public string DialogId { get; set; } = string.Empty;
		public string Kind { get; set; } = string.Empty;
		public string Message { get; set; } = string.Empty;
		public string Answer { get; set; } = string.Empty;

		/// <summary>Stage of the run when it appeared, e.g. "step 17.4".</summary>
		public string During { get; set; } = string.Empty;

		public DialogSeen() { }
	}

	/// <summary>
	/// The two files a run leaves in its output folder: <c>selftest-report.json</c>, read by the unattended
	/// harness, and <c>selftest-report.md</c>, the readable copy. Both are built here.
	/// </summary>
	public sealed class SelfTestReport
	{
		/// <summary>
		/// The schema string is written into the JSON report. A change to the report's shape should
		/// change it too.
		/// </summary>
		public const string Schema = "selfsame-selftest/1";

		/// <summary>
		/// Keyed by check Id with ordinal matching. A repeated Id in the script overwrites the
		/// earlier entry, so ids must be unique.
		/// </summary>
		readonly Dictionary<string, CheckResult> _results = new Dictionary<string, CheckResult>(StringComparer.Ordinal);

		/// <param name="checks">Every script entry in order, so a check that never ran still gets a row.</param>
		public SelfTestReport(IEnumerable<SelfTestCheck> checks)
		{
			foreach (var check in checks)
				_results[check.Id] = new CheckResult
				{
					Id = check.Id, Model = check.Model, Title = check.Title, Expect = check.Expect
				};
		}

		/// <summary>
		/// Local time. ToJson converts it to UTC, while the Markdown heading shows it local.
		/// </summary>
		public DateTime Started { get; set; } = DateTime.Now;
		public DateTime? Finished { get; set; }
		public string Version { get; set; } = string.Empty;
		public string Host { get; set; } = string.Empty;
		public string Build { get; set; } = string.Empty;
		public string Folder { get; set; } = string.Empty;

		/// <summary>Replay and build notes that are neither a check nor a dialog.</summary>
		public List<string> Notes { get; } = new List<string>();

		public List<DialogSeen> Dialogs { get; } = new List<DialogSeen>();
		public IEnumerable<CheckResult> Results => _results.Values;

		/// <summary>
		/// An unknown id throws, so Record can never add a row that was not in the script.
		/// </summary>
		public CheckResult Result(string id)
			=> _results.TryGetValue(id, out var result)
				? result
				: throw new ArgumentException("No self-test check " + id + ".", nameof(id));

		/// <summary>Record one observation on an already-listed check. A failure wins over a pass.</summary>
		public void Record(string id, bool pass, string seen, double seconds = 0)
		{
			var result = Result(id);
			// Each observation is kept with its pass or fail prefix, so Seen shows the history
			// even after the status is settled.
			result.Seen.Add((pass ? "pass: " : "FAIL: ") + seen);
			// Times add up over observations. In JSON they become rounded milliseconds: 1.2344 s
			// gives 1234.
			result.Seconds += seconds;
			// Fail sticks: pass, fail, pass leaves Fail. A pass only lifts NotRun.
			if (!pass) result.Status = CheckStatus.Fail;
			else if (result.Status == CheckStatus.NotRun) result.Status = CheckStatus.Pass;
		}

		/// <summary>Note that a model's checks could not be reached, e.g. the seed did not generate.</summary>
		public void Skip(string model, string reason)
		{
			// Only checks with nothing recorded get the note. Their status stays NotRun, and any
			// check with observations keeps them.
			foreach (var r in _results.Values.Where(r => r.Model == model && r.Status == CheckStatus.NotRun && r.Seen.Count == 0))
				r.Seen.Add("not run: " + reason);
		}

		public int Count(CheckStatus status) => _results.Values.Count(r => r.Status == status);

		/// <summary>
		/// Gives, e.g., "29 pass, 1 fail, 1 not run, 1 dialog answered."
		/// </summary>
		public string Summary()
			=> Count(CheckStatus.Pass) + " pass, " + Count(CheckStatus.Fail) + " fail, "
				+ Count(CheckStatus.NotRun) + " not run, " + Dialogs.Count + " dialog" + (Dialogs.Count == 1 ? "" : "s") + " answered.";

		/// <summary>"pass" only when nothing failed and the run finished. Anything else reads as a failure.</summary>
		public string Verdict => Finished != null && Count(CheckStatus.Fail) == 0 ? "pass" : "fail";

		/// <summary>The machine-readable report.</summary>
		public string ToJson() => MiniJson.Indented(new Json.JsonObject
		{
			{ "schema", Schema },
			{ "product", "Setwise" },
			{ "productVersion", Version },
			{ "host", Host },
			{ "build", Build },
			{ "runFolder", Folder },
			{ "started", Started.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) },
			{ "finished", Finished == null ? null : Finished.Value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) },
			{ "verdict", Verdict },
			{ "summary", new Json.JsonObject { { "pass", Count(CheckStatus.Pass) }, { "fail", Count(CheckStatus.Fail) }, { "notRun", Count(CheckStatus.NotRun) } } },
			{ "summaryText", Summary() },
			{ "results", _results.Values.Select(r => (object)new Json.JsonObject
				{
					{ "id", r.Id },
					{ "checklist", "workstation-checklist.md " + r.Id },
					{ "model", r.Model },
					{ "title", r.Title },
					{ "status", Word(r.Status) },
					{ "expect", r.Expect },
					{ "observed", string.Join("\n", r.Seen) },
					{ "durationMs", (long)Math.Round(r.Seconds * 1000) }
				}).ToList() },
			{ "dialogs", Dialogs.Select(d => (object)new Json.JsonObject
				{
					{ "time", d.At.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) },
					{ "kind", d.Kind },
					{ "id", d.DialogId },
					{ "message", d.Message },
					{ "choice", d.Answer },
					{ "during", d.During }
				}).ToList() },
			{ "notes", Notes.Cast<object>().ToList() }
		});

		/// <summary>The report in full, to open at the desk: verdict, table, failures, dialogs.</summary>
		public string ToMarkdown()
		{
			var sb = new StringBuilder();
			sb.Append("# Self-test: ").Append("Setwise").Append(' ').Append(Version).Append(", ")
				.Append(Started.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)).Append('\n').Append('\n');
			sb.Append("Ran in: ").Append(Host).Append(", ").Append(Build).Append(" build. Folder: `").Append(Folder).Append("`.\n");
			sb.Append("Result: ").Append(Summary());
			// Rounded to one decimal: a run of 12 min 30 s reads "12.5 min".
			if (Finished != null) sb.Append(" Took ").Append(Math.Round((Finished.Value - Started).TotalMinutes, 1).ToString(CultureInfo.InvariantCulture)).Append(" min.");
			else sb.Append(" The run did not finish (see Notes).");
			sb.Append("\n\n");
			sb.Append("Steps are numbered as in `docs/workstation-checklist.md`. Only single-user steps on synthetic models run here; see `docs/unattended-harness.md` for what still needs a person.\n\n");

			sb.Append("## Results\n\n| Step | Result | Model | Check | Seconds |\n|---|---|---|---|---|\n");
			foreach (var r in _results.Values)
				sb.Append("| ").Append(r.Id).Append(" | ").Append(Word(r.Status)).Append(" | ").Append(r.Model).Append(" | ")
					.Append(Cell(r.Title)).Append(" | ").Append(r.Seconds > 0 ? Math.Round(r.Seconds, 1).ToString(CultureInfo.InvariantCulture) : "").Append(" |\n");

			var failures = _results.Values.Where(r => r.Status == CheckStatus.Fail).ToList();
			if (failures.Count > 0)
			{
				sb.Append("\n## Failures\n");
				foreach (var r in failures)
				{
					sb.Append("\n### ").Append(r.Id).Append(". ").Append(r.Title).Append('\n');
					sb.Append("- Expected: ").Append(r.Expect).Append('\n');
					foreach (var line in r.Seen) sb.Append("- ").Append(line).Append('\n');
				}
			}

			sb.Append("\n## Details\n");
			// Passes and unrun checks that have lines, so Skip reasons appear here. Failures were
			// already listed in full above.
			foreach (var r in _results.Values.Where(r => r.Status != CheckStatus.Fail && r.Seen.Count > 0))
			{
				sb.Append("\n**").Append(r.Id).Append(' ').Append(r.Title).Append("**\n");
				foreach (var line in r.Seen) sb.Append("- ").Append(line).Append('\n');
			}

			sb.Append("\n## Dialogs\n\n");
			if (Dialogs.Count == 0) sb.Append("None.\n");
			foreach (var d in Dialogs)
				sb.Append("- ").Append(d.At.ToString("HH:mm:ss", CultureInfo.InvariantCulture)).Append(' ')
					.Append(d.DialogId.Length == 0 ? "(no id)" : d.DialogId).Append(": answered ").Append(d.Answer)
					.Append(d.During.Length == 0 ? "" : " during " + d.During)
					.Append(d.Message.Length == 0 ? "" : ". \"" + d.Message.Replace("\n", " ") + "\"")
					.Append('\n');

			sb.Append("\n## Notes\n\n");
			if (Notes.Count == 0) sb.Append("None.\n");
			foreach (var note in Notes) sb.Append("- ").Append(note).Append('\n');
			return sb.ToString();
		}

		/// <summary>
		/// Shared by both reports: the JSON "status" field and the Markdown table use the same
		/// three words.
		/// </summary>
		public static string Word(CheckStatus status)
			=> status == CheckStatus.Pass ? "pass" : status == CheckStatus.Fail ? "fail" : "not run";

		/// <summary>
		/// A pipe would split the table cell and a newline would end the row. Only the title goes
		/// through this.
		/// </summary>
		static string Cell(string s) => s.Replace("|", "/").Replace("\n", " ");
	}
}
