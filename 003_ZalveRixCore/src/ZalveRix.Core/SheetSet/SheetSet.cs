using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ZalveRix.Core.Licensing;
using ZalveRix.Core.NumberSheets;

namespace ZalveRix.Core.SheetSet
{
    // What the Sheet Set command remembers about the last set it built - the template,
    // the folder it filled, the pattern it used, and which title field each replaced
    // text value was put back into. Folder-scoped: switching folders does not drag
    // another folder's answers along.
    public sealed class SheetSetMemory
    {
        public const string FileName = "sheet-set.json";

        public string Template { get; set; } = string.Empty;
        public string Pattern { get; set; } = "{number}.dwg";
        public string Folder { get; set; } = string.Empty;

        // Projects remembered per folder. Folder-scoped, not one shared value, so a
        // set being set up in a second folder does not inherit the job in the first.
        public Dictionary<string, string> Projects { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // The title-field mapping remembered per template file, keyed by the tag in the
        // template's own attribute - a job's title block does not change between sets.
        public Dictionary<string, Dictionary<string, TitleField>> Fields { get; } =
            new Dictionary<string, Dictionary<string, TitleField>>(StringComparer.OrdinalIgnoreCase);

        // Where the Number and Title text should sit on each new sheet, remembered per
        // template - the same place between sets, the same reasoning again.
        public Dictionary<string, TextSpots> Spots { get; } = new Dictionary<string, TextSpots>(StringComparer.OrdinalIgnoreCase);

        public string ProjectFor(string folder)
        {
            string project;
            // The result is never null; a folder with nothing remembered gives an empty string.
            return Projects.TryGetValue(Key(folder), out project) ? project : string.Empty;
        }

        public void SetProject(string folder, string project)
        {
            if (string.IsNullOrWhiteSpace(folder)) return;
            // A blank folder is ignored. A null project is stored as empty.
            Projects[Key(folder)] = (project ?? string.Empty).Trim();
        }

        public IReadOnlyDictionary<string, TitleField> FieldsFor(string template)
        {
            Dictionary<string, TitleField> map;
            // Null means nothing is remembered, and Match reads null as no memory.
            return Fields.TryGetValue(Key(template), out map) ? map : null;
        }

        // Remembers only the fields the user set - guesses are left out, because
        // a deliberate change is worth keeping and a default is not.
        public void SetFields(string template, IEnumerable<FieldMatch> matches)
        {
            if (string.IsNullOrWhiteSpace(template)) return;
            var map = new Dictionary<string, TitleField>(StringComparer.OrdinalIgnoreCase);
            // A tag listed twice keeps the last match given for it.
            foreach (FieldMatch match in matches.Where(m => !m.Guessed)) map[match.Tag] = match.Field;
            // A template whose every match was a guess has its old entry removed, not kept as an
            // empty map.
            if (map.Count == 0) { Fields.Remove(Key(template)); return; }
            Fields[Key(template)] = map;
        }

        public TextSpots SpotsFor(string template)
        {
            TextSpots spots;
            return Spots.TryGetValue(Key(template), out spots) ? spots : null;
        }

        public void SetSpots(string template, TextSpots spots)
        {
            // A null spots value or a blank template leaves what is remembered as it was.
            if (string.IsNullOrWhiteSpace(template) || spots == null) return;
            Spots[Key(template)] = spots;
        }

        static string Key(string path)
        {
            // Surrounding space and a trailing slash are dropped, so C:\Jobs\ and C:\Jobs share
            // one entry. The dictionaries also ignore case.
            return (path ?? string.Empty).Trim().TrimEnd('\\', '/');
        }

        public static SheetSetMemory Load(string path)
        {
            var memory = new SheetSetMemory();
            try
            {
                if (!File.Exists(path)) return memory;

                var obj = LicenseJson.Parse(File.ReadAllText(path)) as JsonObject;
                if (obj == null) return memory;

                memory.Template = obj.Get("template") as string ?? string.Empty;
                string pattern = obj.Get("pattern") as string;
                // A blank or missing pattern keeps the default {number}.dwg.
                if (!string.IsNullOrWhiteSpace(pattern)) memory.Pattern = pattern;
                memory.Folder = obj.Get("folder") as string ?? string.Empty;

                var projects = obj.Get("projects") as JsonObject;
                if (projects != null)
                    foreach (var pair in projects.Pairs)
                    {
                        string project = pair.Value as string;
                        if (project != null) memory.Projects[pair.Key] = project;
                    }

                var fields = obj.Get("fields") as JsonObject;
                if (fields != null)
                    foreach (var pair in fields.Pairs)
                    {
                        var map = pair.Value as JsonObject;
                        if (map == null) continue;
                        var tags = new Dictionary<string, TitleField>(StringComparer.OrdinalIgnoreCase);
                        foreach (var tag in map.Pairs)
                        {
                            string name = tag.Value as string;
                            TitleField field;
                            // The names are the ones Save writes with ToString. A name that does
                            // not parse is dropped, and a template left with no tags is not added.
                            if (name != null && Enum.TryParse(name, out field)) tags[tag.Key] = field;
                        }
                        if (tags.Count > 0) memory.Fields[pair.Key] = tags;
                    }

                var spots = obj.Get("spots") as JsonObject;
                if (spots != null)
                    foreach (var pair in spots.Pairs)
                    {
                        var entry = pair.Value as JsonObject;
                        if (entry == null) continue;
                        var loaded = new TextSpots
                        {
                            NumberX = Number(entry.Get("nx")), NumberY = Number(entry.Get("ny")),
                            TitleX = Number(entry.Get("tx")), TitleY = Number(entry.Get("ty")),
                            Height = Number(entry.Get("h")) > 0 ? Number(entry.Get("h")) : 0.125,
                            HasNumber = entry.Get("hasNumber") is bool && (bool)entry.Get("hasNumber"),
                            HasTitle = entry.Get("hasTitle") is bool && (bool)entry.Get("hasTitle"),
                        };
                        memory.Spots[pair.Key] = loaded;
                    }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is FormatException || ex is ArgumentException)
            {
                // Any failure part-way through gives a fresh memory, not a half-filled one.
                return new SheetSetMemory();
            }
            return memory;
        }

        public void Save(string path)
        {
            try
            {
                var obj = new JsonObject();
                obj.Add("template", Template);
                obj.Add("pattern", Pattern);
                obj.Add("folder", Folder);

                var projects = new JsonObject();
                foreach (var pair in Projects) projects.Add(pair.Key, pair.Value);
                obj.Add("projects", projects);

                var fields = new JsonObject();
                foreach (var pair in Fields)
                {
                    var tags = new JsonObject();
                    foreach (var tag in pair.Value) tags.Add(tag.Key, tag.Value.ToString());
                    fields.Add(pair.Key, tags);
                }
                obj.Add("fields", fields);

                var spots = new JsonObject();
                foreach (var pair in Spots)
                {
                    var entry = new JsonObject();
                    // Coordinates are written as strings in round-trip form with the invariant
                    // culture, so they read back to the same double whatever the machine's decimal
                    // separator.
                    entry.Add("nx", Number(pair.Value.NumberX)); entry.Add("ny", Number(pair.Value.NumberY));
                    entry.Add("tx", Number(pair.Value.TitleX)); entry.Add("ty", Number(pair.Value.TitleY));
                    entry.Add("h", Number(pair.Value.Height));
                    entry.Add("hasNumber", pair.Value.HasNumber); entry.Add("hasTitle", pair.Value.HasTitle);
                    spots.Add(pair.Key, entry);
                }
                obj.Add("spots", spots);

                string dir = Path.GetDirectoryName(path);
                // A bare file name has no directory part, so there is nothing to create.
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // A failed write is not reported. The command carries on with what it has in
                // memory.
                File.WriteAllText(path, LicenseJson.Indented(obj) + "\n");
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException)
            {
            }
        }

        static string Number(double v)
        {
            return v.ToString("R", CultureInfo.InvariantCulture);
        }

        static double Number(object v)
        {
            string raw = v as string;
            double n;
            // Anything that is not a string, does not parse, or is NaN or infinite reads as 0.
            if (raw == null || !double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out n)
                || double.IsNaN(n) || double.IsInfinity(n)) return 0;
            return n;
        }
    }

