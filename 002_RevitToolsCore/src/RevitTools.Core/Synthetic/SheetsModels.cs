namespace RevitTools.Core.Synthetic;

using System;
using System.Collections.Generic;
using RevitTools.Core.Sheets;

/// <summary>One project parameter and where it is bound.</summary>
public sealed class PlannedParameter
{
    public ValueKind Kind { get; set; }
    public ParameterBinding Binding { get; set; }
    public string Name { get; set; } = string.Empty;
}

/// <summary>One sheet; a negative title block index makes it a placeholder sheet.</summary>
public sealed class PlannedSheet
{
    public int TitleBlock { get; set; }
    /// <summary>
    /// Any negative index is a placeholder; otherwise TitleBlock indexes TitleBlockTypes.
    /// </summary>
    public bool Placeholder => TitleBlock < 0;
    public string Number { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// On by default, so a sheet leaves the sheet list only when this is set false.
    /// </summary>
    public bool InSheetList { get; set; } = true;
    /// <summary>
    /// Keyed by parameter name, compared ordinally; the values are kept as text whatever the
    /// parameter's kind.
    /// </summary>
    public Dictionary<string, string> Values { get; } = new(StringComparer.Ordinal);
}

/// <summary>The sheet-set model: title blocks, parameters, sheets and their values.</summary>
public sealed class SheetsPlan
{
    public List<string> TitleBlockTypes { get; } = new();
    public List<PlannedParameter> Parameters { get; } = new();
    public List<PlannedSheet> Sheets { get; } = new();
    public Dictionary<string, string> TitleBlockInstanceValues { get; } = new(StringComparer.Ordinal);
    /// <summary>
    /// Sheets() adds one dictionary per title block type, in the same order as TitleBlockTypes.
    /// </summary>
    public List<Dictionary<string, string>> TitleBlockTypeValues { get; } = new();
    public Dictionary<string, string> ProjectValues { get; } = new(StringComparer.Ordinal);
    /// <summary>
    /// These three hold parameter names; Sheets() also adds each of them to Parameters.
    /// </summary>
    public string SequenceParameter { get; set; } = string.Empty;
    public string TotalParameter { get; set; } = string.Empty;
    public string XofYParameter { get; set; } = string.Empty;
}
