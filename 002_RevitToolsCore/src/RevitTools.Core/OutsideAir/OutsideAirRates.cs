using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RevitTools.Core.Licensing;

namespace RevitTools.Core.OutsideAir
{
    /// <summary>
    /// The outside-air rate page as stored: the table, plus who approved it, when, and which table it was.
    /// </summary>
    public sealed class OutsideAirRates
    {
        public const string Section = "outsideAir";

        /// <summary>The whole table, including rows the builder has not finished: a half-entered rate is not a
        /// mistake to throw away half-way through typing it, so storage keeps it and the engine decides what it
        /// is worth.</summary>
        public RateTable Table { get; set; } = new RateTable();
        public string ApprovedFingerprint { get; set; } = string.Empty;
        public string ApprovedBy { get; set; } = string.Empty;
        public string ApprovedOn { get; set; } = string.Empty;

        /// <summary>Reads a saved page; approval fields that are missing come out empty.</summary>
        public static OutsideAirRates FromJson(Json.JsonObject o) => new OutsideAirRates
        {
            Table = RateTable.FromJson(o),
            ApprovedFingerprint = o?.Get("approvedFingerprint") as string ?? string.Empty,
            ApprovedBy = o?.Get("approvedBy") as string ?? string.Empty,
            ApprovedOn = o?.Get("approvedOn") as string ?? string.Empty,
        };

        /// <summary>
        /// The stored date in friendly form when it parses, otherwise the stored text as it is.
        /// </summary>
        public string ApprovedOnText => LicenseData.TryParseDate(ApprovedOn, out var d) ? LicenseData.FriendlyDate(d) : ApprovedOn;

        /// <summary>Marking the screen with the table as it is records WHICH table, so that one tool's mark can
        /// never be read as another's. Returns false if there is nothing clean to approve.</summary>
        public bool Approve(string user, System.DateTime when)
        {
            Table.Validate();
            // An unclean table is refused, and the approval fields already stored are left as they
            // were.
            if (!Table.AllOk) return false;
            // The fingerprint ties the approval to this exact table, so a later edit that changes
            // the fingerprint drops the approval.
            ApprovedFingerprint = Table.Fingerprint();
            ApprovedBy = user ?? string.Empty;
            // Stored as yyyy-MM-dd in the invariant culture so it reads back the same on any
            // machine.
            ApprovedOn = when.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            return true;
        }

        /// <summary>True when the table is clean and is the very table that was approved.</summary>
        public bool IsApproved
        {
            // Worked out again on every read. An empty fingerprint is never approved, and the
            // ordinal compare means any change in the fingerprint text counts.
            get { Table.Validate(); return Table.AllOk && ApprovedFingerprint.Length > 0 && string.Equals(ApprovedFingerprint, Table.Fingerprint(), System.StringComparison.Ordinal); }
        }

        public Json.JsonObject ToJson()
        {
            // The approval fields go into the table's own object, which is where FromJson reads
            // them back from.
            var o = Table.ToJson();
            o.Add("approvedFingerprint", ApprovedFingerprint);
            o.Add("approvedBy", ApprovedBy);
            o.Add("approvedOn", ApprovedOn);
            return o;
        }
    }

    /// <summary>One rate line on the sheet: what it is called, what its three numbers are, and what counts as it.</summary>
    public sealed class RateRow
    {
        public string Name { get; set; } = string.Empty;
        public string RpText { get; set; } = string.Empty;
        public string RaText { get; set; } = string.Empty;
        public string PeopleText { get; set; } = string.Empty;

        /// <summary>Free text: the words that count a room as this space type, comma or semicolon separated, e.g.
        /// "classroom, cafeteria, corridor". Only used for a room whose type was not picked by hand.</summary>
        public string Match { get; set; } = string.Empty;

        /// <summary>What validation found, per column.</summary>
        public Dictionary<RateColumn, string> Problems { get; } = new Dictionary<RateColumn, string>();

        public List<string> Warnings { get; } = new List<string>();
        public bool IsOk => Problems.Count == 0;

        /// <summary>
        /// Parsed on every read. Null when the text does not parse, which Run treats as an
        /// unfinished line and leaves the room out.
        /// </summary>
        public double? Rp => RateTable.ParseNumber(RpText, out _);
        public double? Ra => RateTable.ParseNumber(RaText, out _);
        public double? PeoplePer1000 => RateTable.ParseNumber(PeopleText, out _);

        /// <summary>The match words as the sheet's comma-or-semicolon list, trimmed, empties dropped.</summary>
        public IReadOnlyList<string> MatchWords => Enumerable.ToList(Enumerable.Where(Enumerable.Select((Match ?? string.Empty).Split(new[] { ',', ';' }, System.StringSplitOptions.RemoveEmptyEntries),
            (string w) => w.Trim()), (string w) => w.Length > 0));
    }
}
