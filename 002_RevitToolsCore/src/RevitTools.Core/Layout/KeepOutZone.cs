using RevitTools.Core.Json;

namespace RevitTools.Core.Layout
{
    /// <summary>
    /// A named area of a title block that must stay free of viewports, schedules and annotations.
    /// The area is measured from the title block's own lower-left corner, so one set of areas serves
    /// every sheet that uses the title block.
    /// </summary>
    public sealed class KeepOutZone
    {
        /// <summary>Its name, for example "Approval block".</summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>The keep-out area, from the title block's lower-left corner.</summary>
        public Box2 Box { get; set; }

        /// <summary>The area on a sheet, whose title block's lower-left corner is at <paramref name="origin"/>.</summary>
        public Box2 OnSheet(Vec2 origin)
        {
            // Shifted by the title block's origin, so a zone corner at (0.5, 0.5) on a title block
            // placed at (2, 1) lands at (2.5, 1.5) on the sheet.
            return Box.Moved(origin);
        }
    }
}
