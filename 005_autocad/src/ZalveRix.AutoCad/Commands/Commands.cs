/*
 * Registers the add-in's AutoCAD commands in the ZALVERIX group and builds the Setwise ribbon
 * panel for settings and license. Most command methods only hand a title and a handler taking a
 * CommandContext to CommandRunner.Run, while the pick command calls SamplePickFlow.RunPick
 * directly. The license, help and settings commands catch and log their own errors, and fall back
 * to command-line text when Hosting.HostUi is not available. The ribbon buttons carry a command
 * name as their CommandParameter and send it to the handler the caller supplies.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;
using ZalveRix.AutoCad.DuctLines;
using ZalveRix.AutoCad.NumberSheets;
using ZalveRix.AutoCad.PlumbingIso;
using ZalveRix.AutoCad.RoomSchedule;
using ZalveRix.AutoCad.Ribbon;
using ZalveRix.Ui.Diagnostics;
using ZalveRix.Ui.Windows;
using AreaAlign = ZalveRix.AutoCad.Align.AlignCommand;
using ExposureCommand = ZalveRix.AutoCad.AreaExposure.ExposureCommand;
using Exception = System.Exception;

namespace ZalveRix.AutoCad.Commands
{
    /// <summary>
    /// The Setwise for AutoCAD commands. Every command lives in the
    /// ZALVERIX group.
    /// </summary>
    public sealed class Commands
    {
        /// <summary>
        /// CommandFlags.Session runs the handler in application context rather than inside one
        /// drawing. AutoCAD needs that for a command that switches the active drawing or closes
        /// drawings, as the Number Sheets handlers do. NoBlockEditor keeps the command out of the
        /// block editor.
        /// </summary>
        [CommandMethod("ZALVERIX", "SWNUMBERSHEETS", CommandFlags.Session | CommandFlags.NoBlockEditor)]
        public static void NumberSheets()
        {
            CommandRunner.Run("Number Sheets", NumberSheetsCommands.NumberSheets);
        }

        [CommandMethod("ZALVERIX", "SWNUMBERSHEETSUNDO", CommandFlags.Session | CommandFlags.NoBlockEditor)]
        public static void NumberSheetsUndo()
        {
            CommandRunner.Run("Undo Number Sheets", NumberSheetsCommands.UndoNumberSheets);
        }

        /// <summary>
        /// Unlike its neighbours, this command has no Session flag, so it runs in the context of
        /// the active drawing, and it is not wrapped in CommandRunner.Run.
        /// </summary>
        [CommandMethod("ZALVERIX", "SWNUMBERSHEETSPICK", CommandFlags.NoBlockEditor)]
        public static void NumberSheetsPick()
        {
            SamplePickFlow.RunPick();
        }

        [CommandMethod("ZALVERIX", "SWPAGESETUP", CommandFlags.Session | CommandFlags.NoBlockEditor)]
        public static void BatchPageSetup()
        {
            CommandRunner.Run("Batch Page Setup", PageSetupCommands.BatchPageSetup);
        }

        [CommandMethod("ZALVERIX", "SWSHEETSET", CommandFlags.Session | CommandFlags.NoBlockEditor)]
        public static void SheetSet()
        {
            CommandRunner.Run("Make the Sheet Set", SheetSetCommands.MakeSheetSet);
        }

        [CommandMethod("ZALVERIX", "SWALIGN", CommandFlags.Session | CommandFlags.NoBlockEditor)]
        public static void Align()
        {
            CommandRunner.Run("Align", AreaAlign.Run);
        }

        /// <summary>
        /// AA is a short alias that registers the same handler and title as SWALIGN, so the two
        /// commands behave the same.
        /// </summary>
        [CommandMethod("ZALVERIX", "AA", CommandFlags.Session | CommandFlags.NoBlockEditor)]
        public static void AlignShort()
        {
            CommandRunner.Run("Align", AreaAlign.Run);
        }

        [CommandMethod("ZALVERIX", "SWAREA", CommandFlags.Session | CommandFlags.NoBlockEditor)]
        public static void AreaExposure()
        {
            CommandRunner.Run("Area and Exterior Exposure", ExposureCommand.Run);
        }

        [CommandMethod("ZALVERIX", "SWROOMS", CommandFlags.Session | CommandFlags.NoBlockEditor)]
        public static void RoomSchedule()
        {
            CommandRunner.Run("Room Schedule", ScheduleCommand.Run);
        }

        [CommandMethod("ZALVERIX", "SWROOMSUPDATE", CommandFlags.Session | CommandFlags.NoBlockEditor)]
        public static void RoomScheduleUpdate()
        {
            CommandRunner.Run("Update Room Schedule", ScheduleCommand.Update);
        }

        [CommandMethod("ZALVERIX", "SWISO", CommandFlags.Session | CommandFlags.NoBlockEditor)]
        public static void PlumbingIso()
        {
            CommandRunner.Run("Plumbing Isometric", IsoCommand.Run);
        }

        [CommandMethod("ZALVERIX", "SWISOUPDATE", CommandFlags.Session | CommandFlags.NoBlockEditor)]
        public static void PlumbingIsoUpdate()
        {
            CommandRunner.Run("Update Plumbing Isometric", IsoCommand.Update);
        }

        /// <summary>
        /// SWDUCT leaves out CommandFlags.Session, so unlike most commands here it runs in the
        /// active drawing's document context.
        /// </summary>
        [CommandMethod("ZALVERIX", "SWDUCT", CommandFlags.NoBlockEditor)]
        public static void DoubleLineDuct()
        {
            CommandRunner.Run("Double-Line Duct", DuctCommand.Run);
        }

        /// <summary>
        /// CommandFlags.UsePickSet lets the handler use objects the user selected before typing
        /// ADDC; SWADDCFM below is the long name for the same handler.
        /// </summary>
        [CommandMethod("ZALVERIX", "ADDC", CommandFlags.UsePickSet)]
        public static void AddCfm()
        {
            CommandRunner.Run("Add CFM", CfmSumCommands.AddCfm);
        }

        [CommandMethod("ZALVERIX", "SWADDCFM", CommandFlags.UsePickSet)]
        public static void AddCfmLong()
        {
            CommandRunner.Run("Add CFM", CfmSumCommands.AddCfm);
        }

        // EXDWG: open the running drawing's folder; prompts when there is
        // none. The short and the long command share the code.
        [CommandMethod("ZALVERIX", "EXDWG", CommandFlags.Modal)]
        public static void OpenDrawingFolder()
        {
            CommandRunner.Run("Open Drawing Folder", DrawingFolderCommands.OpenDrawingFolder);
        }

        [CommandMethod("ZALVERIX", "SWOPENFOLDER", CommandFlags.Modal)]
        public static void OpenDrawingFolderLong()
        {
            CommandRunner.Run("Open Drawing Folder", DrawingFolderCommands.OpenDrawingFolder);
        }
    }

    /// <summary>
    /// Holds commands that are not routed through CommandRunner, each with its own try/catch, and
    /// builds the ribbon panel. Command and SettingsCommand are the strings the ribbon buttons pass
    /// as CommandParameter, and they match the names in the CommandMethod attributes below.
    /// </summary>
    public sealed class LicenseCommands
    {
        public const string Command = "SWLICENSE";
        public const string HelpCommand = "SWHELP";
        public const string SettingsCommand = "SWSETTINGS";

        [CommandMethod("ZALVERIX", "SWLICENSE", CommandFlags.Session)]
        public static void License()
        {
            try
            {
                // Without the host UI no window can be shown, so the license headline goes to the
                // command line. The as-cast gives null when the current license is not a
                // FileLicenseCheck, and a null status prints the fallback text.
                if (!Hosting.HostUi.Available)
                {
                    var status = (ZalveRix.Ui.Licensing.License.Current as ZalveRix.Ui.Licensing.FileLicenseCheck)?.CurrentStatus;
                    CommandContext.Active?.Say($"Setwise for AutoCAD {AddinInfo.Version}: {status?.Headline ?? "license status unavailable."}");
                    return;
                }
                var window = new LicenseWindow(Hosting.HostUi.MainHandle, AddinInfo.HostName);
                // ShowModalWindow blocks until the window closes; false tells AutoCAD not to save
                // and restore the window's size and position.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(
                    Hosting.HostUi.MainHandle, window, false);
            }
            catch (Exception ex)
            {
                Log.Error("About / License", ex);
                // The report to the user sits in its own try, so a failure while writing it is
                // logged instead of escaping the command.
                try { CommandContext.Active?.Say($"The license window could not open: {ex.Message}"); }
                catch (Exception e) { Log.Error("Command failure message too long", e); }
            }
        }

        [CommandMethod("ZALVERIX", "SWHELP", CommandFlags.Session)]
        public static void Help()
        {
            try
            {
                // The link is printed first, so the user gets it even when HostUi is not available
                // and no browser is opened.
                CommandContext.Active?.Say($"Setwise for AutoCAD quick start: {ZalveRix.Ui.Hosting.WebLinks.HelpUrl}");
                if (Hosting.HostUi.Available)
                    ZalveRix.Ui.Hosting.WebLinks.Open(ZalveRix.Ui.Hosting.WebLinks.HelpUrl);
            }
            catch (Exception ex)
            {
                Log.Error("Help", ex);
            }
        }

        [CommandMethod("ZALVERIX", "SWSETTINGS", CommandFlags.Session)]
        public static void Settings()
        {
            try
            {
                if (!Hosting.HostUi.Available)
                {
                    CommandContext.Active?.Say($"Setwise for AutoCAD settings are in {AppPaths.SettingsFile}");
                    return;
                }
                // The window gets the ribbon's tool list, and the ribbon itself is changed only
                // after the window closes, through ApplyHiddenTools.
                var window = new SettingsWindow(Hosting.HostUi.MainHandle, SetwiseRibbon.Tools());
                Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(
                    Hosting.HostUi.MainHandle, window, false);
                // Only a Save changes anything.
                if (window.Saved)
                    SetwiseRibbon.ApplyHiddenTools();
            }
            catch (Exception ex)
            {
                Log.Error("Settings", ex);
                try { CommandContext.Active?.Say($"The Settings window could not open: {ex.Message}"); }
                catch (Exception e) { Log.Error("Command failure message too long", e); }
            }
        }

        /// <summary>
        /// Builds a new panel with two large buttons on each call. Both send their command name
        /// through the given ICommand handler, and setIcons attaches the images for each IconKind,
        /// so no image loading happens in this method.
        /// </summary>
        public static RibbonPanel RibbonPanel(System.Windows.Input.ICommand handler,
            Action<RibbonButton, IconKind> setIcons)
        {
            var source = new RibbonPanelSource { Title = "Setwise" };
            var settings = new RibbonButton
            {
                Id = "ZALVERIX_SWSETTINGS",
                Text = "Settings",
                ShowText = true,
                ShowImage = true,
                Size = RibbonItemSize.Large,
                Orientation = System.Windows.Controls.Orientation.Vertical,
                CommandHandler = handler,
                CommandParameter = SettingsCommand,
                ToolTip = "Choose which Setwise tools show on the ribbon. Hidden tools still run when their command name is typed (SWSETTINGS).",
            };
            setIcons(settings, IconKind.Settings);
            source.Items.Add(settings);

            var license = new RibbonButton
            {
                Id = "ZALVERIX_SWLICENSE",
                Text = "About /\nLicense",
                ShowText = true,
                ShowImage = true,
                Size = RibbonItemSize.Large,
                Orientation = System.Windows.Controls.Orientation.Vertical,
                CommandHandler = handler,
                CommandParameter = Command,
                ToolTip = "Version, license status and help. Activate with your license key, or install a license file (SWLICENSE). Type SWHELP for the quick start.",
            };
            setIcons(license, IconKind.License);
            source.Items.Add(license);
            return new RibbonPanel { Source = source };
        }
    }
}
