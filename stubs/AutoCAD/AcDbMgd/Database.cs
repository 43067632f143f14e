// Stand-in for AutoCAD's AcDbMgd: the Database (its objects kept in memory, a drawing file as this stand-in's own XML), ids and transactions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead = 0, ForWrite = 1 }
    public enum FileOpenMode { OpenForReadAndWriteNoShare = 1, OpenForReadAndAllShare = 4 }
    public enum DwgVersion { Current = 33 }
    public enum DxfCode { Start = 0, Text = 1 }
    public enum DuplicateRecordCloning { Ignore = 1 }
    public enum UnitsValue { Undefined = 0, Inches = 1, Millimeters = 4 }

    [Serializable]
    public struct Handle
    {
        public Handle(long value) { Value = value; }
        public long Value { get; }
        public override string ToString() => Value.ToString("X");
    }

    [Serializable]
    public struct ObjectId
    {
        internal readonly DBObject Obj;
        internal ObjectId(DBObject obj) { Obj = obj; }
        public static ObjectId Null => default(ObjectId);
        public bool IsNull => Obj == null;
        public bool IsErased => Obj != null && Obj.IsErased;
        public Handle Handle => Obj == null ? default(Handle) : Obj.Handle;
        public Database Database => Obj?.Database;
        public RXClass ObjectClass => Obj?.GetRXClass();
        public static bool operator ==(ObjectId a, ObjectId b) => ReferenceEquals(a.Obj, b.Obj);
        public static bool operator !=(ObjectId a, ObjectId b) => !ReferenceEquals(a.Obj, b.Obj);
        public override bool Equals(object o) => o is ObjectId id && id == this;
        public override int GetHashCode() => Obj == null ? 0 : Obj.GetHashCode();
        public override string ToString() => "(" + Handle.Value + ")";
    }

    [Serializable]
    public struct TypedValue
    {
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
        public short TypeCode { get; }
        public object Value { get; }
    }

    [Serializable]
    public sealed class ResultBuffer : DisposableWrapper, IEnumerable<TypedValue>
    {
        private readonly List<TypedValue> _values;
        public ResultBuffer(params TypedValue[] values) { _values = new List<TypedValue>(values); }
        public IEnumerator<TypedValue> GetEnumerator() => _values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class ObjectIdCollection : DisposableWrapper, IEnumerable<ObjectId>
    {
        private readonly List<ObjectId> _ids;
        public ObjectIdCollection() { _ids = new List<ObjectId>(); }
        public ObjectIdCollection(ObjectId[] ids) { _ids = new List<ObjectId>(ids); }
        public int Count => _ids.Count;
        public int Add(ObjectId value) { _ids.Add(value); return _ids.Count - 1; }
        public IEnumerator<ObjectId> GetEnumerator() => _ids.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class DBObjectCollection : DisposableWrapper, IEnumerable
    {
        internal readonly List<DBObject> Items = new List<DBObject>();
        internal void Add(DBObject value) => Items.Add(value);
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    public sealed class IdMapping : DisposableWrapper { }

    [Serializable]
    public struct Extents3d
    {
        public Extents3d(Point3d min, Point3d max) { MinPoint = min; MaxPoint = max; }
        public Point3d MinPoint { get; }
        public Point3d MaxPoint { get; }
        internal static Extents3d Of(IEnumerable<Point3d> points)
        {
            var list = points.ToList();
            if (list.Count == 0) throw new Runtime.Exception(ErrorStatus.InvalidExtents);
            return new Extents3d(new Point3d(list.Min(p => p.X), list.Min(p => p.Y), list.Min(p => p.Z)),
                new Point3d(list.Max(p => p.X), list.Max(p => p.Y), list.Max(p => p.Z)));
        }
        internal IEnumerable<Point3d> Corners()
        {
            foreach (double x in new[] { MinPoint.X, MaxPoint.X })
                foreach (double y in new[] { MinPoint.Y, MaxPoint.Y })
                    foreach (double z in new[] { MinPoint.Z, MaxPoint.Z }) yield return new Point3d(x, y, z);
        }
    }

    [Serializable]
    public sealed class Database : DisposableWrapper
    {
        private Dictionary<long, DBObject> _objects = new Dictionary<long, DBObject>();
        private long _next = 1;
        [NonSerialized] private TransactionManager _transactions;

        // buildDefaultDrawing makes what a new AutoCAD drawing holds: its tables, model and paper space, layer 0, style Standard, the named object dictionary.
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            if (!buildDefaultDrawing) return;
            var blocks = new BlockTable(); BlockTableId = Add(blocks, ObjectId.Null);
            var layers = new LayerTable(); LayerTableId = Add(layers, ObjectId.Null);
            var styles = new TextStyleTable(); TextStyleTableId = Add(styles, ObjectId.Null);
            var linetypes = new LinetypeTable(); LinetypeTableId = Add(linetypes, ObjectId.Null);
            foreach (string lt in new[] { "ByBlock", "ByLayer", "Continuous" }) linetypes.Add(new LinetypeTableRecord { Name = lt });
            Clayer = layers.Add(new LayerTableRecord { Name = "0" });
            Textstyle = styles.Add(new TextStyleTableRecord { Name = "Standard", FileName = "txt" });
            var nod = new DBDictionary(); NamedObjectsDictionaryId = Add(nod, ObjectId.Null);
            GroupDictionaryId = nod.SetAt("ACAD_GROUP", new DBDictionary());
            LayoutDictionaryId = nod.SetAt("ACAD_LAYOUT", new DBDictionary());
            PlotSettingsDictionaryId = nod.SetAt("ACAD_PLOTSETTINGS", new DBDictionary());
            var layouts = (DBDictionary)LayoutDictionaryId.Obj;
            string[] spaces = { BlockTableRecord.ModelSpace, BlockTableRecord.PaperSpace }, names = { "Model", "Layout1" };
            for (int order = 0; order < 2; order++)
            {
                ObjectId btr = blocks.Add(new BlockTableRecord { Name = spaces[order] });
                var layout = new Layout { LayoutName = names[order], TabOrder = order, ModelType = order == 0, BlockTableRecordId = btr };
                ((BlockTableRecord)btr.Obj).LayoutId = layouts.SetAt(layout.LayoutName, layout);
            }
            CurrentSpaceId = ((BlockTable)BlockTableId.Obj)[BlockTableRecord.ModelSpace];
            OriginalFileVersion = DwgVersion.Current;
        }

        public ObjectId BlockTableId { get; private set; }
        public ObjectId LayerTableId { get; private set; }
        public ObjectId TextStyleTableId { get; private set; }
        public ObjectId LinetypeTableId { get; private set; }
        public ObjectId NamedObjectsDictionaryId { get; private set; }
        public ObjectId GroupDictionaryId { get; private set; }
        public ObjectId LayoutDictionaryId { get; private set; }
        public ObjectId PlotSettingsDictionaryId { get; private set; }
        public ObjectId CurrentSpaceId { get; set; }
        public ObjectId Clayer { get; set; }
        public ObjectId Textstyle { get; set; }
        public UnitsValue Insunits { get; set; }
        public double Ltscale { get; set; } = 1;
        public DwgVersion OriginalFileVersion { get; private set; }
        public TransactionManager TransactionManager => _transactions ?? (_transactions = new TransactionManager(this));

        internal IEnumerable<DBObject> All => _objects.Values;

        internal ObjectId Add(DBObject obj, ObjectId owner)
        {
            if (obj.Database == null)
            {
                obj.Db = this;
                obj.HandleValue = _next++;
                _objects[obj.HandleValue] = obj;
            }
            obj.Owner = owner;
            return obj.ObjectId;
        }

        /// <summary>
        /// createIfNotFound and identifier are ignored here, so an unknown handle always throws
        /// eKeyNotFound; AutoCAD, when asked to create, hands back a new id for that handle.
        /// </summary>
        public ObjectId GetObjectId(bool createIfNotFound, Handle objHandle, int identifier)
            => _objects.TryGetValue(objHandle.Value, out DBObject obj) ? obj.ObjectId : throw new Runtime.Exception(ErrorStatus.KeyNotFound, objHandle.ToString());

        // Reads a drawing this stand-in saved; a real .dwg file is not read (eBadDwgHeader).
        public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string password)
        {
            if (!File.Exists(fileName)) throw new Runtime.Exception(ErrorStatus.FileNotFound, fileName);
            Database read;
            try
            {
                using (var reader = XmlReader.Create(fileName)) read = (Database)Serializer().ReadObject(reader);
            }
            catch (SerializationException) { throw new Runtime.Exception(ErrorStatus.BadDwgHeader, fileName); }
            catch (XmlException) { throw new Runtime.Exception(ErrorStatus.BadDwgHeader, fileName); }
            foreach (FieldInfo f in Fields()) f.SetValue(this, f.GetValue(read));
            foreach (DBObject obj in _objects.Values) obj.Db = this;
        }

        /// <summary>
        /// Empty here, since ReadDwgFile already loads everything; in AutoCAD it forces all objects
        /// into memory and releases the file.
        /// </summary>
        public void CloseInput(bool closeFile) { }

        /// <summary>
        /// Writes this stub's XML and ignores version, where AutoCAD writes a DWG file of that
        /// version.
        /// </summary>
        public void SaveAs(string fileName, DwgVersion version)
        {
            using (var writer = XmlWriter.Create(fileName)) Serializer().WriteObject(writer, this);
        }

        private static IEnumerable<FieldInfo> Fields()
            => typeof(Database).GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                .Where(f => !f.IsNotSerialized);

        private static DataContractSerializer Serializer()
            => new DataContractSerializer(typeof(Database), new DataContractSerializerSettings
            {
                PreserveObjectReferences = true,
                KnownTypes = typeof(Database).Assembly.GetTypes().Where(t => t.IsSerializable && !t.IsAbstract && !t.ContainsGenericParameters)
                    .Concat(new[] { typeof(List<ObjectId>), typeof(List<DBObject>) })
            });

        /// <summary>
        /// Only adds a record by name without reading fileName, so an unknown linetype never throws
        /// and the record has no dash pattern; AutoCAD reads the definition from the linetype file.
        /// </summary>
        public void LoadLineTypeFile(string ltypeName, string fileName)
        {
            var table = (LinetypeTable)LinetypeTableId.Obj;
            if (!table.Has(ltypeName)) table.Add(new LinetypeTableRecord { Name = ltypeName, FileName = fileName });
        }

        // An xref is a block table record that names its drawing; its content stays in that drawing.
        public ObjectId AttachXref(string fileName, string blockName)
            => ((BlockTable)BlockTableId.Obj).Add(new BlockTableRecord { Name = blockName, PathName = fileName, IsFromExternalReference = true });

        // Copies block table records with their entities into another drawing; a name the target has is kept there (Ignore).
        public void WblockCloneObjects(ObjectIdCollection identifiers, ObjectId id, IdMapping mapping, DuplicateRecordCloning cloning, bool deferTranslation)
        {
            var target = (BlockTable)id.Obj;
            foreach (ObjectId source in identifiers)
            {
                var record = (BlockTableRecord)source.Obj;
                if (target.Has(record.Name)) continue;
                var copy = new BlockTableRecord { Name = record.Name, Origin = record.Origin };
                target.Add(copy);
                foreach (ObjectId e in record) copy.AppendEntity((Entity)e.Obj.Copy());
            }
        }
    }

    public sealed class TransactionManager
    {
        private readonly Database _db;
        internal readonly Stack<Transaction> Open = new Stack<Transaction>();
        internal TransactionManager(Database db) { _db = db; }
        internal Transaction Top => Open.Count == 0 ? null : Open.Peek();
        public Transaction StartTransaction() { var t = new Transaction(this); Open.Push(t); return t; }
        /// <summary>
        /// Pushed on the same stack as ordinary transactions, so it can become Top and keep the
        /// snapshots that TransformBy records; in AutoCAD an open-close transaction stays outside
        /// the manager's stack.
        /// </summary>
        public OpenCloseTransaction StartOpenCloseTransaction() { var t = new OpenCloseTransaction(this); Open.Push(t); return t; }
    }

    // Objects are live: GetObject hands the object itself; Abort puts back what was opened for write and drops what was added.
    public class Transaction : DisposableWrapper
    {
        private readonly TransactionManager _manager;
        private readonly Dictionary<DBObject, object> _before = new Dictionary<DBObject, object>();
        private readonly List<DBObject> _added = new List<DBObject>();
        private bool _done;
        internal Transaction(TransactionManager manager) { _manager = manager; }

        public DBObject GetObject(ObjectId id, OpenMode mode)
        {
            if (id.IsNull) throw new Runtime.Exception(ErrorStatus.NullObjectId);
            if (id.IsErased) throw new Runtime.Exception(ErrorStatus.WasErased, id.ToString());
            if (mode == OpenMode.ForWrite) Keep(id.Obj);
            return id.Obj;
        }

        internal void Keep(DBObject obj)
        {
            if (!_before.ContainsKey(obj) && !_added.Contains(obj)) _before[obj] = obj.Snapshot();
        }

        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (add) _added.Add(obj);
        }

        public void Commit() { End(); }

        public void Abort()
        {
            if (_done) return;
            foreach (KeyValuePair<DBObject, object> kept in _before) kept.Key.Restore(kept.Value);
            foreach (DBObject obj in _added) obj.Erase();
            End();
        }

        private void End()
        {
            _done = true;
            if (_manager.Open.Count > 0 && _manager.Open.Peek() == this) _manager.Open.Pop();
        }

        protected override void DeleteUnmanagedObject() => Abort();
    }

    public sealed class OpenCloseTransaction : Transaction
    {
        internal OpenCloseTransaction(TransactionManager manager) : base(manager) { }
    }

    public static class HostApplicationServices
    {
        public static Database WorkingDatabase { get; set; }
    }

    public static class SymbolUtilityServices
    {
        private const string Forbidden = "<>/\\\":;?*|,=`";

        public static void ValidateSymbolName(string name, bool allowVerticalBar)
        {
            if (string.IsNullOrEmpty(name) || name.Length > 255 || name.Trim() != name
                || name.Any(c => c < ' ' || Forbidden.IndexOf(c) >= 0 && !(c == '|' && allowVerticalBar)))
                throw new Runtime.Exception(ErrorStatus.InvalidInput, name);
        }

        public static ObjectId GetBlockModelSpaceId(Database db) => ((BlockTable)db.BlockTableId.Obj)[BlockTableRecord.ModelSpace];
    }
}
