using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace ZalveRix.Core.DuctLines {
  // How a duct size is written in the plan, read from the size texts already in the
  // drawing: the separator between width and depth, the round mark, and whether quotes
  // are used. When a drawing has no duct texts at all, the default form.
  public sealed class DuctSizeForm {
    public bool Inches { get; }   // whether rectangular sizes carry the inch mark
    public string Separator { get; } // between the two dimensions, " x " with its spaces
    public string RoundFormat { get; } // a round size, with {0} in place of the diameter

    DuctSizeForm(bool inches, string separator, string round) {
      Inches = inches;
      Separator = separator;
      RoundFormat = round;
    }

    /// <summary>
    /// Captures the separator with the spaces around it, between a digit or quote and a digit.
    /// </summary>
    static readonly Regex Sep = new Regex(@"[0-9""](?<s>\s*[xX×]\s*)[0-9]", RegexOptions.CultureInvariant);

    public static DuctSizeForm From(IEnumerable<string> texts) {
      int quoted = 0, bare = 0;
      var seps = new Dictionary<string, int>(System.StringComparer.Ordinal);
      var rounds = new Dictionary<string, int>(System.StringComparer.Ordinal);
      foreach (string raw in texts ?? System.Linq.Enumerable.Empty<string>()) {
        string t = Regex.Replace(raw ?? string.Empty, @"\s+", " ").Trim();
        var size = DuctSize.Parse(t);
        if (size == null) continue;
        if (size.Round) {
          string rf = RoundFormOf(t);
          int c;
          rounds[rf] = rounds.TryGetValue(rf, out c) ? c + 1 : 1;
          // Round texts vote on the inch mark too, by whether their form carries a quote.
          if (rf.Contains("\"")) quoted++; else bare++;
          continue;
        }
        if (t.Contains("\"")) quoted++; else bare++;
        var m = Sep.Match(t);
        // A separator with no spaces is kept as written. Any spacing becomes one space on each
        // side, so "24 x14" gives " x ".
        string s = m.Success ? (m.Groups["s"].Value.Trim().Length == m.Groups["s"].Value.Length
          ? m.Groups["s"].Value : " " + m.Groups["s"].Value.Trim() + " ") : "x";
        int n;
        seps[s] = seps.TryGetValue(s, out n) ? n + 1 : 1;
      }
      if (quoted + bare == 0) return Default;
      // A tie goes to the inch mark.
      bool inches = quoted >= bare;
      // The most common separator wins. Ties go to the ordinal-first, so the answer does not
      // depend on text order.
      string sep = seps.Count == 0 ? "x"
        : seps.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, System.StringComparer.Ordinal).First().Key;
      string round = rounds.Count == 0 ? "{0}\"" + "ø"
        : rounds.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, System.StringComparer.Ordinal)
            .First().Key;
      return new DuctSizeForm(inches, sep, round);
    }

    // The form of one round size text: the mark and its place (before the number, or
    // DIA, RD, ROUND or the mark after it), and whether it carries the inch mark.
    static string RoundFormOf(string t) {
      string u = t.ToUpperInvariant();
      string inch = t.Contains("\"") ? "\"" : string.Empty;
      string mark = t.IndexOf('Ø') >= 0 ? "Ø" : t.IndexOf('⌀') >= 0 ? "⌀" : "ø";
      // Checked in this order: leading mark, DIA, RD, ROUND, trailing mark. A text with none of
      // these, such as 14D, is recorded as {0}".
      if (t.StartsWith("ø", System.StringComparison.Ordinal)
        || t.StartsWith("Ø", System.StringComparison.Ordinal)
        || t.StartsWith("⌀", System.StringComparison.Ordinal)) return mark + "{0}" + inch;
      if (u.Contains("DIA")) return "{0}" + inch + " DIA";
      if (Regex.IsMatch(u, @"\bRD\b")) return "{0}" + inch + " RD";
      if (u.Contains("ROUND")) return "{0}" + inch + " ROUND";
      if (t.IndexOfAny(new[] { 'ø', 'Ø', '⌀' }) >= 0) return "{0}" + inch + mark;
      return "{0}\"";
    }

    public static DuctSizeForm Default { get; } = new DuctSizeForm(true, "x", "{0}\"" + "ø");

    // The same form with every size written with the inch mark; a round size keeps
    // its round mark after the number.
    public DuctSizeForm WithInches() {
      // Only the kind of mark survives, so a DIA or leading-mark form becomes a trailing mark
      // after the inch mark.
      string mark = RoundFormat.IndexOf('Ø') >= 0 ? "Ø" : RoundFormat.IndexOf('⌀') >= 0 ? "⌀" : "ø";
      return new DuctSizeForm(true, Separator, "{0}\"" + mark);
    }

    public string Write(DuctSize size) {
      if (size == null) throw new System.ArgumentNullException("size");
      // RoundFormat is a format string: "ø{0}\"" with 14 gives ø14".
      if (size.Round) return string.Format(CultureInfo.InvariantCulture, RoundFormat, N(size.Width));
      string mark = Inches ? "\"" : string.Empty;
      // Example: with inches and " x ", 24 by 14 gives 24" x 14".
      return N(size.Width) + mark + Separator + N(size.Depth) + mark;
    }

    static string N(double v) {
      return v.ToString("0.##", CultureInfo.InvariantCulture);
    }
  }
}
