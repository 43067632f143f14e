namespace ZalveRix.Ui.Hosting;

/// <summary>
/// The word filter on the result dialogs. Space and tab divide the words; every word has to be somewhere
/// in one of the row's fields.
/// </summary>
public static class ListFilter
{
    public static bool Matches(string? filter, params string?[] fields)
    {
        // An empty or all-blank filter matches every row, even one with no fields.
        if (string.IsNullOrWhiteSpace(filter)) return true;
        // Every word must be found, in any order, and each word may match a different field.
        var words = filter.Split(new[] { ' ', '\t' }, System.StringSplitOptions.RemoveEmptyEntries);
        foreach (var word in words)
        {
            bool found = false;
            // A null field array makes every non-empty filter fail.
            foreach (var field in fields ?? new string?[0])
            {
                if (field != null && field.IndexOf(word, System.StringComparison.CurrentCultureIgnoreCase) >= 0)
                { found = true; break; }
            }
            if (!found) return false;
        }
        return true;
    }
}
