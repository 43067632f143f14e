// Stand-in for AutoCAD's AcCoreMgd: the Editor, its prompts (answered from a queue the host fills), selection, jigs and point monitor.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { Cancel = -5002, Error = -5001, Keyword = -5005, None = 5000, OK = 5100 }
    public enum SamplerStatus { OK = 0, NoChange = 1, Cancel = 2 }

    public class PromptResult
    {
        public PromptResult(PromptStatus status, string stringResult = "") { Status = status; StringResult = stringResult ?? string.Empty; }
        public PromptStatus Status { get; }
        public string StringResult { get; }
    }

    public sealed class PromptPointResult : PromptResult
    {
        public PromptPointResult(PromptStatus status, Point3d value, string stringResult = "") : base(status, stringResult) { Value = value; }
        public Point3d Value { get; }
    }

    public class PromptEntityResult : PromptResult
    {
        public PromptEntityResult(PromptStatus status, ObjectId objectId, Point3d pickedPoint, string stringResult = "") : base(status, stringResult)
        {
            ObjectId = objectId; PickedPoint = pickedPoint;
        }
        public ObjectId ObjectId { get; }
        public Point3d PickedPoint { get; }
    }

    // The entity picked inside blocks: the transform from its block to the drawing, and the block references around it, innermost first.
    public sealed class PromptNestedEntityResult : PromptEntityResult
    {
        private readonly ObjectId[] _containers;
        public PromptNestedEntityResult(PromptStatus status, ObjectId objectId, Point3d pickedPoint, Matrix3d transform, ObjectId[] containers, string stringResult = "")
            : base(status, objectId, pickedPoint, stringResult)
        {
            Transform = transform; _containers = containers ?? new ObjectId[0];
        }
        public Matrix3d Transform { get; }
        public ObjectId[] GetContainers() => _containers;
    }

    public sealed class PromptSelectionResult : PromptResult
    {
        public PromptSelectionResult(PromptStatus status, SelectionSet value) : base(status) { Value = value; }
        public SelectionSet Value { get; }
    }

    public sealed class SelectionSet
    {
        private readonly ObjectId[] _ids;
        private SelectionSet(ObjectId[] ids) { _ids = ids; }
        public static SelectionSet FromObjectIds(ObjectId[] ids) => new SelectionSet(ids);
        public int Count => _ids.Length;
        public ObjectId[] GetObjectIds() => _ids;
    }

    public sealed class SelectionFilter
    {
        public SelectionFilter(TypedValue[] value) { Value = value; }
        internal TypedValue[] Value { get; }
    }

    public sealed class KeywordCollection : List<string>
    {
        public string Default { get; set; } = string.Empty;
        /// <summary>
        /// Only the global name is kept; the local and display names and the visible and enabled
        /// flags are dropped, which AutoCAD uses for what the prompt shows and accepts.
        /// </summary>
        public void Add(string globalName, string localName, string displayName, bool visible, bool enabled) => Add(globalName);
    }

    public abstract class PromptOptions
    {
        protected PromptOptions(string message) { Message = message; }
        public string Message { get; set; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
        public bool AppendKeywordsToMessage { get; set; } = true;
        public bool AllowNone { get; set; }
    }

    public class PromptPointOptions : PromptOptions
    {
        public PromptPointOptions(string message) : base(message) { }
        public PromptPointOptions(string messageAndKeywords, string globalKeywords) : base(messageAndKeywords)
        {
            foreach (string k in globalKeywords.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)) Keywords.Add(k);
        }
        public bool UseBasePoint { get; set; }
        public Point3d BasePoint { get; set; }
    }

    public sealed class PromptCornerOptions : PromptPointOptions
    {
        public PromptCornerOptions(string message, Point3d basePoint) : base(message) { UseBasePoint = true; BasePoint = basePoint; }
    }

    public class PromptEntityOptions : PromptOptions
    {
        public PromptEntityOptions(string message) : base(message) { }
    }

    public sealed class PromptNestedEntityOptions : PromptEntityOptions
    {
        public PromptNestedEntityOptions(string message) : base(message) { }
    }

    public sealed class PromptKeywordOptions : PromptOptions
    {
        public PromptKeywordOptions(string messageAndKeywords, string globalKeywords) : base(messageAndKeywords)
        {
            foreach (string k in globalKeywords.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)) Keywords.Add(k);
        }
    }

    public sealed class PromptStringOptions : PromptOptions
    {
        public PromptStringOptions(string message) : base(message) { }
        public bool AllowSpaces { get; set; }
    }

    public sealed class PromptSelectionOptions : PromptOptions
    {
        public PromptSelectionOptions() : base(string.Empty) { }
        public string MessageForAdding { get => Message; set => Message = value; }
    }

    public sealed class JigPromptPointOptions : PromptPointOptions
    {
        public JigPromptPointOptions(string message) : base(message) { }
    }

    public sealed class JigPrompts
    {
        private readonly Editor _editor;
        internal JigPrompts(Editor editor) { _editor = editor; }
        internal PromptPointResult Last { get; private set; }
        public PromptPointResult AcquirePoint(JigPromptPointOptions options) => Last = _editor.GetPoint(options);
    }

    public abstract class Jig { }

    public abstract class DrawJig : Jig
    {
        protected internal abstract SamplerStatus Sampler(JigPrompts prompts);
        protected internal abstract bool WorldDraw(WorldDraw draw);
    }

    public sealed class InputPointContext
    {
        private readonly FullSubentityPath[] _picked;
        public InputPointContext(Point3d computedPoint, FullSubentityPath[] pickedEntities) { ComputedPoint = computedPoint; _picked = pickedEntities ?? new FullSubentityPath[0]; }
        public Point3d ComputedPoint { get; }
        public FullSubentityPath[] GetPickedEntities() => _picked;
    }

    public sealed class PointMonitorEventArgs : EventArgs
    {
        public PointMonitorEventArgs(InputPointContext context) { Context = context; }
        public InputPointContext Context { get; }
    }

    public delegate void PointMonitorEventHandler(object sender, PointMonitorEventArgs e);

    // Each prompt takes the next answer from Answers (an answer of another kind lends its status and text); an empty queue answers Cancel.
    public sealed class Editor
    {
        private readonly Document _document;
        private ViewTableRecord _view = new ViewTableRecord { Height = 1, Width = 1 };
        internal Editor(Document document) { _document = document; }

        public Queue<PromptResult> Answers { get; } = new Queue<PromptResult>();
        public List<string> Messages { get; } = new List<string>();
        public List<string> Prompts { get; } = new List<string>();
        public SelectionSet PickFirst { get; set; }
        public Matrix3d CurrentUserCoordinateSystem { get; set; } = Matrix3d.Identity;
        public event PointMonitorEventHandler PointMonitor;

        public void WriteMessage(string message, params object[] parameter) => Messages.Add(parameter.Length == 0 ? message : string.Format(message, parameter));

        private T Next<T>(PromptOptions options, Func<PromptStatus, string, T> other) where T : PromptResult
        {
            Prompts.Add(options.Message);
            PromptResult r = Answers.Count > 0 ? Answers.Dequeue() : null;
            return r as T ?? other(r?.Status ?? PromptStatus.Cancel, r?.StringResult);
        }

        /// <summary>
        /// The queued answer comes back whatever the options allow: keywords, AllowNone and the
        /// base point are not checked, while AutoCAD returns Keyword only for a keyword the options
        /// define and takes an empty reply only with AllowNone.
        /// </summary>
        public PromptPointResult GetPoint(PromptPointOptions options) => Next(options, (s, k) => new PromptPointResult(s, default(Point3d), k));
        public PromptPointResult GetCorner(PromptCornerOptions options) => GetPoint(options);
        public PromptEntityResult GetEntity(PromptEntityOptions options) => Next(options, (s, k) => new PromptEntityResult(s, ObjectId.Null, default(Point3d), k));
        public PromptNestedEntityResult GetNestedEntity(PromptNestedEntityOptions options)
            => Next(options, (s, k) => new PromptNestedEntityResult(s, ObjectId.Null, default(Point3d), Matrix3d.Identity, null, k));
        public PromptResult GetKeywords(PromptKeywordOptions options) => Next(options, (s, k) => new PromptResult(s, k));
        public PromptResult GetString(PromptStringOptions options) => Next(options, (s, k) => new PromptResult(s, k));
        public PromptSelectionResult GetSelection(PromptSelectionOptions options) => GetSelection(options, null);
        // The picked objects that pass the filter's type names, as AutoCAD keeps only those.
        public PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter filter)
        {
            PromptSelectionResult picked = Next(options, (s, k) => new PromptSelectionResult(s, null));
            if (picked.Status != PromptStatus.OK || filter == null) return picked;
            ObjectId[] kept;
            using (Transaction tr = _document.Database.TransactionManager.StartOpenCloseTransaction())
                kept = picked.Value.GetObjectIds().Where(id => Passes((Entity)tr.GetObject(id, OpenMode.ForRead), filter)).ToArray();
            return kept.Length == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, SelectionSet.FromObjectIds(kept));
        }

        public PromptSelectionResult SelectImplied()
            => PickFirst == null || PickFirst.Count == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, PickFirst);

        // The entities of the current space whose box meets the window (corners in the user coordinate system) and pass the filter's type names.
        public PromptSelectionResult SelectCrossingWindow(Point3d pt1, Point3d pt2, SelectionFilter filter)
        {
            Point3d a = pt1.TransformBy(CurrentUserCoordinateSystem), b = pt2.TransformBy(CurrentUserCoordinateSystem);
            var found = new List<ObjectId>();
            Database db = _document.Database;
            using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction())
                foreach (ObjectId id in (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead))
                {
                    var e = (Entity)tr.GetObject(id, OpenMode.ForRead);
                    if (!Passes(e, filter)) continue;
                    Extents3d box;
                    try { box = e.GeometricExtents; } catch (Runtime.Exception) { continue; }
                    if (box.MaxPoint.X >= Math.Min(a.X, b.X) && box.MinPoint.X <= Math.Max(a.X, b.X)
                        && box.MaxPoint.Y >= Math.Min(a.Y, b.Y) && box.MinPoint.Y <= Math.Max(a.Y, b.Y)) found.Add(id);
                }
            return found.Count == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, SelectionSet.FromObjectIds(found.ToArray()));
        }

        private static bool Passes(Entity e, SelectionFilter filter)
        {
            // Only group code 0 type names are applied, matched exactly without regard to case;
            // AutoCAD also applies the filter's other codes, such as layer or colour, and
            // wildcards such as *LINE.
            string[] names = filter?.Value.Where(v => v.TypeCode == (int)DxfCode.Start).SelectMany(v => ((string)v.Value).Split(',')).ToArray();
            return names == null || names.Length == 0 || names.Contains(DxfName(e), StringComparer.OrdinalIgnoreCase);
        }

        private static string DxfName(Entity e)
        {
            switch (e)
            {
                case Polyline _: return "LWPOLYLINE";
                case BlockReference _: return "INSERT";
                case Table _: return "ACAD_TABLE";
                case AttributeDefinition _: return "ATTDEF";
                case AttributeReference _: return "ATTRIB";
                case DBText _: return "TEXT";
                case MLeader _: return "MULTILEADER";
                default: return e.GetType().Name.ToUpperInvariant();
            }
        }

        // One sample from the next answer; the jig draws once if it took it.
        public PromptResult Drag(Jig jig)
        {
            var draw = (DrawJig)jig;
            var prompts = new JigPrompts(this);
            SamplerStatus sampled = draw.Sampler(prompts);
            if (sampled == SamplerStatus.Cancel) return new PromptResult(PromptStatus.Cancel);
            draw.WorldDraw(new WorldDraw());
            return new PromptResult(prompts.Last?.Status ?? PromptStatus.Cancel, prompts.Last?.StringResult);
        }

        public ViewTableRecord GetCurrentView()
            => new ViewTableRecord { CenterPoint = _view.CenterPoint, Height = _view.Height, Width = _view.Width, ViewDirection = _view.ViewDirection, Target = _view.Target, ViewTwist = _view.ViewTwist };

        public void SetCurrentView(ViewTableRecord value) => _view = value;

        /// <summary>
        /// Only sets CVPORT to 1 and leaves the database's current space as it was, while AutoCAD
        /// makes paper space current.
        /// </summary>
        public bool SwitchToPaperSpace()
        {
            ApplicationServices.Core.Application.SetSystemVariable("CVPORT", (short)1);
            return true;
        }

        /// <summary>
        /// Both do nothing here, while AutoCAD repaints and regenerates the drawing.
        /// </summary>
        public void UpdateScreen() { }
        public void Regen() { }
    }
}

namespace Autodesk.AutoCAD.GraphicsInterface
{
    // What is drawn as transients now, with its drawing mode.
    public sealed class TransientManager
    {
        public static TransientManager CurrentTransientManager { get; } = new TransientManager();
        public Dictionary<Drawable, TransientDrawingMode> Transients { get; } = new Dictionary<Drawable, TransientDrawingMode>();

        /// <summary>
        /// subDrawingMode and viewportNumbers are ignored and nothing is drawn, while AutoCAD shows
        /// the transient in the listed viewports; adding the same drawable twice gives false.
        /// </summary>
        public bool AddTransient(Drawable drawable, TransientDrawingMode mode, int subDrawingMode, Geometry.IntegerCollection viewportNumbers)
        {
            if (Transients.ContainsKey(drawable)) return false;
            Transients[drawable] = mode;
            return true;
        }

        public bool EraseTransient(Drawable drawable, Geometry.IntegerCollection viewportNumbers) => Transients.Remove(drawable);
    }
}
