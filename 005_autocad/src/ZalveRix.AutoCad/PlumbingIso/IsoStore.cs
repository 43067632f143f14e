using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using ZalveRix.Core.Align;
using ZalveRix.Core.PlumbingIso;
using ZalveRix.Core.RoomExposure;
using ZalveRix.Ui.Diagnostics;

namespace ZalveRix.AutoCad.PlumbingIso
{
    /// <summary>
    /// Persists the isometric WITH the drawing: the whole <see cref="IsoSetup"/> -
    /// the project's floors, the tree being worked on, nearby structures - as one
    /// Xrecord on the Named Objects Dictionary.
    /// </summary>
    /// <remarks>
    /// Diagrams are NOT stored here: each is a Group stamped with an
    /// <see cref="IsoSource"/>, written by <see cref="WriteSource"/>.
    /// </remarks>
    internal static class IsoStore
    {
        private const string DictionaryName = "VELVIFEN_SETWISE_PLUMBING_ISO";
        private const string SetupKey = "SETUP";

        /// <summary>The Xrecord a generated Group carries: WHICH pick made it and
        /// how, so a later visit to that building re-draws that pick.</summary>
        private const string SourceKey = "VELVIFEN_SETWISE_ISO_SOURCE";

        /// <summary>Stamps a generated diagram with the pick it came from
        /// (extension-dictionary Xrecord on its Group).</summary>
        public static void WriteSource(Transaction tr, Group group, IsoSource source)
        {
            // The extension dictionary must exist before it can be opened below, so a Group that
            // has never been stamped gets one here.
            if (group.ExtensionDictionary.IsNull)
                group.CreateExtensionDictionary();
            var dict = (DBDictionary)tr.GetObject(group.ExtensionDictionary, OpenMode.ForWrite);
            var xr = new Xrecord();
            // The JSON is stored as a run of Text values in order; FindDiagram joins every Text
            // value back in that same order.
            using (var data = new ResultBuffer(TextChunks.Split(source.ToJson())
                                .Select(p => new TypedValue((int)DxfCode.Text, p)).ToArray()))
                xr.Data = data;
            // One stamp per Group under a fixed key, so a second WriteSource on the same Group
            // takes that key again.
            dict.SetAt(SourceKey, xr);
            tr.AddNewlyCreatedDBObject(xr, true);
        }

