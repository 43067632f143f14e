namespace RevitTools.Core.Synthetic;

using System;
using System.IO;
using RevitTools.Core.Json;

/// <summary>
/// Developer-only switches, kept in a settings section of their own.
/// </summary>
public sealed class DeveloperSettings
{
    /// <summary>The settings section this lives in, so it can never collide with a Settings field.</summary>
    public const string Section = "developer";

    /// <summary>Allow the Developer Tools panel to generate synthetic test models. This WRITES:
    /// it creates project objects in the open document.</summary>
    public bool SyntheticTestModels { get; set; }

    /// <summary>Test hook: make the apply abort inside its transaction, so the transaction's
    /// rollback can be observed.</summary>
    public bool ForceApplyError { get; set; }

    /// <summary>Run the self test at every document open.</summary>
    public bool SelfTest { get; set; }

    /// <summary>
    /// syntheticTestModels is always written; the other two switches are written only when on, so a
    /// default section carries no trace of the test hooks.
    /// </summary>
    public JsonObject ToJson()
    {
        var o = new JsonObject();
        o.Add("syntheticTestModels", SyntheticTestModels);
        if (ForceApplyError) o.Add("forceApplyError", true);
        if (SelfTest) o.Add("selfTest", true);
        return o;
    }

    /// <summary>
    /// A null section, a missing key or any value other than JSON true (a string "true", a 1) reads
    /// as false, so a malformed entry can only leave a switch off.
    /// </summary>
    public static DeveloperSettings FromJson(JsonObject? o) => new()
    {
        SyntheticTestModels = o?.Get("syntheticTestModels") is true,
        ForceApplyError = o?.Get("forceApplyError") is true,
        SelfTest = o?.Get("selfTest") is true,
    };
}

/// <summary>
/// Developer Mode: the switches above only stay reachable if a packaged user can never turn them
/// on. Besides the settings flag, something independent of settings.json has to agree: the
/// SETWISE_DEVELOPER environment variable or a marker FILE in the settings folder.
/// </summary>
public static class DeveloperUnlock
{
    public const string Variable = "SETWISE_DEVELOPER";
    public const string MarkerFileName = "developer.unlock";

    /// <summary>The single answer. Developer Mode is on only if the settings flag says to look AND
    /// something independent of settings.json agrees; the settings flag alone never unlocks it.
    /// Pure, so it can be spelled out against a config matrix without a Revit host.</summary>
    public static bool IsOn(bool settingsFlag, string? variableValue, bool markerFileExists)
        => settingsFlag && (variableValue == "1" || markerFileExists);

    /// <summary>IsOn, reading the two independent sources for real. False if the folder is unreadable:
    /// a lookup failure must never be how this turns on. Re-read on every call, never cached.</summary>
    public static bool IsOn(bool settingsFlag, string settingsFolder)
    {
        // Without the settings flag neither the environment nor the disk is read.
        if (!settingsFlag) return false;
        try
        {
            // Only the exact value "1" counts; "true", "yes" or " 1" leave the variable
            // disagreeing.
            return IsOn(true,
                Environment.GetEnvironmentVariable(Variable),
                File.Exists(Path.Combine(settingsFolder, MarkerFileName)));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // ArgumentException also covers ArgumentNullException, so a null or malformed settings
            // folder path turns it off rather than throwing.
            return false;
        }
    }
}
