using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ZalveRix.Core.Licensing;

namespace ZalveRix.Core.NumberSheets
{
    /// <summary>
    /// The whole job written down, in one small file kept in the folder of the picked
    /// drawings — a name every program already knows, so it is easy to find by hand.
    /// </summary>
    public sealed class NumberSet
    {
        public const string FileName = "Setwise-NumberSheets.json";

        /// <summary>An older name of the set file; still recognised so an older job is not started again.</summary>
        public const string LegacyFileName = "ScheduleLink-NumberSheets.json";
        public const string LastPicksFileName = "number-sheets-last-picks.json";

        /// <summary>The saved set in a folder: the current .json name first, then the old one. Null when neither is there.</summary>
        public static string SavedSetFile(string folder)
        {
            // The current name is tried before the legacy one, so when a folder holds both files
            // the current one is read.
            foreach (string candidate in new[] { FileName, LegacyFileName })
            {
                string path = Path.Combine(folder, candidate);
                if (File.Exists(path)) return path;
            }
            return null;
        }

        public bool XOnly { get; set; }
        public bool Combined { get; set; }

        /// <summary>The files as first picked, relative to the folder of the set when they are inside it (so the job does not break if the folder moves).</summary>
        public List<string> Files { get; } = new List<string>();

        /// <summary>The pick on the drawing that had to be open. Nothing here identifies a file: that is why a file path sits with every pick.</summary>
        public SheetTextPick X { get; set; } = new SheetTextPick();
        public SheetTextPick Y { get; set; } = new SheetTextPick();

        /// <summary>How the numbers look: the X text's look, and the Y text's when the two differ.</summary>
        public TextLook Look { get; set; } = new TextLook();
        public TextLook YLook { get; set; } = new TextLook();

        /// <summary>The number for the first sheet. The total is entered again every time, so a job cannot carry a wrong count over.</summary>
        public int StartAt { get; set; } = 1;
        public int Total { get; set; }

        /// <summary>True when the last-picks file (not this folder's own set) supplied the picks.</summary>
        public bool FromLastPicks { get; set; }

        /// <summary>
        /// XOnly overrides Combined: an X-only job never uses the combined number.
        /// </summary>
        public bool UsesCombined { get { return Combined && !XOnly; } }
        /// <summary>
        /// The Y pick is needed only when Y is written as separate text.
        /// </summary>
        public bool NeedsY { get { return !XOnly && !UsesCombined; } }
        public bool PicksDone { get { return X.IsSet && (!NeedsY || Y.IsSet); } }
        /// <summary>
        /// The total is required only when Y is written. StartAt may be 0. For example, XOnly with
        /// Total 0 and X picked is ready.
        /// </summary>
        public bool ReadyToRun { get { return PicksDone && (XOnly || Total > 0) && StartAt >= 0; } }

        /// <summary>The folder the set describes (the folder of its first file); null with no files.</summary>
        public string Folder { get { return Files.Count > 0 ? Path.GetDirectoryName(Files[0]) : null; } }

        /// <summary>The set file under the current name in the folder this set describes; null with no files.</summary>
        public string SetFilePath { get { return Folder != null ? Path.Combine(Folder, FileName) : null; } }

