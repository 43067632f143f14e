using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace ZalveRix.Core.Harness
{
    /// <summary>
    /// The plan file the Desk writes into a run folder: say what to test, where, and for how long. The add-in only
    /// reads what is in that folder.
    /// </summary>
    public sealed class SelfTestPlan
    {
        /// <summary>
        /// Load refuses a plan file with any other name. The name is compared without regard to
        /// case.
        /// </summary>
        public const string FileName = "selftest-plan.txt";
        /// <summary>
        /// The plan's marker value must equal this whole string exactly, suffix included, or the
        /// folder is not taken for a self-test folder.
        /// </summary>
        public const string Marker = "setwise-autocad-selftest/1";
        public const string DefaultTestRoot = @"C:\SA-Test";

        private SelfTestPlan(string planPath, string runFolder, string host, int timeoutMinutes, string commit)
        {
            Commit = commit;
            PlanPath = planPath;
            RunFolder = runFolder;
            Host = host;
            TimeoutMinutes = timeoutMinutes;
        }

        /// <summary>The full path of the plan file.</summary>
        public string PlanPath { get; }
        /// <summary>The run folder the plan file is in.</summary>
        public string RunFolder { get; }
        public string Host { get; }
        public int TimeoutMinutes { get; }
        public string Commit { get; }

        /// <summary>Test drawings the add-in may work on, inside the run folder.</summary>
        public string FixturesFolder => Path.Combine(RunFolder, "fixtures");

        /// <summary>
        /// Reads a plan from a file that is itself inside a run folder, refusing anything that does not live under the
        /// selftest folder of <paramref name="testRoot"/> (in practice C:\SA-Test\selftest).
        /// </summary>
        public static SelfTestPlan Load(string planPath, string testRoot, out string refusal)
        {
            refusal = null;
            if (string.IsNullOrWhiteSpace(planPath)) { refusal = "No self-test plan was given."; return null; }

            string selftestRoot = Path.Combine(testRoot, "selftest");
            // Check answers null when the path lies inside the folder and otherwise gives a
            // reason, which is appended to "The plan ".
            string problem = TestRoot.Check(selftestRoot, planPath);
            if (problem != null) { refusal = "The plan " + problem; return null; }

            // The name is checked only after the folder check, on the full path, so a relative
            // planPath is judged by where it really resolves.
            string path = Path.GetFullPath(planPath);
            if (!string.Equals(Path.GetFileName(path), FileName, StringComparison.OrdinalIgnoreCase))
            {
                refusal = "The plan must be named " + FileName + ".";
                return null;
            }
            if (!File.Exists(path)) { refusal = "The plan file does not exist: " + path; return null; }

            string text;
            // Only read and access failures become a refusal. Any other exception reaches the
            // caller.
            try { text = File.ReadAllText(path); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                refusal = "The plan could not be read: " + ex.Message;
                return null;
            }
            // Parse is given the selftest root so it can refuse a plan that sits in that folder
            // directly rather than in a run subfolder.
            return Parse(text, path, selftestRoot, out refusal);
        }

        /// <summary>Reads the plan text; null with a refusal when it is not a valid plan for its folder.</summary>
        public static SelfTestPlan Parse(string text, string planPath, string selftestRoot, out string refusal)
        {
            refusal = null;
            var keys = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // CRLF is folded to LF before splitting. The Trim below also drops any stray '\r'.
            foreach (string raw in text.Replace("\r\n", "\n").Split('\n'))
            {
                string line = raw.Trim();
                // Blank lines and lines starting with '#' are skipped, so the header lines that
                // Compose writes are ignored.
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                int eq = line.IndexOf('=');
                // eq <= 0 rejects both a line with no '=' and one starting with '=' (an empty
                // key). A single bad line refuses the whole plan.
                if (eq <= 0) { refusal = "The plan has a line that is not key=value: " + line; return null; }
                string key = line.Substring(0, eq).Trim();
                // Keys match without case, so "RunFolder" and "runFolder" are the same key. Giving
                // one twice refuses the plan rather than letting the later value win.
                if (keys.ContainsKey(key)) { refusal = "The plan names " + key + " twice."; return null; }
                // Only the first '=' splits, so "a=b=c" gives the key "a" the value "b=c".
                keys[key] = line.Substring(eq + 1).Trim();
            }

            // Keys ignore case, but the marker value must match exactly.
            if (!keys.TryGetValue("marker", out string marker) || marker != Marker)
            {
                refusal = "The plan has no marker=" + Marker + " line, so the folder is not a self-test folder.";
                return null;
            }

            // The run folder is taken from where the plan file actually is. The runFolder line
            // only has to agree with it, so a plan cannot point the add-in at some other folder.
            string folder = Path.GetDirectoryName(Path.GetFullPath(planPath)) ?? string.Empty;
            if (!keys.TryGetValue("runFolder", out string named) || !TestRoot.SamePath(named, folder))
            {
                refusal = "The plan's runFolder must be the folder the plan is in (" + folder + ").";
                return null;
            }
            // A plan lying directly in the selftest folder is refused, which keeps every run in
            // its own subfolder.
            if (TestRoot.SamePath(folder, selftestRoot))
            {
                refusal = "The run folder must be a subfolder of " + selftestRoot + ", not the folder itself.";
                return null;
            }

            // Only "autocad", exactly and in lower case, is accepted. Compose writes whatever host
            // it is given, so a plan composed for any other host is refused here.
            if (!keys.TryGetValue("host", out string host) || host != "autocad")
            {
                refusal = "The plan's host must be autocad.";
                return null;
            }

            // The timeout is 30 minutes when the key is absent. When the key is present it must be
            // a whole number from 1 to 240: "0", "241" or "15.5" refuse the plan rather than
            // falling back to 30.
            int timeout = 30;
            if (keys.TryGetValue("timeoutMinutes", out string t))
            {
                if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out timeout)
                    || timeout < 1 || timeout > 240)
                {
                    refusal = "The plan's timeoutMinutes must be a whole number from 1 to 240.";
                    return null;
                }
            }

            // commit is optional and is read as empty, never null, when missing. Compose never
            // writes it, so a composed plan reads back with an empty Commit.
            keys.TryGetValue("commit", out string commit);
            // PlanPath and RunFolder are always full paths, whatever form planPath came in.
            return new SelfTestPlan(Path.GetFullPath(planPath), folder, host, timeout, commit ?? string.Empty);
        }

        /// <summary>The text the Desk writes; the add-in later reads with <see cref="Parse"/>.</summary>
        public static string Compose(string runFolder, string host, int timeoutMinutes)
        {
            // runFolder is written as given. Parse later refuses the plan unless this names the
            // folder the file actually ends up in, so the text must be saved into runFolder
            // itself.
            return "# Setwise for AutoCAD developer self-test plan. Written by tools\\SelfTest. The add-in runs only with this file,\n"
                + "# and only on files inside this folder.\n"
                + "marker=" + Marker + "\n"
                + "runFolder=" + runFolder + "\n"
                + "host=" + host + "\n"
                + "timeoutMinutes=" + timeoutMinutes.ToString(CultureInfo.InvariantCulture) + "\n";
        }

        /// <summary>May the add-in touch this path? Null inside the run folder, otherwise the reason it may not.</summary>
        public string Allows(string path)
        {
            // Paths are checked against RunFolder, not the selftest root, so the folders of other
            // runs are refused too.
            return TestRoot.Check(RunFolder, path);
        }
    }

    /// <summary>Thrown when a scenario's expectation is not met.</summary>
    public sealed class ExpectationFailedException : Exception
    {
        public ExpectationFailedException(string message) : base(message) { }
    }

    /// <summary>Thrown by a scenario the host could not do at all, e.g. a command only AutoCAD has.</summary>
    public sealed class ScenarioSkippedException : Exception
    {
        public ScenarioSkippedException(string reason) : base(reason) { }
    }

    /// <summary>
    /// What one scenario is given: a place to record what it saw, and ways to fail or skip it.
    /// </summary>
    public sealed class ScenarioContext
    {
        private readonly List<string> _observed = new List<string>();

        /// <summary>What the scenario saw, in order.</summary>
        public IReadOnlyList<string> Observed => _observed;

        /// <summary>Records a line of evidence, e.g. "Numbers: no missing numbers on this drawing".</summary>
        public void Observe(string line) => _observed.Add(line);

        /// <summary>Fails the scenario with its own words when <paramref name="condition"/> is false.</summary>
        public void Expect(bool condition, string what)
        {
            // The line is recorded before the throw, so a failed expectation still shows in
            // Observed with its "NOT: " prefix.
            _observed.Add((condition ? "ok: " : "NOT: ") + what);
            if (!condition) throw new ExpectationFailedException(what);
        }

        /// <summary>
        /// Skip always throws, so no code after a call to it runs.
        /// </summary>
        public void Skip(string reason) => throw new ScenarioSkippedException(reason);
    }
}
