using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ZalveRix.Core.Licensing;

namespace ZalveRix.Core.NumberSheets
{
    /// <summary>
    /// Copy-and-swap backup: every drawing is copied before the first change, into a dated
    /// folder. Undo puts the untouched copy back and says plainly that changes made afterward
    /// are lost. The copies are never deleted, so a manual undo always has them.
    /// </summary>
    public sealed class NumberBackup
    {
        public const string LastRunFileName = "number-sheets-last-run.txt";

        /// <summary>
        /// The run's folder name, recorded where UNDO can find it, instead of guessing "the latest
        /// one" by name. Best effort: a failed write never throws.
        /// </summary>
        public static void RememberLastRun(string recordFile, string backupFolder)
        {
            try
            {
                string? folder = Path.GetDirectoryName(recordFile);
                if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
                // The trailing newline does no harm, because LastRun trims what it reads.
                File.WriteAllText(recordFile, backupFolder + "\n");
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException) { }
        }

        /// <summary>The run the record file names; null when there is none to undo from.</summary>
        public static NumberBackup? LastRun(string recordFile)
        {
            try
            {
                if (!File.Exists(recordFile)) return null;
                string folder = File.ReadAllText(recordFile).Trim();
                if (folder.Length == 0 || !Directory.Exists(folder)) return null;
                var backup = Open(folder);
                // A run whose manifest lists no copies counts as nothing to undo.
                return backup == null || backup.Copies.Count == 0 ? null : backup;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException) { return null; }
        }

