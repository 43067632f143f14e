/*
 * Drives the online license actions: activating a key, renewing the lease, releasing this
 * computer, and switching to an offline license file. Each button handler checks the shared _busy
 * flag, then hands its OnlineLicensing call to Run. Run disables the inputs, runs the call on a
 * worker thread, and on every outcome re-enables them, refreshes the license check and calls the
 * owner's refresh callback. Handlers then colour the returned message by its kind, and failures
 * can open the offline section through the revealOffline callback. Update is called from outside
 * with the current LicenseStatus, and it shows only the actions that apply.
 */
#nullable enable

using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using RevitTools.Core.Diagnostics;
using RevitTools.Core.Licensing;
using RevitTools.Core.Licensing.Online;
using RevitTools.Core.Popups;

namespace RevitTools.Ui.Windows;

/// <summary>
/// The online activation section of the License window: type the key from the
/// order email and Activate. It can also renew the lease, move the license to
/// another computer, switch to an offline license, and open offline activation.
/// </summary>
internal sealed class OnlineActivationPanel : StackPanel
{
    /// <summary>
    /// Used as the Buy button's tooltip, as the target handed to the shell, and in the fallback
    /// text when it cannot be opened.
    /// </summary>
    public const string BuyPage = "https://velvifen.com/pricing";

    private readonly FileLicenseCheck _check;
    private readonly string _product;
    /// <summary>
    /// Called after every online call ends, whatever the result, so the owner can redraw from the
    /// refreshed license.
    /// </summary>
    private readonly Action _refresh;
    /// <summary>
    /// Called with false from the Activate offline button, and with true after a failed call that
    /// offers offline or an exception in Run.
    /// </summary>
    private readonly Action<bool> _revealOffline;
    private readonly TextBox _key;
    private readonly StackPanel _nameRow;
    private readonly TextBox _name;
    private readonly Grid _keyRow;
    private readonly Grid _nameLine;
    private readonly TextBlock _result;
    private readonly Button _checkIn;
    private readonly Button _move;
    private readonly Button _convert;
    private readonly Button _buy;
    /// <summary>
    /// Set only inside Run. Every handler returns at once while it is true, so a second click
    /// cannot start another request while one is in flight.
    /// </summary>
    private bool _busy;

    public OnlineActivationPanel(FileLicenseCheck check, string product, Action refresh, Action<bool> revealOffline)
    {
        _check = check;
        _product = product;
        _refresh = refresh;
        _revealOffline = revealOffline;

        Children.Add(Theme.Section("Enter license key"));
        Children.Add(Theme.Hint(
            "Enter the license key from your order email. "
            + _product
            + " sends the key, this computer's code, the product and its version to velvifen.com, "
            + "and installs the license file it gets back. Nothing else is sent."));

        _key = new TextBox { VerticalContentAlignment = VerticalAlignment.Center, MinHeight = 30 };
        _keyRow = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        _keyRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _keyRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _key.FontFamily = Theme.MonoFont;
        _key.ToolTip = "Your license key, for example ABCDE-FGHJK-MNPQR-STVWX";
        AutomationProperties.SetName(_key, "License key");

        StackPanel keyBox = new();
        keyBox.Children.Add(Theme.Label("License key"));
        keyBox.Children.Add(_key);

        // Created before the name row so ShowNameRow can move this same button between the key row
        // and the name line.
        Activate = Theme.Button("Activate", primary: true);
        Activate.VerticalAlignment = VerticalAlignment.Bottom;
        Activate.Click += async (_, _) => await OnActivate();
        // The column is an attached property stored on the button. It therefore also lands in the
        // Auto column of _nameLine when moved there.
        Grid.SetColumn(Activate, 1);

        _keyRow.Children.Add(keyBox);
        _keyRow.Children.Add(Activate);
        Children.Add(_keyRow);

        _name = new TextBox { VerticalContentAlignment = VerticalAlignment.Center, MinHeight = 30 };
        AutomationProperties.SetName(_name, "Your name");
        // Starts collapsed. OnActivate opens it only after a NeedsUserName answer.
        _nameRow = new StackPanel { Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed };
        _nameRow.Children.Add(Theme.Label("Your name"));
        _nameLine = new Grid();
        _nameLine.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _nameLine.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _nameLine.Children.Add(_name);
        _nameRow.Children.Add(_nameLine);
        _nameRow.Children.Add(Theme.Hint(
            "A firm license names each user. Your name is sent with the key and shown to your "
            + "firm's license contact."));
        Children.Add(_nameRow);

        _result = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        Children.Add(_result);

        WrapPanel actions = new() { Margin = new Thickness(-8, 4, 0, 0) };
        Button offline = Theme.SmallButton("Activate offline");
        offline.ToolTip = "Get a license file with this computer's code instead, from the "
                          + "activation page or by email.";
        offline.Click += (_, _) => _revealOffline(false);
        _checkIn = Theme.SmallButton("Check in now");
        _checkIn.ToolTip = "Renews the online lease of this computer's license now. "
                           + _product + " also does this by itself.";
        _checkIn.Click += async (_, _) => await OnCheckIn();
        _move = Theme.SmallButton("Move this license to another computer");
        _move.ToolTip = "Releases this computer so you can activate the license on another one. "
                        + "Up to 2 moves in 12 months.";
        _move.Click += async (_, _) => await OnMove();
        _convert = Theme.SmallButton("Switch to an offline license");
        _convert.ToolTip = "Replaces this computer's online license with an offline license "
                           + "file that never needs a check-in. For a computer IT sets to "
                           + "offline only, or a network that blocks velvifen.com.";
        _convert.Click += async (_, _) => await OnConvert();
        _buy = Theme.SmallButton("Buy a license");
        _buy.ToolTip = BuyPage;
        _buy.Click += (_, _) => OpenBuyPage();
        actions.Children.Add(offline);
        actions.Children.Add(_checkIn);
        actions.Children.Add(_move);
        actions.Children.Add(_convert);
        actions.Children.Add(_buy);
        Children.Add(actions);
    }

