/*
 * Formats a count with comma thousands separators, followed by the singular or plural word.
 */
namespace RevitTools.Core;

public static class Plural
{
    /// <summary>
    /// Only exactly 1 takes the singular form, so 0 and -1 take the plural; for example, Of(1200,
    /// "item", "items") gives "1,200 items".
    /// </summary>
    public static string Of(int n, string one, string many)
        => n.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture) + " " + (n == 1 ? one : many);
}
