/*
 * Sweeps a plain model of elements and connectors for connectors that touch nothing, then shapes
 * those rows for display. Run filters elements through InScope, builds rows with Row and AddNote,
 * optionally upgrades rows to near misses in MarkNearMisses, and returns them sorted.
 * ApplyAccepted runs afterwards on that result to flag rows whose Key the store holds. Summary,
 * ReasonText, ConnectorText and the Title overloads only read finished rows. Rows are mutable
 * objects that all these steps share.
 */
namespace RevitTools.Core.OpenEnds;

/// <summary>
/// The ducts, pipes and conduits left open: connectors with nothing at them,
/// and near misses.
/// </summary>
public static class OpenEndsEngine
{
    /// <summary>
    /// Placeholder labels for a blank level or system; Run's sort puts rows carrying them after all
    /// named levels and systems.
    /// </summary>
    public const string NoLevel = "No level";
    public const string NoSystem = "No system";

    /// <summary>Above this, the results view advises narrowing the scope.</summary>
    public const int LargeResult = 5000;

    /// <summary>The floor under the tolerance, in decimal feet.</summary>
    public const double MinimumTolerance = 1.0 / 256.0;

    /// <param name="formatLength">Turns decimal feet into the display unit; defaults to the shared feet-and-inches short form.</param>
    public static OpenEndsResult Run(OpenEndsInput input, OpenEndsOptions options, Func<double, string>? formatLength = null)
    {
        // Counters for the result: elements counts in-scope elements with at least one physical
        // connector in a checked domain, and connectors counts those connectors whether open or
        // not.
        if (input == null) throw new ArgumentNullException(nameof(input));
        if (options == null) throw new ArgumentNullException(nameof(options));
        var format = formatLength ?? (Func<double, string>)Reports.ReportContext.FeetInches;
        var rows = new List<OpenEnd>();
        var elements = 0;
        var connectors = 0;
        // Ordinal sets, so the level and workset filters in InScope are case-sensitive exact
        // matches.
        var levels = new HashSet<string>(options.Levels, StringComparer.Ordinal);
        var worksets = new HashSet<string>(options.Worksets, StringComparer.Ordinal);
        foreach (var e in input.Elements)
        {
            if (!InScope(e, options, input.ViewElementIds, levels, worksets)) continue;
            // Elements with no physical connector in a checked domain are dropped and add nothing
            // to either counter.
            var all = e.Connectors.Where(c => c.IsPhysical && options.Checks(c.Domain)).ToList();
            if (all.Count == 0) continue;
            elements++;
            connectors += all.Count;
            var open = all.Where(c => c.IsOpen).ToList();
            // A terminal or fixture whose element system and every connector system are blank
            // becomes a single NoSystem row in place of per-connector rows; any other element gets
            // one Open row per open connector.
            if ((e.Kind == EndElementKind.AirTerminal || e.Kind == EndElementKind.PlumbingFixture)
                && e.SystemName.Trim().Length == 0 && all.All(c => c.SystemName.Trim().Length == 0))
            {
                // One row for the element, against its first open connector when there is one.
                var connector = open.FirstOrDefault() ?? all[0];
                var spur = Row(e, connector, EndReason.NoSystem, format);
                // Replaces the connector key that Row built, so the spur's identity stays
                // "…#no-system" whichever connector it is shown against.
                spur.Key = KeyOf(e, null);
                // With no open connector the row keeps all[0]'s position but drops its connector
                // id, and ConnectorText then shows only shape and size. Example: a fixture with
                // two open connectors gets connector 1 and the note "Its 2 connectors are also
                // open".
                spur.ConnectorId = open.Count > 0 ? connector.Id : (int?)null;
                if (open.Count > 0) AddNote(spur, open.Count == 1 ? "Its connector is also open" : "Its " + open.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " connectors are also open");
                rows.Add(spur);
            }
            else foreach (var connector in open)
            {
                var row = Row(e, connector, EndReason.Open, format);
                // The equipment note is added only when every checked physical port is open, e.g.
                // 3 of 3; with 2 of 3 open the rows get no note.
                if (e.Kind == EndElementKind.Equipment && open.Count == all.Count)
                    AddNote(row, "Nothing connected (" + open.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " of " + all.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " ports open)");
                rows.Add(row);
            }
        }
        // The tolerance is raised to at least MinimumTolerance, so a zero or negative setting
        // never reaches the division in Cell.
        if (options.NearMiss) MarkNearMisses(rows, input.LinkPoints, Math.Max(MinimumTolerance, options.ToleranceFeet), format);
        // Order: named levels before NoLevel, then system with NoSystem last, then element id,
        // then connector id. A null connector id sorts as -1, ahead of every real connector of the
        // same element.
        return new OpenEndsResult(rows.OrderBy(r => r.Level == NoLevel ? 1 : 0).ThenBy(r => r.Level, Marks.NaturalComparer.Instance)
            .ThenBy(r => r.System == NoSystem ? 1 : 0).ThenBy(r => r.System, Marks.NaturalComparer.Instance)
            .ThenBy(r => r.ElementId).ThenBy(r => r.ConnectorId ?? -1).ToList(), elements, connectors)
            // The view note appears only where the results follow the active view.
            { TemporaryHideIsolateViews = options.Scope == EndScope.ActiveView ? input.TemporaryHideIsolateViews.Distinct(StringComparer.Ordinal).ToList() : new List<string>() };
    }

