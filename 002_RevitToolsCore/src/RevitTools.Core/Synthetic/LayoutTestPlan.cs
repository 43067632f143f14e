using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitTools.Core.Synthetic
{
    using RevitTools.Core.Layout;

    /// <summary>
    /// The specification of the temporary G4 layout test model.
    ///
    /// <para>It is a PLANNED model: built on purpose, with a known answer, to
    /// check how the layout command behaves when it can see sheets, views,
    /// viewports, title blocks and a legend, and nothing else (the model
    /// deliberately has no MEP content).</para>
    ///
    /// <para>The grids are named "RT G4-A" and "RT G4-1".</para>
    ///
    /// <para>Pure: no Revit type appears here, the plan is reasoning, and
    /// <see cref="Simulate"/> produces an inventory without calling Revit.</para>
    /// </summary>
    /// <remarks>
    /// Kept apart from <see cref="MepCheckPlans"/>, which builds the MEP test
    /// models: the layout model has no MEP content while the MEP models have
    /// nothing else.
    /// </remarks>
    public sealed class LayoutTestPlan
    {
        /// <summary>Grid name, start, end — two grids, one per direction.</summary>
        public List<(string Name, P3 Start, P3 End)> Grids { get; } = new List<(string, P3, P3)>();

        public List<(string Name, double Elevation)> Levels { get; } = new List<(string, double)>();

        /// <summary>Sheet number, sheet name.</summary>
        public List<(string Number, string Name)> Sheets { get; } = new List<(string, string)>();

        public List<PlannedPlacement> Views { get; } = new List<PlannedPlacement>();

        /// <summary>The point where the two grids cross.</summary>
        public P3 GridIntersection { get; set; }

        /// <summary>Width of the keep-out strip along the right edge of the title block, in feet (4 in).</summary>
        public double TitleStripWidth { get; set; }

        /// <summary>Where the legend's box centre is: the title block's right edge minus this.</summary>
        public double LegendInset { get; set; }

        /// <summary>
        /// The keep-out box runs along the title block's right edge, full height and
        /// TitleStripWidth wide, in coordinates relative to origin. With the default 3 x 2 ft block
        /// at origin 0,0 and a 4 in strip, the box is (2.667, 0) to (3, 2).
        /// </summary>
        public KeepOutZone TitleStrip(Box2 titleBlock, Vec2 origin)
        {
            return new KeepOutZone {
                    Name = KeepOutName,
                    Box = new Box2(
                        titleBlock.MaxX - TitleStripWidth - origin.X,
                        titleBlock.MinY - origin.Y,
                        titleBlock.MaxX - origin.X,
                        titleBlock.MaxY - origin.Y)
            };
        }

        /// <summary>The name given to the keep-out zone the test adds and proves is honoured.</summary>
        public string KeepOutName { get; set; } = string.Empty;

        /// <summary>The view ON the reference sheet: fixing it moves nothing.</summary>
        public string Reference { get; set; } = string.Empty;

        /// <summary>The views expected to line up with the reference.</summary>
        public List<string> Aligned { get; } = new List<string>();

        /// <summary>A view at a different scale from the reference.</summary>
        public string DifferentScale { get; set; } = string.Empty;

        /// <summary>A pinned viewport: left alone.</summary>
        public string Pinned { get; set; } = string.Empty;

        /// <summary>The legend, stuck on the title block so the keep-out zone has something to correct.</summary>
        public string Legend { get; set; } = string.Empty;

        /// <summary>
        /// Build the test model the proof checks: two levels, two grids, five
        /// sheets, six views (five placed, one legend).
        ///
        /// <para>Levels 12 ft apart, a 36 x 24 in title block (3 ft x 2 ft), and
        /// two grids — G4-A at X = 10 from Y = -20 ft to Y = 60 ft, G4-1 at
        /// Y = 10 from X = -20 to X = 90 ft, neither starting at 0,0.</para>
        /// </summary>
        public static LayoutTestPlan Create()
        {
            var prefix = MepCheckPlans.Prefix;
            // The legend centre sits 2 in left of the right edge and the legend is 3 in wide, so
            // it spans 3.5 in to 0.5 in from that edge. That puts it wholly inside the 4 in strip
            // the keep-out zone must correct. Changing either width can move the legend out of the
            // strip.
            var plan = new LayoutTestPlan {
                KeepOutName = prefix + "Title strip",
                TitleStripWidth = 4.0 / 12.0,
                LegendInset = 2.0 / 12.0
            };
            plan.Levels.Add(("Level 1", 0));
            plan.Levels.Add(("Level 2", 12));
            // These grids cross at x = 10, y = 10. GridIntersection below must be kept equal to
            // that crossing.
            plan.Grids.Add((prefix + "G4-A", new P3(10, -20, 0), new P3(10, 60, 0)));
            plan.Grids.Add((prefix + "G4-1", new P3(-20, 10, 0), new P3(90, 10, 0)));
            plan.GridIntersection = new P3(10, 10, 0);
            plan.Sheets.Add(("G4-101", prefix + "Mechanical Plan (reference)"));
            plan.Sheets.Add(("G4-102", prefix + "Plumbing Plan"));
            plan.Sheets.Add(("G4-103", prefix + "Electrical Plan Level 2"));
            plan.Sheets.Add(("G4-104", prefix + "Enlarged Plan"));
            plan.Sheets.Add(("G4-105", prefix + "Fire Protection Plan (pinned)"));
            // Views are read back by index, so their order fixes each one's role.
            plan.Views.Add(new PlannedPlacement {
                    View = prefix + "G4 Mechanical L1", Level = "Level 1",
                    Crop = new Rect2(0, 0, 60, 40), Sheet = "G4-101", OnSheet = new P3(1.5, 1.0, 0)
            });
            plan.Views.Add(new PlannedPlacement {
                    View = prefix + "G4 Plumbing L1", Level = "Level 1",
                    Crop = new Rect2(-10, -5, 50, 45), Sheet = "G4-102", OnSheet = new P3(1.3, 0.9, 0)
            });
            plan.Views.Add(new PlannedPlacement {
                    View = prefix + "G4 Electrical L2", Level = "Level 2",
                    Crop = new Rect2(5, 0, 75, 40), Sheet = "G4-103", OnSheet = new P3(1.6, 1.1, 0)
            });
            // The only floor plan with an explicit Scale, which makes it the DifferentScale view.
            plan.Views.Add(new PlannedPlacement {
                    View = prefix + "G4 Enlarged L1", Level = "Level 1",
                    Crop = new Rect2(0, 0, 30, 20), Scale = 48, Sheet = "G4-104", OnSheet = new P3(1.4, 1.0, 0)
            });
            plan.Views.Add(new PlannedPlacement {
                    View = prefix + "G4 Fire Protection L1", Level = "Level 1",
                    Crop = new Rect2(0, 0, 60, 40), Sheet = "G4-105", OnSheet = new P3(1.2, 0.8, 0), Pinned = true
            });
            // No level and no crop. It shares sheet G4-101 with the reference view.
            plan.Views.Add(new PlannedPlacement {
                    View = prefix + "G4 Legend", Sheet = "G4-101", Legend = true, Scale = 1
            });
            // Roles are taken by position in Views. Inserting or reordering views reassigns them.
            plan.Reference = plan.Views[0].View;
            plan.Aligned.Add(plan.Views[1].View);
            plan.Aligned.Add(plan.Views[2].View);
            plan.DifferentScale = plan.Views[3].View;
            plan.Pinned = plan.Views[4].View;
            plan.Legend = plan.Views[5].View;
            return plan;
        }

        /// <summary>
        /// The inventory the reasoning must produce from this plan.
        ///
        /// <para>The default title block is 3 ft wide and 2 ft tall, its lower-left
        /// corner at the sheet's <c>TitleBlockOrigin</c>.</para>
        /// </summary>
        public LayoutInventory Simulate(Box2? titleBlock = null, string titleBlockType = "RT Title Block: 36 x 24")
        {
            // 36 x 24 in converted to feet, with its lower-left corner at 0,0.
            var tb = titleBlock ?? new Box2(0, 0, 36.0 / 12.0, 24.0 / 12.0);
            // Sheets are numbered from 1000, items from 2000 and views from 3000. The ranges stay
            // apart only while each list has fewer than 1000 entries.
            const int viewIdBase = 3000;
            var inventory = new LayoutInventory { ModelName = MepCheckPlans.Prefix + "G4 synthetic" };
            for (var s = 0; s < Sheets.Count; s++) {
                inventory.Sheets.Add(new LayoutSheet {
                        Id = 1000 + s, Number = Sheets[s].Number, Name = Sheets[s].Name,
                        TitleBlockType = titleBlockType, TitleBlockCount = 1,
                        TitleBlockBox = tb, TitleBlockOrigin = new Vec2(tb.MinX, tb.MinY)
                });
            }
            for (var i = 0; i < Views.Count; i++) {
                var v = Views[i];
                // First throws when a view names a sheet number that is not in Sheets.
                var sheet = inventory.Sheets.First(s => s.Number == v.Sheet);
                var item = new SheetItem {
                        Id = 2000 + i, SheetId = sheet.Id, SheetNumber = sheet.Number, SheetName = sheet.Name,
                        ViewId = viewIdBase + i, ViewName = v.View, Level = v.Level, Pinned = v.Pinned
                };
                if (v.Legend) {
                    // With the default block this is (2.833, 0.5). The 3 x 2 in box then spans x
                    // 2.708 to 2.958 and y 0.417 to 0.583.
                    var at = new Vec2(tb.MaxX - LegendInset, tb.MinY + 0.5);
                    item.Kind = SheetItemKind.Legend;
                    item.ViewKind = "Legend";
                    item.Scale = v.Scale;
                    item.Box = new Box2(at.X - 3.0 / 12.0 / 2, at.Y - (2.0 / 12.0) / 2,
                                        at.X + 3.0 / 12.0 / 2, at.Y + (2.0 / 12.0) / 2);
                    item.Position = at;
                    // A legend gets no ModelToSheet map. ApplySimulated relies on HasValue for
                    // that.
                    item.TransformProblem = "not a plan view";
                } else {
                    item.Kind = SheetItemKind.View;
                    item.ViewKind = "Floor plan";
                    item.PlanLike = true;
                    item.Scale = v.Scale;
                    Place(item, v.Crop, v.Scale, new Vec2(v.OnSheet.X, v.OnSheet.Y));
                }
                inventory.Items.Add(item);
            }
            // Sorted only after every item is in. Ids were already fixed from plan order above.
            inventory.Sort();
            return inventory;
        }

        /// <summary>
        /// The placement Revit's own convention produces: the crop centre moved to
        /// the origin, scaled down by the view scale, then moved to the box centre.
        ///
        /// <para>Revit scales about the world origin, so the centring runs first.</para>
        /// </summary>
        public static void Place(SheetItem item, Rect2 crop, int scale, Vec2 boxCenter)
        {
            // Example: crop (0,0)-(30,20) at scale 48 with box centre (1.4, 1.0). The crop centre
            // is (15, 10). Corner (0,0) becomes (-15,-10)/48 + (1.4, 1.0) = (1.0875, 0.7917), and
            // (30,20) becomes (1.7125, 1.2083). Scale must be positive.
            var cropCenter = new Vec2((crop.MinX + crop.MaxX) / 2.0, (crop.MinY + crop.MaxY) / 2.0);
            // Centring must come before scaling. Scaling first would also shrink the crop-centre
            // offset, and the box would no longer centre on boxCenter.
            var map = Affine2.Translation(Vec2.Zero - cropCenter)
                             .Then(Affine2.Scaling(1.0 / scale))
                             .Then(Affine2.Translation(boxCenter));
            item.ModelToSheet = map;
            item.Box = new Box2(crop.MinX, crop.MinY, crop.MaxX, crop.MaxY).Through(map);
            item.Position = boxCenter;
        }

        /// <summary>Apply the plan's Move rows to the inventory, as the real command does.</summary>
        public static void ApplySimulated(LayoutInventory inventory, LayoutPlan plan)
        {
            // Only Move rows change the inventory; every other status leaves its item as it is.
            foreach (var row in plan.Rows.Where(r => r.Status == LayoutRowStatus.Move)) {
                // A row naming an item the inventory lacks stops the whole apply with an
                // exception.
                var item = inventory.Item(row.ItemId) ?? throw new InvalidOperationException("Missing item " + row.ItemId);
                // Box, Position and ModelToSheet all shift by the same delta, so the map still
                // sends the crop onto the moved box.
                var delta = row.After - item.Position;
                item.Box = item.Box.Moved(delta);
                item.Position = row.After;
                if (item.ModelToSheet.HasValue) item.ModelToSheet = item.ModelToSheet.Value.Moved(delta);
            }
        }
    }
}
