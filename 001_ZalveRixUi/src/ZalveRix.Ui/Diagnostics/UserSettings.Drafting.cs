using System;
using ZalveRix.Core.DuctLines;
using ZalveRix.Core.PlumbingIso;
using ZalveRix.Core.Ribbon;

namespace ZalveRix.Ui.Diagnostics;

/// <summary>The duct fittings and the isometric's label style and symbols, in settings.json.</summary>
public static partial class UserSettings
{
    private const string DuctSection = "duct";
    private const string IsoSection = "iso";

    public static DuctFittings DuctFittings()
    {
        var kv = Read(DuctSection);
        var f = new DuctFittings();
        if (Enum.TryParse(kv.Get("elbows"), out ElbowStyle elbows)) f.Elbows = elbows;
        if (Enum.TryParse(kv.Get("branches"), out BranchStyle branches)) f.Branches = branches;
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
        var kv = Read(DuctSection);
        kv.Set("elbows", f.Elbows.ToString());
        kv.Set("branches", f.Branches.ToString());
        kv.Set("innerRadius", f.InnerRadius.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
        kv.Set("transitionAngle", f.TransitionAngle.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
        kv.Set("longestFlexFt", f.LongestFlexFt.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
        kv.Set("supplyFlex", f.SupplyFlex ? "yes" : "no");
        kv.Set("returnFlex", f.ReturnFlex ? "yes" : "no");
        kv.Set("exhaustFlex", f.ExhaustFlex ? "yes" : "no");
        kv.Set("riseDiagonal", f.RiseDiagonal ? "yes" : "no");
        return Write(DuctSection, kv);
    }

    /// <summary>The label style from the given settings, or from the file's when none are given.</summary>
    public static LabelStyle IsoLabelStyle(KeyValueText? settings = null) => LabelStyle.From(settings ?? Read(IsoSection));

    public static bool SaveIsoLabelStyle(LabelStyle style)
    {
        var kv = Read(IsoSection);
        style.To(kv);
        return Write(IsoSection, kv);
    }

    public static SymbolChoice IsoSymbols() => SymbolChoice.From(Read(IsoSection));

    public static bool SaveIsoSymbols(SymbolChoice choice)
    {
        var kv = Read(IsoSection);
        choice.To(kv);
        return Write(IsoSection, kv);
    }

    private static bool Flag(string? words, bool otherwise) => words == null ? otherwise : words == "yes";
}
