// Stand-in for Autodesk Revit's RevitAPI: Autodesk.Revit.Attributes and Autodesk.Revit.Exceptions.
namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute(TransactionMode mode) : Attribute
    {
        public TransactionMode Mode { get; } = mode;
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class ApplicationException(string message = "") : System.ApplicationException(message);
    public class ArgumentException(string message = "") : ApplicationException(message);
    public class InvalidOperationException(string message = "") : ApplicationException(message);
    public class OperationCanceledException(string message = "") : ApplicationException(message);
}
