/*
 * Builds a one-pane settings dialog that edits three sets of user choices: which ribbon tools are
 * hidden, how label text is styled, and the duct fitting standards. The constructor loads the
 * current values through UserSettings and builds every control. Each ribbon checkbox writes to the
 * shared _hidden key set and registers an action in _refresh, so Refresh can resync all boxes from
 * that set. Text inputs are read only in Save, which parses four numbers and stops at the first
 * invalid one. It then writes the label style, the duct fittings and the hidden tools in that
 * order, and sets Saved and DialogResult only when all three writes report success.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using ZalveRix.Core.DuctLines;
using ZalveRix.Core.PlumbingIso;
using RevitTools.Core.Ribbon;
using RibbonTexts = ZalveRix.Core.Ribbon.RibbonTexts;
using ZalveRix.Ui.Diagnostics;
using ZalveRix.Ui.Hosting;

namespace ZalveRix.Ui.Windows;

/// <summary>
/// Settings window: choose which ribbon buttons show, which are the Setwise tools, and how
/// the text the tools draw is made. Unticking a tool hides its button only, the command still runs.
/// The choice is saved for the user on this computer.
/// </summary>
public sealed class SettingsWindow : SetwiseWindow
{
    /// <summary>
    /// The tool list passed in; it drives the panel groups, the checkbox keys and the shown/total
    /// count.
    /// </summary>
    private readonly IReadOnlyList<RibbonToolEntry> _tools;
    /// <summary>
    /// Keys of unticked tools. Checkbox clicks and Show all change it, Count reads it, and Save
    /// writes it.
    /// </summary>
    private readonly HashSet<string> _hidden;
    /// <summary>
    /// One action per ribbon checkbox, each setting that box's tick from _hidden; Refresh runs them
    /// all.
    /// </summary>
    private readonly List<Action> _refresh = new();
    /// <summary>
    /// Shows the shown/total text built by Count.
    /// </summary>
    private readonly TextBlock _count = new() { Foreground = Theme.Muted, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
    /// <summary>
    /// Not editable, so the font can only come from the list built in LabelsGroup.
    /// </summary>
    private readonly ComboBox _font = new() { Width = 220, MinHeight = 28, VerticalContentAlignment = VerticalAlignment.Center, IsEditable = false };
    private readonly TextBox _height = new() { Width = 80, MinHeight = 28, VerticalContentAlignment = VerticalAlignment.Center };
    private readonly CheckBox _underline = new() { Content = "Underline fixture tags", Margin = new Thickness(0, 8, 0, 0) };
    /// <summary>
    /// Radio buttons with the same GroupName are mutually exclusive in WPF. Each pair below has its
    /// own group name, so choosing an elbow style never clears a branch or outlet choice.
    /// </summary>
    private readonly RadioButton _radius = new() { Content = "Radius", GroupName = "duct-elbows", Margin = new Thickness(0, 0, 16, 0), VerticalAlignment = VerticalAlignment.Center };
    private readonly RadioButton _square = new() { Content = "Square with turning vanes", GroupName = "duct-elbows", VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBox _innerRadius = new() { Width = 80, MinHeight = 28, VerticalContentAlignment = VerticalAlignment.Center };
    private readonly RadioButton _shoe = new() { Content = "45-degree entry", GroupName = "duct-branches", Margin = new Thickness(0, 0, 16, 0), VerticalAlignment = VerticalAlignment.Center };
    private readonly RadioButton _tee = new() { Content = "Straight tee", GroupName = "duct-branches", VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBox _angle = new() { Width = 80, MinHeight = 28, VerticalContentAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Flex/hard pairs for supply, return and exhaust. Save reads only the Flex button of each
    /// pair, so Hard duct means "Flex not ticked".
    /// </summary>
    private readonly RadioButton _supplyFlex = new() { Content = "Flex", GroupName = "duct-supply-outlets" };
    private readonly RadioButton _supplyHard = new() { Content = "Hard duct", GroupName = "duct-supply-outlets" };
    private readonly RadioButton _returnFlex = new() { Content = "Flex", GroupName = "duct-return-outlets" };
    private readonly RadioButton _returnHard = new() { Content = "Hard duct", GroupName = "duct-return-outlets" };
    private readonly RadioButton _exhaustFlex = new() { Content = "Flex", GroupName = "duct-exhaust-outlets" };
    private readonly RadioButton _exhaustHard = new() { Content = "Hard duct", GroupName = "duct-exhaust-outlets" };
    private readonly TextBox _longestFlex = new() { Width = 80, MinHeight = 28, VerticalContentAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Save reads only _riseHalf: RiseDiagonal is stored true unless the half-filled box is ticked.
    /// </summary>
    private readonly RadioButton _riseDiagonal = new() { Content = "Box with a diagonal", GroupName = "duct-rise-symbol" };
    private readonly RadioButton _riseHalf = new() { Content = "Half-filled box", GroupName = "duct-rise-symbol" };

    /// <summary>
    /// True only after all three settings writes in Save succeed; Cancel leaves it false.
    /// </summary>
    public bool Saved { get; private set; }

    public SettingsWindow(IntPtr owner, IReadOnlyList<RibbonToolEntry> tools)
        : base(owner, "Settings", "Choose which tools show on the Setwise ribbon tab, and how the text the tools draw looks.", IconKind.Settings, null)
    {
        // A null list throws before any control or setting is touched.
        _tools = tools ?? throw new ArgumentNullException(nameof(tools));
        _hidden = UserSettings.HiddenRibbonTools(_tools);
        UseOnePane();
        Width = 760;
        MinWidth = 560;
        // The opening height comes from WindowLayout.OpeningHeight, given the screen work-area
        // height, a preferred 420 and a cap of 680.
        Height = WindowLayout.OpeningHeight(SystemParameters.WorkArea.Height, preferred: 420, cap: 680);
        MinHeight = 420;

        var body = new StackPanel();
        var ribbonHeading = Theme.Section("Ribbon buttons");
        ribbonHeading.Margin = new Thickness(0, 0, 0, 8);
        body.Children.Add(ribbonHeading);
        body.Children.Add(Theme.Hint("Untick the tools you do not use to hide them from the ribbon. Hidden tools still run when their command name is typed (for example SWALIGN). Your choice is kept when Setwise for AutoCAD is updated."));

        var groups = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        // One bordered group per panel that RibbonChoice.Panels returns, holding the tools whose
        // Panel equals that panel name.
        foreach (var panel in RibbonChoice.Panels(_tools))
        {
            var group = new StackPanel { Width = 170 };
            group.Children.Add(GroupTitle(panel));
            foreach (var tool in _tools.Where(t => t.Panel == panel))
            {
                var box = new CheckBox { Content = tool.Label, Margin = new Thickness(0, 4, 0, 0) };
                // The click handler and the refresh action below both capture this tool's key and
                // box.
                var key = tool.Key;
                box.ToolTip = "Command " + key;
                // Ticking removes the key from _hidden and unticking adds it. HashSet ignores a
                // repeat add or a missing remove, so the set stays consistent however often the
                // box is clicked. The count then updates at once.
                box.Click += (_, _) => { if (box.IsChecked == true) _hidden.Remove(key); else _hidden.Add(key); Count(); };
                // No tick is set here. The initial state comes from the Refresh call at the end of
                // the constructor, after every box has registered.
                _refresh.Add(() => box.IsChecked = !_hidden.Contains(key));
                group.Children.Add(box);
            }
            groups.Children.Add(Group(group));
        }

        var setwise = new StackPanel { Width = 170 };
        setwise.Children.Add(GroupTitle("Setwise (always shown)"));
        // These boxes are fixed as ticked and disabled. They have no key in _hidden and no refresh
        // action, so Save and Count ignore them.
        foreach (var label in RibbonTexts.AlwaysShownTools)
        {
            setwise.Children.Add(new CheckBox { Content = label, IsChecked = true, IsEnabled = false, Margin = new Thickness(0, 4, 0, 0) });
        }
        groups.Children.Add(Group(setwise));
        body.Children.Add(groups);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
        var showAll = Theme.SmallButton("Show all");
        // Empties the hidden set, then Refresh re-ticks every registered box and recounts.
        showAll.Click += (_, _) => { _hidden.Clear(); Refresh(); };
        actions.Children.Add(showAll);
        actions.Children.Add(_count);
        body.Children.Add(actions);

        // Each group builder fills its own fields from UserSettings and returns a bordered block
        // appended below the ribbon section.
        body.Children.Add(LabelsGroup());
        body.Children.Add(DuctGroup());
        body.Children.Add(DuctOutletsGroup());
        body.Children.Add(DuctRisesGroup());

        var scroll = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        SetMain(scroll);
        // Cancel only closes the window, so Saved stays false and nothing is written.
        AddButton("Cancel", (_, _) => Close(), false, true);
        AddButton("Save", (_, _) => Save(), isDefault: true);
        SetStatus("Saved for you on this computer; kept when Setwise for AutoCAD is updated.", null);
        // Runs after all checkboxes have registered, so every box gets its first tick state and
        // the count text is filled.
        Refresh();
    }

    private static TextBlock GroupTitle(string text) => new()
    {
        Text = text,
        FontWeight = FontWeights.SemiBold,
        Foreground = Theme.Muted,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 0, 0, 4),
    };

    /// <summary>
    /// Wraps content in a rounded, divided border. The setting groups replace the default margin
    /// with a top margin of 12.
    /// </summary>
    private static Border Group(UIElement content) => new()
    {
        Child = content,
        BorderBrush = Theme.Divider,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(6),
        Padding = new Thickness(12, 8, 12, 8),
        Margin = new Thickness(0, 0, 8, 8),
    };

    /// Font family, then label height.
    private UIElement LabelsGroup()
    {
        // Supplies the saved font, printed height and underline flag shown in this group.
        var style = UserSettings.IsoLabelStyle();
        var body = new StackPanel();
        var heading = Theme.Section("Text the tools draw");
        heading.Margin = new Thickness(0, 4, 0, 8);
        body.Children.Add(heading);
        body.Children.Add(Theme.Hint("Plumbing Isometric (sizes, fixture tags, stack notes) and Room Schedule use these. Each tool draws the text to print this tall at the plot scale picked in its window."));

        // Installed fonts, so the list is every family on this machine rather than a guess.
        var fonts = Fonts.SystemFontFamilies
            .Select(f => f.Source)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // A saved font that is not installed is put at the top of the list. This keeps it
        // selectable and guarantees the First call below finds a match; without the insert it
        // would throw. For example, a saved font missing from this machine becomes item 0 and is
        // selected.
        if (!fonts.Any(n => string.Equals(n, style.Font, StringComparison.OrdinalIgnoreCase)))
        {
            fonts.Insert(0, style.Font);
        }
        foreach (var family in fonts)
        {
            _font.Items.Add(family);
        }
        _font.SelectedItem = fonts.First(n => string.Equals(n, style.Font, StringComparison.OrdinalIgnoreCase));
        AutomationProperties.SetName(_font, "Font");
        AutomationProperties.SetName(_height, "Printed text height in inches");

        // IsoLabels.FormatHeight turns the stored inch value into the text the user edits; Save
        // parses it back with ParseHeight.
        _height.Text = IsoLabels.FormatHeight(style.PrintedHeightIn);
        _underline.IsChecked = style.UnderlineFixtures;

        body.Children.Add(Field("Font", _font));
        body.Children.Add(Field("Printed text height (inches)", _height, "For example 1/8, 3/32 or 0.125."));
        body.Children.Add(_underline);
        var group = Group(body);
        group.Margin = new Thickness(0, 12, 0, 0);
        return group;
    }

    /// The Duct fittings group.
    private UIElement DuctGroup()
    {
        var fittings = UserSettings.DuctFittings();
        var body = new StackPanel();
        var heading = Theme.Section("Duct fittings");
        heading.Margin = new Thickness(0, 4, 0, 8);
        body.Children.Add(heading);
        body.Children.Add(Theme.Hint("Your firm's standard for Double-Line Duct. Round duct always gets radius elbows, and a round branch off a rectangular main is a spin-in."));

        // Each radio in a pair is set by comparing against its own enum value. Save maps "square
        // not ticked" to Radius, so any other stored value is saved back as Radius.
        _radius.IsChecked = fittings.Elbows == ElbowStyle.Radius;
        _square.IsChecked = fittings.Elbows == ElbowStyle.SquareWithVanes;
        _shoe.IsChecked = fittings.Branches == BranchStyle.FortyFiveEntry;
        _tee.IsChecked = fittings.Branches == BranchStyle.StraightTee;
        // Invariant culture keeps '.' as the decimal point, matching what the user is told to
        // type. With "0.##", 1.5 shows as "1.5" and 30 as "30".
        _innerRadius.Text = fittings.InnerRadius.ToString("0.##", CultureInfo.InvariantCulture);
        _angle.Text = fittings.TransitionAngle.ToString("0.##", CultureInfo.InvariantCulture);
        AutomationProperties.SetName(_innerRadius, "Inner radius, times the duct width");
        AutomationProperties.SetName(_angle, "Transition angle in degrees");

        var elbows = new StackPanel { Orientation = Orientation.Horizontal };
        elbows.Children.Add(_radius);
        elbows.Children.Add(_square);
        var branches = new StackPanel { Orientation = Orientation.Horizontal };
        branches.Children.Add(_shoe);
        branches.Children.Add(_tee);

        body.Children.Add(Field("Elbows", elbows));
        body.Children.Add(Field("Inner radius (x width)", _innerRadius, "0.5 means half the duct width."));
        body.Children.Add(Field("Branches", branches));
        body.Children.Add(Field("Transition angle (degrees)", _angle, "Taper per side where the size changes. 30 to start."));

        // These handlers are attached after the radios were set above, so they did not fire for
        // the loaded value. The next line sets the starting enabled state by hand.
        _radius.Checked += (_, _) => _innerRadius.IsEnabled = true;
        _square.Checked += (_, _) => _innerRadius.IsEnabled = false;
        _innerRadius.IsEnabled = fittings.Elbows == ElbowStyle.Radius;

        var group = Group(body);
        group.Margin = new Thickness(0, 12, 0, 0);
        return group;
    }

    /// The Duct to diffusers and grilles group.
    private UIElement DuctOutletsGroup()
    {
        // Each group reads the duct fittings again on its own. Save then builds one DuctFittings
        // from the controls of all three duct groups.
        var fittings = UserSettings.DuctFittings();
        var body = new StackPanel();
        var heading = Theme.Section("Duct to diffusers and grilles");
        heading.Margin = new Thickness(0, 4, 0, 8);
        body.Children.Add(heading);
        body.Children.Add(Theme.Hint("Your firm's standard for Double-Line Duct. The system comes from the layer of the duct that reaches the outlet."));

        // Each pair is set from a single bool and its negation, so exactly one button of each pair
        // starts ticked.
        _supplyFlex.IsChecked = fittings.SupplyFlex;
        _supplyHard.IsChecked = !fittings.SupplyFlex;
        _returnFlex.IsChecked = fittings.ReturnFlex;
        _returnHard.IsChecked = !fittings.ReturnFlex;
        _exhaustFlex.IsChecked = fittings.ExhaustFlex;
        _exhaustHard.IsChecked = !fittings.ExhaustFlex;
        _longestFlex.Text = fittings.LongestFlexFt.ToString("0.##", CultureInfo.InvariantCulture);
        AutomationProperties.SetName(_longestFlex, "Longest flex in feet");

        body.Children.Add(Field("Supply", Theme.Segmented(_supplyFlex, _supplyHard)));
        body.Children.Add(Field("Return", Theme.Segmented(_returnFlex, _returnHard)));
        body.Children.Add(Field("Exhaust", Theme.Segmented(_exhaustFlex, _exhaustHard)));
        body.Children.Add(Field("Longest flex (ft)", _longestFlex, "A longer run gets hard round duct first."));
        var group = Group(body);
        group.Margin = new Thickness(0, 12, 0, 0);
        return group;
    }

    /// The Duct rises and drops group: one symbol for both.
    private UIElement DuctRisesGroup()
    {
        var fittings = UserSettings.DuctFittings();
        var body = new StackPanel();
        var heading = Theme.Section("Duct rises and drops");
        heading.Margin = new Thickness(0, 4, 0, 8);
        body.Children.Add(heading);
        body.Children.Add(Theme.Hint("Your firm's legend. The other symbol is used for the other one."));

        _riseDiagonal.IsChecked = fittings.RiseDiagonal;
        _riseHalf.IsChecked = !fittings.RiseDiagonal;
        // The hint names the symbol used for a drop, which is the opposite of the rise choice.
        // Both Checked handlers rebuild its text when the choice changes.
        var hint = Theme.Hint(DropHint());
        _riseDiagonal.Checked += (_, _) => hint.Text = DropHint();
        _riseHalf.Checked += (_, _) => hint.Text = DropHint();

        body.Children.Add(Field("Rise is drawn as", Theme.Segmented(_riseDiagonal, _riseHalf)));
        // The left margin of 200 matches the label width in Field, so the hint lines up under the
        // buttons.
        hint.Margin = new Thickness(200, 6, 0, 0);
        body.Children.Add(hint);
        var group = Group(body);
        group.Margin = new Thickness(0, 12, 0, 0);
        return group;
    }

    /// <summary>
    /// Returns the hint for the opposite symbol: if the rise is the half-filled box, a drop is the
    /// box with a diagonal, and the reverse.
    /// </summary>
    private string DropHint() => _riseHalf.IsChecked == true
        ? "So a drop is drawn as the box with a diagonal. Round duct gets a circle, drawn the same way."
        : "So a drop is drawn as the half-filled box. Round duct gets a circle, drawn the same way.";

    /// <summary>
    /// Builds one row: a 200-wide label, the input, and an optional muted hint to the right.
    /// </summary>
    private static StackPanel Field(string label, UIElement input, string? hint = null)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        row.Children.Add(new TextBlock { Text = label, Width = 200, VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(input);
        if (hint != null)
        {
            var text = Theme.Hint(hint);
            text.Margin = new Thickness(12, 0, 0, 0);
            text.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(text);
        }
        return row;
    }

    private void Refresh()
    {
        foreach (var refresh in _refresh)
        {
            refresh();
        }
        Count();
    }

    /// <summary>
    /// Shown equals total minus tools whose key is in _hidden. Stored keys that match no current
    /// tool do not lower the count. For example, 20 tools with 3 hidden passes (17, 20) to
    /// RibbonTexts.Shown.
    /// </summary>
    private void Count() => _count.Text = RibbonTexts.Shown(_tools.Count - _tools.Count(t => _hidden.Contains(t.Key)), _tools.Count);

    private void Save()
    {
        // The parsers return null for unusable text. Checks run in order: height, inner radius,
        // angle, then longest flex. The first failure shows a warning, focuses that box and
        // returns before anything is written.
        var height = IsoLabels.ParseHeight(_height.Text);
        if (height is not double h)
        {
            SetStatus("Type the printed text height in inches, from 1/32 to 1, for example 1/8.", Theme.Warning);
            _height.Focus();
            return;
        }
        // If SelectedItem is not a string, for example null, the font falls back to "Arial".
        var style = new LabelStyle
        {
            Font = _font.SelectedItem as string ?? "Arial",
            PrintedHeightIn = h,
            UnderlineFixtures = _underline.IsChecked == true,
        };
        var inner = DuctFittings.ParseRadius(_innerRadius.Text);
        if (inner is not double innerRadius)
        {
            SetStatus("Type the duct inner radius as a number from 0 to 3 (times the duct width), for example 0.5.", Theme.Warning);
            _innerRadius.Focus();
            return;
        }
        var transition = DuctFittings.ParseAngle(_angle.Text);
        if (transition is not double angle)
        {
            SetStatus("Type the duct transition angle in degrees, from 5 to 60, for example 30.", Theme.Warning);
            _angle.Focus();
            return;
        }
        var flex = DuctFittings.ParseLongestFlex(_longestFlex.Text);
        if (flex is not double longestFlex)
        {
            SetStatus("Type the longest flex in feet, from 1 to 25, for example 6.", Theme.Warning);
            _longestFlex.Focus();
            return;
        }
        // Elbows and Branches come from whether the second button of each pair is ticked, so an
        // unticked pair saves the first option.
        var fittings = new DuctFittings
        {
            Elbows = _square.IsChecked == true ? ElbowStyle.SquareWithVanes : ElbowStyle.Radius,
            InnerRadius = innerRadius,
            Branches = _tee.IsChecked == true ? BranchStyle.StraightTee : BranchStyle.FortyFiveEntry,
            TransitionAngle = angle,
            SupplyFlex = _supplyFlex.IsChecked == true,
            ReturnFlex = _returnFlex.IsChecked == true,
            ExhaustFlex = _exhaustFlex.IsChecked == true,
            LongestFlexFt = longestFlex,
            RiseDiagonal = _riseHalf.IsChecked != true,
        };
        // The || stops at the first write that returns false, so any later write is not attempted.
        // A write that already succeeded is not undone.
        if (!UserSettings.SaveIsoLabelStyle(style) || !UserSettings.SaveDuctFittings(fittings) || !UserSettings.SaveHiddenRibbonTools(_tools, _hidden))
        {
            SetStatus("The choice could not be saved. The details are in the log.", Theme.Bad);
            return;
        }
        Saved = true;
        // Setting DialogResult to true closes the window when it was opened with ShowDialog and
        // returns true to the caller.
        DialogResult = true;
    }
}
