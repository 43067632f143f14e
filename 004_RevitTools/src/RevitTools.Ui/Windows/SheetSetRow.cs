using System;
using RevitTools.Core.Sheets;

namespace RevitTools.Ui.Windows;

/// <summary>
/// One sheet in the set, as the grid shows it: what it will be numbered and
/// called, what the run changes about it, and whether it goes to the sheet
/// set. Ticks and typed X of Y texts are passed on through the callbacks.
/// </summary>
public sealed class SheetSetRow
{
    private bool _inSet;
    private readonly Action<string, bool> _ticked;
    private readonly Action<string, string> _typed;

    internal SheetSetRow(SheetPlanRow row, bool canTick, Action<string, bool> ticked, Action<string, string> typed)
    {
        Key = row.Key;
        SheetId = row.SheetId;
        IsNew = row.SheetId is null;
        _inSet = row.InSet;
        CanTick = canTick;
        Number = row.NewNumber;
        Name = row.NewName;
        _xOfY = row.XOfY;
        XOfYTip = row.OldXOfY.Length > 0 && row.OldXOfY != row.XOfY && row.XOfY.Length > 0
            ? "Now " + row.OldXOfY + " in the model" : string.Empty;
        Change = SheetSetText.Change(row);
        Status = SheetPlan.Title(row.Action);
        _ticked = ticked;
        _typed = typed;
    }

    /// <summary>The key of the plan row this row shows.</summary>
    public string Key { get; }

    /// <summary>The sheet this row is; null for a sheet still to be created.</summary>
    public long? SheetId { get; }

    /// <summary>True for a sheet that does not exist yet.</summary>
    public bool IsNew { get; }

    /// <summary>Whether the sheet goes to the sheet set; a change is reported through the tick callback.</summary>
    public bool InSet
    {
        get => _inSet;
        set
        {
            if (value == _inSet)
            {
                return;
            }
            _inSet = value;
            _ticked(Key, value);
        }
    }

    /// <summary>Whether the row's tick box can be changed.</summary>
    public bool CanTick { get; }

    /// <summary>The number the sheet will have.</summary>
    public string Number { get; }

    /// <summary>The name the sheet will have.</summary>
    public string Name { get; }

    /// <summary>
    /// The sheet's X of Y text. A change is reported through the typed
    /// callback; null is taken as blank.
    /// </summary>
    public string XOfY
    {
        get => _xOfY;
        set
        {
            if (string.Equals(value ?? string.Empty, _xOfY, StringComparison.Ordinal))
            {
                return;
            }
            _xOfY = value ?? string.Empty;
            _typed(Key, _xOfY);
        }
    }
    private string _xOfY;

    /// <summary>What the model says now where the X of Y text differs from it; blank otherwise.</summary>
    public string XOfYTip { get; }

    /// <summary>What the run changes about the sheet.</summary>
    public string Change { get; }

    /// <summary>The title of what the plan does with the sheet.</summary>
    public string Status { get; }
}
