namespace RevitTools.Core.Sheets
{
    /// <summary>What a plan row does to its sheet. The order is the order summaries and reports count them in.</summary>
    public enum SheetAction { NewSheet, NewPlaceholder, ConvertPlaceholder, Rename, Renumber, RenumberAndRename, SetParameters, Unchanged, Skipped, Error }

    /// <summary>Which sheet job a plan was drawn for.</summary>
    public enum SheetPlanKind { Create, Rename, Set, Index }

    /// <summary>The storage of a parameter as the sheet tools read and write it.</summary>
    public enum ValueKind { Text, Integer, Number, YesNo, Other }

    /// <summary>What to do with a listed number that already exists: update that sheet, skip it, or refuse the import.</summary>
    public enum CollisionRule { UpdateIt, Skip, RefuseImport }

    /// <summary>The order "Sheet X of Y" counts in.</summary>
    public enum IndexOrder { Natural, Parameter }

    /// <summary>How a pasted table's cells are split.</summary>
    public enum PasteSeparator { Tab, TwoSpaces, FirstSpace, Comma }

    /// <summary>What a pasted column holds.</summary>
    public enum PasteColumnRole { Ignore, Number, Name, TitleBlock, Parameter }

    public enum RenameOperation { AddPrefix, AddSuffix, RemovePrefix, RemoveSuffix, FindReplace, ChangeCase, Sequence, SwapNumbers }

    public enum RenameTarget { Number, Name }

    public enum CaseChange { Upper, Lower }

    /// <summary>The colour a pasted row's outcome is shown in.</summary>
    public enum RowTone { Good, Warning, Bad, Neutral }
}
