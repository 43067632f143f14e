/*
 * Internal choice for adding sheets: none, from text, or by import.
 */
namespace RevitTools.Ui.Windows
{
    internal enum AddSheetsChoice
    {
        None,
        Text,
        Import
    }
}
