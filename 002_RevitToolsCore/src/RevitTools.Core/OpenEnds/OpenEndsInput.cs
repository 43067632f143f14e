namespace RevitTools.Core.OpenEnds;

/// <summary>A connector of an element.</summary>
public sealed class EndConnector
{
    public int Id { get; set; }
    public EndDomain Domain { get; set; }
    /// <summary>
    /// True by default; a non-physical connector is never swept or counted.
    /// </summary>
    public bool IsPhysical { get; set; } = true;
    /// <summary>
    /// The connector is open only when this is zero.
    /// </summary>
    public int PhysicalPartners { get; set; }
    /// <summary>
    /// In decimal feet, the unit the format function and the tolerance use.
    /// </summary>
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
    public string Shape { get; set; } = string.Empty;
    public string Size { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Flow { get; set; } = string.Empty;
    public string SystemName { get; set; } = string.Empty;
    public string SystemClassification { get; set; } = string.Empty;

    /// <summary>A physical connector with no physical partner.</summary>
    public bool IsOpen => IsPhysical && PhysicalPartners == 0;
}

/// <summary>An element that could carry an open end, in any domain the sweep covers.</summary>
public sealed class EndElement
{
    public long Id { get; set; }
    /// <summary>
    /// When empty, the row key falls back to "id:" and the numeric id.
    /// </summary>
    public string UniqueId { get; set; } = string.Empty;
    public string CategoryKey { get; set; } = string.Empty;
    public string CategoryName { get; set; } = string.Empty;
    public string FamilyType { get; set; } = string.Empty;
    public EndElementKind Kind { get; set; }
    /// <summary>
    /// Empty reads as "No level" both in rows and in the level filter.
    /// </summary>
    public string Level { get; set; } = string.Empty;
    public string Workset { get; set; } = string.Empty;
    public string SystemName { get; set; } = string.Empty;
    public bool IsFabrication { get; set; }
    public bool IsPlaceholder { get; set; }
    public bool Demolished { get; set; }
    public bool SecondaryDesignOption { get; set; }
    /// <summary>
    /// Null means no group. Any other value, even empty, adds an "In group" note.
    /// </summary>
    public string? GroupName { get; set; }
    public List<EndConnector> Connectors { get; set; } = new();
}

/// <summary>A connector point in a linked model.</summary>
public sealed class LinkPoint
{
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
    public EndDomain Domain { get; set; }
    public string LinkName { get; set; } = string.Empty;
}

/// <summary>The run's settings.</summary>
public sealed class OpenEndsOptions
{
    /// <summary>Ducts. On by default.</summary>
    public bool Duct { get; set; } = true;

    /// <summary>Pipes. On by default.</summary>
    public bool Pipe { get; set; } = true;

    /// <summary>Cable trays and conduits.</summary>
    public bool CableTrayConduit { get; set; }

    /// <summary>The element kinds swept.</summary>
    public HashSet<EndElementKind> Kinds { get; set; } = new()
        { EndElementKind.Curve, EndElementKind.Fitting, EndElementKind.Accessory, EndElementKind.AirTerminal, EndElementKind.PlumbingFixture };

    /// <summary>
    /// The level and workset lists apply only in the LevelsAndWorksets scope.
    /// </summary>
    public EndScope Scope { get; set; }
    public List<string> Levels { get; set; } = new();
    public List<string> Worksets { get; set; } = new();

    public bool Fabrication { get; set; } = true;

    /// <summary>Find near misses as well as open ends.</summary>
    public bool NearMiss { get; set; }
    /// <summary>
    /// One inch (5/60 ft = 1/12 ft), floored at MinimumTolerance.
    /// </summary>
    public double ToleranceFeet { get; set; } = 5.0 / 60.0;
    public bool IncludeDemolished { get; set; }
    public bool IncludeSecondaryDesignOptions { get; set; }

    /// <summary>
    /// Electrical and any other domain are never swept.
    /// </summary>
    public bool Checks(EndDomain domain) => domain switch
    {
        EndDomain.Duct => Duct, EndDomain.Pipe => Pipe, EndDomain.CableTrayConduit => CableTrayConduit, _ => false
    };
}

/// <summary>Everything the sweep reads from the Revit document, gathered into a plain model.</summary>
public sealed class OpenEndsInput
{
    public System.Collections.Generic.List<EndElement> Elements { get; set; } = new();
    public System.Collections.Generic.List<LinkPoint> LinkPoints { get; set; } = new();

    /// <summary>Element ids visible in the active view, for that scope.</summary>
    public System.Collections.Generic.HashSet<long>? ViewElementIds { get; set; }

    /// <summary>Views with a temporary hide or isolate in effect.</summary>
    public System.Collections.Generic.List<string> TemporaryHideIsolateViews { get; set; } = new();
}
