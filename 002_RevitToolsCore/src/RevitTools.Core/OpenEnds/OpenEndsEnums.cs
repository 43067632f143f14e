namespace RevitTools.Core.OpenEnds;

/// <summary>The connector domain an end belongs to.</summary>
public enum EndDomain { Duct, Pipe, CableTrayConduit, Electrical, Other }

/// <summary>What an element is, for the kinds the sweep covers. Stored by name in the settings.</summary>
public enum EndElementKind { Curve, Fitting, Accessory, AirTerminal, PlumbingFixture, Equipment }

/// <summary>Why a row is listed; the report's sections follow this order.</summary>
public enum EndReason { Open, NearMiss, NoSystem }

/// <summary>Which elements a run sweeps. Stored by name in the settings.</summary>
public enum EndScope { WholeModel, ActiveView, LevelsAndWorksets }