        /// <summary>A path relative to a folder when it lies inside it, else the path unchanged. Works whether or not the file exists. .NET Standard 2.0 has no Path.GetRelativePath, so the mechanism is rolled here.</summary>
        public static string Relative(string folder, string file)
        {
            try
            {
                // The folder must end in exactly one separator, or MakeRelativeUri treats its last
                // segment as a file name. Without it, "C:\Jobs\A" and "C:\Jobs\A\S1.dwg" give
                // "A/S1.dwg" instead of "S1.dwg". Trimming first stops "C:\Jobs\A\" from ending in
                // two separators.
                string folderWithSeparator = folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string fullFolder = Path.GetFullPath(folderWithSeparator);
                string fullFile = Path.GetFullPath(file);
                Uri folderUri = new Uri(fullFolder);
                Uri fileUri = new Uri(fullFile);
                // A file on another drive scheme or network host has no relative form, so
                // MakeRelativeUri would hand back an absolute URI. The path is kept as given
                // instead.
                if (!string.Equals(folderUri.Scheme, fileUri.Scheme, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(folderUri.Host, fileUri.Host, StringComparison.OrdinalIgnoreCase)) return file;
                // Uri escapes characters such as spaces ("Sheet%2001.dwg"), so the result is
                // unescaped back into a real file name.
                string relative = Uri.UnescapeDataString(folderUri.MakeRelativeUri(fileUri).ToString());
                // A rooted result means no relative form was found. An empty result means the file
                // is the folder itself. In both cases the original path is kept.
                if (Path.IsPathRooted(relative) || relative.Length == 0) return file;
                // URI paths use '/', so the result is turned back into this platform's separator.
                return relative.Replace('/', Path.DirectorySeparatorChar);
            }
            catch (Exception ex) when (ex is UriFormatException || ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException)
            {
                // Any path that Path or Uri rejects is stored exactly as given rather than failing
                // the save.
                return file;
            }
        }

        public string ToJson()
        {
            JsonObject o = new JsonObject();
            // The format marker. FromJson does not check it.
            o.Add("version", 1L);
            o.Add("xOnly", XOnly);
            List<object> files = new List<object>();
            string folder = Folder ?? string.Empty;
            // An empty folder means there are no files, or the first file has no parent directory.
            // The paths are then written as given.
            foreach (string f in Files) files.Add(folder.Length == 0 ? f : Relative(folder, f));
            o.Add("files", files);
            o.Add("x", PickToJson(X));
            o.Add("y", PickToJson(Y));
            o.Add("combined", Combined);
            // This is written as a long because FromJson accepts startAt only as a long.
            o.Add("startAt", (long)StartAt);
            // The total is not written: the operator enters it fresh for every job,
            // so a stale count can never be carried over.
            o.Add("look", Look.ToJson());
            o.Add("yLook", YLook.ToJson());
            // The trailing newline ends the file with a line break.
            return LicenseJson.Indented(o) + "\n";
        }

        /// <param name="folder">The folder the set file was read from, for turning relative paths back into full ones.</param>
        public static NumberSet FromJson(string json, string folder)
        {
            try
            {
                // A document whose root is not an object gives null, the same as a parse failure.
                JsonObject o = LicenseJson.Parse(json) as JsonObject;
                if (o == null) return null;
                NumberSet s = new NumberSet();
                object xOnly = o.Get("xOnly");
                // A missing or non-boolean value reads as false. The same rule applies to every
                // flag below.
                s.XOnly = xOnly is bool && (bool)xOnly;
                // The files as they were first picked; an old file without the list keeps the empty list.
                List<object> files = o.Get("files") as List<object>;
                if (files != null)
                    foreach (string f in files.OfType<string>().Where(f => f.Length > 0))
                        s.Files.Add(Path.IsPathRooted(f) ? f : Path.GetFullPath(Path.Combine(folder, f)));
                s.X = PickFromJson(o.Get("x") as JsonObject);
                s.Y = PickFromJson(o.Get("y") as JsonObject);
                object combined = o.Get("combined");
                s.Combined = combined is bool && (bool)combined;
                object startAt = o.Get("startAt");
                // Only a whole number from 0 to 99999 is taken. Anything else, including a missing
                // value, a negative one or a fraction, falls back to 1.
                s.StartAt = startAt is long && (long)startAt >= 0 && (long)startAt < 100000 ? (int)(long)startAt : 1;
                // The total is not restored: every job counts the drawings afresh.
                s.Look = TextLook.FromJson(o.Get("look") as JsonObject);
                s.YLook = TextLook.FromJson(o.Get("yLook") as JsonObject);
                return s;
            }
            catch (FormatException) { return null; }
        }

        /// <summary>Keeps the last picks somewhere outside the drawings' folders, so a job started later, in another folder, can offer them. A record that cannot be written is simply skipped.</summary>
        public void RememberPicks(string recordFile)
        {
            try
            {
                // Without an X pick there is nothing worth offering later. The previous record is
                // then left as it was.
                if (!X.IsSet) return;
                // The kept copy has no files, and StartAt and XOnly stay at their defaults. The
                // record therefore carries only the picks, their looks and the combined flag.
                NumberSet kept = new NumberSet { X = X, Y = Y, Look = Look, YLook = YLook, Combined = Combined };
                string dir = Path.GetDirectoryName(recordFile);
                // A bare file name has an empty directory part. Directory.CreateDirectory would
                // throw on it, so the call is skipped.
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(recordFile, kept.ToJson());
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException) { }
        }

        /// <summary>Takes the picks from the last-picks file into this job when the job has none of its own, flagged so the window still asks for the drawing that holds them. Returns true when picks were taken.</summary>
        public bool UseLastPicks(string recordFile)
        {
            try
            {
                // A job that already has its own X pick is never overwritten by the record.
                if (X.IsSet || !File.Exists(recordFile)) return false;
                // The record holds no file list, so the folder given here only matters if an entry
                // was added by hand.
                NumberSet other = FromJson(File.ReadAllText(recordFile), Path.GetDirectoryName(recordFile) ?? string.Empty);
                // Nothing is assigned until the record has parsed and holds an X pick. A bad
                // record therefore leaves this job unchanged.
                if (other == null || !other.X.IsSet) return false;
                X = other.X;
                Y = other.Y;
                Look = other.Look;
                YLook = other.YLook;
                Combined = other.Combined;
                // This flag keeps the taken picks apart from picks that came from this folder's
                // own set.
                FromLastPicks = true;
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException) { return false; }
        }

        private static JsonObject PickToJson(SheetTextPick p)
        {
            JsonObject o = new JsonObject();
            o.Add("layout", p.Layout);
            o.Add("layer", p.Layer);
            o.Add("kind", p.Kind.ToString());
            // "R" with the invariant culture round-trips the exact double. It also stops a
            // decimal-comma culture from writing "12,5". The values are stored as strings and read
            // back by Number.
            o.Add("x", p.X.ToString("R", CultureInfo.InvariantCulture));
            o.Add("y", p.Y.ToString("R", CultureInfo.InvariantCulture));
            o.Add("height", p.Height.ToString("R", CultureInfo.InvariantCulture));
            o.Add("file", p.File);
            o.Add("inTitleBlock", p.InTitleBlock);
            return o;
        }

        private static SheetTextPick PickFromJson(JsonObject o)
        {
            SheetTextPick p = new SheetTextPick();
            if (o == null) return p;
            p.Layout = o.Get("layout") as string ?? string.Empty;
            p.Layer = o.Get("layer") as string ?? string.Empty;
            SheetTextKind kind;
            string kindName = o.Get("kind") as string;
            // Enum.TryParse also accepts numeric strings such as "7". IsDefined rejects values
            // with no named member. An unknown or missing kind leaves the default.
            if (Enum.TryParse(kindName, false, out kind) && Enum.IsDefined(typeof(SheetTextKind), kind)) p.Kind = kind;
            p.X = Number(o.Get("x"));
            p.Y = Number(o.Get("y"));
            p.Height = Number(o.Get("height"));
            p.File = o.Get("file") as string ?? string.Empty;
            object inTb = o.Get("inTitleBlock");
            p.InTitleBlock = inTb is bool && (bool)inTb;
            return p;
        }

        private static double Number(object text)
        {
            string s = text as string;
            double value;
            // A missing, non-text, unparsable, NaN or infinite value becomes 0, so no such value
            // reaches a pick.
            return s != null && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && !double.IsNaN(value) && !double.IsInfinity(value)
                ? value
                : 0;
        }
    }