    /// <summary>The row's key: the element's unique id (or its id when it has none) and the connector's id, or "no-system" for a row without a connector.</summary>
    public static string KeyOf(EndElement e, EndConnector? connector)
        => (e.UniqueId.Length > 0 ? e.UniqueId : "id:" + e.Id.ToString(System.Globalization.CultureInfo.InvariantCulture))
            + "#" + (connector == null ? "no-system" : connector.Id.ToString(System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>Sets the Accepted flag, note and provenance on each row from the store.</summary>
    public static void ApplyAccepted(OpenEndsResult result, AcceptedEnds store)
    {
        if (result == null) throw new ArgumentNullException(nameof(result));
        if (store == null) throw new ArgumentNullException(nameof(store));
        foreach (var row in result.Rows)
        {
            var entry = store.Find(row.Key);
            row.Accepted = entry != null;
            row.AcceptedNote = entry?.Note ?? string.Empty;
            row.AcceptedBy = entry == null
                ? string.Empty
                : (entry.By + (entry.At.Length > 0 ? ", " + entry.At : string.Empty)).Trim(' ', ',');
        }
    }

    /// <summary>
    /// Option flags are checked before scope. Under ActiveView a missing ViewElementIds set rejects
    /// every element. Any scope other than ActiveView or LevelsAndWorksets keeps all elements that
    /// pass the flags.
    /// </summary>
    private static bool InScope(EndElement e, OpenEndsOptions options, HashSet<long>? viewIds, HashSet<string> levels, HashSet<string> worksets)
    {
        if (!options.Kinds.Contains(e.Kind)) return false;
        if (e.IsFabrication && !options.Fabrication) return false;
        if (e.Demolished && !options.IncludeDemolished) return false;
        if (e.SecondaryDesignOption && !options.IncludeSecondaryDesignOptions) return false;
        switch (options.Scope)
        {
            case EndScope.ActiveView: return viewIds != null && viewIds.Contains(e.Id);
            case EndScope.LevelsAndWorksets:
                // A blank level is matched as NoLevel, the same label Row gives it, so that label
                // can be picked in the level filter. An empty level or workset set means that
                // filter is off.
                var level = e.Level.Length == 0 ? NoLevel : e.Level;
                if (levels.Count > 0 && !levels.Contains(level)) return false;
                if (worksets.Count > 0 && !worksets.Contains(e.Workset)) return false;
                return true;
            default: return true;
        }
    }

    /// <summary>The port row's Shape + Size, with the connector's number, description and flow when known.</summary>
    public static string ConnectorText(OpenEnd row)
    {
        if (row == null) throw new ArgumentNullException(nameof(row));
        // Trim covers a missing Shape or Size. Example: connector 2 with Shape "Round", Size "8"
        // and a blank description and flow gives "Connector 2: Round 8".
        var dimension = (row.Shape + " " + row.Size).Trim();
        if (!row.ConnectorId.HasValue) return dimension;
        var text = "Connector " + row.ConnectorId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (row.Description.Trim().Length > 0) text += ", " + row.Description.Trim();
        if (row.Flow.Trim().Length > 0) text += ", flow " + row.Flow.Trim();
        return dimension.Length > 0 ? text + ": " + dimension : text;
    }

    private static OpenEnd Row(EndElement e, EndConnector c, EndReason reason, Func<double, string> format)
    {
        // The system falls back from the connector's trimmed name to the element's and then to
        // NoSystem. Level uses the same NoLevel placeholder as InScope.
        var system = c.SystemName.Trim().Length > 0 ? c.SystemName.Trim() : e.SystemName.Trim().Length > 0 ? e.SystemName.Trim() : NoSystem;
        var row = new OpenEnd
        {
            Reason = reason, Domain = c.Domain, ElementId = e.Id, Key = KeyOf(e, c), Category = e.CategoryName, Kind = e.Kind,
            FamilyType = e.FamilyType, System = system, Classification = c.SystemClassification,
            Level = e.Level.Length == 0 ? NoLevel : e.Level, Workset = e.Workset, ConnectorId = c.Id,
            Shape = c.Shape, Size = c.Size, Description = c.Description, Flow = c.Flow,
            X = c.X, Y = c.Y, Z = c.Z,
            XText = format(c.X), YText = format(c.Y), ZText = format(c.Z)
        };
        // Flag notes are appended in a fixed order, joined by AddNote with "; ".
        if (e.GroupName != null) AddNote(row, "In group " + e.GroupName);
        if (e.IsPlaceholder) AddNote(row, "Placeholder");
        if (e.IsFabrication) AddNote(row, "Fabrication part");
        if (e.Demolished) AddNote(row, "Demolished");
        if (e.SecondaryDesignOption) AddNote(row, "Secondary design option");
        return row;
    }

    private static void AddNote(OpenEnd row, string note) => row.Note = row.Note.Length == 0 ? note : row.Note + "; " + note;

    private static double Distance(double ax, double ay, double az, double bx, double by, double bz)
    {
        var dx = ax - bx; var dy = ay - by; var dz = az - bz;
        return Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    /// <summary>
    /// Every open end looks for the nearest open end of another element in its own domain within the tolerance and becomes a near miss;
    /// an end without one that lies near a link point of its domain gets a note naming the link.
    /// </summary>
    private static void MarkNearMisses(List<OpenEnd> rows, List<LinkPoint>? linkPoints, double tolerance, Func<double, string> format)
    {
        // Only Open rows take part, so NoSystem spur rows never become near misses and never serve
        // as partners.
        var open = rows.Where(r => r.Reason == EndReason.Open && r.X.HasValue).ToList();
        // Buckets the size of the tolerance: a partner within it lies in the same bucket or an adjacent one.
        (long Bx, long By, long Bz) Cell(double x, double y, double z) => ((long)Math.Floor(x / tolerance), (long)Math.Floor(y / tolerance), (long)Math.Floor(z / tolerance));
        var byCell = new Dictionary<(long, long, long, EndDomain), List<OpenEnd>>();
        foreach (var row in open)
        {
            // Keyed by domain too, so an end only meets ends and link points of its own domain.
            var key = (row.X ?? 0, row.Y ?? 0, row.Z ?? 0, row.Domain);
            var cell = Cell(key.Item1, key.Item2, key.Item3);
            var cellKey = (cell.Bx, cell.By, cell.Bz, row.Domain);
            if (!byCell.TryGetValue(cellKey, out var list)) byCell[cellKey] = list = new List<OpenEnd>();
            list.Add(row);
        }
        // Link points are bucketed the same way, keyed by domain, so a link point only matches
        // rows of its own domain.
        var linkByCell = new Dictionary<(long, long, long, EndDomain), List<LinkPoint>>();
        foreach (var point in linkPoints ?? new List<LinkPoint>())
        {
            var cell = Cell(point.X, point.Y, point.Z);
            var key = (cell.Bx, cell.By, cell.Bz, point.Domain);
            if (!linkByCell.TryGetValue(key, out var list)) linkByCell[key] = list = new List<LinkPoint>();
            list.Add(point);
        }
        var rowPairs = new List<(OpenEnd A, OpenEnd B, double Gap)>();
        var linkPairs = new List<(OpenEnd, string)>();
        foreach (var row in open)
        {
            var cell = Cell(row.X ?? 0, row.Y ?? 0, row.Z ?? 0);
            // Each row keeps its own nearest partner. Distance is symmetric, so if A finds B, B's
            // scan finds A or something closer, and both rows end up as near misses.
            OpenEnd? bestRow = null; var bestGap = double.MaxValue;
            LinkPoint? bestLink = null; var bestLinkGap = double.MaxValue;
            for (var dx = -1; dx <= 1; dx++)
            for (var dy = -1; dy <= 1; dy++)
            for (var dz = -1; dz <= 1; dz++)
            {
                var key = (cell.Bx + dx, cell.By + dy, cell.Bz + dz, row.Domain);
                if (byCell.TryGetValue(key, out var list))
                    foreach (var other in list)
                    {
                        // Other connectors of the same element are skipped, so an element never
                        // counts as a near miss with itself.
                        if (other.ElementId == row.ElementId) continue;
                        var gap = Distance(row.X ?? 0, row.Y ?? 0, row.Z ?? 0, other.X ?? 0, other.Y ?? 0, other.Z ?? 0);
                        if (gap > tolerance) continue;
                        // Ties on the gap go to the element that sorts first, so a tie does not flip between runs.
                        if (gap < bestGap || (gap == bestGap && bestRow != null && other.ElementId < bestRow.ElementId)) { bestRow = other; bestGap = gap; }
                    }
                // The nearest link point is tracked in the same scan, but it is used only when no
                // open end of another element is in range.
                if (linkByCell.TryGetValue(key, out var linkList))
                    foreach (var point in linkList)
                    {
                        var gap = Distance(row.X ?? 0, row.Y ?? 0, row.Z ?? 0, point.X, point.Y, point.Z);
                        if (gap <= tolerance && gap < bestLinkGap) { bestLink = point; bestLinkGap = gap; }
                    }
            }
            if (bestRow != null) rowPairs.Add((row, bestRow, bestGap));
            else if (bestLink != null) linkPairs.Add((row, bestLink.LinkName));
        }
        // Rows are rewritten only after every search has finished. Each row records its gap, the
        // gap as display text and the partner's element id.
        foreach (var (a, b, gap) in rowPairs)
        {
            a.Reason = EndReason.NearMiss;
            a.Gap = gap;
            a.GapText = format(gap);
            a.NearElementId = b.ElementId;
        }
        // A link note does not change the Reason, so the row stays Open.
        foreach (var (row, name) in linkPairs)
            AddNote(row, "Near link boundary (" + name + "): Revit does not see connections to a linked model");
    }

    /// <summary>The summary line.</summary>
    public static string Summary(OpenEndsResult result)
    {
        if (result == null) throw new ArgumentNullException(nameof(result));
        // Everything counted here excludes accepted rows, because Open yields only rows whose
        // Accepted is false.
        var open = result.Open.ToList();
        var accepted = result.AcceptedRows.Count();
        string summary;
        if (result.ElementCount == 0)
            summary = "Nothing found: no elements with connectors of the picked domains and kinds in the scope.";
        else if (open.Count == 0)
            summary = "Nothing found: no open ends in " + result.ElementCount.ToString(System.Globalization.CultureInfo.InvariantCulture) + " elements (" + result.ConnectorCount.ToString(System.Globalization.CultureInfo.InvariantCulture) + " connectors).";
        else
        {
            var parts = new List<string>();
            void Part(int n, string one, string many) { if (n > 0) parts.Add(n.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + (n == 1 ? one : many)); }
            // Kind counts cover Open and NearMiss rows, so near misses also appear in their kind.
            // Example: two curve rows, one of them a near miss, plus one NoSystem row gives "3
            // items: 2 open duct or pipe ends, 1 "no system" terminal or fixture (1 of them near
            // misses)".
            var spurs = open.Where(r => r.Reason != EndReason.NoSystem).ToList();
            Part(spurs.Count(r => r.Kind == EndElementKind.Curve), "open duct or pipe end", "open duct or pipe ends");
            Part(spurs.Count(r => r.Kind == EndElementKind.Fitting), "open fitting port", "open fitting ports");
            Part(spurs.Count(r => r.Kind == EndElementKind.Accessory), "open accessory port", "open accessory ports");
            Part(spurs.Count(r => r.Kind == EndElementKind.AirTerminal || r.Kind == EndElementKind.PlumbingFixture), "open terminal or fixture connector", "open terminal or fixture connectors");
            Part(spurs.Count(r => r.Kind == EndElementKind.Equipment), "open equipment port", "open equipment ports");
            Part(open.Count(r => r.Reason == EndReason.NoSystem), "\"no system\" terminal or fixture", "\"no system\" terminals or fixtures");
            summary = open.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + (open.Count == 1 ? " item: " : " items: ") + string.Join(", ", parts);
            var near = open.Count(r => r.Reason == EndReason.NearMiss);
            if (near > 0) summary += " (" + near.ToString(System.Globalization.CultureInfo.InvariantCulture) + " of them near misses)";
        }
        // The accepted suffix is added in the "Nothing found" cases too.
        if (accepted > 0) summary += "; " + accepted.ToString(System.Globalization.CultureInfo.InvariantCulture) + " accepted listed separately";
        if (open.Count > LargeResult) summary += ". Over " + LargeResult.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " open ends: narrow the scope (levels, worksets or the active view) to work through them.";
        var warning = Reports.ReportWarnings.TemporaryHideIsolate(result.TemporaryHideIsolateViews, "The active-view results");
        if (warning != null) summary += " " + warning;
        return summary;
    }

    /// <summary>Short reason for the filter tag and the hover; the detail lives in the row's Note and System.</summary>
    public static string ReasonText(OpenEnd row)
    {
        if (row == null) throw new ArgumentNullException(nameof(row));
        if (row.Reason == EndReason.NearMiss) return "Near miss: another open end is close";
        if (row.Reason == EndReason.NoSystem) return "On no system";
        switch (row.Kind)
        {
            // A curve in a domain other than duct, pipe or cable tray is described as "Run"; the
            // default case covers Equipment and any other kind.
            case EndElementKind.Curve: return (row.Domain == EndDomain.Duct ? "Duct" : row.Domain == EndDomain.Pipe ? "Pipe" : row.Domain == EndDomain.CableTrayConduit ? "Cable tray or conduit" : "Run") + " end connects to nothing";
            case EndElementKind.Fitting: return "Fitting port connects to nothing";
            case EndElementKind.Accessory: return "Accessory port connects to nothing";
            case EndElementKind.AirTerminal: return "Air terminal connects to nothing";
            case EndElementKind.PlumbingFixture: return "Fixture connector connects to nothing";
            default: return "Equipment port connects to nothing";
        }
    }

    /// <summary>The Reason grouping title.</summary>
    public static string Title(EndReason reason) => reason == EndReason.NearMiss ? "Near miss" : reason == EndReason.NoSystem ? NoSystem : "Open";

    /// <summary>The Domain grouping title.</summary>
    public static string Title(EndDomain domain)
        => domain == EndDomain.Duct ? "Duct" : domain == EndDomain.Pipe ? "Pipe" : domain == EndDomain.CableTrayConduit ? "Cable tray and conduit" : domain == EndDomain.Electrical ? "Electrical" : "Other";

    /// <summary>The Element group title.</summary>
    public static string Title(EndElementKind kind)
        => kind == EndElementKind.Curve ? "Curve" : kind == EndElementKind.Fitting ? "Fitting" : kind == EndElementKind.Accessory ? "Accessory" : kind == EndElementKind.AirTerminal ? "Air terminal" : kind == EndElementKind.PlumbingFixture ? "Plumbing fixture" : "Equipment";
}
