using System.Collections.Generic;
using System.Linq;

using RevitTools.Core.Editing;
using RevitTools.Core.Layout;
using RevitTools.Core.Marks;

namespace RevitTools.Core.Placement
{
    /// <summary>
    /// A view or schedule that can be placed on a sheet.
    ///
    /// Screen from abstraction: names and counts, and none of the host's types.
    /// </summary>
    public sealed class PlaceableView
    {
        /// <summary>A thousandth of an inch, in feet.</summary>
        private const double Epsilon = 8.333333333333333e-05;

        public long Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public PlaceableKind Kind { get; set; }
        public int Scale { get; set; }

        /// <summary>The size drawn on a sheet at <see cref="Scale"/>, in feet.</summary>
        public double Width { get; set; }
        public double Height { get; set; }

        /// <summary>How the designer has decided about it.</summary>
        public EditDecision Decision { get; set; }

        /// <summary>
        /// Sheets it is already on, so a view is not placed again by accident.
        /// </summary>
        public List<long> OnSheetIds { get; } = new List<long>();

        /// <summary>The numbers of those sheets, for the screen to show.</summary>
        public List<string> OnSheetNumbers { get; } = new List<string>();

        /// <summary>
        /// Who is working on it, or empty when no one is. The host fills it in.
        /// </summary>
        public string Owner { get; set; } = string.Empty;

        /// <summary>
        /// False when it cannot be placed on a sheet.
        /// </summary>
        public bool CanPlace { get; set; } = true;

        /// <summary>True when it is on at least one sheet.</summary>
        public bool Placed => OnSheetIds.Count > 0;

        /// <summary>
        /// True when there is nothing to place: it has no width or no height.
        /// </summary>
        public bool IsEmpty => Width <= Epsilon || Height <= Epsilon;

        /// <summary>
        /// A keynote legend is named as such whatever its Kind says.
        /// </summary>
        public string KindText => IsKeynoteLegend ? "Keynote legend" : PlacerText.Kind(Kind);
        /// <summary>
        /// Widths and heights within a thousandth of an inch of zero show as "empty" rather than a
        /// size.
        /// </summary>
        public string SizeText => IsEmpty ? "empty" : $"{LayoutUnits.InchesShort(Width)} x {LayoutUnits.InchesShort(Height)} in";

        /// <summary>
        /// True when it is a keynote legend, so <see cref="KindText"/> can say so.
        /// </summary>
        public bool IsKeynoteLegend { get; set; }
    }

    /// <summary>
    /// What is on a sheet: a view or schedule placed at an exact point.
    ///
    /// Screen from abstraction: everything here exists on the host, told apart by
    /// its id alone, which is why an id is a long and never a host type.
    /// </summary>
    public sealed class PlacedItem
    {
        public long Id { get; set; }
        public long ViewId { get; set; }
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Where it stands on the sheet.
        /// </summary>
        public Box2 Box { get; set; }

        /// <summary>
        /// The box of the view itself, or null when it is not known.
        /// </summary>
        public Box2? ViewBox { get; set; }

        /// <summary>True when it is content placed on the sheet.</summary>
        public bool IsContent { get; set; }
    }

    /// <summary>
    /// A sheet and what is on it.
    /// </summary>
    public sealed class PlacerSheet
    {
        public long Id { get; set; }
        public string Number { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string TitleBlockType { get; set; } = string.Empty;

        /// <summary>
        /// How many title blocks are on the sheet.
        /// </summary>
        public int TitleBlockCount { get; set; }

        /// <summary>
        /// Where the title block stands on the sheet, or null when the screen
        /// cannot read one.
        /// </summary>
        public Box2? TitleBlockBox { get; set; }

        /// <summary>
        /// Where the title block's own origin stands on the sheet.
        /// </summary>
        public Vec2 TitleBlockOrigin { get; set; }

        public List<PlacedItem> Items { get; } = new List<PlacedItem>();

        /// <summary>The sheet and its title block, as it is settled.</summary>
        public EditDecision Decision { get; set; }

        /// <summary>
        /// Who is working on the sheet, or empty when no one is. See
        /// <see cref="PlaceableView.Owner"/>.
        /// </summary>
        public string Owner { get; set; } = string.Empty;

        /// <summary>
        /// Joined with a space, so an empty number leaves a leading space.
        /// </summary>
        public string Label => $"{Number} {Name}";
    }

