/*
 * Reads string values and subkey names from one registry hive through the 64-bit view, opening the
 * base key and the subkey afresh on each call and disposing both before returning. A missing key,
 * a missing value and a read refused for security, access or I/O reasons all give the same empty
 * answer, an empty list or null, so callers such as the uninstaller's install-folder lookup only
 * have to check for emptiness.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security;
using Microsoft.Win32;
using ObveFen.Logic;

namespace ObveFen.App.Platform
{
    public sealed class WindowsRegistry : IRegistryView
    {
        private readonly RegistryHive _hive;

        public WindowsRegistry(RegistryHive hive) => _hive = hive;

        public IReadOnlyList<string> SubKeyNames(string path)
        {
            try
            {
                // The 64-bit view is requested explicitly, so paths resolve to the same keys
                // whether or not the process itself runs as 32-bit.
                using var hive = RegistryKey.OpenBaseKey(_hive, RegistryView.Registry64);
                using var key = hive.OpenSubKey(path);
                // A subkey that does not exist comes back as a null key, which turns into an empty
                // list rather than an exception.
                return key?.GetSubKeyNames() ?? Array.Empty<string>();
            }
            catch (Exception exception) when (exception is SecurityException or UnauthorizedAccessException or IOException)
            {
                return Array.Empty<string>();
            }
        }

        public string? GetString(string path, string name)
        {
            try
            {
                using var hive = RegistryKey.OpenBaseKey(_hive, RegistryView.Registry64);
                using var key = hive.OpenSubKey(path);
                var value = key?.GetValue(name);
                // Any value type is rendered as text with the invariant culture, so a DWORD of 1
                // comes back as "1" whatever the user's locale is.
                return value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            catch (Exception exception) when (exception is SecurityException or UnauthorizedAccessException or IOException)
            {
                return null;
            }
        }
    }
}
