using System.Globalization;
using RevitTools.Core.DuctCheck;

namespace RevitTools.Ui.Windows;

/// <summary>One checked duct as a line of the on-screen table.</summary>
public sealed class DuctRowView
{
    internal DuctRowView(DuctRow row)
    {
        Source = row;
        System = DuctCheckEngine.SystemText(row.Item);
        Size = row.Item.Size;
        Cfm = row.Item.Cfm.HasValue
            ? Math.Round(row.Item.Cfm.Value, MidpointRounding.AwayFromZero).ToString("#,0", CultureInfo.CurrentCulture)
            : "-";
        Fpm = DuctCheckEngine.FpmText(row.Item.VelocityFpm);
        Friction = DuctCheckEngine.FrictionText(row.Item.FrictionInWg);
        Over = DuctCheckEngine.Over(row);
    }

    internal DuctRow Source { get; }

    public string System { get; }

    public string Size { get; }

    public string Cfm { get; }

    public string Fpm { get; }

    public string Friction { get; }

    public string Over { get; }
}
