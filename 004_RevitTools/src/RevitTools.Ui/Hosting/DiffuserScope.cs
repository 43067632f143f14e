/*
 * Three scopes a diffuser task can cover: the selection, the active view, or the whole model.
 */
namespace RevitTools.Ui.Hosting
{
    public enum DiffuserScope
    {
        Selection,
        ActiveView,
        WholeModel
    }
}
