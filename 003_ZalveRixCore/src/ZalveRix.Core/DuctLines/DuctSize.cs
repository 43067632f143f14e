/*
 * Holds one duct size, rectangular or round, in inches, and reads it from the loose ways a plan
 * writes sizes. Parse tries the rectangular pattern first and the anchored round pattern only
 * after it, so any text holding a width-by-depth pair is read as rectangular. Both paths end in
 * the same 2 to 200 inch check. ToString writes one fixed form, and Equals compares the dimensions
 * within a tiny tolerance.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace ZalveRix.Core.DuctLines {
  // A duct size as the plan writes it: 24"x14" rectangular, or 12" diameter round.
  public sealed class DuctSize : IEquatable<DuctSize> {
    public bool Round { get; }  // false = rectangular
    public double Width { get; } // inches; the diameter when round
    public double Depth { get; } // inches; equal to Width when round

    DuctSize(bool round, double width, double depth) {
      Round = round;
      Width = width;
      Depth = depth;
    }

    public static DuctSize Rect(double width, double depth) {
      return new DuctSize(false, width, depth);
    }

    public static DuctSize RoundOf(double diameter) {
      return new DuctSize(true, diameter, diameter);
    }

    // 24x14 (any case, xX or the multiply sign), 14" round, ø14, Ø14, 14 DIA, 14D and so on.
    public static DuctSize Parse(string text) {
      string t = Regex.Replace((text ?? string.Empty), @"\s+", " ").Trim();
      // Blank text, or text over 40 characters once its spaces are collapsed, is refused before
      // either pattern runs.
      if (t.Length == 0 || t.Length > 40) return null;
      var rect = RectText.Match(t);
      if (rect.Success) {
        double w = D(rect.Groups["w"].Value);
        double d = D(rect.Groups["d"].Value);
        // Each dimension is checked on its own, so 14x1.5 returns null because 1.5 is under 2.
        return Ok(w) && Ok(d) ? Rect(w, d) : null;
      }
      var round = RoundText.Match(t);
      if (round.Success) {
        // Only one of the three alternatives can match: a before the number, b with the mark or
        // word after it, or c with just an inch mark, as in 14" SA.
        string digits = (round.Groups["a"].Success ? round.Groups["a"]
          : round.Groups["b"].Success ? round.Groups["b"] : round.Groups["c"]).Value;
        double d = D(digits);
        return Ok(d) ? RoundOf(d) : null;
      }
      return null;
    }

    /// <summary>
    /// The pattern is not anchored, so 24x14 is found inside longer text, and the lookarounds keep
    /// it from starting or ending inside a longer number.
    /// </summary>
    static readonly Regex RectText = new Regex(
      @"(?<![0-9.])(?<w>[0-9]{1,3}(?:\.[0-9]+)?)\s*(?:""|in)?\s*[xX×]\s*(?<d>[0-9]{1,3}(?:\.[0-9]+)?)\s*(?:""|in)?(?![0-9])",
      RegexOptions.CultureInvariant);

    static readonly Regex RoundText = new Regex(
      @"^(?:[øØ⌀]\s*(?<a>[0-9]{1,3}(?:\.[0-9]+)?)\s*""?"
        + @"|(?<b>[0-9]{1,3}(?:\.[0-9]+)?)\s*""?\s*(?:[øØ⌀]|DIA\.?|D\b|RD\b|ROUND\b)"
        + @"|(?<c>[0-9]{1,3}(?:\.[0-9]+)?)\s*"")\s*(?:(?:SA|RA|EA|OA|SUPPLY|RETURN|EXHAUST|DUCT)\b)?\s*$",
      RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// This range is shared by both shapes; with three digits allowed by the patterns, a size of
    /// 250 matches but is refused here.
    /// </summary>
    static bool Ok(double inches) {
      return inches >= 2 && inches <= 200;
    }

    static double D(string s) {
      return double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    public override string ToString() {
      if (Round) return N(Width) + "\"ø";
      return N(Width) + "x" + N(Depth);
    }

    static string N(double v) {
      return v.ToString("0.##", CultureInfo.InvariantCulture);
    }

    // This size's width in drawing units.
    public double WidthUnits(double unitsPerFoot) {
      // Example: a 24 inch width at 12 units per foot gives 24 units, and at 1 unit per foot it
      // gives 2.
      return Width / 12.0 * unitsPerFoot;
    }

    public bool Equals(DuctSize other) {
      return other != null && other.Round == Round
        && Math.Abs(other.Width - Width) < 1e-9
        && Math.Abs(other.Depth - Depth) < 1e-9;
    }
    public override bool Equals(object obj) { return Equals(obj as DuctSize); }
    public override int GetHashCode() {
      return (Round ? 1 : 0) ^ Width.GetHashCode() ^ (Depth.GetHashCode() * 31);
    }
  }
}
