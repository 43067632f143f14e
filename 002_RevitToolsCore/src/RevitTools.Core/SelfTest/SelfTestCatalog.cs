/*
 * Holds the self-test script as data: `Checks` pairs each checklist step id with the synthetic
 * model that runs it, a title, and the expected outcome that is copied into the report.
 * `HumanOnly` lists the checklist sections that stay manual, so a report can show what was not
 * covered. `For`, `Find`, `Models` and `Selected` are read-only queries over `Checks`. Because
 * `Checks` is grouped by model, `Models` yields Sheets, Styles, Layout, ViewPlacer, DeviceCount,
 * then OpenEnds, in the order each first appears. Ids must be unique: `Find` returns the first
 * match, and `SelfTestReport` keys its rows by id, so a repeated id would collapse two entries
 * into one row.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RevitTools.Core.SelfTest
{
	/// <summary>
	/// The self-test script: one entry per docs/workstation-checklist.md step that runs without a person.
	/// Status: pass / fail / not run, one result per step the tool observed.
	/// </summary>
	public static class SelfTestCatalog
	{
		/// <summary>
		/// Every automatable check, grouped by the synthetic model that owns it.
		/// </summary>
		public static IReadOnlyList<SelfTestCheck> Checks { get; } = new SelfTestCheck[]
		{
			new SelfTestCheck("11.4", "Sheets",
				"Synthetic model build is one undo entry",
				"One undo entry \"Setwise: synthetic test model\"; one Undo removes everything it built (the model is back to the empty seed)."),

			new SelfTestCheck("17.1", "Sheets",
				"Paste 50 rows: preview, apply, one undo",
				"Preview: 50 rows, 50 New sheet, G-101 to G-150, nothing changed. Apply: 50 sheets created. One undo entry \"Setwise: Sheets create\"; one Undo brings back 42 sheets and every value."),

			new SelfTestCheck("17.2", "Sheets",
				"Existing number: update, skip, refuse",
				"Update the name: M-1 Rename, Q-1 New sheet. Skip: M-1 Skipped. Refuse the whole import: the plan is refused and nothing can apply."),

			new SelfTestCheck("17.3", "Sheets",
				"Swap M-1 and M-2 through a temporary number",
				"M-1 and M-2 swap numbers; a temporary step is planned; no RT-TEMP sheet is left; one Undo restores both."),

			new SelfTestCheck("17.4", "Sheets",
				"Invalid characters and duplicates",
				"Preview of g2_paste_errors.txt: M-1 Rename, Q-5 New sheet, 5 errors (Q-1, both Q-2, Q:3, Q-4). Apply creates only Q-5 and renames M-1."),

			new SelfTestCheck("17.5", "Sheets",
				"Sheet X of Y per discipline",
				"40 rows Set parameters (C-1 and X-900 not counted). After Apply M-1 to M-12 read 1 to 12 of 12, P 1 to 8 of 8, E 1 to 20 of 20. A second Preview: nothing to change."),

			new SelfTestCheck("17.7", "Sheets",
				"No deletions in Sheets",
				"Before and after every Apply and Undo the sheets, views and schedules only grow or come back; nothing is missing."),

			new SelfTestCheck("17.8", "Sheets",
				"Timing",
				"Preview of a 500-row paste under 2 s. Apply of 200 new sheets under 60 s."),

			new SelfTestCheck("20.1", "Sheets",
				"Every Apply is one undo entry",
				"Each Apply is undone by exactly one Undo, named after the tool."),

			new SelfTestCheck("20.2", "Sheets",
				"Element counts only grow",
				"Sheets, views, schedules and title block instances only grow, and Undo brings them back."),

			new SelfTestCheck("20.3", "Sheets",
				"Re-plan and Revit refusal roll back",
				"A plan made stale by another Apply is re-planned, not applied. A Revit error during Apply (forceApplyError) rolls everything back with \"Nothing was changed\"."),

			new SelfTestCheck("22.1", "Styles",
				"Analysis",
				"8 RT text types (3 standard) and 6 RT dimension types (3 standard) are read."),

			new SelfTestCheck("22.2", "Styles",
				"Apply remaps",
				"Every non-standard RT note and dimension moves to its standard type, as previewed."),

			new SelfTestCheck("22.3", "Styles",
				"Grouped note is skipped",
				"The note in RT G5 Detail Group is Skipped (in group) and keeps its type."),

			new SelfTestCheck("22.6", "Styles",
				"One undo",
				"One undo entry \"Setwise: Style Cleanup\"; one Undo restores every note and dimension type."),

			new SelfTestCheck("22.7", "Styles",
				"No deletions",
				"Text and dimension types are never deleted."),

			new SelfTestCheck("24.2", "Styles",
				"Revit refusal rolls back",
				"With forceApplyError the whole Apply rolls back and nothing changes."),

			new SelfTestCheck("26.1", "Layout",
				"Model aligned, different crops",
				"Plumbing and Electrical: 2 Move rows; after Apply their grids land on the reference's sheet point."),

			new SelfTestCheck("26.2", "Layout",
				"Different scale is refused",
				"RT G4 Enlarged L1 is Refused (different view scale)."),

			new SelfTestCheck("26.3", "Layout",
				"Pinned is skipped",
				"RT G4 Fire Protection L1 is Skipped (pinned)."),

			new SelfTestCheck("26.6", "Layout",
				"One undo",
				"One undo entry \"Setwise: Viewport Align\"; one Undo puts every viewport back."),

			new SelfTestCheck("27.8", "Layout",
				"Never changes other things",
				"Crops, scales, title blocks and element counts are unchanged by Apply; only viewport positions move."),

			new SelfTestCheck("33.1", "ViewPlacer",
				"Rows and overflow",
				"The RT VP views on no sheet are planned onto VP-101 and new sheets (VP-102, skipping the placeholder VP-103)."),

			new SelfTestCheck("33.2", "ViewPlacer",
				"Apply",
				"Every planned view is placed; new sheets are created as planned."),

			new SelfTestCheck("33.3", "ViewPlacer",
				"Nothing already placed moves",
				"RT VP Existing keeps its position on VP-101."),

			new SelfTestCheck("35.1", "ViewPlacer",
				"One undo",
				"One undo entry \"Setwise: View Placer\"; one Undo removes every new viewport, schedule instance and sheet."),

			new SelfTestCheck("35.2", "ViewPlacer",
				"Only grows",
				"Views and sheets only grow by the new sheets; nothing is missing."),

			new SelfTestCheck("12.1", "DeviceCount",
				"Per sheet counts",
				"M-101 = 20, M-102 = 19 (hidden element), M-601 = 6 (two viewports, one area)."),

			new SelfTestCheck("12.6", "DeviceCount",
				"Report leaves the model unchanged",
				"Running Takeoff with and without sheets changes nothing."),

			new SelfTestCheck("14.1", "OpenEnds",
				"Open Ends report",
				"Level 1: 5 items, 3 open curve ends, 1 open fitting connector, 1 terminal on no system."),

			new SelfTestCheck("14.5", "OpenEnds",
				"Report leaves the model unchanged",
				"Running the report changes nothing.")
		};

		/// <summary>
		/// Checks that cannot run unattended, by the checklist section that owns them.
		/// They are written out (and listed in the report) so a run shows what it did NOT do.
		/// </summary>
		public static IReadOnlyList<HumanStep> HumanOnly { get; } = new HumanStep[]
		{
			new HumanStep("0, 1, 9, 16",
				"Install, load, ribbon, coexistence with other add-ins and year-specific UI: the self-test starts after load and does not look at the ribbon."),
			new HumanStep("2",
				"Licensing with real license files and keys: owner only. The self-test never runs LicenseTool keygen, issue or reissue and never touches keys."),
			new HumanStep("21, 25, 29, 32.2 to 32.4, 35.3 to 35.5, 37.3 to 37.6",
				"Workshared two-user tests need two Revit sessions on a central model."),
			new HumanStep("5, 6, 13, 15, 19, 23, 27 (except 27.8), 28, 31, 34",
				"Window behavior, look and feel of the WPF windows, Zoom to, Select, Stale band and export files in Excel: these need eyes on the screen."),
			new HumanStep("36 (first 10 checks)",
				"The 2026-11-10 review checks use a real multi-discipline model, links and families made by hand."),
			new HumanStep("Every Timing step on a large model", "The self-test times the synthetic model only; the large-model timings stay a desk drive step.")
		};

		/// <summary>Undo labels asserted by the self-test.</summary>
		public static class UndoNames
		{
			/// <summary>
			/// The same label appears as a separate literal in the Expect text of check 11.4. Edit
			/// both together, or the report's Expected column will quote a label that is no longer
			/// the one checked.
			/// </summary>
			public const string SyntheticModel = "Setwise: synthetic test model";
			/// <summary>
			/// Check 17.1's Expect text quotes this label in its own literal. Renaming it here does
			/// not change what the report shows as expected.
			/// </summary>
			public const string SheetCreator = "Setwise: Sheets create";
			public const string SheetRename = "Setwise: Sheets rename and renumber";
			public const string SheetIndex = "Setwise: Sheet Index";
			/// <summary>
			/// Check 22.6 quotes this label in its Expect text, so keep the two strings identical.
			/// </summary>
			public const string StyleCleanup = "Setwise: Style Cleanup";
			/// <summary>
			/// Check 26.6 quotes this label in its Expect text, so keep the two strings identical.
			/// </summary>
			public const string ViewportAlign = "Setwise: Viewport Align";
			/// <summary>
			/// Check 35.1 quotes this label in its Expect text, so keep the two strings identical.
			/// </summary>
			public const string ViewPlacer = "Setwise: View Placer";
		}

		/// <summary>Checks belonging to one synthetic model, in checklist order.</summary>
		public static IEnumerable<SelfTestCheck> For(string model)
			=> Checks.Where(c => string.Equals(c.Model, model, StringComparison.Ordinal));

		/// <summary>The check with this checklist step number. Unknown steps are a test bug, so this throws.</summary>
		public static SelfTestCheck Find(string id)
			=> Checks.FirstOrDefault(c => c.Id == id) ?? throw new ArgumentException("No self-test check " + id + ".", nameof(id));

		/// <summary>Which synthetic models the script builds, in build order.</summary>
		public static IReadOnlyList<string> Models
			=> Checks.Select(c => c.Model).Distinct().ToList();

		/// <summary>
		/// Decides whether a check runs under the ONLY filter. An empty collection selects every
		/// check. Otherwise a check is selected when any entry names its model, its id, or its
		/// Section written with invariant culture. For example, {"Styles"} selects 22.1 through
		/// 24.2, and {"17.5", "OpenEnds"} selects 17.5, 14.1 and 14.5. Matching follows the
		/// collection's own comparer: a set built by SelfTestGate.Only ignores case, so "styles"
		/// works there, while a plain list compares exactly.
		/// </summary>
		public static bool Selected(SelfTestCheck check, ICollection<string> only)
			=> only.Count == 0 || only.Contains(check.Model) || only.Contains(check.Id)
				|| only.Contains(check.Section.ToString(CultureInfo.InvariantCulture));
	}
}
