/*
 * Reads a template drawing and writes sheet drawings from it, on databases opened from file and
 * never shown as documents. Read opens the template, takes its leftmost paper layout and picks the
 * title block. That is the non-xref block reference with the most attributes, whose tags and
 * values it collects, or else the largest xref. Make reopens the template for each sheet and
 * either fills that block or writes number and title as MText at picked spots. It then attaches
 * any background, commits, renames the layout and saves to a temporary path. Both use
 * PaperLayouts' first entry, so the layout Read describes is the one Make fills.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using ZalveRix.Core.SheetSet;

namespace ZalveRix.AutoCad.SheetSet
{
    /// <summary>
    /// Where the Sheet Set writer touches database objects: opens a
    /// file read only to learn what its title block holds, then makes each
    /// sheet from the blank submittal template.
    /// </summary>
    internal static class SheetSetAccess
    {
        /// <summary>
        /// Problems come back in read.Problem, but only AutoCAD runtime exceptions are turned into
        /// one; other exception types leave the method.
        /// </summary>
        public static TemplateRead Read(string path)
        {
            TemplateRead read = new TemplateRead { Path = path };
            try
            {
                // Nothing is written here, so the transaction is never committed.
                using (Database db = Open(path))
                using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    List<Layout> layouts = PaperLayouts(db, tr);
                    read.LayoutCount = layouts.Count;
                    if (layouts.Count == 0)
                    {
                        read.Problem = "the template has no layout tab (paper space)";
                        return read;
                    }
                    Layout layout = layouts[0];
                    read.Layout = layout.LayoutName;

                    BlockTableRecord space = (BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForRead);
                    BlockReference block = null;
                    // blockArea starts at -1 so the first xref wins even when Area gives it 0.
                    // blockTags starts at 0, so a block without attributes is never picked, and on
                    // a tie the earlier reference stays.
                    int blockTags = 0;
                    double blockArea = -1.0;
                    foreach (ObjectId id in (BlockTableRecord)space)
                    {
                        BlockReference reference = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                        if (reference == null) continue;
                        BlockTableRecord definition = (BlockTableRecord)tr.GetObject(reference.BlockTableRecord, OpenMode.ForRead);
                        if (definition.IsFromExternalReference || definition.IsFromOverlayReference)
                        {
                            // The xref with the largest extents is taken as
                            // the title block.
                            double area = Area(reference);
                            if (area > blockArea)
                            {
                                blockArea = area;
                                read.TitleBlockIsXref = true;
                                read.XrefName = definition.Name;
                            }
                            continue;
                        }
                        // Plain blocks compete on attribute count: between references holding 4
                        // and 9 attributes, the one with 9 becomes the title block.
                        int tags = reference.AttributeCollection.Count;
                        if (tags > blockTags) { block = reference; blockTags = tags; }
                    }

                    if (block != null)
                    {
                        // For a dynamic block BlockName gives the dynamic definition's name rather
                        // than the anonymous one, so FillTitle can find the same block on each
                        // sheet.
                        read.BlockName = BlockName(block, tr);
                        foreach (ObjectId id in block.AttributeCollection)
                        {
                            DBObject dbo = tr.GetObject(id, OpenMode.ForRead);
                            AttributeReference attribute = dbo as AttributeReference;
                            if (attribute == null) continue;
                            string tag = attribute.Tag;
                            if (string.IsNullOrWhiteSpace(tag)) continue;
                            // Each tag is read once.
                            if (read.Tags.Any(t => string.Equals(t, tag, StringComparison.OrdinalIgnoreCase))) continue;
                            read.Tags.Add(tag);
                            read.Values[tag] = attribute.TextString ?? string.Empty;
                        }
                    }
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                // The message is kept, and whatever was filled into read before the failure stays
                // there.
                read.Problem = ex.Message;
            }
            return read;
        }

        /// <summary>The area of the reference's extents in plan; zero when
        /// the extents cannot be had.</summary>
        private static double Area(BlockReference reference)
        {
            try
            {
                Extents3d e = reference.GeometricExtents;
                // Width times height in plan: extents from (0,0) to (420,297) give 124740.
                return (e.MaxPoint.X - e.MinPoint.X) * (e.MaxPoint.Y - e.MinPoint.Y);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception) { return 0.0; }
        }

        private static string BlockName(BlockReference reference, Transaction tr)
        {
            ObjectId id = reference.IsDynamicBlock ? reference.DynamicBlockTableRecord : reference.BlockTableRecord;
            return ((BlockTableRecord)tr.GetObject(id, OpenMode.ForRead)).Name;
        }

        /// <summary>Paper layouts in tab order, the Model tab left out.</summary>
        internal static List<Layout> PaperLayouts(Database db, Transaction tr)
        {
            DBDictionary dict = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
            List<Layout> layouts = new List<Layout>();
            foreach (DBDictionaryEntry entry in dict)
            {
                Layout layout = (Layout)tr.GetObject(entry.Value, OpenMode.ForRead);
                if (!layout.ModelType) layouts.Add(layout);
            }
            // Sorting by TabOrder puts the leftmost paper tab first; Read and Make both take it as
            // layouts[0].
            layouts.Sort((a, b) => a.TabOrder.CompareTo(b.TabOrder));
            return layouts;
        }

        /// <summary>
        /// Saves the template as the sheet: the layout takes its name and
        /// attachment, the title block its values or the number and the
        /// title.  Written in AutoCAD's current drawing format.
        /// </summary>
        public static SheetDone Make(SheetSetJob job, SheetPlanRow row, string tempPath)
        {
            SheetDone done = new SheetDone();
            // The template is read afresh for every sheet, so nothing written for one sheet
            // carries into the next.
            using (Database db = Open(job.Template))
            {
                string layoutName;
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    List<Layout> layouts = PaperLayouts(db, tr);
                    if (layouts.Count == 0) throw new InvalidOperationException("the template has no layout tab");
                    Layout layout = layouts[0];
                    layoutName = layout.LayoutName;

                    // A title problem comes back as a note, not an exception, so the sheet is
                    // still saved.
                    done.TitleProblem = FillTitle(db, tr, layout, job, row.Row);

                    // A background is attached only when the plan row has one and the sheet row
                    // names a non-empty path.
                    if (row.Background != null && row.Row.Background.Length > 0)
                        AttachBackground(db, tr, row.Row.Background, row.Background.Path);

                    tr.Commit();
                }
                // The rename runs after the commit, outside the transaction, and only when the
                // names differ in an ordinal comparison.
                if (!string.Equals(layoutName, row.Layout, StringComparison.Ordinal))
                    RenameLayout(db, layoutName, row.Layout);
                // DwgVersion.Current writes the running AutoCAD's own format; SheetSetHost then
                // moves or copies this file onto the sheet's path.
                db.SaveAs(tempPath, DwgVersion.Current);
            }
            return done;
        }

        /// <summary>The per block matches, or the picked place for an xref
        /// title block.  Returns a note when nothing could be filled in.</summary>
        private static string FillTitle(Database db, Transaction tr, Layout layout, SheetSetJob job, SheetRow row)
        {
            TemplateRead read = job.Read;
            if (read == null) return null;
            // Opened for write because the MText branch appends to it.
            BlockTableRecord layoutSpace = (BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForWrite);

            // The block branch runs only when Read found an attribute block and some field is set
            // to other than Leave; it then takes the place of the MText branch.
            if (read.BlockName.Length > 0 && job.Fields.Any(f => f.Field != TitleField.Leave))
            {
                BlockReference title = layoutSpace.Cast<ObjectId>()
                    .Select(id => tr.GetObject(id, OpenMode.ForRead) as BlockReference)
                    .FirstOrDefault(r => r != null && !IsXref(r, tr) &&
                                         string.Equals(BlockName(r, tr), read.BlockName, StringComparison.OrdinalIgnoreCase));
                // Only the first non-xref reference with the same block name, case ignored, is
                // filled.
                if (title == null) return "the block " + read.BlockName + " was not found on the layout";
                foreach (ObjectId id in title.AttributeCollection)
                {
                    AttributeReference attribute = (AttributeReference)tr.GetObject(id, OpenMode.ForWrite);
                    FieldMatch match = job.Fields.FirstOrDefault(f =>
                        string.Equals(f.Tag, attribute.Tag, StringComparison.OrdinalIgnoreCase));
                    // Attributes with no matching field or a null value keep the template's text;
                    // the branch returns null even if no attribute matched.
                    if (match == null) continue;
                    string value = FieldMatcher.ValueFor(match.Field, row, job.Project, job.Date);
                    if (value == null) continue;
                    attribute.TextString = value;
                    // An MTEXT attribute's rich layout must be redrawn from its text.
                    if (attribute.IsMTextAttribute) attribute.UpdateMTextAttribute();
                }
                return null;
            }

            if (read.TitleBlockIsXref && !read.IsPerSheetBlock)
            {
                TextSpots spots = job.Spots;
                // With no spots, or neither spot picked, nothing is written.
                if (spots == null || (!spots.HasNumber && !spots.HasTitle))
                    return "no place was picked for the number and title";
                double height = TextHeight(db, tr, layout, spots);
                if (spots.HasNumber)
                    AddMText(db, tr, layoutSpace,
                        new Point3d(spots.NumberX, spots.NumberY, 0.0), row.Number.Trim(), height);
                if (spots.HasTitle)
                    AddMText(db, tr, layoutSpace,
                        new Point3d(spots.TitleX, spots.TitleY, 0.0), row.Title.Trim(), height);
                // With one spot picked, that text is still written and the note names the other: a
                // number spot alone returns "no place was picked for the title".
                if (!spots.HasNumber || !spots.HasTitle)
                    return spots.HasNumber ? "no place was picked for the title" : "no place was picked for the number";
            }
            return null;
        }

        private static bool IsXref(BlockReference reference, Transaction tr)
        {
            BlockTableRecord definition = (BlockTableRecord)tr.GetObject(reference.BlockTableRecord, OpenMode.ForRead);
            return definition.IsFromExternalReference || definition.IsFromOverlayReference;
        }

        /// <summary>
        /// The current text style's fixed height wins; otherwise the picked
        /// height, with 3 on a millimetre layout when the picked height is the
        /// default of 0.125, because an MTEXT cannot be placed on a text
        /// height of nil.
        /// </summary>
        private static double TextHeight(Database db, Transaction tr, Layout layout, TextSpots spots)
        {
            TextStyleTableRecord style = (TextStyleTableRecord)tr.GetObject(db.Textstyle, OpenMode.ForRead);
            // On a millimetre layout with no fixed style height and the picked height still 0.125,
            // the text is 3 high; on an inch layout a picked height of 0 falls back to 0.125.
            if (style.TextSize > 0.0) return style.TextSize;
            if (layout.PlotPaperUnits == PlotPaperUnit.Millimeters &&
                Math.Abs(spots.Height - 0.125) < 1e-9) return 3.0;
            return spots.Height > 0.0 ? spots.Height : 0.125;
        }

        private static void AddMText(Database db, Transaction tr, BlockTableRecord space,
                                     Point3d at, string text, double height)
        {
            // A number or title that trims to empty adds no MText.
            if (text.Length == 0) return;
            MText drawn = new MText();
            drawn.SetDatabaseDefaults(db);
            drawn.Location = at;
            // BottomLeft puts the text's lower left corner on the picked point; a Width of 0 keeps
            // it on one line without wrapping.
            drawn.Attachment = AttachmentPoint.BottomLeft;
            drawn.TextStyleId = db.Textstyle;
            drawn.TextHeight = height;
            drawn.Width = 0.0;
            drawn.Contents = EscapeMText(text);
            space.AppendEntity(drawn);
            tr.AddNewlyCreatedDBObject(drawn, true);
        }

        /// <summary>Backslash, "{" and "}" form formatting codes in MTEXT;
        /// the title is written literally.</summary>
        internal static string EscapeMText(string text)
        {
            // The backslash is doubled first so the backslashes added before braces are not
            // doubled again: "A{B}" becomes "A\{B\}".
            return text.Replace("\\", "\\\\").Replace("{", "\\{").Replace("}", "\\}");
        }

        /// <summary>The background attaches under its file's own name, made
        /// unique, keeps the saved path and is placed in model space at the
        /// origin.</summary>
        private static void AttachBackground(Database db, Transaction tr, string fullPath, string savedPath)
        {
            string name = XrefName(db, tr, Path.GetFileNameWithoutExtension(fullPath));
            ObjectId id = db.AttachXref(fullPath, name);
            // SheetSetHost catches InvalidOperationException, so the sheet counts as failed rather
            // than stopping the run.
            if (id.IsNull) throw new InvalidOperationException("the background " + Path.GetFileName(fullPath) + " could not be attached");
            BlockTableRecord def = (BlockTableRecord)tr.GetObject(id, OpenMode.ForWrite);
            // The attach uses the full path; PathName is then replaced by savedPath, which the
            // saved sheet keeps.
            def.PathName = savedPath;

            BlockTable blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            BlockTableRecord mainSpace = (BlockTableRecord)tr.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
            BlockReference reference = new BlockReference(Point3d.Origin, id);
            reference.SetDatabaseDefaults(db);
            mainSpace.AppendEntity(reference);
            tr.AddNewlyCreatedDBObject(reference, true);
        }

        private static string XrefName(Database db, Transaction tr, string wanted)
        {
            BlockTable blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            const string invalid = "<>/\\\":;?*|,=`";
            // Each character listed in invalid becomes a dash and the result is trimmed; a name
            // left empty becomes Background.
            string name = new string(wanted.Select(c => invalid.IndexOf(c) >= 0 ? '-' : c).ToArray()).Trim();
            if (name.Length == 0) name = "Background";
            string candidate = name;
            int n = 2;
            // If Plan is taken, Plan-2 is tried, then Plan-3, until the block table has no such
            // name.
            while (blocks.Has(candidate)) { candidate = name + "-" + n.ToString(); n++; }
            return candidate;
        }

        /// <summary>The template's layout takes the row's layout name.</summary>
        private static void RenameLayout(Database db, string from, string to)
        {
            // LayoutManager renames in the working database, not the one
            // passed in: swap the working database for the one call, and put
            // it back.
            Database previous = HostApplicationServices.WorkingDatabase;
            try
            {
                HostApplicationServices.WorkingDatabase = db;
                LayoutManager.Current.RenameLayout(from, to);
            }
            finally { HostApplicationServices.WorkingDatabase = previous; }
        }

        /// <summary>Opens the drawing for reading, sharing it with others.</summary>
        private static Database Open(string path)
        {
            // No default drawing is built and the database has no document; CloseInput(true) loads
            // the whole file and releases it.
            Database db = new Database(false, true);
            try
            {
                db.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, true, string.Empty);
                db.CloseInput(true);
                return db;
            }
            catch
            {
                // On a failed read the database is disposed before the exception goes on, so the
                // caller never holds a half-read one.
                db.Dispose();
                throw;
            }
        }

        /// <summary>The written sheet and the title block's outcome for it.</summary>
        internal sealed class SheetDone
        {
            /// <summary>
            /// Null when the title was filled; otherwise the note from FillTitle.
            /// </summary>
            public string TitleProblem;
        }
    }
}
