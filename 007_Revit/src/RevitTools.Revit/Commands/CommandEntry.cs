using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitTools.Ui.Windows;

namespace RevitTools.Revit.Commands;

/// <summary>One button of <see cref="Ribbon.Catalog"/>. A Tool can be hidden in Files and Logs; a Developer button
/// shows only with the developer unlock.</summary>
public sealed record CommandEntry(string Panel, string Id, string Text, Type Command, IconKind? Icon, string Tip,
    bool Tool = true, bool Developer = false)
{
    /// <summary>Whether this build puts the button on the ribbon.</summary>
    public bool Available { get; init; } = true;
}

/// <summary>The tools' buttons: enabled when a project (not a family) is open.</summary>
public sealed class ProjectAvailability : IExternalCommandAvailability
{
    public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories) =>
        applicationData.ActiveUIDocument?.Document is { IsFamilyDocument: false };
}

/// <summary>Settings and About: enabled always, with or without a model.</summary>
public sealed class AlwaysAvailable : IExternalCommandAvailability
{
    public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories) => true;
}
