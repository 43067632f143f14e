/*
 * Fixture scopes: the current selection, the active view, or every element in the model.
 */
namespace RevitTools.Ui.Hosting
{
    public enum FixtureScope
    {
        Selection,
        ActiveView,
        WholeModel
    }
}
