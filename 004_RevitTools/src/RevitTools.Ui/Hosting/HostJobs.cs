using System;
using System.Collections.Generic;
using RevitTools.Core.DuctCheck;
using RevitTools.Core.Layout;
using RevitTools.Core.OpenEnds;
using RevitTools.Core.Reports;
using RevitTools.Core.Sheets;
using RevitTools.Core.Styles;
using RevitTools.Core.Takeoff;

namespace RevitTools.Ui.Hosting;

/// <summary>A category offered for choice: its key and its display name.</summary>
public sealed class CategoryChoice
{
    public CategoryChoice(string key, string name)
    {
        Key = key;
        Name = name;
    }
    public string Key { get; }
    public string Name { get; }
}

/// <summary>A finished report, or its error or cancellation, with how long it took.</summary>
public sealed class ReportOutcome<T> where T : class
{
    /// <summary>
    /// Set to a new context, so a failed or cancelled outcome still has one.
    /// </summary>
    public RunContext Context { get; set; } = new();
    /// <summary>
    /// DiffuserWindow treats a null Result as a failed run even when Error is null.
    /// </summary>
    public T? Result { get; set; }
    public string? Error { get; set; }
    public bool Cancelled { get; set; }
    public double Seconds { get; set; }
}

public sealed class OpenEndsSetup
{
    public string ModelName { get; set; } = string.Empty;
    public string ModelId { get; set; } = string.Empty;
    public string ModelIdNote { get; set; } = string.Empty;
    public bool Metric { get; set; }
    public List<string> Levels { get; } = new();
    public List<string> Worksets { get; } = new();
    /// <summary>
    /// By default lengths show in feet and inches, whatever Metric says.
    /// </summary>
    public Func<double, string> FormatLength { get; set; } = ReportContext.FeetInches;
}

public sealed class OpenEndsRequest
{
    public OpenEndsOptions Options { get; set; } = new();
    /// <summary>
    /// The default ignores every report and always returns true.
    /// </summary>
    public Func<string, int, int, bool> Progress { get; set; } = (_, _, _) => true;
}

// -- Diffuser ----------------------------------------------------------------------------

public sealed class DiffuserRequest
{
    /// <summary>
    /// Whole model by default, the same scope DiffuserWindow ticks at start.
    /// </summary>
    public DiffuserScope Scope { get; set; } = DiffuserScope.WholeModel;
    public Func<string, int, int, bool> Progress { get; set; } = (_, _, _) => true;
}

// -- Duct check --------------------------------------------------------------------------

public sealed class DuctCheckRequest
{
    public DuctScope Scope { get; set; } = DuctScope.WholeModel;
    /// <summary>
    /// Starts with a new DuctLimits, so Limits is never null unless set so.
    /// </summary>
    public DuctLimits Limits { get; set; } = new();
    public Func<string, int, int, bool> Progress { get; set; } = (_, _, _) => true;
}

// -- Room data ----------------------------------------------------------------------------

public sealed class RoomRequest
{
    public RoomScope Scope { get; set; } = RoomScope.WholeModel;
    public Func<string, int, int, bool> Progress { get; set; } = (_, _, _) => true;
}

// -- Fixtures ------------------------------------------------------------------------------

public sealed class FixtureRequest
{
    public FixtureScope Scope { get; set; } = FixtureScope.WholeModel;
    public Func<string, int, int, bool> Progress { get; set; } = (_, _, _) => true;
}

// -- Sheet layout ------------------------------------------------------------------------

/// <summary>What the add-in sees of the active sheet.</summary>
public sealed class ActiveSheetInfo
{
    public long SheetId { get; set; }

    public List<long> SelectedIds { get; } = new();
}

public sealed class StandardJob
{
    public StandardLayoutKind Kind { get; set; }
    /// <summary>
    /// PlanFor reads Layout with the null check switched off, so Layout must be set before it is
    /// called.
    /// </summary>
    public StandardLayout? Layout { get; set; }
    public List<long> SheetIds { get; } = new();
    public Func<string, int, int, bool> Progress { get; set; } = (_, _, _) => true;

    /// <summary>
    /// Plans only the sheets listed in SheetIds, with this job's Kind.
    /// </summary>
    public StandardPlan PlanFor(LayoutInventory inventory)
        => StandardPlanner.Plan(inventory, Layout!, Kind, SheetIds);
}

