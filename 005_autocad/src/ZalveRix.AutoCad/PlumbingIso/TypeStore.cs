/*
 * Read walks the named-objects dictionary, then the sub-dictionary, then the Xrecord, all in an
 * open-close transaction, collects the record's text values and turns their joined string into
 * picks. A missing level, or an AutoCAD error on the way, gives an empty ordinal dictionary. Write
 * takes the document lock, creates the sub-dictionary and the record when they are absent, and
 * replaces the record's data with the picks' JSON split into chunks. The two methods share nothing
 * but the two names below.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using ZalveRix.Core.PlumbingIso;
using ZalveRix.Core.RoomExposure;
using ZalveRix.Ui.Diagnostics;
using GDict = Autodesk.AutoCAD.DatabaseServices.DBDictionary;

namespace ZalveRix.AutoCad.PlumbingIso
{
    // The Fixture types window's picks, kept with the drawing: a named dictionary in the
    // drawing's named-objects dictionary with one Xrecord of text chunks, which join back to
    // the picks' JSON. Read where the picks are needed and written when the window says OK.
    // A record that cannot be read is ignored with a line in the log.
    internal static class TypeStore
    {
        /// <summary>
        /// Read and Write look up the same two names, so a change to either string leaves picks
        /// written under the old name unread.
        /// </summary>
        private const string DictionaryName = "VELVIFEN_SETWISE_PLUMBING_ISO";
        private const string Key = "FIXTURE_TYPES";

        /// <summary>
        /// Tag keys compare ordinally, so tags that differ only in case are different picks. Only
        /// AutoCAD runtime exceptions become an empty result with a log line.
        /// </summary>
        public static Dictionary<string, RiserPart> Read(Database db)
        {
            try
            {
                using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    // The first missing level returns an empty dictionary without committing. The
                    // open-close transaction then just closes what it opened.
                    if (!((GDict)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead))
                        .Contains(DictionaryName))
                    {
                        return new Dictionary<string, RiserPart>(StringComparer.Ordinal);
                    }

                    GDict dictionary = (GDict)tr.GetObject(
                        ((GDict)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead)).GetAt(DictionaryName),
                        OpenMode.ForRead);
                    if (!dictionary.Contains(Key))
                    {
                        return new Dictionary<string, RiserPart>(StringComparer.Ordinal);
                    }

                    Xrecord record = (Xrecord)tr.GetObject(dictionary.GetAt(Key), OpenMode.ForRead);
                    List<string> pieces = new List<string>();
                    // Values with another DXF code, or values that are not strings, are skipped.
                    // The rest keep the record's order, which is the order TextChunks.Join needs
                    // to rebuild the JSON.
                    using (ResultBuffer? buffer = record.Data)
                    {
                        if (buffer != null)
                        {
                            foreach (TypedValue value in buffer)
                            {
                                if (value.TypeCode == (int)DxfCode.Text && value.Value is string piece)
                                {
                                    pieces.Add(piece);
                                }
                            }
                        }
                    }

                    tr.Commit();
                    return ZalveRix.Core.PlumbingIso.FixtureTypes.PicksFromJson(TextChunks.Join(pieces));
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception bad)
            {
                Log.Warn("Plumbing Isometric: could not read the fixture types from the drawing: " + bad.Message);
                return new Dictionary<string, RiserPart>(StringComparer.Ordinal);
            }
        }

        /// <summary>
        /// The record's whole data is replaced, so a pick missing from `picks` is also gone from
        /// the drawing afterwards.
        /// </summary>
        public static void Write(
            Autodesk.AutoCAD.ApplicationServices.Document doc,
            IReadOnlyDictionary<string, RiserPart> picks)
        {
            Database db = doc.Database;
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                GDict named = (GDict)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                GDict dictionary;
                if (named.Contains(DictionaryName))
                {
                    dictionary = (GDict)tr.GetObject(named.GetAt(DictionaryName), OpenMode.ForWrite);
                }
                else
                {
                    // The named-objects dictionary is opened for read and upgraded only when the
                    // sub-dictionary has to be added to it.
                    named.UpgradeOpen();
                    dictionary = new GDict();
                    named.SetAt(DictionaryName, dictionary);
                    tr.AddNewlyCreatedDBObject(dictionary, true);
                }

                Xrecord record;
                if (dictionary.Contains(Key))
                {
                    record = (Xrecord)tr.GetObject(dictionary.GetAt(Key), OpenMode.ForWrite);
                }
                else
                {
                    record = new Xrecord();
                    dictionary.SetAt(Key, record);
                    tr.AddNewlyCreatedDBObject(record, true);
                }

                TypedValue[] chunks = TextChunks.Split(ZalveRix.Core.PlumbingIso.FixtureTypes.PicksToJson(picks))
                    .Select(p => new TypedValue((int)DxfCode.Text, p)).ToArray();
                // When the split gives no chunks, one empty text value is written instead. Read
                // then joins a single empty piece.
                using (ResultBuffer buffer = new ResultBuffer(chunks.Length == 0
                    ? new[] { new TypedValue((int)DxfCode.Text, string.Empty) }
                    : chunks))
                {
                    record.Data = buffer;
                }

                tr.Commit();
            }
        }

    }
}
