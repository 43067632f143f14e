using System;
using Autodesk.Revit.DB;
using RevitTools.Core.Diagnostics;
using RevitTools.Core.Json;
using RevitTools.Core.Synthetic;

namespace RevitTools.Revit.Developer;

/// <summary>
/// An error-severity failure definition that can be posted on request while the developer setting
/// forceApplyError is on, so the transactional safety mechanism has something real to hit on demand.
/// The definition has to be registered before it can be posted.
/// </summary>
internal static class ForcedFailure
{
    /// <summary>
    /// The id is fixed so that every session registers and posts the same failure definition.
    /// </summary>
    private static readonly FailureDefinitionId Id = new(new Guid("6f0d2c4e-1b7a-4c35-9e2d-5a8b3f71c904"));
    private static bool _registered;

    public static void Register()
    {
        try
        {
            FailureDefinition.CreateFailureDefinition(Id, FailureSeverity.Error,
                "Developer test: a forced error (developer setting forceApplyError). Nothing should change.");
            _registered = true;
        }
        catch (Exception ex) { Log.Error("Forced failure definition", ex); }
    }

    public static bool Enabled
    {
        get
        {
            // Until registration has succeeded this reads false, so callers that check it before
            // Post never post an unregistered id.
            if (!_registered) return false;
            // A missing or unreadable developer section counts as off rather than failing the
            // caller.
            try { return DeveloperSettings.FromJson(SettingsFile.Default.ReadSection("developer")).ForceApplyError; }
            catch (Exception) { return false; }
        }
    }

    public static void Post(Document doc) => doc.PostFailure(new FailureMessage(Id));
}
