/*
 * Holds the command name constants and builds text for the command line: ribbon macros, command
 * names with prefix marks stripped, and numbers and points in invariant culture.
 */
using System;
using System.Globalization;

namespace ZalveRix.AutoCad.Logic
{
    // What we type into AutoCAD.
    public static class CommandText
    {
        public const string Group = "ZALVERIX";
        public const string NumberSheets = "SWNUMBERSHEETS";
        public const string NumberSheetsPick = "SWNUMBERSHEETSPICK";
        public const string NumberSheetsUndo = "SWNUMBERSHEETSUNDO";
        public const string BatchPageSetup = "SWPAGESETUP";
        public const string SheetSet = "SWSHEETSET";
        public const string Align = "SWALIGN";
        public const string AlignShort = "AA";
        public const string AreaExposure = "SWAREA";
        public const string RoomSchedule = "SWROOMS";
        public const string RoomScheduleUpdate = "SWROOMSUPDATE";
        public const string PlumbingIso = "SWISO";
        public const string PlumbingIsoUpdate = "SWISOUPDATE";
        public const string DoubleLineDuct = "SWDUCT";
        public const string AddCfm = "ADDC";
        public const string AddCfmLong = "SWADDCFM";
        public const string OpenDrawingFolder = "EXDWG";
        public const string OpenDrawingFolderLong = "SWOPENFOLDER";
        public const string License = "SWLICENSE";
        public const string Settings = "SWSETTINGS";
        public const string Help = "SWHELP";

        // Cancel whatever is running, then start the command.
        public static string RibbonMacro(string command)
        {
            // The underscore asks for the English command name, and the trailing space acts as
            // Enter.
            return "\x03\x03_" + command + " ";
        }

        public static string Normalize(string globalName)
        {
            // Null or blank gives an empty string, and " _.line " gives "LINE".
            var trimmed = (globalName ?? string.Empty).Trim();
            // Strip the leading prefix marks.
            int start = 0;
            while (start < trimmed.Length && (trimmed[start] == '_' || trimmed[start] == '.' || trimmed[start] == '+' || trimmed[start] == '\'' || trimmed[start] == '#'))
                start += 1;
            return trimmed.Substring(start).ToUpperInvariant();
        }

        // A location, as the comma-joined pair the command line takes.
        public static string Point(double x, double y)
        {
            // Invariant formatting keeps the comma free to separate the pair, so Point(1.5, -2)
            // gives "1.5,-2".
            return Number(x) + "," + Number(y);
        }

        public static string Number(double value)
        {
            // NaN and the infinities have no command-line form, so they are rejected instead of
            // written.
            if (double.IsNaN(value) || double.IsInfinity(value))
                throw new ArgumentOutOfRangeException("value");
            // Values are rounded to at most ten decimals with no trailing zeros, so 2.50 gives
            // "2.5".
            var text = value.ToString("0.##########", CultureInfo.InvariantCulture);
            // A tiny negative such as -1e-12 rounds to "-0", which is written as "0".
            return text == "-0" ? "0" : text;
        }
    }
}
