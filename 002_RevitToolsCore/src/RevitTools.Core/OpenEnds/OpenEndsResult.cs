/*
 * Holds the rows and counters from one run and the filtered views over them. OpenEnd rows are
 * created and then changed in place: MarkNearMisses may turn an Open row into a near miss, and
 * ApplyAccepted sets the accepted fields. The views and counts on OpenEndsResult therefore read
 * the rows' current state.
 */
namespace RevitTools.Core.OpenEnds;

/// <summary>One row: an open connector, a spur, or a near miss.</summary>
public sealed class OpenEnd
{
    /// <summary>The row's identity, unique even when an element has several open connectors.</summary>
    public string Key { get; set; } = string.Empty;
    /// <summary>
    /// Starts as Open or NoSystem; MarkNearMisses may change Open to NearMiss.
    /// </summary>
    public EndReason Reason { get; set; }
    public EndDomain Domain { get; set; }
    public long ElementId { get; set; }
    public string Category { get; set; } = string.Empty;
    public EndElementKind Kind { get; set; }
    public string FamilyType { get; set; } = string.Empty;

    /// <summary>The connector's system, or the element's when the connector carries none.</summary>
    public string System { get; set; } = string.Empty;
    public string Classification { get; set; } = string.Empty;
    public string Level { get; set; } = string.Empty;
    public string Workset { get; set; } = string.Empty;
    /// <summary>
    /// Null only on a NoSystem row whose element has no open connector.
    /// </summary>
    public int? ConnectorId { get; set; }
    public string Shape { get; set; } = string.Empty;
    public string Size { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Flow { get; set; } = string.Empty;
    public double? X { get; set; }
    public double? Y { get; set; }
    public double? Z { get; set; }
    /// <summary>The connector's position, pre-formatted for display.</summary>
    public string XText { get; set; } = string.Empty;
    public string YText { get; set; } = string.Empty;
    public string ZText { get; set; } = string.Empty;
    /// <summary>
    /// Gap, GapText and NearElementId are set only on near-miss rows; the tolerance lets Gap range
    /// up to its value.
    /// </summary>
    public double? Gap { get; set; }
    public string GapText { get; set; } = string.Empty;
    public long? NearElementId { get; set; }
    public string Note { get; set; } = string.Empty;
    /// <summary>
    /// ApplyAccepted sets all three accepted fields on every row, so a rerun also clears entries
    /// that are no longer in the store.
    /// </summary>
    public bool Accepted { get; set; }
    public string AcceptedNote { get; set; } = string.Empty;
    public string AcceptedBy { get; set; } = string.Empty;
}

/// <summary>The rows and counters one run produced.</summary>
public sealed class OpenEndsResult
{
    internal OpenEndsResult(List<OpenEnd> rows, int elements, int connectors)
    {
        // The list is stored as given, not copied, so ApplyAccepted can change the rows it holds.
        Rows = rows;
        ElementCount = elements;
        ConnectorCount = connectors;
    }

    public IReadOnlyList<OpenEnd> Rows { get; }
    public int ElementCount { get; }
    public int ConnectorCount { get; }
    public IReadOnlyList<string> TemporaryHideIsolateViews { get; internal set; } = new List<string>();

    /// <summary>
    /// Re-evaluated on every enumeration, so they reflect Accepted flags set after construction.
    /// </summary>
    public IEnumerable<OpenEnd> Open { get { foreach (var r in Rows) if (!r.Accepted) yield return r; } }
    public IEnumerable<OpenEnd> AcceptedRows { get { foreach (var r in Rows) if (r.Accepted) yield return r; } }
    /// <summary>
    /// Both counts skip accepted rows, matching Open.
    /// </summary>
    public int Count(EndReason reason) { var n = 0; foreach (var r in Rows) if (!r.Accepted && r.Reason == reason) n++; return n; }
    public int Count(EndElementKind kind) { var n = 0; foreach (var r in Rows) if (!r.Accepted && r.Kind == kind) n++; return n; }
}
