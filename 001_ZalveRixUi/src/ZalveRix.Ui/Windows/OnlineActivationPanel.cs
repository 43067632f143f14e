/*
 * Builds a panel that activates a license key with the online licensing server and manages an
 * online license afterwards. Each action handler checks the shared _busy flag, then passes one
 * OnlineLicensing call to Run. Run executes that call on a worker thread while the inputs are
 * disabled, and the handler turns the returned OnlineResult into a coloured message. When Run
 * finishes it always refreshes the license check and calls the host's refresh callback. The host
 * is expected to feed the new status back through Update, which decides which action buttons
 * appear. Failures that offer it, and any exception, call the offline callback with true, while
 * the "Activate offline" button calls it with false.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using ZalveRix.Core.Licensing;
using ZalveRix.Core.Licensing.Online;
using ZalveRix.Ui.Licensing;

namespace ZalveRix.Ui.Windows;

/// <summary>
/// Online activation: the key from the order email goes to velvifen.com, and the license file it
/// sends back is installed. On a failure the offline flow is offered.
/// </summary>
internal sealed class OnlineActivationPanel : StackPanel
{
    /// <summary>The public pricing page, for a PC with no seat at all.</summary>
    public const string BuyPage = "https://velvifen.com/pricing";

    /// <summary>
    /// Shared with the host: Run reads its Online object and calls Refresh on it after every
    /// operation.
    /// </summary>
    private readonly FileLicenseCheck _check;
    private readonly string _product;
    private readonly Action _refresh;
    /// <summary>
    /// The flag passed is true on a failed or unreachable call and false when the user asks for
    /// offline activation directly.
    /// </summary>
    private readonly Action<bool> _revealOffline;

    // The key row. The Activate button rides this row and moves to the name row when a firm asks
    // for the user's name.
    private readonly TextBox _key = new() { VerticalContentAlignment = VerticalAlignment.Center, MinHeight = 30 };
    /// <summary>
    /// Collapsed until the server reports that the key needs a user name; OnActivate reads this
    /// visibility to decide whether to send a name at all.
    /// </summary>
    private readonly StackPanel _nameRow = new() { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 8, 0, 0) };
    private readonly TextBox _name = new() { VerticalContentAlignment = VerticalAlignment.Center, MinHeight = 30 };
    /// <summary>
    /// Both rows are two-column grids whose second column sizes to content, so Activate keeps its
    /// column 1 placement after ShowNameRow moves it.
    /// </summary>
    private readonly Grid _keyRow;
    private readonly Grid _nameLine;
    private readonly TextBlock _result = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    private readonly Button _checkIn;
    private readonly Button _move;
    private readonly Button _convert;
    private readonly Button _buy;
    /// <summary>
    /// Set only inside Run, so a second click while a call is in flight returns at once instead of
    /// starting another request.
    /// </summary>
    private bool _busy;

    public OnlineActivationPanel(FileLicenseCheck check, string product, Action refresh, Action<bool> revealOffline)
    {
        _check = check;
        _product = product;
        _refresh = refresh;
        _revealOffline = revealOffline;

        Children.Add(Theme.Section("Enter license key"));
        Children.Add(Theme.Hint($"Enter the license key from your order email. {_product} sends the key, this computer's code, the product and its version to velvifen.com, and installs the license file it gets back. Nothing else is sent."));

        _keyRow = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        _keyRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _keyRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _key.FontFamily = Theme.MonoFont;
        _key.ToolTip = "Your license key, for example ABCDE-FGHJK-MNPQR-STVWX";
        AutomationProperties.SetName(_key, "License key");
        var keyColumn = new StackPanel();
        keyColumn.Children.Add(Theme.Label("License key"));
        keyColumn.Children.Add(_key);
        // Public so the host can reach the button, for example to make it the default or to focus
        // it.
        Activate = Theme.Button("Activate", true);
        Activate.VerticalAlignment = VerticalAlignment.Bottom;
        // The async lambda awaits the handler, so OnActivate's own code runs on the UI thread; Run
        // moves only the network call off it.
        Activate.Click += async (s, e) => await OnActivate();
        Grid.SetColumn(Activate, 1);
        _keyRow.Children.Add(keyColumn);
        _keyRow.Children.Add(Activate);
        Children.Add(_keyRow);

        AutomationProperties.SetName(_name, "Your name");
        _nameRow.Children.Add(Theme.Label("Your name"));
        _nameLine = new Grid();
        _nameLine.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _nameLine.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _nameLine.Children.Add(_name);
        _nameRow.Children.Add(_nameLine);
        _nameRow.Children.Add(Theme.Hint("A firm license names each user. Your name is sent with the key and shown to your firm's license contact."));
        Children.Add(_nameRow);

        Children.Add(_result);

        var actions = new WrapPanel { Margin = new Thickness(-8, 4, 0, 0) };
        var offline = Theme.SmallButton("Activate offline");
        offline.ToolTip = "Get a license file with this computer's code instead, from the activation page or by email.";
        offline.Click += (s, e) => _revealOffline(false);
        _checkIn = Theme.SmallButton("Check in now");
        _checkIn.ToolTip = $"Renews the online lease of this computer's license now. {_product} also does this by itself.";
        _checkIn.Click += async (s, e) => await OnCheckIn();
        _move = Theme.SmallButton("Move this license to another computer");
        _move.ToolTip = "Releases this computer so you can activate the license on another one. Up to 2 moves in 12 months.";
        _move.Click += async (s, e) => await OnMove();
        _convert = Theme.SmallButton("Switch to an offline license");
        _convert.ToolTip = "Replaces this computer's online license with an offline license file that never needs a check-in. For a computer IT sets to offline only, or a network that blocks velvifen.com.";
        _convert.Click += async (s, e) => await OnConvert();
        _buy = Theme.SmallButton("Buy a license");
        _buy.ToolTip = BuyPage;
        _buy.Click += (s, e) => OpenBuyPage();

        // The Buy and offline buttons are never disabled by SetEnabled, so they stay usable during
        // a call.
        foreach (var button in new[] { offline, _checkIn, _move, _convert, _buy })
        {
            button.Margin = new Thickness(8, 0, 0, 4);
            actions.Children.Add(button);
        }
        Children.Add(actions);
    }

    public Button Activate { get; }

    public void Update(LicenseStatus status)
    {
        // Counts as online only when the verdict names a seat and the license data carries a lease
        // end; either missing hides every lease action.
        var online = status.Verdict?.Seat != null && status.Data?.LeaseUntil != null;
        // Move and convert are shown only for a license installed at the per-user file location,
        // compared without case.
        var local = string.Equals(status.SourcePath, _check.Service.Locations.PerUserFile, StringComparison.OrdinalIgnoreCase);

        _checkIn.Visibility = online ? Visibility.Visible : Visibility.Collapsed;
        _move.Visibility = online && local ? Visibility.Visible : Visibility.Collapsed;
        _convert.Visibility = online && local ? Visibility.Visible : Visibility.Collapsed;
        // Buy shows for any mode other than Licensed, and also for a licensed Trial edition.
        _buy.Visibility = status.Mode != LicenseMode.Licensed || status.Data?.Edition == LicenseEdition.Trial
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    public void Show(string text, Brush brush)
    {
        _result.Text = text;
        _result.Foreground = brush;
    }

    /// <summary>Shows the name field next to the key once a firm's license has been found to need it.</summary>
    private void ShowNameRow(bool show)
    {
        // Moves Activate into the name line when showing the row, and back into the key row when
        // hiding it.
        _nameRow.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        var from = show ? _keyRow : _nameLine;
        var to = show ? _nameLine : _keyRow;
        // A WPF element can have only one parent, so Activate must leave its old grid before it is
        // added to the new one; the Contains checks make repeated calls with the same value
        // harmless.
        if (from.Children.Contains(Activate))
        {
            from.Children.Remove(Activate);
        }
        if (!to.Children.Contains(Activate))
        {
            to.Children.Add(Activate);
        }
    }

    private async Task OnActivate()
    {
        if (_busy)
        {
            return;
        }

        var key = _key.Text;
        // The name is null unless the name row is visible, so the first attempt goes out with the
        // key alone.
        var name = _nameRow.Visibility == Visibility.Visible ? _name.Text : null;
        // A blank or whitespace-only name is rejected before any network call.
        if (_nameRow.Visibility == Visibility.Visible && string.IsNullOrWhiteSpace(name))
        {
            Show("Type your name, then click Activate.", Theme.Warning);
            _name.Focus();
            return;
        }

        var result = await Run("Connecting to velvifen.com...", online => online.ActivateAsync(key, name));
        // Null means Run caught an exception and has already shown the error and revealed the
        // offline flow.
        if (result is null)
        {
            return;
        }

        switch (result.Kind)
        {
            // Success clears the key and hides the name row again. A result that still is not
            // Valid is shown as a warning rather than as good.
            case OnlineResultKind.Done:
                _key.Clear();
                ShowNameRow(false);
                Show(result.Message, result.Verdict?.State == LicenseState.Valid ? Theme.Good : Theme.Warning);
                break;
            // The server asked for a name: the row appears and the user must click Activate again,
            // this time sending the name with the key.
            case OnlineResultKind.NeedsUserName:
                ShowNameRow(true);
                Show("Type your name, then click Activate.", Theme.Warning);
                _name.Focus();
                break;
            default:
                ShowFailure(result);
                break;
        }
    }

    private async Task OnCheckIn()
    {
        if (_busy)
        {
            return;
        }

        // The false argument is passed through unchanged to CheckInAsync.
        var result = await Run("Checking in with velvifen.com...", online => online.CheckInAsync(false));
        if (result is null)
        {
            return;
        }

        // NothingToDo is shown muted rather than as a failure.
        if (result.Kind == OnlineResultKind.Done)
        {
            Show(result.Message, Theme.Good);
        }
        else if (result.Kind == OnlineResultKind.NothingToDo)
        {
            Show("This license does not need a check-in.", Theme.Muted);
        }
        else
        {
            ShowFailure(result);
        }
    }

    private async Task OnMove()
    {
        if (_busy)
        {
            return;
        }

        // Any answer other than "Do" leaves without contacting the server.
        var answer = MessageWindow.Show(Window.GetWindow(this), IntPtr.Zero,
            new DialogSpec(ZalveRix.Ui.Hosting.PopupTexts.MoveLicense(_product, "velvifen.com")) { Title = _product });
        if (answer != "Do")
        {
            return;
        }

        var result = await Run("Releasing this computer...", online => online.DeactivateAsync());
        if (result is null)
        {
            return;
        }

        if (result.Kind == OnlineResultKind.Done)
        {
            Show(result.Message, Theme.Good);
        }
        else
        {
            ShowFailure(result);
        }
    }

    private async Task OnConvert()
    {
        if (_busy)
        {
            return;
        }

        var answer = MessageWindow.Show(Window.GetWindow(this), IntPtr.Zero,
            new DialogSpec(ZalveRix.Ui.Hosting.PopupTexts.ConvertToOffline(_product, "velvifen.com", "support@velvifen.com")) { Title = _product });
        if (answer != "Do")
        {
            return;
        }

        var result = await Run("Getting an offline license file from velvifen.com...", online => online.ConvertToOfflineAsync());
        if (result is null)
        {
            return;
        }

        if (result.Kind == OnlineResultKind.Done)
        {
            // As with activation, a finished conversion whose verdict is not Valid is shown as a
            // warning.
            Show(result.Message, result.Verdict?.State == LicenseState.Valid ? Theme.Good : Theme.Warning);
        }
        else
        {
            ShowFailure(result);
        }
    }

    /// <summary>
    /// Shows the failure as a warning with offline instructions when the result offers offline
    /// activation, and reveals that flow; otherwise it shows only the server's message, as an
    /// error.
    /// </summary>
    private void ShowFailure(OnlineResult result)
    {
        if (result.OfferOffline)
        {
            Show(result.Message + " Activate offline instead: copy this computer's code below and get a license file from the activation page at velvifen.com or by email from support@velvifen.com.", Theme.Warning);
            _revealOffline(true);
        }
        else
        {
            Show(result.Message, Theme.Bad);
        }
    }

    /// <summary>
    /// Returns the action's result, or null after an exception. Every handler returns early on
    /// null, so the catch block owns the error message for that case.
    /// </summary>
    private async Task<OnlineResult?> Run(string working, Func<OnlineLicensing, Task<OnlineResult>> action)
    {
        // The status text is set before the await so the user sees the working message while the
        // call runs.
        _busy = true;
        SetEnabled(false);
        Show(working, Theme.Muted);
        try
        {
            // The Online object is read here on the UI thread; only the call itself runs inside
            // Task.Run.
            var online = _check.Online;
            return await Task.Run(() => action(online));
        }
        catch (Exception ex)
        {
            // Any exception is logged and reported as the server being unreachable, whatever its
            // cause.
            Diagnostics.Log.Error("Online licensing", ex);
            Show("Could not reach velvifen.com.", Theme.Bad);
            _revealOffline(true);
            return null;
        }
        finally
        {
            // Runs on success, failure and exception alike, so controls are re-enabled and both
            // the license state and the host view are refreshed after every attempt.
            _busy = false;
            SetEnabled(true);
            _check.Refresh();
            _refresh();
        }
    }

    private void SetEnabled(bool enabled)
    {
        Activate.IsEnabled = enabled;
        _checkIn.IsEnabled = enabled;
        _move.IsEnabled = enabled;
        _convert.IsEnabled = enabled;
        _key.IsEnabled = enabled;
        _name.IsEnabled = enabled;
    }

    /// <summary>
    /// Opens the pricing page in the default browser; if the shell cannot start it, the address is
    /// shown as a muted message instead.
    /// </summary>
    private void OpenBuyPage()
    {
        try
        {
            // UseShellExecute is needed for the system to open a web address with the default
            // browser instead of treating it as an executable.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(BuyPage) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Show($"Open {BuyPage} in your browser to buy a license.", Theme.Muted);
        }
    }
}
