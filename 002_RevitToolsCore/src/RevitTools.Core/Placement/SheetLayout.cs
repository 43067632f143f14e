using System;
using RevitTools.Core.Layout;

namespace RevitTools.Core.Placement
{
    /// <summary>A width and a height, in feet.</summary>
    public readonly struct Size2
    {
        /// <summary>
        /// No checks are made: zero or negative sizes are kept as given.
        /// </summary>
        public Size2(double width, double height) { Width = width; Height = height; }
        public double Width { get; }
        public double Height { get; }
    }

    /// <summary>
    /// One item on a sheet, as the packer sees it.
    /// </summary>
    public readonly struct PackedItem
    {
        public PackedItem(int index, Box2 box, int row)
        {
            Index = index;
            Box = box;
            Row = row;
        }
        public int Index { get; }
        public Box2 Box { get; }
        public int Row { get; }
    }
}
