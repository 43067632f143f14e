namespace RevitTools.Core;

public static class HelpLinks
{
    /// <summary>The help page.</summary>
    public const string Page = "https://vendor.example/help/setwise-revit";

    /// <summary>The pricing / buy page.</summary>
    public const string BuyPage = "https://vendor.example/pricing";

    /// <summary>The same address without its scheme.</summary>
    public static string Short(string url)
    {
        // A null url is treated as empty, so the result is never null.
        string text = url ?? string.Empty;
        // Only the first "://" counts; everything after it is kept as it stands.
        int scheme = text.IndexOf("://", System.StringComparison.Ordinal);
        return scheme >= 0 ? text.Substring(scheme + 3) : text;
    }

    /// <summary>
    /// The section names For recognises; a match ignores case.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlyList<string> Anchors = new[]
    {
        "takeoff", "diffuser-count", "duct-velocity", "outside-air", "fixture-units",
        "open-ends", "sheet-creator", "sheet-layout", "place-views",
        "style-cleanup", "license", "files-and-logs",
    };

    /// <summary>The address of one section, falling back to the page when the
    /// name is not one we know.</summary>
    public static string For(string? anchor)
    {
        // Null, surrounding spaces and one or more leading '#' are dropped, so " #License " finds
        // "license", and the list's own spelling goes into the address.
        string name = (anchor ?? string.Empty).Trim().TrimStart('#');
        foreach (string known in Anchors)
            if (string.Equals(known, name, System.StringComparison.OrdinalIgnoreCase))
                return Page + "#" + known;
        return Page;
    }
}
