/*
 * Holds the outcome of planning a sheet job and renders it as text. A planner fills Rows, Steps
 * and Notes and may set Refused. The counts and strings here are computed from Rows on each call,
 * so they reflect the rows as they stand at that moment. Summary feeds the status line,
 * ConfirmText builds the confirmation prompt, and ApplyLabel cuts the button caption from that
 * prompt's first sentence. Fingerprint hashes the kind, the refusal flag and the rows, so two
 * plans can be compared cheaply.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace RevitTools.Core.Sheets
{
    /// <summary>
    /// The result of planning a sheet job: the rows that would be written, the order Revit would apply the
    /// number changes in, and the summary, confirmation text and apply label built from them.
    /// </summary>
    public sealed class SheetPlan
    {
        /// <summary>Longest Apply label.</summary>
        public const int MaxApplyLabel = 32;

        /// <summary>
        /// The kind is fixed here, and Fingerprint includes it, so plans of different kinds never
        /// compare equal.
        /// </summary>
        public SheetPlan(SheetPlanKind kind) => Kind = kind;

        public SheetPlanKind Kind { get; }

        /// <summary>True when the whole job was refused and nothing will be written.</summary>
        public bool Refused { get; set; }

        /// <summary>
        /// Summary inserts this text as written between "Refused: " and " Nothing will change.", so
        /// it should end with its own full stop.
        /// </summary>
        public string RefusedReason { get; set; } = string.Empty;

        public string NumberingProblem { get; set; } = string.Empty;

        /// <summary>
        /// Filled in preview order; Fingerprint serialises the rows in this order, so reordering
        /// the same rows changes the fingerprint.
        /// </summary>
        public List<SheetPlanRow> Rows { get; } = new List<SheetPlanRow>();

        /// <summary>Renumbering steps, in the order they are applied.</summary>
        public List<RenumberStep> Steps { get; } = new List<RenumberStep>();

        /// <summary>Facts worth stating before the user confirms, one each.</summary>
        public List<string> Notes { get; } = new List<string>();

        /// <summary>Rows that would create, rename, renumber or set parameters.</summary>
        public int ChangeCount => Refused ? 0 : Rows.Count(r => r.Changes);

        /// <summary>
        /// ChangeCount is already zero when the plan is refused, so a refused plan can never be
        /// applied.
        /// </summary>
        public bool CanApply => !Refused && ChangeCount > 0;

        /// <summary>
        /// Counts rows by action even when the plan is refused; ChangeCount is the count that
        /// honours Refused.
        /// </summary>
        public int Count(SheetAction action) => Rows.Count(r => r.Action == action);

        /// <summary>The action's name.</summary>
        public static string Title(SheetAction action)
        {
            // Any action not listed, Error included, gets the title "Error".
            switch (action)
            {
                case SheetAction.NewSheet: return "New sheet";
                case SheetAction.NewPlaceholder: return "New placeholder";
                case SheetAction.ConvertPlaceholder: return "Convert placeholder";
                case SheetAction.Rename: return "Rename";
                case SheetAction.Renumber: return "Renumber";
                case SheetAction.RenumberAndRename: return "Renumber and rename";
                case SheetAction.SetParameters: return "Set parameters";
                case SheetAction.Unchanged: return "Unchanged";
                case SheetAction.Skipped: return "Skipped";
                default: return "Error";
            }
        }

        /// <summary>
        /// Gives Summary a singular or plural phrase; actions not listed reuse their lowercased
        /// Title, which reads the same for one row or many.
        /// </summary>
        private static string Phrase(SheetAction action, int n)
        {
            switch (action)
            {
                case SheetAction.NewSheet: return n == 1 ? "new sheet" : "new sheets";
                case SheetAction.NewPlaceholder: return n == 1 ? "new placeholder" : "new placeholders";
                case SheetAction.ConvertPlaceholder: return n == 1 ? "placeholder to convert" : "placeholders to convert";
                case SheetAction.Error: return n == 1 ? "error" : "errors";
                default: return Title(action).ToLowerInvariant();
            }
        }

        /// <summary>The status bar's one-line account of the plan.</summary>
        public string Summary()
        {
            var parts = new List<string>();
            // Walks the enum in its value order, so parts always appear in the same order, and
            // skips actions with no rows: four rows that all rename give "4 rows: 4 rename".
            foreach (SheetAction action in Enum.GetValues(typeof(SheetAction)))
            {
                int n = Count(action);
                if (n > 0) parts.Add(n + " " + Phrase(action, n));
            }
            var text = Rows.Count + (Rows.Count == 1 ? " row" : " rows") + (parts.Count == 0 ? string.Empty : ": " + string.Join(", ", parts));
            // A refused plan still lists its rows, followed by the reason.
            if (Refused) text += ". Refused: " + RefusedReason + " Nothing will change.";
            return text;
        }

        /// <summary>
        /// The Apply button's caption: the first sentence of <see cref="ConfirmText"/> when it fits
        /// <see cref="MaxApplyLabel"/>, otherwise plain "Apply". Nothing changes → "Apply".
        /// </summary>
        public string ApplyLabel()
        {
            // The label is derived from ConfirmText, so changing that sentence's wording changes
            // the button caption too.
            var answer = ConfirmText();
            var stop = answer.IndexOf('.');
            // The 'Nothing' check turns "Nothing to change." into "Apply"; stop <= 0 covers text
            // with no full stop or with one at the very start.
            if (stop <= 0 || answer.StartsWith("Nothing", StringComparison.Ordinal)) return "Apply";

            var label = answer.Substring(0, stop);
            // "Renumber 3, rename 1" fits within 32 characters and becomes the label, whereas a
            // longer sentence such as "Create 3 sheets, write Sheet X of Y on 3 sheets" falls back
            // to "Apply".
            return label.Length <= MaxApplyLabel ? label : "Apply";
        }

        /// <summary>Changed rows that write Sheet X of Y.</summary>
        public int NumberedCount => Rows.Count(r => r.Changes && r.Parameters.Any(p => p.IsNumbering));

        /// <summary>
        /// The Apply confirmation: one sentence that names what will happen, then notes on missing title
        /// blocks, skipped rows and errors, then "Continue?".
        /// </summary>
        public string ConfirmText()
        {
            // Invariant "#,0" groups thousands with commas, so 1234 prints as "1,234"; no number
            // adds a full stop that would cut the first sentence early in ApplyLabel.
            string N(int n) => n.ToString("#,0", CultureInfo.InvariantCulture);
            string Plural(int n, string one, string many) => N(n) + " " + (n == 1 ? one : many);

            var parts = new List<string>();

            var created = Count(SheetAction.NewSheet);
            var placeholders = Count(SheetAction.NewPlaceholder);
            var converted = Count(SheetAction.ConvertPlaceholder);
            // RenumberAndRename rows count in both totals, so one such row reads "renumber 1,
            // rename 1".
            var renamed = Count(SheetAction.Rename) + Count(SheetAction.RenumberAndRename);
            var renumbered = Count(SheetAction.Renumber) + Count(SheetAction.RenumberAndRename);
            var numbered = NumberedCount;
            // Counts parameter values on changing rows only, leaving out Sheet X of Y values,
            // which have their own clause; the rename clause below counts the sheets those values
            // sit on.
            var parameters = Rows.Where(r => r.Changes).Sum(r => r.Parameters.Count(p => !p.IsNumbering));

            // Clauses are added in a fixed order, namely create, placeholders, convert, renumber,
            // rename, Sheet X of Y and parameters, so the first sentence always reads in that
            // order.
            if (created > 0) parts.Add("create " + Plural(created, "sheet", "sheets"));
            if (placeholders > 0) parts.Add("create " + Plural(placeholders, "placeholder sheet", "placeholder sheets"));
            if (converted > 0) parts.Add("convert " + Plural(converted, "placeholder", "placeholders") + " to real sheets");
            if (renumbered > 0) parts.Add("renumber " + N(renumbered));
            if (renamed > 0) parts.Add("rename " + N(renamed));
            if (numbered > 0) parts.Add("write Sheet X of Y on " + Plural(numbered, "sheet", "sheets"));
            if (parameters > 0) parts.Add("set " + Plural(parameters, "parameter value", "parameter values") + " on " +
                                          Plural(Rows.Count(r => r.Changes && r.Parameters.Any(p => !p.IsNumbering)), "sheet", "sheets"));

            var sb = new StringBuilder();
            if (parts.Count == 0) sb.Append("Nothing to change.");
            else
            {
                var sentence = string.Join(", ", parts);
                // Only the first character is raised, because every clause begins in lower case.
                sb.Append(char.ToUpperInvariant(sentence[0])).Append(sentence.Substring(1)).Append('.');
            }

            int noTitleBlock = Rows.Count(r => r.Action == SheetAction.NewSheet && r.TitleBlockId == null);
            if (noTitleBlock > 0)
            {
                // When every new sheet lacks a title block it says "It has" or "They have";
                // otherwise it counts, so 2 of 5 new sheets gives "2 of them have no title block."
                sb.Append(' ').Append(noTitleBlock == created ? (created == 1 ? "It has" : "They have") : N(noTitleBlock) + " of them " + (noTitleBlock == 1 ? "has" : "have"))
                  .Append(" no title block.");
            }

            // Each owner gets its own sentence, ordered by ordinal comparison of the owner text,
            // e.g. " Skip 3 owned by X."
            var skippedOwned = Rows.Where(r => r.Action == SheetAction.Skipped && r.Owner.Length > 0)
                                   .GroupBy(r => r.Owner, StringComparer.Ordinal)
                                   .OrderBy(g => g.Key, StringComparer.Ordinal);
            foreach (var group in skippedOwned)
                sb.Append(" Skip ").Append(N(group.Count())).Append(" owned by ").Append(group.Key).Append('.');

            // Skipped rows without an owner are folded into one sentence that points to the
            // preview.
            int skipped = Rows.Count(r => r.Action == SheetAction.Skipped && r.Owner.Length == 0);
            if (skipped > 0) sb.Append(" Skip ").Append(N(skipped)).Append(" (see the preview for why).");

            int errors = Count(SheetAction.Error);
            if (errors > 0) sb.Append(' ').Append(Plural(errors, "row with an error is", "rows with errors are")).Append(" not applied.");

            // The prompt always ends with "Continue?", even after "Nothing to change.".
            sb.Append(" Continue?");
            return sb.ToString();
        }

        /// <summary>A stable fingerprint of the plan, to tell whether two plans are the same.</summary>
        public string Fingerprint()
        {
            var sb = new StringBuilder();
            // Steps, Notes, RefusedReason and NumberingProblem are not hashed, so plans that
            // differ only in those get the same fingerprint.
            sb.Append(Kind).Append('|').Append(Refused).Append('\n');
            foreach (var row in Rows)
            {
                sb.Append(row.Line).Append('|').Append(row.SheetId).Append('|').Append(row.Action).Append('|')
                  .Append(row.OldNumber).Append('|').Append(row.NewNumber).Append('|').Append(row.OldName).Append('|')
                  .Append(row.NewName).Append('|').Append(row.TitleBlockId).Append('|').Append(row.Owner);
                sb.Append('|').Append(row.Key).Append('|').Append(row.InSet);
                // Parameters are hashed in list order as name=old>new, so the same values in
                // another order give another fingerprint.
                foreach (var p in row.Parameters) sb.Append('|').Append(p.Parameter).Append('=').Append(p.OldValue).Append('>').Append(p.NewValue);
                sb.Append('\n');
            }
            return Hash(sb.ToString());
        }

        internal static string Hash(string text)
        {
            using (var sha = SHA256.Create())
            {
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(text));
                // Keeps the first 12 bytes of the SHA-256 hash as lowercase hex, giving a
                // 24-character string.
                return string.Concat(bytes.Take(12).Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
            }
        }
    }
}
