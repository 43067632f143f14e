using System;
using System.Collections.Generic;

namespace RevitTools.Core.Marks
{
    /// <summary>
    /// Compares two pieces of text so that "DP-2" comes before "DP-10": runs of digits compare by value.
    /// </summary>
    /// <remarks>
    /// Ordinal sort puts "10" before "9" and capitals apart from lower case. Here letters compare without
    /// regard to case, and text that is otherwise equal falls back to ordinal order.
    /// </remarks>
    public sealed class NaturalComparer : IComparer<string>
    {
        public static readonly NaturalComparer Instance = new NaturalComparer();

        public int Compare(string x, string y)
        {
            if (ReferenceEquals(x, y)) { return 0; }
            // Null sorts before every string, and two nulls compare equal above.
            if (x == null) { return -1; }
            if (y == null) { return 1; }

            int xi = 0;
            int yi = 0;
            while (xi < x.Length && yi < y.Length)
            {
                if (char.IsDigit(x[xi]) && char.IsDigit(y[yi]))
                {
                    int xStart = xi;
                    int yStart = yi;
                    while (xi < x.Length && char.IsDigit(x[xi])) { xi++; }
                    while (yi < y.Length && char.IsDigit(y[yi])) { yi++; }

                    // Leading zeros are trimmed and lengths compared before digits, so numbers of
                    // any length compare without parsing: "10" beats "9" on length alone, and
                    // "007" equals "7".
                    string xNumber = x.Substring(xStart, xi - xStart).TrimStart('0');
                    string yNumber = y.Substring(yStart, yi - yStart).TrimStart('0');
                    if (xNumber.Length != yNumber.Length) { return xNumber.Length.CompareTo(yNumber.Length); }

                    int byDigits = string.CompareOrdinal(xNumber, yNumber);
                    if (byDigits != 0) { return byDigits; }

                    continue;
                }

                // Letters compare without regard to case.
                char xc = char.ToUpperInvariant(x[xi]);
                char yc = char.ToUpperInvariant(y[yi]);
                if (xc != yc) { return xc.CompareTo(yc); }

                xi++;
                yi++;
            }

            // When one text runs out first, the shorter sorts first: "DP" comes before "DP-1".
            if (xi < x.Length) { return 1; }
            if (yi < y.Length) { return -1; }

            // Texts equal apart from case or leading zeros still get a fixed order: "DP-07" before
            // "DP-7", and "DP" before "dp".
            return string.CompareOrdinal(x, y);
        }
    }
}