    /// <summary>
    /// What is wrong with a drawing file on its own, before any picks: gone, read-only,
    /// locked, or open in AutoCAD.
    /// </summary>
    public sealed class SheetFileState
    {
        public string Path { get; set; } = string.Empty;
        /// <summary>
        /// This defaults to true, so a state that is never filled in does not report the file as
        /// gone.
        /// </summary>
        public bool Exists { get; set; } = true;
        public bool ReadOnly { get; set; }
        public bool Locked { get; set; }
        /// <summary>The matching drawing is open in the running AutoCAD session.</summary>
        public bool OpenInAutoCad { get; set; }

        /// <summary>What the read established about it.</summary>
        public SheetLayoutRead Read { get; set; }

        /// <summary>A fingerprint of the file as it is read. Empty where the file could not be reached.</summary>
        public string Stamp { get; set; } = string.Empty;
        /// <summary>Who opened the drawing.</summary>
        public OpenOrigin OpenedBy { get; set; }
    }

    /// <summary>
    /// One row of the numbered set: a drawing, its state, the numbers it has now and
    /// the numbers it gets.
    /// </summary>
    public sealed class SheetRow
    {
        public int Position { get; set; }

        /// <summary>The drawing's file name: the full path is too wide for the grid.</summary>
        public string FileName { get { return System.IO.Path.GetFileName(Path); } }
        public int XAfter { get; set; }
        public int YAfter { get; set; }