    public Button Activate { get; }

    public void Update(LicenseStatus status)
    {
        // Check-in only for a licence with a lease; move and convert to
        // offline only when that licence is the per-user file as well.
        // Offline activation stays visible everywhere.
        bool lease = status.Verdict?.Seat != null && status.Data?.LeaseUntil != null;
        // True only when the status was read from the per-user file path, compared without case.
        // Example: a leased license read from another path shows Check in now but hides Move and
        // Switch.
        bool machine = string.Equals(
            status.SourcePath, _check.Service.Locations.PerUserFile,
            StringComparison.OrdinalIgnoreCase);
        _checkIn.Visibility = lease ? Visibility.Visible : Visibility.Collapsed;
        _move.Visibility = lease && machine ? Visibility.Visible : Visibility.Collapsed;
        _convert.Visibility = lease && machine ? Visibility.Visible : Visibility.Collapsed;
        // Paid users see their licence, not the sales page.
        _buy.Visibility = status.Mode == LicenseMode.Licensed
            && status.Data?.Edition != LicenseEdition.Complimentary
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    /// <summary>
    /// Shared by Run for progress text and by every handler for the outcome. The last call wins, so
    /// the handler's result replaces Run's working text.
    /// </summary>
    public void Show(string text, Brush brush)
    {
        _result.Text = text;
        _result.Foreground = brush;
    }

    private async Task OnActivate()
    {
        if (_busy)
        {
            return;
        }

        // The key and name are read here on the UI thread and captured, because the lambda given
        // to Run executes on a worker thread.
        string key = _key.Text;
        // After a MustConfirmName answer the row is open and the name is
        // sent with the key.
        string? name = _nameRow.Visibility == Visibility.Visible ? _name.Text : null;
        // With the name row open and the name blank, it stops before any request, so round two
        // never sends an empty name.
        if (_nameRow.Visibility == Visibility.Visible && string.IsNullOrWhiteSpace(name))
        {
            Show("Type your name, then click Activate.", Theme.Warning);
            _name.Focus();
            return;
        }

        // A null result means Run caught an exception and has already shown a message, so nothing
        // more is shown here.
        OnlineResult? result = await Run(
            "Connecting to velvifen.com...",
            online => online.ActivateAsync(key, name));
        if (result is null)
        {
            return;
        }

        switch (result.Kind)
        {
            case OnlineResultKind.Done:
                // Clearing the key and closing the name row returns the panel to its first-round
                // layout. The message is green only for a Valid verdict, otherwise amber.
                _key.Clear();
                ShowNameRow(false);
                Show(result.Message,
                    result.Verdict?.State == LicenseState.Valid ? Theme.Good : Theme.Warning);
                break;
            case OnlineResultKind.NeedsUserName:
                // Round two: ask for the name and send it with the key.
                ShowNameRow(true);
                Show("Type your name, then click Activate.", Theme.Warning);
                _name.Focus();
                break;
            default:
                ShowFailure(result);
                break;
        }
    }

    /// <summary>The name row under the key asks for round two.</summary>
    private void ShowNameRow(bool show)
    {
        _nameRow.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        // The button sits beside whichever field the click answers to.
        Grid from = show ? _keyRow : _nameLine;
        Grid to = show ? _nameLine : _keyRow;
        // Both checks make the move repeatable: calling with the current state leaves the button
        // in place instead of adding it to a second parent, which WPF does not allow.
        if (from.Children.Contains(Activate))
        {
            from.Children.Remove(Activate);
        }

        if (!to.Children.Contains(Activate))
        {
            to.Children.Add(Activate);
        }
    }

    private async Task OnCheckIn()
    {
        if (_busy)
        {
            return;
        }

        // NothingToDo is shown in the muted colour as information, not routed to ShowFailure.
        OnlineResult? result = await Run(
            "Checking in with velvifen.com...", online => online.CheckInAsync(false));
        if (result is null)
        {
            return;
        }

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

        Window? window = Window.GetWindow(this);
        string text = _product
                      + " tells velvifen.com to release this computer, then removes the license from it. "
                      + "Then enter the same license key on the other computer. "
                      + "Each user can move a license 2 times in 12 months.";
        // Confirmation comes first because releasing removes the license from this computer.
        // Declining returns before _busy is set or any request is made.
        if (!MessageWindow.Confirm(
                window, "Move this license to another computer?", text,
                "Move license", "Not now", destructive: true,
                kind: PopupKind.Question, product: _product))
        {
            return;
        }

        OnlineResult? result = await Run(
            "Releasing this computer...", online => online.DeactivateAsync());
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

        Window? window = Window.GetWindow(this);
        string text = _product
                      + " asks velvifen.com for a license file for this computer that never "
                      + "needs a check-in, and installs it. Your current license file is kept as "
                      + "Setwise.lic.bak. "
                      + "An offline license file stays on this computer: to move it to another "
                      + "computer later, email support@velvifen.com.";
        // Unlike the move prompt, this one is not marked destructive. Its text tells the user that
        // the current file is kept as a backup.
        if (!MessageWindow.Confirm(
                window, "Switch to an offline license?", text,
                "Switch to offline", "Not now", false,
                kind: PopupKind.Question, product: _product))
        {
            return;
        }

        OnlineResult? result = await Run(
            "Getting an offline license file from velvifen.com...",
            online => online.ConvertToOfflineAsync());
        if (result is null)
        {
            return;
        }

        if (result.Kind == OnlineResultKind.Done)
        {
            Show(result.Message,
                result.Verdict?.State == LicenseState.Valid ? Theme.Good : Theme.Warning);
        }
        else
        {
            ShowFailure(result);
        }
    }

    /// <summary>
    /// OfferOffline chooses between two outcomes. One is an amber message with directions to
    /// offline activation plus revealing that section. The other is the server's message alone in
    /// the bad colour.
    /// </summary>
    private void ShowFailure(OnlineResult result)
    {
        if (result.OfferOffline)
        {
            Show(result.Message + " Activate offline instead: copy this computer's code below and "
                 + "get a license file from the activation page at velvifen.com or by email "
                 + "from support@velvifen.com.",
                Theme.Warning);
            _revealOffline(true);
        }
        else
        {
            Show(result.Message, Theme.Bad);
        }
    }

    /// <summary>
    /// Shared wrapper for every network action. After the await, execution resumes on the UI thread
    /// through the WPF dispatcher, so the caller can touch controls with the result.
    /// </summary>
    private async Task<OnlineResult?> Run(string working, Func<OnlineLicensing, Task<OnlineResult>> action)
    {
        _busy = true;
        SetEnabled(false);
        Show(working, Theme.Muted);
        try
        {
            OnlineLicensing online = _check.Online;
            // The action runs on a thread-pool thread so the window stays responsive. The
            // OnlineLicensing instance is fetched on the UI thread first.
            return await Task.Run(() => action(online));
        }
        catch (Exception ex)
        {
            // Any exception, not only network ones, is logged and reported as unreachable, and the
            // offline section is revealed. Returning null tells the handler to stop.
            Log.Error("Online licensing", ex);
            Show("Could not reach velvifen.com.", Theme.Bad);
            _revealOffline(true);
            return null;
        }
        finally
        {
            // Runs after success, failure and exception alike, so the inputs never stay disabled.
            // The check is refreshed before the owner's callback runs.
            _busy = false;
            SetEnabled(true);
            _check.Refresh();
            _refresh();
        }
    }

    /// <summary>
    /// The Activate offline and Buy buttons are not in this list, so they stay usable while a
    /// request runs.
    /// </summary>
    private void SetEnabled(bool enabled)
    {
        Activate.IsEnabled = enabled;
        _checkIn.IsEnabled = enabled;
        _move.IsEnabled = enabled;
        _convert.IsEnabled = enabled;
        _key.IsEnabled = enabled;
        _name.IsEnabled = enabled;
    }

    private void OpenBuyPage()
    {
        try
        {
            // UseShellExecute hands the address to the shell so the default browser opens it.
            // Without it, .NET would try to start the address as a program.
            Process.Start(new ProcessStartInfo(BuyPage) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            // If the shell cannot open the page, the address is shown in the result line instead,
            // so the user can enter it in a browser.
            Show("Open " + BuyPage + " in your browser to buy a license.", Theme.Muted);
        }
    }
}