/// <summary>What a standard layout application did.</summary>
public sealed class StandardApplyResult
{
    public StandardPlan? Plan { get; set; }
    public bool Replanned { get; set; }

    public string ReplanReason { get; set; } = string.Empty;

    public bool Applied { get; set; }

    public List<string> Messages { get; } = new();

    public int Verified { get; set; }
}

// -- Sheets ----------------------------------------------------------------------------

/// <summary>What the dialog sees of the project.</summary>
public sealed class SheetsSetup
{
    public string ModelName { get; set; } = string.Empty;
    public string ModelId { get; set; } = string.Empty;
    public bool Workshared { get; set; }
}

public sealed class SheetsRequest
{
    public SheetPlanKind Kind { get; set; }
    public SheetIndexOptions IndexOptions { get; set; }
    /// <summary>
    /// The default ignores the model and gives a new Index plan, whatever Kind says.
    /// </summary>
    public Func<SheetModel, SheetPlan> Planner { get; set; } = m => new SheetPlan(SheetPlanKind.Index);
    public Func<string, int, int, bool> Progress { get; set; } = (_, _, _) => true;
}

/// <summary>A plan, whether it was made again, and what applying it did.</summary>
public sealed class ApplyResult<TPlan> where TPlan : class
{
    public TPlan? Plan { get; set; }
    public bool Replanned { get; set; }

    public string ReplanReason { get; set; } = string.Empty;
    public ApplyOutcome Outcome { get; set; } = new();
}

/// <summary>The state of a drawing index and what was done to it.</summary>
public sealed class DrawingIndexState
{
    public List<string> AvailableFields { get; } = new();

    public string ExistingName { get; set; } = string.Empty;
    public List<string> Preview { get; } = new();
    public string Problem { get; set; } = string.Empty;
    public string Fingerprint { get; set; } = string.Empty;
    public bool Replanned { get; set; }
    public bool Applied { get; set; }

    public List<string> Messages { get; } = new();
}

// -- Style Cleanup ------------------------------------------------------------------------

/// <summary>What the dialog sees of the project.</summary>
public sealed class StyleCleanupSetup
{
    public bool Workshared { get; set; }
    public bool Metric { get; set; }

    public string ModelName { get; set; } = string.Empty;
}

/// <summary>One openable document: the key is what the dialog hands back, the title what a
/// person reads it as.</summary>
public sealed class OpenDocumentChoice
{
    public string Key { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    /// <summary>
    /// ToString gives Title, so a WPF list with no template shows the title.
    /// </summary>
    public override string ToString() => Title;
}

public sealed class StyleRequest
{
    public StyleStandard Standard { get; set; } = new();
    public List<MappingChoice> Choices { get; set; } = new();
    public Func<string, int, int, bool> Progress { get; set; } = (_, _, _) => true;
}

/// <summary>A request to copy styles in from a source.</summary>
public sealed class CopyInRequest
{
    public string SourceKey { get; set; } = string.Empty;
    public StyleStandard Standard { get; set; } = new();

    public List<string>? Only { get; set; }
    public Func<string, int, int, bool> Progress { get; set; } = (_, _, _) => true;
}

/// <summary>What applying a style plan did.</summary>
public sealed class StyleApplyResult<TPlan> where TPlan : class
{
    public TPlan? Plan { get; set; }
    public bool Replanned { get; set; }

    public string ReplanReason { get; set; } = string.Empty;
    public StyleApplyOutcome Outcome { get; set; } = new();
}

/// <summary>
/// Sheet & Schedule Takeoff's request.
/// </summary>
public sealed class TakeoffRequest
{
    public TakeoffScopeChoice Scope { get; set; } = TakeoffScopeChoice.WholeModel;

    /// <summary>
    /// Off unless set.
    /// </summary>
    public bool ReadSheets { get; set; }
    public Func<string, int, int, bool> Progress { get; set; } = (_, _, _) => true;
}

// -- Automatic View Placer ----------------------------------------------------------------

/// <summary>What the dialog sees of the project.</summary>
public sealed class ViewPlacerSetup
{
    public string ModelName { get; set; } = string.Empty;
    public string ModelId { get; set; } = string.Empty;
    public bool Workshared { get; set; }
}
