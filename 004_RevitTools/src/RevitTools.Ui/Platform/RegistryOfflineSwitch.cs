using System;
using Microsoft.Win32;
using RevitTools.Core.Licensing.Online;

namespace RevitTools.Ui.Platform;

/// <summary>
/// The "Offline" value under the product's key, read from HKLM (64- and 32-bit views) and
/// from HKCU. Any of them reading as on pins the machine offline.
/// </summary>
public sealed class RegistryOfflineSwitch : IOfflineSwitchSource
{
    /// <summary>
    /// The first view that reads as on wins. A missing key in any view reads as off.
    /// </summary>
    public bool IsSet() => Read(RegistryHive.LocalMachine, RegistryView.Registry64)
                           || Read(RegistryHive.LocalMachine, RegistryView.Registry32)
                           || Read(RegistryHive.CurrentUser, RegistryView.Default);

    private static bool Read(RegistryHive hive, RegistryView view)
    {
        using RegistryKey root = RegistryKey.OpenBaseKey(hive, view);
        using RegistryKey? key = root.OpenSubKey(@"SOFTWARE\VelviFen\Setwise", writable: false);
        object? value = key?.GetValue("Offline");
        // A DWORD reads as int and a QWORD as long, and only exactly 1 counts as on. Strings go
        // through OfflineSwitch.IsOn, and any other type compares its invariant text with "1".
        return value switch
        {
            null => false,
            int i => i == 1,
            long l => l == 1,
            string s => OfflineSwitch.IsOn(s),
            _ => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) == "1",
        };
    }

    public static void Install() => OfflineSwitch.Registry = new RegistryOfflineSwitch();
}