        public SheetStatus Status { get; set; }
        /// <summary>What the file on disk currently numbers the drawing as (its X text, its Y text). Empty where the drawing has no such text yet.</summary>
        public string XNow { get; set; } = string.Empty;
        public string YNow { get; set; } = string.Empty;
        /// <summary>The layout on that drawing that holds the numbers.</summary>
        public string Layout { get; set; } = string.Empty;
        public string XHandle { get; set; } = string.Empty;
        public string YHandle { get; set; } = string.Empty;

        /// <summary>A fingerprint of the drawing file, re-read before editing so a file
        /// saved in the meantime is checked again rather than edited from a list that is now out of date.</summary>
        public string Stamp { get; set; } = string.Empty;

        /// <summary>What kind of text each number is, so a copied number keeps the type of the original.</summary>
        public SheetTextKind XKind { get; set; }
        public SheetTextKind YKind { get; set; }
        /// <summary>The scale of the drawing's own format, so copied text takes its own paper size.</summary>
        public double HeightScale { get; set; } = 1;

        /// <summary>What the planner said about this drawing, in the words the operator sees. Empty when there is nothing to add.</summary>
        public string Detail { get; set; } = string.Empty;
        public bool IsReady { get { return Status == SheetStatus.Ready; } }
        /// <summary>A new number is added on this sheet from the pick, rather than an existing one changed.</summary>
        public bool AddMode { get; set; }
        /// <summary>Per sheet, not per plan: one number can be missing while the other exists.</summary>
        public bool XNew { get; set; }
        public bool YNew { get; set; }
        /// <summary>This sheet takes one running number rather than a separate X and Y. Copied from the plan.</summary>
        public bool Combined { get; set; }
        /// <summary>This sheet's numbers are deleted rather than written.</summary>
        public bool Remove { get; set; }
        /// <summary>Whether the Y number is removed as well.</summary>
        public bool RemoveY { get; set; }
        /// <summary>Where a new number would go.</summary>
        public (double X, double Y) XAt { get; set; }
        public (double X, double Y) YAt { get; set; }
        /// <summary>The text's rotation.</summary>
        public double Rotation { get; set; }

        /// <summary>The sheet's layout turned out to hold no title block, so a new number may land where the drawing's own numbers do not live.</summary>
        public bool NoTitleBlock { get; set; }

        /// <summary>A ready sheet that gets a new number although its layout holds no title block, and so needs checking.</summary>
        public bool CheckNoTitleBlock { get { return IsReady && !Remove && AddMode && NoTitleBlock && (XNew || YNew); } }

