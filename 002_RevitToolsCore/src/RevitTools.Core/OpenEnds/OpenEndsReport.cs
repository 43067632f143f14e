/*
 * Turns an OpenEndsResult into a ReportDocument: a header from ReportContext, summary lines with
 * the totals and per-reason counts, then two tables that share one column layout. Columns and
 * Values must stay in step, because Values returns one cell per column in the same order. Adding a
 * column therefore means adding its value at the same position in Values. Build reads result.Open
 * for the first table and result.AcceptedRows for the second, and builds each row with Values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RevitTools.Core.Reports;

namespace RevitTools.Core.OpenEnds
{
    /// <summary>
    /// Builds the review report from the engine's result.
    /// </summary>
    /// <remarks>
    /// The summary gives the counts, including how many elements and connectors were
    /// checked, and two tables follow: the open ends, and the accepted ones with their notes.
    /// </remarks>
    public static class OpenEndsReport
    {
        public const string ToolName = "Open Ends";

        /// <summary>
        /// Twenty-two columns, each with a kind and a width. Element id, Connector and Near element
        /// id are the Integer columns. In Values, a missing connector id becomes a null cell, and a
        /// present one is widened to long.
        /// </summary>
        public static IReadOnlyList<ReportColumn> Columns { get; } = new[]
        {
            new ReportColumn("Reason", ColumnKind.Text, 12.0),
            new ReportColumn("Domain", ColumnKind.Text, 10.0),
            new ReportColumn("Element id", ColumnKind.Integer, 12.0),
            new ReportColumn("Category", ColumnKind.Text, 20.0),
            new ReportColumn("Kind", ColumnKind.Text, 14.0),
            new ReportColumn("Family and type", ColumnKind.Text, 32.0),
            new ReportColumn("System", ColumnKind.Text, 20.0),
            new ReportColumn("System classification", ColumnKind.Text, 18.0),
            new ReportColumn("Level", ColumnKind.Text, 14.0),
            new ReportColumn("Workset", ColumnKind.Text, 16.0),
            new ReportColumn("Connector", ColumnKind.Integer, 10.0),
            new ReportColumn("Shape", ColumnKind.Text, 12.0),
            new ReportColumn("Size", ColumnKind.Text, 14.0),
            new ReportColumn("X", ColumnKind.Text, 14.0),
            new ReportColumn("Y", ColumnKind.Text, 14.0),
            new ReportColumn("Z", ColumnKind.Text, 14.0),
            new ReportColumn("Gap", ColumnKind.Text, 12.0),
            new ReportColumn("Near element id", ColumnKind.Integer, 14.0),
            new ReportColumn("Accepted", ColumnKind.Text, 10.0),
            new ReportColumn("Accepted note", ColumnKind.Text, 30.0),
            new ReportColumn("Accepted by", ColumnKind.Text, 22.0),
            new ReportColumn("Note", ColumnKind.Text, 50.0)
        };

        /// <summary>
        /// One entry's cells, in column order.
        /// </summary>
        public static object[] Values(OpenEnd r) => new object[]
        {
            OpenEndsEngine.Title(r.Reason),
            OpenEndsEngine.Title(r.Domain),
            r.ElementId,
            r.Category,
            OpenEndsEngine.Title(r.Kind),
            r.FamilyType,
            r.System,
            r.Classification,
            r.Level,
            r.Workset,
            r.ConnectorId.HasValue ? (object)(long)r.ConnectorId.Value : null,
            r.Shape,
            r.Size,
            r.XText,
            r.YText,
            r.ZText,
            r.GapText,
            r.NearElementId,
            r.Accepted ? "Yes" : "No",
            r.AcceptedNote,
            r.AcceptedBy,
            r.Note
        };

        /// <summary>
        /// A null result throws before anything is built. Context and settings are passed to
        /// ReportContext.AddHeader as given.
        /// </summary>
        public static ReportDocument Build(OpenEndsResult result, RunContext context,
            IEnumerable<KeyValuePair<string, string>> settings)
        {
            if (result == null) { throw new ArgumentNullException(nameof(result)); }

            ReportDocument d = new ReportDocument(ToolName);
            ReportContext.AddHeader(d, context, settings);

            // Explains the X, Y and Z columns, whose text comes already formatted on each OpenEnd.
            d.AddSummary("Coordinates", "X, Y, Z of each connector from Revit's internal origin, in project units");
            d.AddSummary("Result", OpenEndsEngine.Summary(result));
            d.AddSummary("Elements checked", result.ElementCount.ToString(CultureInfo.InvariantCulture));
            d.AddSummary("Connectors checked", result.ConnectorCount.ToString(CultureInfo.InvariantCulture));
            // Writes one count line for every defined EndReason value, so a new reason gets its
            // own line here without any change to this loop.
            foreach (EndReason r in Enum.GetValues(typeof(EndReason)))
            {
                d.AddSummary("Count: " + OpenEndsEngine.Title(r),
                    result.Count(r).ToString(CultureInfo.InvariantCulture));
            }
            // AcceptedRows is enumerated here for the count and again at 593 for the rows.
            d.AddSummary("Count: Accepted", result.AcceptedRows.Count().ToString(CultureInfo.InvariantCulture));

            // Both tables are built from the same Columns list, so their sheets line up column for
            // column.
            ReportTable open = new ReportTable("Open ends", Columns);
            foreach (OpenEnd r in result.Open) { open.Add(Values(r)); }

            ReportTable accepted = new ReportTable("Accepted", Columns);
            foreach (OpenEnd r in result.AcceptedRows) { accepted.Add(Values(r)); }

            // The Open ends table is added before Accepted, so it comes first in d.Tables.
            d.Tables.Add(open);
            d.Tables.Add(accepted);
            return d;
        }
    }
}
