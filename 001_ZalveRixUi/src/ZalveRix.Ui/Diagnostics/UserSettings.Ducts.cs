/*
 * Loads and saves the double-line duct fittings in the "duct" section of settings.json. Loading
 * starts from a new DuctFittings and replaces a value only when its stored word reads, so a
 * missing or garbled key keeps that default. Saving writes all nine keys back as words.
 */
using System;
using ZalveRix.Core.DuctLines;

namespace ZalveRix.Ui.Diagnostics;

/// <summary>The double-line duct fittings, in settings.json.</summary>
public static partial class UserSettings
{
    private const string DuctSection = "duct";

    public static DuctFittings DuctFittings()
    {
        var kv = Read(DuctSection);
        var f = new DuctFittings();
        // Enum.TryParse fails on a missing or unknown word, and the default elbow and branch
        // styles stay.
        if (Enum.TryParse(kv.Get("elbows"), out ElbowStyle elbows)) f.Elbows = elbows;
        if (Enum.TryParse(kv.Get("branches"), out BranchStyle branches)) f.Branches = branches;
        // Each parser answering null (no usable value) leaves the default through ??.
        f.InnerRadius = Core.DuctLines.DuctFittings.ParseRadius(kv.Get("innerRadius")) ?? f.InnerRadius;
        f.TransitionAngle = Core.DuctLines.DuctFittings.ParseAngle(kv.Get("transitionAngle")) ?? f.TransitionAngle;
        f.LongestFlexFt = Core.DuctLines.DuctFittings.ParseLongestFlex(kv.Get("longestFlexFt")) ?? f.LongestFlexFt;
        f.SupplyFlex = Flag(kv.Get("supplyFlex"), f.SupplyFlex);
        f.ReturnFlex = Flag(kv.Get("returnFlex"), f.ReturnFlex);
        f.ExhaustFlex = Flag(kv.Get("exhaustFlex"), f.ExhaustFlex);
        f.RiseDiagonal = Flag(kv.Get("riseDiagonal"), f.RiseDiagonal);
        return f;
    }

    public static bool SaveDuctFittings(DuctFittings f)
    {
        // The section is read first so that keys other than these nine survive the write-back.
        var kv = Read(DuctSection);
        kv.Set("elbows", f.Elbows.ToString());
        kv.Set("branches", f.Branches.ToString());
        // "R" with the invariant culture writes, for example, 0.5 as "0.5" even where the culture
        // uses a comma, so it reads back the same.
        kv.Set("innerRadius", f.InnerRadius.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
        kv.Set("transitionAngle", f.TransitionAngle.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
        kv.Set("longestFlexFt", f.LongestFlexFt.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
        kv.Set("supplyFlex", f.SupplyFlex ? "yes" : "no");
        kv.Set("returnFlex", f.ReturnFlex ? "yes" : "no");
        kv.Set("exhaustFlex", f.ExhaustFlex ? "yes" : "no");
        kv.Set("riseDiagonal", f.RiseDiagonal ? "yes" : "no");
        return Write(DuctSection, kv);
    }

    /// <summary>
    /// A missing key keeps the default; any other word than exactly "yes" ("Yes", "true") reads as
    /// false.
    /// </summary>
    private static bool Flag(string? words, bool otherwise) => words == null ? otherwise : words == "yes";
}
