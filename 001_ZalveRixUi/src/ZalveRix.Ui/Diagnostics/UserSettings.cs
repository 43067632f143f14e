using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RevitTools.Core.Json;
using RevitTools.Core.Ribbon;
using ZalveRix.Core.Ribbon;

namespace ZalveRix.Ui.Diagnostics;

/// <summary>
/// The user's settings in settings.json (<see cref="AppPaths.SettingsFile"/>), one section per part: the ribbon's hidden
/// tools, and the words of the duct and isometric settings as <see cref="KeyValueText"/>. A setting that cannot be read
/// means the defaults; a save that fails answers false.
/// </summary>
public static partial class UserSettings
{
    private static SettingsFile Settings => new SettingsFile(AppPaths.SettingsFile);

    /// <summary>The tool keys the user hides from the ribbon (the shared RibbonChoice: "ribbon": {"hiddenTools": [...]}).</summary>
    public static HashSet<string> HiddenRibbonTools(IReadOnlyList<RibbonToolEntry> tools) => RibbonChoice.Load(tools, Settings);

    public static bool SaveHiddenRibbonTools(IReadOnlyList<RibbonToolEntry> tools, HashSet<string> hidden) => RibbonChoice.Save(tools, hidden, Settings);

    /// <summary>A section's words; empty when the file or the section is missing or unreadable.</summary>
    private static KeyValueText Read(string section)
    {
        var kv = new KeyValueText();
        try
        {
            foreach (var pair in Settings.ReadSection(section)?.Pairs ?? Enumerable.Empty<KeyValuePair<string, object>>())
                if (pair.Value is string words) kv.Set(pair.Key, words);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Error("Settings not read (" + section + ")", ex);
        }
        return kv;
    }

    private static bool Write(string section, KeyValueText kv)
    {
        var json = new JsonObject();
        foreach (var pair in kv.Pairs) json.Add(pair.Key, pair.Value);
        return Write(section, json);
    }

    private static bool Write(string section, JsonObject json)
    {
        try
        {
            Settings.WriteSection(section, json);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException)
        {
            Log.Error("Settings not saved (" + section + ")", ex);
            return false;
        }
    }
}
