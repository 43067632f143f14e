using System;

namespace ZalveRix.Ui.Diagnostics;

/// <summary>
/// The plug-in's log: the day log the two products share (RevitTools.Core.Diagnostics.Log: setwise-yyyyMMdd.log,
/// pruned after 30 days, never throws), written in this product's logs folder.
/// </summary>
public static class Log
{
    static Log() => RevitTools.Core.Diagnostics.AppPaths.Logs = AppPaths.Logs;

    /// <summary>What gets written to today.</summary>
    public static string CurrentFile => RevitTools.Core.Diagnostics.Log.CurrentFile;

    public static void Info(string message) => RevitTools.Core.Diagnostics.Log.Info(message);

    public static void Warn(string message) => RevitTools.Core.Diagnostics.Log.Warn(message);

    public static void Error(string context, Exception exception) => RevitTools.Core.Diagnostics.Log.Error(context, exception);
}
