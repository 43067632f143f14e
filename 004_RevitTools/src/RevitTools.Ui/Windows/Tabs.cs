/*
 * SheetsTab declares a single tab value, Create.
 */
namespace RevitTools.Ui.Windows
{
    public enum SheetsTab
    {
        Create
    }
}
