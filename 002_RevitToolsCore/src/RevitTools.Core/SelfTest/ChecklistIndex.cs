using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace RevitTools.Core.SelfTest
{
	/// <summary>
	/// Step ids in docs/workstation-checklist.md, so a test can prove every catalog entry still names a real
	/// step. Matches the numbered lines "N. Name" under each "## N." section heading.
	/// </summary>
	public static class ChecklistIndex
	{
		/// <summary>"section.step" ids, e.g. "17.5".</summary>
		public static HashSet<string> Steps(string markdown)
		{
			var ids = new HashSet<string>(StringComparer.Ordinal);
			int? section = null;
			foreach (var line in (markdown ?? string.Empty).Replace("\r\n", "\n").Split('\n'))
			{
				var head = Section.Match(line);
				// A numbered heading starts a new section and is not itself a step.
				if (head.Success) { section = int.Parse(head.Groups[1].Value, CultureInfo.InvariantCulture); continue; }
				// Any other "## " heading ends the section, so numbered lines under an unnumbered
				// heading are not counted.
				if (line.StartsWith("## ", StringComparison.Ordinal)) section = null;
				var step = Step.Match(line);
				if (!step.Success || section == null) continue;
				// Under "## 17. Sheets", the line "5. Sheet X of Y" gives "17.5".
				ids.Add(section + "." + step.Groups[1].Value);
			}
			return ids;
		}

		static readonly Regex Section = new Regex(@"^## (\d+)\.", RegexOptions.Compiled);
		static readonly Regex Step = new Regex(@"^(\d+)\. ", RegexOptions.Compiled);
	}
}
