/*
 * Starts one background online-licensing task per process and logs, rather than throws, any
 * failure. It returns early when the offline switch is set or a task is already stored in
 * OnlineBackground.Current; otherwise it builds a task that reads the online part of the current
 * license and attaches a completion handler that logs the result and refreshes that license. It
 * then stores the task and starts it.
 */
using System;
using RevitTools.Core.Diagnostics;
using RevitTools.Core.Licensing.Online;

namespace RevitTools.Core.Licensing
{
    /// <summary>
    /// Starts the background online licensing task for the process, at most once per process
    /// and never blocking; does nothing when online licensing is switched off.
    /// </summary>
    public static class OnlineStartup
    {
        public static void Start()
        {
            try
            {
                if (OfflineSwitch.IsSet())
                {
                    Log.Info("Online licensing is off on this computer (IT setting "
                        + @"SOFTWARE\VelviFen\Setwise\Offline or SELFSAME_OFFLINE): no network calls.");
                    return;
                }
                if (OnlineBackground.Current != null)
                {
                    return;
                }
                OnlineBackground task = new OnlineBackground(() =>
                {
                    // Evaluated when the task calls it; yields null when License.Current is not a
                    // FileLicenseCheck.
                    return (License.Current as FileLicenseCheck)?.Online;
                });
                task.Completed += result =>
                {
                    Log.Info("Online licensing (background): " + result.Kind
                        + (result.Message.Length > 0 ? " - " + result.Message : string.Empty));
                    (License.Current as FileLicenseCheck)?.Refresh();
                };
                // Stored before Start so a later call to this method sees a task and returns
                // early.
                OnlineBackground.Current = task;
                task.Start();
            }
            catch (Exception ex)
            {
                Log.Error("Online licensing startup", ex);
            }
        }
    }
}
