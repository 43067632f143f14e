using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitTools.Core.Placement
{
    /// <summary>What to do with the picked views.</summary>
    public sealed class SheetRecommendation
    {
        /// <summary>The sheet type the picked views belong on; Unknown when the tool is not sure.</summary>
        public SheetKind Kind { get; set; }

        /// <summary>The existing sheet to put them on; null when a new one is needed or the tool is not sure.</summary>
        public PlacerSheet Sheet { get; set; }

        /// <summary>True when there is no existing sheet with room for them.</summary>
        public bool NewSheet { get; set; }

        /// <summary>True when the tool will not decide by itself.</summary>
        public bool NotSure { get; set; }

        /// <summary>The picked views that belong on the suggested sheet.</summary>
        public List<long> ViewIds { get; } = new List<long>();

        /// <summary>The picked views that belong on another type of sheet.</summary>
        public List<long> OtherViewIds { get; } = new List<long>();

        /// <summary>The sentence shown to the user.</summary>
        public string Message { get; set; } = string.Empty;
    }

    /// <summary>
    /// Works out, from what has been picked, which sheet to suggest: the type of
    /// sheet its views belong on, then a sheet of that type with room left.
    ///
    /// Pure and side-effect free, so it can be tested without Revit. It is only a
    /// suggestion: the user picks the sheets.
    /// </summary>
    public static class SheetRecommender
    {
        /// <summary>A sheet counts as having room while what is on it, with this much more on top, stays under this share of its title block area.</summary>
        public const double FillLimit = 0.85;

        /// <summary>Take <paramref name="pickedViewIds"/> to a sheet.</summary>
        /// <param name="cannotGo">Picked views that cannot go on a sheet at all right now, so that they do not decide which sheet is suggested.</param>
        public static SheetRecommendation Recommend(PlacerInventory inventory, IEnumerable<long> pickedViewIds, string titleBlockType = "", ICollection<long> cannotGo = null)
        {
            // NotSure starts true, so every early return below leaves it set.
            var rec = new SheetRecommendation { NotSure = true };

            // Duplicate ids collapse to one, and ids the inventory does not know are dropped, so
            // they count neither as picked nor as left out.
            var all = pickedViewIds.Distinct().Select(inventory.View).Where(v => v != null).ToList();
            // A null cannotGo excludes nothing. Empty views and views that cannot be placed are
            // left out too.
            var picked = all.Where(v => !(cannotGo?.Contains(v.Id) ?? false) && !v.IsEmpty && v.CanPlace).ToList();
            var none = all.Count - picked.Count;

            // This is checked before picked, so a pick with no known views gets its own message.
            if (all.Count == 0)
            {
                rec.Message = "Pick the views first.";
                return rec;
            }

            if (picked.Count == 0)
            {
                rec.Message = "None of the picked views can be placed on a sheet (listed above the preview).";
                return rec;
            }

            var recommendation = RecommendFor(inventory, picked, titleBlockType, rec);

            if (none > 0)
            {
                // This note is added even when the suggestion is not sure.
                recommendation.Message += " " + PlacerText.Views(none) + " you picked cannot be placed on any sheet (listed above the preview), so " + (none == 1 ? "it is" : "they are") + " left out of this suggestion.";
            }

            return recommendation;
        }

        private static SheetRecommendation RecommendFor(PlacerInventory inventory, List<PlaceableView> picked, string titleBlockType, SheetRecommendation rec)
        {
            // Unknown views form no group but still reach OtherViewIds below. The largest group
            // comes first.
            var groups = picked
                .GroupBy(v => SheetKinds.ForView(v.Kind))
                .ToDictionary(g => g.Key, g => g.ToList())
                .Where(g => g.Key != SheetKind.Unknown)
                .OrderByDescending(g => g.Value.Count)
                .ToList();

            if (groups.Count == 0)
            {
                rec.Message = "The tool is not sure which sheet these belong on. Pick the sheet yourself.";
                rec.OtherViewIds.AddRange(picked.Select(v => v.Id));
                return rec;
            }

            /* An even split is no basis for an automatic run: the other type of
               sheet may be what most people want. */
            if (groups.Count > 1 && groups[0].Value.Count == groups[1].Value.Count)
            {
                rec.Message = "The picked views are an even mix of " + SheetKinds.Label(groups[0].Key) + " and " + SheetKinds.Label(groups[1].Key) + ", so the tool is not sure which sheet to suggest. Pick the sheet yourself.";
                rec.OtherViewIds.AddRange(picked.Select(v => v.Id));
                return rec;
            }

            var main = groups[0];
            rec.Kind = main.Key;
            rec.ViewIds.AddRange(main.Value.Select(v => v.Id));
            rec.OtherViewIds.AddRange(picked.Where(v => SheetKinds.ForView(v.Kind) != main.Key).Select(v => v.Id));

            // This adds a 15% margin on the views' own area, with negative sizes taken as zero.
            // Example: two 1 × 0.5 ft views need 1.15 sq ft.
            var needed = main.Value.Sum(v => Math.Max(0, v.Width) * Math.Max(0, v.Height)) * 1.15;

            // An empty title block type accepts any. Sheets without a title block box cannot be
            // measured and are skipped. The first sheet in number order that has room wins.
            var candidates = inventory.Sheets
                .Where(s => (titleBlockType.Length == 0 || string.Equals(s.TitleBlockType, titleBlockType, StringComparison.OrdinalIgnoreCase)) && s.TitleBlockBox.HasValue)
                .Where(s => SheetKinds.Classify(s, inventory) == main.Key)
                .OrderBy(s => s.Number, RevitTools.Core.Marks.NaturalComparer.Instance)
                .ToList();

            foreach (var sheet in candidates)
            {
                if (!HasRoom(sheet, needed)) continue;

                rec.NotSure = false;
                rec.Sheet = sheet;
                rec.Message = "A " + SheetKinds.Label(main.Key) + " sheet with room for " + PlacerText.Views(main.Value.Count) + "." + OtherText(rec, inventory);
                return rec;
            }

            // A new sheet is a firm answer, so NotSure is cleared here too.
            rec.NotSure = false;
            rec.NewSheet = true;
            rec.Message = (candidates.Count == 0 ? "No " + SheetKinds.Label(main.Key) + " sheet was found. Make a new one." : "No " + SheetKinds.Label(main.Key) + " sheet has room for " + PlacerText.Views(main.Value.Count) + ". Make a new one.") + OtherText(rec, inventory);
            return rec;
        }

        private static bool HasRoom(PlacerSheet sheet, double neededArea)
        {
            var zone = sheet.TitleBlockBox.Value;
            // Only 70% of the title block counts as usable, and FillLimit takes 85% of that.
            // Example: a 3 × 2 ft title block gives 4.2 sq ft, or 3.57 with the limit, and 2 sq ft
            // already on it leaves 1.57.
            var capacity = zone.Width * zone.Height * 0.7;
            var onSheet = sheet.Items.Sum(i => i.Box.Width * i.Box.Height);

            return capacity * FillLimit - onSheet >= neededArea;
        }

        private static string OtherText(SheetRecommendation rec, PlacerInventory inventory)
        {
            // With nothing on another type of sheet, nothing is appended to the message.
            if (rec.OtherViewIds.Count == 0) return string.Empty;

            var kinds = rec.OtherViewIds
                .Select(inventory.View)
                .Where(v => v != null)
                .Select(v => PlacerText.Kind(v.Kind).ToLowerInvariant())
                .Distinct()
                .ToList();

            return " " + PlacerText.Views(rec.OtherViewIds.Count) + " you picked (" + string.Join(", ", kinds) + ") " + (rec.OtherViewIds.Count == 1 ? "belongs" : "belong") + " on another sheet: pick one for " + (rec.OtherViewIds.Count == 1 ? "it" : "them") + " afterwards.";
        }
    }
}
