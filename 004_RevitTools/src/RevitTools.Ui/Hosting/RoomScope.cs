/*
 * Room scopes: the current selection, the active view, or the whole model.
 */
namespace RevitTools.Ui.Hosting
{
    public enum RoomScope
    {
        Selection,
        ActiveView,
        WholeModel
    }
}
