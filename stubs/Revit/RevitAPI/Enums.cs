// Stand-in for Autodesk Revit's RevitAPI: the Autodesk.Revit.DB enumerations 007_Revit names.
namespace Autodesk.Revit.DB;

public enum BuiltInParameter
{
    /// <summary>
    /// Members without a value count up from the one before, so CLIENT_NAME is -1001299 and
    /// CURVE_ELEM_LENGTH is -1001298. Ids built from these members follow this order, not Revit's
    /// own parameter ids.
    /// </summary>
    INVALID = -1, ALL_MODEL_TYPE_MARK = -1001300, CLIENT_NAME, CURVE_ELEM_LENGTH, DIM_BACKGROUND, DIM_TEXT_BACKGROUND,
    FAMILY_BASE_LEVEL_OFFSET_PARAM, FAMILY_CONTENT_PART_TYPE, FAMILY_LEVEL_PARAM, INSTANCE_ELEVATION_PARAM, INSTANCE_SCHEDULE_ONLY_LEVEL_PARAM,
    LEADER_ARROWHEAD, PROJECT_NAME, RBS_CALCULATED_SIZE, RBS_CURVE_DIAMETER_PARAM, RBS_CURVE_HEIGHT_PARAM, RBS_CURVE_WIDTH_PARAM,
    RBS_DUCT_FLOW_PARAM, RBS_DUCT_PIPE_SYSTEM_ABBREVIATION_PARAM, RBS_DUCT_SYSTEM_TYPE_PARAM, RBS_FRICTION, RBS_PIPE_DIAMETER_PARAM,
    RBS_PIPE_MATERIAL_PARAM, RBS_PIPE_OUTER_DIAMETER, RBS_PRESSURE_DROP_PER_UNIT_LENGTH, RBS_SYSTEM_ABBREVIATION_PARAM,
    RBS_SYSTEM_CLASSIFICATION_PARAM, RBS_SYSTEM_NAME_PARAM, RBS_VELOCITY, ROOM_NAME, SHEET_CHECKED_BY, SHEET_DRAWN_BY, SHEET_HEIGHT,
    SHEET_SCHEDULED, SHEET_WIDTH, SPOT_ELEV_SYMBOL, SPOT_SLOPE_SYMBOL, TEXT_BACKGROUND, TEXT_FONT, TEXT_SIZE,
    TEXT_STYLE_BOLD, TEXT_STYLE_ITALIC, TEXT_STYLE_UNDERLINE, TEXT_WIDTH_SCALE, TICK_MARK, VIEWER_ANNOTATION_CROP_ACTIVE,
    ALL_MODEL_MARK = -1001203, SHEET_NAME = -1007400, SHEET_NUMBER = -1007401
}

public enum BuiltInCategory
{
    INVALID = -1, OST_DuctCurves = -2008000, OST_DuctFitting = -2008010, OST_DuctTerminal = -2008013, OST_DuctAccessory = -2008016,
    OST_FlexDuctCurves = -2008020, OST_PipeCurves = -2008044, OST_PipeFitting = -2008049, OST_PipeAccessory = -2008055,
    OST_FabricationDuctwork = -2008193, OST_FabricationPipework = -2008208, OST_MechanicalEquipment = -2001140,
    OST_PlumbingFixtures = -2001160, OST_Rooms = -2000160, OST_TitleBlocks = -2000280, OST_Viewports = -2000510,
    OST_ScheduleGraphics = -2000570, OST_Sheets = -2003100
}

public enum CategoryType { Invalid, Model, Annotation, Internal, AnalyticalModel }
public enum StorageType { None, Integer, Double, String, ElementId }
public enum ViewType { Undefined, FloorPlan, CeilingPlan, Elevation, ThreeD, DrawingSheet, DraftingView, Legend, EngineeringPlan, AreaPlan, Section, Detail, Schedule }
public enum ViewFamily { Invalid, FloorPlan, Drafting, Section, Schedule, Legend }
public enum ViewDuplicateOption { Duplicate, AsDependent, WithDetailing }
public enum ViewportRotation { None, Clockwise, Counterclockwise }
public enum ViewAnchor { ViewOrigin, Center, TopLeft, TopRight, BottomLeft, BottomRight }
public enum ElementTypeGroup
{
    AngularDimensionType, ArcLengthDimensionType, DiameterDimensionType, LinearDimensionType, RadialDimensionType,
    SpotCoordinateType, SpotElevationType, SpotSlopeType, TextNoteType, ViewportType
}
public enum FamilyPlacementType { Invalid, OneLevelBased, OneLevelBasedHosted, TwoLevelsBased, ViewBased, WorkPlaneBased, CurveBased }
public enum PartType { Undefined, Elbow, Tee, Cross, Transition, Cap, Union, Offset, TapPerpendicular, TapAdjustable, SpudPerpendicular, SpudAdjustable }
public enum Domain { Undefined, DomainHvac, DomainElectrical, DomainPiping, DomainCableTrayConduit }
public enum ConnectorType { Invalid, End, Curve, Physical }
public enum ConnectorProfileType { Invalid, Round, Rectangular, Oval }
public enum FlowDirectionType { Bidirectional, In, Out }
public enum MEPSystemClassification { UndefinedSystemClassification, SupplyAir, ReturnAir, ExhaustAir, DomesticColdWater, DomesticHotWater, Sanitary }
public enum ModelUpdatesStatus { CurrentWithCentral, UpdatedInCentral, DeletedInCentral, NotYetInCentral }
public enum CheckoutStatus { OwnedByOtherUser, NotOwned, OwnedByCurrentUser }
public enum WorksetKind { UserWorkset, FamilyWorkset, StandardWorkset, OtherWorkset, ViewWorkset }
public enum TagMode { TM_ADDBY_CATEGORY, TM_ADDBY_MULTICATEGORY, TM_ADDBY_MATERIAL }
public enum TagOrientation { Horizontal, Vertical, AnyModelDirection }
public enum ScheduleSortOrder { Ascending, Descending }
public enum SectionType { None, Header, Body, Summary, Footer }
public enum DisplayUnit { IMPERIAL, METRIC }
public enum FailureSeverity { None, Warning, Error, DocumentCorruption }
public enum FailureProcessingResult { Continue, ProceedWithCommit, WaitForUserInput, ProceedWithRollBack }
public enum DuplicateTypeAction { Abort, UseDestinationTypes }
