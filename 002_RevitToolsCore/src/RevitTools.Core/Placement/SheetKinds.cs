using System.Linq;

namespace RevitTools.Core.Placement
{
    /// <summary>The sheet types the convenience options act on.</summary>
    public enum SheetKind
    {
        /// <summary>Not decided: nothing could be told from the name or the views.</summary>
        Unknown,

        /// <summary>A scheduling sheet made of schedules.</summary>
        Schedules,

        /// <summary>A details sheet made of drafting views, details and sections.</summary>
        Details,

        /// <summary>A drawing sheet made of floor and ceiling plans.</summary>
        FloorPlan
    }

    /// <summary>The sheet type each kind of view (<see cref="PlaceableKind"/>) belongs on.</summary>
    public static class SheetKinds
    {
        /// <summary>The sheet type a view belongs on.</summary>
        public static SheetKind ForView(PlaceableKind kind)
        {
            switch (kind)
            {
                // Kinds not listed here map to Unknown and so never decide a sheet's type.
                case PlaceableKind.FloorPlan:
                case PlaceableKind.CeilingPlan: return SheetKind.FloorPlan;
                case PlaceableKind.DraftingView:
                case PlaceableKind.DetailView:
                case PlaceableKind.Section: return SheetKind.Details;
                case PlaceableKind.Schedule: return SheetKind.Schedules;
                default: return SheetKind.Unknown;
            }
        }

        /// <summary>What is shown to the user.</summary>
        public static string Label(SheetKind kind)
        {
            switch (kind)
            {
                case SheetKind.Schedules: return "schedules";
                case SheetKind.Details: return "details";
                case SheetKind.FloorPlan: return "floor plan";
                default: return "other";
            }
        }

        /// <summary>The type of a sheet already in the project, from what is on it; failing that, from its name.</summary>
        public static SheetKind Classify(PlacerSheet sheet, PlacerInventory inventory)
        {
            // Only items whose view id the inventory knows are counted, and views of Unknown kind
            // are ignored.
            var kinds = sheet.Items
                .Where(i => i.ViewId > 0)
                .Select(i => inventory.View(i.ViewId))
                .Where(v => v != null)
                .Select(v => ForView(v.Kind))
                .Where(k => k != SheetKind.Unknown)
                .Distinct()
                .ToList();

            if (kinds.Count == 1) return kinds[0];
            // Views of more than one type make the sheet Unknown, and the name is not consulted
            // then.
            if (kinds.Count > 1) return SheetKind.Unknown;

            return FromName(sheet.Name);
        }

        /// <summary>What a sheet is called, when it has nothing on it yet to judge by.</summary>
        public static SheetKind FromName(string name)
        {
            // The name is upper-cased so the match ignores case, and a null name counts as empty.
            var n = (name ?? string.Empty).ToUpperInvariant();
            var plan = n.Contains("PLAN");
            var detail = n.Contains("DETAIL") || n.Contains("SECTION");
            var schedule = n.Contains("SCHEDULE");

            // Exactly one kind of keyword must appear: "FLOOR PLAN SCHEDULE" has two and gives
            // Unknown. "SECTION" counts as a details word.
            if ((plan ? 1 : 0) + (detail ? 1 : 0) + (schedule ? 1 : 0) != 1) return SheetKind.Unknown;
            if (plan) return SheetKind.FloorPlan;
            if (detail) return SheetKind.Details;
            return SheetKind.Schedules;
        }
    }
}