        public string Path { get; set; } = string.Empty;

        /// <summary>One line the operator can read in the sheet list; the Detail field carries the words.</summary>
        public string StatusText
        {
            get
            {
                if (IsReady && Remove) return "Will remove";
                // A sheet counts as one text when the plan is combined or it gets no Y number
                // (YAfter 0). Only X's newness then decides the wording.
                if (IsReady && AddMode) return NumberSheetsText.AddStatus(XNew, YNew, Combined || YAfter == 0) + (CheckNoTitleBlock ? ". No title block on its layout: check" : string.Empty);
                return NumberSheetsText.Status(Status) + (Detail.Length > 0 ? " (" + Detail + ")" : string.Empty);
            }
        }
    }

    /// <summary>The whole plan: process control plus one row per drawing, with the overwrite preview built in.</summary>
    public sealed class NumberPlan
    {
        public bool XOnly { get; set; }
        public bool AddMissing { get; set; }

        /// <summary>The picked number is one running figure for the set, not an X and a Y.</summary>
        public bool Combined { get; set; }
        /// <summary>How many ready sheets get a new number text.</summary>
        public int AddCount { get { return Rows.Count(r => r.IsReady && (r.XNew || r.YNew)); } }
        /// <summary>How the new text looks.</summary>
        public TextLook Look { get; set; } = new TextLook();
        public TextLook YLook { get; set; } = new TextLook();

        /// <summary>The picked spots of the X and Y numbers.</summary>
        public SheetTextPick XSpot { get; set; } = new SheetTextPick();
        public SheetTextPick YSpot { get; set; } = new SheetTextPick();

        public List<SheetRow> Rows { get; } = new List<SheetRow>();

        public int Total { get { return Rows.Count; } }
        public int ReadyCount { get { return Rows.Count(r => r.IsReady); } }
        /// <summary>
        /// Every row that is not Ready counts here, whatever its status.
        /// </summary>
        public int AttentionCount { get { return Rows.Count - ReadyCount; } }

        /// <summary>There is something to do, and either nothing is wrong or the ready sheets can be numbered with the problems set aside.</summary>
        public bool CanApply(bool skipProblems) { return Rows.Count > 0 && (AttentionCount == 0 || (skipProblems && ReadyCount > 0)); }

        /// <summary>One sentence for the operator: how many ready, the rest.</summary>
        public string Summary(bool skipProblems)
        {
            // The counts match CanApply. For example, 5 rows with 2 problems read "2 sheets need
            // attention and will be skipped" only when skipProblems is true.
            if (Rows.Count == 0) return "Add the drawings of the set first.";
            if (AttentionCount == 0) return (Rows.Count == 1 ? "1 sheet is ready." : Rows.Count + " sheets are ready.") + NumberSheetsText.NoTitleBlockNote(this);
            int n = AttentionCount;
            string why = " (" + NumberSheetsText.Problems(this) + ")";
            return skipProblems
                ? (n == 1 ? "1 sheet needs attention" : n + " sheets need attention") + " and will be skipped" + why + "."
                : (n == 1 ? "1 sheet needs attention" : n + " sheets need attention") + why + ". " + (n == 1 ? "Fix it" : "Fix them") + ", or tick Skip problem sheets.";
        }

        /// <summary>There is something to take out: at least one sheet carries a number, at X or Y.</summary>
        public bool HasNumbers { get { return Rows.Any(r => r.XHandle.Length > 0 || r.YHandle.Length > 0); } }
    }

    public static class NumberSheetsText
    {
        /// <summary>The label of the option that keeps the numbers.</summary>
        public const string KeepNumbers = "Keep the numbers";

        /// <summary>What the remove row says.</summary>
        public const string RemoveNumbersTip = "Deletes the number text at the X spot (and the Y spot) on every sheet in the list, with a backup first. Not an undo: to put back the last run, use Undo last run.";

