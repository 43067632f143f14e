/*
 * Holds the terms of a license document and converts them to and from the JSON object model.
 * Unknown members are kept, so a license that is read and written again still has them. FromJson
 * reads a parsed object and uses SeatActivation.FromJson for each activation entry; it throws
 * FormatException on wrong types, unreadable dates or an unknown edition. Problem then checks that
 * the terms fit together, ending with ActivationProblem on the seat and computer lists. It returns
 * a sentence rather than throwing, so a license that loaded but breaks a rule can still be
 * reported. ToJson writes the known members in a fixed order and then the kept extras, and
 * document dates are read and written only in the yyyy-MM-dd form.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using RevitTools.Core.Json;

namespace RevitTools.Core.Licensing {
    /// <summary>
    /// What a license file says: edition, seats, dates and the computers it is activated on.
    /// Here it is enough that the terms are well-formed.
    /// A verified but *invalid* license is loadable -- "time ended" / "not activated on this
    /// computer" are states of a valid file, not file damage -- which is why Problem() is
    /// separate from parsing.
    /// </summary>
    public sealed class LicenseData {
        /// <summary>
        /// Problem rejects any other Product value, and new instances start with this one.
        /// </summary>
        public const string ProductId       = "revit-tools";       // the product's license id
        /// <summary>
        /// The only non-null UpdatesRule that Problem accepts; any other rule text is reported as
        /// needing a newer version.
        /// </summary>
        public const string RuleV1PlusTwelveMonths = "v1-release-plus-12-months";
        public const string DateFormat      = "yyyy-MM-dd";        // the only date form in the file
        /// <summary>
        /// ActivationProblem rejects a seat that lists more computers than this.
        /// </summary>
        public const int    MaxComputersPerSeat = 2;               // the work computer + a laptop

        /// <summary>The product a license id stands for, named plainly.</summary>
        public static string ProductDisplayName(string id) {
            if (id == "schedule-link")   return "Schedule Link";
            if (id == ProductId)         return "Setwise for Revit";
            if (id == "setwise-autocad") return "Setwise for AutoCAD";
            if (id == "backcheck")       return "Backcheck";
            // Unknown ids come back wrapped in quotes so the message still shows the raw value; a
            // null id yields a pair of empty quotes.
            return "\"" + id + "\"";
        }

        public string Product    { get; set; } = ProductId;
        public string LicenseId  { get; set; } = string.Empty;
        public string Type       { get; set; } = "perpetual";      // "perpetual" is the only type for now
        public LicenseEdition Edition { get; set; }
        public string Licensee     { get; set; } = string.Empty;    // the person named on the license
        public string Organization { get; set; } = string.Empty;    // the company named on the license
        public string Email        { get; set; } = string.Empty;
        /// <summary>
        /// FromJson sets 1 when the field is absent and rejects anything outside 0 to int.MaxValue;
        /// at 0, ActivationProblem skips the seat-count check.
        /// </summary>
        public int    Seats        { get; set; } = 1;               // 0 = no limit (site/complimentary only)
        public DateTime  Issued    { get; set; }
        /// <summary>
        /// Problem requires this for every non-trial edition unless UpdatesRule is set; ToJson
        /// always writes the member, as null when unset.
        /// </summary>
        public DateTime? UpdatesUntil { get; set; }
        /// <summary>
        /// How the updates date is worked out instead of an explicit one.
        /// Null means the explicit updatesUntil field.
        /// </summary>
        public string UpdatesRule { get; set; }
        /// <summary>When `edition` is "trial": the day the evaluation runs out.</summary>
        public DateTime? Expires   { get; set; }
        /// <summary>
        /// Written only when set, like Expires.
        /// </summary>
        public DateTime? LeaseUntil { get; set; }
        public string Notes      { get; set; } = string.Empty;
        /// <summary>
        /// ToJson leaves the member out when this is empty, and FromJson gives empty when it is
        /// absent.
        /// </summary>
        public string Replaces   { get; set; } = string.Empty;     // a lost key's license id, if any
        public List<SeatActivation> Activations { get; } = new List<SeatActivation>();
        /// <summary>
        /// Document members whose names are not in Known, kept in read order; ToJson appends them
        /// after the known members.
        /// </summary>
        internal List<KeyValuePair<string, object>> Extra { get; } = new List<KeyValuePair<string, object>>();

        /// <summary>The updates (or, for a trial, evaluation) date in words.</summary>
        public string UpdatesText(LicenseVerdict verdict) {
            // A trial with an end date takes precedence over any verdict; a trial without Expires
            // falls through to the updates date.
            if (Edition == LicenseEdition.Trial && Expires.HasValue) return "Evaluation ends " + FriendlyDate(Expires.Value);
            // The verdict may be null, and then only the explicit field is used.
            DateTime? effective = verdict?.EffectiveUpdatesUntil;
            // The suffix is added only when the verdict's state is UpdatesEnded.
            if (effective.HasValue)
                return FriendlyDate(effective.Value) + (verdict.State == LicenseState.UpdatesEnded ? " (ended before this version)" : string.Empty);
            if (UpdatesUntil.HasValue) return FriendlyDate(UpdatesUntil.Value);
            // Reached when UpdatesRule stands in for a date and no verdict supplies an effective
            // date.
            return "Every early-access build, then v1.0 release + 12 months";
        }

        // ---- Activations --------------------------------------------------

        /// <summary>The seat whose computer list holds this computer's code, or null.
        /// Normalises first, so either form of the code identifies the same seat.</summary>
        public SeatActivation SeatFor(string code) {
            string canonical, compact;
            // A code that cannot be normalised is treated like an unknown computer. The ordinal
            // match against the canonical form works because ActivationProblem requires stored
            // codes to be in standard form.
            if (code == null || !ComputerCode.TryNormalize(code, out canonical, out compact)) return null;
            // The first seat listing the code wins.
            foreach (SeatActivation seat in Activations)
                foreach (string listed in seat.Computers)
                    if (string.Equals(listed, canonical, StringComparison.Ordinal)) return seat;
            return null;
        }

        /// <summary>Every activated computer in the file, in order of first appearance.</summary>
        public IReadOnlyList<string> AllComputers() {
            // A code listed on two seats appears once, at the position where it first occurs.
            List<string> codes = new List<string>();
            foreach (SeatActivation seat in Activations)
                foreach (string code in seat.Computers)
                    if (!codes.Contains(code)) codes.Add(code);
            return codes;
        }

        // ---- Editions and dates ------------------------------------------

        public static string EditionText(LicenseEdition edition) { return edition.ToString().ToLowerInvariant(); }

        public static bool TryParseEdition(string text, out LicenseEdition edition) {
            // The out value must be assigned even on failure, so Standard is returned with false;
            // callers must check the result.
            edition = LicenseEdition.Standard;
            // Null becomes empty and fails. Case and surrounding spaces are ignored, so "
            // Individual " gives Standard.
            switch ((text ?? string.Empty).Trim().ToLowerInvariant()) {
                case "standard": case "individual": edition = LicenseEdition.Standard; return true;
                case "founding": edition = LicenseEdition.Founding; return true;
                case "firm":     edition = LicenseEdition.Firm; return true;
                case "site":     edition = LicenseEdition.Site; return true;
                case "trial":    edition = LicenseEdition.Trial; return true;
                case "complimentary": edition = LicenseEdition.Complimentary; return true;
                default:         return false;
            }
        }

        /// <summary>Strict: exactly yyyy-mm-dd, a real date (no "2026-7-1", no "2026/07/01").</summary>
        public static bool TryParseDate(string text, out DateTime date) {
            // Surrounding spaces are trimmed first. With DateTimeStyles.None the result has Kind
            // Unspecified and a zero time of day.
            return DateTime.TryParseExact((text ?? string.Empty).Trim(), DateFormat,
                CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
        }

        /// <summary>
        /// The invariant culture keeps digits and separators fixed on any machine, so this output
        /// always parses back through TryParseDate.
        /// </summary>
        public static string FormatDate(DateTime date) { return date.ToString(DateFormat, CultureInfo.InvariantCulture); }

        /// <summary>"1 Sep 2026": for people, never for parsing.</summary>
        public static string FriendlyDate(DateTime date) { return date.ToString("d MMM yyyy", CultureInfo.InvariantCulture); }

        // ---- Validity ----------------------------------------------------

        /// <summary>
        /// null when the terms are well-formed; otherwise why not, in words a licensee and
        /// support can act on.
        /// </summary>
        public string Problem() {
            // The checks run in order and the first failure is returned. Product and type come
            // first, so a file for another product reports that rather than a missing field.
            if (!string.Equals(Product, ProductId, StringComparison.Ordinal))
                return "This license is for a different product (" + ProductDisplayName(Product) + "), not Setwise for Revit.";
            if (!string.Equals(Type, "perpetual", StringComparison.Ordinal))
                return "This license type (\"" + Type + "\") needs a newer version of Setwise.";
            if (string.IsNullOrWhiteSpace(LicenseId))
                return "The license has no license id.";
            if (string.IsNullOrWhiteSpace(Licensee) && string.IsNullOrWhiteSpace(Organization))
                return "The license names no licensee or company.";
            if (Seats < 0) return "The license has a negative seat count.";
            // For example, a Firm license with Seats 0 stops here.
            if (Seats == 0 && Edition != LicenseEdition.Site && Edition != LicenseEdition.Complimentary)
                return "Only site and complimentary licenses may have unlimited seats.";
            // Null means the explicit updatesUntil date is used; any other rule text is unknown to
            // this code.
            if (UpdatesRule != null && !string.Equals(UpdatesRule, RuleV1PlusTwelveMonths, StringComparison.Ordinal))
                return "This license's updates rule (\"" + UpdatesRule + "\") needs a newer version of Setwise.";
            // A trial needs Expires but not UpdatesUntil. Every other edition needs either
            // UpdatesUntil or a rule.
            if (Edition == LicenseEdition.Trial) {
                if (!Expires.HasValue) return "The trial license has no end date.";
            } else if (!UpdatesUntil.HasValue && UpdatesRule == null) {
                return "The license has no updates-until date.";
            }
            // Reached only when every term check passed.
            return ActivationProblem();
        }

        /// <summary>null when the computer lists are well-formed, in standard form, free of
        /// repeats, and fit the seat count.</summary>
        private string ActivationProblem() {
            // A document without an activations member parses to an empty list, which fails here.
            if (Activations.Count == 0)
                return "The license lists no activated computers. Every license file is made for the computers it is activated on.";
            // For example, Seats 2 with three activations gives "The license lists 3 activated
            // users but has 2 seats."
            if (Seats > 0 && Activations.Count > Seats)
                return "The license lists " + Activations.Count + " activated users but has " + Seats + (Seats == 1 ? " seat." : " seats.");
            for (int s = 0; s < Activations.Count; s++) {
                SeatActivation seat = Activations[s];
                // Messages name the seat by its user in quotes, or else by its 1-based position,
                // so an unnamed third seat reads "number 3".
                string whose = seat.User.Length > 0 ? "\"" + seat.User + "\"" : "number " + (s + 1).ToString(CultureInfo.InvariantCulture);
                if (seat.Computers.Count == 0) return "Seat " + whose + " lists no computer.";
                if (seat.Computers.Count > MaxComputersPerSeat)
                    return "Seat " + whose + " lists " + seat.Computers.Count + " computers; one seat may be activated on at most "
                           + MaxComputersPerSeat + ".";
                for (int c = 0; c < seat.Computers.Count; c++) {
                    string code = seat.Computers[c];
                    // A non-standard code is split into two cases. If it cannot be normalised,
                    // TryNormalize's second output becomes the message. If it can, it is reported
                    // as readable but written in the wrong form.
                    if (!ComputerCode.IsStandard(code)) {
                        string form, detail;
                        if (!ComputerCode.TryNormalize(code, out form, out detail))
                            return "Seat " + whose + ": " + detail;   // the signature covers the bytes, so a bad code is damage, not a typo
                        return "Seat " + whose + " lists \"" + code + "\" in a non-standard form.";
                    }
                    // Repeats are checked only within one seat, against earlier entries; the same
                    // code on two different seats passes here.
                    for (int earlier = 0; earlier < c; earlier++)
                        if (string.Equals(seat.Computers[earlier], code, StringComparison.Ordinal))
                            return "Seat " + whose + " lists computer " + code + " twice.";
                }
            }
            return null;
        }

        // ---- JSON ----------------------------------------------------------

        internal JsonObject ToJson() {
            JsonObject o = new JsonObject();
            o.Add("product",     Product);
            o.Add("licenseId",   LicenseId);
            o.Add("type",        Type);
            o.Add("edition",     EditionText(Edition));
            o.Add("licensee",    Licensee);
            o.Add("organization", Organization);
            o.Add("email",       Email);
            // Written as long, the only number type FromJson accepts for seats.
            o.Add("seats",       (long)Seats);
            o.Add("issued",      FormatDate(Issued));
            // Unlike updatesRule, expires and leaseUntil, this member is written even when unset,
            // as null.
            o.Add("updatesUntil", UpdatesUntil.HasValue ? FormatDate(UpdatesUntil.Value) : null);
            if (UpdatesRule != null) o.Add("updatesRule", UpdatesRule);
            if (Expires.HasValue) o.Add("expires", FormatDate(Expires.Value));
            if (LeaseUntil.HasValue) o.Add("leaseUntil", FormatDate(LeaseUntil.Value));
            o.Add("notes",       Notes);
            if (Replaces.Length > 0) o.Add("replaces", Replaces);
            List<object> seats = new List<object>();
            foreach (SeatActivation seat in Activations) seats.Add(seat.ToJson());
            o.Add("activations", seats);
            // An extra whose key is already present is dropped, so the object never holds a key
            // twice.
            foreach (KeyValuePair<string, object> extra in Extra)   // fields a later product wrote: kept verbatim (and signed)
                if (!o.Contains(extra.Key)) o.Add(extra.Key, extra.Value);
            return o;
        }

        internal static LicenseData FromJson(JsonObject o) {
            // Product and licenseId are required; the other text fields default to empty. Type
            // falls back to perpetual only when the key is missing.
            LicenseData data = new LicenseData {
                Product      = Text(o, "product", true),
                LicenseId    = Text(o, "licenseId", true),
                Type         = o.Contains("type") ? Text(o, "type", true) : "perpetual",
                Licensee     = Text(o, "licensee", false),
                Organization = Text(o, "organization", false),
                Email        = Text(o, "email", false),
                Notes        = Text(o, "notes", false),
                Replaces     = Text(o, "replaces", false),
            };
            string edition = Text(o, "edition", false);
            if (edition.Length == 0) edition = "standard";   // a file without the field is a standard license
            LicenseEdition parsedEdition;
            // An edition this code does not know stops the load, unlike an unknown product or
            // type, which Problem reports later.
            if (!TryParseEdition(edition, out parsedEdition))
                throw new FormatException("This license edition (\"" + edition + "\") needs a newer version of Setwise.");
            data.Edition = parsedEdition;

            // Only a long from 0 to int.MaxValue is accepted. For example, 3 gives 3, while -1 or
            // any other value type throws.
            object seats = o.Get("seats");
            if (seats == null) data.Seats = 1;
            else if (seats is long && (long)seats >= 0 && (long)seats <= int.MaxValue) data.Seats = (int)(long)seats;
            else throw new FormatException("The license's seat count is not a whole number.");

            // Issued is the one required date. The others are null when absent but still throw
            // when present and malformed.
            data.Issued = Date(o, "issued") ?? throw new FormatException("The license has no issue date.");
            data.UpdatesUntil    = Date(o, "updatesUntil");
            data.Expires         = Date(o, "expires");
            data.LeaseUntil      = Date(o, "leaseUntil");
            object updatesRule   = o.Get("updatesRule");
            // When present, the rule must be text; its value is checked later by Problem.
            if (updatesRule != null && !(updatesRule is string)) throw new FormatException("The license's updates rule is not text.");
            data.UpdatesRule     = updatesRule as string;

            object seatsObj = o.Get("activations");
            // A missing member leaves Activations empty rather than failing the parse.
            if (seatsObj != null) {
                if (!(seatsObj is List<object> list)) throw new FormatException("The license's activations are not a list.");
                foreach (object entry in list) {
                    if (!(entry is JsonObject so)) throw new FormatException("A license activation entry is not an object.");
                    data.Activations.Add(SeatActivation.FromJson(so));
                }
            }
            // Pairs are copied in document order, so ToJson re-emits the extras in the same order.
            foreach (KeyValuePair<string, object> member in o.Pairs)
                if (!Known.Contains(member.Key)) data.Extra.Add(member);
            return data;
        }

        /// <summary>
        /// Lists every license member that FromJson reads; a member read above but left out here
        /// would also be copied into Extra.
        /// </summary>
        private static readonly HashSet<string> Known = new HashSet<string>(StringComparer.Ordinal) {
            "product", "licenseId", "type", "edition", "licensee", "organization", "email", "seats", "issued",
            "updatesUntil", "updatesRule", "expires", "leaseUntil", "notes", "replaces", "activations"
        };

        /// <summary>
        /// A missing required field throws, while a missing optional field gives empty. A present
        /// value that is not a string throws even when the field is optional.
        /// </summary>
        internal static string Text(JsonObject o, string key, bool required) {
            object value = o.Get(key);
            if (value == null) {
                if (required) throw new FormatException("The license has no \"" + key + "\" field.");
                return string.Empty;
            }
            if (value is string s) return s;
            throw new FormatException("The license field \"" + key + "\" is not text.");
        }

        /// <summary>
        /// Absent gives null. Any present value that is not a strict yyyy-MM-dd string throws.
        /// </summary>
        internal static DateTime? Date(JsonObject o, string key) {
            object value = o.Get(key);
            if (value == null) return null;
            if (value is string s && TryParseDate(s, out DateTime date)) return date;
            throw new FormatException("The license field \"" + key + "\" is not a date (yyyy-mm-dd).");
        }
    }

    /// <summary>
    /// One seat: a person and the computers running it.
    /// </summary>
    public sealed class SeatActivation {
        public SeatActivation(string user, IEnumerable<string> computers) {
            User      = user ?? string.Empty;
            // The codes are copied into a new list, and a null sequence gives an empty one.
            Computers = new List<string>(computers ?? new string[0]);
        }
        /// <summary>Who this seat is: the licensee's own name, or (for an organisation) a label
        /// the organisation keeps.</summary>
        public string User { get; set; }
        /// <summary>The computer codes activated on this seat;
        /// at most `LicenseData.MaxComputersPerSeat` (the work computer plus a laptop).</summary>
        public List<string> Computers { get; }
        /// <summary>Past moves, as dates.</summary>
        public List<DateTime> Moves { get; } = new List<DateTime>();
        /// <summary>
        /// Members of the activation entry other than user, computers and moves, in read order.
        /// </summary>
        internal List<KeyValuePair<string, object>> Extra { get; } = new List<KeyValuePair<string, object>>();

        internal JsonObject ToJson() {
            JsonObject o = new JsonObject();
            o.Add("user", User);
            List<object> computers = new List<object>();
            foreach (string c in Computers) computers.Add(c);
            o.Add("computers", computers);
            // The moves member is left out when there are none.
            if (Moves.Count > 0) {
                List<object> moves = new List<object>();
                foreach (DateTime m in Moves) moves.Add(LicenseData.FormatDate(m));
                o.Add("moves", moves);
            }
            foreach (KeyValuePair<string, object> extra in Extra)
                if (!o.Contains(extra.Key)) o.Add(extra.Key, extra.Value);
            return o;
        }

        internal static SeatActivation FromJson(JsonObject o) {
            // The user is optional and becomes empty when absent.
            SeatActivation seat = new SeatActivation(LicenseData.Text(o, "user", false), new string[0]);
            // A missing computers member, or one that is not a list, throws.
            if (!(o.Get("computers") is List<object> computers))
                throw new FormatException("A license activation entry has no list of computers.");
            foreach (object c in computers)
                seat.Computers.Add(c is string s ? s : throw new FormatException("A computer code in the license is not text."));
            object movesObj = o.Get("moves");
            if (movesObj != null) {
                if (!(movesObj is List<object> list)) throw new FormatException("A license activation's moves are not a list.");
                // Each move must be a string in strict yyyy-MM-dd form; the first bad entry aborts
                // the read.
                foreach (object entry in list)
                    if (!(entry is string s) || !LicenseData.TryParseDate(s, out DateTime date))
                        throw new FormatException("A license activation's move date is not a date (yyyy-mm-dd).");
                    else seat.Moves.Add(date);
            }
            foreach (KeyValuePair<string, object> member in o.Pairs)
                if (member.Key != "user" && member.Key != "computers" && member.Key != "moves") seat.Extra.Add(member);
            return seat;
        }
    }
}
