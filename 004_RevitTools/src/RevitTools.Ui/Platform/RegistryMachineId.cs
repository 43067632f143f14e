using Microsoft.Win32;
using RevitTools.Core.Licensing;

namespace RevitTools.Ui.Platform;

/// <summary>
/// The Windows machine identity: HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid,
/// read from the 64-bit registry view.
/// </summary>
public sealed class RegistryMachineId : IMachineIdSource
{
    /// <summary>The key holding MachineGuid.</summary>
    public const string KeyPath = @"SOFTWARE\Microsoft\Cryptography";

    public string? ReadMachineGuid()
    {
        using RegistryKey host = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using RegistryKey? key = host.OpenSubKey(KeyPath, writable: false);
        // Null when the key or value is missing or the value is not a string.
        return key?.GetValue("MachineGuid") as string;
    }

    public static void Install() => MachineIdSources.Default = new RegistryMachineId();
}
