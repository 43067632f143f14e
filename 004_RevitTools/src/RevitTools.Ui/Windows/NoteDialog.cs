/*
 * Shows a fixed-width window with a wrapping prompt, a text box seeded with the initial text, and
 * OK and Cancel buttons, then hands back what was typed through Value.
 */
using System.Windows;
using System.Windows.Controls;

namespace RevitTools.Ui.Windows
{
    // One-line text prompt. WPF has no input box.
    internal sealed class NoteDialog : Window
    {
        private readonly TextBox _text = new TextBox { Margin = new Thickness(0, 4, 0, 8) };

        public NoteDialog(Window owner, string title, string prompt, string initial)
        {
            Owner = owner;
            Title = "Setwise: " + title;
            Theme.Apply(this, true);
            Width = 460;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // Asks for a fresh measure after the first render, so the height sized to content is
            // worked out again.
            ContentRendered += delegate { InvalidateMeasure(); };
            StackPanel panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(new TextBlock { Text = prompt, TextWrapping = TextWrapping.Wrap });
            _text.Text = initial;
            panel.Children.Add(_text);
            StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            Button ok = Theme.Button("OK", true);
            // IsDefault lets Enter press OK; IsCancel on the other button lets Escape close
            // without a true result.
            ok.IsDefault = true;
            // Setting DialogResult closes a window opened with ShowDialog, which then returns
            // true.
            ok.Click += delegate { DialogResult = true; };
            Button cancel = Theme.Button("Cancel", false);
            cancel.IsCancel = true;
            cancel.Margin = new Thickness(4, 0, 0, 0);
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);
            panel.Children.Add(buttons);
            Content = panel;
            // Focus waits for Loaded, when the box is in the visual tree, so typing starts in it.
            Loaded += delegate { _text.Focus(); };
        }

        public string Value
        {
            // The text comes back as typed, untrimmed; read it after ShowDialog returns true.
            get { return _text.Text; }
        }
    }
}