    // What the last successful set run left: the files it made, and where its backup is.
    // Kept so the command can offer to put the drawing folder back - delete what was made,
    // restore what was replaced - instead of leaving a wrong set to be cleaned up by hand.
    public sealed class SheetSetLastRun
    {
        public const string FileName = "sheet-set-last-run.json";
        public const string BackupRoot = "_SheetSet-Backup";

        public DateTime Made { get; set; }
        public List<string> NewFiles { get; } = new List<string>();
        public string BackupFolder { get; set; } = string.Empty;

        /// <summary>
        /// True if there is either something to delete or a backup to restore from.
        /// </summary>
        public bool HasAnything { get { return NewFiles.Count > 0 || BackupFolder.Length > 0; } }

        public void Save(string path)
        {
            try
            {
                var obj = new JsonObject();
                // The sortable form has no time zone, and Load parses it back with the invariant
                // culture.
                obj.Add("made", Made.ToString("s", CultureInfo.InvariantCulture));
                obj.Add("newFiles", NewFiles.Cast<object>().ToList());
                obj.Add("backup", BackupFolder);
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(path, LicenseJson.Indented(obj) + "\n");
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException)
            {
            }
        }

        public static SheetSetLastRun Load(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                var obj = LicenseJson.Parse(File.ReadAllText(path)) as JsonObject;
                if (obj == null) return null;
                var run = new SheetSetLastRun { BackupFolder = obj.Get("backup") as string ?? string.Empty };
                string made = obj.Get("made") as string;
                DateTime ts;
                if (made != null && DateTime.TryParse(made, CultureInfo.InvariantCulture, DateTimeStyles.None, out ts)) run.Made = ts;
                // Entries in the list that are not strings are dropped.
                var files = obj.Get("newFiles") as List<object>;
                if (files != null) run.NewFiles.AddRange(files.OfType<string>());
                // A file that names no new files and no backup reads as no run at all, so the
                // caller gets null, the same as for a missing file.
                return run.HasAnything ? run : null;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is FormatException || ex is ArgumentException)
            {
                return null;
            }
        }