    /// <summary>
    /// A title block type, with the lines of its own drawing.
    /// </summary>
    public sealed class PlacerTitleBlock
    {
        public long Id { get; set; }
        public string Name { get; set; } = string.Empty;

        /// <summary>The lines the type is drawn with, or empty when there are none.</summary>
        public List<Segment2> Lines { get; } = new List<Segment2>();

        /// <summary>
        /// Where its own drawing sits on the sheet, or null when it is not known.
        /// </summary>
        public Box2? Extent { get; set; }
    }

    /// <summary>
    /// A viewport type of the project.
    ///
    /// Screen from abstraction: a host reads its own types into these and the
    /// screen decides, so the screen never sees a host type.
    /// </summary>
    public sealed class ViewportTypeInfo
    {
        public long Id { get; set; }
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// The space the viewport type reserves around its view for the title,
        /// or null when it is not known.
        /// </summary>
        public TitleSpace? Title { get; set; }
    }

    /// <summary>
    /// Which part of a viewport the host's box covers beyond the view: how far
    /// its title reaches out to each side and how far it stands below.
    ///
    /// Screen from abstraction: three distances and nothing else, none of them
    /// negative, so it is Revit-free and usable as a dictionary value.
    /// </summary>
    public readonly struct TitleSpace
    {
        /// <summary>
        /// How far a title may drop below its label's own height and still be
        /// counted whole.
        /// </summary>
        public const double MaxTitleDrop = 1d / 24;

        /// <summary>
        /// The farthest a label may reach past a side of the view and still be
        /// counted as the title.
        /// </summary>
        public const double MaxSideReach = 1d / 12;

        /// <summary>
        /// Each side is clamped at zero, so a view box that pokes outside its host box reserves
        /// nothing on that side, never a negative amount.
        /// </summary>
        public TitleSpace(double left, double right, double bottom)
        {
            Left = System.Math.Max(0, left);
            Right = System.Math.Max(0, right);
            Bottom = System.Math.Max(0, bottom);
        }

        /// <summary>A viewport with nothing reserved for it at all.</summary>
        public static TitleSpace Zero => new TitleSpace(0, 0, 0);

        public double Left { get; }
        public double Right { get; }
        public double Bottom { get; }

        /// <summary>
        /// The space a viewport type reserves around its view: where the view
        /// box stands inside the box the host built for the view with its title.
        /// </summary>
        public static TitleSpace Between(Box2 box, Box2 withTitle)
        {
            // The top is never measured, because a title only ever sits beside or below the view.
            // If the view box starts at 1.0 and the host box at 0.9, Left is 0.1.
            return new TitleSpace(
                box.MinX - withTitle.MinX,
                withTitle.MaxX - box.MaxX,
                box.MinY - withTitle.MinY);
        }

        /// <summary>
        /// Where the title of a placed view stands, from the label its type
        /// gave it.
        ///
        /// The drop is capped at the label's height and
        /// <see cref="MaxTitleDrop"/>, and a side reaching farther than
        /// <see cref="MaxSideReach"/> is not counted.
        /// </summary>
        public static TitleSpace FromLabel(Box2 box, Box2 label)
        {
            // A label lying inside the view on a side gives a negative reach, which the
            // constructor turns into zero.
            double left = box.MinX - label.MinX;
            double right = label.MaxX - box.MaxX;
            // The drop is capped, not dropped. A label 0.02 high counts for at most 0.02 + 1/24 ≈
            // 0.0617 below the view, however far down it lies.
            double bottom = System.Math.Min(box.MinY - label.MinY, label.Height + MaxTitleDrop);
            // A side reaching past 1/12 is taken as not being the title and counts as zero, not as
            // the cap.
            return new TitleSpace(
                left > MaxSideReach ? 0 : left,
                right > MaxSideReach ? 0 : right,
                bottom);
        }

        /// <summary>The largest of each side.</summary>
        public TitleSpace Max(TitleSpace other) =>
            new TitleSpace(
                System.Math.Max(Left, other.Left),
                System.Math.Max(Right, other.Right),
                System.Math.Max(Bottom, other.Bottom));

        /// <summary>The host box a view needs when its own is this size.</summary>
        public Size2 Grow(double width, double height) =>
            new Size2(width + Left + Right, height + Bottom);

        /// <summary>
        /// The view box a host box with this much reserved around it has.
        ///
        /// The top edge is left as it is.
        /// </summary>
        public Box2 ViewBox(Box2 packed) =>
            new Box2(
                packed.MinX + Left,
                packed.MinY + Bottom,
                packed.MaxX - Right,
                packed.MaxY);

        /// <summary>The host box a view gets when its own is this box: the same boxing, undone.</summary>
        public Box2 Footprint(Box2 viewBox) =>
            new Box2(
                viewBox.MinX - Left,
                viewBox.MinY - Bottom,
                viewBox.MaxX + Right,
                viewBox.MaxY);

        /// <summary>True when nothing is reserved.</summary>
        public bool IsZero => Left <= 0 && Right <= 0 && Bottom <= 0;
    }

