/*
 * Turns one SystemRow into the display strings for a table row, formatting counts and airflow, and
 * keeps the original row in Source.
 */
using System.Globalization;
using RevitTools.Core.Diffusers;

namespace RevitTools.Ui.Windows;

/// <summary>One system, shaped for the table.</summary>
public sealed class DiffuserRowView
{
    internal DiffuserRowView(SystemRow row)
    {
        Source = row;
        System = row.System;
        Air = DiffuserEngine.Code(row.Kind);
        // Grouped with the current culture; for example, 1234 shows as "1,234" under en-US.
        Terminals = row.Terminals.ToString("#,0", CultureInfo.CurrentCulture);
        // Zero or negative airflow shows "-" instead of a number.
        Cfm = row.Cfm > 0 ? DiffuserEngine.CfmText(row.Cfm) : "-";
        // Picks the verb by count: 1 gives "1 has no airflow value", 3 gives "3 have no airflow
        // value", and 0 leaves the note empty.
        Note = row.WithoutFlow > 0
            ? row.WithoutFlow + (row.WithoutFlow == 1 ? " has no airflow value" : " have no airflow value")
            : string.Empty;
    }

    internal SystemRow Source
    {
        get;
    }

    public string System
    {
        get;
    }

    public string Air
    {
        get;
    }

    public string Terminals
    {
        get;
    }

    public string Cfm
    {
        get;
    }

    public string Note
    {
        get;
    }
}
