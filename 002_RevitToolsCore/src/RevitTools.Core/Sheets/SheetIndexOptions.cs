namespace RevitTools.Core.Sheets
{
	/// <summary>
	/// What the Create sheet list tool writes down: the sheets it found, and how
	/// each one is said. Built in the window from its checkboxes, read at the end
	/// when the table is filled in.
	/// </summary>
	public sealed class SheetIndexOptions
	{
		public IndexOrder Order { get; set; }
		/// <summary>
		/// Parameter names start empty rather than null.
		/// </summary>
		public string SequenceParameter { get; set; } = string.Empty;
		public string TotalParameter { get; set; } = string.Empty;
		public string OrderParameter { get; set; } = string.Empty;
		public bool PerDiscipline { get; set; }
		public bool IncludePlaceholders { get; set; }

		/// <summary>Writes "3 of 12" for sheet three of twelve.</summary>
		public string Format { get; set; } = "{0} of {1}";
	}

	/// <summary>One row of the generated list, before it is written to a view.</summary>
	public sealed class IndexRow
	{
		public string Group { get; set; } = string.Empty;
		public string Number { get; set; } = string.Empty;
		public string Name { get; set; } = string.Empty;
		/// <summary>
		/// Position and Total are plain integers with no range check here.
		/// </summary>
		public int Position { get; set; }
		public int Total { get; set; }
		public string OrderValue { get; set; } = string.Empty;
		public long SheetId { get; set; }
		public bool Placeholder { get; set; }
	}
}
