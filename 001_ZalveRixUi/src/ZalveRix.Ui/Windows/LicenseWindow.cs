/*
 * Builds an About and license window entirely in code, then keeps it in step with a file-based
 * license check. The constructor lays out a header, a button bar and a scrolling page, refreshes
 * the check, and ends by calling ShowStatus and ShowNotice. ShowStatus reads the check's current
 * status and redraws the status ribbon, the details grid, the activation line, the lease warning
 * and the update line, and it moves the online activation panel when there is one. Install and
 * Remove change the license files through the check's service, then call Refresh and ShowStatus
 * again, so the view always follows what is on disk. Clipboard, file and shell failures are caught
 * and shown as coloured messages, either under the offline steps or near the top.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using ZalveRix.Core;
using ZalveRix.Core.Licensing;
using ZalveRix.Core.Licensing.Online;
using ZalveRix.Ui.Diagnostics;
using ZalveRix.Ui.Hosting;
using Activation = ZalveRix.Core.Licensing.ActivationRequest;
using ZalveRix.Ui.Licensing;

namespace ZalveRix.Ui.Windows;

/// <summary>
/// The About and license window: the license state, the license details,
/// this computer's code, online and offline activation, installing a
/// picked or pasted license file, the update check and copying details
/// for support.
/// </summary>
public sealed class LicenseWindow : Window
{
    /// <summary>
    /// The one check every method reads; each install or removal is followed by Refresh on it, so
    /// CurrentStatus matches the license files on disk before the view is redrawn.
    /// </summary>
    private readonly FileLicenseCheck _check;
    /// <summary>
    /// Shown in the version line and in the first line of the copied support details.
    /// </summary>
    private readonly string _hostName;

    /// <summary>
    /// Holds the state chip that ShowStatus rebuilds; not focusable, so keyboard focus skips it.
    /// </summary>
    private readonly ContentControl _chip = new()
    {
        Margin = new Thickness(12, 0, 0, 0),
        VerticalAlignment = VerticalAlignment.Center,
        Focusable = false
    };
    /// <summary>
    /// Square behind the state mark; ShowStatus recomputes its background from the state's tone
    /// each time.
    /// </summary>
    private readonly Border _tile = new() { Width = 40, Height = 40, CornerRadius = new CornerRadius(10), Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _glyph = new() { FontSize = 18, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _headline = new() { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold, FontSize = 15 };
    private readonly TextBlock _headlineDetail = new() { TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0) };
    /// <summary>
    /// Two columns, 120px labels and star-width values, filled through Row; ShowStatus clears both
    /// its children and its row definitions before each fill.
    /// </summary>
    private readonly Grid _details = new() { Margin = new Thickness(0, 4, 0, 0) };
    /// <summary>
    /// Grid with this computer's code on the left and its Copy button in an auto-width column on
    /// the right.
    /// </summary>
    private readonly Grid _computer = new() { Margin = new Thickness(0, 4, 0, 0) };
    private readonly TextBlock _activation = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    /// <summary>
    /// Stays collapsed until ShowLeaseWarning gets warning text from the check.
    /// </summary>
    private readonly TextBlock _leaseWarning = new()
    {
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 0, 0, 12),
        FontWeight = FontWeights.SemiBold,
        Visibility = Visibility.Collapsed
    };
    /// <summary>
    /// Update row: the link is docked right and the text fills the rest; hidden until
    /// ShowUpdateNotice or CheckForUpdates has something to show.
    /// </summary>
    private readonly DockPanel _update = new() { Margin = new Thickness(0, 0, 0, 12), LastChildFill = true, Visibility = Visibility.Collapsed };
    private readonly TextBlock _updateText = new() { TextWrapping = TextWrapping.Wrap, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
    private readonly Button _updateLink;
    /// <summary>
    /// The address the Download button opens; while it is empty, OpenUpdateLink returns without
    /// doing anything.
    /// </summary>
    private string _updateUrl = string.Empty;
    /// <summary>
    /// Multiline box for pasted license text; lines are not wrapped, so long lines keep their shape
    /// and the box scrolls instead.
    /// </summary>
    private readonly TextBox _paste = new()
    {
        AcceptsReturn = true,
        TextWrapping = TextWrapping.NoWrap,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
        Height = 110
    };
    /// <summary>
    /// Message line under the offline steps, written only by SetResult (copying, installing,
    /// removing).
    /// </summary>
    private readonly TextBlock _result = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
    /// <summary>
    /// Message line near the top of the page, written only by SetTop (help, support details, log
    /// folder, update link).
    /// </summary>
    private readonly TextBlock _topResult = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    /// <summary>
    /// Enabled only while the per-user license file exists; ShowStatus checks this again on every
    /// redraw.
    /// </summary>
    private readonly Button _remove;
    private readonly Button _close;
    /// <summary>
    /// Null when the offline switch is set. Every use tests for null, and null also picks several
    /// texts and makes More options start open.
    /// </summary>
    private readonly OnlineActivationPanel? _online;
    /// <summary>
    /// Key box shown only when PlaceKeyBox is told there is no license in force.
    /// </summary>
    private readonly Border _keyBox = new()
    {
        CornerRadius = new CornerRadius(10),
        BorderThickness = new Thickness(1.5),
        Padding = new Thickness(20, 0, 20, 16),
        Margin = new Thickness(0, 0, 0, 16),
        Visibility = Visibility.Collapsed
    };
    /// <summary>
    /// The online panel sits in exactly one of these two hosts at a time: _keyHost inside the key
    /// box, or _moreKeyHost under More options.
    /// </summary>
    private readonly StackPanel _keyHost = new();
    private readonly StackPanel _moreKeyHost = new();
    /// <summary>
    /// The offline steps; collapsed when online activation exists, until RevealOffline makes them
    /// visible.
    /// </summary>
    private readonly StackPanel _offline = new();
    private readonly TextBlock _offlineTitle;
    private readonly Expander _more = new() { Margin = new Thickness(0, 16, 0, 0) };

    /// <summary>
    /// owner is a native window handle; it is used both to centre this window and to set it as the
    /// owner.
    /// </summary>
    public LicenseWindow(IntPtr owner, string hostName)
    {
        _hostName = hostName;
        // The current check is reused when it is file based; otherwise a
        // new file-based one is made.
        _check = License.Current as FileLicenseCheck ?? new FileLicenseCheck();
        // Refreshed before anything below reads Service or CurrentStatus, so the first paint shows
        // the current files.
        _check.Refresh();

        Title = "Setwise: About / License";
        Icon = ProductIcon.Glyph();
        Theme.Apply(this, true);
        ShowInTaskbar = false;
        ResizeMode = ResizeMode.CanResize;
        NativeWindows.CentreOnOwner(this, owner);
        Width = 720;
        // The default height is picked by WindowLayout from the work area height and the bounds
        // 620 and 860.
        Height = WindowLayout.DefaultHeight(
            System.Windows.SystemParameters.WorkArea.Height, 620, 860);
        MinWidth = 540;
        MinHeight = 460;
        NativeWindows.SetOwner(this, owner);
        AccessKeys.Attach(this);

        _paste.FontFamily = Theme.MonoFont;
        _paste.VerticalContentAlignment = VerticalAlignment.Top;
        // The prominent "Enter your license code" box takes the coral tone.
        _keyBox.BorderBrush = Theme.Coral;
        _keyBox.Background = Theme.CoralWash;

        var root = new DockPanel { LastChildFill = true };

        var build = _check.Service.Build;
        root.Children.Add(Theme.Header(
            "Setwise",
            "About / License",
            "Version, license and where the logs are.",
            Icons.Vector(IconKind.License, Theme.IconTone)));

        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        _close = Theme.Button("Close"); // closing never changes anything
        _close.IsCancel = true;
        // Close only closes; IsCancel also maps Escape to it.
        _close.Click += (_, _) => Close();
        var help = Theme.Button("Help");
        help.ToolTip = "Opens the Setwise for AutoCAD quick start in your browser (F1): https://vendor.example/help/setwise-autocad";
        help.Click += (_, _) => OpenHelp();
        // Handled at window level with PreviewKeyDown, so F1 works whichever control has focus;
        // marking it handled stops the key going further.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.F1)
            {
                return;
            }
            e.Handled = true;
            OpenHelp();
        };
        buttons.Children.Add(help);
        buttons.Children.Add(_close);
        var questions = new TextBlock
        {
            Text = "Questions? support@vendor.example",
            Foreground = Theme.Muted,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        root.Children.Add(Theme.ButtonBar(buttons, questions));

        var page = new StackPanel { Margin = new Thickness(24, 16, 24, 20) };

        // Status ribbon: a 40px tinted rounded tile with the state mark on
        // the left, the headline line (15px semibold) plus its detail line
        // (12px, wraps), then the status chip on the right.
        _tile.Child = _glyph;
        // The tile (docked left) and the chip (docked right) are added before the headlines, so
        // the headlines, added last, fill the middle of the DockPanel.
        var headlines = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        headlines.Children.Add(_headline);
        headlines.Children.Add(_headlineDetail);
        var status = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        DockPanel.SetDock(_tile, Dock.Left);
        DockPanel.SetDock(_chip, Dock.Right);
        status.Children.Add(_tile);
        status.Children.Add(_chip);
        status.Children.Add(headlines);
        page.Children.Add(Theme.Card(status));
        if (!_check.Service.AcceptsLicenses)
        {
            // A build without a production license key: no license file can
            // be installed here, so say so up front.
            page.Children.Add(new TextBlock
            {
                Text = "Test build: licenses not accepted. This build has no production " +
                       "license key, so no license file can be installed; it runs on the " +
                       "trial only. Do not distribute it.",
                Foreground = Theme.Bad,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, -4, 0, 12)
            });
        }
        page.Children.Add(_leaseWarning);
        // A newer version, when one is known; the update check never
        // installs anything.
        _updateText.Foreground = Theme.Muted;
        // Assigned here because the field is readonly. Docked right and added before the text, so
        // the text takes the remaining width.
        _updateLink = Theme.SmallButton("Download");
        _updateLink.VerticalAlignment = VerticalAlignment.Center;
        _updateLink.Margin = new Thickness(4, 0, 0, 0);
        _updateLink.Click += (_, _) => OpenUpdateLink();
        DockPanel.SetDock(_updateLink, Dock.Right);
        _update.Children.Add(_updateLink);
        _update.Children.Add(_updateText);
        page.Children.Add(_update);

        // Two ways to activate: online (the license key in the prominent
        // box) unless the offline switch is set, otherwise the offline way.
        if (!OfflineSwitch.IsSet())
        {
            // The panel gets ShowStatus and RevealOffline as callbacks it can use to redraw this
            // window and to open the offline steps. The offline box starts collapsed and only
            // RevealOffline shows it again.
            _online = new OnlineActivationPanel(_check, "Setwise", ShowStatus, RevealOffline);
            _keyBox.Child = _keyHost;
            _offline.Visibility = Visibility.Collapsed;
        }
        else
        {
            // Offline switch on: close is the one default button.
            _close.IsDefault = true;
        }

        // The coral-edged box holds the activation panel when no license is
        // installed; with a license the panel moves under More options.
        page.Children.Add(_keyBox);

        page.Children.Add(Theme.Section("Version"));
        // Version line, release date and the settings folder, shown through FriendlyPath so a
        // roaming-profile path reads as %APPDATA%.
        page.Children.Add(Theme.Hint($"{ProductName.VersionLine(build.VersionText, build.IsPreV1, _hostName)} " +
                                     $"Released {LicenseData.FriendlyDate(build.ReleaseDate)}. " +
                                     $"Settings and logs: {FriendlyPath(AppPaths.Root)}"));

        // The support row: the log folder and one click that copies what
        // support needs.
        var support = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
        var openLogs = Theme.Button("Open log folder");
        openLogs.Margin = new Thickness(0, 0, 8, 0);
        // The tooltip shows the full log path, which FriendlyPath does not shorten here.
        openLogs.ToolTip = AppPaths.Logs;
        // OpenFolder creates the folder first, so the button works before any log has been
        // written.
        openLogs.Click += (_, _) => OpenFolder(AppPaths.Logs);
        var copyDetails = Theme.Button("Copy details for support");
        copyDetails.Margin = new Thickness(0);
        copyDetails.ToolTip = "Copies the version, license status and this computer's code, to paste into an email to support@vendor.example.";
        copyDetails.Click += (_, _) => CopyDetails();
        support.Children.Add(openLogs);
        support.Children.Add(copyDetails);
        page.Children.Add(support);

        // Released builds only; this is the one user-invoked check.
        if (UpdateCheck.Released)
        {
            // Built only for released builds, so other builds never show a manual check.
            var checkRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
            var check = Theme.Button("Check for updates");
            check.Margin = new Thickness(0);
            // The async handler awaits CheckForUpdates, which keeps the button disabled while the
            // request runs.
            check.Click += async (_, _) => await CheckForUpdates(check);
            checkRow.Children.Add(check);
            checkRow.Children.Add(new TextBlock
            {
                Text = "Asks vendor.example for the newest version. Sends only the product name.",
                Foreground = Theme.Muted,
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
                TextWrapping = TextWrapping.Wrap
            });
            page.Children.Add(checkRow);
        }
        page.Children.Add(_topResult);

        // Everything else sits under More options: the license details,
        // the moved activation panel and the offline way.
        var more = new StackPanel();
        more.Children.Add(Theme.Section("License details"));
        // Fixed 120px label column; the value column takes the rest of the width.
        _details.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        _details.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        more.Children.Add(_details);
        more.Children.Add(_activation);
        more.Children.Add(_moreKeyHost);

        // Kept as a field so RevealOffline can change its wording later.
        _offlineTitle = Theme.Section("Activate offline");
        _offline.Children.Add(_offlineTitle);
        more.Children.Add(_offline);
        var offline = _offline;
        offline.Children.Add(Theme.Label("1. Copy this computer's code"));
        _computer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _computer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var codeLabel = new TextBlock { Text = "This computer's code", Foreground = Theme.Muted, Margin = new Thickness(0) };
        // A read-only, borderless TextBox rather than a TextBlock, so the user can also select the
        // code by hand. It shows "Not available" when the code is null.
        var codeValue = new TextBox
        {
            Text = _check.Service.Computer.Code ?? "Not available",
            IsReadOnly = true,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Padding = new Thickness(0),
            FontFamily = Theme.MonoFont,
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        var codeText = new StackPanel();
        codeText.Children.Add(codeLabel);
        codeText.Children.Add(codeValue);
        var copy = Theme.Button("Copy");
        copy.VerticalAlignment = VerticalAlignment.Bottom;
        copy.ToolTip = "Copies this computer's code.";
        copy.Click += (_, _) => CopyCode();
        // The Copy button goes in the auto-width second column; the code text takes the star
        // column.
        Grid.SetColumn(copy, 1);
        _computer.Children.Add(codeText);
        _computer.Children.Add(copy);
        offline.Children.Add(_computer);
        offline.Children.Add(Theme.Hint("The code is the same for every Example Tools product on this computer."));
        offline.Children.Add(Theme.Label("2. Get your license file"));
        offline.Children.Add(Theme.Hint(
            "On any computer with internet, go to vendor.example/activate. Enter your order number and email, " +
            "then this code and your name, and download the license file. Or email this code, your name and " +
            "your order number to support@vendor.example, and we email the file back within one business day. " +
            "This offline way sends nothing from Setwise for AutoCAD."));
        var copyRequest = Theme.SmallButton("Copy an email request instead");
        copyRequest.HorizontalAlignment = HorizontalAlignment.Left;
        copyRequest.ToolTip = "Copies a ready-to-send activation request with this computer's code, for support@vendor.example.";
        // CopyRequest puts a ready-made activation request on the clipboard, including the current
        // license id when there is one.
        copyRequest.Click += (_, _) => CopyRequest();
        offline.Children.Add(copyRequest);
        offline.Children.Add(Theme.Label("3. Install the license file"));
        offline.Children.Add(Theme.Hint(
            "Your license file (SetwiseAutoCAD.lic) was emailed to you or downloaded from the activation page. " +
            "Install it, or paste its text below. It is checked on this computer; nothing is sent anywhere."));
        // Install the picked file, install the pasted text, and remove a
        // per-user license; nothing here closes the window.
        var browse = Theme.Button("Install license file...");
        browse.Margin = new Thickness(0, 8, 0, 8);
        browse.HorizontalAlignment = HorizontalAlignment.Left;
        // Browse reads the picked file and passes its text to Install, the same path the paste
        // button uses.
        browse.Click += (_, _) => Browse();
        offline.Children.Add(browse);
        offline.Children.Add(_paste);
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        var installPasted = Theme.Button("Install pasted license");
        installPasted.Margin = new Thickness(0);
        // The second argument only names the source in log lines for refused licenses.
        installPasted.Click += (_, _) => Install(_paste.Text, "the pasted text");
        // Assigned here because the field is readonly; ShowStatus sets whether it is enabled.
        _remove = Theme.Button("Remove my license file");
        _remove.Click += (_, _) => Remove();
        row.Children.Add(installPasted);
        row.Children.Add(_remove);
        offline.Children.Add(row);
        offline.Children.Add(_result);
        more.Children.Add(Theme.Hint(
            $"For a firm license, IT can place SetwiseAutoCAD.lic in {_check.Service.Locations.AllUsersFolder} " +
            "for every user (the installer's /LICENSE= option does this). To turn every online licensing call off " +
            "on a computer, IT sets Offline = 1 under HKLM\\SOFTWARE\\VelviFen\\SetwiseAutoCAD (or SELFSAME_OFFLINE=1). " +
            "Linked schedules already drawn always stay in your drawings, licensed or not."));
        var legal = Theme.Hint(
            "Setwise for AutoCAD is made by Example Tools LLC. Copyright (c) 2026 Example Tools LLC. All rights reserved. " +
            "Licensed, not sold: copying or reselling it is not allowed (see the License Agreement). " +
            "Autodesk, Revit and AutoCAD are registered trademarks of Autodesk, Inc.");
        legal.Margin = new Thickness(0, 12, 0, 0);
        more.Children.Add(legal);

        var moreHeader = new StackPanel();
        moreHeader.Children.Add(new TextBlock { Text = "More options", FontWeight = FontWeights.SemiBold });
        moreHeader.Children.Add(new TextBlock
        {
            Text = "License details, activating offline, installing a license file, removing the license",
            Foreground = Theme.Muted,
            TextWrapping = TextWrapping.Wrap
        });
        _more.Header = moreHeader;
        _more.Content = more;
        page.Children.Add(_more);

        // Added last, so with LastChildFill the scroll viewer takes all space the header and the
        // button bar leave.
        root.Children.Add(new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;
        // Without online activation the offline way is the only one, so
        // More options starts open.
        if (_online is null)
        {
            // Starts open when there is no online panel, because the offline steps are then the
            // only way to activate.
            _more.IsExpanded = true;
        }
        // ShowNotice runs after ShowStatus has placed the online panel and updated it, so the
        // notice is written onto the panel in its final state.
        ShowStatus();
        ShowNotice();
    }

    /// <summary>
    /// The path with the user's roaming profile folder shown as %APPDATA%,
    /// which nobody has to decipher.
    /// </summary>
    internal static string FriendlyPath(string path)
    {
        // An empty folder path is rejected, because an empty prefix would match every path. The
        // match ignores case. Example: with roaming C:\Users\a\AppData\Roaming, the path
        // C:\Users\a\AppData\Roaming\X becomes %APPDATA%\X; any other path is returned unchanged.
        var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        return roaming.Length > 0 && path.StartsWith(roaming, StringComparison.OrdinalIgnoreCase)
            ? "%APPDATA%" + path.Substring(roaming.Length)
            : path;
    }

    /// <summary>Shows, once, any notice left by an automatic online check.</summary>
    private void ShowNotice()
    {
        // Notices are shown only on the online panel, so without one nothing is taken.
        if (_online is null)
        {
            return;
        }
        try
        {
            // An empty string means there is no notice; anything else is shown in the warning
            // colour.
            var notice = _check.Online.TakeNotice();
            if (notice.Length > 0)
            {
                _online.Show(notice, Theme.Bad);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A notice that cannot be read is logged, not shown.
            Log.Error("License notice", ex);
        }
    }

    /// <summary>
    /// Opens the offline box and scrolls it into view, with its title naming
    /// the choice when it came from the unreachable fallback.
    /// </summary>
    private void RevealOffline(bool becauseUnreachable)
    {
        _more.IsExpanded = true;
        _offline.Visibility = Visibility.Visible;
        _offlineTitle.Text = becauseUnreachable ? "Activate offline instead" : "Activate offline";
        // Queued at Loaded priority so BringIntoView runs after the expander has opened and laid
        // out its content; called straight away, the title might not have a layout position yet.
        Dispatcher.BeginInvoke(new Action(() => _offlineTitle.BringIntoView()), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// A trial file carries the Evaluation edition and an expiry date; that
    /// pair is what distinguishes it from a paid license.
    /// </summary>
    private static bool IsTrialFile(LicenseStatus status) =>
        status.Mode == LicenseMode.Licensed &&
        status.Data?.Edition == LicenseEdition.Trial &&
        status.Data.Expires.HasValue;

    /// <summary>The organization when there is one, otherwise the licensee.</summary>
    private static string Who(LicenseData d) =>
        d.Organization.Length > 0 ? d.Organization : d.Licensee;

    /// <summary>
    /// One readable line about a licensed status: what the license is for,
    /// how many computers, that this one is among them, and what happens
    /// next.
    /// </summary>
    private string LicensedLine(LicenseStatus status)
    {
        // Called only from the licensed branch of ShowStatus, where Data has been checked for
        // null.
        var d = status.Data!;
        // Zero seats means unlimited. Example: 3 gives "3 computers", and 1 gives the singular "1
        // computer".
        var seats = d.Seats switch
        {
            0 => "unlimited computers",
            1 => "1 computer",
            _ => $"{d.Seats.ToString(CultureInfo.InvariantCulture)} computers"
        };
        var sb = new StringBuilder($"{Edition(d)}, {seats}. This computer is listed.");
        // The check-in text appears only for a leased license where the verdict found a seat for
        // this computer; any other license gets the updates line instead.
        if (d.LeaseUntil is { } lease && status.Verdict?.Seat is not null)
        {
            // An online license: the next check-in falls 30 days before the
            // lease ends, and never before today.
            var offlineStarts = lease.AddDays(-30);
            // Example: a lease ending 45 days from today gives a check-in 15 days from today. A
            // lease ending in 10 days gives a date 20 days in the past, which is raised to today.
            var renewAt = offlineStarts < DateTime.Today ? DateTime.Today : offlineStarts;
            sb.Append(" Next check-in about ").Append(LicenseData.FormatDate(renewAt)).Append('.');
        }
        else
        {
            sb.Append(" Updates until ").Append(UpdatesUntil(status)).Append('.');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Shows the key box up front when there is no license; otherwise the
    /// activation panel moves under More options.
    /// </summary>
    private void PlaceKeyBox(bool noLicense)
    {
        if (_online is null)
        {
            return;
        }
        // A WPF element can have only one parent panel, so the panel is taken out of its current
        // host before being added to the other one.
        if (_online.Parent is Panel oldHost)
        {
            oldHost.Children.Remove(_online);
        }
        (noLicense ? _keyHost : _moreKeyHost).Children.Add(_online);
        // The default button follows where the panel is: Activate while there is no license, Close
        // otherwise, so Enter triggers only one of them.
        _keyBox.Visibility = noLicense ? Visibility.Visible : Visibility.Collapsed;
        _online.Activate.IsDefault = noLicense;
        _close.IsDefault = !noLicense;
    }

    private void ShowStatus()
    {
        // Read once and passed on, so every part of this redraw uses the same status.
        var status = _check.CurrentStatus;
        var data = status.Data;
        var trial = IsTrialFile(status);
        // Licensed here means Licensed mode that is not a trial file and has data; a trial file is
        // handled by the trial branch below.
        var licensed = status.Mode == LicenseMode.Licensed && !trial && data is not null;

        // The ribbon: a tinted rounded tile carrying the state mark, the
        // headline with its muted detail line, and the state chip.
        Brush tone;
        if (licensed)
        {
            _headline.Text = $"Licensed to {Who(data!)}";
            _headlineDetail.Text = LicensedLine(status);
            tone = Theme.Good;
            _glyph.Text = "✓";
        }
        else if (trial || status.Mode == LicenseMode.Trial)
        {
            // The headline reads "{state}. {detail}": the first sentence is
            // the headline, the rest the detail line.
            var cut = status.Headline.IndexOf(". ", StringComparison.Ordinal);
            _headline.Text = cut > 0 ? status.Headline.Substring(0, cut) : status.Headline.TrimEnd('.');
            _headlineDetail.Text = cut > 0 ? status.Headline.Substring(cut + 2) : string.Empty;
            tone = Theme.Warning;
            _glyph.Text = "i";
        }
        else
        {
            // Any other mode is drawn as not licensed, with the service's headline as the detail
            // line.
            _headline.Text = "Not licensed";
            _headlineDetail.Text = status.Headline;
            tone = Theme.Bad;
            _glyph.Text = "!";
        }
        _headlineDetail.Foreground = Theme.Muted;
        // Collapsed when empty, so no blank line sits under the headline.
        _headlineDetail.Visibility = _headlineDetail.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        _glyph.Foreground = tone;
        // A solid tone is mixed with the window background at .16 and frozen. In high contrast, or
        // when the tone is not a solid brush, the neutral Surface2 is used instead.
        _tile.Background = tone is SolidColorBrush s && !Theme.HighContrast
            ? Theme.Frozen(Theme.Mix(s.Color, ((SolidColorBrush)Theme.Background).Color, .16))
            : Theme.Surface2;
        // A trial file is in Licensed mode but is not treated as licensed here, so its chip reads
        // Trial.
        _chip.Content = Theme.Chip(licensed ? "Licensed" : status.Mode == LicenseMode.NotLicensed ? "Not licensed" : "Trial", tone);
        // A trial counts as no license, so the key box stays up front during a trial.
        PlaceKeyBox(!licensed);

        // Rows and row definitions are cleared together, because Row adds to both.
        _details.Children.Clear();
        _details.RowDefinitions.Clear();
        if (data is not null && trial)
        {
            // Expires can be read with ! here, since IsTrialFile required it to have a value.
            Row("Trial ends", LicenseData.FriendlyDate(data.Expires!.Value));
            Row("License id", data.LicenseId);
        }
        else if (data is not null)
        {
            Row("Licensee", data.Licensee);
            Row("Company", data.Organization);
            Row("Email", data.Email);
            Row("Edition", Edition(data));
            Row("Seats", data.Seats == 0 ? "Unlimited" : data.Seats.ToString(CultureInfo.InvariantCulture));
            Row("License id", data.LicenseId);
            Row("Updates until", UpdatesUntil(status));
            Row("Issued", LicenseData.FriendlyDate(data.Issued));
            // Replaces, and Notes further down, get a row only when they are not empty.
            if (data.Replaces.Length > 0)
            {
                Row("Replaces", data.Replaces);
            }
            if (status.Verdict?.SignedBy is { } key)
            {
                // A support request can say which kind of key signed it.
                Row("Signed by", (key.Role == KeyRole.Web ? "Web key " : "Offline key ") + key.KeyId);
            }
            if (data.Notes.Length > 0)
            {
                Row("Notes", data.Notes);
            }
        }
        // The trial row appears only when the mode is not Licensed, so a trial file in Licensed
        // mode shows its end date without this row.
        if (status.Trial is not null && status.Mode != LicenseMode.Licensed)
        {
            Row("Trial", status.Trial.IsNotStarted
                ? "Not started yet: it starts the first time you use a command"
                : "Started " + LicenseData.FriendlyDate(status.Trial.Started) +
                  ", last day " + LicenseData.FriendlyDate(status.Trial.LastDay));
        }
        // With no source file, the row names both folders that were searched.
        Row("License file", status.SourcePath ??
            $"None found in {_check.Service.Locations.PerUserFolder} or {_check.Service.Locations.AllUsersFolder}");
        if (data?.LeaseUntil is { } lease && status.Verdict?.Seat is not null)
        {
            // A verdict of CheckInRequired says the lease has ended; any other state says it is
            // still running.
            Row("Online lease", status.Verdict.State == LicenseState.CheckInRequired
                ? $"Ended {LicenseData.FriendlyDate(lease)}. Check in to keep using this license."
                : $"Until {LicenseData.FriendlyDate(lease)}. Renewed by itself when this computer is online.");
        }
        // The file is checked on disk on every redraw, since Install and Remove change it.
        _remove.IsEnabled = File.Exists(_check.Service.Locations.PerUserFile);

        ShowActivation(status);
        ShowLeaseWarning();
        ShowUpdateNotice();
        // The online panel is updated last, after this window's own parts have been redrawn.
        _online?.Update(status);
    }

    /// <summary>Shows the newer-version line when one is known.</summary>
    private void ShowUpdateNotice()
    {
        // Null means no newer version is known; the URL is cleared as well, so a stale Download
        // link opens nothing.
        var shown = _check.UpdateNoticeText();
        if (shown is null)
        {
            _update.Visibility = Visibility.Collapsed;
            _updateUrl = string.Empty;
            return;
        }
        _updateText.Text = shown.Text;
        _updateUrl = shown.LinkUrl;
        _updateLink.Content = shown.LinkText;
        _updateLink.ToolTip = shown.LinkUrl;
        // The Download link is hidden when the result has no URL, while the text is still shown.
        _updateLink.Visibility = shown.LinkUrl.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        _update.Visibility = Visibility.Visible;
    }

    /// <summary>The explicit, user-invoked newest-version check.</summary>
    private async Task CheckForUpdates(Button button)
    {
        // Disabled while the request runs, so a second click cannot start another check. The
        // finally block enables it again even when the await throws.
        button.IsEnabled = false;
        try
        {
            var result = await _check.CheckForUpdatesAsync();
            _updateText.Text = result.Text;
            // A result flagged as a problem is shown in the warning colour, and a normal one in
            // muted text.
            _updateText.Foreground = result.Problem ? Theme.Warning : Theme.Muted;
            _updateUrl = result.LinkUrl;
            _updateLink.Content = result.LinkText;
            _updateLink.ToolTip = result.LinkUrl;
            _updateLink.Visibility = result.LinkUrl.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            _update.Visibility = Visibility.Visible;
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    /// <summary>
    /// F1 or the Help button: opens the quick start in the browser, and when
    /// it cannot open, shows a line naming the page.
    /// </summary>
    private void OpenHelp()
    {
        // When the browser cannot be opened, the top line names the help page instead.
        if (!WebLinks.Open("https://vendor.example/help/setwise-autocad"))
        {
            SetTop("Open vendor.example/help/setwise-autocad in your browser for the quick start.", Theme.Muted);
        }
    }

    private void OpenUpdateLink()
    {
        if (_updateUrl.Length == 0)
        {
            return;
        }
        // Only absolute http or https addresses are passed to the shell; anything else returns
        // silently.
        if (!Uri.TryCreate(_updateUrl, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            return;
        }
        try
        {
            // UseShellExecute makes the system's default handler open the address.
            Process.Start(new ProcessStartInfo(_updateUrl) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // When no browser can be started, the address is shown so it can be opened by hand.
            SetTop($"Open {_updateUrl} in your browser.", Theme.Muted);
        }
    }

    /// <summary>Shows the lease warning when there is one.</summary>
    private void ShowLeaseWarning()
    {
        var warning = _check.LeaseWarningText();
        if (warning is null)
        {
            _leaseWarning.Visibility = Visibility.Collapsed;
            return;
        }
        // The hint about switching to an offline license is added only when the online panel
        // exists.
        _leaseWarning.Text = warning +
            (_online is null
                ? string.Empty
                : " Or choose Switch to an offline license below while this computer can still reach vendor.example.");
        _leaseWarning.Foreground = Theme.Warning;
        _leaseWarning.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Shows whether this computer is among the licensed computers, and the
    /// computers in the license file: this one in full, the others masked.
    /// </summary>
    private void ShowActivation(LicenseStatus status)
    {
        var computer = _check.Service.Computer;
        var verdict = status.Verdict;
        var data = status.Data;
        var sb = new StringBuilder();
        Brush brush;

        // Branches are tested in order: an unreadable code first, then no license or only a trial
        // file, then a seat found for this computer, and otherwise a license for other computers.
        if (!computer.Known)
        {
            sb.Append("This computer's code could not be read: ").Append(computer.Problem);
            brush = Theme.Bad;
        }
        else if (data is null || IsTrialFile(status))
        {
            sb.Append(_online is null
                ? "No license file is installed. The trial needs no activation."
                : "No license is installed. The trial needs no activation; enter your " +
                  "license key below once you have bought one.");
            brush = Theme.Muted;
        }
        else if (verdict?.Seat is not null)
        {
            sb.Append("Activated: this computer is listed in license ").Append(data.LicenseId);
            // The user name is added only when the seat carries one.
            if (verdict.Seat.User.Length > 0)
            {
                sb.Append(" for ").Append(verdict.Seat.User);
            }
            sb.Append('.');
            brush = Theme.Good;
        }
        else
        {
            sb.Append("Not activated: license ").Append(data.LicenseId).Append(" is for other computers. ")
              .Append(_online is null
                ? "Copy this computer's code and send it with your order number to activate it."
                : "Enter your license key below to activate this computer, or use Activate offline.");
            brush = Theme.Warning;
        }

        // The computer list is shown only for a real license, never for a trial file.
        if (data is not null && !IsTrialFile(status))
        {
            sb.Append("\nComputers in the license file: ");
            var codes = data.AllComputers();
            for (var i = 0; i < codes.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append(", ");
                }
                // Only an exact, case-sensitive match with this computer's code is shown in full;
                // every other code is masked. Example: codes [A, B] with this computer B give
                // "masked A, B (this computer)". A null code matches nothing, so every code is
                // masked.
                sb.Append(string.Equals(codes[i], computer.Code, StringComparison.Ordinal)
                    ? codes[i] + " (this computer)"
                    : ComputerCode.Mask(codes[i]));
            }
            // An empty list in the file reads "none" instead of ending in a bare colon.
            if (codes.Count == 0)
            {
                sb.Append("none");
            }
        }

        _activation.Text = sb.ToString();
        _activation.Foreground = brush;
    }

    private void CopyCode()
    {
        try
        {
            // A null code copies an empty string. COMException is what the clipboard throws when
            // it cannot be opened, for example while another process holds it.
            System.Windows.Clipboard.SetText(_check.Service.Computer.Code ?? string.Empty);
            SetResult("Copied this computer's code. Next: step 2.", Theme.Muted);
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            SetResult("The clipboard is busy; try again.", Theme.Warning);
        }
    }

    private void CopyRequest()
    {
        var status = _check.CurrentStatus;
        try
        {
            // The license id is null when there is no license data; it is passed through to
            // EmailText as it is.
            System.Windows.Clipboard.SetText(Activation.EmailText("Setwise for AutoCAD", _check.Service.Computer, status.Data?.LicenseId));
            SetResult("Copied: this computer's code and a ready-to-send activation request. Use it on the activation " +
                      "page at vendor.example, or paste it into an email to support@vendor.example with your order number.",
                      Theme.Muted);
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            SetResult("The clipboard is busy; try again.", Theme.Warning);
        }
    }

    /// <summary>
    /// Any edition not named here reads "Single License".
    /// </summary>
    private static string Edition(LicenseData d) => d.Edition switch
    {
        LicenseEdition.Founding => "Founding user (early access)",
        LicenseEdition.Firm => "Firm License",
        LicenseEdition.Site => "Site",
        LicenseEdition.Trial => "Evaluation",
        LicenseEdition.Complimentary => "Complimentary",
        _ => "Single License"
    };

    /// <summary>
    /// Needs Data to be non-null; each caller checks for that first.
    /// </summary>
    private static string UpdatesUntil(LicenseStatus status) => status.Data!.UpdatesText(status.Verdict);

    private void Row(string label, string value) =>
        Theme.DetailRow(_details, label, value, label is "License id" or "License file");

    private void Browse()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Setwise for AutoCAD license file",
            Filter = "Setwise for AutoCAD license (*.lic)|*.lic|All files (*.*)|*.*",
            CheckFileExists = true
        };
        // ShowDialog returns a nullable bool; both cancel (false) and null end here.
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        string text;
        try
        {
            var info = new FileInfo(dialog.FileName);
            // Files over 64 KiB (65,536 bytes) are refused before reading, so a large file picked
            // by mistake is never loaded.
            if (info.Length > 64 * 1024)
            {
                SetResult("That file is too large to be a license file.", Theme.Bad);
                return;
            }
            text = File.ReadAllText(dialog.FileName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SetResult($"The file could not be read: {ex.Message}", Theme.Bad);
            return;
        }
        // Only the file name, not the full path, is passed on for the log lines.
        Install(text, Path.GetFileName(dialog.FileName));
    }

    private void Install(string text, string what)
    {
        // Empty or whitespace-only text is refused before anything is written.
        if (string.IsNullOrWhiteSpace(text))
        {
            SetResult("Paste the license text first, or browse for the file.", Theme.Warning);
            return;
        }
        // Remembered before the install, for the restore notice below.
        var perUser = _check.Service.Locations.PerUserFile;
        // Taken before Install, which may write the per-user file; it decides whether the message
        // below mentions the kept .bak file.
        var hadPerUser = File.Exists(perUser);
        LicenseVerdict verdict;
        try
        {
            // Only IO and access errors are caught; any other exception is not handled in this
            // method.
            verdict = _check.Service.Install(text);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The per-user folder is not writable (a managed machine). Name
            // the place and say what to do, instead of an unhandled crash.
            Log.Error("License install", ex);
            SetResult(
                $"The license could not be saved to {_check.Service.Locations.PerUserFile}: {ex.Message}",
                Theme.Bad);
            return;
        }
        // Refresh and redraw come before the result message, so the view reflects the files
        // whatever the verdict.
        _check.Refresh();
        ShowStatus();
        switch (verdict.State)
        {
            // Only a valid license clears the paste box and reaches the thank-you message.
            case LicenseState.Valid:
                Log.Info($"License installed: {verdict.File.Data.LicenseId}");
                _paste.Clear();
                SetResult("License installed. Thank you!", Theme.Good);
                break;
            // Refused licenses leave the paste box as it is, so the text can be checked and tried
            // again.
            case LicenseState.Invalid:
                Log.Warn($"License refused from {what}: {verdict.Message}");
                SetResult($"Not installed: {verdict.Message}", Theme.Bad);
                break;
            case LicenseState.OtherComputer:
                Log.Warn($"License for other computers refused from {what}: {verdict.File.Data.LicenseId}");
                SetResult($"Not installed: {verdict.Message}", Theme.Bad);
                break;
            // Any other state means the file was saved but does not cover this build; the paste
            // box is cleared, since the text is now on disk.
            default:
                Log.Info($"License installed but does not cover this build: {verdict.File.Data.LicenseId}");
                _paste.Clear();
                // Say where the previous license file was kept.
                var keptPrevious = hadPerUser
                    ? $" Your previous license file is kept as {Path.GetFileName(perUser)}.bak in {Path.GetDirectoryName(perUser)}."
                    : string.Empty;
                SetResult($"Saved, but it does not cover this version: {verdict.Message}{keptPrevious}", Theme.Warning);
                break;
        }
    }

    private void Remove()
    {
        // The removal goes ahead only when the message window returns "Do"; any other answer,
        // including closing it, returns.
        if (MessageWindow.Show(this, IntPtr.Zero, PopupTexts.RemoveLicense(_check.Service.Locations.PerUserFolder)) != "Do")
        {
            return;
        }
        try
        {
            _check.Service.RemovePerUser();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SetResult($"The license file could not be removed: {ex.Message}", Theme.Bad);
            return;
        }
        // Refresh and redraw come before the message, so the Remove button disables itself once
        // the file is gone.
        _check.Refresh();
        ShowStatus();
        SetResult("Your license file was removed.", Theme.Muted);
    }

    private void CopyDetails()
    {
        var status = _check.CurrentStatus;
        var copyDetails = new StringBuilder();
        // One line per fact, in a fixed order: build, test-build warning, status, license,
        // computer code, check result, file.
        copyDetails.AppendLine($"Setwise for AutoCAD {status.Build.VersionText} (released {LicenseData.FormatDate(status.Build.ReleaseDate)}) in {_hostName}");
        if (!_check.Service.AcceptsLicenses)
        {
            copyDetails.AppendLine("Test build: licenses not accepted. This build has no production license key, " +
                                   "so no license file can be installed; it runs on the trial only. Do not distribute it.");
        }
        copyDetails.AppendLine($"Status: {status.Mode}. {status.Headline}");
        if (status.Data is not null)
        {
            copyDetails.AppendLine($"License: {status.Data.LicenseId}, {LicenseData.EditionText(status.Data.Edition)}, {status.Data.Licensee}, {status.Data.Organization}");
            copyDetails.AppendLine($"Updates until: {UpdatesUntil(status)}");
        }
        // When the code is unavailable, the line carries the reason given by the computer object
        // instead.
        copyDetails.AppendLine($"This computer's code: {_check.Service.Computer.Code ?? $"not available ({_check.Service.Computer.Problem})"}");
        if (status.Verdict is not null)
        {
            copyDetails.AppendLine($"License check: {status.Verdict.State}" +
                                   (status.Verdict.SignedBy is { } key
                                       ? $", signed by the {key.Role.ToString().ToLowerInvariant()} key {key.KeyId}"
                                       : string.Empty));
        }
        copyDetails.AppendLine($"File: {status.SourcePath ?? "none"}");
        try
        {
            // Shown on the top line, because the support button sits near the top and the lower
            // message line may be hidden under More options.
            System.Windows.Clipboard.SetText(copyDetails.ToString());
            SetTop("Details copied. Paste them into an email to support.", Theme.Muted);
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            SetTop("The clipboard is busy; try again.", Theme.Warning);
        }
    }

    private void OpenFolder(string folder)
    {
        try
        {
            Directory.CreateDirectory(folder); // a fresh evaluation may not have written yet
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SetTop($"The folder could not be opened: {ex.Message}", Theme.Bad);
            return;
        }
        // WebLinks.OpenFolder returns false when the folder cannot be shown; the path is then
        // named so it can be found by hand.
        if (!WebLinks.OpenFolder(folder))
        {
            SetTop($"The folder could not be opened. It is {folder}.", Theme.Bad);
        }
    }

    /// <summary>
    /// Nothing clears this line apart from the next SetResult, so a message stays until another
    /// step replaces it.
    /// </summary>
    private void SetResult(string text, Brush brush)
    {
        _result.Text = text;
        _result.Foreground = brush;
    }

    private void SetTop(string text, Brush brush)
    {
        // Like SetResult, but for the top line; each new message replaces the last one.
        _topResult.Text = text;
        _topResult.Foreground = brush;
    }
}
