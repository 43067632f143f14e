/*
 * Parses a pasted sheet list into a plan for creating, renaming or updating sheets, and supports a
 * style-cleanup settings section and an error for a standard that failed to open.
 * SheetCreatePlanner.Plan walks each SheetListRow and checks it for layout mistakes, bad numbers
 * and names, and repeated numbers. It then resolves the row's title block and turns its extra
 * columns into parameter changes through ValueParser. Last, it chooses an action by comparing the
 * row with any existing sheet of the same number. PasteColumn describes what each pasted column is
 * mapped to, and SheetEntry holds one parsed line.
 */
using System.Linq;

namespace RevitTools.Core.Styles {
	public sealed class StandardRefusedException : System.FormatException
	{
		public System.Collections.Generic.IReadOnlyList<string> Problems { get; }
		/// <summary>
		/// The message says "this" for a single problem and "these N" otherwise, then lists each
		/// problem on its own line.
		/// </summary>
		public StandardRefusedException(System.Collections.Generic.IReadOnlyList<string> problems)
			: base("The standard was not opened. Fix " + ((problems.Count == 1) ? "this" : ("these " + problems.Count)) + " in the file, then open it again:\n" + string.Join("\n", problems))
		{
			Problems = problems;
		}
	}
	public sealed class StyleCleanupSettings
	{
		public const string Section = "styleCleanup";
		public string StandardFile { get; set; } = string.Empty;
		public string LastExportFolder { get; set; } = string.Empty;
		/// <summary>
		/// Writes the settings under camelCase keys that FromJson reads back.
		/// </summary>
		public RevitTools.Core.Json.JsonObject ToJson()
		{
			RevitTools.Core.Json.JsonObject jsonObject = new RevitTools.Core.Json.JsonObject();
			jsonObject.Add("standardFile", StandardFile);
			jsonObject.Add("lastExportFolder", LastExportFolder);
			return jsonObject;
		}
		/// <summary>
		/// A null object, a missing key or a non-string value each give an empty string, so the
		/// result never holds null.
		/// </summary>
		public static StyleCleanupSettings FromJson(RevitTools.Core.Json.JsonObject o)
		{
			return new StyleCleanupSettings
			{
				StandardFile = (o?.Get("standardFile") as string) ?? string.Empty,
				LastExportFolder = (o?.Get("lastExportFolder") as string) ?? string.Empty
			};
		}
	}
}
namespace RevitTools.Core.Sheets {
	public sealed class ParameterInfo
	{
		public string Name { get; set; } = string.Empty;
		public ValueKind Kind { get; set; }
		public bool ReadOnly { get; set; }
		public string ReadOnlyReason { get; set; } = string.Empty;
		/// <summary>
		/// Kind Other is never writable, even on a parameter that is not read-only.
		/// </summary>
		public bool Writable => !ReadOnly && Kind != ValueKind.Other;
		/// <summary>
		/// Empty when the parameter is writable. Otherwise it explains why: the kind is
		/// unsupported, or the parameter is read-only (using the stored reason when one is given).
		/// </summary>
		public string NotWritableReason
		{
			get
			{
				if (!Writable)
				{
					if (!ReadOnly)
					{
						return "This kind of value (with units, an element or a list choice) is not filled in v1";
					}
					return (ReadOnlyReason.Length > 0) ? ReadOnlyReason : "Read-only parameter";
				}
				return string.Empty;
			}
		}
	}
	public sealed class ParsedValue
	{
		public ValueKind Kind { get; set; }
		public string Text { get; set; } = string.Empty;
		public long Integer { get; set; }
		public double Number { get; set; }
		public bool Clear { get; set; }
		/// <summary>
		/// Tells whether the sheet's current text already holds this value, so AddParameters can
		/// drop changes that would do nothing. The current text is parsed by the same kind-specific
		/// parser, so "1,000" and "1000" compare equal as integers wherever the culture uses a
		/// comma group separator. An empty current value never matches a non-text value.
		/// </summary>
		public bool SameAs(string current, System.Globalization.CultureInfo culture)
		{
			string text = current ?? string.Empty;
			switch (Kind)
			{
			case ValueKind.Text:
				return string.Equals(Text, text, System.StringComparison.Ordinal);
			case ValueKind.Integer:
			{
				long integer;
				return text.Length > 0 && ValueParser.TryInteger(text, culture, out integer) && integer == Integer;
			}
			case ValueKind.YesNo:
			{
				bool yes;
				// Compares against Integer, which Parse sets to 1 for yes and 0 for no.
				return text.Length > 0 && ValueParser.TryYesNo(text, out yes) && ((yes ? 1 : 0) == Integer);
			}
			case ValueKind.Number:
			{
				double number;
				// Exact double equality: values that differ only past the precision of the shown
				// text count as different.
				return text.Length > 0 && ValueParser.TryNumber(text, culture, out number) && number.Equals(Number);
			}
			default:
				// Unsupported kinds never match, so they always count as a change.
				return false;
			}
		}
	}
	/// <summary>
	/// Parse sets only one of these: LeaveUnchanged for a blank cell, Value on success, or Refusal
	/// with a message.
	/// </summary>
	public sealed class ParseOutcome
	{
		public bool LeaveUnchanged { get; set; }
		public ParsedValue Value { get; set; }
		public string Refusal { get; set; }
	}
	public static class ValueParser
	{
		public const string ClearToken = "<clear>";
		public static readonly System.Collections.Generic.IReadOnlyList<string> YesNoForms = new string[8] { "Yes", "No", "Y", "N", "TRUE", "FALSE", "1", "0" };
		public static ParseOutcome Parse(ParameterInfo parameter, string input, System.Globalization.CultureInfo culture)
		{
			if (parameter == null)
			{
				throw new System.ArgumentNullException("parameter");
			}
			// A blank cell is checked before writability, so empty cells under read-only or
			// unsupported parameters are not refused.
			string text = input ?? string.Empty;
			if (text.Trim().Length == 0)
			{
				return new ParseOutcome
				{
					LeaveUnchanged = true
				};
			}
			if (!parameter.Writable)
			{
				return new ParseOutcome
				{
					Refusal = parameter.NotWritableReason
				};
			}
			// The clear token is matched after trimming and ignores case, so " <CLEAR> " clears as
			// well. Only text parameters accept it.
			bool clear = string.Equals(text.Trim(), "<clear>", System.StringComparison.OrdinalIgnoreCase);
			switch (parameter.Kind)
			{
			case ValueKind.Text:
				if (clear)
				{
					return Ok(new ParsedValue
					{
						Kind = ValueKind.Text,
						Text = string.Empty,
						Clear = true
					});
				}
				// Text is stored untrimmed, so surrounding spaces in the cell reach the parameter.
				return Ok(new ParsedValue
				{
					Kind = ValueKind.Text,
					Text = text
				});
			case ValueKind.Integer:
			{
				if (clear)
				{
					return Refuse("Only text values can be cleared; type a whole number");
				}
				string trimmed = text.Trim();
				if (!TryInteger(trimmed, culture, out var integer))
				{
					return Refuse("\"" + trimmed + "\" is not a whole number");
				}
				// This check runs after a successful parse. "007" parses as 7, but the zeros would
				// be lost, so the value is refused.
				if (HasLostLeadingZero(trimmed))
				{
					return Refuse("\"" + trimmed + "\" has leading zeros that a whole-number parameter cannot keep; use a text parameter");
				}
				return Ok(new ParsedValue
				{
					Kind = ValueKind.Integer,
					Integer = integer,
					Text = integer.ToString(culture)
				});
			}
			case ValueKind.Number:
			{
				if (clear)
				{
					return Refuse("Only text values can be cleared; type a number");
				}
				string trimmed = text.Trim();
				if (!TryNumber(trimmed, culture, out var number))
				{
					return Refuse("\"" + trimmed + "\" is not a number in your culture (" + culture.Name + "; decimal separator \"" + culture.NumberFormat.NumberDecimalSeparator + "\")");
				}
				if (HasLostLeadingZero(trimmed))
				{
					return Refuse("\"" + trimmed + "\" has leading zeros that a number parameter cannot keep; use a text parameter");
				}
				return Ok(new ParsedValue
				{
					Kind = ValueKind.Number,
					Number = number,
					Text = trimmed
				});
			}
			case ValueKind.YesNo:
			{
				if (clear)
				{
					return Refuse("Only text values can be cleared; type Yes or No");
				}
				string trimmed = text.Trim();
				if (!TryYesNo(trimmed, out var yes))
				{
					return Refuse("\"" + trimmed + "\" is not a yes/no value (accepted: " + string.Join(", ", YesNoForms) + ")");
				}
				return Ok(new ParsedValue
				{
					Kind = ValueKind.YesNo,
					Integer = (yes ? 1 : 0),
					Text = (yes ? "Yes" : "No")
				});
			}
			default:
				return Refuse(parameter.NotWritableReason);
			}
		}
		/// <summary>
		/// Parses into a long but accepts only values within the int range. For example,
		/// "3000000000" parses as a long and is still refused.
		/// </summary>
		public static bool TryInteger(string text, System.Globalization.CultureInfo culture, out long value)
		{
			if (!long.TryParse((text ?? string.Empty).Trim(), System.Globalization.NumberStyles.AllowThousands | System.Globalization.NumberStyles.AllowLeadingWhite | System.Globalization.NumberStyles.AllowTrailingWhite | System.Globalization.NumberStyles.AllowLeadingSign, culture, out value))
			{
				return false;
			}
			if (value >= int.MinValue)
			{
				return value <= int.MaxValue;
			}
			return false;
		}
		public static bool TryNumber(string text, System.Globalization.CultureInfo culture, out double value)
		{
			// There is no exponent style, so "1e3" is refused. NaN and infinity results are
			// refused as well.
			if (!double.TryParse((text ?? string.Empty).Trim(), System.Globalization.NumberStyles.AllowThousands | System.Globalization.NumberStyles.AllowLeadingWhite | System.Globalization.NumberStyles.AllowTrailingWhite | System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint, culture, out value) || double.IsNaN(value))
			{
				return false;
			}
			return !double.IsInfinity(value);
		}
		public static bool TryYesNo(string text, out bool value)
		{
			// Matching ignores case and surrounding spaces, so "yes", " y " and "True" are all
			// accepted.
			switch ((text ?? string.Empty).Trim().ToUpperInvariant())
			{
			case "YES":
			case "TRUE":
			case "1":
			case "Y":
				value = true;
				return true;
			case "NO":
			case "FALSE":
			case "0":
			case "N":
				value = false;
				return true;
			default:
				value = false;
				return false;
			}
		}
		/// <summary>
		/// Signs are stripped first. "-007" counts as a lost zero, while "0", "-0" and "0.5" do
		/// not, because the character after the zero must be a digit.
		/// </summary>
		private static bool HasLostLeadingZero(string t)
		{
			string text = t.TrimStart('-', '+');
			if (text.Length > 1 && text[0] == '0')
			{
				return char.IsDigit(text[1]);
			}
			return false;
		}
		private static ParseOutcome Ok(ParsedValue v)
		{
			return new ParseOutcome
			{
				Value = v
			};
		}
		private static ParseOutcome Refuse(string why)
		{
			return new ParseOutcome
			{
				Refusal = why
			};
		}
	}
	public sealed class SheetCreateOptions
	{
		public long? DefaultTitleBlockId { get; set; }
		/// <summary>
		/// Defaults to true, so an existing placeholder sheet becomes a real sheet unless the
		/// caller turns this off.
		/// </summary>
		public bool ConvertPlaceholders { get; set; } = true;
		public CollisionRule Collision { get; set; }
		public bool AsPlaceholders { get; set; }
		public System.Globalization.CultureInfo Culture { get; set; } = System.Globalization.CultureInfo.CurrentCulture;
	}
	public static class SheetCreatePlanner
	{
		public const string PlaceholderToken = "placeholder";
		/// <summary>
		/// Builds a Create plan with one SheetPlanRow per input row, in input order. Rows that fail
		/// a check become Error rows with their parameter changes cleared, and the loop moves on to
		/// the next row. A clash with an existing number under the RefuseImport rule marks the
		/// whole plan as refused. A null options object falls back to the defaults.
		/// </summary>
		public static SheetPlan Plan(SheetModel model, System.Collections.Generic.IReadOnlyList<SheetListRow> rows, SheetCreateOptions options)
		{
			if (model == null)
			{
				throw new System.ArgumentNullException("model");
			}
			if (rows == null)
			{
				throw new System.ArgumentNullException("rows");
			}
			if (options == null)
			{
				options = new SheetCreateOptions();
			}
			SheetPlan sheetPlan = new SheetPlan(SheetPlanKind.Create);
			// The id is looked up among the loaded title blocks. A stale id gives null here and a
			// note on the plan.
			TitleBlockType defaultTitleBlock = ((!options.DefaultTitleBlockId.HasValue) ? null : model.TitleBlocks.FirstOrDefault((TitleBlockType t) => t.Id == options.DefaultTitleBlockId.Value));
			if (options.DefaultTitleBlockId.HasValue && defaultTitleBlock == null)
			{
				sheetPlan.Notes.Add("The default title block is no longer loaded; rows without their own title block are refused.");
			}
			// Maps each cleaned number that occurs more than once, grouped with
			// SheetNaming.LookAlikeComparer, to all of its rows. Rows whose number key is empty
			// are left out, so blank numbers are never reported as repeats.
			System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<SheetListRow>> dictionary = rows
				.Where((SheetListRow r) => SheetNaming.NumberKey(r.Number).Length > 0)
				.GroupBy((SheetListRow r) => SheetNaming.Clean(r.Number), SheetNaming.LookAlikeComparer)
				.Where((System.Linq.IGrouping<string, SheetListRow> g) => g.Count() > 1)
				.ToDictionary((System.Linq.IGrouping<string, SheetListRow> g) => g.Key, (System.Linq.IGrouping<string, SheetListRow> g) => g.ToList(), SheetNaming.LookAlikeComparer);
			// Counts rows whose cleaned number contains a digit. WordProblem uses this so that a
			// list made up only of letter numbers is not refused row by row.
			int numbersWithDigits = rows.Count((SheetListRow r) => SheetNaming.Clean(r.Number).Any(char.IsDigit));
			foreach (SheetListRow row in rows)
			{
				string number = SheetNaming.Clean(row.Number);
				string name = SheetNaming.Clean(row.Name);
				SheetPlanRow planRow = new SheetPlanRow
				{
					Line = row.Line,
					NewNumber = number,
					NewName = name
				};
				sheetPlan.Rows.Add(planRow);
				// The checks run in this order and the first message found wins, so a tab problem
				// hides any later problem on the same row.
				string rowProblem = TabProblem(row.Line, number, name) ?? SheetNaming.NumberProblem(number) ?? SheetNaming.NameProblem(name) ?? ShapeProblem(row.Line, number, name) ?? WordProblem(row.Line, number, numbersWithDigits);
				// Repeats are reported only for rows with no other problem. Every row in the group
				// gets the message, including the first one.
				if (rowProblem == null && dictionary.TryGetValue(number, out var value))
				{
					rowProblem = MoreThanOnce(number, value.Select((SheetListRow r) => r.Line), value.Select((SheetListRow r) => r.Number));
				}
				if (rowProblem != null)
				{
					Error(planRow, rowProblem);
					continue;
				}
				bool asPlaceholder = options.AsPlaceholders;
				TitleBlockType titleBlock = defaultTitleBlock;
				string titleBlockText = SheetNaming.Clean(row.TitleBlock);
				if (titleBlockText.Length > 0)
				{
					// Both "placeholder" and "<placeholder>" match, in any case. This makes the
					// row a placeholder even when the options do not.
					if (string.Equals(titleBlockText.Trim('<', '>'), "placeholder", System.StringComparison.OrdinalIgnoreCase))
					{
						asPlaceholder = true;
						titleBlock = null;
					}
					else
					{
						TitleBlockType matched = MatchTitleBlock(model.TitleBlocks, titleBlockText, out var reason);
						if (matched == null)
						{
							Error(planRow, reason);
							continue;
						}
						// A title block named on the row overrides the options' placeholder
						// setting.
						titleBlock = matched;
						asPlaceholder = false;
					}
				}
				else if (options.DefaultTitleBlockId.HasValue && defaultTitleBlock == null && !asPlaceholder)
				{
					Error(planRow, "Load the title block family first: the default title block is not loaded");
					continue;
				}
				// Placeholders carry no title block id, whatever default was resolved.
				planRow.TitleBlockId = (asPlaceholder ? null : titleBlock?.Id);
				planRow.TitleBlock = (asPlaceholder ? "(placeholder sheet)" : (titleBlock?.Display ?? "(none)"));
				ExistingSheet existingSheet = model.ByNumber(number);
				// Parameters are parsed before the collision rules. A bad value is an Error even
				// on a row that would otherwise be skipped.
				if (!AddParameters(model, planRow, row, existingSheet, options.Culture, out var problem))
				{
					Error(planRow, problem);
					continue;
				}
				if (existingSheet == null)
				{
					planRow.Action = (asPlaceholder ? SheetAction.NewPlaceholder : SheetAction.NewSheet);
					continue;
				}
				// SheetId is set only here, after every Error call that can come before it. The
				// RefusedReason count later relies on this to find the collision rows.
				planRow.SheetId = existingSheet.Id;
				planRow.OldNumber = existingSheet.Number;
				planRow.OldName = existingSheet.Name;
				// RefuseImport takes priority over the existing sheet's own skip reason and over
				// placeholder conversion.
				if (options.Collision == CollisionRule.RefuseImport)
				{
					planRow.Action = SheetAction.Error;
					planRow.Reason = "The number " + existingSheet.Number + " already exists" + (existingSheet.IsPlaceholder ? " (placeholder sheet)" : string.Empty) + "; the rule is to refuse the import";
					sheetPlan.Refused = true;
				}
				else if (existingSheet.SkipReason != null)
				{
					Skip(planRow, existingSheet.SkipReason, existingSheet.Owner);
				}
				else if (existingSheet.IsPlaceholder && options.ConvertPlaceholders && !asPlaceholder)
				{
					planRow.Action = SheetAction.ConvertPlaceholder;
					// "and is renamed" is added only when the listed name differs from the current
					// one, compared case-sensitively.
					planRow.Reason = "The placeholder sheet " + existingSheet.Number + " becomes a real sheet" + ((!string.Equals(existingSheet.Name, name, System.StringComparison.Ordinal)) ? " and is renamed" : string.Empty);
				}
				else if (options.Collision == CollisionRule.Skip)
				{
					Skip(planRow, "The number already exists" + (existingSheet.IsPlaceholder ? " (placeholder sheet)" : string.Empty) + "; the rule is to skip it", string.Empty);
					planRow.Parameters.Clear();
				}
				else
				{
					bool renamed = !string.Equals(existingSheet.Name, name, System.StringComparison.Ordinal);
					// An existing sheet keeps its title block: the plan shows the current one, and
					// TitleBlockId is cleared so that nothing is placed.
					planRow.TitleBlock = ((existingSheet.TitleBlock.Length > 0) ? existingSheet.TitleBlock : (existingSheet.IsPlaceholder ? "(placeholder sheet)" : "(none)"));
					planRow.TitleBlockId = null;
					if (titleBlockText.Length > 0 && titleBlock != null && existingSheet.TitleBlock.Length > 0 && !string.Equals(existingSheet.TitleBlock, titleBlock.Display, System.StringComparison.Ordinal))
					{
						planRow.Reason = "The sheet keeps its title block (" + existingSheet.TitleBlock + "); the listed one is used for new sheets only";
					}
					// Rename takes priority over SetParameters, which requires at least one
					// parameter change that is not a no-op.
					planRow.Action = (renamed ? SheetAction.Rename : ((planRow.Parameters.Count > 0) ? SheetAction.SetParameters : SheetAction.Unchanged));
				}
			}
			if (sheetPlan.Refused)
			{
				// Only collision rows have both Error and a SheetId. For example, two clashes give
				// "2 listed numbers already exist…".
				int clashes = sheetPlan.Rows.Count((SheetPlanRow r) => r.Action == SheetAction.Error && r.SheetId.HasValue);
				sheetPlan.RefusedReason = clashes + ((clashes == 1) ? " listed number already exists" : " listed numbers already exist") + " and the rule is \"refuse the import\".";
			}
			if (sheetPlan.Rows.Any((SheetPlanRow r) => r.Action == SheetAction.Rename))
			{
				sheetPlan.Notes.Add("Renamed sheets keep their views, title block and revisions.");
			}
			return sheetPlan;
		}
		/// <summary>
		/// Line numbers are sorted. The extra note is added when the typed forms differ after
		/// cleaning, for example "A-101" and "a101" grouped together by the look-alike comparer.
		/// </summary>
		public static string MoreThanOnce(string number, System.Collections.Generic.IEnumerable<int> lines, System.Collections.Generic.IEnumerable<string> typed)
		{
			string text = "The number " + SheetNaming.Clean(number) + " is in the list more than once (lines " + string.Join(", ", lines.OrderBy((int l) => l)) + ")";
			if (typed.Select(SheetNaming.Clean).Distinct(System.StringComparer.Ordinal).Count() > 1)
			{
				text += "; numbers that differ only in capitals, spaces, dashes or hidden characters count as the same";
			}
			return text;
		}
		/// <summary>
		/// The search tries the Display text first, then the type name, then the family name,
		/// ignoring case. Several matches on Display fall through to the next stage instead of
		/// failing. Several matches on a later stage fail, and the message lists at most four of
		/// them. With no match at all, the reason tells the user to load the family.
		/// </summary>
		public static TitleBlockType MatchTitleBlock(System.Collections.Generic.IReadOnlyList<TitleBlockType> types, string text, out string reason)
		{
			reason = string.Empty;
			string value = SheetNaming.Clean(text);
			System.StringComparer cmp = System.StringComparer.OrdinalIgnoreCase;
			System.Collections.Generic.List<TitleBlockType> exact = types.Where((TitleBlockType x) => cmp.Equals(x.Display, value)).ToList();
			if (exact.Count == 1)
			{
				return exact[0];
			}
			System.Func<TitleBlockType, bool>[] array = new System.Func<TitleBlockType, bool>[2]
			{
				(TitleBlockType x) => cmp.Equals(x.Type, value),
				(TitleBlockType x) => cmp.Equals(x.Family, value)
			};
			foreach (System.Func<TitleBlockType, bool> predicate in array)
			{
				System.Collections.Generic.List<TitleBlockType> matches = types.Where(predicate).ToList();
				if (matches.Count == 1)
				{
					return matches[0];
				}
				if (matches.Count > 1)
				{
					reason = "\"" + value + "\" matches " + matches.Count + " title block types (" + string.Join(", ", matches.Take(4).Select((TitleBlockType x) => x.Display)) + "); type it as Family: Type";
					return null;
				}
			}
			reason = "Load the title block family first: \"" + value + "\" is not a loaded title block";
			return null;
		}
		private static bool AddParameters(SheetModel model, SheetPlanRow row, SheetListRow source, ExistingSheet existing, System.Globalization.CultureInfo culture, out string problem)
		{
			problem = string.Empty;
			// A blank column for an unknown parameter is ignored. A value under an unknown
			// parameter refuses the whole row.
			foreach (System.Collections.Generic.KeyValuePair<string, string> extra in source.Extras)
			{
				ParameterInfo parameterInfo = model.Parameter(extra.Key);
				if (parameterInfo == null)
				{
					if (extra.Value.Trim().Length == 0)
					{
						continue;
					}
					problem = "No sheet parameter named \"" + extra.Key + "\"";
					return false;
				}
				ParseOutcome parseOutcome = ValueParser.Parse(parameterInfo, extra.Value, culture);
				if (parseOutcome.LeaveUnchanged)
				{
					continue;
				}
				if (parseOutcome.Value == null)
				{
					problem = parameterInfo.Name + ": " + parseOutcome.Refusal;
					return false;
				}
				// For a new sheet the old value is empty, and each parsed value is added without
				// comparison.
				string text = existing?.Value(parameterInfo.Name) ?? string.Empty;
				if (existing == null || !parseOutcome.Value.SameAs(text, culture))
				{
					row.Parameters.Add(new ParameterChange
					{
						Parameter = parameterInfo.Name,
						OldValue = text,
						NewValue = parseOutcome.Value.Text,
						Value = parseOutcome.Value
					});
				}
			}
			return true;
		}
		/// <summary>
		/// Flags two layout mistakes: number and name columns that look swapped, and a number with
		/// words after a space.
		/// </summary>
		internal static string ShapeProblem(int line, string number, string name)
		{
			string text = " (line " + line.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")";
			if (!number.Any(char.IsDigit) && SheetNaming.LooksLikeNumber(name))
			{
				return "The number \"" + number + "\"" + text + " has no digits and the name \"" + name + "\" looks like a sheet number: the columns may be swapped. Swap the number and name columns, or fix the row";
			}
			if (SheetNaming.HasWordsAfterSpace(number))
			{
				return "The number \"" + number + "\"" + text + " has words after a space: the name may have been split at the wrong place. Put a tab between the number and the name, or fix the row";
			}
			return null;
		}
		/// <summary>
		/// Refuses a number of four or more characters that are all letters, such as "INDEX". This
		/// happens only when at least one row in the list has a digit in its number. Shorter or
		/// mixed numbers such as "ABC" or "A1" pass this check.
		/// </summary>
		internal static string WordProblem(int line, string number, int numbersWithDigits)
		{
			if (numbersWithDigits == 0 || number.Length < 4 || !number.All(char.IsLetter))
			{
				return null;
			}
			return "The number \"" + number + "\" (line " + line.ToString(System.Globalization.CultureInfo.InvariantCulture) + ") has no digits: it may be a title, a heading or a page footer, not a sheet number. Remove the row, or fix it";
		}
		internal static string TabProblem(int line, string number, string name)
		{
			string text = "Line " + line.ToString(System.Globalization.CultureInfo.InvariantCulture);
			// The space must come after the first character. With an empty name, this means the
			// name is still inside the number cell.
			if (name.Length == 0 && number.IndexOfAny(new char[2] { ' ', '\u00a0' }) > 0 && SheetNaming.HasWordsAfterSpace(number))
			{
				return text + " has no tab between the number and the name, so the whole line \"" + number + "\" is in the number. Put a tab after the number, or fix the row";
			}
			// An empty number with a number-like name means the row started with an extra tab.
			if (number.Length == 0 && SheetNaming.LooksLikeNumber(name))
			{
				return text + " starts with a tab, so the number \"" + name + "\" is in the name column. Remove the first tab, or fix the row";
			}
			return null;
		}
		/// <summary>
		/// Parameter changes are cleared so that Error rows never carry changes to apply.
		/// </summary>
		private static void Error(SheetPlanRow row, string reason)
		{
			row.Action = SheetAction.Error;
			row.Reason = reason;
			row.Parameters.Clear();
		}
		private static void Skip(SheetPlanRow row, string reason, string owner)
		{
			row.Action = SheetAction.Skipped;
			row.Reason = reason;
			row.Owner = owner ?? string.Empty;
			row.Parameters.Clear();
		}
	}
	public sealed class SheetEntry
	{
		public int SourceLine { get; set; }
		public string Number { get; set; } = string.Empty;
		public string Name { get; set; } = string.Empty;
		public string TitleBlock { get; set; } = string.Empty;
		public System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> Extras { get; } = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>();
		/// <summary>
		/// True only when the number, name, title block and every extra value are empty or
		/// whitespace.
		/// </summary>
		public bool IsBlank
		{
			get
			{
				if (Number.Trim().Length == 0 && Name.Trim().Length == 0 && TitleBlock.Trim().Length == 0)
				{
					return Extras.All((System.Collections.Generic.KeyValuePair<string, string> e) => e.Value.Trim().Length == 0);
				}
				return false;
			}
		}
	}
	public sealed class PasteColumn
	{
		public PasteColumnRole Role { get; }
		public string Parameter { get; }
		public string Text
		{
			get
			{
				switch (Role)
				{
				case PasteColumnRole.Number:
					return "Sheet number";
				case PasteColumnRole.Name:
					return "Sheet name";
				case PasteColumnRole.TitleBlock:
					return "Title block";
				case PasteColumnRole.Parameter:
					return "Parameter: " + Parameter;
				default:
					return "Ignore this column";
				}
			}
		}
		/// <summary>
		/// Used to store a column mapping. FromKey turns the key back into an equal PasteColumn.
		/// </summary>
		public string Key
		{
			get
			{
				if (Role != PasteColumnRole.Parameter)
				{
					return Role.ToString();
				}
				return "Parameter:" + Parameter;
			}
		}
		public PasteColumn(PasteColumnRole role, string parameter = "")
		{
			Role = role;
			// The parameter name is dropped for other roles, so Equals and Key depend only on the
			// role for those roles.
			Parameter = ((role == PasteColumnRole.Parameter) ? (parameter ?? string.Empty) : string.Empty);
		}
		public static PasteColumn FromKey(string key)
		{
			string text = key ?? string.Empty;
			if (text.StartsWith("Parameter:", System.StringComparison.Ordinal))
			{
				return new PasteColumn(PasteColumnRole.Parameter, text.Substring("Parameter:".Length));
			}
			// A bare "Parameter" key has no name, so it maps to Ignore, as does any key that is
			// not recognised.
			if (!System.Enum.TryParse<PasteColumnRole>(text, out var result) || result == PasteColumnRole.Parameter)
			{
				return new PasteColumn(PasteColumnRole.Ignore);
			}
			return new PasteColumn(result);
		}
		public override bool Equals(object obj)
		{
			if (obj is PasteColumn pasteColumn && pasteColumn.Role == Role)
			{
				return string.Equals(pasteColumn.Parameter, Parameter, System.StringComparison.Ordinal);
			}
			return false;
		}
		/// <summary>
		/// Equal columns have equal Keys, which keeps the hash code consistent with Equals.
		/// </summary>
		public override int GetHashCode()
		{
			return Key.GetHashCode();
		}
		public override string ToString()
		{
			return Text;
		}
	}
}
