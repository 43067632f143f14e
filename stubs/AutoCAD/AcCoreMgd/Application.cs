// Stand-in for AutoCAD's AcCoreMgd: Core.Application, Document and DocumentCollection; system variables; the events the plug-in subscribes to.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public delegate void SystemVariableChangedEventHandler(object sender, SystemVariableChangedEventArgs e);

    public sealed class SystemVariableChangedEventArgs : EventArgs
    {
        public SystemVariableChangedEventArgs(string name) { Name = name; }
        public string Name { get; }
    }

    public sealed class DocumentLock : Runtime.DisposableWrapper
    {
        private readonly Document _document;
        internal DocumentLock(Document document) { _document = document; document.Locks++; }
        /// <summary>
        /// Only counts locks on the document and blocks nothing, unlike AutoCAD, where the lock
        /// gives exclusive access to the drawing.
        /// </summary>
        protected override void DeleteUnmanagedObject() => _document.Locks--;
    }

    // A drawing open in AutoCAD: its database, its editor, its name; the macros sent to it are kept in order.
    public sealed class Document : Runtime.DisposableWrapper
    {
        public Document(Database database, string name, bool isNamedDrawing, bool isReadOnly)
        {
            Database = database; Name = name; IsNamedDrawing = isNamedDrawing; IsReadOnly = isReadOnly; Editor = new Editor(this);
        }
        public Database Database { get; }
        public Editor Editor { get; }
        public string Name { get; }
        public bool IsNamedDrawing { get; }
        public bool IsReadOnly { get; }
        public int Locks { get; internal set; }
        public List<string> SentStrings { get; } = new List<string>();
        internal Interop.AcadDocument AcadDocument { get; } = new Interop.AcadDocument();
        public DocumentLock LockDocument() => new DocumentLock(this);
        /// <summary>
        /// Only records the string, while AutoCAD queues it to run as commands in the document;
        /// nothing here ever runs it.
        /// </summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand) => SentStrings.Add(command);
    }

    public static class DocumentExtension
    {
        public static void CloseAndDiscard(this Document doc) => Core.Application.DocumentManager.Close(doc);

        public static void CloseAndSave(this Document doc, string fileName)
        {
            doc.Database.SaveAs(fileName, DwgVersion.Current);
            Core.Application.DocumentManager.Close(doc);
        }

        public static object GetAcadDocument(this Document doc) => doc.AcadDocument;
    }

    public static class DocumentCollectionExtension
    {
        public static Document Open(this DocumentCollection collection, string fileName, bool forReadOnly)
        {
            var db = new Database(false, true);
            db.ReadDwgFile(fileName, forReadOnly ? FileOpenMode.OpenForReadAndAllShare : FileOpenMode.OpenForReadAndWriteNoShare, true, string.Empty);
            var doc = new Document(db, Path.GetFullPath(fileName), true, forReadOnly);
            collection.Add(doc);
            return doc;
        }
    }

    public sealed class DocumentCollection : IEnumerable
    {
        private readonly List<Document> _documents = new List<Document>();
        private Document _active;

        public Document MdiActiveDocument
        {
            get => _active;
            set
            {
                _active = value;
                HostApplicationServices.WorkingDatabase = value?.Database;
            }
        }

        public void Add(Document document)
        {
            _documents.Add(document);
            MdiActiveDocument = document;
        }

        internal void Close(Document document)
        {
            _documents.Remove(document);
            document.Dispose();
            if (_active == document) MdiActiveDocument = _documents.LastOrDefault();
        }

        public IEnumerator GetEnumerator() => _documents.ToList().GetEnumerator();
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    // TILEMODE and INSUNITS are read from the working drawing; the other system variables are what the host set,
    // and reading one it did not set is eInvalidInput, as for an unknown name.
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
        public static Dictionary<string, object> SystemVariables { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        public static Windows.Window MainWindow { get; set; }
        /// <summary>
        /// Never raised in this stub, since nothing in Application invokes it, whereas AutoCAD
        /// raises it each time it goes idle.
        /// </summary>
        public static event EventHandler Idle;
        public static event SystemVariableChangedEventHandler SystemVariableChanged;

        public static object GetSystemVariable(string name)
        {
            Database db = HostApplicationServices.WorkingDatabase;
            if (db != null && name.Equals("TILEMODE", StringComparison.OrdinalIgnoreCase))
                return (short)(db.CurrentSpaceId == SymbolUtilityServices.GetBlockModelSpaceId(db) ? 1 : 0);
            if (db != null && name.Equals("INSUNITS", StringComparison.OrdinalIgnoreCase)) return (short)db.Insunits;
            return SystemVariables.TryGetValue(name, out object value) ? value : throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, name);
        }

        public static void SetSystemVariable(string name, object value)
        {
            SystemVariables[name] = value;
            SystemVariableChanged?.Invoke(null, new SystemVariableChangedEventArgs(name));
        }

        public static bool? ShowModalWindow(IntPtr owner, System.Windows.Window formToShow) => ShowModalWindow(owner, formToShow, true);

        /// <summary>
        /// persistSizeAndPosition is ignored here, while AutoCAD saves and restores the window's
        /// size and position when it is true.
        /// </summary>
        public static bool? ShowModalWindow(IntPtr owner, System.Windows.Window formToShow, bool persistSizeAndPosition)
        {
            new System.Windows.Interop.WindowInteropHelper(formToShow).Owner = owner;
            return formToShow.ShowDialog();
        }

        public static void ShowModelessWindow(IntPtr owner, System.Windows.Window formToShow, bool persistSizeAndPosition)
        {
            new System.Windows.Interop.WindowInteropHelper(formToShow).Owner = owner;
            formToShow.Show();
        }
    }
}

namespace Autodesk.AutoCAD.Interop
{
    // The ActiveX document the plug-in asks by late binding: whether the drawing has no unsaved changes.
    public sealed class AcadDocument
    {
        public bool Saved { get; set; } = true;
    }
}

namespace Autodesk.AutoCAD.Windows
{
    public sealed class Window
    {
        public Window(IntPtr handle) { Handle = handle; }
        public IntPtr Handle { get; }
    }
}