        /// <summary>Consumed once the run is undone; a failed delete is ignored.</summary>
        public static void ForgetLastRun(string recordFile)
        {
            try { if (File.Exists(recordFile)) File.Delete(recordFile); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
        }

        public string Folder { get; private set; } = string.Empty;

        /// <summary>Original path to its backed-up copy, keyed by ordinal-ignore-case path.</summary>
        public Dictionary<string, string> Copies { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>When the run was made, from its manifest; null when the manifest gives no readable time.</summary>
        public DateTime? Made { get; private set; }

        /// <summary>The dated folder's name for a given moment: "2026-07-09_0934".</summary>
        public static string FolderName(DateTime now) =>
            now.ToString("yyyy-MM-dd_HHmm", CultureInfo.InvariantCulture);

        /// <summary>
        /// Copies every file into baseFolder\_NumberSheets-Backup\&lt;stamp&gt;\, at minute
        /// granularity, with a counter suffix if the folder already holds a run. Every listed
        /// file is copied or it throws before any drawing is changed. Returns the run so a later
        /// Restore needs nothing else.
        /// </summary>
        public static NumberBackup Create(IReadOnlyList<string> files, string baseFolder, DateTime now) =>
            Create(files, baseFolder, now, RootName);

        /// <summary>The folder under the drawing folder that holds every run's backup.</summary>
        public const string RootName = "_NumberSheets-Backup";

        public static NumberBackup Create(IReadOnlyList<string> files, string baseFolder, DateTime now, string rootName)
        {
            string root = Path.Combine(baseFolder, rootName);
            string folder = Path.Combine(root, FolderName(now));
            int suffix = 2;
            while (Directory.Exists(folder)) folder = Path.Combine(root, FolderName(now) + "-" + suffix++.ToString(CultureInfo.InvariantCulture));
            Directory.CreateDirectory(folder);
            var backup = new NumberBackup { Folder = folder };
            int index = 1;
            // Duplicate paths, ignoring case, are copied once. The three-digit prefix keeps
            // same-named drawings from different folders apart, as in 001_plan and 002_plan.
            foreach (string path in files.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                string copy = Path.Combine(folder, index.ToString("000", CultureInfo.InvariantCulture) + "_" + Path.GetFileName(path));
                try
                {
                    // The copy never overwrites. A clash throws and is reported like any other
                    // failed copy.
                    File.Copy(path, copy, false);
                    // an empty file where a drawing belongs would let the run go on against
                    // nothing, and UNDO would later "restore" that nothing over a good drawing
                    if (new FileInfo(copy).Length != new FileInfo(path).Length)
                        throw new IOException("the copy is not the same size");
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // Copies already made stay in the folder. No manifest has been written yet, so
                    // Open will not treat this partial folder as a run.
                    throw new IOException("The backup of " + Path.GetFileName(path) + " failed (" + ex.Message +
                                          "). Nothing was changed.", ex);
                }
                backup.Copies[path] = copy;
                index++;
            }
            // The manifest is written last. A folder therefore becomes a readable run only after
            // every copy has succeeded.
            backup.WriteManifest();
            return backup;
        }

        private void WriteManifest()
        {
            var manifest = new JsonObject();
            // The time is taken here, not from the now parameter, so it can differ from the
            // folder's stamp. Open parses this sortable "s" form back.
            manifest.Add("made", DateTime.Now.ToString("s", CultureInfo.InvariantCulture));
            var files = new System.Collections.Generic.List<object>();
            foreach (var pair in Copies)
            {
                var entry = new JsonObject();
                entry.Add("original", pair.Key);
                // Only the copy's file name is stored. Open joins it onto the folder it reads
                // from, so a moved run folder still resolves.
                entry.Add("copy", Path.GetFileName(pair.Value));
                files.Add(entry);
            }
            manifest.Add("files", files);
            File.WriteAllText(Path.Combine(Folder, ManifestName), LicenseJson.Indented(manifest) + "\n");
        }

        public const string ManifestName = "manifest.json";

        /// <summary>Reads a folder back into a NumberBackup, or null when there is none to read.</summary>
        public static NumberBackup? Open(string folder)
        {
            try
            {
                string manifest = Path.Combine(folder, ManifestName);
                // A folder without a manifest, such as one left by a failed backup, is not a run.
                if (!File.Exists(manifest)) return null;
                var parsed = LicenseJson.Parse(File.ReadAllText(manifest)) as JsonObject;
                var files = parsed?.Get("files") as System.Collections.Generic.List<object>;
                if (files == null) return null;
                var backup = new NumberBackup { Folder = folder };
                var made = parsed!.Get("made") as string;
                if (made != null && DateTime.TryParse(made, CultureInfo.InvariantCulture, DateTimeStyles.None, out var when))
                    backup.Made = when;
                foreach (var entry in files.OfType<JsonObject>())
                {
                    string? original = entry.Get("original") as string;
                    string? copy = entry.Get("copy") as string;
                    // An entry missing either path is skipped rather than failing the whole run.
                    if (!string.IsNullOrEmpty(original) && !string.IsNullOrEmpty(copy))
                        backup.Copies[original] = Path.Combine(folder, copy);
                }
                return backup;
            }
            catch (Exception ex) when (ex is FormatException || ex is IOException || ex is UnauthorizedAccessException) { return null; }
        }

        /// <summary>The most recent run's folder under a drawing folder, for the standalone UNDO launcher.</summary>
        public static NumberBackup? Latest(string baseFolder) => Latest(baseFolder, RootName);

        public static NumberBackup? Latest(string baseFolder, string rootName)
        {
            string root = Path.Combine(baseFolder, rootName);
            if (!Directory.Exists(root)) return null;
            // The stamps sort by time, so descending ordinal order tries the newest first. A
            // folder with no readable manifest or no copies is passed over for the next one.
            foreach (string folder in Directory.GetDirectories(root).OrderByDescending(d => Path.GetFileName(d), StringComparer.Ordinal))
            {
                var backup = Open(folder);
                if (backup != null && backup.Copies.Count > 0) return backup;
            }
            return null;
        }

        /// <summary>
        /// Restores one drawing from its copy: the copy goes to a temp file beside the original,
        /// which then replaces the original (or becomes it, when the original is gone). Returns
        /// false when the original is not in the manifest or its copy is gone.
        /// </summary>
        public bool Restore(string original)
        {
            string? copy;
            if (!Copies.TryGetValue(original, out copy) || !File.Exists(copy)) return false;
            // The copy lands beside the original first, so the final swap happens within one
            // folder. Overwrite is on, so a temp file left by an earlier attempt does not block
            // this one.
            string temp = original + ".restore.tmp";
            File.Copy(copy, temp, true);
            // File.Replace needs an existing destination, hence the Move when the original is
            // gone. No replace-backup is kept, because the run folder already is the backup.
            if (File.Exists(original)) File.Replace(temp, original, null!);
            else File.Move(temp, original);
            return true;
        }

        /// <summary>Restores every manifest file; returns the count done and the names that failed.</summary>
        public (int Done, List<string> Failed) RestoreAll() => RestoreAll(null, out _);

        /// <summary>
        /// As above, but a drawing the caller says to skip (one open elsewhere, say) is set aside
        /// without being touched, its name returned apart, so work saved there is not silently
        /// lost.
        /// </summary>
        public (int Done, List<string> Failed) RestoreAll(Func<string, bool>? skip, out List<string> skipped)
        {
            int done = 0;
            var failed = new List<string>();
            skipped = new List<string>();
            foreach (string original in Copies.Keys.ToList())
            {
                if (skip != null && skip(original)) { skipped.Add(Path.GetFileName(original)); continue; }
                // An IO or access failure on one drawing is recorded and the loop goes on. Any
                // other exception propagates.
                try
                {
                    if (Restore(original)) done++;
                    else failed.Add(Path.GetFileName(original));
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    failed.Add(Path.GetFileName(original));
                }
            }
            return (done, failed);
        }

        /// <summary>
        /// What UNDO says before changing anything, as one sentence every UNDO surface repeats:
        /// when the run was made, where its drawings are, which drawings it names, and that
        /// changes made since then are lost.
        /// </summary>
        public string UndoQuestion()
        {
            var names = Copies.Keys.Select(Path.GetFileName).ToList();
            // The invariant "h:mm tt" format gives 12-hour time, such as "9:34 AM".
            string when = Made.HasValue ? " on " + Made.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) +
                          " at " + Made.Value.ToString("h:mm tt", CultureInfo.InvariantCulture) : string.Empty;
            // Only the first drawing's folder is named, even when the run spans several folders.
            string where = Copies.Keys.Select(Path.GetDirectoryName).FirstOrDefault() ?? string.Empty;
            // At most eight names are listed. With twelve drawings, the list ends "and 4 more".
            return "Run" + when + (where.Length > 0 ? " in " + where : string.Empty) + ": " +
                   string.Join(", ", names.Take(8)) + (names.Count > 8 ? " and " + (names.Count - 8) + " more" : string.Empty) +
                   ". Changes made to these drawings since then are lost. The backups are kept.";
        }
    }
}
