using System;
using System.Collections.Generic;
using System.Linq;
using RevitTools.Core.Editing;

namespace RevitTools.Core.Layout
{
    /// <summary>The kind of sheet a standard layout is kept for.</summary>
    public enum StandardLayoutKind { Plans, Details, Schedules }

    /// <summary>What a standard item on one sheet is against the layout. The order is the order the summary counts them in.</summary>
    public enum StandardStatus { OutOfPlace, InPlace, Skipped }

    /// <summary>One item on a sheet that can be saved as standard: a text note, graphic scale, image, symbol or schedule.</summary>
    public sealed class StandardCandidate
    {
        public string Kind { get; set; } = "";
        public string Key { get; set; } = "";
        public string Label { get; set; } = "";
        public long Id { get; set; }
    }

    /// <summary>One saved standard item: what it is and where its lower left corner stands from the title block's origin.</summary>
    public sealed class StandardItem
    {
        public string Kind { get; set; } = "";
        public string Key { get; set; } = "";
        public Vec2 Offset { get; set; }
    }

    /// <summary>The standard items of each kind of sheet, saved from a sheet laid out right.</summary>
    public sealed class StandardLayout
    {
        public Dictionary<StandardLayoutKind, List<StandardItem>> Items { get; } = new Dictionary<StandardLayoutKind, List<StandardItem>>();

        public List<StandardItem> For(StandardLayoutKind kind) =>
            Items.TryGetValue(kind, out var items) ? items : new List<StandardItem>();

        /// <summary>Keeps the picked items of one sheet as the layout for <paramref name="kind"/>, in place of what was kept before.</summary>
        public void Save(LayoutInventory inventory, long sheetId, StandardLayoutKind kind, IEnumerable<long> picked)
        {
            var origin = inventory.Sheet(sheetId)?.TitleBlockOrigin ?? Vec2.Zero;
            var ids = new HashSet<long>(picked);
            Items[kind] = StandardPlanner.OnSheet(inventory, sheetId).Where(p => ids.Contains(p.Id))
                .Select(p => new StandardItem { Kind = p.Kind, Key = p.Key, Offset = p.Corner - origin }).ToList();
        }

        /// <summary>The layout as a settings section: per kind of sheet, each item's kind, key and offset.</summary>
        public Json.JsonObject ToJson()
        {
            var section = new Json.JsonObject();
            foreach (var pair in Items)
                section.Add(pair.Key.ToString(), pair.Value.Select(i =>
                {
                    var record = new Json.JsonObject();
                    record.Add("kind", i.Kind);
                    record.Add("key", i.Key);
                    record.Add("offset", i.Offset.Exact());
                    return (object)record;
                }).ToList());
            return section;
        }

        /// <summary>Reads a section back; an item whose offset does not read is left out.</summary>
        public static StandardLayout FromJson(Json.JsonObject o)
        {
            var layout = new StandardLayout();
            foreach (var pair in o?.Pairs ?? Enumerable.Empty<KeyValuePair<string, object>>())
            {
                if (!Enum.TryParse(pair.Key, out StandardLayoutKind kind) || !(pair.Value is List<object> items)) continue;
                layout.Items[kind] = items.OfType<Json.JsonObject>()
                    .Select(r => (Record: r, Parts: (r.Get("offset") as string ?? "").Split(',')))
                    .Where(r => r.Parts.Length == 2 && LayoutUnits.TryExact(r.Parts[0], out _) && LayoutUnits.TryExact(r.Parts[1], out _))
                    .Select(r =>
                    {
                        LayoutUnits.TryExact(r.Parts[0], out double x);
                        LayoutUnits.TryExact(r.Parts[1], out double y);
                        return new StandardItem { Kind = r.Record.Get("kind") as string ?? "", Key = r.Record.Get("key") as string ?? "", Offset = new Vec2(x, y) };
                    }).ToList();
            }
            return layout;
        }
    }

    /// <summary>One standard item on one sheet, and where the layout puts it.</summary>
    public sealed class StandardRow
    {
        public long ElementId { get; set; }
        public long SheetId { get; set; }
        public string SheetNumber { get; set; } = "";
        public string Label { get; set; } = "";
        public StandardStatus Status { get; set; }
        /// <summary>The lower left corner now, and where the layout puts it.</summary>
        public Vec2 From { get; set; }
        public Vec2 To { get; set; }
        public Vec2 Delta => To - From;
        public string Reason { get; set; } = "";
    }

