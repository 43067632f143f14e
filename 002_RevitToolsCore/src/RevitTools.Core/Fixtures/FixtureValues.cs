/*
 * Keeps a building's fixture table and demand curve together with an approval that is tied to a
 * hash of both. Approve stores that hash only when both tables pass Validate, and IsApproved
 * re-validates them and compares the stored hash with a fresh one, so editing either table
 * withdraws the approval. ToJson and FromJson keep both tables and the approval fields in one JSON
 * object. FixtureValuesText builds the wording for asking whether pasted rows replace or follow
 * existing ones.
 */
using System;
using System.Globalization;
using RevitTools.Core.Json;
using RevitTools.Core.Licensing;

namespace RevitTools.Core.Fixtures
{
    /// <summary>One building's fixture table and demand curve, and who
    /// approved them.</summary>
    public sealed class FixtureValues
    {
        public const string Section = "fixtureUnits";

        public FixtureTable Fixtures { get; set; } = new FixtureTable();
        public CurveTable Curve { get; set; } = new CurveTable();
        public string ApprovedFingerprint { get; set; } = string.Empty;
        public string ApprovedBy { get; set; } = string.Empty;
        public string ApprovedOn { get; set; } = string.Empty;

        public string ApprovedOnText
        {
            get
            {
                DateTime d;
                // A stored date that LicenseData cannot parse is shown exactly as stored.
                return LicenseData.TryParseDate(ApprovedOn, out d)
                    ? LicenseData.FriendlyDate(d) : ApprovedOn;
            }
        }

        public string Fingerprint()
        {
            return FingerprintOf(Fixtures, Curve);
        }

        /// <summary>The fingerprint an approval is kept under: both tables
        /// together, so an edit to either undoes the approval.</summary>
        public static string FingerprintOf(FixtureTable fixtures, CurveTable curve)
        {
            // The two table fingerprints are joined with "/" and hashed again, giving one value
            // for the pair.
            return FixtureTable.Hash(fixtures.Fingerprint() + "/" + curve.Fingerprint());
        }

        public bool IsApproved
        {
            get
            {
                // Both tables are re-validated on every read, so reading this refreshes each row's
                // problems as well.
                Fixtures.Validate();
                Curve.Validate();
                // An empty stored fingerprint never counts as approved, even if both tables pass.
                return Fixtures.AllOk && Curve.AllOk
                    && ApprovedFingerprint.Length > 0
                    && string.Equals(ApprovedFingerprint, Fingerprint(), StringComparison.Ordinal);
            }
        }

        public bool Approve(string user, DateTime when)
        {
            Fixtures.Validate();
            Curve.Validate();
            // When either table fails, nothing is changed, including any earlier approval fields.
            if (!Fixtures.AllOk || !Curve.AllOk) return false;
            ApprovedFingerprint = Fingerprint();
            ApprovedBy = user ?? string.Empty;
            // Stored as yyyy-MM-dd in the invariant culture; ApprovedOnText turns it into a
            // friendlier form for display.
            ApprovedOn = when.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            return true;
        }

        public JsonObject ToJson()
        {
            JsonObject o = Fixtures.ToJson();
            // The curve's "curve" entry is copied into the fixture table's own object, so both
            // tables share one JSON object and FromJson reads each from the same one.
            foreach (string k in new[] { "curve" }) o.Add(k, Curve.ToJson().Get(k));
            o.Add("approvedFingerprint", ApprovedFingerprint);
            o.Add("approvedBy", ApprovedBy);
            o.Add("approvedOn", ApprovedOn);
            return o;
        }

        public static FixtureValues FromJson(JsonObject o)
        {
            return new FixtureValues
            {
                Fixtures = FixtureTable.FromJson(o),
                Curve = CurveTable.FromJson(o),
                ApprovedFingerprint = o?.Get("approvedFingerprint") as string ?? string.Empty,
                ApprovedBy = o?.Get("approvedBy") as string ?? string.Empty,
                ApprovedOn = o?.Get("approvedOn") as string ?? string.Empty,
            };
        }
    }

    /// <summary>Asking before pasting over rows already in the list.</summary>
    public static class FixtureValuesText
    {
        public const string ReplaceButton = "Replace the list";
        public const string AddButton = "Add below";

        public static string PasteHeading(int existing)
        {
            return "The list already has " + existing + (existing == 1 ? " row" : " rows");
        }

        public static string PasteText(int existing, int count, string how)
        {
            // With one existing row, three new ones and how = "pasted", this reads: Replace the
            // row with the 3 pasted rows, or add the pasted rows below it?
            return "Replace the " + (existing == 1 ? "row" : existing + " rows")
                + " with the " + (count == 1 ? how + " row" : count + " " + how + " rows")
                + ", or add the " + how + (count == 1 ? " row" : " rows")
                + " below " + (existing == 1 ? "it" : "them") + "?";
        }
    }
}
