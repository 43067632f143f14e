using ZalveRix.Core.PlumbingIso;
using ZalveRix.Core.Ribbon;

namespace ZalveRix.Ui.Diagnostics;

/// <summary>The isometric's label style and symbols, in settings.json.</summary>
public static partial class UserSettings
{
    private const string IsoSection = "iso";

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
}