    /// <summary>Where the standard items of the chosen sheets go.</summary>
    public sealed class StandardPlan
    {
        public string Problem { get; set; } = "";
        public List<StandardRow> Rows { get; } = new List<StandardRow>();
        public int Count(StandardStatus s) => Rows.Count(r => r.Status == s);
        public bool CanApply => Problem.Length == 0 && Count(StandardStatus.OutOfPlace) > 0;

        public string Summary()
        {
            if (Problem.Length > 0) return Problem;
            var moved = Rows.Where(r => r.Status == StandardStatus.OutOfPlace).ToList();
            return moved.Count + (moved.Count == 1 ? " item moves" : " items move") + " on "
                + moved.Select(r => r.SheetId).Distinct().Count() + " sheets; " + Count(StandardStatus.InPlace) + " in place; "
                + Count(StandardStatus.Skipped) + " skipped.";
        }

        /// <summary>Identifies what the preview showed.</summary>
        public string Fingerprint()
        {
            var b = new System.Text.StringBuilder(Problem).Append('\n');
            foreach (var r in Rows)
                b.Append(r.ElementId).Append('|').Append(r.Status).Append('|').Append(r.From.Exact()).Append('>').Append(r.To.Exact()).Append('\n');
            return Styles.StylePlanner.Hash(b.ToString());
        }
    }

    /// <summary>Plans the standard items of the chosen sheets back to where the layout keeps them.</summary>
    public static class StandardPlanner
    {
        internal sealed class Placed
        {
            public long Id; public string Kind = ""; public string Key = ""; public string Label = "";
            public Vec2 Corner; public bool Pinned; public EditDecision Decision; public string Owner = "";
        }

        /// <summary>What on a sheet can be a standard item.</summary>
        public static List<StandardCandidate> Candidates(LayoutInventory inventory, long sheetId) =>
            OnSheet(inventory, sheetId).Select(p => new StandardCandidate { Kind = p.Kind, Key = p.Key, Label = p.Label, Id = p.Id }).ToList();

        internal static IEnumerable<Placed> OnSheet(LayoutInventory inventory, long sheetId) =>
            inventory.AnnotationsOn(sheetId).Select(a => new Placed
            {
                Id = a.Id, Kind = a.KindText, Key = a.Key, Label = a.Label, Corner = new Vec2(a.Box.MinX, a.Box.MinY),
                Pinned = a.Pinned, Decision = a.Decision, Owner = a.Owner
            }).Concat(inventory.OnSheet(sheetId).Where(i => i.Kind == SheetItemKind.Schedule).Select(i => new Placed
            {
                Id = i.Id, Kind = "Schedule", Key = i.ViewName, Label = "Schedule \"" + i.ViewName + "\"",
                Corner = new Vec2(i.Box.MinX, i.Box.MinY), Pinned = i.Pinned, Decision = i.Decision, Owner = i.Owner
            }));

        public static StandardPlan Plan(LayoutInventory inventory, StandardLayout layout, StandardLayoutKind kind, List<long> sheetIds)
        {
            var plan = new StandardPlan();
            var items = layout.For(kind);
            if (items.Count == 0) { plan.Problem = "No standard items are saved for " + kind.ToString().ToLowerInvariant() + " yet: save them from a sheet first."; return plan; }
            var sheets = sheetIds.Count > 0 ? sheetIds.Select(inventory.Sheet).Where(s => s != null).ToList() : inventory.Sheets;
            foreach (var sheet in sheets)
            {
                var placed = OnSheet(inventory, sheet.Id).ToList();
                foreach (var item in items)
                {
                    var match = placed.FirstOrDefault(p => p.Kind == item.Kind && string.Equals(p.Key, item.Key, StringComparison.OrdinalIgnoreCase));
                    if (match == null) continue;
                    var row = new StandardRow
                    {
                        ElementId = match.Id, SheetId = sheet.Id, SheetNumber = sheet.Number, Label = match.Label,
                        From = match.Corner, To = sheet.TitleBlockOrigin + item.Offset
                    };
                    if (match.Decision != EditDecision.Edit) { row.Status = StandardStatus.Skipped; row.Reason = OwnershipRules.Reason(match.Decision, match.Owner); }
                    else if (match.Pinned) { row.Status = StandardStatus.Skipped; row.Reason = "Skipped: pinned"; }
                    else if (row.Delta.Length <= LayoutUnits.Tolerance) { row.Status = StandardStatus.InPlace; row.Reason = "Already in place"; }
                    else { row.Status = StandardStatus.OutOfPlace; row.Reason = "Moves " + LayoutUnits.Inches(row.Delta.Length) + " in"; }
                    plan.Rows.Add(row);
                }
            }
            return plan;
        }
    }
}
