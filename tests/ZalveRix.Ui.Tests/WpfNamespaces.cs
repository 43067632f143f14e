// PopupToolkit.cs names the WPF namespaces without using anything from them; these stand for them here.
namespace System.Windows.Controls { }
