namespace ZalveRix.Ui.Windows;

// Why each tool window closed: the window sets one, the command reads it back. The first name is what closing
// the window any other way (its X, Esc) leaves.

public enum IsoAction { Cancel, SetUpSymbols, PickPipeLayer, PickFloorArea, PickFloorPoint, AddFloorOther, UpdateDiagram, Build, PickArea }

public enum ScheduleAction { Cancel, OpenSetup, SelectFloor, ZoomTo, SplitLine, ClickCorners, Refind, UpdateSchedule, PlaceTable }

public enum ScheduleReportAction { Done, ZoomTo, ClickCorners }

public enum ExposureSetupAction { Cancel, Save, PickNorth, PickOutline, ClickOutline, PickWallLayer }

public enum TagTypeAction { Cancel, Draw, ReadSchedule, ZoomToTag }

public enum NumberSheetsAction { Cancel, CloseDrawings, PickX, PickY }

public enum BatchPageSetupAction { None, CloseDrawings }

/// <summary>Done, or which report line to zoom to: the unlabeled pipe, the fixture with no (or a guessed) tag, a symbol at ZoomAt.</summary>
public enum IsoReportAction { Done, ZoomToPipe, ZoomToFixture, ZoomToSymbol }

public enum DuctAction { Cancel, AddLayer, Settings, Select }

/// <summary>Skip draws with the runs that have no size left single-line; ApplyToLayer draws with the sizes typed.</summary>
public enum DuctSizesAction { Cancel, Zoom, ApplyToLayer, Skip }

public enum DuctRisesAction { Cancel, Draw, ZoomTo, ClickSpot }

public enum DuctCrossingsAction { Cancel, Draw, ZoomTo }

public enum DuctReportAction { Done, Zoom, SwapRiseDrop, SwapCrossing }

public enum AddCfmAction { Close, Add }
