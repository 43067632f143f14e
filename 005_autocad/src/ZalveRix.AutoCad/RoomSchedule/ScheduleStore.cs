/*
 * Stores room-schedule data inside the drawing database. Each schedule's query is a ScheduleSource
 * JSON string kept in an Xrecord in the extension dictionary of the Group that holds the
 * schedule's entities. FindSchedule goes from a picked entity through its persistent reactors to
 * such a group and reads the query back. A single drawing-wide plot scale lives in an Xrecord
 * inside a named dictionary. WritePlotScale checks ReadPlotScale first and writes only when the
 * value differs. Long text is split into DXF text values on write and joined again by Text on
 * read.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using ZalveRix.Core.PlumbingIso;
using ZalveRix.Core.RoomExposure;
using ZalveRix.Core.RoomSchedule;
using ZalveRix.Ui.Diagnostics;

namespace ZalveRix.AutoCad.RoomSchedule
{

    internal static class ScheduleStore
    {
        private const string DictionaryName = "VELVIFEN_SETWISE_ROOM_SCHEDULE";
        private const string ScaleKey = "PLOTSCALE";
        private const string SourceKey = "VELVIFEN_SETWISE_ROOMS_SOURCE";

        /// <summary>
        /// The caller's transaction must have the group open for write whenever its extension
        /// dictionary still has to be created.
        /// </summary>
        public static void WriteSource(Transaction tr, Group group, ScheduleSource source)
        {
            if (group.ExtensionDictionary.IsNull)
            {
                group.CreateExtensionDictionary();
            }

            var dictionary = (DBDictionary)tr.GetObject(group.ExtensionDictionary, OpenMode.ForWrite);
            var record = new Xrecord();
            // The JSON is cut into parts by TextChunks.Split, and each part is stored in order as
            // a DXF text value; Text reverses this with TextChunks.Join.
            using (var data = new ResultBuffer(TextChunks.Split(source.ToJson())
                .Select(part => new TypedValue((int)DxfCode.Text, part)).ToArray()))
            {
                record.Data = data;
            }

            // SetAt under the fixed key replaces any earlier record, so a group holds one source.
            dictionary.SetAt(SourceKey, record);
            tr.AddNewlyCreatedDBObject(record, true);
        }

        /// <summary>The schedule table a rectangle was drawn from — a balloon picked inside the
        /// schedule reads back to its own room query. Null for a table drawn some other way.</summary>
        public static (ObjectId Group, ScheduleSource Source)? FindSchedule(Database db, ObjectId picked)
        {
            // A null pick yields null without opening a transaction.
            if (picked.IsNull)
            {
                return null;
            }

            try
            {
                using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    if (!(tr.GetObject(picked, OpenMode.ForRead) is Entity entity))
                    {
                        return null;
                    }

                    // A group's member entities list that group among their persistent reactors,
                    // which is the link back from the pick to its schedule.
                    var groups = entity.GetPersistentReactorIds();
                    if (groups == null)
                    {
                        return null;
                    }

                    foreach (ObjectId reactorId in groups)
                    {
                        // Skips erased reactors, reactors that are not groups, and groups with no
                        // extension dictionary.
                        if (reactorId.IsErased ||
                            !(tr.GetObject(reactorId, OpenMode.ForRead) is Group group) ||
                            group.ExtensionDictionary.IsNull)
                        {
                            continue;
                        }

                        var dictionary = (DBDictionary)tr.GetObject(
                            group.ExtensionDictionary, OpenMode.ForRead);
                        if (!dictionary.Contains(SourceKey))
                        {
                            continue;
                        }

                        // A record that fails to parse gives null, and the search moves on to the
                        // next group.
                        var source = ScheduleSource.FromJson(Text(
                            (Xrecord)tr.GetObject(dictionary.GetAt(SourceKey), OpenMode.ForRead)));
                        if (source != null)
                        {
                            // The first group holding a readable source wins.
                            return (reactorId, source);
                        }
                    }

                    tr.Commit();
                }
            }
            catch (global::Autodesk.AutoCAD.Runtime.Exception ex)
            {
                Log.Warn("Room Schedule: could not read the picked schedule: " + ex.Message);
            }

            return null;
        }

        /// <summary>The drawing's balloon plot scale, so the rest of the drawing's labels (plumbing
        /// lines, rooms) can join it; null when the drawing has none recorded.</summary>
        public static string ReadPlotScale(Database db)
        {
            try
            {
                using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    var named = (DBDictionary)tr.GetObject(
                        db.NamedObjectsDictionaryId, OpenMode.ForRead);
                    if (!named.Contains(DictionaryName))
                    {
                        return null;
                    }

                    var dictionary = (DBDictionary)tr.GetObject(
                        named.GetAt(DictionaryName), OpenMode.ForRead);
                    if (!dictionary.Contains(ScaleKey))
                    {
                        return null;
                    }

                    var xrecord = (Xrecord)tr.GetObject(
                        dictionary.GetAt(ScaleKey), OpenMode.ForRead);
                    var text = Text(xrecord);
                    tr.Commit();
                    // The stored text counts only if IsoLabels accepts it as a scale, and it is
                    // returned in the name IsoLabels gives it; otherwise the drawing is treated as
                    // having no scale.
                    return IsoLabels.IsScale(text) ? IsoLabels.Scale(text).Name : null;
                }
            }
            catch (global::Autodesk.AutoCAD.Runtime.Exception ex)
            {
                Log.Warn("Room Schedule: could not read the plot scale from the drawing: " + ex.Message);
                return null;
            }
        }

        public static void WritePlotScale(global::Autodesk.AutoCAD.ApplicationServices.Document doc, string scale)
        {
            Database db = doc.Database;
            // Read before locking the document — the read opens its own transaction against the
            // same database, and the lock transaction below must not interleave with another.
            if (string.Equals(ReadPlotScale(db), scale, StringComparison.Ordinal))
            {
                return;
            }

            // The document is locked for the write, and the transaction is committed only after
            // the dictionary and record both exist.
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Opened for read first and upgraded only when our sub-dictionary must be added.
                var named = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                DBDictionary dictionary;
                if (named.Contains(DictionaryName))
                {
                    dictionary = (DBDictionary)tr.GetObject(named.GetAt(DictionaryName), OpenMode.ForWrite);
                }
                else
                {
                    named.UpgradeOpen();
                    dictionary = new DBDictionary();
                    named.SetAt(DictionaryName, dictionary);
                    tr.AddNewlyCreatedDBObject(dictionary, true);
                }

                Xrecord xrecord;
                // Reuses the existing record, so repeated writes keep a single scale entry.
                if (dictionary.Contains(ScaleKey))
                {
                    xrecord = (Xrecord)tr.GetObject(dictionary.GetAt(ScaleKey), OpenMode.ForWrite);
                }
                else
                {
                    xrecord = new Xrecord();
                    dictionary.SetAt(ScaleKey, xrecord);
                    tr.AddNewlyCreatedDBObject(xrecord, true);
                }

                // A null scale is stored as empty text.
                using (var data = new ResultBuffer(new TypedValue((int)DxfCode.Text, scale ?? string.Empty)))
                {
                    xrecord.Data = data;
                }

                tr.Commit();
            }
        }

        private static string Text(Xrecord xrec)
        {
            var parts = new System.Collections.Generic.List<string>();
            // The buffer returned by Data is disposed once its values are read.
            using (ResultBuffer data = xrec.Data)
            {
                if (data != null)
                {
                    foreach (TypedValue value in data)
                    {
                        // Only text values are kept; other type codes in the record are ignored.
                        if (value.TypeCode == (int)DxfCode.Text && value.Value is string part)
                        {
                            parts.Add(part);
                        }
                    }
                }
            }

            return TextChunks.Join(parts);
        }
    }
}