        public static void Forget(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
            }
        }

        // Deletes what the run made and restores what it replaced. Returns counts and
        // the names it could not touch, so the caller can say what happened and what needs doing by hand.
        public UndoResult Undo(Func<string, bool> isOpen)
        {
            var result = new UndoResult();

            foreach (string file in NewFiles)
            {
                string name = Path.GetFileName(file);
                try
                {
                    // A file that is already gone is not counted, not failed and not skipped.
                    if (!File.Exists(file)) continue;
                    // A drawing still open is reported as skipped, apart from the ones that
                    // failed, so the user knows closing it is enough.
                    if (isOpen(file)) { result.Skipped.Add(name); continue; }
                    File.Delete(file);
                    result.Deleted++;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    result.Failed.Add(name);
                }
            }

            if (BackupFolder.Length > 0)
            {
                // When the backup cannot be opened, nothing is restored and Restored stays 0, with
                // no entry in Failed.
                NumberBackup backup = NumberBackup.Open(BackupFolder);
                if (backup != null)
                {
                    List<string> skipped;
                    var (restored, failed) = backup.RestoreAll(isOpen, out skipped);
                    result.Restored = restored;
                    result.Failed.AddRange(failed);
                    result.Skipped.AddRange(skipped);
                }
            }

            return result;
        }

        // What the command asks before undoing - named, not a yes or no, because deleting
        // six drawing files and restoring a folder are not the same answer.
        public string Question()
        {
            var parts = new List<string>();
            // At most six names are shown. With nine files the list ends with "and 3 more".
            if (NewFiles.Count > 0)
                parts.Add("Delete " + SheetSetText.Sheets(NewFiles.Count) + " the run made (" +
                    string.Join(", ", NewFiles.Select(Path.GetFileName).Take(6)) +
                    (NewFiles.Count > 6 ? " and " + (NewFiles.Count - 6) + " more" : string.Empty) + ")");
            if (BackupFolder.Length > 0)
                parts.Add("put back the files it replaced from the backup");

            // An unset Made means the date was missing or did not parse, so the sentence leaves
            // the time out. "h:mm tt" gives a time such as 3:05 PM.
            string when = Made == default(DateTime) ? string.Empty
                : " Run on " + Made.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + " at " + Made.ToString("h:mm tt", CultureInfo.InvariantCulture) + ".";
            return string.Join(", and ", parts) + "." + when + " Changes made to these drawings since then are lost. The backups are kept.";
        }
    }

    public sealed class UndoResult
    {
        public int Deleted { get; set; }
        public int Restored { get; set; }
        public List<string> Failed { get; } = new List<string>();
        public List<string> Skipped { get; } = new List<string>();
    }

    // One row of the numbering - which drawings get a sheet when the template is filled.
    public sealed class SheetRow
    {
        public bool Ticked { get; set; }
        public string Number { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string Background { get; set; } = string.Empty;
    }

    // What one title field is for, as the set sees it. Leaving a field alone is an
    // answer - a template's Revision and Description cells are the job's to fill - so
    // there is a choice for that.
    public enum TitleField { Leave, Number, Title, Project, Date }

    // One field of the template and what it is guessed to be - kept next to the tag
    // rather than in a map of the two, so the same field on two different tags
    // keeps both of them.
    public sealed class FieldMatch
    {
        public string Tag { get; set; } = string.Empty;
        public TitleField Field { get; set; }
        public bool Guessed { get; set; }
    }

    // Tag names are not standard - one firm's template says DWGNO, another's SHEETNO
    // and a third's DRAWING_NUMBER, for the same thing - so the match is a set of
    // patterns, ordered so the more specific ones reach their field first.
    public static class FieldMatcher
    {
        // In the order the form lists them, which is the order a title block reads.
        public static readonly IReadOnlyList<KeyValuePair<TitleField, string>> Choices =
            new[]
            {
                new KeyValuePair<TitleField, string>(TitleField.Number, "Sheet number"),
                new KeyValuePair<TitleField, string>(TitleField.Title, "Sheet title"),
                new KeyValuePair<TitleField, string>(TitleField.Project, "Project"),
                new KeyValuePair<TitleField, string>(TitleField.Date, "Date"),
                new KeyValuePair<TitleField, string>(TitleField.Leave, "Leave as is"),
            };

        public static string Words(TitleField field)
        {
            // Every TitleField value is listed in Choices, so First always finds one.
            return Choices.First(c => c.Key == field).Value;
        }

        // Normalised first - upper case, anything but letters and digits taken out - so DWG_NO,
        // Dwg-No and DWGNO all read the same way.
        public static TitleField Guess(string tag)
        {
            // The stripped form t drops '#', so raw keeps the upper-cased tag as typed for the '#'
            // test below; SHT#1 becomes SHT1 in t, and only raw still shows it is a number field.
            string t = new string((tag ?? string.Empty).ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
            string raw = (tag ?? string.Empty).ToUpperInvariant();
            if (t.Length == 0) return TitleField.Leave;
            // Order matters here. DESC and REV win over everything, so REVDATE stays Leave, not
            // Date. DATE comes before PROJ, so PROJDATE is a Date.
            if (t.Contains("DESC") || t.Contains("REV")) return TitleField.Leave;
            if (t.Contains("DATE")) return TitleField.Date;
            if (t.StartsWith("PROJ", StringComparison.Ordinal) || t.StartsWith("JOB", StringComparison.Ordinal)) return TitleField.Project;
            bool sheetish = t.StartsWith("SHEET", StringComparison.Ordinal) || t.StartsWith("SHT", StringComparison.Ordinal)
                || t.StartsWith("DWG", StringComparison.Ordinal) || t.StartsWith("DRAWING", StringComparison.Ordinal);
            // This runs before the Number test, so SHEETTITLE and DWGNAME become Title rather than
            // Number. PROJECTNAME never gets here because PROJ was caught above.
            if (t.Contains("TITLE") || t.Contains("NAME")) return TitleField.Title;
            if (sheetish)
                if (t.EndsWith("NO", StringComparison.Ordinal) || t.Contains("NUM") || raw.Contains("#") || t == "SHEET" || t == "DWG" || t == "SHT")
                    return TitleField.Number;
            return TitleField.Leave;
        }

        // The remembered mapping for this template wins; otherwise it is a guess, and
        // two guesses in one title block defer to the first - a block with two Number
        // fields is a block that wants putting in by hand.
        public static List<FieldMatch> Match(IEnumerable<string> tags, IReadOnlyDictionary<string, TitleField> remembered)
        {
            var result = new List<FieldMatch>();
            // One entry per tag, taken first - remembered mappings are per tag, so a
            // tag with two rows in a template would otherwise be guessed twice.
            var distinct = tags.Where(t => !string.IsNullOrWhiteSpace(t)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // The fields the user already gave to tags in this template are taken before any
            // guessing, so a guess cannot claim the same Number or Title a remembered tag holds.
            var taken = new HashSet<TitleField>(remembered == null
                ? Enumerable.Empty<TitleField>() : distinct.Where(remembered.ContainsKey).Select(t => remembered[t]).Where(f => f != TitleField.Leave));
            foreach (string tag in distinct)
            {
                TitleField field;
                if (remembered != null && remembered.TryGetValue(tag, out field))
                    result.Add(new FieldMatch { Tag = tag, Field = field, Guessed = false });
                else
                {
                    TitleField guess = Guess(tag);
                    // Only Number and Title are kept to one tag each. Project and Date guesses may
                    // land on several tags.
                    if ((guess == TitleField.Number || guess == TitleField.Title) && taken.Contains(guess)) guess = TitleField.Leave;
                    if (guess != TitleField.Leave) taken.Add(guess);
                    result.Add(new FieldMatch { Tag = tag, Field = guess, Guessed = true });
                }
            }
            return result;
        }

        // What one row puts in one title field - null when there is nothing to write
        // (no Project or Date given for the set), so the caller leaves that field
        // untouched rather than writing an empty.
        public static string ValueFor(TitleField field, SheetRow row, string project, string date)
        {
            // Number and Title are always written, even when empty. Only Project and Date can give
            // null.
            switch (field)
            {
                case TitleField.Number:
                    return row.Number.Trim();
                case TitleField.Title:
                    return row.Title.Trim();
                case TitleField.Project:
                    return project.Trim().Length > 0 ? project.Trim() : null;
                case TitleField.Date:
                    return date.Trim().Length > 0 ? date.Trim() : null;
                default:
                    return null;
            }
        }

        public static string Today(DateTime now)
        {
            // No leading zeros, and the same form whatever the machine's culture.
            return now.ToString("M/d/yyyy", CultureInfo.InvariantCulture);
        }
    }

    // What was read from the template before the form was built - kept so the build
    // step needs no second read, and so the form shows the template's own state.
    public sealed class TemplateRead
    {
        public string Path { get; set; } = string.Empty;
        public string Layout { get; set; } = string.Empty;
        public int LayoutCount { get; set; }
        public bool TitleBlockIsXref { get; set; }
        public string BlockName { get; set; } = string.Empty;
        public string XrefName { get; set; } = string.Empty;
        public string Problem { get; set; }
        // The tag names the template's title block really carries, in the order they
        // are found.
        public List<string> Tags { get; } = new List<string>();
        public Dictionary<string, string> Values { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// True only when the title block is an xref and a block name was found for it.
        /// </summary>
        public bool IsPerSheetBlock { get { return TitleBlockIsXref && BlockName.Length > 0; } }
    }

    // Where the Number and Title text sits on a new sheet - a coordinate pair for each,
    // and the height of the text.
    public sealed class TextSpots
    {
        public bool HasNumber { get; set; }
        public double NumberX { get; set; }
        public double NumberY { get; set; }
        public bool HasTitle { get; set; }
        public double TitleX { get; set; }
        public double TitleY { get; set; }
        public double Height { get; set; } = 0.125;
    }

    public sealed class SheetSetJob
    {
        public string Template { get; set; } = string.Empty;
        public string Folder { get; set; } = string.Empty;
        public string Pattern { get; set; } = "{number}.dwg";
        public string Project { get; set; } = string.Empty;
        // What the per-sheet Date tag is set to - blank to leave the Date untouched.
        // One answer for the whole set, like Project.
        public string Date { get; set; } = string.Empty;
        // One match per tag the template carries, in the order the title block lists
        // them - guessed by name, editable on the form.
        public List<FieldMatch> Fields { get; } = new List<FieldMatch>();
        public TitleField PickFor { get; set; } = TitleField.Title;
        public TextSpots Spots { get; set; }
        public List<SheetRow> Rows { get; } = new List<SheetRow>();
        public TemplateRead Read { get; set; }
        public bool Replace { get; set; }

        // What the title block carries, worded for a person - derived from the fields
        // rather than stored, so it can never say one thing while the build does another.
        public string TitleBlockSummary()
        {
            // Fields are listed in enum order and each one once: Number, Title, Project, Date. Two
            // Date tags still read as "date".
            var words = Fields
                .Where(f => f.Field != TitleField.Leave)
                .Select(f => f.Field).Distinct().OrderBy(f => (int)f)
                .Select(f => FieldMatcher.Words(f).ToLowerInvariant().Replace("sheet ", string.Empty))
                .ToList();
            if (words.Count == 0) return string.Empty;
            // One field is given alone, and two or more join with commas and a final "and".
            return words.Count == 1 ? words[0]
                : string.Join(", ", words.Take(words.Count - 1)) + " and " + words[words.Count - 1];
        }
    }
}
