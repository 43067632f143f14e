using System;
using System.ComponentModel;
using RevitTools.Core.OutsideAir;

namespace RevitTools.Ui.Windows;

/// <summary>
/// One row of the Outside Air Totals review, wrapped for the grid. Only the People cell
/// raises PropertyChanged, so nothing else in the grid is disturbed while it is typed.
/// </summary>
internal sealed class RoomRowView : INotifyPropertyChanged
{
    private readonly Action<RoomRowView, string> _typePicked;
    private readonly Func<RoomRowView, string, bool> _peopleTyped;
    private string _people;

    public RoomRowView(RoomRow row, Action<RoomRowView, string> typePicked, Func<RoomRowView, string, bool> peopleTyped)
    {
        Source = row;
        _typePicked = typePicked;
        _peopleTyped = peopleTyped;

        // A left-out row shows blank rates and People and "-" for outside air, so it cannot be
        // read as a counted room with zero air.
        bool out_ = row.LeftOut != LeftOutReason.None;
        Room = $"{row.Room.Number} {row.Room.Name}".Trim();
        Level = row.Room.Level;
        Area = OutsideAirEngine.Whole(row.Room.AreaSf);
        Rp = out_ ? string.Empty : RateTable.Format(row.Rp);
        Ra = out_ ? string.Empty : RateTable.Format(row.Ra);
        OaCfm = out_ ? "-" : OutsideAirEngine.Whole(row.OaCfm);
        _people = out_ ? string.Empty : OutsideAirEngine.PeopleText(row.People);
        Note =
            row.LeftOut == LeftOutReason.NoType ? "Left out: pick a space type" :
            row.LeftOut == LeftOutReason.Ambiguous ? $"Left out: matches {row.Candidates}. Pick one" :
            row.PeopleTyped ? "People typed" :
            row.TypePicked ? "Type picked" : string.Empty;
    }

    public RoomRow Source { get; }

    public string Room { get; }
    public string Level { get; }
    public string Area { get; }
    public string Rp { get; }
    public string Ra { get; }
    public string OaCfm { get; }
    public string Note { get; }

    public string? TypeName
    {
        // An empty type name reaches the grid as null, so the cell shows no pick instead of an
        // empty one.
        get => Source.TypeName.Length == 0 ? null : Source.TypeName;
        // Nothing is stored here. The getter reads Source.TypeName, so the shown type changes only
        // if the callback changes the row.
        set => _typePicked(this, value!);
    }

    // A garbled People entry is refused here and the cell falls back to the value from
    // before the edit, instead of clearing into a row nobody can tell from an unanswered one.
    public string People
    {
        get => _people;
        set
        {
            // The callback decides. On false, _people keeps the value from before the edit.
            if (_peopleTyped(this, value ?? string.Empty))
                _people = value ?? string.Empty;
            // Raised even when the entry is refused, so the grid reads _people again and the typed
            // text is replaced by the old value.
            PropertyChanged?.Invoke(this, new(nameof(People)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
