// Stand-in for AutoCAD's AcDbMgd: Autodesk.AutoCAD.Runtime's base wrappers, class names, exception and distance text.
using System;
using System.Globalization;

namespace Autodesk.AutoCAD.Runtime
{
    public enum ErrorStatus { KeyNotFound, FileNotFound, BadDwgHeader, NotApplicable, WasErased, DuplicateKey, InvalidInput, InvalidExtents, NullObjectId, NoDocument }

    [Serializable]
    public class Exception : System.Exception
    {
        public Exception(ErrorStatus status, string detail = null) : base("e" + status + (detail == null ? "" : ": " + detail)) { ErrorStatus = status; }
        public ErrorStatus ErrorStatus { get; }
    }

    [Serializable]
    public abstract class DisposableWrapper : IDisposable
    {
        [NonSerialized] private bool _disposed;
        public bool IsDisposed => _disposed;
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            DeleteUnmanagedObject();
        }
        protected virtual void DeleteUnmanagedObject() { }
    }

    [Serializable]
    public abstract class RXObject : DisposableWrapper
    {
        public RXClass GetRXClass() => new RXClass(GetType());
    }

    // The class name AutoCAD gives a managed type: AcDb + its name (DBText is AcDbText, AttributeReference AcDbAttribute).
    public sealed class RXClass
    {
        internal RXClass(Type type)
        {
            string n = type.Name.StartsWith("DB") ? type.Name.Substring(2) : type.Name == "AttributeReference" ? "Attribute" : type.Name;
            Name = type.Namespace == "Autodesk.AutoCAD.DatabaseServices" ? "AcDb" + n : type.Name;
        }
        public string Name { get; }
    }

    public static class Converter
    {
        // Decimal units at AutoCAD's default precision of four places (LUNITS 2, LUPREC 4).
        public static string DistanceToString(double value) => value.ToString("0.0000", CultureInfo.InvariantCulture);
    }
}
