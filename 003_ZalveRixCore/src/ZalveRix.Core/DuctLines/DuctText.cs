/*
 * Holds every label, prompt and report line of the double-line duct tool as constants or small
 * string builders, so the wording can be tested without AutoCAD. The builders choose singular or
 * plural from a count and write numbers with the invariant culture. A few of them read layer names
 * through DuctOutlets, DuctLayers and WallLayers to pick a system word, a layer's base name or its
 * owning discipline. Others join words, number runs that share a name, and place a spot within
 * thirds of the selected area.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZalveRix.Core.RoomExposure;

namespace ZalveRix.Core.DuctLines {
  // The words the doer reads, as text. Nothing here talks to AutoCAD, so the wording
  // can be checked on its own.
  public static class DuctText {
    public const string Title = "Double-Line Duct";
    public const string Subtitle =
      "Turn single-line duct into double-line duct with fittings. The single lines are replaced.";
    public const string LayersStep = "1  Duct layers";
    public const string LayersHint = "Layers named like duct, HVAC, supply, return or exhaust"
      + " are ticked to start. Click a duct to add its layer."
      + " AutoCAD MEP ducts are read by their system.";
    public const string FittingsStep = "2  Fittings";
    public const string FittingsNote = "(firm standard, set in Settings)";
    public const string OutletsStep = "3  Diffusers and grilles";
    public const string OutletsHint =
      "Each branch runs to the diffuser or grille its single line reaches, with a volume damper at the takeoff.";
    public const string NoFlex = "Hard duct everything (no flex)";
    public const string NoFlexHint = "For a project that allows no flex. Kept in this drawing.";
    public const string ChangeInSettings = "Change in Settings";
    public const string SelectButton = "Select the duct...";
    public const string NoLayers = "Tick at least one duct layer, or click a duct to add its layer.";
    public const string KeptInDrawing = "Kept in this drawing.";
    /// <summary>
    /// Each command-line prompt starts with a newline so it opens a fresh line after earlier
    /// output.
    /// </summary>
    public const string PickDuct = "\nClick a single-line duct to add its layer: ";
    public const string FirstCorner = "\nSelect the duct: first corner of the window: ";
    public const string OtherCorner = "\nOther corner: ";
    public const string NoDuct =
      "No single-line duct on the ticked layers in that window. Tick the duct layers, or select again.";

    public const string SizesSubtitle = "Type its size to draw it, or skip it (it stays a single line).";
    /// <summary>
    /// A count of 0 reads "0 runs have no size"; only exactly 1 takes the singular.
    /// </summary>
    public static string SizesTitle(int runs) {
      return runs == 1 ? "1 run has no size" : runs.ToString(CultureInfo.InvariantCulture) + " runs have no size";
    }
    public const string SizesHint = "Sizes: 24x12 (width x depth) or 14\" or 14ø for round.";
    public const string SkipThese = "Skip these";
    public const string DrawButton = "Draw";
    public const string NextButton = "Next";
    /// <summary>
    /// When there are crossings the button reads Next, otherwise Draw.
    /// </summary>
    public static string RisesButton(int crossings) {
      return crossings > 0 ? NextButton : DrawButton;
    }
    public const string TypedSizeChip = "Size you typed";
    public const string ZoomTo = "Zoom to";
    public const string StepThrough = "Each place:";
    public const string Swap = "Swap";
    public const string AllAnswered = "Every crossing has an answer.";

    public const string CrossingsSubtitle =
      "Two ducts cross with no fitting. Say which one is below: it is drawn broken where the other passes over it.";
    public const string RefusedUnanswered =
      "A crossing has no answer. Say which duct is below at every crossing first.";
    public static string CrossingsTitle(int n) {
      return n == 1 ? "1 crossing" : n.ToString(CultureInfo.InvariantCulture) + " crossings";
    }
    /// <summary>
    /// Same plural rule as CrossingsTitle; both wordings end with the same sentence about Draw
    /// staying off.
    /// </summary>
    public static string Unanswered(int n) {
      return n == 1
        ? "1 crossing has no answer yet. Draw stays off until every crossing has one."
        : n.ToString(CultureInfo.InvariantCulture) + " crossings have no answer yet. Draw stays off until every crossing has one.";
    }
    public static string IsBelow(string duct) { return duct + " is below"; }

    public const string ReportNote =
      "The single lines are erased. Each size text is moved inside its duct when it fits, otherwise beside it with a leader. One Undo (Ctrl+Z) takes back the whole Double-Line Duct, Swap included.";
    public const string FireDampersNotDrawn =
      "Fire and smoke dampers are not drawn: the tool cannot tell which walls or floors are rated. Each rise or drop at the end of a run and each duct through a corridor wall is under Places to check; add them there and where the duct passes any other rated wall.";
    public const string MepKept =
      "AutoCAD MEP ducts are kept (they hold their own data): turn their layer off, or erase them, if the double lines replace them.";
    public const string NestedKept =
      "A duct line inside a block is drawn double and erased from the block when the block is used once, or when every copy of it is in the window and can be drawn double. Otherwise it is left single-line in every copy and listed, as is one in an xref.";

    public const string RisesTitle = "Rises and drops";
    public const string RisesSubtitle =
      "Where a duct goes up or down, the rise or drop symbol is drawn. Check the ones found, and click any others.";
    public const string ClickSpot = "Click a spot on a run...";
    public const string ClickSpotHint =
      "Click as many as you need. Enter comes back here.";
    public const string TakeOut = "Take out";
    public const string YouClicked = "You clicked";
    public const string Rise = "Rise";
    public const string Drop = "Drop";
    public const string ClickRisePrompt =
      "\nClick the spot on a run where the duct rises or drops [Done]: ";
    public const string RiseOrDropPrompt = "\nRise or Drop? [Rise/Drop] <Drop>: ";
    public const string NotOnRun = "That spot is not on a duct run that is drawn. Click on a single line.";

    public const string InfoHeading = "For information (nothing to do, not counted)";
    public const string DrawnHeading = "What was drawn";

    /// <summary>
    /// Two passes: the first counts every name, the second numbers repeats as it meets them.
    /// Example: A, B, A gives "A (1 of 2)", "B", "A (2 of 2)". A name that occurs once keeps its
    /// plain form, and a null list gives an empty one.
    /// </summary>
    public static System.Collections.Generic.List<string> NumberedRuns(System.Collections.Generic.IReadOnlyList<string> names) {
      var counts = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.Ordinal);
      if (names != null) {
        foreach (string name in names) {
          int n;
          counts[name] = counts.TryGetValue(name, out n) ? n + 1 : 1;
        }
      }
      var done = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.Ordinal);
      var result = new System.Collections.Generic.List<string>();
      if (names != null) foreach (string name in names) {
        int n;
        done[name] = done.TryGetValue(name, out n) ? n + 1 : 1;
        result.Add(counts[name] == 1 ? name
          : name + " (" + done[name].ToString(CultureInfo.InvariantCulture) + " of "
            + counts[name].ToString(CultureInfo.InvariantCulture) + ")");
      }
      return result;
    }
    // Where a spot is, in words a worker can find it by: the nearest size, then the
    // part of the selected area the spot sits in.
    public static string PlaceName(string nearestSize, string part) {
      string size = (nearestSize ?? string.Empty).Trim();
      string here = (part ?? string.Empty).Trim();
      // Example: "12x8" with "upper left" gives "near the 12x8, upper left". With no size,
      // "middle" gives "middle of the selected area", and with neither the result is just "place".
      if (size.Length > 0) return "near the " + size + (here.Length > 0 ? ", " + here : string.Empty);
      return here.Length > 0 ? here + " of the selected area" : "place";
    }
    // Which third of the area a point lies in, each way; height runs upward, like the crosshair.
    public static string PartOfArea(double x, double y, double minX, double minY, double maxX, double maxY) {
      // A range of zero or negative width has no thirds, so the point counts as middle. The
      // boundaries at exactly one third and two thirds also fall in the middle.
      string Third(double v, double lo, double hi, string low, string mid, string high) {
        if (hi - lo <= 0) return mid;
        double t = (v - lo) / (hi - lo);
        return t < 1.0 / 3.0 ? low : (t > 2.0 / 3.0 ? high : mid);
      }
      string across = Third(x, minX, maxX, "left", "middle", "right");
      string up = Third(y, minY, maxY, "lower", "middle", "upper");
      // Example: x 10 and y 80 in a 0 to 90 square give t of about 0.11 and 0.89, so "upper left".
      // Both middle gives a single "middle" instead of "middle middle", and a middle row reads
      // like "middle left".
      return up == "middle" && across == "middle" ? "middle" : up + " " + across;
    }
    public static string TypedSizeLine(string size, string run) {
      return size + " on \"" + run + "\" is the size you typed. The plan gives no size for that run: check it against the design.";
    }
    public static string SkippedLine(int n) {
      return (n == 1 ? "1 run" : n.ToString(CultureInfo.InvariantCulture) + " runs") + " with no size left single-line.";
    }
    public const string BadSize =
      "Type a size such as 24x12 or 14\" round, or leave it empty to skip that run.";

    public static string Drawn(int pieces) {
      return "Drawn: " + (pieces == 1 ? "1 piece" : pieces.ToString(CultureInfo.InvariantCulture) + " pieces") + " of duct as double lines.";
    }

    public static string LabelsLine(int inside, int beside, string plotScale) {
      // When nothing was moved, the inside and beside counts are left out, but the text height and
      // the plot scale are still given.
      return (inside + beside == 0 ? "no size text was moved"
        : "size text placed " + inside.ToString(CultureInfo.InvariantCulture) + " inside the duct and "
          + beside.ToString(CultureInfo.InvariantCulture) + " beside it with a leader")
        + ", 1/8 inch tall printed at " + plotScale + ".";
    }

    /// <summary>
    /// Only exactly 1 takes the singular; every other count, 0 included, uses the plural wording.
    /// </summary>
    public static string NeckDrops(int count) {
      if (count == 1) {
        return "The round drop symbol on one diffuser is the hard round duct turning down into its neck.";
      }
      return "The round drop symbol on " + count.ToString(CultureInfo.InvariantCulture)
        + " diffusers is the hard round duct turning down into each neck.";
    }

    /// <summary>
    /// lowerIsA picks NameA as the duct below and NameB as the one above; false swaps them.
    /// </summary>
    public static string CrossingLine(DuctCrossing c, bool lowerIsA) {
      return "The " + (lowerIsA ? c.NameA : c.NameB) + " is below the " + (lowerIsA ? c.NameB : c.NameA) + ".";
    }

    public static string DuctName(string size, string layer) {
      return size + " " + SystemWord(layer) + " duct (layer " + LayerWord(layer) + ")";
    }

    /// <summary>
    /// Return and exhaust come from DuctOutlets.SystemOf. Otherwise any layer word OA, OSA, OUTSIDE
    /// or FRESH makes it outside air, and every remaining layer is called supply.
    /// </summary>
    public static string SystemWord(string layer) {
      if (DuctOutlets.SystemOf(layer) == DuctSystem.Return) return "return";
      if (DuctOutlets.SystemOf(layer) == DuctSystem.Exhaust) return "exhaust";
      bool outside = DuctLayers.Words(layer).Any(x => x == "OA" || x == "OSA" || x == "OUTSIDE" || x == "FRESH");
      return outside ? "outside air" : "supply";
    }

    public static string NoteChip(string note) {
      return "Note \"" + note + "\"";
    }

    /// <summary>
    /// Zero takes the plural, as in "0 rises and drops.", and the Draw hint is always appended.
    /// </summary>
    public static string RisesStatus(int n) {
      return (n == 1 ? "1 rise or drop." : n.ToString(CultureInfo.InvariantCulture) + " rises and drops.")
        + " None? Just press Draw.";
    }

    public static string LayerWord(string layer) {
      return WallLayers.BaseName(layer);
    }

    /// <summary>
    /// Zero gets its own "none" wording instead of a count of 0.
    /// </summary>
    public static string PlacesHeading(int n) {
      return n == 0 ? "Places to check: none" : "Places to check (" + n.ToString(CultureInfo.InvariantCulture) + ")";
    }

    // For the report: a line on another layer that runs inside a duct.
    public static string LineInsideNote(string layer, string ducts) {
      string n = LayerWord(layer);
      // The grid test is case-insensitive on the base name, so a-grid also counts as a grid line.
      string desc = n.ToUpperInvariant().Contains("GRID") ? "grid line" : "line";
      string owner = Owner(layer);
      // Example: a base name A-GRID gives "The architect's grid line on layer A-GRID runs inside
      // the ...". When Owner returns null the sentence starts with "A", and the tail suggests
      // erasing the line instead of leaving it.
      string note = (owner != null ? Capitalize(owner) + " " + desc + " on layer " + n : "A " + desc + " on layer " + n)
        + " runs inside the " + ducts + " here. It will print inside the duct.";
      if (owner == null) note += " If it is a stray mechanical line, it can be erased; otherwise leave it.";
      else note += " It belongs to another discipline, so it is left as it is.";
      return note;
    }

    // Whose line it is, when the layer's name says so.
    public static string Owner(string layer) {
      string n = LayerWord(layer).Trim().ToUpperInvariant();
      // The name needs at least two characters with a dash second, and its first letter picks the
      // discipline. A letter not listed below, such as M in M-DUCT, gives null, so LineInsideNote
      // treats that layer as a possible stray mechanical line.
      if (n.Length < 2 || n[1] != '-') return null;
      switch (n[0]) {
        case 'A': return "the architect's";
        case 'I': return "the interior designer's";
        case 'S': return "the structural engineer's";
        case 'E': return "the electrical engineer's";
        case 'P': return "the plumbing engineer's";
        case 'F': return "the fire protection engineer's";
        case 'C': return "the civil engineer's";
        case 'L': return "the landscape architect's";
        case 'T': return "the telecommunications designer's";
        case 'Q': return "the equipment planner's";
        default: return null;
      }
    }

    static string Capitalize(string s) {
      // The caller must not pass null, because s.Length would throw; Capital is the null-safe
      // entry point.
      return s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);
    }

    public static string Capital(string s) {
      // Null becomes an empty string first, so the result is never null.
      return Capitalize(s ?? string.Empty);
    }

    // Words joined the way English would say them: A, B and C; A and B; A.
    public static string And(IReadOnlyList<string> words) {
      if (words == null || words.Count == 0) return string.Empty;
      if (words.Count == 1) return words[0];
      // There is no comma before "and": a, b, c gives "a, b and c". Two words give "a and b", and
      // a null or empty list gives an empty string.
      return string.Join(", ", words.Take(words.Count - 1)) + " and " + words[words.Count - 1];
    }

    // The article that goes before a size: A 12x12, an 8, an 11 or an 18, and an before
    // a vowel.
    public static string AnA(string next) {
      string t = (next ?? string.Empty).TrimStart();
      if (t.Length == 0) return "A";
      // A leading 8 is read as "eight" or "eighty", so 8x8 and 80 both take An.
      if (t[0] == '8') return "An";
      string digits = new string(t.TakeWhile(char.IsDigit).ToArray());
      // Only a whole leading number of exactly 11 or 18 takes An. Example: 18x10 gives An, while
      // 110 has digits "110" and gives A.
      if (digits == "11" || digits == "18" || digits.Length > 0 && digits.StartsWith("8", System.StringComparison.Ordinal))
        return "An";
      // Otherwise the first character decides: a vowel letter gives An, and anything else,
      // including a digit such as the 1 in 12x12, gives A.
      return "AEIOU".IndexOf(char.ToUpperInvariant(t[0])) >= 0 ? "An" : "A";
    }
  }
}
