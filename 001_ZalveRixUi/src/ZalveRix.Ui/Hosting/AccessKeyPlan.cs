using System.Collections.Generic;

namespace ZalveRix.Ui.Hosting;

/// <summary>
/// Picks an Alt+key for buttons whose labels are decided at run time and so cannot carry an underscore
/// in the XAML.
///
/// Labels that already carry a marker keep their keys; the rest get the first free letter at the start
/// of a word before any bracket, otherwise any free letter before it.
/// </summary>
public static class AccessKeyPlan
{
    public const char Marker = '_';

    /// <summary>The same list with the keys filled in where they are free.</summary>
    public static IReadOnlyList<string> Assign(IReadOnlyList<string> labels)
    {
        // A null list throws, but a null label inside it counts as empty and comes back as an
        // empty string.
        if (labels == null) throw new System.ArgumentNullException(nameof(labels));
        var used = new HashSet<char>();
        foreach (var label in labels)
        {
            // Keys the labels already carry stay taken.
            var text = label ?? string.Empty;
            int mark = text.IndexOf(Marker);
            // Only the first marker counts, and one at the very end of a label reserves nothing.
            // Keys are compared upper-cased, so 'a' and 'A' clash.
            if (mark >= 0 && mark + 1 < text.Length) used.Add(char.ToUpperInvariant(text[mark + 1]));
        }
        var list = new List<string>(labels.Count);
        foreach (var l in labels)
        {
            var text = l ?? string.Empty;
            // A label that already has a marker passes through unchanged.
            if (text.IndexOf(Marker) >= 0) { list.Add(text); continue; }
            int at = Pick(text, used);
            if (at < 0) { list.Add(text); continue; }          // no free letter; the label gets no key
            // Taken at once, so earlier labels win: "Save", "Save as" become "_Save", "Save _as",
            // because S is taken and the a after the space starts a word.
            used.Add(char.ToUpperInvariant(text[at]));
            list.Add(text.Substring(0, at) + Marker + text.Substring(at));
        }
        return list;
    }

    /// <summary>False for Escape, Enter and line feed.</summary>
    public static bool NeedsAlt(string key) => key != "\x1b" && key != "\r" && key != "\n";

    /// <summary>The label with its mnemonic marker taken out, for anywhere that is not a label: a
    /// control's tooltip, its narration and its automation name.</summary>
    public static string Plain(string label)
    {
        if (string.IsNullOrEmpty(label)) return string.Empty;
        int at = label.IndexOf(Marker);
        return at >= 0 ? label.Remove(at, 1) : label;
    }

    private static int Pick(string text, HashSet<char> used)
    {
        int cut = text.IndexOf('(');
        if (cut < 0) cut = text.Length;            // letters behind a bracket are never used as a key
        for (int i = 0; i < cut; i++)
        {
            char c = text[i];
            if (!char.IsLetterOrDigit(c)) continue;
            // A letter or digit that follows another one sits inside a word.
            if (i > 0 && char.IsLetterOrDigit(text[i - 1])) continue;   // only a word start reads as the key
            if (!used.Contains(char.ToUpperInvariant(c))) return i;
        }
        // Second pass: no word start was free, so any free letter or digit before the bracket will
        // do.
        for (int i = 0; i < cut; i++)
        {
            char c = text[i];
            if (char.IsLetterOrDigit(c) && !used.Contains(char.ToUpperInvariant(c))) return i;
        }
        return -1;
    }
}
