using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZalveRix.Ui.Hosting;
using ZalveRix.Ui.Licensing;

namespace ZalveRix.Ui.Windows;

// LicenseIcon exposes the licence picture drawn by Icons.
public static class LicenseIcon
{
    // The licence icon as a vector image.
    public static ImageSource Vector()
    {
        // Follows Theme.IconTone, whereas the one-argument Bitmap always uses the light tone.
        return Icons.Vector(IconKind.License);
    }

    // A frozen bitmap of the licence icon.
    public static BitmapSource Bitmap(int size)
    {
        return Icons.Bitmap(IconKind.License, size, IconTone.OnLight);
    }

    public static BitmapSource Bitmap(int size, IconTone tone)
    {
        return Icons.Bitmap(IconKind.License, size, tone);
    }
}


// LicensePrompt shows the unlicensed prompt and runs its two actions:
// Enter a key opens the License window, Buy a key opens the store.
public static class LicensePrompt
{
    // The popup spec for the unlicensed prompt.
    public static PopupMessage Spec(string message)
    {
        return ZalveRix.Ui.Licensing.LicensePromptText.Popup(message);
    }

    // Shows the prompt modal over the owner window and runs the Enter a key
    // action, or the store hand-off via the system browser (only when the
    // user asks).
    public static void Show(nint owner, string message, System.Action openLicenseWindow)
    {
        try
        {
            string choice = MessageWindow.Show(null, owner, Spec(message));
            // Any choice other than EnterKey or Buy, such as closing the window, does nothing.
            if (choice == "EnterKey")
            {
                openLicenseWindow();
            }
            else if (choice == "Buy"
                     && !ZalveRix.Ui.Hosting.WebLinks.Open("https://store.example/pricing"))
            {
                // Shown only when the browser could not be opened, so the user can still reach the
                // store by hand.
                MessageWindow.Show(null, owner, PopupMessage.Ok(PopupKind.Information,
                    "The browser did not open",
                    "Open store.example/pricing in your browser to buy a license.",
                    null));
            }
        }
        catch (System.Exception ex) when (!(ex is System.OutOfMemoryException))
        {
            // Any failure other than running out of memory is logged and swallowed, so the caller
            // never sees it.
            ZalveRix.Ui.Diagnostics.Log.Error("License prompt", ex);
        }
    }
}
