/*
 * Turns style analysis rows and per-view change rows into read-only objects that a grid can show,
 * flattening their fields into display strings. The type row chooses its Target, ChosenBy and Why
 * text from the row's status and its mapping choice, and it can add a note when the target is not
 * yet in the model. The change row's Status text depends on whether an apply outcome has been
 * supplied.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RevitTools.Core.Styles;

namespace RevitTools.Ui.Windows;

/// <summary>One style type row of a grid. Read-only.</summary>
public sealed class StyleTypeGridRow
{
    /// <summary>
    /// A null choice means no mapping exists, and metric is passed to StyleText.Describe so the
    /// properties are shown in matching units.
    /// </summary>
    internal StyleTypeGridRow(StyleAnalysisRow row, MappingChoice? choice, bool targetMissing, bool metric)
    {
        Row = row;
        Id = row.Type.Id;
        Status = row.StatusText;
        Kind = row.Type.KindText;
        Name = row.Type.Name;
        Properties = StyleText.Describe(row.Type.Kind, row.Type.Properties, metric);
        Instances = row.Instances;
        Views = row.Views;
        WhereUsed = row.WhereUsed;
        // Joined with "; ", so an empty difference list gives an empty string.
        Differs = string.Join("; ", row.DiffersFromStandard);

        // Standard rows return here, so ChosenBy and Why keep their empty defaults.
        if (row.Status == StyleStatus.Standard)
        {
            Target = "(standard)";
            return;
        }
        // A null choice gives empty ChosenBy and Why. Why shows the proposal's reason only when
        // the rule is NoCandidate.
        if (choice is null || choice.LeaveAsIs)
        {
            Target = "(leave as is)";
            ChosenBy = choice is null ? string.Empty : StyleReport.RuleTitle(choice.Rule);
            Why = choice?.Rule == ProposalRule.NoCandidate ? row.Proposal.Reason : string.Empty;
            return;
        }
        // choice cannot be null here, because the branch above returned for null.
        var c = choice!;
        Target = c.TargetName;
        ChosenBy = StyleReport.RuleTitle(c.Rule);
        Why = c.Rule == ProposalRule.UserChoice ? "Picked by you" : row.Proposal.Reason;
        // The reason is prefixed rather than replaced, for example giving "Not in this model yet:
        // copy it in first. Picked by you".
        if (targetMissing) Why = "Not in this model yet: copy it in first. " + Why;
    }

    /// <summary>
    /// Keeps the source analysis row for code in this assembly; it is not shown in the grid.
    /// </summary>
    internal StyleAnalysisRow Row { get; }
    public long Id { get; }
    public string Status { get; }
    public string Kind { get; }
    public string Name { get; }
    public string Properties { get; }
    public int Instances { get; }
    public int Views { get; }
    public string WhereUsed { get; }
    public string Differs { get; }
    public string Target { get; } = string.Empty;
    public string ChosenBy { get; } = string.Empty;
    public string Why { get; } = string.Empty;
    /// <summary>A readable summary of the row.</summary>
    public string Details => StyleText.TypeRowDetails(Kind, Instances, WhereUsed, ChosenBy, Differs, Views);
}

/// <summary>One per-view change row.</summary>
public sealed class StyleChangeGridRow
{
    internal StyleChangeGridRow(StyleChangeRow c, StyleApplyOutcome? outcome)
    {
        Id = c.InstanceId;
        // A Change row reads "Changed" or "Not applied" once an outcome exists and "Change" before
        // that, while any other status shows its enum name.
        Status = c.Status == StyleChangeStatus.Change
            ? outcome is not null ? (outcome.Applied ? "Changed" : "Not applied") : "Change"
            : c.Status.ToString();
        What = c.What;
        From = c.FromName;
        To = c.ToName;
        View = c.ViewName;
        ViewKind = c.ViewKind;
        Sheets = c.Sheets;
        Reason = c.Reason;
        Owner = c.Owner;
    }

    public long Id { get; }
    public string Status { get; }
    public string What { get; }
    public string From { get; }
    public string To { get; }
    public string View { get; }
    public string ViewKind { get; }
    public string Sheets { get; }
    public string Reason { get; }
    public string Owner { get; }
}
