using System.Collections.Generic;
using System.Linq;

namespace RevitTools.Core.Sheets
{
	/// <summary>
	/// What would be thrown away by closing the sheets window before applying it.
	/// The table and the title block group rows live in the window, not in the
	/// model, so closing it while either is full loses a lot of typing without a
	/// word. The words are here so the question and the title say the same thing.
	/// </summary>
	public static class UnsavedWork
	{
		/// <summary>
		/// Returns null when nothing would be lost, so the caller can close without asking. Verb
		/// and pronoun follow the combined count: 1 row and 0 values gives "has ... it"; 2 rows and
		/// 1 value gives "have ... them".
		/// </summary>
		public static string CloseQuestion(int sheetRows, int fillValues)
		{
			List<string> lost = new List<string>();
			if (sheetRows > 0) { lost.Add(sheetRows + (sheetRows == 1 ? " sheet row" : " sheet rows") + " in the new sheets table"); }
			if (fillValues > 0) { lost.Add(fillValues + (fillValues == 1 ? " typed title block value" : " typed title block values")); }
			return lost.Count == 0 ? null
				: "You have " + string.Join(" and ", lost)
				+ " that " + (sheetRows + fillValues == 1 ? "has" : "have") + " not been applied. Closing the window discards "
				+ (sheetRows + fillValues == 1 ? "it" : "them") + ". The model is not changed either way.";
		}

		/// <summary>
		/// Null under the same rule as CloseQuestion, so the heading and the question appear
		/// together or not at all.
		/// </summary>
		public static string CloseHeading(int sheetRows, int fillValues)
		{
			List<string> lost = new List<string>();
			if (sheetRows > 0) { lost.Add(sheetRows + (sheetRows == 1 ? " sheet row" : " sheet rows")); }
			if (fillValues > 0) { lost.Add(fillValues + (fillValues == 1 ? " typed value" : " typed values")); }
			return lost.Count == 0 ? null : "Discard " + string.Join(" and ", lost) + "?";
		}
	}
}
