/*
 * Duct scopes, narrowest to widest: the current selection, the active view, then the whole model.
 */
namespace RevitTools.Ui.Hosting
{
    public enum DuctScope
    {
        Selection,
        ActiveView,
        WholeModel
    }
}