        /// <summary>Finds the stamped diagram around a pick: the pick may be one of
        /// its symbols, a piping entity, or ANY label — the diagram is found through
        /// the groups that own the picked entity.</summary>
        public static (ObjectId groupId, IsoSource source)? FindDiagram(
            Database db, ObjectId picked)
        {
            // Only AutoCAD runtime exceptions become a warning and a null; any other exception
            // reaches the caller.
            try
            {
                // An open-close transaction: this is a read only.
                using var tr = db.TransactionManager.StartOpenCloseTransaction();
                var entity = tr.GetObject(picked, OpenMode.ForRead) as Entity;
                if (entity == null) return null;
                // A Group registers as a persistent reactor on each member, so these ids lead from
                // the picked entity to every Group that owns it. Other reactor objects are
                // filtered out below.
                var owners = entity.GetPersistentReactorIds();
                if (owners == null) return null;
                foreach (ObjectId oid in owners)
                {
                    // An erased Group is no longer a diagram, even if it is still listed as a
                    // reactor.
                    if (oid.IsErased) continue;
                    var g = tr.GetObject(oid, OpenMode.ForRead) as Group;
                    if (g == null) continue;
                    if (g.ExtensionDictionary.IsNull) continue;
                    var dict = (DBDictionary)tr.GetObject(g.ExtensionDictionary, OpenMode.ForRead);
                    if (!dict.Contains(SourceKey)) continue;
                    var xr = (Xrecord)tr.GetObject(dict.GetAt(SourceKey), OpenMode.ForRead);
                    var chunks = new List<string>();
                    using (var data = xr.Data)
                        if (data != null)
                            foreach (TypedValue tv in data)
                                if (tv.TypeCode == (int)DxfCode.Text && tv.Value is string s)
                                    chunks.Add(s);
                    // A stamp that does not parse is passed over, and the search moves on to the
                    // next owning Group.
                    var source = IsoSource.FromJson(TextChunks.Join(chunks));
                    if (source != null) return (oid, source);
                }
                tr.Commit();
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                Log.Warn("Plumbing Isometric: could not read the picked diagram: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// The lower-left corner of a diagram Group's geometry — read from the
        /// ACTUAL entities, not from the inputs that produced them.
        /// <c>null</c> when the group or its extents cannot be read.
        /// </summary>
        public static Vec? ExtentsMin(Database db, ObjectId groupId)
        {
            try
            {
                using var tr = db.TransactionManager.StartOpenCloseTransaction();
                var group = tr.GetObject(groupId, OpenMode.ForRead) as Group;
                if (group == null) return null;
                var ids = new ObjectIdCollection(group.GetAllEntityIds());
                // The erased members are skipped inside this overload.
                var m = ExtentsMin(tr, ids);
                tr.Commit();
                return m;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception) { return null; }
        }

        /// <summary>Union of the entities' lower-left corners. Null when no
        /// entity has readable extents. Erased entities are skipped, so a caller
        /// that has just erased part of the set measures what will be left rather
        /// than what was.</summary>
        public static Vec? ExtentsMin(Transaction tr, ObjectIdCollection ids)
        {
            // Nullable so the first readable entity seeds both values. X and Y are kept apart, so
            // the corner may come from two entities: minimum corners (2,5) and (4,1) give (2,1).
            double? minX = null, minY = null;
            foreach (ObjectId oid in ids)
            {
                if (oid.IsErased) continue;
                var e = tr.GetObject(oid, OpenMode.ForRead) as Entity;
                if (e == null) continue;
                try
                {
                    // Some entities throw when their extents are read. Such an entity is skipped
                    // instead of failing the whole measurement.
                    var ext = e.GeometricExtents;
                    minX = minX == null ? ext.MinPoint.X : Math.Min(minX.Value, ext.MinPoint.X);
                    minY = minY == null ? ext.MinPoint.Y : Math.Min(minY.Value, ext.MinPoint.Y);
                }
                catch (Autodesk.AutoCAD.Runtime.Exception) { continue; }
            }
            // Both values are always set together, so either one being null means no entity was
            // measured.
            return minX == null || minY == null
                ? (Vec?)null
                : new Vec(minX.Value, minY.Value);
        }

        /// <summary>
        /// A drawing with no dictionary or no setup entry yields a fresh IsoSetup, and so does a
        /// read that fails.
        /// </summary>
        public static IsoSetup Read(Database db)
        {
            try
            {
                using var tr = db.TransactionManager.StartOpenCloseTransaction();
                var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                if (!nod.Contains(DictionaryName)) return new IsoSetup();
                var dict = (DBDictionary)tr.GetObject(nod.GetAt(DictionaryName), OpenMode.ForRead);
                if (!dict.Contains(SetupKey)) return new IsoSetup();
                var xr = (Xrecord)tr.GetObject(dict.GetAt(SetupKey), OpenMode.ForRead);
                var chunks = new List<string>();
                using (var data = xr.Data)
                    if (data != null)
                        foreach (TypedValue tv in data)
                            if (tv.TypeCode == (int)DxfCode.Text && tv.Value is string s)
                                chunks.Add(s);
                // The text is fully copied out before the commit, so parsing runs after the
                // transaction has ended.
                tr.Commit();
                return IsoSetup.FromJson(TextChunks.Join(chunks));
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                Log.Warn("Plumbing Isometric: could not read the setup from the drawing: " + ex.Message);
                return new IsoSetup();
            }
        }

        public static void Write(Autodesk.AutoCAD.ApplicationServices.Document doc, IsoSetup setup)
        {
            var db = doc.Database;
            // Writing to the drawing takes the document lock, which matters when this is called
            // from outside a command.
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                DBDictionary dict;
                if (nod.Contains(DictionaryName))
                    dict = (DBDictionary)tr.GetObject(nod.GetAt(DictionaryName), OpenMode.ForWrite);
                else
                {
                    // The Named Objects Dictionary is opened for write only when the store's own
                    // dictionary must be added.
                    nod.UpgradeOpen();
                    dict = new DBDictionary();
                    nod.SetAt(DictionaryName, dict);
                    tr.AddNewlyCreatedDBObject(dict, true);
                }
                Xrecord xr;
                if (dict.Contains(SetupKey))
                    xr = (Xrecord)tr.GetObject(dict.GetAt(SetupKey), OpenMode.ForWrite);
                else
                {
                    xr = new Xrecord();
                    dict.SetAt(SetupKey, xr);
                    tr.AddNewlyCreatedDBObject(xr, true);
                }
                var chunks = TextChunks.Split(setup.ToJson()).Select(p => new TypedValue((int)DxfCode.Text, p)).ToArray();
                // An empty split still writes one empty Text value, so the Xrecord is never left
                // with no data.
                using (var data = new ResultBuffer(chunks.Length == 0
                    ? new[] { new TypedValue((int)DxfCode.Text, string.Empty) } : chunks))
                    xr.Data = data;
                tr.Commit();
            }
        }
    }
}
