using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using RevitTools.Core;
using RevitTools.Core.Diagnostics;
using RevitTools.Core.Popups;
using RevitTools.Core.Takeoff;

namespace RevitTools.Ui.Windows;

// Opens the guide pages (F1 and each window's Help button). Opening is
// deliberately forgiving: a click that fails tells you why instead of throwing.
public static class WebLinks
{
    // Opens a link or a file in the familiar way (the browser, the app that owns
    // the file). Returns false, and logs why, when the thing cannot be opened.
    public static bool Open(string target)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(target)) return false;
            // Shell execute lets a URL or document open through its associated handler instead of
            // being run as a program.
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            Log.Warn($"Could not open {target}: {ex.Message}");
            return false;
        }
    }

    // Explorer with a file already selected when there is one; an open folder
    // view otherwise.
    public static bool ShowInFolder(string file)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(file)) return false;
            if (File.Exists(file))
            {
                // Quoting keeps paths with spaces or commas as a single /select argument.
                Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{file}\"") { UseShellExecute = true });
                return true;
            }
            var folder = Path.GetDirectoryName(file);
            return !string.IsNullOrEmpty(folder) && Directory.Exists(folder) && Open(folder);
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException or UnauthorizedAccessException or ArgumentException)
        {
            Log.Warn($"Could not show {file}: {ex.Message}");
            return false;
        }
    }

    public static void OpenHelp(Window owner, string anchor)
    {
        var url = HelpLinks.For(anchor);
        // On failure the address is shown so it can be copied by hand.
        if (!Open(url))
            MessageWindow.Tell(owner, "Browser did not open",
                "Open this address in your browser for the guide.", PopupKind.Info, url);
    }

    // The "?" beside a window's title or header: the theme's small button,
    // right-aligned and quiet, wired to the window's own guide page.
    public static Button HelpButton(Func<string> anchor)
    {
        var button = Theme.SmallButton("Help");
        button.VerticalAlignment = VerticalAlignment.Center;
        button.Margin = new Thickness(16, 0, 0, 0);
        button.ToolTip = $"Opens the guide in your browser (F1): {HelpLinks.Short("https://vendor.example/help/setwise-revit")}";
        AutomationProperties.SetName(button, "Help");
        // The owner window and the anchor are both resolved at click time, because the button may
        // not yet sit in a window when it is built.
        button.Click += (_, _) => OpenHelp(Window.GetWindow(button), anchor());
        return button;
    }
}

// One pipe type of the Pipes run: its name, and the table its weight is read from.
public sealed class PipeTypeChoice
{
    private readonly Func<WeightRules> _rules;
    private readonly Action _changed;

    internal PipeTypeChoice(string type, Func<WeightRules> rules, Action changed)
    {
        Type = type;
        _rules = rules;
        _changed = changed;
    }

    public string Type { get; }

    public string Table
    {
        // The rules are fetched on every access, so this always reads the current table map rather
        // than one captured at construction.
        get => _rules().PipeTypeTables.TryGetValue(Type, out var t) && t.Length > 0
            ? t
            : "(no table: no weight)";
        // Choosing the placeholder stores an empty table, and null does too, so the getter shows
        // the placeholder again. The change callback runs on every set, even when the value is
        // unchanged.
        set { _rules().PipeTypeTables[Type] = value == "(no table: no weight)" ? string.Empty : value ?? string.Empty; _changed(); }
    }
}
