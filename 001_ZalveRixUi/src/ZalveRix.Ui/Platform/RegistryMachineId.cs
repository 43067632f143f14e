using Microsoft.Win32;
using ZalveRix.Core.Licensing;

namespace ZalveRix.Ui.Platform;

/// <summary>
/// The Windows-specific half of the machine identifier: the MachineGuid value Windows creates when it is installed, kept in
/// the registry. The identifier, its normalisation and its fallback are in ZalveRix.Core.Licensing.
/// </summary>
public sealed class RegistryMachineId : IMachineIdSource
{
    /// <summary>Where Windows keeps its machine guid. Opened read-only: this source never writes.</summary>
    public const string KeyPath = "SOFTWARE\\Microsoft\\Cryptography";

    /// <summary>
    /// The MachineGuid, or null when it is not there. Read from the native (64-bit) view of the machine hive, so a 32-bit
    /// process on a 64-bit Windows still finds it.
    /// </summary>
    public string ReadMachineGuid()
    {
        using RegistryKey hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using RegistryKey? key = hive.OpenSubKey(KeyPath, writable: false);
        // A missing key, a missing value or a value that is not a string all give null.
        return key?.GetValue("MachineGuid") as string;
    }

    /// <summary>The host calls this once at startup, in place of the Core default.</summary>
    public static void Install() => MachineIdSources.Default = new RegistryMachineId();
}
