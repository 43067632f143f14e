// Stand-in for AutoCAD's AcDbMgd: DBObject and its tables, records, dictionaries, groups, layouts and plot settings, held as plain data.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    [Serializable]
    public abstract class DBObject : Drawable
    {
        [NonSerialized] internal Database Db;
        internal long HandleValue;
        internal ObjectId Owner;
        private bool _erased;
        private ObjectId _extension;
        internal List<ObjectId> Reactors = new List<ObjectId>();

        public Database Database => Db;
        public ObjectId OwnerId => Owner;
        public ObjectId ObjectId => Db == null ? ObjectId.Null : new ObjectId(this);
        public Handle Handle => new Handle(HandleValue);
        public bool IsErased => _erased;
        public ObjectId ExtensionDictionary => _extension;
        /// <summary>
        /// No open mode is tracked here, so erasing an object that was opened for read succeeds,
        /// whereas AutoCAD throws a not open for write exception; the only effect besides the flag
        /// is that the top transaction keeps a snapshot through Keep.
        /// </summary>
        public void Erase() { Keep(); _erased = true; }
        public void UpgradeOpen() => Keep();
        public ObjectIdCollection GetPersistentReactorIds() => new ObjectIdCollection(Reactors.ToArray());

        public void CreateExtensionDictionary()
        {
            if (_extension.IsNull) _extension = Db.Add(new DBDictionary(), ObjectId);
        }

        private void Keep() => Db?.TransactionManager.Top?.Keep(this);

        internal object Snapshot() => MemberwiseClone();

        internal void Restore(object copy)
        {
            for (Type t = GetType(); t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
                    f.SetValue(this, f.GetValue(copy));
        }

        // A copy outside any database, its lists its own.
        internal DBObject Copy()
        {
            var copy = (DBObject)MemberwiseClone();
            copy.Db = null; copy.HandleValue = 0; copy.Owner = ObjectId.Null; copy._erased = false; copy._extension = ObjectId.Null;
            copy.Reactors = new List<ObjectId>();
            copy.CopyLists();
            return copy;
        }

        internal virtual void CopyLists() { }
    }

    [Serializable]
    public abstract class SymbolTableRecord : DBObject
    {
        public string Name { get; set; } = string.Empty;
        public bool IsDependent => Name.Contains("|");
    }

    [Serializable]
    public abstract class SymbolTable : DBObject, IEnumerable
    {
        private readonly List<ObjectId> _records = new List<ObjectId>();

        private SymbolTableRecord Find(string name) => _records.Where(id => !id.IsErased).Select(id => (SymbolTableRecord)id.Obj)
            .FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));

        public bool Has(string key) => Find(key) != null;
        public ObjectId this[string key] => Find(key)?.ObjectId ?? throw new Runtime.Exception(ErrorStatus.KeyNotFound, key);

        public ObjectId Add(SymbolTableRecord value)
        {
            if (Has(value.Name)) throw new Runtime.Exception(ErrorStatus.DuplicateKey, value.Name);
            ObjectId id = Db.Add(value, ObjectId);
            _records.Add(id);
            return id;
        }

        public IEnumerator GetEnumerator() => _records.Where(id => !id.IsErased).GetEnumerator();
    }

    [Serializable] public sealed class BlockTable : SymbolTable { }
    [Serializable] public sealed class LayerTable : SymbolTable { }
    [Serializable] public sealed class TextStyleTable : SymbolTable { }
    [Serializable] public sealed class LinetypeTable : SymbolTable { }

    [Serializable]
    public sealed class LinetypeTableRecord : SymbolTableRecord
    {
        internal string FileName;
    }

    [Serializable]
    public sealed class LayerTableRecord : SymbolTableRecord
    {
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByAci, 7);
        public string Description { get; set; } = string.Empty;
        public bool IsOff { get; set; }
        public bool IsFrozen { get; set; }
        public bool IsLocked { get; set; }
        public bool IsPlottable { get; set; } = true;
    }

    [Serializable]
    public sealed class TextStyleTableRecord : SymbolTableRecord
    {
        public FontDescriptor Font { get; set; }
        public string FileName { get; set; } = string.Empty;
        public double TextSize { get; set; }
        public string BigFontFileName { get; set; } = string.Empty;
    }

    [Serializable]
    public sealed class BlockTableRecord : SymbolTableRecord, IEnumerable
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";
        private readonly List<ObjectId> _entities = new List<ObjectId>();

        public Point3d Origin { get; set; }
        public ObjectId LayoutId { get; set; }
        public bool IsLayout => !LayoutId.IsNull;
        public bool IsAnonymous => Name.StartsWith("*") && !IsLayout;
        public bool IsFromExternalReference { get; set; }
        public bool IsFromOverlayReference { get; set; }
        public bool IsResolved { get; set; }
        public string PathName { get; set; } = string.Empty;
        public bool HasAttributeDefinitions => this.Cast<ObjectId>().Any(id => id.Obj is AttributeDefinition);

        public ObjectId AppendEntity(Entity entity)
        {
            ObjectId id = Db.Add(entity, ObjectId);
            _entities.Add(id);
            return id;
        }

        /// <summary>
        /// Both flags are ignored: only references whose own block record is this one are listed,
        /// as with directOnly true, while AutoCAD with directOnly false also returns references
        /// nested inside other blocks.
        /// </summary>
        public ObjectIdCollection GetBlockReferenceIds(bool directOnly, bool forceValidity)
            => new ObjectIdCollection(Db.All.OfType<BlockReference>().Where(r => !r.IsErased && r.BlockTableRecord.Obj == this).Select(r => r.ObjectId).ToArray());

        public IEnumerator GetEnumerator() => _entities.Where(id => !id.IsErased).GetEnumerator();
    }

    // A view (the editor's current one is not in the drawing).
    [Serializable]
    public sealed class ViewTableRecord : SymbolTableRecord
    {
        public Point2d CenterPoint { get; set; }
        public double Height { get; set; }
        public double Width { get; set; }
        public Vector3d ViewDirection { get; set; } = Vector3d.ZAxis;
        public Point3d Target { get; set; }
        public double ViewTwist { get; set; }
    }

    [Serializable]
    public struct DBDictionaryEntry
    {
        internal DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; }
        public string Key { get; }
        public ObjectId Value { get; }
    }

    // Entries kept in key order, keys without regard to case, as AutoCAD's dictionaries are.
    [Serializable]
    public sealed class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
    {
        private readonly List<DBDictionaryEntry> _entries = new List<DBDictionaryEntry>();

        private List<DBDictionaryEntry> Live => _entries.Where(e => !e.Value.IsErased).ToList();
        private int IndexOf(string key) => _entries.FindIndex(e => !e.Value.IsErased && string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));

        public bool Contains(string searchKey) => IndexOf(searchKey) >= 0;
        public ObjectId GetAt(string entryName) => IndexOf(entryName) is int i && i >= 0 ? _entries[i].Value : throw new Runtime.Exception(ErrorStatus.KeyNotFound, entryName);

        public ObjectId SetAt(string searchKey, DBObject newValue)
        {
            int i = IndexOf(searchKey);
            if (i >= 0) _entries.RemoveAt(i);
            ObjectId id = Db.Add(newValue, ObjectId);
            _entries.Add(new DBDictionaryEntry(searchKey, id));
            _entries.Sort((a, b) => string.Compare(a.Key, b.Key, StringComparison.OrdinalIgnoreCase));
            return id;
        }

        public void Remove(string key)
        {
            int i = IndexOf(key);
            if (i < 0) throw new Runtime.Exception(ErrorStatus.KeyNotFound, key);
            _entries.RemoveAt(i);
        }

        public IEnumerator<DBDictionaryEntry> GetEnumerator() => Live.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    [Serializable]
    public sealed class Xrecord : DBObject
    {
        public ResultBuffer Data { get; set; }
    }

    // A group lists its entities; each entity names the group among its reactors.
    [Serializable]
    public sealed class Group : DBObject
    {
        private readonly List<ObjectId> _entities = new List<ObjectId>();
        public Group(string description, bool selectable) { Description = description; Selectable = selectable; }
        public string Description { get; set; }
        public bool Selectable { get; set; }
        public ObjectId[] GetAllEntityIds() => _entities.Where(id => !id.IsErased).ToArray();

        public void Append(ObjectIdCollection ids)
        {
            foreach (ObjectId id in ids)
            {
                _entities.Add(id);
                id.Obj.Reactors.Add(ObjectId);
            }
        }
    }

    public enum PlotPaperUnit { Inches = 0, Millimeters = 1 }
    public enum PlotType { Display = 0, Extents = 1, Limits = 2, View = 3, Window = 4, Layout = 5 }
    public enum PlotRotation { Degrees000 = 0, Degrees090 = 1, Degrees180 = 2, Degrees270 = 3 }
    public enum StdScaleType { ScaleToFit = 0 }
    public enum ShadePlotType { AsDisplayed = 0 }

    [Serializable]
    public struct CustomScale
    {
        public CustomScale(double numerator, double denominator) { Numerator = numerator; Denominator = denominator; }
        public double Numerator { get; }
        public double Denominator { get; }
    }

    [Serializable]
    public struct Extents2d
    {
        public Extents2d(Point2d min, Point2d max) { MinPoint = min; MaxPoint = max; }
        public Point2d MinPoint { get; }
        public Point2d MaxPoint { get; }
    }

    // A page setup; its settings are plain properties here (AutoCAD sets them through PlotSettingsValidator).
    [Serializable]
    public class PlotSettings : DBObject
    {
        public PlotSettings(bool modelType) { ModelType = modelType; }
        public string PlotSettingsName { get; set; } = string.Empty;
        public bool ModelType { get; set; }
        public string PlotConfigurationName { get; set; } = "None";
        public string CanonicalMediaName { get; set; } = string.Empty;
        public string CurrentStyleSheet { get; set; } = string.Empty;
        public PlotType PlotType { get; set; } = PlotType.Layout;
        public string PlotViewName { get; set; } = string.Empty;
        public PlotRotation PlotRotation { get; set; }
        public PlotPaperUnit PlotPaperUnits { get; set; }
        public bool UseStandardScale { get; set; }
        public StdScaleType StdScaleType { get; set; }
        public double StdScale { get; set; } = 1;
        public CustomScale CustomPrintScale { get; set; } = new CustomScale(1, 1);
        public bool PlotCentered { get; set; }
        public Point2d PlotOrigin { get; set; }
        public Extents2d PlotWindowArea { get; set; }
        public bool ScaleLineweights { get; set; }
        public bool PrintLineweights { get; set; } = true;
        public bool PlotPlotStyles { get; set; } = true;
        public bool ShowPlotStyles { get; set; }
        public bool PlotHidden { get; set; }
        public ShadePlotType ShadePlot { get; set; }
        public ObjectId ShadePlotId { get; set; }

        // Takes the other's plot settings and their name, as AutoCAD's does; its own kind and place in the drawing stay.
        public void CopyFrom(DBObject source)
        {
            var from = (PlotSettings)source;
            foreach (PropertyInfo p in typeof(PlotSettings).GetProperties())
                if (p.CanWrite && p.Name != nameof(ModelType)) p.SetValue(this, p.GetValue(from));
        }

        public void AddToPlotSettingsDictionary(Database toDatabase)
            => ((DBDictionary)toDatabase.PlotSettingsDictionaryId.Obj).SetAt(PlotSettingsName, this);
    }

    [Serializable]
    public sealed class Layout : PlotSettings
    {
        public Layout() : base(false) { }
        public string LayoutName { get; set; } = string.Empty;
        public int TabOrder { get; set; }
        public ObjectId BlockTableRecordId { get; set; }
    }

    // The layouts of the working database.
    public sealed class LayoutManager
    {
        public static LayoutManager Current { get; } = new LayoutManager();
        private static Database Db => HostApplicationServices.WorkingDatabase ?? throw new Runtime.Exception(ErrorStatus.NoDocument);
        private static IEnumerable<Layout> Layouts => ((DBDictionary)Db.LayoutDictionaryId.Obj).Select(e => (Layout)e.Value.Obj);
        private static Layout Find(string name) => Layouts.FirstOrDefault(l => string.Equals(l.LayoutName, name, StringComparison.OrdinalIgnoreCase))
            ?? throw new Runtime.Exception(ErrorStatus.KeyNotFound, name);

        public string CurrentLayout
        {
            get => Layouts.First(l => l.BlockTableRecordId == Db.CurrentSpaceId).LayoutName;
            set => Db.CurrentSpaceId = Find(value).BlockTableRecordId;
        }

        public ObjectId GetLayoutId(string name) => Layouts.FirstOrDefault(l => string.Equals(l.LayoutName, name, StringComparison.OrdinalIgnoreCase))?.ObjectId ?? ObjectId.Null;

        /// <summary>
        /// No check is made on the new name, so a layout already holding that name loses its
        /// dictionary entry to this one, whereas AutoCAD rejects a duplicate layout name with an
        /// exception.
        /// </summary>
        public void RenameLayout(string oldName, string newName)
        {
            Layout layout = Find(oldName);
            var dictionary = (DBDictionary)Db.LayoutDictionaryId.Obj;
            dictionary.Remove(layout.LayoutName);
            layout.LayoutName = newName;
            dictionary.SetAt(newName, layout);
        }
    }
}
