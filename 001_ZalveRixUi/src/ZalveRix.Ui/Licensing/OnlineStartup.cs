using ZalveRix.Core.Licensing.Online;
using ZalveRix.Ui.Diagnostics;

namespace ZalveRix.Ui.Licensing;

/// <summary>
/// The plugin's online-licensing startup wiring: starts the checking round on the shared background clock. The IT
/// off switch (SELFSAME_OFFLINE, or the machine policy source on Windows) keeps it off entirely.
/// </summary>
public static class OnlineStartup
{
    /// <summary>Starts online licensing for this session; safe to call more than once, and never throws into the plugin's startup.</summary>
    public static void Start()
    {
        try
        {
            // The off switch is checked first, so when it is on, no background clock is created at
            // all.
            if (OfflineSwitch.IsSet())
            {
                Log.Info("Online licensing is off on this computer (IT setting SOFTWARE\\VelviFen\\SetwiseAutoCAD\\Offline or SELFSAME_OFFLINE): no network calls.");
                return;
            }

            // A clock already installed means this has already run; a repeated call returns here.
            if (OnlineBackground.Current is not null) { return; }

            // The check behind the one clock: whatever the current one is, so a replaced check is found at each tick.
            var background = new OnlineBackground(() => (License.Current as FileLicenseCheck)?.Online);
            background.Completed += result =>
            {
                Log.Info("Online licensing (background): " + result.Kind + (result.Message.Length > 0 ? " - " + result.Message : string.Empty));

                // A finished round lets the next check recompute rather than reuse a verdict this process memorised earlier.
                (License.Current as FileLicenseCheck)?.Refresh();
            };
            // Installed before Start, so the Status getter can poke it as soon as it exists.
            OnlineBackground.Current = background;
            background.Start();
        }
        catch (Exception ex)
        {
            Log.Error("Online licensing startup", ex);
        }
    }
}
