using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using ZalveRix.Core.DuctLines;

namespace ZalveRix.AutoCad.DuctLines;

// The reader's blocks: each block in the window is kept by its extents, name and layer
// (the outlets and equipment the runs end at), and whether every copy of a definition
// stands in the window of this space.
internal static partial class DuctShapes
{
    private sealed partial class Reader
    {
        /// <summary>
        /// Both corners go through m, so the kept box is in the reader's frame. A reference AutoCAD
        /// gives no extents for throws and is left out.
        /// </summary>
        private void AddBlock(Transaction tr, BlockReference block, BlockTableRecord def,
            Matrix3d m, string layer)
        {
            try
            {
                var ext = block.GeometricExtents;
                var a = V(ext.MinPoint.TransformBy(m));
                var b = V(ext.MaxPoint.TransformBy(m));
                if (Keep(a, b)) _read.Input.Blocks.Add(new DuctBlock(a, b, def.Name, layer));
            }
            catch (Autodesk.AutoCAD.Runtime.Exception) { /* no extents: nothing to end at */ }
        }

        private bool AllCopiesIn(Transaction tr, BlockTableRecord def)
        {
            // The answer is cached per definition, so each definition's references are walked once
            // per reader. A failed walk is cached as false too.
            if (_allCopiesIn.TryGetValue(def.ObjectId, out var all)) return all;
            try
            {
                using var ids = def.GetBlockReferenceIds(true, true);
                // A definition with no references counts as not all in. One copy in another space,
                // or with its insertion point outside the window, makes it false.
                all = ids.Count > 0 && ids.Cast<ObjectId>().All(id =>
                    tr.GetObject(id, OpenMode.ForRead) is BlockReference copy
                    && copy.OwnerId == _spaceId && Inside(V(copy.Position), _min, _max));
            }
            catch (Autodesk.AutoCAD.Runtime.Exception) { all = false; }
            return _allCopiesIn[def.ObjectId] = all;
        }
    }
}
