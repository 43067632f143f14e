/*
 * Builds a WPF window entirely in code. It shows where the add-in keeps its settings and logs and
 * opens those folders in the shell. It also saves a print reminder flag into the "sheets" settings
 * section. When tool entries are passed in, it lets the user hide or show ribbon tools. The
 * constructor builds the layout once. In the ribbon card, each checkbox click or Show all changes
 * the hidden-key set in _hidden, then SaveRibbon stores it, calls the ribbonChanged callback on
 * success and runs RefreshRibbon to resync every checkbox and the count. Failures from saving or
 * opening folders are written to the shared _result text in the button bar.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using RevitTools.Core.Diagnostics;
using RevitTools.Core.Json;
using RevitTools.Core.Ribbon;
using RevitTools.Core.Sheets;
using RevitTools.Core.Styles;

namespace RevitTools.Ui.Windows
{
    /// <summary>
    /// Files and logs: where Setwise keeps its settings files and logs, with a button that opens
    /// each folder. The Help button opens the Files and Logs page of the help site.
    /// </summary>
    public sealed class SettingsWindow : Window
    {
        /// <summary>
        /// Status text in the button bar, shared by SaveRemind, SaveRibbon and Open to report
        /// failures; nothing in this class clears it once an error has been shown.
        /// </summary>
        private readonly TextBlock _result;
        /// <summary>
        /// Never null after construction, because a null argument becomes an empty array, so Count
        /// and Where need no null test.
        /// </summary>
        private readonly IReadOnlyList<RibbonToolEntry> _tools;
        /// <summary>
        /// Called only after RibbonChoice.Save reports success; it may be null, hence the ?.Invoke.
        /// </summary>
        private readonly System.Action _ribbonChanged;
        /// <summary>
        /// Keys of hidden tools, compared ordinally, so case matters. RibbonCard replaces this set
        /// with the loaded one; the click and refresh lambdas read the field through this, so they
        /// see the replacement.
        /// </summary>
        private HashSet<string> _hidden = new HashSet<string>(System.StringComparer.Ordinal);
        /// <summary>
        /// One action per ribbon checkbox that resets its IsChecked from _hidden; RefreshRibbon
        /// runs them all after each change.
        /// </summary>
        private readonly List<System.Action> _refresh = new List<System.Action>();
        private readonly TextBlock _count;

        /// <summary>
        /// owner is a native window handle, and zero means no owner. With no tools the ribbon card
        /// is left out, and ribbonChanged may be omitted.
        /// </summary>
        public SettingsWindow(System.IntPtr owner, IReadOnlyList<RibbonToolEntry> tools = null, System.Action ribbonChanged = null)
        {
            _result = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
            // Created before RibbonCard runs, because RefreshRibbon at the end of RibbonCard
            // writes its Text.
            _count = new TextBlock { Foreground = Theme.Muted, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
            _tools = tools ?? System.Array.Empty<RevitTools.Core.Ribbon.RibbonToolEntry>();
            _ribbonChanged = ribbonChanged;
            Title = "Setwise: Files and Logs";
            Icon = Icons.Vector(IconKind.Settings, Theme.IconTone);
            Theme.Apply(this, true);
            ShowInTaskbar = false;
            // A zero handle has no owner to center over, so the window centers on the screen
            // instead.
            WindowStartupLocation = owner == System.IntPtr.Zero ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
            Width = 720;
            Height = 620;
            MinWidth = 540;
            MinHeight = 420;
            ResizeMode = ResizeMode.CanResizeWithGrip;
            NativeWindows.SetOwner(this, owner);

            var root = new DockPanel();
            root.Children.Add(ToolWindow.Header("Files and Logs", "Where Setwise keeps its settings and logs.", IconKind.Settings));
            // PreviewKeyDown tunnels from the window down, so F1 is caught even while a child
            // control has focus; Handled stops further processing of the key.
            PreviewKeyDown += (s, e) =>
            {
                if (e.Key == System.Windows.Input.Key.F1) { WebLinks.OpenHelp(this, "files-and-logs"); e.Handled = true; }
            };

            var help = Theme.Button("Help", primary: false);
            help.ToolTip = "Opens the guide in your browser (F1): " + RevitTools.Core.HelpLinks.Short("https://velvifen.com/help/setwise-revit");
            help.Click += (s, e) => WebLinks.OpenHelp(this, "files-and-logs");
            var close = Theme.Button("Close", primary: false);
            // Being both default and cancel button, Close answers Enter as well as Escape.
            close.IsDefault = close.IsCancel = true;
            close.Click += (s, e) => Close();

            var buttons = new StackPanel { Orientation = Orientation.Horizontal };
            buttons.Children.Add(help);
            buttons.Children.Add(close);
            var status = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            status.Children.Add(new TextBlock { Text = "Your IT department can turn every call off: Help says how.", Foreground = Theme.Muted, TextWrapping = TextWrapping.Wrap });
            // Replaces the top margin given when _result was created, so in the button bar it gets
            // a right gap instead.
            _result.Margin = new Thickness(0, 0, 12, 0);
            status.Children.Add(_result);
            root.Children.Add(Theme.ButtonBar(buttons, status));

            var body = new StackPanel();
            body.Margin = new Thickness(24, 16, 24, 12);

            var folders = Card("Settings and logs");
            folders.Children.Add(FolderLine("Settings", AppPaths.Root));
            folders.Children.Add(FolderLine("Logs", AppPaths.Logs));
            {
                // This value feeds only the hint text; nothing in this class deletes or ages log
                // files.
                const int days = 30;
                folders.Children.Add(Theme.Hint("One log file per day, kept " + days + " days. Each tool remembers its last choices in the settings file here. Logs hold element ids and names needed for support, never model content. Setwise stores nothing in your models."));
            }
            var buttons1 = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
            var openSettings = Theme.Button("Open settings folder", primary: false);
            openSettings.Margin = new Thickness(0, 0, 8, 0);
            openSettings.ToolTip = AppPaths.Root;
            // Opens the directory that holds the settings file; GetDirectoryName returns null for
            // a root path, and then the window falls back to AppPaths.Root.
            openSettings.Click += (s, e) => Open(Path.GetDirectoryName(AppPaths.SettingsFile) ?? AppPaths.Root);
            var openLogs = Theme.Button("Open log folder", primary: false);
            openLogs.Margin = new Thickness(0);
            openLogs.ToolTip = AppPaths.Logs;
            openLogs.Click += (s, e) => Open(AppPaths.Logs);
            buttons1.Children.Add(openSettings);
            buttons1.Children.Add(openLogs);
            folders.Children.Add(buttons1);

            var openEnds = Card("Open Ends accepted lists");
            // The same path is both the shown text and the folder the button opens.
            openEnds.Children.Add(PathRow(Path.Combine(AppPaths.Root, "OpenEnds"), Path.Combine(AppPaths.Root, "OpenEnds")));
            openEnds.Children.Add(Theme.Hint("One file per model, keyed by the model's unique id. Accepting an open end never changes the model."));

            var sheets = Card("Sheets: drawing index records and print reminder");
            sheets.Children.Add(PathRow(Path.Combine(AppPaths.Root, "Sheets"), Path.Combine(AppPaths.Root, "Sheets")));
            sheets.Children.Add(Theme.Hint("One file per model: when Sheet X of Y last ran and which drawing index schedules Setwise created (it only ever updates those)."));
            var remind = Theme.Toggle(new CheckBox
            {
                Content = new TextBlock
                {
                    Text = "Remind me before printing when the sheet set changed since Sheet X of Y last ran (a warning only; printing continues)",
                    TextWrapping = TextWrapping.Wrap
                },
                Margin = new Thickness(0, 16, 0, 0)
            });
            // The initial state is read once when the window is built. IsChecked is set before the
            // Checked and Unchecked handlers are attached, so this first load does not write the
            // setting back.
            var sheetSettings = SheetsSettings.FromJson(SettingsFile.Default.ReadSection("sheets"));
            remind.IsChecked = sheetSettings.RemindBeforePrint;
            // Both events go to SaveRemind, which reads IsChecked itself rather than relying on
            // which event fired.
            remind.Checked += (s, e) => SaveRemind(remind);
            remind.Unchecked += (s, e) => SaveRemind(remind);
            sheets.Children.Add(remind);

            var styles = Card("Style Cleanup: office standard files");
            styles.Children.Add(PathRow(StyleStandard.DefaultFolder, StyleStandard.DefaultFolder));
            // An empty StandardFile selects the "No standard file opened yet." text instead of a
            // Last used path.
            var lastUsed = StyleCleanupSettings.FromJson(SettingsFile.Default.ReadSection("styleCleanup")).StandardFile;
            styles.Children.Add(Theme.Hint("The default folder for standard files (JSON). A firm can keep one standard on a shared network path and open it from there. " + (lastUsed.Length > 0 ? "Last used: " + lastUsed : "No standard file opened yet.")));

            var network = Card("Network");
            network.Children.Add(new TextBlock { Text = "Setwise contacts velvifen.com to activate, about once every " + 30 + " days to check the license, and when you click Check for updates in About / License. Nothing from your models or files is sent.", TextWrapping = TextWrapping.Wrap, Foreground = Theme.Text });
            network.Children.Add(Theme.Hint("Setwise talks to one web address, velvifen.com, for licensing and, when you ask, to check for updates. Licensing means activating a license key, the online trial, a background check-in before a license's lease ends, moving a license to another computer and switching to an offline license; it sends the license key or license id, this computer's code, the product and its version, and a user name for firm keys. Check for updates runs only when you click it and sends only the product. Setwise never sends files, model content, usage data, or the Windows user or computer name. The Help links open your browser."));

            // Only the folders and network cards are always at the top level, with the ribbon card
            // added only when tools were given; the other three cards go in an Expander, which
            // starts collapsed by default.
            foreach (var card in new[] { folders, network }) body.Children.Add(Theme.Card(card));
            if (_tools.Count > 0) body.Children.Add(Theme.Card(RibbonCard()));
            var more = new StackPanel();
            foreach (var card in new[] { openEnds, sheets, styles }) more.Children.Add(Theme.Card(card));
            var summary = new StackPanel();
            summary.Children.Add(new TextBlock { Text = "More options", FontWeight = FontWeights.SemiBold });
            summary.Children.Add(new TextBlock { Text = "Style Cleanup standard files folder, Sheets print reminder, Open Ends accepted lists, drawing index records", Foreground = Theme.Muted, TextWrapping = TextWrapping.Wrap });
            body.Children.Add(new Expander { Header = summary, Content = more, Margin = new Thickness(0, 12, 0, 0) });

            var scroll = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            WheelScroll.Attach(scroll);
            // Added last, so with the DockPanel's default LastChildFill the scroll viewer takes
            // the space left by the header and button bar.
            root.Children.Add(scroll);
            Content = root;
        }

        /// <summary>
        /// Reads the sheets section again at save time instead of reusing the copy read in the
        /// constructor. It puts the updated RemindBeforePrint into that section object and writes
        /// the section back.
        /// </summary>
        private void SaveRemind(CheckBox remind)
        {
            try
            {
                // A missing section becomes a new JsonObject, so the first save works on a
                // settings file without a sheets entry.
                var section = SettingsFile.Default.ReadSection("sheets") ?? new JsonObject();
                var settings = SheetsSettings.FromJson(section);
                settings.RemindBeforePrint = remind.IsChecked == true;
                foreach (var pair in settings.ToJson()) section.Add(pair.Key, pair.Value);
                SettingsFile.Default.WriteSection("sheets", section);
            }
            catch (System.Exception ex)
            {
                Log.Error("Print reminder setting not saved", ex);
                _result.Text = "The setting was not saved: " + ex.Message;
                _result.Foreground = Theme.Bad;
            }
        }

        /// <summary>
        /// Called from the constructor only when _tools is not empty. It loads the hidden set,
        /// builds one bordered column per panel of checkboxes and a column of always-shown tools,
        /// and ends with RefreshRibbon so the boxes and count match the loaded choice.
        /// </summary>
        private StackPanel RibbonCard()
        {
            _hidden = RibbonChoice.Load(_tools);
            var card = Card("Ribbon buttons");
            card.Children.Add(Theme.Hint("Untick the tools you do not use to hide them from the ribbon. Tick them again to bring them back. The ribbon changes at once, and your choice is kept when Setwise for Revit is updated."));
            var groups = new WrapPanel();
            groups.Margin = new Thickness(0, 8, 0, 0);
            foreach (var panel in RibbonChoice.Panels(_tools))
            {
                var column = new StackPanel();
                column.Width = 160;
                column.Children.Add(GroupTitle(panel));
                // A tool goes into the column whose panel name equals its own Panel value.
                foreach (var tool in _tools.Where(t => t.Panel == panel))
                {
                    var box = new CheckBox { Content = tool.Label, Margin = new Thickness(0, 3, 0, 3) };
                    // Each box's closures hold their own tool key, so a click changes only that
                    // tool's entry in _hidden.
                    var key = tool.Key;
                    // Click is used rather than Checked or Unchecked, so the refresh actions can
                    // set IsChecked without starting another save.
                    box.Click += (s, e) =>
                    {
                        if (box.IsChecked == true) _hidden.Remove(key); else _hidden.Add(key);
                        SaveRibbon();
                    };
                    // Ticked means shown: a box is checked exactly when its key is not in _hidden.
                    _refresh.Add(() => box.IsChecked = !_hidden.Contains(key));
                    column.Children.Add(box);
                }
                groups.Children.Add(Group(column));
            }
            var fixedTools = new StackPanel();
            fixedTools.Width = 160;
            fixedTools.Children.Add(GroupTitle("Setwise (always shown)"));
            // These titles are display-only: the boxes are disabled and the titles are not in
            // _tools, so they never enter _hidden or the count.
            foreach (var title in RibbonTexts.AlwaysShownTools)
                fixedTools.Children.Add(new CheckBox { Content = title, IsChecked = true, IsEnabled = false, Margin = new Thickness(0, 3, 0, 3) });
            groups.Children.Add(Group(fixedTools));
            card.Children.Add(groups);
            var tally = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
            var show = Theme.SmallButton("Show all");
            // Clearing the set and saving shows every tool; the refresh then ticks every box.
            show.Click += (s, e) => { _hidden.Clear(); SaveRibbon(); };
            tally.Children.Add(show);
            tally.Children.Add(_count);
            card.Children.Add(tally);
            RefreshRibbon();
            return card;
        }

        /// <summary>
        /// After a failed save the boxes still follow _hidden, so the user's change stays on screen
        /// though it is not stored; the message points to the log.
        /// </summary>
        private void SaveRibbon()
        {
            if (RibbonChoice.Save(_tools, _hidden)) _ribbonChanged?.Invoke();
            else { _result.Text = "The ribbon choice was not saved. The details are in the log."; _result.Foreground = Theme.Bad; }
            RefreshRibbon();
        }

        private void RefreshRibbon()
        {
            foreach (var refresh in _refresh) refresh();
            // Counts tools whose key is in _hidden, so keys matching no tool are ignored. With 12
            // tools and 3 of their keys hidden it calls Shown(9, 12).
            _count.Text = RibbonTexts.Shown(_tools.Count - _tools.Count(t => _hidden.Contains(t.Key)), _tools.Count);
        }

        private static TextBlock GroupTitle(string text) => new TextBlock
        {
            Text = text, FontWeight = FontWeights.SemiBold, Foreground = Theme.Muted, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 2)
        };

        private static Border Group(UIElement content) => new Border
        {
            Child = content, BorderBrush = Theme.Divider, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 0, 8, 8)
        };

        /// <summary>
        /// Returns only a panel with a section heading; callers add rows and wrap it with
        /// Theme.Card.
        /// </summary>
        private static StackPanel Card(string title)
        {
            var panel = new StackPanel();
            var heading = Theme.Section(title);
            heading.Margin = new Thickness(0, 12, 0, 8);
            panel.Children.Add(heading);
            return panel;
        }

        /// <summary>
        /// The label takes a fixed 64 wide on the left and the path fills the rest. A read-only
        /// borderless TextBox shows the friendly form of the path and lets it be selected and
        /// copied; the full path is in the tooltip.
        /// </summary>
        private static UIElement FolderLine(string label, string path)
        {
            var dock = new DockPanel();
            dock.Margin = new Thickness(0, 0, 0, 2);
            var name = new TextBlock { Text = label, Foreground = Theme.Muted, Width = 64, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(name, Dock.Left);
            dock.Children.Add(name);
            var shown = new TextBox
            {
                Text = RevitTools.Core.Diagnostics.AppPaths.Friendly(path),
                IsReadOnly = true,
                BorderThickness = new Thickness(0),
                Background = System.Windows.Media.Brushes.Transparent,
                Padding = new Thickness(0),
                FontFamily = Theme.MonoFont,
                TextWrapping = TextWrapping.NoWrap,
                ToolTip = path,
                VerticalAlignment = VerticalAlignment.Center
            };
            dock.Children.Add(shown);
            return dock;
        }

        /// <summary>
        /// path is the text shown and folder is what the button opens; every caller here passes the
        /// same value. The button is docked right and added first, so the text box fills the space
        /// left of it.
        /// </summary>
        private UIElement PathRow(string path, string folder)
        {
            var dock = new DockPanel();
            dock.Margin = new Thickness(0);
            var button = Theme.SmallButton("Open folder");
            button.Click += (s, e) => Open(folder);
            DockPanel.SetDock(button, Dock.Right);
            dock.Children.Add(button);
            var box = new TextBox
            {
                Text = path,
                IsReadOnly = true,
                BorderThickness = new Thickness(0),
                Background = System.Windows.Media.Brushes.Transparent,
                Padding = new Thickness(0),
                FontFamily = Theme.MonoFont,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            dock.Children.Add(box);
            return dock;
        }

        /// <summary>
        /// Creates the folder first so a folder not yet made still opens; CreateDirectory does
        /// nothing when it already exists. UseShellExecute makes the shell open the directory in a
        /// file window. Only IO, access and Win32 failures are caught and shown in _result; any
        /// other exception propagates.
        /// </summary>
        private void Open(string folder)
        {
            try
            {
                Directory.CreateDirectory(folder);
                Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
            }
            catch (System.Exception ex) when (ex is IOException || ex is System.UnauthorizedAccessException || ex is System.ComponentModel.Win32Exception)
            {
                _result.Text = "The folder could not be opened: " + ex.Message;
                _result.Foreground = Theme.Bad;
            }
        }
    }
}
