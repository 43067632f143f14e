/*
 * Computes a device count report from data already gathered. Run filters the device list, builds
 * pivot columns for the chosen count basis and records which device keys were sighted in each
 * column, and through which views. It then folds those sightings into one row per category and
 * group, plus one detail line per device per cell. Cells are held in a dictionary keyed by column
 * Id; each cell maps a device key to the distinct view names it was seen through, Cell creates a
 * cell's bucket on first use and AddSighting fills it. Summary and TotalTitle turn a finished
 * result into the text shown after a run, and nothing here keeps state between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RevitTools.Core.Marks;
using RevitTools.Core.Reports;

namespace RevitTools.Core.DeviceCount
{
    /// <summary>
    /// The pure arithmetic of Device Count (does not reference the Revit API): turn the gathered
    /// pool, sightings and sheets into a level x sheet pivot with per-cell detail.
    ///
    /// The headline counts sum the columns, so a device shown on several sheets (or views) is
    /// counted once for each of them; the Views column names the views it was seen in, and the
    /// Unique elements column gives the true number of devices.
    /// </summary>
    public static class DeviceCountEngine
    {
        /// <summary>The grouping value for a device with no level.</summary>
        public const string NoLevel = "No level";

        /// <summary>
        /// Grouping value that is present but empty, or whitespace.
        /// </summary>
        public const string Blank = "(blank)";

        /// <summary>Value for a device with no tag text.</summary>
        public const string Untagged = "(untagged)";

        /// <summary>
        /// A sheet is in scope when the prefix list is blank, or when its number starts with any of
        /// the comma or semicolon separated prefixes (trimmed, case insensitive):
        /// <c>2,5,A-6</c> admits sheet 2.01 and A-601.
        /// </summary>
        public static bool SheetInScope(string number, string prefixes)
        {
            // Both separators split the list, and empty pieces, including ones left empty after
            // trimming, are dropped: "2; A-6 ," gives [2, A-6], while null, an empty string or
            // ",;" give an empty list.
            List<string> wanted = (prefixes ?? string.Empty)
                .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Trim())
                .Where(p => p.Length > 0)
                .ToList();
            // An empty prefix list means no narrowing, so every sheet is in scope, even one with a
            // null number.
            if (wanted.Count == 0)
            {
                return true;
            }
            // The sheet number is trimmed as well, so " a-601" matches prefix "A-6"; a null number
            // becomes empty and then matches no non-empty prefix.
            return wanted.Any(p => (number ?? string.Empty).Trim()
                .StartsWith(p, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The pivot group of a device under the chosen grouping.</summary>
        public static string GroupOf(DeviceInfo d, DeviceCountOptions options)
        {
            // Family type is the fallback for any grouping kind not named below, so an
            // unrecognised GroupKey still yields a group.
            switch (options.GroupKey)
            {
                case GroupKeyKind.TypeMark:
                    return NonBlank(d.TypeMark);
                case GroupKeyKind.Parameter:
                    return NonBlank(d.ParameterValue);
                case GroupKeyKind.TagText:
                    // A device may carry several tag texts: the group is their tidied, distinct union.
                    List<string> texts = d.TagTexts.Select(MarkMatcher.Tidy)
                        .Where(t => t.Length > 0).Distinct(StringComparer.Ordinal)
                        .OrderBy(t => t, NaturalComparer.Instance).ToList();
                    // Example: tag texts that tidy to B2, A1 and B2 give the group "A1 / B2", in
                    // the same order whatever order the tags were read in; if every text tidies to
                    // empty, the device falls under Untagged.
                    return texts.Count == 0 ? Untagged : string.Join(" / ", texts);
                default:
                    return NonBlank(d.FamilyType);
            }
        }

        /// <summary>
        /// Maps an empty tidied value to Blank, so a missing or whitespace value still forms its
        /// own named row instead of an unlabelled one.
        /// </summary>
        private static string NonBlank(string s)
        {
            string t = MarkMatcher.Tidy(s);
            return t.Length == 0 ? Blank : t;
        }

        private static string LevelOf(DeviceInfo d)
        {
            // A whitespace-only level becomes NoLevel; any other level is kept untrimmed, so level
            // names are compared exactly as stamped.
            return d.Level.Trim().Length == 0 ? NoLevel : d.Level;
        }

        /// <summary>Build the pivot and detail for one report run.</summary>
        public static DeviceCountResult Run(DeviceCountInput input, DeviceCountOptions options)
        {
            if (input == null) { throw new ArgumentNullException("input"); }
            if (options == null) { throw new ArgumentNullException("options"); }

            // An empty level list in the options means all levels; membership is ordinal, so names
            // must match exactly, including case.
            HashSet<string> levelFilter = new HashSet<string>(options.Levels, StringComparer.Ordinal);
            // Keyed by device Key: when a key arrives more than once, the first DeviceInfo that
            // passes the filters is kept and later ones are ignored.
            Dictionary<string, DeviceInfo> devices = new Dictionary<string, DeviceInfo>(StringComparer.Ordinal);

            // Phase filter: when a phase is chosen, only elements created in it are kept; the
            // rest are counted as left out.
            string phase = (options.Phase ?? string.Empty).Trim();
            // Counts only devices that passed the link, design option and level filters and were
            // then rejected by the phase check.
            int leftOutByPhase = 0;
            // Tallied before the duplicate-key check and whether or not nested devices are kept,
            // so the scope note can report them either way.
            int nestedCount = 0;

            foreach (DeviceInfo d in input.Devices)
            {
                // The filters run in this fixed order and the first failing one skips the device;
                // only a phase rejection is tallied.
                if (d.LinkName != null && !options.IncludeLinked) { continue; }
                if (d.SecondaryDesignOption && !options.IncludeSecondaryDesignOptions) { continue; }
                if (levelFilter.Count > 0 && !levelFilter.Contains(LevelOf(d))) { continue; }
                // Only the chosen phase is trimmed; the device's stamp is compared ordinally as it
                // stands.
                if (phase.Length > 0
                    && !string.Equals(d.PhaseCreated, phase, StringComparison.Ordinal))
                {
                    leftOutByPhase++;
                    continue;
                }

                if (d.Nested)
                {
                    nestedCount++;
                    // A nested device is tallied before this test, so it shows in the note even
                    // when it is left out.
                    if (!options.CountNested) { continue; }
                }

                if (!devices.ContainsKey(d.Key))
                {
                    devices[d.Key] = d;
                }
            }

            // Columns, and the keys sighted in each.
            List<PivotColumn> columns = new List<PivotColumn>();
            Dictionary<string, Dictionary<string, List<string>>> cells =
                new Dictionary<string, Dictionary<string, List<string>>>(StringComparer.Ordinal);

            // Sheets outside the prefix scope vanish here, and with them every view placed on them
            // and every sighting in those views.
            List<CountSheet> sheets = input.Sheets
                .Where(s => SheetInScope(s.Number, options.SheetPrefixes))
                .OrderBy(s => s.Number, NaturalComparer.Instance).ToList();
            // Sheet ids must be distinct, since ToDictionary throws on a repeated key.
            Dictionary<long, CountSheet> sheetById = sheets.ToDictionary(s => s.Id);
            // Only views on in-scope sheets are kept, so every later lookup of a view's sheet in
            // sheetById succeeds.
            List<CountView> views = input.Views.Where(v => sheetById.ContainsKey(v.SheetId)).ToList();
            Dictionary<long, CountView> viewById = new Dictionary<long, CountView>();
            // If a view id repeats, the last such view wins here.
            foreach (CountView v in views) { viewById[v.Id] = v; }

            switch (options.Basis)
            {
                // PerLevel ignores sheets, views and sightings: each kept device lands in exactly
                // one column.
                case CountBasis.PerLevel:
                {
                    // Levels: those offered, then any stamp a device carries that nothing offered.
                    List<string> levels = input.Levels.Where(l => LevelAdmitted(levelFilter, l))
                        .Distinct(StringComparer.Ordinal).ToList();
                    foreach (DeviceInfo d in devices.Values)
                    {
                        // Devices already passed the level filter, so this only appends device
                        // levels missing from input.Levels, in device order.
                        if (!levels.Contains(LevelOf(d))) { levels.Add(LevelOf(d)); }
                    }
                    // Moves NoLevel, when present, to the end so that it is the last column.
                    if (levels.Remove(NoLevel)) { levels.Add(NoLevel); }

                    Dictionary<string, PivotColumn> byLevel = new Dictionary<string, PivotColumn>(StringComparer.Ordinal);
                    foreach (string level in levels)
                    {
                        // Column Ids carry a basis prefix (L, V or S) and are the keys of the
                        // cells dictionary.
                        PivotColumn column = new PivotColumn { Id = "L|" + level, Title = level, Level = level };
                        columns.Add(column);
                        byLevel[level] = column;
                        // Creating the bucket now gives every column an entry in cells, even one
                        // with no devices, which the row loop relies on when it reads cells by
                        // column Id.
                        Cell(cells, column);
                    }
                    // Each device counted once, under its own level.
                    foreach (DeviceInfo d in devices.Values)
                    {
                        // Every device level is in levels, so this lookup cannot miss; no view
                        // name is passed, so the Views text of these detail lines is empty.
                        AddSighting(Cell(cells, byLevel[LevelOf(d)]), d.Key, null);
                    }
                    break;
                }
                case CountBasis.PerView:
                {
                    Dictionary<long, PivotColumn> byView = new Dictionary<long, PivotColumn>();
                    // Columns follow sheet number, then view name; a view id met again is skipped,
                    // so each view gets one column.
                    foreach (CountView v in views.OrderBy(v => sheetById[v.SheetId].Number, NaturalComparer.Instance)
                        .ThenBy(v => v.Name, NaturalComparer.Instance))
                    {
                        if (byView.ContainsKey(v.Id)) { continue; }
                        CountSheet sheet = sheetById[v.SheetId];
                        PivotColumn column = new PivotColumn
                        {
                            Id = "V|" + v.Id.ToString(CultureInfo.InvariantCulture),
                            Title = sheet.Number + ": " + v.Name,
                            SheetNumber = sheet.Number,
                            SheetName = sheet.Name,
                            View = v.Name
                        };
                        columns.Add(column);
                        byView[v.Id] = column;
                        Cell(cells, column);
                    }
                    foreach (Sighting s in input.Sightings)
                    {
                        PivotColumn column;
                        // Sightings in views off the in-scope sheets, or of devices dropped by the
                        // filters, are ignored; repeat sightings of one device in one view
                        // collapse in AddSighting.
                        if (!byView.TryGetValue(s.ViewId, out column) || !devices.ContainsKey(s.ElementKey))
                        {
                            continue;
                        }
                        AddSighting(Cell(cells, column), s.ElementKey, viewById[s.ViewId].Name);
                    }
                    break;
                }
                case CountBasis.PerSheetAndLevel:
                {
                    // One column per (sheet, distinct level of its devices); a sheet with no
                    // counted device gets a single empty column.
                    Dictionary<long, Dictionary<string, List<Tuple<string, string>>>> perSheet =
                        new Dictionary<long, Dictionary<string, List<Tuple<string, string>>>>();
                    // perSheet maps a sheet id to a level and then to (device key, view name)
                    // pairs; the same pair may be added more than once, which AddSighting later
                    // absorbs.
                    foreach (Sighting s in input.Sightings)
                    {
                        CountView v; DeviceInfo d;
                        if (!viewById.TryGetValue(s.ViewId, out v)
                            || !devices.TryGetValue(s.ElementKey, out d))
                        {
                            continue;
                        }
                        Dictionary<string, List<Tuple<string, string>>> byLevel;
                        if (!perSheet.TryGetValue(v.SheetId, out byLevel))
                        {
                            perSheet[v.SheetId] = byLevel = new Dictionary<string, List<Tuple<string, string>>>(StringComparer.Ordinal);
                        }
                        // The level comes from the device, not the view, so one sheet can split
                        // across several level columns.
                        string level = LevelOf(d);
                        List<Tuple<string, string>> list;
                        if (!byLevel.TryGetValue(level, out list))
                        {
                            byLevel[level] = list = new List<Tuple<string, string>>();
                        }
                        list.Add(Tuple.Create(d.Key, v.Name));
                    }

                    // The offered-level order; a level that was not offered sorts after them,
                    // and the no-level stamp sorts last.
                    Dictionary<string, int> order = input.Levels.Select((l, i) => new { Level = l, I = i })
                        .GroupBy(x => x.Level, StringComparer.Ordinal)
                        .ToDictionary(g => g.Key, g => g.First().I, StringComparer.Ordinal);
                    // Example: offered levels L1, L2, L1 give L1 rank 0 and L2 rank 1, since the
                    // first position wins; an unoffered Roof ranks int.MaxValue - 1 and NoLevel
                    // ranks int.MaxValue, and the ThenBy below orders unoffered levels among
                    // themselves by name.
                    int Order(string l)
                    {
                        if (l == NoLevel) { return int.MaxValue; }
                        int i;
                        return order.TryGetValue(l, out i) ? i : int.MaxValue - 1;
                    }

                    foreach (CountSheet sheet in sheets)
                    {
                        Dictionary<string, List<Tuple<string, string>>> byLevel;
                        // A sheet with no usable sightings still gets a column, so every in-scope
                        // sheet appears in the pivot.
                        if (!perSheet.TryGetValue(sheet.Id, out byLevel) || byLevel.Count == 0)
                        {
                            // The trailing bar keeps this Id apart from the level columns of the
                            // same sheet, whose level part is never empty because LevelOf never
                            // returns a blank level.
                            PivotColumn empty = new PivotColumn
                            {
                                Id = "S|" + sheet.Id.ToString(CultureInfo.InvariantCulture) + "|",
                                Title = sheet.Number,
                                SheetNumber = sheet.Number,
                                SheetName = sheet.Name
                            };
                            columns.Add(empty);
                            Cell(cells, empty);
                            continue;
                        }
                        foreach (string level in byLevel.Keys.OrderBy(Order)
                            .ThenBy(l => l, NaturalComparer.Instance))
                        {
                            PivotColumn column = new PivotColumn
                            {
                                Id = "S|" + sheet.Id.ToString(CultureInfo.InvariantCulture) + "|" + level,
                                Title = sheet.Number + " / " + level,
                                SheetNumber = sheet.Number,
                                SheetName = sheet.Name,
                                Level = level
                            };
                            columns.Add(column);
                            Dictionary<string, List<string>> bucket = Cell(cells, column);
                            // All pairs for this sheet and level share one bucket, so a device
                            // seen in two views of the sheet counts once here and lists both view
                            // names.
                            foreach (Tuple<string, string> x in byLevel[level])
                            {
                                AddSighting(bucket, x.Item1, x.Item2);
                            }
                        }
                    }
                    break;
                }
                default: // PerSheet
                {
                    // One column per in-scope sheet, created even when no device is sighted on it.
                    Dictionary<long, PivotColumn> byId = new Dictionary<long, PivotColumn>();
                    foreach (CountSheet sheet in sheets)
                    {
                        PivotColumn column = new PivotColumn
                        {
                            Id = "S|" + sheet.Id.ToString(CultureInfo.InvariantCulture),
                            Title = sheet.Number,
                            SheetNumber = sheet.Number,
                            SheetName = sheet.Name
                        };
                        columns.Add(column);
                        byId[sheet.Id] = column;
                        Cell(cells, column);
                    }
                    foreach (Sighting s in input.Sightings)
                    {
                        CountView view;
                        if (!viewById.TryGetValue(s.ViewId, out view) || !devices.ContainsKey(s.ElementKey))
                        {
                            continue;
                        }
                        // A device seen in several views of one sheet is a single key in that
                        // sheet's bucket, so it counts once per sheet; the byId lookup succeeds
                        // because views were narrowed to in-scope sheets.
                        AddSighting(Cell(cells, byId[view.SheetId]), s.ElementKey, view.Name);
                    }
                    break;
                }
            }

            // Rows: by category, then by group name with blank and untagged groups last; within
            // a cell, the keys are ordered by element id.
            List<PivotRow> rows = new List<PivotRow>();
            List<DetailRow> detail = new List<DetailRow>();
            // Groups are keyed by (category, group) with tuple equality; the middle ThenBy gives 0
            // to named groups and 1 to Blank and Untagged, so those two sort after the named
            // groups of the same category.
            var pickedGroups = devices.Values
                .GroupBy(d => Tuple.Create(d.CategoryName, GroupOf(d, options)))
                .OrderBy(g => g.Key.Item1, NaturalComparer.Instance)
                .ThenBy(g => g.Key.Item2 == Blank || g.Key.Item2 == Untagged ? 1 : 0)
                .ThenBy(g => g.Key.Item2, NaturalComparer.Instance)
                .ToList();
            foreach (var group in pickedGroups)
            {
                // pool limits each cell to this row's devices, because a cell bucket holds devices
                // of every group.
                HashSet<string> pool = new HashSet<string>(group.Select(d => d.Key), StringComparer.Ordinal);
                PivotRow row = new PivotRow
                {
                    Category = group.Key.Item1,
                    Group = group.Key.Item2,
                    Counts = new int[columns.Count],
                    CellKeys = new List<string>[columns.Count]
                };
                HashSet<string> appeared = new HashSet<string>(StringComparer.Ordinal);

                for (int c = 0; c < columns.Count; c++)
                {
                    // Every column got a bucket from Cell when it was built, so this indexer does
                    // not miss.
                    Dictionary<string, List<string>> map = cells[columns[c].Id];
                    // Keys are ordered by element id, and by key when two share an id.
                    List<string> here = map.Keys.Where(pool.Contains)
                        .OrderBy(k => devices[k].Id)
                        .ThenBy(k => k, StringComparer.Ordinal).ToList();
                    row.Counts[c] = here.Count;
                    row.CellKeys[c] = here;
                    foreach (string key in here)
                    {
                        appeared.Add(key);
                        DeviceInfo d = devices[key];
                        // One detail line per device per cell, so a device counted in three
                        // columns yields three detail lines.
                        detail.Add(new DetailRow
                        {
                            Category = d.CategoryName,
                            Group = row.Group,
                            ElementId = d.Id,
                            ElementKey = d.Key,
                            FamilyType = d.FamilyType,
                            TypeMark = d.TypeMark,
                            Mark = d.Mark,
                            Level = LevelOf(d),
                            SheetNumber = columns[c].SheetNumber,
                            SheetName = columns[c].SheetName,
                            Views = string.Join("; ", map[key]),
                            Link = d.LinkName ?? string.Empty,
                            Column = columns[c].Title,
                            Note = d.GroupName == null ? string.Empty : "In group " + d.GroupName
                        });
                    }
                }
                // Example: a device sighted on sheets 2.01 and 2.02 adds 2 to Total but 1 to
                // Unique; a group whose devices were never sighted still gets a row, with zeros.
                row.Total = row.Counts.Sum();
                row.Unique = appeared.Count;
                row.UniqueKeys = appeared.OrderBy(k => devices[k].Id).ToList();
                rows.Add(row);
            }

            List<string> notes = new List<string>();
            if (phase.Length > 0)
            {
                // leftOutByPhase counts only devices that reached the phase check, not those
                // dropped earlier.
                notes.Add("Phase filter: only elements created in " + phase + " are counted ("
                    + leftOutByPhase.ToString(CultureInfo.InvariantCulture)
                    + " of other phases left out).");
            }
            if (nestedCount > 0)
            {
                // Singular or plural wording is picked from nestedCount, for both the counted and
                // the left-out message.
                notes.Add(options.CountNested
                    ? "Includes " + nestedCount.ToString(CultureInfo.InvariantCulture)
                        + (nestedCount == 1
                            ? " shared family nested in another family, counted as its own device."
                            : " shared families nested in other families, each counted as its own device.")
                    : nestedCount.ToString(CultureInfo.InvariantCulture)
                        + (nestedCount == 1 ? " nested shared family was left out."
                            : " nested shared families were left out."));
            }

            // The last argument is the number of distinct kept devices, including ones sighted in
            // no column.
            return new DeviceCountResult(options.Basis, columns, rows, detail, devices.Count)
            {
                TemporaryHideIsolateViews =
                    input.TemporaryHideIsolateViews.Distinct(StringComparer.Ordinal).ToList(),
                LeftOutByPhase = leftOutByPhase,
                NestedCount = nestedCount,
                NestedCounted = options.CountNested,
                ScopeNote = string.Join(" ", notes)
            };
        }

        /// <summary>The totals line, named for what the basis counts.</summary>
        public static string TotalTitle(CountBasis basis)
        {
            // PerLevel columns split the devices without overlap, so its total is a true count;
            // the other bases sum columns that can share devices, which the title states.
            switch (basis)
            {
                case CountBasis.PerLevel: return "Total";
                case CountBasis.PerView: return "Total (sum of views)";
                default: return "Total (sum of sheets)";
            }
        }

        /// <summary>The notice printed after a run.</summary>
        public static string Summary(DeviceCountResult result)
        {
            if (result == null) { throw new ArgumentNullException("result"); }
            // A null return means there is nothing to warn about, and the warning is then left
            // off.
            string hiding = ReportWarnings.TemporaryHideIsolate(result.TemporaryHideIsolateViews,
                "The counts");
            // The scope note is appended, after a space, only when it is not empty.
            string counts = result.ScopeNote.Length == 0 ? CountSummary(result)
                : CountSummary(result) + " " + result.ScopeNote;
            return hiding == null ? counts : counts + " " + hiding;
        }

        private static string CountSummary(DeviceCountResult result)
        {
            if (result == null) { throw new ArgumentNullException("result"); }
            // With no device in scope, the message is the same for every basis.
            if (result.DeviceCount == 0)
            {
                return "Nothing found: no elements of the picked categories in scope.";
            }
            string placed = result.Columns.Count.ToString(CultureInfo.InvariantCulture);
            switch (result.Basis)
            {
                case CountBasis.PerLevel:
                    return result.GrandTotal.ToString(CultureInfo.InvariantCulture) + " elements on "
                        + placed + (result.Columns.Count == 1 ? " level" : " levels")
                        + ", in " + result.Rows.Count.ToString(CultureInfo.InvariantCulture) + " groups.";
                case CountBasis.PerView:
                {
                    return result.GrandTotal.ToString(CultureInfo.InvariantCulture) + " counted in "
                        + placed + " placed views (sum of views); "
                        + result.UniqueElements.ToString(CultureInfo.InvariantCulture) + " unique elements of "
                        + result.DeviceCount.ToString(CultureInfo.InvariantCulture) + " in scope.";
                }
                default:
                {
                    // This branch serves both PerSheet and PerSheetAndLevel, so it counts distinct
                    // sheet numbers rather than columns; the bracketed last figure is DeviceCount
                    // minus UniqueElements.
                    int sheets = result.Columns.Select(c => c.SheetNumber).Distinct(StringComparer.Ordinal).Count();
                    return result.GrandTotal.ToString(CultureInfo.InvariantCulture) + " counted on "
                        + sheets.ToString(CultureInfo.InvariantCulture)
                        + (sheets == 1 ? " sheet" : " sheets") + " (sum of sheets); "
                        + result.UniqueElements.ToString(CultureInfo.InvariantCulture) + " unique elements of "
                        + result.DeviceCount.ToString(CultureInfo.InvariantCulture) + " in scope ("
                        + (result.DeviceCount - result.UniqueElements).ToString(CultureInfo.InvariantCulture)
                        + " on no sheet in scope).";
                }
            }
        }

        /// <summary>
        /// Returns the bucket for a column, creating it on first use; the same instance comes back
        /// on every later call for that column Id, so sightings added through it persist in cells.
        /// </summary>
        private static Dictionary<string, List<string>> Cell(
            Dictionary<string, Dictionary<string, List<string>>> cells, PivotColumn column)
        {
            Dictionary<string, List<string>> bucket;
            if (!cells.TryGetValue(column.Id, out bucket))
            {
                cells[column.Id] = bucket = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            }
            return bucket;
        }

        /// <summary>
        /// Registers the key in the cell even when no view is given, and adds a view name only if
        /// it is non-empty and not yet listed, so repeated sightings leave one key with distinct
        /// view names in first-seen order.
        /// </summary>
        private static void AddSighting(Dictionary<string, List<string>> bucket, string key, string view)
        {
            List<string> views;
            if (!bucket.TryGetValue(key, out views))
            {
                bucket[key] = views = new List<string>();
            }
            if (!string.IsNullOrEmpty(view) && !views.Contains(view))
            {
                views.Add(view);
            }
        }

        // Admits every offered level, or only the chosen ones when the user narrowed them.
        private static bool LevelAdmitted(HashSet<string> filter, string level)
        {
            // In PerLevel this narrows the offered level columns to the chosen levels when the
            // user picked any.
            return filter.Count == 0 || filter.Contains(level);
        }
    }
}
