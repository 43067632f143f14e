using Microsoft.Win32;
using ZalveRix.Core.Licensing.Online;

namespace ZalveRix.Ui.Platform;

/// <summary>
/// Where the IT off switch really is on Windows: a policy key. The switch is on when the product's policy key has an
/// Offline value of 1, in the machine hive (64-bit then 32-bit view) or the person's own settings; the environment
/// variable is the portable equivalent on the command line and at install time.
/// </summary>
public sealed class RegistryOfflineSwitch : IOfflineSwitchSource
{
    /// <inheritdoc/>
    public bool IsSet()
    {
        // Any one of the three places turns the switch on, checked in this order. A user value can
        // turn it on but cannot turn off a machine setting.
        return Read(RegistryHive.LocalMachine, RegistryView.Registry64)
            || Read(RegistryHive.LocalMachine, RegistryView.Registry32)
            || Read(RegistryHive.CurrentUser, RegistryView.Default);
    }

    /// <summary>The value on means on: 1, "1" or true. Anything else, or no key at all, is off, so the checks stay on.</summary>
    private static bool Read(RegistryHive hive, RegistryView view)
    {
        using RegistryKey root = RegistryKey.OpenBaseKey(hive, view);
        using RegistryKey? key = root.OpenSubKey("SOFTWARE\\VelviFen\\SetwiseAutoCAD", writable: false);
        // A missing key and a missing value both give null here.
        object? value = key?.GetValue("Offline");
        // Off when absent. Otherwise only 1 counts: DWORD 0 or 2 is off, and other types are
        // compared as invariant text against "1".
        if (value is null) { return false; }

        // A registry value arrives as whatever it was written with: DWORD for 1, a string for "1" or true.
        return value switch
        {
            int n => n == 1,
            long n => n == 1,
            string s => OfflineSwitch.IsOn(s),
            _ => System.Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) == "1",
        };
    }

    /// <summary>The host calls this once at startup, in place of the Core default.</summary>
    public static void Install() => OfflineSwitch.Registry = new RegistryOfflineSwitch();
}
