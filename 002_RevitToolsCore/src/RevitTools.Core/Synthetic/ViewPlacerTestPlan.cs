using System.Globalization;
using RevitTools.Core.Layout;
using RevitTools.Core.Placement;

namespace RevitTools.Core.Synthetic
{
    /// <summary>
    /// A made-up set of sheets and views for trying the view placer without a model.
    /// </summary>
    public sealed class ViewPlacerTestPlan
    {
        /// <summary>The scale every drafting view is given.</summary>
        public const int DraftingScale = 12;
        /// <summary>The size, in inches, of a view that has nothing in it.</summary>
        public const double EmptyDefaultInches = 12d;
        public const int RevitDetails = 24;

        /// <summary>The existing sheet: its number and its name.</summary>
        public (string, string) Sheet { get; set; }
        /// <summary>The margin kept clear inside the title block, in feet.</summary>
        public double Margin { get; set; }
        /// <summary>The strip kept clear on the title block's right side, in feet.</summary>
        public double RightClear { get; set; }
        /// <summary>A sheet number already taken by another sheet.</summary>
        public string Placeholder { get; set; } = string.Empty;
        /// <summary>The detail already placed on the existing sheet.</summary>
        public PlannedDetail Existing { get; set; } = new PlannedDetail();
        /// <summary>The details waiting to be placed.</summary>
        public List<PlannedDetail> Details { get; } = new List<PlannedDetail>();
        /// <summary>A view with nothing in it, which cannot be placed.</summary>
        public string Empty { get; set; } = string.Empty;
        /// <summary>A detail too large for any sheet.</summary>
        public PlannedDetail Oversize { get; set; } = new PlannedDetail();
        /// <summary>
        /// The names of the legend and the schedule views.
        /// </summary>
        public string Legend { get; set; } = string.Empty;
        public string Schedule { get; set; } = string.Empty;
        /// <summary>How new sheets are numbered and named.</summary>
        public NewSheetRule Rule { get; set; } = new NewSheetRule();

        /// <summary>The area views may be placed in, relative to the title block's origin.</summary>
        public Box2 Area(Box2 titleBlock, Vec2 origin)
        {
            // The margin is kept on the left, bottom and top, and RightClear in its place on the
            // right. With the default 3 × 2 foot box at the origin: about (0.042, 0.042) to
            // (2.625, 1.958).
            return new Box2(titleBlock.MinX + Margin - origin.X, titleBlock.MinY + Margin - origin.Y, titleBlock.MaxX - RightClear - origin.X, titleBlock.MaxY - Margin - origin.Y);
        }

        /// <summary>The plan with the given number of details to place.</summary>
        public static ViewPlacerTestPlan Create(int details = 12)
        {
            // Every sheet and view name in the plan starts with this prefix.
            var prefix = "RT ";
            // New sheets start at VP-102 in steps of 1, so the second number the rule gives,
            // VP-103, is already taken.
            var plan = new ViewPlacerTestPlan
            {
                Sheet = ("VP-101", prefix + "VP Existing Sheet"),
                Placeholder = "VP-103",
                Existing = new PlannedDetail { Name = prefix + "VP Existing", WidthInches = 10, HeightInches = 6 },
                Empty = prefix + "VP Empty",
                Oversize = new PlannedDetail { Name = prefix + "VP Oversize", WidthInches = 60, HeightInches = 40 },
                Legend = prefix + "VP Legend",
                Schedule = prefix + "VP Schedule",
                Rule = new NewSheetRule { Prefix = "VP-", Start = 102, Step = 1, Pad = 0, Suffix = string.Empty, Name = prefix + "VP Details {n}" },
                Margin = 0.5 / 12.0,
                RightClear = 0.375
            };
            // The four sizes repeat in turn: detail 5 is 8 × 6 again.
            var sizes = new[] { (8.0, 6.0), (6.0, 4.0), (10.0, 7.0), (5.0, 5.0) };
            for (var i = 0; i < details; i++)
            {
                plan.Details.Add(new PlannedDetail
                {
                    Name = prefix + "VP Detail " + (i + 1).ToString("00", CultureInfo.InvariantCulture),
                    WidthInches = sizes[i % 4].Item1,
                    HeightInches = sizes[i % 4].Item2
                });
            }
            return plan;
        }

