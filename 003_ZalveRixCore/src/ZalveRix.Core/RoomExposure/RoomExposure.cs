using System.Linq;
using ZalveRix.Core.RoomSchedule;

namespace ZalveRix.Core.RoomExposure
{
    /// <summary>
    /// None is zero, so a default panel action is None.
    /// </summary>
    public enum ExposurePanelAction
    {
        None,
        Setup,
        Log,
        TurnOff,
        UseSuggestion,
        Rename,
        Copy,
    }

    /// <summary>Which unit the exposure list shows.</summary>
    public enum ExposureUnits
    {
        /// <summary>Linear feet.</summary>
        Lf,
        /// <summary>Square feet.</summary>
        Sf,
        /// <summary>Both.</summary>
        Both,
    }

    /// <summary>
    /// Keep is zero, so a default hover move is Keep.
    /// </summary>
    public enum HoverMove
    {
        Keep,
        Clear,
        Wait,
    }

    public enum RoomNameSource
    {
        Tag,
        Suggested,
        Numbered,
        Chosen,
    }

    /// <summary>
    /// Traced is zero, so a default room source is Traced.
    /// </summary>
    public enum RoomSource
    {
        Traced,
        Space,
    }

    /// <summary>Where the units were read from.</summary>
    public enum UnitSource
    {
        /// <summary>The drawing's own setting.</summary>
        Drawing,
        /// <summary>Picked by the user.</summary>
        Picked,
        /// <summary>Neither has been set at all.</summary>
        NotSet,
    }
}
