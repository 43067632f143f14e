/*
 * Shows a modal WPF dialog that lists a sheet's candidate items as check boxes. The boxes are
 * sorted by kind and then by key, and the ids in preTicked start ticked. Clicking Save copies the
 * ids of the ticked boxes into Picked and closes the dialog with DialogResult true. Cancel or Esc
 * closes it without filling Picked, so the caller should read Picked only after ShowDialog returns
 * true.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using WpfAlign = System.Windows.HorizontalAlignment;
using WpfThickness = System.Windows.Thickness;
using RevitTools.Core.Layout;

namespace RevitTools.Ui.Windows;

/// <summary>
/// Pick the items to save as standard.
/// </summary>
internal sealed class StandardPickDialog : Window
{
    /// <summary>
    /// This stays empty until Save is clicked, and is then filled once, in the same order as the
    /// boxes on screen.
    /// </summary>
    public List<long> Picked { get; } = new();
    /// <summary>
    /// Keeps the boxes in display order so the Save handler can read their ticked state; each box's
    /// Tag holds its candidate's id.
    /// </summary>
    private readonly List<CheckBox> _boxes = new();

    public StandardPickDialog(Window owner, string sheetLabel, string layoutName,
        IReadOnlyList<StandardCandidate> candidates, ISet<long> preTicked)
    {
        Owner = owner;
        Title = "Setwise: Save from this sheet";
        Theme.Apply(this, true);
        Width = 520; SizeToContent = SizeToContent.Height; MaxHeight = 640;
        ResizeMode = ResizeMode.NoResize; ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var root = new StackPanel { Margin = new WpfThickness(16) };
        root.Children.Add(new TextBlock { Text = "Which of these are standard items?", FontSize = 16, FontWeight = FontWeights.SemiBold });
        root.Children.Add(new TextBlock
        {
            Text = "Sheet " + sheetLabel + ". The ticked items are saved as the layout for " + layoutName.ToLowerInvariant()
                 + ". Items you picked in Revit first are already ticked.",
            Foreground = Theme.Muted, TextWrapping = TextWrapping.Wrap, Margin = new WpfThickness(0, 0, 0, 8)
        });

        var list = new StackPanel();
        // Items are grouped by Kind, then sorted by Key ignoring case, so keys "b" and "A" come
        // out as "A" then "b".
        foreach (var c in candidates.OrderBy(c => c.Kind).ThenBy(c => c.Key, System.StringComparer.OrdinalIgnoreCase))
        {
            // The id goes in Tag so that Save can read it back from the box, and a box starts
            // ticked when its id is in preTicked.
            var box = new CheckBox { Content = c.Label, Tag = c.Id, IsChecked = preTicked.Contains(c.Id), Margin = new WpfThickness(4) };
            _boxes.Add(box); list.Children.Add(box);
        }
        // With no candidates, a muted note replaces the empty list so the dialog does not look
        // broken.
        if (candidates.Count == 0)
            list.Children.Add(new TextBlock { Text = "This sheet has no text notes, graphic scales, images, symbols or schedules.",
                                              Foreground = Theme.Muted, Margin = new WpfThickness(8), TextWrapping = TextWrapping.Wrap });
        // The ScrollViewer limits the list to 360 high, so a long list scrolls inside the border
        // instead of growing the window.
        root.Children.Add(new Border
        {
            BorderBrush = Theme.Divider, BorderThickness = new WpfThickness(1), CornerRadius = new System.Windows.CornerRadius(8),
            Child = new ScrollViewer { Content = list, MaxHeight = 360, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
        });

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = WpfAlign.Right, Margin = new WpfThickness(0, 12, 0, 0) };
        var save = Theme.Button("Save these", primary: true); save.IsDefault = true;
        // Setting DialogResult to true closes the modal window and tells the caller to read
        // Picked.
        save.Click += (_, _) => { Picked.AddRange(_boxes.Where(b => b.IsChecked == true).Select(b => (long)b.Tag)); DialogResult = true; };
        var cancel = Theme.Button("Cancel"); cancel.IsCancel = true; cancel.Margin = new WpfThickness(0, 0, 8, 0);
        // Cancel is added first so that Save sits rightmost in the right-aligned row.
        buttons.Children.Add(cancel); buttons.Children.Add(save);
        root.Children.Add(buttons);

        Content = root;
    }
}
