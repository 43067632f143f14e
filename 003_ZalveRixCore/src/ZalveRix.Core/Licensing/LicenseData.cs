/*
 * Holds the terms of a license read from JSON. FromJson throws FormatException when a field has
 * the wrong shape and fills in defaults for optional fields that are absent. Problem then checks
 * the terms in a fixed order and returns the first failure as a sentence, or null. SeatFor and
 * AllComputers search the seat list, the date helpers share a single strict format for parsing and
 * writing, and UpdatesText chooses the wording shown for the updates date.
 */
namespace ZalveRix.Core.Licensing
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;

    /// <summary>
    /// What a license file says: edition, seats, dates and the computers it is activated on.
    /// The same terms as RevitTools.Core.Licensing.LicenseData, for this product's id.
    /// Problem() is separate from parsing: a verified file can still be invalid here.
    /// </summary>
    public sealed class LicenseData
    {
        public const string ProductId = "setwise-autocad";
        /// <summary>
        /// The only UpdatesRule value that Problem accepts; any other non-null rule is reported as
        /// needing a newer version.
        /// </summary>
        public const string RuleV1PlusTwelveMonths = "v1-release-plus-12-months";
        public const string DateFormat = "yyyy-MM-dd";
        public const int MaxComputersPerSeat = 2;   // the work computer + a laptop

        public string Product { get; set; } = ProductId;
        public string LicenseId { get; set; } = string.Empty;
        public string Type { get; set; } = "perpetual";
        public LicenseEdition Edition { get; set; }
        public string Licensee { get; set; } = string.Empty;
        public string Organization { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public int Seats { get; set; } = 1;   // 0 = no limit (site/complimentary only)
        public DateTime Issued { get; set; }
        public DateTime? UpdatesUntil { get; set; }
        /// <summary>How the updates date is worked out instead of an explicit one; null means UpdatesUntil.</summary>
        public string UpdatesRule { get; set; }
        /// <summary>For a trial: the day the evaluation runs out.</summary>
        public DateTime? Expires { get; set; }
        /// <summary>
        /// Parsed from the optional "leaseUntil" field; none of the checks here read it.
        /// </summary>
        public DateTime? LeaseUntil { get; set; }
        public string Notes { get; set; } = string.Empty;
        public string Replaces { get; set; } = string.Empty;
        public List<SeatActivation> Activations { get; } = new List<SeatActivation>();

        /// <summary>The updates (or, for a trial, evaluation) date in words.</summary>
        public string UpdatesText(LicenseVerdict verdict)
        {
            // For a trial with an end date, this wins over the verdict and over UpdatesUntil.
            if (Edition == LicenseEdition.Trial && Expires.HasValue) { return "Evaluation ends " + FriendlyDate(Expires.Value); }
            // A null verdict, or one with no effective date, falls through to the explicit
            // UpdatesUntil and then to the rule wording.
            DateTime? effective = verdict?.EffectiveUpdatesUntil;
            if (effective.HasValue)
            {
                // verdict is non-null here, because effective has a value only when it came from a
                // verdict.
                return FriendlyDate(effective.Value) + (verdict.State == LicenseState.UpdatesEnded ? " (ended before this version)" : string.Empty);
            }
            if (UpdatesUntil.HasValue) { return FriendlyDate(UpdatesUntil.Value); }
            return "Every early-access build, then v1.0 release + 12 months";
        }

        /// <summary>The seat whose computers hold this computer's code (either form), or null.</summary>
        public SeatActivation SeatFor(string code)
        {
            string canonical, compact;
            // A code that cannot be normalized matches no seat. Otherwise its canonical form is
            // compared by exact string equality with the stored codes, and the first seat that
            // holds it is returned.
            if (code == null || !ComputerCode.TryNormalize(code, out canonical, out compact)) { return null; }
            foreach (SeatActivation seat in Activations)
            {
                if (seat.Computers.Contains(canonical)) { return seat; }
            }
            return null;
        }

        /// <summary>Every activated computer in the file, in order of first appearance.</summary>
        public IReadOnlyList<string> AllComputers()
        {
            List<string> codes = new List<string>();
            foreach (SeatActivation seat in Activations)
            {
                // A code listed under several seats appears once, at its first position.
                foreach (string code in seat.Computers) { if (!codes.Contains(code)) { codes.Add(code); } }
            }
            return codes;
        }

        /// <summary>
        /// Gives the enum name in lower case, so Standard becomes "standard".
        /// </summary>
        public static string EditionText(LicenseEdition edition) { return edition.ToString().ToLowerInvariant(); }

        /// <summary>Strict: exactly yyyy-mm-dd, a real date.</summary>
        public static bool TryParseDate(string text, out DateTime date)
        {
            // The text is trimmed first. A one-digit month or day, or a day that does not exist in
            // its month, fails to parse.
            return DateTime.TryParseExact((text ?? string.Empty).Trim(), DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
        }

        public static string FormatDate(DateTime date) { return date.ToString(DateFormat, CultureInfo.InvariantCulture); }

        /// <summary>"1 Sep 2026": for people, never for parsing.</summary>
        public static string FriendlyDate(DateTime date) { return date.ToString("d MMM yyyy", CultureInfo.InvariantCulture); }

        /// <summary>null when the terms are well-formed; otherwise why not, in plain words.</summary>
        public string Problem()
        {
            // Checks run in this order and stop at the first failure, so a product mismatch hides
            // every later problem.
            if (!string.Equals(Product, ProductId, StringComparison.Ordinal))
            {
                return "This license is for a different product (\"" + Product + "\"), not Setwise for AutoCAD.";
            }
            if (!string.Equals(Type, "perpetual", StringComparison.Ordinal)) { return "This license type (\"" + Type + "\") needs a newer version of Setwise for AutoCAD."; }
            if (string.IsNullOrWhiteSpace(LicenseId)) { return "The license has no license id."; }
            if (string.IsNullOrWhiteSpace(Licensee) && string.IsNullOrWhiteSpace(Organization)) { return "The license names no licensee or company."; }
            if (Seats < 0) { return "The license has a negative seat count."; }
            // Seats 0 means unlimited and is allowed only for site and complimentary editions.
            if (Seats == 0 && Edition != LicenseEdition.Site && Edition != LicenseEdition.Complimentary)
            {
                return "Only site and complimentary licenses may have unlimited seats.";
            }
            if (UpdatesRule != null && !string.Equals(UpdatesRule, RuleV1PlusTwelveMonths, StringComparison.Ordinal))
            {
                return "This license's updates rule (\"" + UpdatesRule + "\") needs a newer version of Setwise for AutoCAD.";
            }
            if (Edition == LicenseEdition.Trial && !Expires.HasValue) { return "The trial license has no end date."; }
            // A non-trial license needs either an explicit UpdatesUntil or a rule to work it out
            // from.
            if (Edition != LicenseEdition.Trial && !UpdatesUntil.HasValue && UpdatesRule == null) { return "The license has no updates-until date."; }
            if (Activations.Count == 0) { return "The license lists no activated computers. Every license file is made for the computers it is activated on."; }
            // This counts seat entries, not computers. For example, 2 seats with 3 activation
            // entries gives "lists 3 activated users but has 2 seats."
            if (Seats > 0 && Activations.Count > Seats)
            {
                return "The license lists " + Activations.Count + " activated users but has " + Seats + (Seats == 1 ? " seat." : " seats.");
            }
            for (int s = 0; s < Activations.Count; s++)
            {
                SeatActivation seat = Activations[s];
                // A seat is named by its user when it has one, or by its 1-based position, for
                // example "number 2".
                string whose = seat.User.Length > 0 ? "\"" + seat.User + "\"" : "number " + (s + 1).ToString(CultureInfo.InvariantCulture);
                if (seat.Computers.Count == 0) { return "Seat " + whose + " lists no computer."; }
                if (seat.Computers.Count > MaxComputersPerSeat)
                {
                    return "Seat " + whose + " lists " + seat.Computers.Count + " computers; one seat may be activated on at most " + MaxComputersPerSeat + ".";
                }
                for (int c = 0; c < seat.Computers.Count; c++)
                {
                    string code = seat.Computers[c], form, detail;
                    if (!ComputerCode.IsStandard(code))
                    {
                        // If the code normalizes, only its form is wrong. Otherwise the text that
                        // TryNormalize puts in its third out value is shown as the reason.
                        return ComputerCode.TryNormalize(code, out form, out detail)
                            ? "Seat " + whose + " lists \"" + code + "\" in a non-standard form."
                            : "Seat " + whose + ": " + detail;
                    }
                    // An earlier exact match in the same seat means a duplicate; the same code
                    // under two different seats is not checked here.
                    if (seat.Computers.IndexOf(code) < c) { return "Seat " + whose + " lists computer " + code + " twice."; }
                }
            }
            return null;
        }

        internal static LicenseData FromJson(JsonObject o)
        {
            LicenseData data = new LicenseData
            {
                Product = Text(o, "product", true),
                LicenseId = Text(o, "licenseId", true),
                Type = o.Contains("type") ? Text(o, "type", true) : "perpetual",
                Licensee = Text(o, "licensee", false),
                Organization = Text(o, "organization", false),
                Email = Text(o, "email", false),
                Notes = Text(o, "notes", false),
                Replaces = Text(o, "replaces", false),
            };
            string edition = Text(o, "edition", false);
            switch (edition.Trim().ToLowerInvariant())
            {
                // A missing or empty edition, and the alias "individual", both become Standard.
                // Any unrecognised word throws instead of guessing.
                case "": case "standard": case "individual": data.Edition = LicenseEdition.Standard; break;   // no field: a standard license
                case "founding": data.Edition = LicenseEdition.Founding; break;
                case "firm": data.Edition = LicenseEdition.Firm; break;
                case "site": data.Edition = LicenseEdition.Site; break;
                case "trial": data.Edition = LicenseEdition.Trial; break;
                case "complimentary": data.Edition = LicenseEdition.Complimentary; break;
                default: throw new FormatException("This license edition (\"" + edition + "\") needs a newer version of Setwise for AutoCAD.");
            }

            object seats = o.Get("seats");
            // When seats is absent the license gets 1 seat. A whole number from 0 to int.MaxValue
            // is taken as the seat count, and any other value, such as -1, throws.
            if (seats == null) { data.Seats = 1; }
            else if (seats is long n && n >= 0 && n <= int.MaxValue) { data.Seats = (int)n; }
            else { throw new FormatException("The license's seat count is not a whole number."); }

            // Issued is the only required date. The other dates stay null when absent and throw
            // when present but malformed.
            data.Issued = Date(o, "issued") ?? throw new FormatException("The license has no issue date.");
            data.UpdatesUntil = Date(o, "updatesUntil");
            data.Expires = Date(o, "expires");
            data.LeaseUntil = Date(o, "leaseUntil");
            object rule = o.Get("updatesRule");
            if (rule != null && !(rule is string)) { throw new FormatException("The license's updates rule is not text."); }
            // Only the rule's type is checked here; Problem checks its value.
            data.UpdatesRule = rule as string;

            object activations = o.Get("activations");
            if (activations != null && !(activations is List<object>)) { throw new FormatException("The license's activations are not a list."); }
            // Missing activations give an empty list, which Problem then reports. Codes are stored
            // exactly as written, and their form is checked later by Problem.
            foreach (object entry in (activations as List<object>) ?? new List<object>())
            {
                if (!(entry is JsonObject seat)) { throw new FormatException("A license activation entry is not an object."); }
                if (!(seat.Get("computers") is List<object> computers)) { throw new FormatException("A license activation entry has no list of computers."); }
                SeatActivation one = new SeatActivation { User = Text(seat, "user", false) };
                foreach (object c in computers)
                {
                    one.Computers.Add(c as string ?? throw new FormatException("A computer code in the license is not text."));
                }
                data.Activations.Add(one);
            }
            return data;
        }

        private static string Text(JsonObject o, string key, bool required)
        {
            object value = o.Get(key);
            if (value == null)
            {
                // A null from Get counts as absent. A required field fails, and an optional one
                // becomes "".
                if (required) { throw new FormatException("The license has no \"" + key + "\" field."); }
                return string.Empty;
            }
            return value as string ?? throw new FormatException("The license field \"" + key + "\" is not text.");
        }

        private static DateTime? Date(JsonObject o, string key)
        {
            object value = o.Get(key);
            if (value == null) { return null; }
            DateTime date;
            // A value that is not text, or text not in strict yyyy-MM-dd form, throws with the
            // field name.
            if (value is string s && TryParseDate(s, out date)) { return date; }
            throw new FormatException("The license field \"" + key + "\" is not a date (yyyy-mm-dd).");
        }
    }

    /// <summary>One seat: a person and the computers running it.</summary>
    public sealed class SeatActivation
    {
        /// <summary>The licensee's own name, or a label the organisation keeps.</summary>
        public string User { get; set; } = string.Empty;

        /// <summary>The computer codes activated on this seat; at most LicenseData.MaxComputersPerSeat.</summary>
        public List<string> Computers { get; } = new List<string>();
    }
}
