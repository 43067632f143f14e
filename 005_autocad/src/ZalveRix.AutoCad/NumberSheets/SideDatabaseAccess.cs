/*
 * Reads, rewrites and checks sheet-number texts in drawing files that are opened as side
 * databases, without opening them in the editor. The two read methods open a drawing, choose a
 * paper-space layout and turn each single-line or multi-line text on it into a TextCandidate.
 * Coordinates and heights on those candidates are multiplied by the layout's paper factor.
 * WriteNumbers applies a list of NumberEdit entries to a copy of the source drawing and saves the
 * result to a separate path, leaving the source file as it was. Verify then reopens both files and
 * compares snapshots of every layout's entities to confirm that only the planned text edits
 * happened.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using ZalveRix.Core.NumberSheets;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace ZalveRix.AutoCad.NumberSheets
{
    /// <summary>
    /// Each public method opens its own Database through Open and disposes it before returning, so
    /// no state is kept between calls. Verify needs both the source drawing and the file
    /// WriteNumbers saved from it.
    /// </summary>
    internal sealed class SideDatabaseAccess : ISheetDrawingAccess
    {
        /// <summary>
        /// Uses the named layout, or the only paper-space layout when no name matches, and collects
        /// its texts. A missing layout returns LayoutFound false with no Problem. Only
        /// Autodesk.AutoCAD.Runtime.Exception is caught, because of the alias at the top of the
        /// file, so other exception types propagate to the caller.
        /// </summary>
        public SheetLayoutRead ReadLayout(string path, string layoutName)
        {
            var result = new SheetLayoutRead();
            try
            {
                // Nothing is modified here, so the transaction is never committed.
                using (var db = Open(path))
                using (var tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    var layout = FindLayout(db, tr, layoutName);
                    if (layout == null) return result;

                    result.LayoutFound = true;
                    result.LayoutName = layout.LayoutName;
                    // The factor is 1 for layouts in inches. In a millimetre layout, a text at X =
                    // 254 is reported as 254 × factor = 10.
                    var factor = PaperFactor(layout);
                    var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                    var block = (BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForRead);
                    var blocks = 0;
                    // Block references are counted even though only texts become candidates.
                    // Describe returns null for every other entity, including a null left by the
                    // failed cast.
                    foreach (ObjectId id in block)
                    {
                        var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        if (e is BlockReference) blocks++;
                        var text = Describe(e, tr, layers, factor);
                        if (text != null) result.Texts.Add(text);
                    }
                    result.BlockCount = blocks;
                }
            }
            catch (Exception ex)
            {
                result.Problem = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Chooses the layout by its title block rather than by name. The chosen layout is the
        /// first paper-space layout, in tab order, whose space holds a reference to an external
        /// reference whose file name matches the file name of titleBlockFile, ignoring case and
        /// directory. If no layout holds one, the first layout in tab order is read and TitleBlock
        /// stays null.
        /// </summary>
        public SheetLayoutRead ReadLayoutWithTitleBlock(string path, string titleBlockFile)
        {
            var result = new SheetLayoutRead();
            // Only the file name part is compared, so an external reference attached from another
            // folder still matches. A null titleBlockFile is treated as an empty string.
            var wantedName = Path.GetFileName(titleBlockFile ?? string.Empty);
            try
            {
                using (var db = Open(path))
                using (var tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    // the title block reference is inside one specific layout
                    var dictionary = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
                    var layouts = new List<Layout>();
                    foreach (DBDictionaryEntry entry in dictionary)
                    {
                        var layout = (Layout)tr.GetObject(entry.Value, OpenMode.ForRead);
                        // Model space can never be the host layout.
                        if (layout.ModelType) continue;
                        layouts.Add(layout);
                    }
                    // Sorting by TabOrder makes the search stop at the leftmost layout holding the
                    // title block, and makes layouts[0] the leftmost paper tab.
                    layouts.Sort((a, b) => a.TabOrder.CompareTo(b.TabOrder));
                    // A drawing with no paper-space layout returns LayoutFound false.
                    if (layouts.Count == 0) return result;

                    Layout host = null;
                    BlockReference titleBlock = null;
                    foreach (var layout in layouts)
                    {
                        var block = (BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForRead);
                        foreach (ObjectId id in block)
                        {
                            var refer = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                            if (refer == null) continue;
                            var referred = tr.GetObject(refer.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                            // Only blocks that come from external references count; an ordinary
                            // block with the same name is ignored.
                            if (referred == null || !referred.IsFromExternalReference) continue;
                            if (!string.Equals(Path.GetFileName(referred.PathName ?? string.Empty), wantedName, StringComparison.OrdinalIgnoreCase)) continue;
                            host = layout;
                            titleBlock = refer;
                            // This break only leaves the current layout's loop; the check below
                            // ends the outer loop.
                            break;
                        }
                        if (host != null) break;
                    }
                    var layoutName = host ?? layouts[0];

                    result.LayoutFound = true;
                    result.LayoutName = layoutName.LayoutName;
                    var factor = PaperFactor(layoutName);
                    if (titleBlock != null)
                    {
                        // Position and scale are stored in the layout's own units, unlike the
                        // scaled text candidates, with Factor stored beside them. Only the X scale
                        // factor is kept.
                        result.TitleBlock = new TitleBlockInsert
                        {
                            X = titleBlock.Position.X,
                            Y = titleBlock.Position.Y,
                            Scale = titleBlock.ScaleFactors.X,
                            Rotation = titleBlock.Rotation,
                            Factor = factor,
                        };
                    }
                    var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                    var whole = (BlockTableRecord)tr.GetObject(layoutName.BlockTableRecordId, OpenMode.ForRead);
                    // Unlike ReadLayout, no block count is taken here.
                    foreach (ObjectId id in whole)
                    {
                        var text = Describe(tr.GetObject(id, OpenMode.ForRead) as Entity, tr, layers, factor);
                        if (text != null) result.Texts.Add(text);
                    }
                }
            }
            catch (Exception ex)
            {
                result.Problem = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Applies all edits in list order inside one transaction, then saves to tempPath in the
        /// same DWG format the source was read in. If any edit throws before Commit, the
        /// transaction is aborted when it is disposed and nothing is saved. AutoCAD runtime errors
        /// are rewrapped as InvalidOperationException, while the InvalidOperationExceptions raised
        /// inside pass through unchanged.
        /// </summary>
        public void WriteNumbers(string sourcePath, string tempPath, string layoutName, IReadOnlyList<NumberEdit> edits)
        {
            try
            {
                using (var db = Open(sourcePath))
                {
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        // A new text carries no handle. Every other edit refers to an existing
                        // object by its handle string.
                        foreach (var edit in edits)
                        {
                            if (edit.IsNew)
                            {
                                AddText(db, tr, layoutName, edit);
                                continue;
                            }
                            // The handle is parsed as hexadecimal, the form Handle.ToString gives
                            // the candidates, so "2F" becomes 47.
                            var id = db.GetObjectId(false, new Handle(Convert.ToInt64(edit.Handle, 16)), 0);
                            var entity = tr.GetObject(id, OpenMode.ForWrite) as Entity;
                            if (edit.Delete)
                            {
                                // A deletion must still point at a text, or the whole write is
                                // aborted. A null entity from the cast above also fails this test.
                                if (!(entity is DBText) && !(entity is MText))
                                    throw new InvalidOperationException("the number text was not found");
                                entity.Erase();
                                continue;
                            }
                            switch (entity)
                            {
                                case DBText single:
                                    // NewContents returns null when the current text no longer
                                    // matches what was previewed. This stops the write instead of
                                    // writing over text that has changed since then.
                                    single.TextString = NumberRunner.NewContents(single.TextString, false, edit) ?? throw new InvalidOperationException("the text no longer holds the numbers it held in the preview");
                                    break;
                                case MText multi:
                                    multi.Contents = NumberRunner.NewContents(multi.Contents, true, edit) ?? throw new InvalidOperationException("the text no longer holds the numbers it held in the preview");
                                    break;
                                default:
                                    throw new InvalidOperationException("the text object was not found");
                            }
                        }
                        // Commit is reached only after every edit has succeeded.
                        tr.Commit();
                    }
                    // Saving happens after the transaction has been committed and disposed, so the
                    // saved file holds all the edits.
                    db.SaveAs(tempPath, db.OriginalFileVersion);
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(ex.Message, ex);
            }
        }

        /// <summary>Every number text the tool added is there, every number text it changed is altered only in
        /// its digits, every number text it deleted is gone, and nothing else changed.</summary>
        public string Verify(string originalPath, string newPath, string layoutName, IReadOnlyList<NumberEdit> edits)
        {
            // Returns null when every check passes, or a sentence naming the first failure. The
            // checks run in this order: object count, deletions, new objects, then every object
            // that survived. Read errors from AutoCAD also become such a sentence instead of an
            // exception.
            try
            {
                var before = Snapshot(originalPath);
                var after = Snapshot(newPath);
                var added = edits.Where(e => e.IsNew).ToList();
                // Handles are compared without case, like Snapshot's keys. Listing the same
                // deletion twice counts only once.
                var deleted = new HashSet<string>(edits.Where(e => e.Delete).Select(e => e.Handle),
                    StringComparer.OrdinalIgnoreCase);
                // With 120 objects before, 2 added and 1 deleted, exactly 121 objects must exist
                // after.
                var expected = before.Count + added.Count - deleted.Count;
                if (after.Count != expected) return "the number of objects changed from " + before.Count + " to " + after.Count + " (expected " + expected + ")";
                foreach (var handle in deleted)
                    if (after.ContainsKey(handle)) return "the number text " + handle + " was not deleted";
                var changes = new Dictionary<string, NumberEdit>(StringComparer.OrdinalIgnoreCase);
                foreach (var edit in edits)
                    if (!edit.IsNew && !edit.Delete) changes[edit.Handle] = edit;
                // Each new object consumes one added edit, so two identical added texts need two
                // matching new objects.
                var leftToAdd = new List<NumberEdit>(added);
                foreach (var pair in after)
                {
                    if (!before.ContainsKey(pair.Key))
                    {
                        // A new object matches an added edit when it is a text, its visible text
                        // equals NewText exactly, and its layer equals the look's layer. An empty
                        // look layer stands for layer 0, as EnsureLayer creates it. MText contents
                        // go through LookPicker.Visible because AddText built them with
                        // MultiLineContents.
                        var match = leftToAdd.Find(e => (pair.Value.Type == "DBText" || pair.Value.Type == "MText")
                            && string.Equals(pair.Value.Type == "MText"
                                ? LookPicker.Visible(pair.Value.Text, true) : pair.Value.Text,
                                e.NewText, StringComparison.Ordinal)
                            && string.Equals(pair.Value.Layer, e.Look?.Layer?.Length == 0 ? "0" : e.Look?.Layer, StringComparison.OrdinalIgnoreCase));
                        if (match == null) return "object " + pair.Key + " is new and is not the number text the tool added";
                        leftToAdd.Remove(match);
                    }
                }
                // Only the first missing added text is named.
                if (leftToAdd.Count > 0) return "the new number text " + leftToAdd[0].NewText + " is missing";
                foreach (var pair in before)
                {
                    // Deleted handles were already checked as absent above.
                    if (deleted.Contains(pair.Key)) continue;
                    if (!after.TryGetValue(pair.Key, out var then)) return "object " + pair.Key + " is missing";
                    var now = pair.Value;
                    // Type and layer are compared case-sensitively here, unlike the layer check on
                    // added texts.
                    if (!string.Equals(now.Type, then.Type, StringComparison.Ordinal)
                        || !string.Equals(now.Layer, then.Layer, StringComparison.Ordinal))
                        return "object " + pair.Key + " changed its type or layer";
                    if (changes.TryGetValue(pair.Key, out var edit))
                    {
                        // The edit's Kind, not the snapshot's Type, decides whether the text is
                        // handled as multi-line.
                        if (!NumberRunner.ChangedAsPlanned(now.Text, then.Text, edit.Kind == SheetTextKind.MultiLine, edit)) return "the text " + pair.Key + " changed in more than its digits, or does not hold " + edit.NewNumber;
                    }
                    else if (!string.Equals(now.Text, then.Text, StringComparison.Ordinal))
                        return "the text " + pair.Key + " changed, and it should not have";
                }
                return null;
            }
            catch (Exception ex)
            {
                return "the saved drawing could not be read back (" + ex.Message + ")";
            }
        }

        /// <summary>
        /// Creates one text in the layout's space from the edit's look. Position and height are
        /// divided by the factor, the inverse of Describe, so in a millimetre layout X = 10 becomes
        /// 10 / factor = 254. Both the layer and the text style are created when missing.
        /// </summary>
        private static void AddText(Database db, Transaction tr, string layoutName, NumberEdit edit)
        {
            var look = edit.Look ?? throw new InvalidOperationException("no look was picked for the new number text");
            // FindLayout falls back to the sole paper-space layout, so a name that does not match
            // can still succeed.
            var layout = FindLayout(db, tr, layoutName) ?? throw new InvalidOperationException("the layout " + layoutName + " was not found");
            var factor = PaperFactor(layout);
            var block = (BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForWrite);
            var location = new Point3d(edit.X / factor, edit.Y / factor, 0);
            var color = look.Color >= 1 && look.Color <= 255 ? look.Color : 256;    // ByLayer otherwise
            if (look.MultiLine)
            {
                var text = new MText();
                text.SetDatabaseDefaults(db);
                text.Normal = Vector3d.ZAxis;
                text.Location = location;
                text.Attachment = (AttachmentPoint)look.Attachment;
                text.TextHeight = look.Height * edit.HeightScale / factor;
                // A BoxWidth of 0 or less leaves Width at 0, so the MText gets no box width from
                // the look.
                text.Width = look.BoxWidth > 0 ? look.BoxWidth * edit.HeightScale / factor : 0;
                text.Rotation = edit.Rotation;
                text.TextStyleId = EnsureStyle(db, tr, look);
                text.LayerId = EnsureLayer(db, tr, look);
                text.ColorIndex = color;
                text.Contents = look.MultiLineContents(edit.NewText);
                // The entity is appended to its owning space first, then registered with the
                // transaction, so it is committed or aborted together with the other edits.
                block.AppendEntity(text);
                tr.AddNewlyCreatedDBObject(text, true);
                return;
            }
            var single = new DBText();
            single.SetDatabaseDefaults(db);
            single.Normal = Vector3d.ZAxis;
            single.Height = look.Height * edit.HeightScale / factor;
            // A WidthFactor of 0 or less becomes 1.
            single.WidthFactor = look.WidthFactor > 0 ? look.WidthFactor : 1;
            single.Rotation = edit.Rotation;
            single.TextStyleId = EnsureStyle(db, tr, look);
            single.LayerId = EnsureLayer(db, tr, look);
            single.ColorIndex = color;
            single.TextString = edit.NewText;
            var (horizontal, vertical) = look.NewAlignment();
            // Left-baseline texts are placed by Position alone. Any other alignment anchors the
            // text at AlignmentPoint, and AdjustAlignment below recomputes Position from it.
            if (look.UsesInsertionPoint)
            {
                single.Position = location;
            }
            else
            {
                single.HorizontalMode = (TextHorizontalMode)horizontal;
                single.VerticalMode = (TextVerticalMode)vertical;
                single.AlignmentPoint = location;
                single.Position = location;
            }
            block.AppendEntity(single);
            tr.AddNewlyCreatedDBObject(single, true);
            if (!look.UsesInsertionPoint)
            {
                // AdjustAlignment reads its width from HostApplicationServices.WorkingDatabase and
                // ignores db it is given, which is already live by this point; point it at this
                // drawing for the call and put it back whatever it was
                var working = HostApplicationServices.WorkingDatabase;
                try
                {
                    HostApplicationServices.WorkingDatabase = db;
                    single.AdjustAlignment(db);
                }
                finally
                {
                    HostApplicationServices.WorkingDatabase = working;
                }
            }
        }

        /// <summary>
        /// Returns the look's layer, with an empty name meaning layer 0, and creates the layer only
        /// when it is missing. ValidateSymbolName throws on a name AutoCAD rejects before anything
        /// is written. A new layer takes LayerColor when it is between 1 and 255, and 7 otherwise.
        /// </summary>
        private static ObjectId EnsureLayer(Database db, Transaction tr, TextLook look)
        {
            var name = look.Layer.Length > 0 ? look.Layer : "0";
            var table = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (table.Has(name)) return table[name];
            SymbolUtilityServices.ValidateSymbolName(name, false);
            var record = new LayerTableRecord
            {
                Name = name,
                Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci,
                    (short)(look.LayerColor >= 1 && look.LayerColor <= 255 ? look.LayerColor : 7)),
            };
            // The table was opened for read, so it must be upgraded before Add.
            table.UpgradeOpen();
            var id = table.Add(record);
            tr.AddNewlyCreatedDBObject(record, true);
            return id;
        }

        /// <summary>
        /// An empty style name uses the drawing's current text style. A missing style is created
        /// from a font descriptor when TypeFace is set, with bold and italic off. Otherwise it uses
        /// FontFile or "txt", plus BigFontFile when one is given. An existing style is returned as
        /// it is, even if its font differs from the look.
        /// </summary>
        private static ObjectId EnsureStyle(Database db, Transaction tr, TextLook look)
        {
            if (look.Style.Length == 0) return db.Textstyle;
            var table = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
            if (table.Has(look.Style)) return table[look.Style];
            SymbolUtilityServices.ValidateSymbolName(look.Style, false);
            var record = new TextStyleTableRecord { Name = look.Style };
            if (look.TypeFace.Length > 0)
            {
                record.Font = new FontDescriptor(look.TypeFace, false, false, 0, 0);
            }
            else
            {
                record.FileName = look.FontFile.Length > 0 ? look.FontFile : "txt";
                if (look.BigFontFile.Length > 0) record.BigFontFileName = look.BigFontFile;
            }
            table.UpgradeOpen();
            var id = table.Add(record);
            tr.AddNewlyCreatedDBObject(record, true);
            return id;
        }

        /// <summary>
        /// Holds the compared facts for one entity: its class name, its layer and, for texts only,
        /// the raw contents. Text stays null for every other entity.
        /// </summary>
        private sealed class Item
        {
            public string Type = string.Empty;
            public string Layer = string.Empty;
            public string Text;
        }

        /// <summary>
        /// Indexes every entity in every layout's space, model space included, by handle string.
        /// Keys ignore case so they line up with the handle sets in Verify. A repeated handle would
        /// overwrite the earlier entry.
        /// </summary>
        private static Dictionary<string, Item> Snapshot(string path)
        {
            var result = new Dictionary<string, Item>(StringComparer.OrdinalIgnoreCase);
            using (var db = Open(path))
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                var blockIds = new List<ObjectId>();
                var dictionary = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
                foreach (DBDictionaryEntry entry in dictionary)
                {
                    blockIds.Add(((Layout)tr.GetObject(entry.Value, OpenMode.ForRead)).BlockTableRecordId);
                }
                foreach (var blockId in blockIds)
                {
                    foreach (ObjectId id in (BlockTableRecord)tr.GetObject(blockId, OpenMode.ForRead))
                    {
                        var entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        if (entity == null) continue;
                        var item = new Item { Type = entity.GetType().Name, Layer = entity.Layer };
                        if (entity is DBText single) item.Text = single.TextString;
                        else if (entity is MText multi) item.Text = multi.Contents;
                        result[entity.Handle.ToString()] = item;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Creates an empty database that is not tied to an editor document. CloseInput(true) loads
        /// the whole file and releases it, so the same path can be read again or written to later.
        /// On failure the half-built database is disposed before the exception is rethrown.
        /// </summary>
        private static Database Open(string path)
        {
            var db = new Database(false, true);
            try
            {
                db.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, true, string.Empty);
                db.CloseInput(true);
                return db;
            }
            catch
            {
                db.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Matches the name without case first. If nothing matches and the drawing has exactly one
        /// paper-space layout, that layout is returned; otherwise the result is null. With tabs A1
        /// and A2, "a2" returns A2 and "B" returns null. With only A1, "B" returns A1.
        /// </summary>
        private static Layout FindLayout(Database db, Transaction tr, string name)
        {
            var dictionary = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
            var layouts = new List<Layout>();
            foreach (DBDictionaryEntry entry in dictionary)
            {
                var layout = (Layout)tr.GetObject(entry.Value, OpenMode.ForRead);
                if (layout.ModelType) continue;
                if (string.Equals(layout.LayoutName, name, StringComparison.OrdinalIgnoreCase)) return layout;
                layouts.Add(layout);
            }
            return layouts.Count == 1 ? layouts[0] : null;
        }

        // a layout set up in millimetres is read in inches
        internal static double PaperFactor(Layout layout)
            => layout.PlotPaperUnits == PlotPaperUnit.Millimeters ? 0.03937007874015748 : 1;

        /// <summary>
        /// Turns a text into a candidate in the read units, and returns null for any other entity
        /// or for null. For DBText, left-baseline texts report Position and every other alignment
        /// reports AlignmentPoint, the same point AddText sets for aligned texts.
        /// </summary>
        internal static TextCandidate Describe(Entity e, Transaction tr, LayerTable layers, double factor)
        {
            if (e is DBText single)
            {
                var point = single.HorizontalMode == TextHorizontalMode.TextLeft
                    && single.VerticalMode == TextVerticalMode.TextBase
                    ? single.Position : single.AlignmentPoint;
                return Make(e, SheetTextKind.SingleLine, point.X * factor, point.Y * factor,
                    single.Height * factor, single.TextString, tr, layers);
            }
            if (e is MText multi)
            {
                return Make(e, SheetTextKind.MultiLine, multi.Location.X * factor, multi.Location.Y * factor,
                    multi.TextHeight * factor, multi.Contents, tr, layers);
            }
            return null;
        }

        /// <summary>
        /// Marks the candidate when its layer is off or frozen. A layer name missing from the table
        /// leaves the mark false. Null contents become an empty string.
        /// </summary>
        private static TextCandidate Make(Entity e, SheetTextKind kind, double x, double y,
            double height, string contents, Transaction tr, LayerTable layers)
        {
            var off = false;
            if (layers.Has(e.Layer))
            {
                var record = tr.GetObject(layers[e.Layer], OpenMode.ForRead) as LayerTableRecord;
                off = record != null && (record.IsOff || record.IsFrozen);
            }
            return new TextCandidate
            {
                Handle = e.Handle.ToString(),
                Layer = e.Layer,
                Kind = kind,
                X = x,
                Y = y,
                Height = height,
                Contents = contents ?? string.Empty,
                LayerOffOrFrozen = off,
            };
        }
    }
}
