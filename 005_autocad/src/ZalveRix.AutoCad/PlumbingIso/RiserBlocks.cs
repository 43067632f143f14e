/*
 * Reads block definitions from a template DWG and places symbols built from them into the current
 * drawing. ReadTemplate loads the template into a side database and measures each plainly named
 * block through Read and Sample, reporting failure in the template's Problem text instead of
 * throwing. Draw runs DrawParts first, then places the riser plan from RiserSymbols. Both call
 * CopyNeeded to clone absent block definitions from a template and skip any name it still reports
 * as missing. All work runs inside the caller's transaction, and new entities are handed to the
 * caller's add delegate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using ZalveRix.Core.PlumbingIso;
using ZalveRix.Ui.Diagnostics;
using CoreVec = ZalveRix.Core.Align.Vec;

namespace ZalveRix.AutoCad.PlumbingIso
{
    /// <summary>
    /// Everything that talks to AutoCAD's block tables: reading the riser
    /// template's block geometry and drawing a planned symbol set into the drawing.
    /// The template DWG is opened read-only; its block definitions are measured and,
    /// where the drawing lacks them, cloned so a symbol reference can point at them.
    /// </summary>
    internal static class RiserBlocks
    {
        // ------------------------------------------------------------------ template

        public static RiserTemplate ReadTemplate(string path)
        {
            // Path becomes empty rather than null, and failures set Problem and return the
            // template so the caller can check it.
            var template = new RiserTemplate { Path = path ?? string.Empty };
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                template.Problem = "the file cannot be found";
                return template;
            }
            try
            {
                // An empty side database with no default objects and no document, used only to
                // hold the template.
                using (var src = new Database(false, true))
                {
                    src.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, true, string.Empty);
                    // CloseInput(true) loads the whole file into memory and releases it, so the
                    // template file is not held open while blocks are read.
                    src.CloseInput(true);

                    using (var tr = src.TransactionManager.StartOpenCloseTransaction())
                    {
                        foreach (ObjectId id in (BlockTable)tr.GetObject(src.BlockTableId, OpenMode.ForRead))
                        {
                            var bt = tr.GetObject(id, OpenMode.ForRead) as BlockTableRecord;
                            // Layouts, anonymous blocks and external-reference blocks are skipped,
                            // leaving only named block definitions.
                            if (bt == null || bt.IsLayout || bt.IsAnonymous || bt.IsFromExternalReference
                                || bt.IsDependent)
                                continue;
                            var block = Read(tr, bt);
                            // A block with no measurable entity comes back null and is left out.
                            if (block != null) template.Blocks.Add(block);
                        }
                        tr.Commit();
                    }
                }
                // Sorting happens only on success. If an error stops the loop, blocks already
                // added stay in the list unsorted.
                template.Blocks.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception ex) when (ex is Autodesk.AutoCAD.Runtime.Exception
                                    || ex is IOException || ex is UnauthorizedAccessException)
            {
                // Only AutoCAD, I/O and access errors are caught here. Any other exception reaches
                // the caller.
                Log.Warn("Plumbing Isometric: could not read the riser template " + path + ": " + ex.Message);
                template.Problem = ex.Message;
            }
            return template;
        }

        /// <summary>The block's own geometric extents, measured from its base
        /// point, plus points sampled from its curves (at most 200 of them).</summary>
        private static TemplateBlock Read(Transaction tr, BlockTableRecord def)
        {
            // Every coordinate below is taken relative to the block's base point, so boxes and
            // strokes sit around the insertion point.
            Point3d o = def.Origin;
            // Nullable, so a block with nothing measured differs from one whose extents are zero.
            double? lx = null, ly = null, hx = null, hy = null;
            var strokes = new List<IReadOnlyList<CoreVec>>();
            foreach (ObjectId id in def)
            {
                var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                if (ent == null || ent is AttributeDefinition) continue;
                try
                {
                    // GeometricExtents can throw for an entity without extents. Such an entity is
                    // skipped entirely and adds no stroke either.
                    Extents3d e = ent.GeometricExtents;
                    lx = Math.Min(lx ?? double.MaxValue, e.MinPoint.X - o.X);
                    ly = Math.Min(ly ?? double.MaxValue, e.MinPoint.Y - o.Y);
                    hx = Math.Max(hx ?? double.MinValue, e.MaxPoint.X - o.X);
                    hy = Math.Max(hy ?? double.MinValue, e.MaxPoint.Y - o.Y);
                }
                catch (Autodesk.AutoCAD.Runtime.Exception) { continue; }
                // After 200 strokes, later curves still widen the box but are not sampled. With
                // 250 curves, the box covers all 250 and 200 strokes are kept.
                if (strokes.Count >= 200) continue;
                var curve = ent as Curve;
                if (curve == null) continue;
                // A failed sample is an empty list, but it is still added and counts toward the
                // 200.
                strokes.Add(Sample(curve, o));
            }
            // The four bounds are always set together, so this is null only when no entity was
            // measured.
            if (lx == null || ly == null || hx == null || hy == null) return null;
            return new TemplateBlock(def.Name,
                new BlockBox(new CoreVec(lx.Value, ly.Value), new CoreVec(hx.Value, hy.Value)),
                strokes);
        }

        /// <summary>A handful of points along one curve, in drawing units — enough to
        /// redraw its shape. Lines give their two ends; everything else is sampled.</summary>
        private static IReadOnlyList<CoreVec> Sample(Curve c, Point3d origin)
        {
            var pts = new List<CoreVec>();
            try
            {
                if (c is Line ln)
                {
                    pts.Add(new CoreVec(ln.StartPoint.X - origin.X, ln.StartPoint.Y - origin.Y));
                    pts.Add(new CoreVec(ln.EndPoint.X   - origin.X, ln.EndPoint.Y   - origin.Y));
                    return pts;
                }
                // Points are spaced evenly in curve parameter, not by length. With 24 steps there
                // are 25 points; for parameters 0 to 1 they fall at 0, 1/24, … 1.
                double a = c.StartParam, b = c.EndParam;
                const int steps = 24;
                for (int i = 0; i <= steps; i++)
                {
                    Point3d p = c.GetPointAtParameter(a + (b - a) * i / steps);
                    pts.Add(new CoreVec(p.X - origin.X, p.Y - origin.Y));
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception) { pts.Clear(); }
            catch (InvalidOperationException) { pts.Clear(); }
            catch (NotSupportedException) { pts.Clear(); }
            catch (NotImplementedException) { pts.Clear(); }
            catch (ArgumentException) { pts.Clear(); }
            // Each caught error clears pts, so the caller gets either a full sample or an empty
            // list.
            return pts;
        }

        /// <summary>Which of <paramref name="names"/> the drawing still lacks after
        /// cloning the missing ones from the template's block table.</summary>
        private static HashSet<string> CopyNeeded(Database db, Transaction tr,
            IEnumerable<string> names, string templatePath)
        {
            var table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            // Names are deduplicated without regard to case, so each block is looked up and cloned
            // once.
            var missing = names.Distinct(StringComparer.OrdinalIgnoreCase)
                               .Where(n => !table.Has(n)).ToList();
            var key = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // When nothing is missing, the template is never opened.
            if (missing.Count == 0) return key;
            try
            {
                using (var src = new Database(false, true))
                {
                    src.ReadDwgFile(templatePath, FileOpenMode.OpenForReadAndAllShare, true, string.Empty);
                    src.CloseInput(true);
                    var ids = new ObjectIdCollection();
                    using (var str = src.TransactionManager.StartOpenCloseTransaction())
                    {
                        var srcTable = (BlockTable)str.GetObject(src.BlockTableId, OpenMode.ForRead);
                        // Names the template lacks go straight into the result, since cloning
                        // cannot supply them.
                        foreach (string n in missing)
                            if (srcTable.Has(n)) ids.Add(srcTable[n]);
                            else key.Add(n);        // not in the template either
                        str.Commit();
                    }
                    // Cloned records go into the drawing's block table. Ignore keeps the drawing's
                    // own definition if one of the same name already exists.
                    if (ids.Count > 0)
                        using (var mapping = new IdMapping())
                            src.WblockCloneObjects(ids, db.BlockTableId, mapping,
                                DuplicateRecordCloning.Ignore, false);
                }
                // The count excludes names absent from the template. With 5 missing and 2 not in
                // the template, it logs 3.
                Log.Info("Plumbing Isometric: copied " + (missing.Count - key.Count)
                    + " riser block(s) from " + templatePath);
            }
            catch (Exception ex) when (ex is Autodesk.AutoCAD.Runtime.Exception
                                    || ex is IOException || ex is UnauthorizedAccessException)
            {
                Log.Warn("Plumbing Isometric: could not copy riser blocks from " + templatePath + ": " + ex.Message);
                // On failure, every missing name is reported as unavailable, including ones the
                // template had.
                key.UnionWith(missing);
            }
            return key;
        }

        // ------------------------------------------------------------------ drawing

        /// <summary>Draw the diagram's parts, then the planned symbol set shifted by
        /// the plan's offset — a block reference per symbol, then the traps.</summary>
        public static void Draw(Transaction tr, Database db, IsoDiagram d,
                                Func<Entity, ObjectId> add)
        {
            // Parts are drawn before the plan is fetched, so they appear even when there is no
            // plan.
            DrawParts(tr, db, d, add);
            SymbolPlan plan = RiserSymbols.PlanOf(d);
            if (plan == null) return;
            ZalveRix.Core.Align.Vec shift = plan.Shift;

            // The template is consulted only when the plan places blocks; otherwise nothing counts
            // as missing.
            HashSet<string> missing = plan.Blocks.Count > 0 ? CopyNeeded(db, tr, plan.BlockNames,
                                        plan.TemplatePath) : new HashSet<string>();
            var table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            foreach (SymbolPlacement b in plan.Blocks)
            {
                // A block is placed only if it is not reported missing and its definition is
                // really in the table.
                if (missing.Contains(b.Block) || !table.Has(b.Block)) continue;
                ObjectId def = table[b.Block];
                // The plan's shift moves every reference, and the traps below use the same shift.
                ZalveRix.Core.Align.Vec at = b.At + shift;
                // Mirror negates only the X scale, flipping the symbol left to right. Scale 2
                // mirrored gives (-2, 2, 2).
                var br = new BlockReference(new Point3d(at.X, at.Y, 0), def)
                {
                    ScaleFactors = new Scale3d(b.Mirror ? -b.Scale : b.Scale, b.Scale, b.Scale)
                };
                // Attributes are appended only after br has been passed to add.
                add(br);
                // Each non-constant attribute is added from the block's definition.
                var defn = (BlockTableRecord)tr.GetObject(def, OpenMode.ForRead);
                if (defn.HasAttributeDefinitions)
                    foreach (ObjectId aid in defn)
                        if (tr.GetObject(aid, OpenMode.ForRead) is AttributeDefinition ad && !ad.Constant)
                        {
                            var ar = new AttributeReference();
                            // The attribute is positioned through the reference's transform, so it
                            // follows the reference's position, scale and mirroring.
                            ar.SetAttributeFromBlock(ad, br.BlockTransform);
                            br.AttributeCollection.AppendAttribute(ar);
                            tr.AddNewlyCreatedDBObject(ar, true);
                        }
            }
            foreach (var trap in plan.Traps)
            {
                var pl = new Polyline();
                for (int i = 0; i < trap.Count; i++)
                    pl.AddVertexAt(i, new Point2d(trap[i].X + shift.X, trap[i].Y + shift.Y), 0, 0, 0);
                add(pl);
            }
            // One warning lists every block name that could not be drawn.
            if (missing.Count > 0)
                Log.Warn("Plumbing Isometric: riser blocks not drawn: " + string.Join(", ", missing));
        }

        /// <summary>Draw each part's symbol as a block reference when its block is in
        /// the drawing (cloned from the part template if need be), otherwise as its
        /// shapes or, lacking those, its bounding box.</summary>
        private static void DrawParts(Transaction tr, Database db, IsoDiagram d,
                                      Func<Entity, ObjectId> add)
        {
            // With no parts, nothing is drawn and no template is opened.
            if (d.Parts.Count == 0) return;
            // Parts without a symbol or block name are dropped, so only real block names go to
            // CopyNeeded.
            var names = d.Parts.Select(p => p.Mark.Symbol?.Block)
                               .Where(n => !string.IsNullOrEmpty(n)).Select(n => n).ToList();
            // Without a part template path nothing is cloned. A block absent from the drawing then
            // fails the table check below and falls back to shapes.
            HashSet<string> missing = names.Count == 0
                ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                : d.PartTemplatePath.Length > 0
                    ? CopyNeeded(db, tr, names, d.PartTemplatePath)
                    : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            foreach (IsoPart part in d.Parts)
            {
                IsoMark m = part.Mark;
                IsoSymbol s = m.Symbol;
                if (s == null) continue;
                if (s.Block != null && !missing.Contains(s.Block) && table.Has(s.Block))
                {
                    // The reference sits at the mark's center with uniform scale and the symbol's
                    // rotation. Unlike Draw, no attributes are added here.
                    add(new BlockReference(new Point3d(m.Center.X, m.Center.Y, 0), table[s.Block])
                    {
                        ScaleFactors = new Scale3d(s.Scale, s.Scale, s.Scale),
                        Rotation = s.Rotation
                    });
                    continue;
                }
                // The fallback ring is the symbol box's four corners in order. Lo (-1,-2) and Hi
                // (3,4) give (-1,-2), (3,-2), (3,4), (-1,4). It is used only when Shapes is null.
                var ring = new List<CoreVec> { s.Lo, new CoreVec(s.Hi.X, s.Lo.Y), s.Hi,
                                               new CoreVec(s.Lo.X, s.Hi.Y) };
                IReadOnlyList<ValueTuple<IReadOnlyList<CoreVec>, bool>> parts = s.Shapes
                    ?? new List<ValueTuple<IReadOnlyList<CoreVec>, bool>> { (ring, true) };
                foreach (var (shape, closed) in parts)
                {
                    // A shape needs at least two points to form a polyline.
                    if (shape.Count < 2) continue;
                    var pl = new Polyline();
                    for (int i = 0; i < shape.Count; i++)
                        pl.AddVertexAt(i, new Point2d(shape[i].X + m.Center.X, shape[i].Y + m.Center.Y), 0, 0, 0);
                    // Each shape keeps its own closed flag, and the fallback ring is always
                    // closed.
                    pl.Closed = closed;
                    add(pl);
                }
            }
        }
    }
}
