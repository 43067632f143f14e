using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalveRix.Core.CfmSum
{
    /// <summary>The words CfmSum tells the user with, gathered so they are authored in one place.</summary>
    public static class CfmSumText
    {
        public const string Prompt = "Select the CFM or GPM tags to add up: ";
        public const string NoneFound = "No CFM or GPM tags found in the selection";
        /// <summary>
        /// Only read tags count. Objects that only raised NotCounted do not make the selection
        /// "found".
        /// </summary>
        public static bool Found(CfmTotals totals) => totals.Tags.Count > 0;

        public static string UnitName(FlowUnit unit) => unit == FlowUnit.Gpm ? "GPM" : "CFM";

        /// <summary>
        /// The total to put on the screen: the CFM total when there are CFM
        /// tags, else the GPM total, else a note that no tags were found.
        /// </summary>
        public static string Title(CfmTotals totals) =>
            totals.Count(FlowUnit.Cfm) > 0 ? TotalLine(totals, FlowUnit.Cfm) :
            totals.Count(FlowUnit.Gpm) > 0 ? TotalLine(totals, FlowUnit.Gpm) :
            NoneFound;

        /// <summary>
        /// Every line to show below the title, in reading order: the GPM total
        /// when both units were found, the tag types, the per-type breakdown
        /// when there is more than one type, and what was not counted.
        /// </summary>
        public static IReadOnlyList<string> Lines(CfmTotals totals)
        {
            var lines = new List<string>();
            // With a single unit the Title already shows its total. The GPM line is added only
            // when CFM has taken the title.
            if (totals.Count(FlowUnit.Cfm) > 0 && totals.Count(FlowUnit.Gpm) > 0)
                lines.Add(TotalLine(totals, FlowUnit.Gpm));
            if (Found(totals))
                lines.Add(TypesLine(totals));
            // The breakdown appears only with two or more letters. One letter seen under both
            // units is not broken down.
            if (totals.Types.Count > 1)
                foreach (var (type, unit, total, count) in totals.ByType)
                    lines.Add(type + ": " + Amount(total) + " " + UnitName(unit) + " (" + Tags(count) + ")");
            if (totals.NotCounted > 0)
                lines.Add("Not counted: " + totals.NotCounted.ToString(CultureInfo.InvariantCulture) +
                    (totals.NotCounted == 1 ? " object" : " objects") + " with no CFM or GPM reading");
            return lines;
        }

        public static string TypesLine(CfmTotals totals)
        {
            var types = totals.Types;
            var without = totals.WithoutType;
            var plain = without.ToString(CultureInfo.InvariantCulture) + " without a type";
            // Types A and B with 2 untyped give "Tag types: A, B and 2 without a type". No types
            // and 3 untyped give "Tag types: none (3 without a type)".
            return types.Count == 0
                ? "Tag types: none (" + plain + ")"
                : "Tag types: " + string.Join(", ", types) +
                  (without > 0 ? " and " + plain : string.Empty);
        }

        /// <summary>
        /// The same reading as three card fields: what the types are, what is
        /// left over untyped, and whether there are any types at all.
        /// </summary>
        public static (string Type, string Without, bool HasTypes) TypesCard(CfmTotals totals)
        {
            if (totals == null) throw new ArgumentNullException(nameof(totals));
            var types = totals.Types;
            if (types.Count > 0)
                return (string.Join(", ", types),
                    totals.WithoutType > 0 ? "and " +
                        totals.WithoutType.ToString(CultureInfo.InvariantCulture) + " without a type"
                        : string.Empty, true);
            // Untyped tags present means plain text tags. Nothing at all reads as no tags yet.
            return (totals.WithoutType > 0 ? "No tag types (plain text tags)" : "No tags yet",
                string.Empty, false);
        }

        /// <summary>
        /// "#,0" groups thousands and drops decimals, e.g. 12345 gives "12,345" and 0 gives "0".
        /// </summary>
        public static string Amount(long value) => value.ToString("#,0", CultureInfo.InvariantCulture);

        private static string TotalLine(CfmTotals totals, FlowUnit unit) =>
            "Total: " + Amount(totals.Total(unit)) + " " + UnitName(unit) + " from " + Tags(totals.Count(unit));

        private static string Tags(int count) =>
            count.ToString(CultureInfo.InvariantCulture) + (count == 1 ? " tag" : " tags");
    }
}
