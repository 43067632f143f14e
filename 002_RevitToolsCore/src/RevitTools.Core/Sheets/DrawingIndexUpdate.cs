using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitTools.Core.Sheets
{
    public sealed partial class DrawingIndexSpec
    {
        /// <summary>
        /// What updating a schedule with <paramref name="currentFields"/> and <paramref name="currentSort"/> to this
        /// spec changes and keeps, and the sort it ends with: the spec's sort field first (its level kept, with its
        /// grouping, where the schedule has one), then the schedule's other levels on fields that stay.
        /// </summary>
        public DrawingIndexUpdate Update(IReadOnlyList<string> currentFields, IReadOnlyList<SortLevel> currentSort)
        {
            var update = new DrawingIndexUpdate();
            foreach (var f in Fields.Where(f => !currentFields.Contains(f))) update.Changes.Add("Add the field " + f);
            foreach (var f in currentFields.Where(f => !Fields.Contains(f))) update.Changes.Add("Remove the field " + f);
            var kept = currentFields.Where(f => Fields.Contains(f)).ToList();
            if (currentFields.Count > 0 && !kept.Concat(Fields.Where(f => !currentFields.Contains(f))).SequenceEqual(Fields))
                update.Changes.Add("Put the fields in this order: " + string.Join(", ", Fields));
            if (kept.Count > 0) update.Kept.Add("Keep the fields " + string.Join(", ", kept));

            if (SortField.Length > 0)
            {
                var first = currentSort.FirstOrDefault(l => l.Field == SortField)?.Copy() ?? new SortLevel { Field = SortField };
                first.Descending = Descending;
                update.Sort.Add(first);
                update.Sort.AddRange(currentSort.Where(l => l.Field != SortField && Fields.Contains(l.Field)).Select(l => l.Copy()));
            }
            update.SortChanged = !update.Sort.Select(l => (l.Field, l.Descending)).SequenceEqual(currentSort.Select(l => (l.Field, l.Descending)));
            if (update.SortChanged)
                update.Changes.Add(update.Sort.Count == 0 ? "Remove the sort" : "Sort by " + string.Join(", then ", update.Sort.Select(l => l.Text())));
            foreach (var l in update.Sort.Where(l => l.Grouped && l.Source >= 0)) update.Kept.Add("Keep the grouping of " + l.Field);
            return update;
        }
    }
}
