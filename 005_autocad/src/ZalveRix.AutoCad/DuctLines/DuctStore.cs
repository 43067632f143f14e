/*
 * Saves and loads a duct setup in the drawing's named object dictionary, under one sub-dictionary
 * that holds a single Xrecord. Write turns the setup into text, splits it into chunks and stores
 * each chunk as a Text entry. It creates the sub-dictionary and the Xrecord on first use and
 * reuses them afterwards. Read gathers those Text entries in stored order, joins them and rebuilds
 * the setup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using AcRuntime = Autodesk.AutoCAD.Runtime;
using ZalveRix.Core.DuctLines;
using ZalveRix.Core.RoomExposure;
using ZalveRix.Ui.Diagnostics;

namespace ZalveRix.AutoCad.DuctLines
{
    /// <summary>
    /// The drawing's own copy of the Double-Line Duct setup: one Xrecord in the drawing's named
    /// object dictionary, so the run's choices are saved with the drawing and the workflow reopens
    /// exactly as left.
    /// </summary>
    internal static class DuctStore
    {
        private const string DictionaryName = "VELVIFEN_SETWISE_DOUBLE_LINE_DUCT";
        private const string SetupKey = "SETUP";

        /// <summary>The drawing's saved setup, or an empty one when there is none to read.</summary>
        public static DuctSetup Read(Database db)
        {
            try
            {
                using (var tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    var dict = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                    // If the drawing has no sub-dictionary or no record, Read returns a default
                    // setup, so a drawing that was never saved opens as empty instead of failing.
                    if (!dict.Contains(DictionaryName))
                        return new DuctSetup();
                    var panel = (DBDictionary)tr.GetObject(dict.GetAt(DictionaryName), OpenMode.ForRead);
                    if (!panel.Contains(SetupKey))
                        return new DuctSetup();
                    var xrec = (Xrecord)tr.GetObject(panel.GetAt(SetupKey), OpenMode.ForRead);
                    var chunks = new List<string>();
                    using (var rb = xrec.Data)
                    {
                        // Only string values coded as Text are kept, in buffer order; any other
                        // entry is skipped, so the join rebuilds only the chunks Write stored.
                        if (rb != null)
                            foreach (var value in rb)
                                if (value.TypeCode == (short)DxfCode.Text
                                    && value.Value is string chunk)
                                    chunks.Add(chunk);
                    }
                    tr.Commit();
                    return DuctSetup.FromText(TextChunks.Join(chunks));
                }
            }
            catch (AcRuntime.Exception ex)
            {
                // Only AutoCAD runtime exceptions are caught here; they are logged as a warning
                // and treated like a missing setup, while other exceptions propagate.
                Log.Warn("Double-Line Duct: could not read the setup from the drawing: " + ex.Message);
                return new DuctSetup();
            }
        }

        /// <summary>Save the setup into the drawing.</summary>
        public static void Write(Document doc, DuctSetup setup)
        {
            string text = setup.ToText();
            // An empty text writes nothing, so any setup already saved in the drawing stays as it
            // was.
            if (text.Length == 0)
                return;
            var db = doc.Database;
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                DBDictionary panel;
                if (nod.Contains(DictionaryName))
                {
                    panel = (DBDictionary)tr.GetObject(nod.GetAt(DictionaryName), OpenMode.ForWrite);
                }
                else
                {
                    // The named object dictionary was opened for read, so it must be upgraded
                    // before SetAt can add the new sub-dictionary to it.
                    nod.UpgradeOpen();
                    panel = new DBDictionary();
                    nod.SetAt(DictionaryName, panel);
                    tr.AddNewlyCreatedDBObject(panel, true);
                }
                Xrecord xrec;
                if (panel.Contains(SetupKey))
                {
                    xrec = (Xrecord)tr.GetObject(panel.GetAt(SetupKey), OpenMode.ForWrite);
                }
                else
                {
                    xrec = new Xrecord();
                    panel.SetAt(SetupKey, xrec);
                    tr.AddNewlyCreatedDBObject(xrec, true);
                }
                // Assigning Data replaces everything in the record, so chunks left over from a
                // longer earlier save do not remain to corrupt the next Read.
                using (var rb = new ResultBuffer(TextChunks.Split(text)
                           .Select(p => new TypedValue((short)DxfCode.Text, p))
                           .ToArray()))
                    xrec.Data = rb;
                tr.Commit();
            }
        }
    }
}
