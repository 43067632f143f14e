/*
 * Collects the number and name for a new sheet and turns them into a rule, without creating any
 * sheet itself. The dialog opens pre-filled with suggested values. Use this sheet passes both
 * texts to NewSheetNumber.Rule, and the window closes with a true result only when that call
 * returns a rule, which the caller then reads from Rule. A rejected pair keeps the window open and
 * shows the reason under the fields.
 */
#nullable enable

using System.Windows;
using System.Windows.Controls;
using RevitTools.Core.Licensing.Online;
using RevitTools.Core.Placement;

namespace RevitTools.Ui.Windows;

/// <summary>
/// Where the placer puts a sheet it has to make: the number and the name. The
/// sheet is not made until <c>Place</c> is clicked, so a cancelled run creates
/// nothing.
/// </summary>
internal sealed class NewSheetDialog : Window
{
    private readonly TextBox _number = new() { Margin = new Thickness(0, 0, 0, 8) };
    private readonly TextBox _name = new() { Margin = new Thickness(0, 0, 0, 8) };
    /// <summary>
    /// Stays empty until Accept is rejected. It is the last field, so its message sits just above
    /// the buttons.
    /// </summary>
    private readonly TextBlock _problem = new()
    {
        Foreground = Theme.Bad,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 0, 0, 4),
    };

    public NewSheetDialog(Window owner, string suggestedNumber, string suggestedName)
    {
        Owner = owner;
        Title = "Setwise: New sheet";
        Theme.Apply(this);
        Width = 420;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _number.Text = suggestedNumber;
        _name.Text = suggestedName;

        StackPanel panel = new() { Margin = new Thickness(16) };
        panel.Children.Add(new TextBlock { Text = "New sheet", FontSize = 16, FontWeight = FontWeights.SemiBold });
        panel.Children.Add(new TextBlock
        {
            Text = "The sheet is made when you click Place. If the views do not all fit, the next sheets get the next numbers.",
            Foreground = Theme.Muted,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12),
        });
        panel.Children.Add(new TextBlock { Text = "Sheet number", Foreground = Theme.Text });
        panel.Children.Add(_number);
        panel.Children.Add(new TextBlock { Text = "Sheet name", Foreground = Theme.Text });
        panel.Children.Add(_name);
        panel.Children.Add(_problem);

        StackPanel buttons = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        Button ok = Theme.Button("Use this sheet", primary: true);
        // IsDefault lets Enter run Accept. IsCancel on the Cancel button lets Escape close the
        // modal dialog with a false result.
        ok.IsDefault = true;
        ok.Click += (_, _) => Accept();
        Button cancel = Theme.Button("Cancel");
        cancel.IsCancel = true;
        cancel.Margin = new Thickness(0, 0, 8, 0);
        buttons.Children.Add(cancel);
        buttons.Children.Add(ok);
        panel.Children.Add(buttons);

        Content = panel;
        // Selecting the suggested number on load means typing replaces it instead of appending to
        // it.
        Loaded += (_, _) =>
        {
            _number.Focus();
            _number.SelectAll();
        };
    }

    /// <summary>
    /// Stays null until Accept succeeds, and also after Cancel, so callers should read it only
    /// after ShowDialog returns true.
    /// </summary>
    public NewSheetRule? Rule { get; private set; }

    private void Accept()
    {
        // A null rule means the pair was rejected. The fixed text covers a rejection that came
        // back with no message.
        NewSheetRule? rule = NewSheetNumber.Rule(_number.Text, _name.Text, out string? problem);
        if (rule is null)
        {
            _problem.Text = problem ?? "Check the number and the name.";
            return;
        }

        Rule = rule;
        // Setting DialogResult closes a window shown with ShowDialog, so Rule is already set when
        // the caller sees true.
        DialogResult = true;
    }
}
