using System.Collections.Generic;
using System.Linq;

namespace RevitTools.Core.DeviceCount
{
    /// <summary>What a column of the pivot is: a sheet (the default), a level, a placed view, or a sheet and level.</summary>
    public enum CountBasis { PerSheet, PerLevel, PerView, PerSheetAndLevel }

    /// <summary>What devices are grouped by in the rows; family and type unless another is picked.</summary>
    public enum GroupKeyKind { FamilyType, TypeMark, Parameter, TagText }

    /// <summary>One device as read from the model (or a link).</summary>
    public sealed class DeviceInfo
    {
        /// <summary>Unique across the host and its links.</summary>
        public string Key { get; set; } = string.Empty;
        public long Id { get; set; }
        public string CategoryName { get; set; } = string.Empty;
        public string FamilyType { get; set; } = string.Empty;
        public string TypeMark { get; set; } = string.Empty;
        public string Mark { get; set; } = string.Empty;
        public string Level { get; set; } = string.Empty;
        /// <summary>The value of the parameter picked to group by.</summary>
        public string ParameterValue { get; set; } = string.Empty;
        public string PhaseCreated { get; set; } = string.Empty;
        /// <summary>The link the device is in; null for the host model.</summary>
        public string LinkName { get; set; }
        /// <summary>The model group the device is in; null for none.</summary>
        public string GroupName { get; set; }
        public bool Nested { get; set; }
        public bool SecondaryDesignOption { get; set; }
        public IEnumerable<string> TagTexts { get; set; } = new List<string>();
    }

    public sealed class CountSheet
    {
        public long Id { get; set; }
        public string Number { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
    }

    /// <summary>A view placed on a sheet.</summary>
    public sealed class CountView
    {
        public long Id { get; set; }
        public long SheetId { get; set; }
        public string Name { get; set; } = string.Empty;
    }

    /// <summary>A device seen in a placed view.</summary>
    public sealed class Sighting
    {
        public long ViewId { get; set; }
        public string ElementKey { get; set; } = string.Empty;
    }

    /// <summary>Everything a count is worked from, read from the model beforehand.</summary>
    public sealed class DeviceCountInput
    {
        public List<DeviceInfo> Devices { get; } = new List<DeviceInfo>();
        public List<CountSheet> Sheets { get; } = new List<CountSheet>();
        public List<CountView> Views { get; } = new List<CountView>();
        public List<string> Levels { get; } = new List<string>();
        public List<Sighting> Sightings { get; } = new List<Sighting>();
        public List<string> TemporaryHideIsolateViews { get; } = new List<string>();
    }

    public sealed class DeviceCountOptions
    {
        public CountBasis Basis { get; set; }
        public GroupKeyKind GroupKey { get; set; }
        /// <summary>The levels counted; empty for all.</summary>
        public List<string> Levels { get; set; } = new List<string>();
        /// <summary>Only elements created in this phase are counted; empty for all.</summary>
        public string Phase { get; set; } = string.Empty;
        public string SheetPrefixes { get; set; } = string.Empty;
        public bool IncludeLinked { get; set; }
        public bool IncludeSecondaryDesignOptions { get; set; }
        public bool CountNested { get; set; }
    }

    public sealed class PivotColumn
    {
        public string Id { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string Level { get; set; } = string.Empty;
        public string SheetNumber { get; set; } = string.Empty;
        public string SheetName { get; set; } = string.Empty;
        public string View { get; set; } = string.Empty;
    }

    /// <summary>One group's counts, a cell per column, with the keys behind each cell.</summary>
    public sealed class PivotRow
    {
        public string Category { get; set; } = string.Empty;
        public string Group { get; set; } = string.Empty;
        public int[] Counts { get; set; }
        public List<string>[] CellKeys { get; set; }
        public int Total { get; set; }
        public int Unique { get; set; }
        public List<string> UniqueKeys { get; set; } = new List<string>();
    }

    /// <summary>One device in one cell.</summary>
    public sealed class DetailRow
    {
        public string Category { get; set; } = string.Empty;
        public string Group { get; set; } = string.Empty;
        public long ElementId { get; set; }
        public string ElementKey { get; set; } = string.Empty;
        public string FamilyType { get; set; } = string.Empty;
        public string TypeMark { get; set; } = string.Empty;
        public string Mark { get; set; } = string.Empty;
        public string Level { get; set; } = string.Empty;
        public string SheetNumber { get; set; } = string.Empty;
        public string SheetName { get; set; } = string.Empty;
        public string Views { get; set; } = string.Empty;
        public string Link { get; set; } = string.Empty;
        public string Column { get; set; } = string.Empty;
        public string Note { get; set; } = string.Empty;
    }

    public sealed class DeviceCountResult
    {
        public DeviceCountResult(CountBasis basis, List<PivotColumn> columns, List<PivotRow> rows, List<DetailRow> detail, int deviceCount)
        {
            Basis = basis;
            Columns = columns;
            Rows = rows;
            Detail = detail;
            DeviceCount = deviceCount;
        }

        public CountBasis Basis { get; }
        public List<PivotColumn> Columns { get; }
        public List<PivotRow> Rows { get; }
        public List<DetailRow> Detail { get; }
        /// <summary>Devices in scope, whether or not a column shows them.</summary>
        public int DeviceCount { get; }

        /// <summary>The sum of the columns: a device on two sheets counts twice.</summary>
        public int GrandTotal => Rows.Sum(r => r.Total);
        /// <summary>Devices shown in at least one column, each once (the rows share no device).</summary>
        public int UniqueElements => Rows.Sum(r => r.Unique);

        public List<string> TemporaryHideIsolateViews { get; set; } = new List<string>();
        public int LeftOutByPhase { get; set; }
        public int NestedCount { get; set; }
        public bool NestedCounted { get; set; }
        public string ScopeNote { get; set; } = string.Empty;
    }
}