    /// <summary>
    /// Everything the project holds that the placing is built from.
    ///
    /// Screen from abstraction: plain views of the model, read by the host.
    /// </summary>
    public sealed class PlacerInventory
    {
        public string ModelName { get; set; } = string.Empty;

        /// <summary>True when the model is workshared.</summary>
        public bool Workshared { get; set; }

        public List<PlaceableView> Views { get; } = new List<PlaceableView>();
        public List<PlacerSheet> Sheets { get; } = new List<PlacerSheet>();

        /// <summary>
        /// Every sheet number in the project, placed or not, so one being made is
        /// offered a number that is free rather than finding out it was not.
        /// </summary>
        public List<string> SheetNumbers { get; } = new List<string>();

        public List<PlacerTitleBlock> TitleBlocks { get; } = new List<PlacerTitleBlock>();

        /// <summary>
        /// The project's viewport types. Empty when the project offers none.
        /// </summary>
        public List<ViewportTypeInfo> ViewportTypes { get; } = new List<ViewportTypeInfo>();

        /// <summary>
        /// The name of the default viewport type, or empty when the project has none.
        /// </summary>
        public string DefaultViewportType { get; set; } = string.Empty;

        /// <summary>
        /// These lookups return the first match, or null when nothing matches.
        /// </summary>
        public PlaceableView View(long id) => Views.FirstOrDefault(v => v.Id == id);
        public PlacerSheet Sheet(long id) => Sheets.FirstOrDefault(s => s.Id == id);
        /// <summary>
        /// Case is ignored, matching the order Sort gives title blocks.
        /// </summary>
        public PlacerTitleBlock TitleBlock(string name) =>
            TitleBlocks.FirstOrDefault(t => System.StringComparer.OrdinalIgnoreCase.Equals(t.Name, name));

        /// <summary>
        /// Everything that has somewhere to go.
        ///
        /// Views and schedules that are not placed yet, and legends, which are
        /// offered again because a legend can be wanted on more than one sheet.
        /// </summary>
        public IEnumerable<PlaceableView> Offered() => Views.Where(v => !v.Placed || v.Kind == PlaceableKind.Legend);

        /// <summary>
        /// Sorts everything, so the lists are in order whatever order the host
        /// reads them in.
        ///
        /// Sheets by number, views by kind and name, then by id so two views
        /// that share a name keep their order as the lists refresh, and title
        /// blocks by name.
        /// </summary>
        public void Sort()
        {
            // Same comparer Next uses to find the highest number, so the list and the offered
            // number agree.
            var sheets = Sheets.OrderBy(s => s.Number, NaturalComparer.Instance).ToList();
            // The lists are refilled in place because the properties have no setter, and anyone
            // holding them sees the new order.
            Sheets.Clear();
            Sheets.AddRange(sheets);

            // Kinds sort by their enum value. The id tiebreak keeps views with equal names in the
            // same order on every refresh.
            var views = Views.OrderBy(v => v.Kind)
                .ThenBy(v => v.Name, NaturalComparer.Instance)
                .ThenBy(v => v.Id)
                .ToList();
            Views.Clear();
            Views.AddRange(views);

            // Case is ignored here too, so the order matches TitleBlock(name).
            var blocks = TitleBlocks.OrderBy(t => t.Name, System.StringComparer.OrdinalIgnoreCase).ToList();
            TitleBlocks.Clear();
            TitleBlocks.AddRange(blocks);
        }
    }
}
