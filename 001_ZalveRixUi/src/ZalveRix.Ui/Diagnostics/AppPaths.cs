using System;
using System.IO;
using ZalveRix.Core;

namespace ZalveRix.Ui.Diagnostics;

/// <summary>
/// Where Setwise for AutoCAD keeps its own files: %APPDATA%\VelviFen\SetwiseAutoCAD (beside the licence files)
/// and the logs under %LOCALAPPDATA%\VelviFen\SetwiseAutoCAD\Logs.
/// </summary>
public static class AppPaths
{
    public static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ProductName.Maker, ProductName.DataFolder);

    public static string Logs => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ProductName.Maker, ProductName.DataFolder, "Logs");

    /// <summary>settings.json: the ribbon, duct and isometric settings and the window sizes, one section each.</summary>
    public static string SettingsFile => Path.Combine(Root, "settings.json");

    public static string SheetSetMemory => Path.Combine(Root, "sheet-set.json");

    public static string SheetSetLastRun => Path.Combine(Root, "sheet-set-last-run.json");

    public static string PageSetupLastRun => Path.Combine(Root, "page-setup-last-run.txt");

    /// <summary>The last Number Sheets run, the file the AutoCAD side's NumberSheetsHost writes.</summary>
    public static string LastRunRecord() => Path.Combine(Root, "number-sheets-last-run.txt");
}
