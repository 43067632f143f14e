/*
 * Holds a picked Box2 area, plus its title block type and sheet number; both strings start empty.
 */
using RevitTools.Core.Layout;

namespace RevitTools.Ui.Hosting
{
    public sealed class AreaPick
    {
        public Box2 Box { get; set; }
        public string TitleBlockType { get; set; } = string.Empty;
        public string SheetNumber { get; set; } = string.Empty;
    }
}