        // Shown on the window so the start-at number and the picking behave the way
        // people expect.
        public const string NumbersHelp = "The first sheet in the list gets the Start at number, the next one more, and so on. Type the total every time; it is not remembered.";
        public const string PickCopiesNote = "The text you click is copied exactly to every sheet: its spot, alignment, size, font, layer and color. Make sure it is right before you pick it.";
        public const string PickHelp = "Click a sheet number on a sheet in the list or on another drawing. Sheets with a number at that spot get it changed; sheets with none get a new number in the same spot and look.";

        public const string NoTitleBlock = "No title block on its layout: check";

        public const string XrefRefusal = "That text is in an attached drawing (xref), so this tool cannot change it. Choose 'Fill in X only' and type Y yourself.";

        public const string XOnlyExplanation = "Choose this if the total (Y) is in an attached title block (xref) or anywhere else this tool cannot change. Y will not be touched on any sheet.";

        /// <summary>Said on the window so the operator knows where the way back is.</summary>
        public const string UndoLater = "To put the old numbers back, open Number Sheets again and click Undo last run.";

        public static string Status(SheetStatus s)
        {
            switch (s)
            {
                case SheetStatus.Ready: return "Ready";
                case SheetStatus.NoX: return "No X text found";
                case SheetStatus.MultipleX: return "More than one X text found";
                case SheetStatus.XNotOneNumber: return "The X text does not hold exactly one number";
                case SheetStatus.NoY: return "No Y text found";
                case SheetStatus.MultipleY: return "More than one Y text found";
                case SheetStatus.YNotOneNumber: return "The Y text does not hold exactly one number";
                case SheetStatus.LayerOff: return "The text is on a layer that is off or frozen";
                case SheetStatus.LayoutNotFound: return "Layout not found";
                case SheetStatus.OpenInAutoCad: return "Open in AutoCAD";
                case SheetStatus.ReadOnly: return "Read-only";
                case SheetStatus.Locked: return "Locked by someone else";
                case SheetStatus.NotFound: return "File not found";
                case SheetStatus.Duplicate: return "In the list twice";
                case SheetStatus.NothingToRemove: return "No number to remove";
                case SheetStatus.TitleBlockNotFound: return "The title block is not attached on a layout of this sheet";
                default: return "The drawing could not be read";
            }
        }

        /// <summary>The problem sheets, named with what is wrong, capped so a long panel stays readable.</summary>
        public static string Problems(NumberPlan plan)
        {
            List<string> bad = plan.Rows.Where(r => !r.IsReady).Select(r => r.FileName + ": " + Lower(Status(r.Status))).ToList();
            const int Cap = 3;
            string head = string.Join("; ", bad.Take(Cap));
            // At most three sheets are named. For example, 5 problem sheets show three names
            // followed by "; and 2 more".
            return bad.Count <= Cap ? head : head + "; and " + (bad.Count - Cap) + " more";
        }

        /// <summary>
        /// Only the first character is lowered, so "No X text found" becomes "no X text found" and
        /// the inner "X" is kept.
        /// </summary>
        private static string Lower(string text) { return text.Length == 0 ? text : char.ToLowerInvariant(text[0]) + text.Substring(1); }

        /// <summary>The row's status, but if the set cannot be numbered yet the row reports the waiting instead of dwelling on what the picks may still change.</summary>
        public static string RowStatus(SheetRow row, NumberSet set)
        {
            // These statuses come from the file or the list itself, and picking cannot change
            // them. Every other status may still change once the picks are done, so it shows the
            // waiting message instead.
            if (set.PicksDone) return row.StatusText;
            switch (row.Status)
            {
                case SheetStatus.LayoutNotFound:
                case SheetStatus.OpenInAutoCad:
                case SheetStatus.ReadOnly:
                case SheetStatus.Locked:
                case SheetStatus.NotFound:
                case SheetStatus.Duplicate:
                case SheetStatus.NothingToRemove:
                    return row.StatusText;
                default:
                    return Waiting(set);
            }
        }