        /// <summary>An inventory as a model holding this plan would report it.</summary>
        public PlacerInventory Simulate(Box2? titleBlock = null, string titleBlockType = "RT Title Block: 36 x 24")
        {
            // The default box is 3 × 2 feet, the 36 × 24 inches the default type name states.
            var box = titleBlock ?? new Box2(0, 0, 3, 2);
            var origin = new Vec2(box.MinX, box.MinY);
            var inv = new PlacerInventory { ModelName = "RT VP synthetic", DefaultViewportType = "Title w Line" };
            // The title block type's extent is moved so its origin is zero; the sheet keeps the
            // box where it lies.
            inv.TitleBlocks.Add(new PlacerTitleBlock { Id = 900, Name = titleBlockType, Extent = box.Moved(Vec2.Zero - origin) });
            inv.ViewportTypes.Add(new ViewportTypeInfo { Id = 800, Name = "Title w Line" });
            inv.ViewportTypes.Add(new ViewportTypeInfo { Id = 801, Name = "No Title" });
            var sheet = new PlacerSheet
            {
                Id = 1000,
                Number = Sheet.Item1,
                Name = Sheet.Item2,
                TitleBlockType = titleBlockType,
                TitleBlockCount = 1,
                TitleBlockBox = box,
                TitleBlockOrigin = origin
            };
            inv.Sheets.Add(sheet);
            inv.SheetNumbers.Add(Sheet.Item1);
            // VP-103 is only a taken number: no sheet carries it.
            inv.SheetNumbers.Add(Placeholder);
            // Area is relative to the origin, so it is moved back into sheet coordinates before
            // the existing view is placed in it.
            var area = Area(box, origin).Moved(origin);
            // View ids start at 3000, clear of the ids 800 to 2000 given above.
            long nextId = 3000;
            var existing = AddView(Existing.Name, PlaceableKind.DraftingView, Existing.WidthInches, Existing.HeightInches, DraftingScale);
            existing.OnSheetIds.Add(sheet.Id);
            existing.OnSheetNumbers.Add(sheet.Number);
            // The existing view fills the area's top-left corner.
            sheet.Items.Add(new PlacedItem
            {
                Id = 2000,
                ViewId = existing.Id,
                Name = existing.Name,
                Box = new Box2(area.MinX, area.MaxY - existing.Height, area.MinX + existing.Width, area.MaxY)
            });
            foreach (var detail in Details)
            {
                AddView(detail.Name, PlaceableKind.DraftingView, detail.WidthInches, detail.HeightInches, DraftingScale);
            }
            // The empty view still gets the 12-inch default size, but cannot be placed.
            AddView(Empty, PlaceableKind.DraftingView, EmptyDefaultInches, EmptyDefaultInches, DraftingScale).CanPlace = false;
            AddView(Oversize.Name, PlaceableKind.DraftingView, Oversize.WidthInches, Oversize.HeightInches, DraftingScale);
            AddView(Legend, PlaceableKind.Legend, 3, 2, DraftingScale);
            // The schedule is given scale 0.
            AddView(Schedule, PlaceableKind.Schedule, 7, 3, 0);
            // Sorted only once every view is in.
            inv.Sort();
            return inv;

            // Sizes are given in inches and stored in feet; each view takes the next id.
            PlaceableView AddView(string name, PlaceableKind kind, double widthInches, double heightInches, int scale)
            {
                var view = new PlaceableView
                {
                    Id = nextId++,
                    Name = name,
                    Kind = kind,
                    Width = widthInches / 12.0,
                    Height = heightInches / 12.0,
                    Scale = scale
                };
                inv.Views.Add(view);
                return view;
            }
        }

        /// <summary>The placer settings that go with this plan.</summary>
        public ViewPlacerSettings Settings(string titleBlockType, Box2 titleBlock, Vec2 origin, ViewPlacerSettings existing = null)
        {
            // Given settings are changed in place and returned; only without them are new ones
            // made.
            var settings = existing ?? new ViewPlacerSettings();
            // The entry for this title block type is replaced if present.
            settings.Areas[titleBlockType] = Area(titleBlock, origin);
            settings.NewSheets = Rule.Clone();
            settings.TitleBlockType = titleBlockType;
            settings.Order = PlacerOrder.ByNumber;
            settings.CreateSheets = true;
            return settings;
        }
    }
}
