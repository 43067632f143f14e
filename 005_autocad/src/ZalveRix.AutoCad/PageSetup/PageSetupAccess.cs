/*
 * Reads page setups out of drawings, copies one picked setup into drawings, and checks the saved
 * result. Reading opens a drawing from disk into a database with no document, walks its layout and
 * plot-settings dictionaries, and turns each setup into a PageSetupInfo whose Fingerprint joins
 * every plot field into one string. Writing needs Prepare first: it copies the picked setup into
 * the _template field, and ApplyTo refuses to run unless that template was made for the same setup
 * name. Write applies the template to a drawing and saves a copy, and Verify then reopens both
 * files and compares snapshots built from the same fingerprints.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using ZalveRix.Ui.Diagnostics;
using ZalveRix.Core.PageSetup;

namespace ZalveRix.AutoCad.PageSetup
{
    /// <summary>
    /// The AutoCAD side of the batch page setup: reading the page setups a drawing
    /// defines, and writing one page setup, under the name it was picked under,
    /// into a drawing and onto each chosen layout.
    /// </summary>
    internal sealed class PageSetupAccess : IPageSetupDrawingAccess, IDisposable
    {
        /// <summary>
        /// Copy of the picked setup that is never added to any drawing, so it stays usable after
        /// the source database is closed; this object owns it and DisposeTemplate releases it.
        /// </summary>
        private PlotSettings _template;
        /// <summary>
        /// Setup name the template was made for; it is empty whenever there is no template, which
        /// is how ApplyTo tells a missing or failed Prepare apart.
        /// </summary>
        private string _templateFor = string.Empty;

        /// <summary>Reads the page setups of a drawing on disk - read only, taking no lock on it.</summary>
        public DrawingSetupRead Read(string path)
        {
            // Only AutoCAD runtime exceptions are caught and become the result's Problem; any
            // other exception reaches the caller.
            try
            {
                using (var db = Open(path))
                {
                    // An empty source file is recorded on the setups, unlike ReadSetupsFrom, which
                    // records the path.
                    return Read(db, string.Empty);
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                return new DrawingSetupRead { Problem = ex.Message };
            }
        }

        /// <summary>
        /// Reads the page setups a drawing defines - every named plot setting in its
        /// dictionary, and each layout's and its own - from a drawing on disk.
        /// </summary>
        public DrawingSetupRead ReadSetupsFrom(string path)
        {
            try
            {
                using (var db = Open(path))
                {
                    // The path is stored on each setup as SourceFile, which Prepare later reopens
                    // to copy the setup out.
                    return Read(db, path);
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                return new DrawingSetupRead { Problem = ex.Message };
            }
        }

        /// <summary>
        /// Used by both disk readers and by the host for the open drawing, so the caller owns db
        /// and any lock it needs. The open-close transaction only reads and is never committed.
        /// </summary>
        internal static DrawingSetupRead Read(Database db, string sourceFile)
        {
            var read = new DrawingSetupRead();
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                var layoutDictionary = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
                foreach (DBDictionaryEntry entry in layoutDictionary)
                {
                    var layout = (Layout)tr.GetObject(entry.Value, OpenMode.ForRead);
                    // Model space is left out, so Layouts holds paper-space layouts only.
                    if (layout.ModelType)
                    {
                        continue;
                    }
                    read.Layouts.Add(new LayoutSetupInfo
                    {
                        Name = layout.LayoutName,
                        SetupName = layout.PlotSettingsName ?? string.Empty,
                        Fingerprint = Fingerprint(layout),
                        TabOrder = layout.TabOrder,
                    });
                }
                // Sorting by TabOrder puts layouts in the order of the drawing's tabs; for
                // example, tab orders 2, 1, 3 come out as 1, 2, 3.
                read.Layouts.Sort((a, b) => a.TabOrder.CompareTo(b.TabOrder));

                foreach (var plot in NamedSetups(db, tr))
                {
                    var info = Info(plot);
                    info.SourceFile = sourceFile;
                    read.Setups.Add(info);
                }
                // Setups are listed by name, ignoring case under the current culture.
                read.Setups.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
            }
            return read;
        }

        /// <summary>The named (non-model) page setups in a drawing's dictionary.</summary>
        private static IEnumerable<PlotSettings> NamedSetups(Database db, Transaction tr)
        {
            // A drawing with no plot-settings dictionary yields nothing rather than reading a null
            // id.
            if (db.PlotSettingsDictionaryId.IsNull)
            {
                yield break;
            }
            var dictionary = (DBDictionary)tr.GetObject(db.PlotSettingsDictionaryId, OpenMode.ForRead);
            foreach (DBDictionaryEntry entry in dictionary)
            {
                // Entries that are not PlotSettings, and model-space setups, are skipped. As an
                // iterator, this runs only while the caller enumerates it, so tr must still be
                // open at that point.
                if (tr.GetObject(entry.Value, OpenMode.ForRead) is PlotSettings ps && !ps.ModelType)
                {
                    yield return ps;
                }
            }
        }

        /// <summary>The named page setup by that name in a drawing, or null.</summary>
        private static PlotSettings FindSetup(Database db, Transaction tr, string name)
        {
            // Names match ignoring case, so asking for "a4" finds a setup named "A4"; if several
            // match, the first in dictionary order wins.
            return NamedSetups(db, tr).FirstOrDefault(p =>
                string.Equals(p.PlotSettingsName, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>What a page setup amounts to, for the picker to tell them apart by.</summary>
        internal static PageSetupInfo Info(PlotSettings ps)
        {
            // Printer and PlotStyle go through OrNone and Paper through Paper, so a blank value in
            // any of them shows as "None".
            return new PageSetupInfo
            {
                Name = ps.PlotSettingsName ?? string.Empty,
                Printer = OrNone(ps.PlotConfigurationName),
                Paper = Paper(ps.CanonicalMediaName),
                PlotStyle = OrNone(ps.CurrentStyleSheet),
                Scale = Scale(ps),
                PlotArea = Area(ps),
                Fingerprint = Fingerprint(ps),
            };
        }

        private static string OrNone(string text)
        {
            // Blank text and "None" in any casing both become exactly "None"; for example, "none"
            // shows as "None".
            return string.IsNullOrWhiteSpace(text) || string.Equals(text, "None", StringComparison.OrdinalIgnoreCase)
                ? "None"
                : text;
        }

        /// <summary>
        /// The media's name as shown to the user - the canonical media name with
        /// its underscores turned into spaces.
        /// </summary>
        internal static string Paper(string canonical)
        {
            // For example, "A4_Portrait" becomes "A4 Portrait", and a blank name becomes "None".
            return string.IsNullOrWhiteSpace(canonical) ? "None" : canonical.Replace('_', ' ');
        }

        private static string Scale(PlotSettings ps)
        {
            if (ps.UseStandardScale)
            {
                // AutoCAD's standard scale value for "Fit to paper" is 0 (the
                // StdScaleType enum).
                if (ps.StdScaleType == StdScaleType.ScaleToFit)
                {
                    return "Fit to paper";
                }
                // Every other standard scale is shown from StdScale through Ratio.
                return Ratio(ps.StdScale);
            }
            var cs = ps.CustomPrintScale;
            // A custom numerator of 1 over a denominator of 50 shows as "1:50"; a denominator of
            // zero or less shows as "Custom".
            return cs.Denominator > 0 ? Num(cs.Numerator) + ":" + Num(cs.Denominator) : "Custom";
        }

        /// <summary>A paper unit to drawing unit value as the "Scale" field shows it - "1:2", "2:1"; 1.0 is 1:1.</summary>
        private static string Ratio(double value)
        {
            // Zero or a negative value cannot form a ratio, so it shows as "Custom".
            if (value <= 0)
            {
                return "Custom";
            }
            // A value of 1 or more goes on the left, so 2 gives "2:1"; a smaller value is
            // inverted, so 0.5 gives 1 / 0.5 = 2, shown as "1:2".
            return value >= 1 ? Num(value) + ":1" : "1:" + Num(1 / value);
        }

        private static string Num(double v)
        {
            // Up to four decimals with trailing zeros dropped and a dot separator whatever the
            // culture: 1/3 gives "0.3333" and 2.0 gives "2".
            return v.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
        }

        private static string Area(PlotSettings ps)
        {
            switch (ps.PlotType)
            {
                case PlotType.Layout: return "Layout";
                case PlotType.Extents: return "Extents";
                case PlotType.Display: return "Display";
                case PlotType.Limits: return "Limits";
                // A view plot also names the view after the word "View".
                case PlotType.View: return "View " + ps.PlotViewName;
                case PlotType.Window: return "Window";
                // Any other plot type shows its enum name.
                default: return ps.PlotType.ToString();
            }
        }

        /// <summary>Everything a page setup holds, for comparing with one read back from disk.</summary>
        internal static string Fingerprint(PlotSettings ps)
        {
            // Fields are joined with '|' in a fixed order, so two fingerprints are equal only when
            // every listed field is equal. A Layout passes here as a PlotSettings, so layouts and
            // named setups can be compared directly.
            var sb = new StringBuilder();
            // Invariant culture writes numbers the same on any system culture, for example 0.5 as
            // "0.5" and never "0,5".
            void Add(object v) { sb.Append(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)).Append('|'); }
            Add(ps.PlotConfigurationName);
            Add(ps.CanonicalMediaName);
            Add(ps.CurrentStyleSheet);
            Add(ps.PlotType);
            Add(ps.PlotViewName);
            Add(ps.PlotRotation);
            Add(ps.PlotPaperUnits);
            Add(ps.UseStandardScale);
            Add(ps.StdScaleType);
            var cs = ps.CustomPrintScale;
            // Doubles are rounded to six decimals, so values that differ only beyond that, such as
            // 1.0000001 and 1.0, give the same text.
            Add(Math.Round(cs.Numerator, 6));
            Add(Math.Round(cs.Denominator, 6));
            Add(ps.PlotCentered);
            Add(Math.Round(ps.PlotOrigin.X, 6));
            Add(Math.Round(ps.PlotOrigin.Y, 6));
            // The window corners are always included, even when the plot type is not Window.
            var win = ps.PlotWindowArea;
            Add(Math.Round(win.MinPoint.X, 6));
            Add(Math.Round(win.MinPoint.Y, 6));
            Add(Math.Round(win.MaxPoint.X, 6));
            Add(Math.Round(win.MaxPoint.Y, 6));
            Add(ps.ScaleLineweights);
            Add(ps.PrintLineweights);
            Add(ps.PlotPlotStyles);
            Add(ps.ShowPlotStyles);
            Add(ps.PlotHidden);
            Add(ps.ShadePlot);
            return sb.ToString();
        }

        // ---- writing --------------------------------------------------------

        /// <summary>
        /// Reads the setup out of its source drawing - or, for "this drawing", out of
        /// the drawing open now - before anything is copied, so a source problem is
        /// found before any file is touched.
        /// </summary>
        public void Prepare(PageSetupInfo setup, Database currentDb)
        {
            // The earlier template is released first, so if this call throws, _templateFor stays
            // empty and ApplyTo refuses to run rather than use an older setup.
            DisposeTemplate();
            if (setup.FromThisDrawing)
            {
                // A setup from this drawing needs the live database, so without one there is
                // nothing to copy from.
                if (currentDb == null)
                {
                    throw new InvalidOperationException("the drawing open now could not be read");
                }
                _template = CopyOut(currentDb, setup.Name);
            }
            else
            {
                // The source drawing is only needed while copying; the template is a separate
                // object, so it is kept after db is disposed.
                using (var db = Open(setup.SourceFile))
                {
                    _template = CopyOut(db, setup.Name);
                }
            }
            // Set last, so the name only ever stands for a template that was actually copied.
            _templateFor = setup.Name;
        }

        /// <summary>
        /// Copies a named page setup out of a drawing into a fresh PlotSettings,
        /// keeping the name it was picked under.
        /// </summary>
        private static PlotSettings CopyOut(Database db, string name)
        {
            // The transaction is only read from and left uncommitted; the new PlotSettings is
            // never added to db.
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                // A setup removed or renamed since it was listed makes this throw, and Prepare
                // passes the exception on.
                var existing = FindSetup(db, tr, name)
                    ?? throw new InvalidOperationException(
                        "the page setup " + name + " is no longer in its drawing");
                // Passing false makes a paper-space setup, matching NamedSetups, which only
                // returns non-model setups.
                var ps = new PlotSettings(false);
                ps.CopyFrom(existing);
                // The name is taken from the matched setup, which may differ in letter case from
                // the requested name because FindSetup ignores case.
                ps.PlotSettingsName = existing.PlotSettingsName;
                return ps;
            }
        }

        /// <summary>Binds the stored setup under its own name, then onto every named layout.</summary>
        internal void ApplyTo(Database db, Transaction tr, PageSetupInfo setup, IReadOnlyList<string> layoutNames)
        {
            // The template must exist and must have been made for exactly this name, compared with
            // case, so a run never writes a setup prepared for another pick.
            var template = _template;
            if (template == null || !string.Equals(_templateFor, setup.Name, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("the page setup was not read before the run");
            }

            var plotSettings = FindSetup(db, tr, setup.Name);
            // A setup of the same name in any letter case is overwritten in place, so the
            // dictionary does not get a second entry for it.
            if (plotSettings != null)
            {
                plotSettings.UpgradeOpen();
                plotSettings.CopyFrom(template);
            }
            else
            {
                plotSettings = new PlotSettings(false);
                plotSettings.CopyFrom(template);
                // A new setup must be added to the dictionary and registered with the transaction
                // to become part of the drawing and be managed by tr.
                plotSettings.AddToPlotSettingsDictionary(db);
                tr.AddNewlyCreatedDBObject(plotSettings, true);
            }
            // The name is set after CopyFrom in both branches, so the setup ends up named exactly
            // as picked; for example, an existing "a4" becomes "A4" when "A4" was picked.
            plotSettings.PlotSettingsName = setup.Name;
            WarnForeignShadePlot(plotSettings, db);

            var layouts = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
            int matched = 0;
            foreach (DBDictionaryEntry entry in layouts)
            {
                var layout = (Layout)tr.GetObject(entry.Value, OpenMode.ForRead);
                // Model space is never changed, and layout names match ignoring case.
                if (layout.ModelType || !layoutNames.Any(n => string.Equals(n, layout.LayoutName, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }
                layout.UpgradeOpen();
                // Each layout copies the settings just written into this drawing's setup, and the
                // name then binds the layout to that setup.
                layout.CopyFrom(plotSettings);
                layout.PlotSettingsName = setup.Name;
                WarnForeignShadePlot(layout, db);
                matched++;
            }
            // Each listed name must match one layout. A missing name, or a name listed twice,
            // leaves matched short and the call throws; the throw comes before the caller commits,
            // so the transaction's changes are dropped.
            if (matched != layoutNames.Count)
            {
                throw new InvalidOperationException("only " + matched + " of the " + layoutNames.Count + " layouts were found");
            }
        }

        /// <summary>
        /// Logs a warning when a page setup's shade plot points at an object of
        /// another drawing.
        /// </summary>
        private static void WarnForeignShadePlot(PlotSettings ps, Database db)
        {
            // Any AutoCAD exception while checking the id is swallowed, so this check only logs
            // and never stops a run.
            try
            {
                if (!ps.ShadePlotId.IsNull && ps.ShadePlotId.Database != db)
                {
                    Log.Warn("Batch Page Setup: " + ps.PlotSettingsName + " points at a shaded plot style of another drawing.");
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
            }
        }

        /// <summary>
        /// Applies the prepared setup to a drawing read from sourcePath and saves the result to
        /// tempPath, without writing the file at sourcePath. Prepare must already have run on this
        /// instance.
        /// </summary>
        public void Write(string sourcePath, string tempPath, PageSetupInfo setup, IReadOnlyList<string> layouts)
        {
            try
            {
                using (var db = Open(sourcePath))
                {
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        ApplyTo(db, tr, setup, layouts);
                        tr.Commit();
                    }
                    // The save uses the drawing's original file version, so the copy keeps the
                    // source's format; it happens only after the transaction has committed.
                    db.SaveAs(tempPath, db.OriginalFileVersion);
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                // AutoCAD failures become InvalidOperationException with the original kept as the
                // inner exception, while an InvalidOperationException from ApplyTo passes through
                // unchanged.
                throw new InvalidOperationException(ex.Message, ex);
            }
        }

        /// <summary>
        /// The correctness rule: reopen the saved drawing and compare what it holds to
        /// what the original held - every layout's object count unchanged, the model
        /// space unchanged, every page setup's fingerprint unchanged except the picked
        /// setup bound onto the chosen layouts.
        /// </summary>
        public string Verify(string originalPath, string newPath, PageSetupInfo setup, IReadOnlyList<string> layouts)
        {
            try
            {
                // Both files are read afresh through Snapshot, so fingerprints compare like with
                // like. The result is null when all checks pass; otherwise it is the first
                // difference found.
                var original = Snapshot(originalPath);
                var written = Snapshot(newPath);
                // Layout names are matched ignoring case through the dictionary's comparer.
                if (original.Layouts.Count != written.Layouts.Count)
                {
                    return "the number of layouts changed";
                }
                foreach (var pair in original.Layouts)
                {
                    if (!written.Layouts.TryGetValue(pair.Key, out var now))
                    {
                        return "the layout " + pair.Key + " is missing";
                    }
                    if (now.Objects != pair.Value.Objects)
                    {
                        return "the layout " + pair.Key + " has " + now.Objects + " objects instead of " + pair.Value.Objects;
                    }
                    // A chosen layout must now carry the picked name and the picked fingerprint;
                    // its object count was already checked above like any other layout's.
                    if (layouts.Any(n => string.Equals(n, pair.Key, StringComparison.OrdinalIgnoreCase)))
                    {
                        if (!string.Equals(now.SetupName, setup.Name, StringComparison.OrdinalIgnoreCase))
                        {
                            return "the layout " + pair.Key + " does not have " + setup.Name;
                        }
                        if (!string.Equals(now.Fingerprint, setup.Fingerprint, StringComparison.Ordinal))
                        {
                            return "the layout " + pair.Key + " does not have the settings of " + setup.Name;
                        }
                    }
                    else if (!string.Equals(now.Fingerprint, pair.Value.Fingerprint, StringComparison.Ordinal)
                        || !string.Equals(now.SetupName, pair.Value.SetupName, StringComparison.Ordinal))
                    {
                        // A layout that was not chosen must keep both its fingerprint and its
                        // setup name, with the name compared with case here.
                        return "the layout " + pair.Key + " changed, and it should not have";
                    }
                }

                // Model space is compared by object count only.
                if (original.ModelObjects != written.ModelObjects)
                {
                    return "model space has " + written.ModelObjects + " objects instead of " + original.ModelObjects;
                }
                // The picked setup must be in the saved drawing with the fingerprint it had when
                // it was listed for the picker.
                if (!written.Setups.TryGetValue(setup.Name, out var bound) || !string.Equals(bound, setup.Fingerprint, StringComparison.Ordinal))
                {
                    return "the page setup " + setup.Name + " is not as picked";
                }
                // Every other setup of the original must still be present with the same
                // fingerprint; setups found only in the written file are not examined.
                foreach (var pair in original.Setups)
                {
                    if (string.Equals(pair.Key, setup.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    if (!written.Setups.TryGetValue(pair.Key, out var now) || !string.Equals(now, pair.Value, StringComparison.Ordinal))
                    {
                        return "the page setup " + pair.Key + " changed, and it should not have";
                    }
                }
                return null;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                // A file that cannot be reopened counts as a failed check instead of raising an
                // exception.
                return "the saved drawing could not be read back (" + ex.Message + ")";
            }
        }

        /// <summary>
        /// Counts each layout's entities by enumerating its block's object ids. The model layout's
        /// count goes to ModelObjects and the rest go into Layouts, keyed by name ignoring case.
        /// </summary>
        private static DrawingState Snapshot(string path)
        {
            var state = new DrawingState();
            using (var db = Open(path))
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                var layouts = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
                foreach (DBDictionaryEntry entry in layouts)
                {
                    var layout = (Layout)tr.GetObject(entry.Value, OpenMode.ForRead);
                    var block = (BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForRead);
                    int count = 0;
                    foreach (ObjectId ignored in block)
                    {
                        count++;
                    }
                    if (layout.ModelType)
                    {
                        state.ModelObjects = count;
                    }
                    else
                    {
                        state.Layouts[layout.LayoutName] = new LayoutState
                        {
                            SetupName = layout.PlotSettingsName ?? string.Empty,
                            Fingerprint = Fingerprint(layout),
                            Objects = count,
                        };
                    }
                }
                foreach (var ps in NamedSetups(db, tr))
                {
                    // A setup without a name is stored under the empty key, and a later setup
                    // whose name differs only in case replaces the earlier one.
                    state.Setups[ps.PlotSettingsName ?? string.Empty] = Fingerprint(ps);
                }
            }
            return state;
        }

        private static Database Open(string path)
        {
            // A database with no default contents and no document, filled only from the file.
            var db = new Database(false, true);
            try
            {
                // The file is opened for reading with sharing allowed for everyone, so other users
                // of the file are not locked out; no password is given.
                db.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, true, string.Empty);
                // CloseInput(true) loads the whole drawing into memory and lets go of the file, so
                // later reads and SaveAs do not need the file to stay open.
                db.CloseInput(true);
                return db;
            }
            catch
            {
                // A failed read disposes the database before rethrowing, so callers only ever
                // receive a fully read database.
                db.Dispose();
                throw;
            }
        }

        /// <summary>
        /// The state Verify compares between two files; both dictionaries ignore name case, so keys
        /// match however the names are cased.
        /// </summary>
        private sealed class DrawingState
        {
            public int ModelObjects;
            public readonly Dictionary<string, LayoutState> Layouts = new Dictionary<string, LayoutState>(StringComparer.OrdinalIgnoreCase);
            public readonly Dictionary<string, string> Setups = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        private sealed class LayoutState
        {
            public int Objects;
            public string SetupName = string.Empty;
            public string Fingerprint = string.Empty;
        }

        private void DisposeTemplate()
        {
            // With no template, this only resets the fields.
            _template?.Dispose();
            _template = null;
            _templateFor = string.Empty;
        }

        public void Dispose()
        {
            DisposeTemplate();
        }
    }
}
