using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.ApplicationServices;
using ZalveRix.Core.NumberSheets;
using ZalveRix.Ui.Diagnostics;
using _AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ZalveRix.AutoCad.NumberSheets
{
    /// <summary>The drawings AutoCAD has open, matched against a path under any of its
    /// spellings: the path is brought to its full, long and share form before comparing, next
    /// to the comparison of <c>SamePaths</c>. Also keeps the register of drawings the tool
    /// opened itself, and closes them when they are no longer needed.</summary>
    internal static class OpenDrawings
    {
        /// <summary>Windows' long form of a path, in place of any 8.3 short names.</summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int GetLongPathNameW(string shortPath, System.Text.StringBuilder longPath, int bufferLength);

        /// <summary>The network share a mapped drive letter points at.</summary>
        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetGetConnectionW(string localName, System.Text.StringBuilder remoteName, ref int length);

        /// <summary>One path at one spelling: the full path, the file's long name, and the share
        /// name its mapped letter points at. A path that cannot be made full is handed back as
        /// it was.</summary>
        internal static string Canonical(string path)
        {
            // Same treats an empty path as matching nothing.
            if (string.IsNullOrEmpty(path)) return string.Empty;
            string full;
            try { full = Path.GetFullPath(path); }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException)
            {
                // A path GetFullPath rejects is compared as given.
                return path;
            }
            try
            {
                var buffer = new System.Text.StringBuilder(1024);
                // On success the call returns the length without the terminator. When the buffer
                // is too small it returns the size needed, and on failure 0. In either of those
                // cases the full path is kept.
                int n = GetLongPathNameW(full, buffer, buffer.Capacity);
                if (n > 0 && n < buffer.Capacity) full = buffer.ToString();
                // A drive-letter path is rewritten to the share its letter is mapped to, if any.
                if (full.Length > 2 && full[1] == ':' && !full.StartsWith(@"\\", StringComparison.Ordinal))
                {
                    var remote = new System.Text.StringBuilder(1024);
                    int remoteLength = remote.Capacity;
                    // Success is 0. Example: "X:\Jobs\a.dwg", with X: mapped to "\\host\share\",
                    // becomes "\\host\share\Jobs\a.dwg". The trailing backslash is trimmed so it
                    // is not doubled.
                    if (WNetGetConnectionW(full.Substring(0, 2), remote, ref remoteLength) == 0 && remote.Length > 0)
                        full = remote.ToString().TrimEnd('\\') + full.Substring(2);
                }
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException || ex is ArgumentException)
            {
                // Without the helpers the full path stands as it is.
            }
            return full;
        }

        internal static bool Same(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            // The SamePaths comparison is tried first. Only when it fails are both paths
            // canonicalised and compared ignoring case.
            return SamePaths.Same(a, b)
                   || string.Equals(Canonical(a), Canonical(b), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The open, named AutoCAD drawing this path is, or null. Only looks.</summary>
        internal static Document Find(string path)
        {
            try
            {
                // Listing the documents can throw. That is logged and taken as not open.
                foreach (Document doc in _AcApp.DocumentManager)
                {
                    // A disposed or never-saved drawing has no file to match, so it is skipped.
                    if (doc.IsDisposed || !doc.IsNamedDrawing) continue;
                    if (Same(doc.Name, path)) return doc;
                }
            }
            catch (Exception ex) when (ex is global::Autodesk.AutoCAD.Runtime.Exception || ex is InvalidOperationException)
            {
                Log.Warn("Number Sheets could not list the open drawings: " + ex.Message);
            }
            return null;
        }

        /// <summary>Is this document still among the drawings AutoCAD lists as open?</summary>
        internal static bool IsStillOpen(Document doc)
        {
            try
            {
                if (doc == null || doc.IsDisposed) return false;
                foreach (Document open in _AcApp.DocumentManager)
                    if (ReferenceEquals(open, doc)) return true;
            }
            catch (Exception ex) when (ex is global::Autodesk.AutoCAD.Runtime.Exception || ex is InvalidOperationException)
            {
                Log.Warn("Number Sheets could not list the open drawings: " + ex.Message);
            }
            return false;
        }

        /// <summary>Is this the frontmost drawing?</summary>
        internal static bool IsActive(Document doc)
        {
            try { return ReferenceEquals(doc, _AcApp.DocumentManager.MdiActiveDocument); }
            catch (global::Autodesk.AutoCAD.Runtime.Exception) { return false; }
            catch (InvalidOperationException) { return false; }
        }

        /// <summary>Put this drawing frontmost again if it no longer is and is still listed
        /// open. Never activates a drawing that is no longer open.</summary>
        internal static bool MakeActive(Document doc, string why)
        {
            // The open check comes first, so a closed document is never made active.
            if (!IsStillOpen(doc)) return false;
            if (IsActive(doc)) return true;
            try { _AcApp.DocumentManager.MdiActiveDocument = doc; }
            catch (Exception ex) when (ex is global::Autodesk.AutoCAD.Runtime.Exception || ex is InvalidOperationException)
            {
                Log.Warn("Number Sheets could not switch back to " + doc.Name + " (" + why + "): " + ex.Message);
                return false;
            }
            Log.Info("Number Sheets switched back to " + doc.Name + " (" + why + ").");
            // The result is checked again, since setting the active document may not have taken.
            return IsActive(doc);
        }

        /// <summary>Whether a drawing is open at all, under whichever spelling AutoCAD holds it.</summary>
        internal static bool IsOpen(string path)
        {
            return Find(path) != null;
        }

        /// <summary>The register of every path the tool asked AutoCAD to open this session,
        /// canonicalised.</summary>
        internal static readonly ToolOpenedDrawings ByTool = new ToolOpenedDrawings();

        /// <summary>Remember a file the tool just opened for a pick.</summary>
        internal static void Opened(string path)
        {
            // Add returns false when the canonical path is already on the register.
            if (ByTool.Add(Canonical(path)))
                Log.Info("Number Sheets opened " + path + " (read-only, for the pick). Tool-opened drawings: " + ByTool.Count.ToString(CultureInfo.InvariantCulture) + ".");
            else
                Log.Info("Number Sheets: " + path + " was already on the list of drawings it opened.");
        }

        /// <summary>Close a document without saving. True only when AutoCAD no longer lists it;
        /// the drawing is then taken off the register.</summary>
        internal static bool Close(Document doc, string why)
        {
            // The name is read before closing, while the document can still be asked.
            var name = doc.Name;
            try { doc.CloseAndDiscard(); }
            catch (Exception ex) when (ex is global::Autodesk.AutoCAD.Runtime.Exception || ex is InvalidOperationException)
            {
                Log.Warn("Number Sheets could not close " + name + " (" + why + "): " + ex.Message);
                return false;
            }
            // A close that did not raise may still have left the drawing open.
            if (Find(name) != null)
            {
                Log.Warn("Number Sheets asked AutoCAD to close " + name + " (" + why + ") but it is still listed as open.");
                return false;
            }
            // The drawing leaves the register only once it is confirmed gone, under the same
            // canonical form Opened added.
            ByTool.Remove(Canonical(name));
            Log.Info("Number Sheets closed " + name + " (" + why + "). Tool-opened drawings left: " + ByTool.Count.ToString(CultureInfo.InvariantCulture) + ".");
            return true;
        }

        /// <summary>Settle the drawings the tool opened, as <see cref="ToolOpenedDrawings"/>
        /// decides: forgotten, left open, or closed without saving. Returns the file names of the
        /// drawings that could not be closed.</summary>
        internal static string[] Sweep(Document commandDocument, string inUseByPick, string reason)
        {
            var unclosed = new List<string>();
            foreach (var path in ByTool.Paths())
            {
                // A null document means the drawing is not open, and then every later fact passed
                // to Decide is false.
                var doc = Find(path);
                var decision = ToolOpenedDrawings.Decide(
                    doc != null,
                    inUseByPick != null && Same(inUseByPick, path),
                    doc != null && commandDocument != null && ReferenceEquals(doc, commandDocument),
                    doc != null && doc.IsReadOnly,
                    doc != null && HasUnsavedChanges(doc));
                switch (decision.Action)
                {
                    case SweepAction.Forget:
                        ByTool.Remove(path);
                        Log.Info("Number Sheets sweep (" + reason + "): " + path + " forgotten, " + decision.Reason + ".");
                        break;
                    case SweepAction.Keep:
                        Log.Info("Number Sheets sweep (" + reason + "): " + path + " left open, " + decision.Reason + ".");
                        break;
                    default:
                        // Only the file name of a drawing that stayed open is reported back.
                        if (!Close(doc, "sweep, " + reason)) unclosed.Add(Path.GetFileName(path));
                        break;
                }
            }
            return unclosed.ToArray();
        }

        /// <summary>Whether a drawing holds changes its file has not carried: the frontmost
        /// drawing through <see cref="HasChanges"/>, any other through the COM document's
        /// <c>Saved</c> property. A drawing that cannot be asked counts as unsaved.</summary>
        internal static bool HasUnsavedChanges(Document doc)
        {
            try
            {
                // DBMOD only speaks for the active drawing. Any other drawing is asked through its
                // COM document's Saved property, read late-bound.
                if (doc == _AcApp.DocumentManager.MdiActiveDocument) return HasChanges(doc);
                var acad = doc.GetAcadDocument();
                if (acad == null) return true;
                var saved = acad.GetType().InvokeMember("Saved",
                    System.Reflection.BindingFlags.GetProperty, null, acad, null);
                // Anything but a true bool counts as unsaved.
                return !(saved is bool wasSaved && wasSaved);
            }
            catch (Exception ex)
            {
                Log.Warn("Number Sheets could not tell whether " + doc.Name + " has unsaved changes, so it asks: " + ex.Message);
                // A drawing that cannot be asked counts as unsaved, so it is asked about rather
                // than discarded.
                return true;
            }
        }

        /// <summary>Save a drawing as it stands, then close it. True only when AutoCAD no longer
        /// lists it.</summary>
        internal static bool SaveAndClose(Document doc)
        {
            var name = doc.Name;
            // A read-only drawing is refused before any close, so it stays open.
            if (doc.IsReadOnly)
            {
                Log.Warn("Number Sheets cannot save " + name + ": it is read-only.");
                return false;
            }
            // Saved under its own name.
            try { doc.CloseAndSave(name); }
            catch (Exception ex) when (ex is global::Autodesk.AutoCAD.Runtime.Exception || ex is InvalidOperationException)
            {
                Log.Warn("Number Sheets could not save and close " + name + ": " + ex.Message);
                return false;
            }
            Log.Info("Number Sheets saved and closed " + name + " at the user's word.");
            // True only when AutoCAD no longer lists the drawing after the save and close.
            return Find(name) == null;
        }

        /// <summary>Whether the frontmost drawing has changes since its last save, read from the
        /// <c>DBMOD</c> system variable. False for any other drawing, or when the variable cannot
        /// be read.</summary>
        private static bool HasChanges(Document doc)
        {
            try
            {
                // The system variable belongs to the active drawing, so any other drawing gives
                // false here.
                if (doc != _AcApp.DocumentManager.MdiActiveDocument) return false;
                var db = _AcApp.GetSystemVariable("DBMOD");
                // Any non-zero DBMOD counts as changed. For example 1 gives true and 0 gives
                // false.
                return db != null
                    && Convert.ToInt32(db, CultureInfo.InvariantCulture) != 0;
            }
            catch (global::Autodesk.AutoCAD.Runtime.Exception) { return false; }
            catch (InvalidOperationException) { return false; }
            catch (FormatException) { return false; }
            catch (InvalidCastException) { return false; }
        }
    }
}
