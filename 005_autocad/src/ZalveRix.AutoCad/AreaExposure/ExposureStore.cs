using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using ZalveRix.Core.RoomExposure;
using ZalveRix.Ui.Diagnostics;

namespace ZalveRix.AutoCad.AreaExposure
{
    /// <summary>
    /// The drawing's own record of an Area and Exterior Exposure setup.
    /// Everything this tool decides lives under its own named dictionary in the drawing's named-objects
    /// dictionary, so it saves with the drawing and can be read back exactly. The strings kept here are
    /// the ones <see cref="ExposureSetup"/> and <see cref="RoomLog"/> already know how to read and write;
    /// the only thing this class does is put them where the drawing can be asked for them later.
    /// </summary>
    internal static class ExposureStore
    {
        // One dictionary for everything this command keeps, so a drawing that never used it carries none of it.
        private const string DictionaryName = "VELVIFEN_SETWISE_AREA_EXPOSURE";
        private const string SetupKey = "SETUP";
        private const string LogKey = "ROOM_LOG";

        /// <summary>The drawing's setup, as <see cref="ExposureSetup"/> reads it back.</summary>
        public static ExposureSetup ReadSetup(Database db) => ExposureSetup.FromJson(Read(db, SetupKey));

        /// <summary>The rooms logged so far, as <see cref="RoomLog"/> reads them back.</summary>
        public static RoomLog ReadLog(Database db) => RoomLog.FromJson(Read(db, LogKey));

        public static void WriteSetup(Document doc, ExposureSetup setup) => Write(doc, SetupKey, setup.ToJson());

        public static void WriteLog(Document doc, RoomLog log) => Write(doc, LogKey, log.ToJson());

        private static string Read(Database db, string key)
        {
            // Any failure is logged and returned as null, the same result as a missing dictionary
            // or key.
            try
            {
                using (var transaction = db.TransactionManager.StartOpenCloseTransaction())
                {
                    var named = (DBDictionary)transaction.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                    if (!named.Contains(DictionaryName)) return null;
                    var dict = (DBDictionary)transaction.GetObject(named.GetAt(DictionaryName), OpenMode.ForRead);
                    if (!dict.Contains(key)) return null;
                    var record = (Xrecord)transaction.GetObject(dict.GetAt(key), OpenMode.ForRead);
                    var chunks = new List<string>();
                    using (var buffer = record.Data)
                    {
                        if (buffer != null)
                            foreach (var item in buffer)
                                if (item.TypeCode == (int)DxfCode.Text && item.Value is string text)
                                    chunks.Add(text);
                    }
                    transaction.Commit();
                    return TextChunks.Join(chunks);
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Area and Exterior Exposure: could not read " + key + " from the drawing: " + ex.Message);
                return null;
            }
        }

        private static void Write(Document doc, string key, string text)
        {
            var db = doc.Database;
            // The lock is required when the database is changed from outside a command context.
            using (doc.LockDocument())
            using (var transaction = db.TransactionManager.StartTransaction())
            {
                var named = (DBDictionary)transaction.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                DBDictionary dict;
                if (named.Contains(DictionaryName))
                {
                    dict = (DBDictionary)transaction.GetObject(named.GetAt(DictionaryName), OpenMode.ForWrite);
                }
                else
                {
                    // The named-objects dictionary is opened for write only when this tool's
                    // dictionary must be added to it.
                    named.UpgradeOpen();
                    dict = new DBDictionary();
                    named.SetAt(DictionaryName, dict);
                    // New objects are handed to the transaction so they are committed with it, or
                    // discarded if Commit is never reached.
                    transaction.AddNewlyCreatedDBObject(dict, true);
                }

                Xrecord record;
                if (dict.Contains(key))
                {
                    record = (Xrecord)transaction.GetObject(dict.GetAt(key), OpenMode.ForWrite);
                }
                else
                {
                    record = new Xrecord();
                    dict.SetAt(key, record);
                    transaction.AddNewlyCreatedDBObject(record, true);
                }

                // The text is spread over several Text pairs, one per chunk; Read joins them back
                // in the same order.
                var pairs = TextChunks.Split(text).Select(p => new TypedValue((int)DxfCode.Text, p)).ToArray();
                // An empty split still stores one empty Text pair, so the record always holds at
                // least one item and Read joins it back to an empty string.
                using (var buffer = new ResultBuffer(pairs.Length == 0 ? new[] { new TypedValue((int)DxfCode.Text, "") } : pairs))
                    record.Data = buffer;
                // If an exception skips this, disposing the transaction aborts it and the drawing
                // keeps its previous record.
                transaction.Commit();
            }
        }

        /// <summary>
        /// The units the drawing is being built in, and whether this drawing already wrote that verdict
        /// down. The one place the status line and the confirm both read from.
        /// </summary>
        public static UnitsInUse Units(Database db) => DrawingUnits.Resolve(Insunits(db), ReadSetup(db).Units);

        /// <summary>
        /// Writes the user's units choice into the drawing's setup and, only if it moved the conversion
        /// factor, retraces the rooms the log already holds. Returns whether the setup was written.
        /// </summary>
        public static bool SaveUnits(Document doc, string code)
        {
            var db = doc.Database;
            var setup = ReadSetup(db);
            // An unknown code gives null, which clears any saved choice.
            var saved = DrawingUnits.ByCode(code)?.Code;
            // Unchanged setting: nothing is written and the log is left alone.
            if (string.Equals(setup.Units, saved, System.StringComparison.Ordinal)) return false;

            int insunits = Insunits(db);
            // This must be resolved before setup.Units is overwritten, or the old factor is lost.
            var from = DrawingUnits.Resolve(insunits, setup.Units);
            setup.Units = saved;
            WriteSetup(doc, setup);
            var to = DrawingUnits.Resolve(insunits, setup.Units);
            Log.Info(DrawingUnits.LogLine(insunits, to));
            // Rooms are retraced only when the factor actually changed and a north angle is set,
            // since Recompute needs that angle.
            if (to.UnitsPerFoot != from.UnitsPerFoot && setup.NorthAngle.HasValue)
            {
                var log = ReadLog(db);
                if (log.Entries.Count > 0)
                {
                    log.Recompute(setup.Outline, setup.NorthAngle.Value, to.UnitsPerFoot);
                    WriteLog(doc, log);
                }
            }
            return true;
        }

        /// <summary>The drawing's INSUNITS value, or 0 (Unitless) if the drawing cannot be read.</summary>
        public static int Insunits(Database db)
        {
            try { return (int)db.Insunits; }
            catch (Exception ex)
            {
                Log.Warn("Area and Exterior Exposure: INSUNITS could not be read: " + ex.Message);
                return 0;
            }
        }
    }
}
