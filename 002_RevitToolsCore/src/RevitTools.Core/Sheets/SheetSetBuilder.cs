using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RevitTools.Core.Sheets
{
    /// <summary>One row of the working sheet set.</summary>
    public sealed class SheetSetItem
    {
        /// <summary>Revit sheet this entry is bound to, or null for a sheet not yet created.</summary>
        public long? SheetId { get; set; }

        /// <summary>The new row from the sheet list, or null when there is none.</summary>
        public SheetListRow NewRow { get; set; }

        /// <summary>The sheet's own listed entry, or null when it is not listed.</summary>
        public SheetListRow Listed { get; set; }

        /// <summary>
        /// This depends only on NewRow, so an item bound to a sheet still counts as new while it
        /// carries a new row.
        /// </summary>
        public bool IsNew => NewRow != null;

        public string Number { get; set; }

        public string Name { get; set; }

        public bool InSet { get; set; }

        public string XOfYText { get; set; } = string.Empty;

        /// <summary>Stable key while a row moves around the set. Never the sheet number, which can repeat.</summary>
        public string Key
        {
            get
            {
                return SheetId.HasValue
                    ? "s" + SheetId.Value.ToString(CultureInfo.InvariantCulture)
                    : "n" + (NewRow?.Line ?? 0).ToString(CultureInfo.InvariantCulture);
            }
        }
    }

    /// <summary>
    /// Everything the working set is built from. Owns its rows, so it can be
    /// cloned into an independent copy.
    /// </summary>
    public sealed class SheetSetInput
    {
        public List<SheetSetItem> Items { get; } = new List<SheetSetItem>();
        public SheetCreateOptions Create { get; set; } = new SheetCreateOptions();
        public SheetIndexOptions Index { get; set; } = new SheetIndexOptions();
        public int StartAt { get; set; } = 1;

        public int? BiggerTotal { get; set; }

        public string BiggerProblem { get; set; } = string.Empty;
        public int NextLine { get; set; } = 1;

        /// <summary>Deep copy of the options, items and their rows.</summary>
        public SheetSetInput Clone()
        {
            // Options are rebuilt property by property so that changing the clone's options never
            // reaches the original. Any option property added later must also be listed here, or
            // the clone keeps that property's default.
            var copy = new SheetSetInput
            {
                Create = new SheetCreateOptions
                {
                    DefaultTitleBlockId = Create.DefaultTitleBlockId,
                    Collision = Create.Collision,
                    AsPlaceholders = Create.AsPlaceholders,
                    ConvertPlaceholders = Create.ConvertPlaceholders,
                    Culture = Create.Culture
                },
                Index = new SheetIndexOptions
                {
                    SequenceParameter = Index.SequenceParameter,
                    TotalParameter = Index.TotalParameter,
                    Order = Index.Order,
                    OrderParameter = Index.OrderParameter,
                    PerDiscipline = Index.PerDiscipline,
                    IncludePlaceholders = Index.IncludePlaceholders,
                    Format = Index.Format
                },
                StartAt = StartAt,
                BiggerTotal = BiggerTotal,
                BiggerProblem = BiggerProblem,
                NextLine = NextLine
            };

            // Items is get-only, so the copied entries go into the list the new instance already
            // owns.
            foreach (SheetSetItem item in Items)
            {
                copy.Items.Add(new SheetSetItem
                {
                    SheetId = item.SheetId,
                    NewRow = Copy(item.NewRow),
                    Listed = Copy(item.Listed),
                    Number = item.Number,
                    Name = item.Name,
                    InSet = item.InSet,
                    XOfYText = item.XOfYText
                });
            }

            return copy;
        }

        internal static SheetListRow Copy(SheetListRow row)
        {
            // An absent row stays absent in the copy.
            if (row == null)
            {
                return null;
            }

            var copy = new SheetListRow
            {
                Line = row.Line,
                SourceLine = row.SourceLine,
                Number = row.Number,
                Name = row.Name,
                TitleBlock = row.TitleBlock
            };
            // The copy gets its own list, so adding or removing extras on it leaves the source
            // row's list unchanged.
            copy.Extras.AddRange(row.Extras);
            return copy;
        }
    }
}
