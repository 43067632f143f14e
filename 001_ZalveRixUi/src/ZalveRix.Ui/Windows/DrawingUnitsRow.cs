/*
 * Builds a labelled combo box of every drawing unit plus a hint line, and keeps Code, the units
 * code to store, in step with the pick. The constructor sets _insunits and Code first because
 * Units, which picks the initial item and drives the hint, is computed from both. Each later pick
 * recomputes Code, refreshes the hint and raises Changed.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using ZalveRix.Core.RoomExposure;

namespace ZalveRix.Ui.Windows;

/// <summary>
/// The drawing-units row that the Setup tools share.
/// </summary>
internal sealed class DrawingUnitsRow : DockPanel
{
    private readonly int _insunits;
    private readonly ComboBox _box;
    private readonly TextBlock _hint;

    public DrawingUnitsRow(int insunits, string code)
    {
        _insunits = insunits;
        Code = DrawingUnits.ByCode(code)?.Code;
        LastChildFill = true;
        Margin = new Thickness(0, 4, 0, 0);

        var label = new TextBlock
        {
            Text = "Drawing units",
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0),
        };
        SetDock(label, Dock.Left);
        Children.Add(label);

        _box = new ComboBox { MinWidth = 150, MinHeight = 28, VerticalAlignment = VerticalAlignment.Center };
        foreach (var unit in DrawingUnits.All)
        {
            _box.Items.Add(unit);
        }
        // Set before the SelectionChanged handler is attached, so the initial selection neither
        // recomputes Code nor raises Changed.
        _box.SelectedItem = Units.Unit;
        AutomationProperties.SetName(_box, "Drawing units");
        SetDock(_box, Dock.Left);
        Children.Add(_box);

        _hint = Theme.Hint(string.Empty);
        _hint.Margin = new Thickness(12, 0, 0, 0);
        _hint.VerticalAlignment = VerticalAlignment.Center;
        _hint.TextWrapping = TextWrapping.Wrap;
        Children.Add(_hint);
        ShowHint();

        _box.SelectionChanged += (_, __) =>
        {
            // If the selected item is not a DrawingUnit, Code keeps its previous value, yet the
            // hint refresh and Changed still run.
            if (_box.SelectedItem is DrawingUnit unit)
            {
                Code = DrawingUnits.CodeToKeep(_insunits, unit);
            }
            ShowHint();
            Changed?.Invoke();
        };
    }

    /// <summary>The units code to keep in the drawing, or null.</summary>
    public string? Code { get; private set; }

    /// <summary>The units this change makes the drawing use: the picked unit, or the current one.</summary>
    public UnitsInUse Units => DrawingUnits.Resolve(_insunits, Code);

    public event Action? Changed;

    private void ShowHint()
    {
        var using_ = Units;
        _hint.Text = DrawingUnits.SetupHint(using_);
        // The hint turns to the warning colour only when the resolved units have no source set.
        _hint.Foreground = using_.Source == UnitSource.NotSet ? Theme.Warning : Theme.Muted;
    }
}
