namespace ZalveRix.Ui.Windows;

/// <summary>The sign of each tool, drawn by <see cref="Icons"/> from <see cref="IconArt"/>.</summary>
public enum IconKind
{
    NumberSheets,
    UndoNumberSheets,
    BatchPageSetup,
    SheetSet,
    Align,
    AreaExposure,
    PlumbingIso,
    DoubleLineDuct,
    RoomSchedule,
    AddCfm,
    OpenDrawingFolder,
    Settings,
    License,
}

/// <summary>The background an icon sits on: light art on a dark theme, dark art on a light one.</summary>
public enum IconTone
{
    OnLight,
    OnDark,
}

/// <summary>The palette the windows are drawn in (AutoCAD's own colour theme).</summary>
public enum ThemeMode
{
    Dark,
    Light,
}

/// <summary>What a notice reports; it picks the dot colour and how long the notice stays.</summary>
public enum NoticeKind
{
    Success,
    Info,
    Warning,
    Error,
}

/// <summary>Why the sheet set window closed: Close (the default: nothing asked), or a pick in the template.</summary>
public enum SheetSetAction
{
    Close,
    PickField,
    PickNumberSpot,
    PickTitleSpot,
}
