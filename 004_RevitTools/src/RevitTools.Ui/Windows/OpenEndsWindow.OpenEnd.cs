namespace RevitTools.Ui.Windows;

using RevitTools.Core.OpenEnds;

/// <summary>
/// Represents OpenEnd.
/// </summary>
public sealed class OpenEndRow
{
/// <summary>
/// Initializes a row for the given open end.
/// </summary>
    internal OpenEndRow( OpenEnd source )
    {
        // Source is the only state the row stores, and no null check is made here. Every column is
        // computed from it each time it is read, so a null source fails only when a column such as
        // Domain is first read. The Accepted column shows "Yes" or an empty string, never "No".
        Source = source;
    }

/// <summary>
/// Gets Source.
/// </summary>
    public OpenEnd Source { get; }
/// <summary>
/// Gets Reason.
/// </summary>
    public string Reason => OpenEndsEngine.ReasonText( Source );
/// <summary>
/// Gets Domain.
/// </summary>
    public string Domain => OpenEndsEngine.Title( Source.Domain );
/// <summary>
/// Gets ElementId.
/// </summary>
    public long ElementId => Source.ElementId;
/// <summary>
/// Gets Category.
/// </summary>
    public string Category => Source.Category;
/// <summary>
/// Gets Kind.
/// </summary>
    public string Kind => OpenEndsEngine.Title( Source.Kind );
/// <summary>
/// Gets FamilyType.
/// </summary>
    public string FamilyType => Source.FamilyType;
/// <summary>
/// Gets System.
/// </summary>
    public string System => Source.System;
/// <summary>
/// Gets Classification.
/// </summary>
    public string Classification => Source.Classification;
/// <summary>
/// Gets Level.
/// </summary>
    public string Level => Source.Level;
/// <summary>
/// Gets Workset.
/// </summary>
    public string Workset => Source.Workset;
/// <summary>
/// Gets ConnectorId.
/// </summary>
    public int? ConnectorId => Source.ConnectorId;
/// <summary>
/// Gets Connector.
/// </summary>
    public string Connector => OpenEndsEngine.ConnectorText( Source );
/// <summary>
/// Gets X.
/// </summary>
    public string X => Source.XText;
/// <summary>
/// Gets Y.
/// </summary>
    public string Y => Source.YText;
/// <summary>
/// Gets Z.
/// </summary>
    public string Z => Source.ZText;
/// <summary>
/// Gets Gap.
/// </summary>
    public string Gap => Source.GapText;
/// <summary>
/// Gets Accepted.
/// </summary>
    public string Accepted => Source.Accepted
        ? "Yes"
        : string.Empty;
/// <summary>
/// Gets AcceptedNote.
/// </summary>
    public string AcceptedNote => Source.AcceptedNote;
/// <summary>
/// Gets Note.
/// </summary>
    public string Note => Source.Note;
}