        /// <summary>What is waiting on the picks, in the operator's words. Empty once the picks are done.</summary>
        public static string Waiting(NumberSet set)
        {
            // X is asked for before Y, matching the order of the picks.
            if (!set.X.IsSet) return "Pick X first";
            // Y is asked for only when NeedsY is true, so X-only and combined jobs are done after
            // X.
            if (set.NeedsY && !set.Y.IsSet) return "Pick Y next";
            return string.Empty;
        }

        public static string UndoTitle(int count) { return "Undo last run: put back " + (count == 1 ? "1 drawing?" : count + " drawings?"); }

        /// <summary>What one confirmed Remove-numbers run did, in the operator's words. done is the sheets whose numbers were deleted; skipped are the problem sheets left as they are.</summary>
        public static string Removed(int done, bool withY, IReadOnlyList<string> skipped)
        {
            string result = (withY ? "X and Y removed from " : "X removed from ") + (done == 1 ? "1 sheet." : done + " sheets.");
            if (skipped.Count > 0) result += " Not changed: " + string.Join(", ", skipped) + ".";
            return result;
        }

        public static string Undone(int restored, IReadOnlyList<string> failed, IReadOnlyList<string> skipped)
        {
            string result = "Put " + (restored == 1 ? "1 drawing" : restored + " drawings") + " back.";
            // A drawing open in AutoCAD is named as skipped, not as one that could not be restored.
            if (skipped.Count > 0) result += " Open in AutoCAD, so not put back: " + string.Join(", ", skipped) + ". Close " + (skipped.Count == 1 ? "it" : "them") + " and undo again.";
            if (failed.Count > 0) result += " Could not restore: " + string.Join(", ", failed) + ".";
            return result;
        }

        /// <summary>The note appended to the summary naming the sheets that take a number although their layout holds no title block. Empty when there are none.</summary>
        public static string NoTitleBlockNote(NumberPlan plan)
        {
            List<SheetRow> no = plan.Rows.Where(r => r.CheckNoTitleBlock).ToList();
            if (no.Count == 0) return string.Empty;
            List<string> names = no.Take(3).Select(r => r.FileName).ToList();
            // This uses the same cap of three names as Problems. For example, 5 sheets give three
            // names plus "2 more".
            int more = no.Count - 3;
            if (more > 0) names.Add(more + " more");
            return " " + (no.Count == 1 ? "1 sheet has" : no.Count + " sheets have") + " no title block on " + (no.Count == 1 ? "its" : "their") + " layout and " + (no.Count == 1 ? "gets" : "get") + " a number anyway: check " + (no.Count == 1 ? "it" : "them") + " (" + string.Join(", ", names) + ").";
        }

        /// <summary>What an add-mode sheet row will do, for the status line.</summary>
        public static string AddStatus(bool xNew, bool yNew, bool oneText)
        {
            if (oneText)
            {
                // One text: only whether X is new matters.
                return xNew ? "Will add" : "Will change";
            }
            if (xNew && yNew) return "Will add";
            if (!xNew && !yNew) return "Will change";
            // Exactly one of the two is new here.
            return xNew ? "Will add X, change Y" : "Will change X, add Y";
        }

        public static string Finished(int done, int total, bool xOnly, IReadOnlyList<string> skipped = null, int added = 0)
        {
            string drawings = done == 1 ? "1 sheet" : done + " sheets";
            string result = xOnly
                ? "X filled in on " + drawings + ". Y was not changed (you chose X only)."
                : "X and Y filled in on " + drawings + ". Y is " + total.ToString(CultureInfo.InvariantCulture) + ".";
            if (added > 0) result += " New number text was added on " + (added == 1 ? "1 sheet." : added + " sheets.");
            if (skipped != null && skipped.Count > 0) result += " Skipped: " + string.Join(", ", skipped) + ".";
            return result;
        }
    }
}
