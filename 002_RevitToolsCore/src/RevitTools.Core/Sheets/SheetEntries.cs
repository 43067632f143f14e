/*
 * Turns a pasted table into sheet entries and back again. Guess gives each column a role and
 * Problem checks that assignment. FromPaste then reads the rows through the roles into SheetEntry
 * objects, setting heading and total lines aside. FromPaste uses whatever roles it is given, so
 * with two Number columns the later one overwrites the earlier. FromSource builds the same entries
 * from an already-read list, and ToRows trims and numbers them. Prefix, Prefixes and ToText supply
 * the per-prefix counts and the tab-separated copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitTools.Core.Sheets
{
	public static class SheetEntries
	{
		/// <summary>Works out what each column of a pasted table is.</summary>
		public static List<PasteColumn> Guess(PastedTable table, bool firstRowIsHeader,
			IEnumerable<string> parameterNames, IReadOnlyList<string> remembered = null)
		{
			if (table == null) { throw new ArgumentNullException("table"); }
			int width = table.ColumnCount;
			// A null parameterNames counts as empty, so no Parameter column can be guessed or
			// kept.
			List<string> names = (parameterNames ?? Enumerable.Empty<string>()).ToList();

			// What the person chose last time, for a table of the same shape.
			if (remembered != null && remembered.Count == width && width > 0)
			{
				// Remembered keys are reused only when their count equals the width. A Parameter
				// role naming a parameter not in names (ignoring case) becomes Ignore, and the
				// whole set is dropped if Problem then reports anything, such as two Number
				// columns.
				List<PasteColumn> kept = remembered.Select(PasteColumn.FromKey).Select(c =>
					c.Role == PasteColumnRole.Parameter && !names.Contains(c.Parameter, StringComparer.OrdinalIgnoreCase)
						? new PasteColumn(PasteColumnRole.Ignore, string.Empty) : c).ToList();
				if (Problem(kept) == null) { return kept; }
			}

			// Every column starts as Ignore, so only columns that are positively recognized get a
			// role.
			List<PasteColumn> columns = Enumerable.Range(0, width).Select(_ => new PasteColumn(PasteColumnRole.Ignore, string.Empty)).ToList();
			if (width == 0) { return columns; }

			if (!firstRowIsHeader || table.Rows.Count == 0)
			{
				// No heading to read: the number and name order is the obvious one,
				// swapped when only the swapped order fits the rows.
				bool swapped = width > 1 && table.Rows.Count >= 3 && SheetListReader.LooksSwapped(table.Rows, 0, 1);
				// LooksSwapped is consulted only with two or more columns and at least three rows.
				// With a single column only Number is set.
				columns[swapped ? 1 : 0] = new PasteColumn(PasteColumnRole.Number, string.Empty);
				if (width > 1) { columns[swapped ? 0 : 1] = new PasteColumn(PasteColumnRole.Name, string.Empty); }
				return columns;
			}

			// The header cells decide the roles. Number and Name are bounded only above, while
			// TitleBlock must also be non-negative. Name is skipped when it points at the same
			// column as Number.
			SheetColumnMapping mapping = SheetColumnMapping.Guess(table.Rows[0].Cells, width);
			if (mapping.Number < width) { columns[mapping.Number] = new PasteColumn(PasteColumnRole.Number, string.Empty); }
			if (mapping.Name < width && mapping.Name != mapping.Number) { columns[mapping.Name] = new PasteColumn(PasteColumnRole.Name, string.Empty); }
			if (mapping.TitleBlock >= 0 && mapping.TitleBlock < width) { columns[mapping.TitleBlock] = new PasteColumn(PasteColumnRole.TitleBlock, string.Empty); }
			foreach (KeyValuePair<int, string> extra in mapping.Extras)
			{
				// A heading becomes a Parameter column only when its trimmed text equals a known
				// name, ignoring case. The stored name keeps the casing from names, so the heading
				// " drawn by " with "Drawn By" known gives "Drawn By".
				string match = names.FirstOrDefault(n => string.Equals(n, extra.Value.Trim(), StringComparison.OrdinalIgnoreCase));
				if (match != null && extra.Key < width) { columns[extra.Key] = new PasteColumn(PasteColumnRole.Parameter, match); }
			}
			return columns;
		}

		/// <summary>Null when the assignment will read, otherwise what is wrong.</summary>
		public static string Problem(IReadOnlyList<PasteColumn> columns)
		{
			int Count(PasteColumnRole r) { return columns.Count(c => c.Role == r); }

			// The checks run in a fixed order and return only the first message, so a table with
			// neither a number nor a name reports only the number.
			if (Count(PasteColumnRole.Number) != 1) { return Count(PasteColumnRole.Number) == 0 ? "Choose which column holds the sheet number." : "Only one column can be the sheet number."; }
			if (Count(PasteColumnRole.Name) != 1) { return Count(PasteColumnRole.Name) == 0 ? "Choose which column holds the sheet name." : "Only one column can be the sheet name."; }
			if (Count(PasteColumnRole.TitleBlock) > 1) { return "Only one column can be the title block."; }
			// Parameter targets are grouped ignoring case, so "Drawn By" and "drawn by" collide.
			// The message names the first such group in column order.
			IGrouping<string, PasteColumn> twice = columns.Where(c => c.Role == PasteColumnRole.Parameter)
				.GroupBy(c => c.Parameter, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
			return twice == null ? null : "Only one column can fill " + twice.Key + ".";
		}

		public static List<SheetEntry> FromPaste(PastedTable table, bool skipFirstRow, IReadOnlyList<PasteColumn> columns)
		{
			List<string> notes;
			// Same as the full overload, but it discards the notes about skipped lines.
			return FromPaste(table, skipFirstRow, columns, out notes);
		}

		/// <summary>
		/// An Excel sheet ends with a line saying what comes next: "LIGHTING FIXTURE
		/// SCHEDULES" above sheet two, "TOTAL DEMOLITION SHEETS IN THIS SET" under the
		/// last one. None of them are a sheet, so none of them may become one. A line
		/// counts when it has a heading and nothing else: a number, a separate name,
		/// or even just a name would be a sheet with nothing in it.
		/// </summary>
		public static bool IsSectionLine(string number, string name)
		{
			string n = (number ?? string.Empty).Trim();
			// A line with any name text, or with a blank number, is never a section.
			if ((name ?? string.Empty).Trim().Length > 0 || n.Length == 0) { return false; }
			if (n.StartsWith("TOTAL", StringComparison.OrdinalIgnoreCase)) { return true; }
			// The line needs a letter, no digit, and only capitals, spaces or & - / , for example
			// "LIGHTING FIXTURE SCHEDULES" is true, "A-101" is false because of the digit, and
			// "Lighting" is false.
			if (n.Any(char.IsDigit) || !n.Any(char.IsLetter)) { return false; }
			return n.All(c => char.IsUpper(c) || c == ' ' || c == '&' || c == '-' || c == '/' || c == ',');
		}

		public static List<SheetEntry> FromPaste(PastedTable table, bool skipFirstRow, IReadOnlyList<PasteColumn> columns, out List<string> notes)
		{
			if (table == null) { throw new ArgumentNullException("table"); }
			if (columns == null) { throw new ArgumentNullException("columns"); }
			List<SheetEntry> entries = new List<SheetEntry>();
			List<string> sections = new List<string>();
			foreach (PastedRow row in table.Rows.Skip(skipFirstRow ? 1 : 0))
			{
				SheetEntry entry = new SheetEntry { SourceLine = row.Line };
				for (int i = 0; i < columns.Count; i++)
				{
					string cell = row.Cell(i);
					switch (columns[i].Role)
					{
						case PasteColumnRole.Number: entry.Number = cell; break;
						case PasteColumnRole.Name: entry.Name = cell; break;
						case PasteColumnRole.TitleBlock: entry.TitleBlock = cell; break;
						case PasteColumnRole.Parameter: entry.Extras.Add(new KeyValuePair<string, string>(columns[i].Parameter, cell)); break;
					}
				}
				// Rows with neither a number nor a name are dropped silently and are not mentioned
				// in notes.
				if (entry.Number.Length == 0 && entry.Name.Length == 0) { continue; }
				List<string> cells = row.Cells.Where(c => c.Trim().Length > 0).ToList();
				// This test looks at the whole row, not at the assigned columns: a row with
				// exactly one non-blank cell that reads as a heading is recorded and skipped. In a
				// one-column table the test is off.
				if (table.ColumnCount > 1 && cells.Count == 1 && IsSectionLine(cells[0], null))
				{
					sections.Add(cells[0].Trim());
					continue;
				}
				entries.Add(entry);
			}
			// notes is assigned on every path. Two skipped lines give "2 lines are a section or
			// total line, not a sheet, and were skipped: A, B."
			notes = new List<string>();
			if (sections.Count > 0)
			{
				notes.Add((sections.Count == 1 ? "1 line is" : sections.Count + " lines are")
					+ " a section or total line, not a sheet, and " + (sections.Count == 1 ? "was" : "were")
					+ " skipped: " + string.Join(", ", sections) + ".");
			}
			return entries;
		}

		public static List<SheetEntry> FromSource(SheetListSource source)
		{
			if (source == null) { throw new ArgumentNullException("source"); }
			return source.Rows.Select(r =>
			{
				SheetEntry entry = new SheetEntry { Number = r.Number, Name = r.Name, TitleBlock = r.TitleBlock, SourceLine = r.Line };
				entry.Extras.AddRange(r.Extras);
				return entry;
			}).ToList();
		}

		public static List<SheetListRow> ToRows(IReadOnlyList<SheetEntry> entries)
		{
			List<SheetListRow> rows = new List<SheetListRow>();
			for (int i = 0; i < entries.Count; i++)
			{
				SheetEntry entry = entries[i];
				if (entry == null || entry.IsBlank) { continue; }
				SheetListRow row = new SheetListRow
				{
					Line = i + 1,
					SourceLine = entry.SourceLine,
					Number = entry.Number.Trim(),
					Name = entry.Name.Trim(),
					TitleBlock = entry.TitleBlock.Trim()
				};
				row.Extras.AddRange(entry.Extras);
				rows.Add(row);
			}
			return rows;
		}

		/// <summary>The letter part of a sheet number, for the counts below the table.</summary>
		public static string Prefix(string number)
		{
			string n = (number ?? string.Empty).Trim();
			int length = 0;
			while (length < n.Length && char.IsLetter(n[length])) { length++; }
			if (length == 0) { return string.Empty; }
			// If a '-', '.' or space follows the letters, it is kept: "A-101" gives "A-", "m.2"
			// gives "M.", "AB12" gives "AB", and "101" gives "".
			return (length < n.Length && (n[length] == '-' || n[length] == '.' || n[length] == ' ') ? n.Substring(0, length + 1) : n.Substring(0, length)).ToUpperInvariant();
		}

		public static List<KeyValuePair<string, int>> Prefixes(IEnumerable<SheetEntry> entries)
		{
			// Entries without a letter prefix are left out. The rest are sorted by count
			// descending and then by prefix, so A-, A-, M- gives (A-, 2) and (M-, 1).
			return entries.Where(e => e != null && !e.IsBlank && Prefix(e.Number).Length > 0)
				.GroupBy(e => Prefix(e.Number), StringComparer.Ordinal)
				.Select(g => new KeyValuePair<string, int>(g.Key, g.Count()))
				.OrderByDescending(p => p.Value).ThenBy(p => p.Key, StringComparer.Ordinal).ToList();
		}

		/// <summary>The rows as they would be pasted into Excel.</summary>
		public static string ToText(IEnumerable<SheetEntry> entries)
		{
			// Only number, name and title block are written, joined by tabs with CRLF between
			// rows, and extras are left out. Tabs inside a cell become spaces so a cell cannot
			// spill into the next column.
			return string.Join("\r\n", entries.Where(e => !e.IsBlank).Select(e => string.Join("\t", new[] { e.Number, e.Name, e.TitleBlock }.Select(c => c.Replace('\t', ' ')))));
		}
	}
}
