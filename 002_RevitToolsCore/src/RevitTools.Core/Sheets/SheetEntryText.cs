/*
 * Turns a sheet plan into the words the window shows. For gives each plan row a label, a tone and
 * a note, while Summary, Button and Applied describe the whole plan from the same per-action
 * counts. Several notes come from matching the plan's reason text by prefix or substring and
 * rewording it. If the plan phrases a reason differently, TitleBlockKept, Skipped, Fix and
 * SwappedRows stop matching and fall back to plainer wording or to nothing. Plural writes counts
 * with the invariant culture, and Cap upper-cases the first letter of sentences built from
 * lowercase pieces.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RevitTools.Core.Sheets
{
	/// <summary>How one row is shown: its words, how loud to be, and what to do next.</summary>
	public sealed class RowOutcome
	{
		public string Label { get; set; } = string.Empty;
		public RowTone Tone { get; set; }
		public string Note { get; set; } = string.Empty;
	}

	/// <summary>
	/// Every word the window shows about the plan: what each row will do, the
	/// sentence at the bottom, the button, and what it did afterwards. One place,
	/// so a row and the count above it cannot disagree.
	/// </summary>
	public static class SheetEntryText
	{
		public const string NoTitleBlock = "This sheet will be created with no title block. Pick one in this row, set the Title block on the left, or use Set title blocks...";

		public static RowOutcome For(SheetPlanRow row)
		{
			if (row == null) { throw new ArgumentNullException("row"); }
			// also starts with a space so it can follow a finished sentence, and it is empty when
			// no parameters are set. One parameter gives " Also sets Drawn By to "JD"."
			string also = row.Parameters.Count == 0 ? string.Empty
				: " Also sets " + string.Join(", ", row.Parameters.Select(p => p.Parameter + " to \"" + p.NewValue + "\"")) + ".";
			switch (row.Action)
			{
				case SheetAction.NewSheet:
					// A new sheet without a title block is a warning, not an error. With a title
					// block, the note is only the parameter sentence, with its leading space
					// trimmed.
					return row.TitleBlockId == null
						? new RowOutcome { Label = "No title block", Tone = RowTone.Warning, Note = NoTitleBlock + also }
						: new RowOutcome { Label = "New sheet", Tone = RowTone.Good, Note = also.TrimStart() };
				case SheetAction.NewPlaceholder:
					return new RowOutcome { Label = "New placeholder", Tone = RowTone.Good, Note = "Created as a placeholder sheet: it is listed in the sheet index but has no title block or views." + also };
				case SheetAction.ConvertPlaceholder:
					// A conversion shows the plan's own reason with a full stop added.
					return new RowOutcome { Label = "Becomes a sheet", Tone = RowTone.Warning, Note = row.Reason + "." + also };
				case SheetAction.Rename:
					return new RowOutcome { Label = "Rename", Tone = RowTone.Warning, Note = row.OldNumber + " already exists as \"" + row.OldName + "\". It will be renamed to \"" + row.NewName + "\"." + also + TitleBlockKept(row) };
				case SheetAction.SetParameters:
					return new RowOutcome { Label = "Update values", Tone = RowTone.Warning, Note = row.OldNumber + " already exists with this name." + also + TitleBlockKept(row) };
				case SheetAction.Unchanged:
					return new RowOutcome { Label = "Already there", Tone = RowTone.Neutral, Note = row.OldNumber + " already exists with this name. Nothing to change." };
				case SheetAction.Skipped:
					return new RowOutcome { Label = "Skipped", Tone = RowTone.Warning, Note = Skipped(row) };
				case SheetAction.Error:
					return new RowOutcome { Label = "Needs a fix", Tone = RowTone.Bad, Note = Fix(row) };
				default:
					// Any other action gets its title from SheetPlan.Title and shows the raw
					// reason.
					return new RowOutcome { Label = SheetPlan.Title(row.Action), Tone = RowTone.Warning, Note = row.Reason };
			}
		}

		private static string TitleBlockKept(SheetPlanRow row)
		{
			// The match is on the exact prefix, compared ordinally. Any other wording makes the
			// sentence disappear.
			return row.Reason.StartsWith("The sheet keeps its title block", StringComparison.Ordinal)
				? " It keeps its own title block; the one picked here is for new sheets only."
				: string.Empty;
		}

		private static string Skipped(SheetPlanRow row)
		{
			// Only the existing-number case is reworded to point at the skip rule. Other reasons
			// keep exactly one trailing full stop, so "Empty row.." gives "Skipped: Empty row."
			if (row.Reason.StartsWith("The number already exists", System.StringComparison.Ordinal))
			{
				return row.OldNumber + " already exists as \"" + row.OldName + "\", so this row is skipped (the rule on the left is \"Skip the row\").";
			}
			return "Skipped: " + row.Reason.TrimEnd('.') + ".";
		}

		private static string Fix(SheetPlanRow row)
		{
			// The plan words each problem for a report ("Line 7 has no tab ..."); a
			// row span only needs the part that names the fault.
			string reason = row.Reason.TrimEnd('.');
			// Exact matches are tested first, after any trailing full stops are removed.
			if (reason == "The sheet number is blank") { return "Type a sheet number."; }
			if (reason == "The sheet name is blank") { return "Type a sheet name."; }
			if (reason.StartsWith("Line ", StringComparison.Ordinal) && (reason.Contains(" has no tab ") || reason.Contains(" starts with a tab")))
			{
				return "Row " + reason.Substring(5) + ".";
			}
			// This quoted form has to be tested before the bare prefix below, which would also
			// match it.
			if (reason.StartsWith("Load the title block family first: \"", StringComparison.Ordinal))
			{
				// Takes the text between the first and the last double quote, so a reason ending
				// ': "A1 Sheet"' yields A1 Sheet. Without a closing quote, LastIndexOf returns -1,
				// Math.Max turns it into 0, and the name is empty.
				string wanted = reason.Substring(reason.IndexOf('"') + 1);
				wanted = wanted.Substring(0, Math.Max(0, wanted.LastIndexOf('"')));
				return "There is no title block called \"" + wanted + "\" in this project. Pick one from the list, or clear it to use the default.";
			}
			if (reason.StartsWith("Load the title block family first", StringComparison.Ordinal)) { return "The default title block is not loaded in this project. Pick another one on the left."; }
			if (reason.Contains("title block types (")) { return reason + ". Pick one from the list."; }
			if (reason.Contains(" is in the list more than once (lines "))
			{
				// Says "rows" instead of "lines" and adds the instruction to keep one of them.
				return reason.Replace(" is in the list more than once (lines ", " is in this list more than once (rows ") + ". Keep one of them.";
			}
			// Removes the plan's clause and names the rule the way the window labels it.
			if (reason.Contains("; the rule is to refuse the import")) { return reason.Replace("; the rule is to refuse the import", string.Empty) + ", and the rule on the left is \"Stop and change nothing\". Remove this row or change the rule."; }
			if (reason.StartsWith("No sheet parameter named", StringComparison.Ordinal)) { return reason + " in this project. Paste again and set that column to \"Ignore this column\"."; }
			if (reason.Contains("Revit refuses")) { return reason + ". Remove them."; }
			return reason + ".";
		}

		/// <summary>The rows the paste looks as if its two columns were swapped on.</summary>
		public static List<int> SwappedRows(SheetPlan plan)
		{
			// A null plan gives an empty list. Otherwise the result is the Line of each error row
			// whose reason mentions swapped columns.
			return plan == null ? new List<int>()
				: plan.Rows.Where(r => r.Action == SheetAction.Error && r.Reason.Contains("the columns may be swapped")).Select(r => r.Line).ToList();
		}

		public static string Applied(SheetPlan plan)
		{
			if (plan == null) { throw new ArgumentNullException("plan"); }
			List<SheetPlanRow> done = plan.Rows.Where(r => r.Changes).ToList();
			// NewSheet and NewPlaceholder rows count as created, and every other changed row
			// counts as changed.
			int created = done.Count(r => r.Action == SheetAction.NewSheet || r.Action == SheetAction.NewPlaceholder);
			List<string> verbs = new List<string>();
			if (created > 0) { verbs.Add("created " + Plural(created, "sheet", "sheets")); }
			if (done.Count > created) { verbs.Add("changed " + Plural(done.Count - created, "sheet", "sheets")); }
			List<string> numbers = done.Select(r => r.NewNumber).Where(n => n.Length > 0).ToList();
			// The span uses the first and last numbers in plan order, not sorted. A101, A102, A105
			// gives " (A101 to A105)", and a single row gives " (A101)".
			string span = numbers.Count == 0 ? string.Empty : " (" + (numbers.Count == 1 ? numbers[0] : numbers[0] + " to " + numbers[numbers.Count - 1]) + ")";
			// For example, "Created 2 sheets and changed 1 sheet (A101 to A103)." is followed by
			// the export hint.
			return (verbs.Count == 0 ? "Nothing was changed." : Cap(string.Join(" and ", verbs)) + span + ".")
				+ " The table is clear. To keep a record of the sheets just created, click Export, then Export result... It saves an Excel list of every sheet created or changed.";
		}

		/// <summary>The line printed above the table: what applying it will do.</summary>
		public static string Summary(SheetPlan plan)
		{
			// The checks run in this order: empty plan, refusal, red rows, nothing to change, then
			// the ready counts.
			if (plan == null || plan.Rows.Count == 0) { return "Type a sheet number and name, or paste them from Excel."; }
			string ready = Ready(plan);
			int red = plan.Count(SheetAction.Error);
			if (plan.Refused) { return "Nothing will change: " + plan.RefusedReason; }
			if (red > 0)
			{
				// One error beside two new sheets gives "1 row needs a fix. 2 new sheets are
				// ready; the red row is left out until fixed." Whether it says is or are follows
				// ChangeCount.
				return Plural(red, "row needs", "rows need") + " a fix. "
					+ (ready.Length > 0 ? Cap(ready) + (plan.ChangeCount == 1 ? " is" : " are") + " ready; the red " + (red == 1 ? "row is" : "rows are") + " left out until fixed."
						: "Nothing else to do yet.");
			}
			if (plan.ChangeCount == 0) { return "Nothing to change: every sheet in the list already exists as typed."; }
			int unplaced = plan.Rows.Count(r => r.Action == SheetAction.NewSheet && r.TitleBlockId == null);
			// "be created" is used only when every change is a creation. unplaced counts the same
			// NewSheet rows without a title block that For shows as "No title block".
			return Cap(ready) + " will " + (plan.Count(SheetAction.NewSheet) + plan.Count(SheetAction.NewPlaceholder) == plan.ChangeCount ? "be created." : "be made.")
				+ (unplaced == 0 ? string.Empty : " " + (unplaced == 1 ? "1 of them has" : unplaced + " of them have") + " no title block (amber rows).");
		}

		public static string Button(SheetPlan plan)
		{
			if (plan == null || !plan.CanApply) { return "Nothing to create"; }
			List<string> parts = new List<string>();
			int create = plan.Count(SheetAction.NewSheet) + plan.Count(SheetAction.NewPlaceholder);
			if (create > 0) { parts.Add("create " + Plural(create, "sheet", "sheets")); }
			int rename = plan.Count(SheetAction.Rename);
			if (rename > 0) { parts.Add("rename " + rename); }
			int convert = plan.Count(SheetAction.ConvertPlaceholder);
			if (convert > 0) { parts.Add("convert " + convert); }
			int update = plan.Count(SheetAction.SetParameters);
			if (update > 0) { parts.Add("update " + update); }
			// Two creations and one rename give "Create 2 sheets, rename 1".
			return Cap(string.Join(", ", parts));
		}

		private static string Ready(SheetPlan plan)
		{
			List<string> parts = new List<string>();
			int create = plan.Count(SheetAction.NewSheet) + plan.Count(SheetAction.NewPlaceholder);
			if (create > 0) { parts.Add(Plural(create, "new sheet", "new sheets")); }
			int rename = plan.Count(SheetAction.Rename);
			if (rename > 0) { parts.Add(Plural(rename, "rename", "renames")); }
			int convert = plan.Count(SheetAction.ConvertPlaceholder);
			if (convert > 0) { parts.Add(Plural(convert, "placeholder to convert", "placeholders to convert")); }
			int update = plan.Count(SheetAction.SetParameters);
			if (update > 0) { parts.Add(Plural(update, "sheet to update", "sheets to update")); }
			// Three parts give "2 new sheets, 1 rename and 1 sheet to update". One part is
			// returned as it is, and none gives "".
			return parts.Count > 1 ? string.Join(", ", parts.Take(parts.Count - 1)) + " and " + parts[parts.Count - 1] : string.Join(string.Empty, parts);
		}

		/// <summary>
		/// The invariant culture keeps digits and grouping the same on every machine.
		/// </summary>
		private static string Plural(int n, string one, string many) { return n.ToString(CultureInfo.InvariantCulture) + " " + (n == 1 ? one : many); }
		private static string Cap(string s) { return s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s.Substring(1); }
	}
}
