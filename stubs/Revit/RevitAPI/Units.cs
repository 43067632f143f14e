// Stand-in for Autodesk Revit's RevitAPI: Autodesk.Revit.DB units, specs and the static utility classes.
using System.Globalization;

namespace Autodesk.Revit.DB;

public class ForgeTypeId(string typeId) : IEquatable<ForgeTypeId>
{
    public string TypeId { get; } = typeId;
    public bool Equals(ForgeTypeId? other) => other is not null && other.TypeId == TypeId;
    public override bool Equals(object? obj) => Equals(obj as ForgeTypeId);
    public override int GetHashCode() => TypeId.GetHashCode();
    public static bool operator ==(ForgeTypeId? a, ForgeTypeId? b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(ForgeTypeId? a, ForgeTypeId? b) => !(a == b);
}

public static class SpecTypeId
{
    public static ForgeTypeId Length { get; } = new("autodesk.spec.aec:length-2.0.0");
    public static ForgeTypeId Mass { get; } = new("autodesk.spec.aec:mass-2.0.0");
    public static ForgeTypeId Number { get; } = new("autodesk.spec:number-2.0.0");
    public static class Int { public static ForgeTypeId Integer { get; } = new("autodesk.spec:int64-2.0.0"); }
    public static class Boolean { public static ForgeTypeId YesNo { get; } = new("autodesk.spec:bool-1.0.0"); }
    public static class String { public static ForgeTypeId Text { get; } = new("autodesk.spec:string-2.0.0"); }
}

public static class UnitTypeId
{
    public static ForgeTypeId CubicFeetPerMinute { get; } = new("autodesk.unit.unit:cubicFeetPerMinute-1.0.1");
    public static ForgeTypeId FeetPerMinute { get; } = new("autodesk.unit.unit:feetPerMinute-1.0.1");
    public static ForgeTypeId InchesOfWater60DegreesFahrenheitPer100Feet { get; } = new("autodesk.unit.unit:inchesOfWater60DegreesFahrenheitPer100Feet-1.0.1");
    public static ForgeTypeId PoundsMass { get; } = new("autodesk.unit.unit:poundsMass-1.0.1");
    public static ForgeTypeId SquareFeet { get; } = new("autodesk.unit.unit:squareFeet-1.0.1");
}

public static class UnitUtils
{
    // Display units per internal unit (Revit works in feet, seconds and kilograms).
    private static readonly Dictionary<ForgeTypeId, double> PerInternal = new()
    {
        [UnitTypeId.CubicFeetPerMinute] = 60,
        [UnitTypeId.FeetPerMinute] = 60,
        [UnitTypeId.InchesOfWater60DegreesFahrenheitPer100Feet] = 100 / (248.84 * 0.3048),
        [UnitTypeId.PoundsMass] = 1 / 0.45359237,
        [UnitTypeId.SquareFeet] = 1,
    };
    public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) => value * Factor(unitTypeId);
    public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) => value / Factor(unitTypeId);
    /// <summary>
    /// Only the five listed units convert and any other throws, while Revit converts any unit of
    /// measurement.
    /// </summary>
    private static double Factor(ForgeTypeId unit) =>
        PerInternal.TryGetValue(unit, out double f) ? f : throw new Exceptions.ArgumentException($"No conversion for {unit.TypeId}.");
}

public class Units;

public class FormatOptions
{
    public bool UseDefault { get; set; } = true;
    public double Accuracy { get; set; } = 1.0 / 256;
    public ForgeTypeId UnitTypeId { get; set; } = new("autodesk.unit.unit:feetFractionalInches-1.0.0");
    public ForgeTypeId GetUnitTypeId() => UnitTypeId;
}

public static class UnitFormatUtils
{
    /// <summary>
    /// Gives the bare invariant number and ignores units, spec and editing mode, while Revit rounds
    /// and adds unit symbols per the project settings.
    /// </summary>
    public static string Format(Units units, ForgeTypeId specTypeId, double value, bool forEditing) =>
        value.ToString(CultureInfo.InvariantCulture);
}

public static class LabelUtils
{
    /// <summary>
    /// Gives the enum member's name, and below the unit's type id, not Revit's localized display
    /// labels.
    /// </summary>
    public static string GetLabelFor(BuiltInParameter parameter) => parameter.ToString();
    public static string GetLabelForUnit(ForgeTypeId unitTypeId) => unitTypeId.TypeId;
}

public static class NamingUtils
{
    public static bool IsValidName(string name) => name.IndexOfAny(@"\:{}[]|;<>?`~".ToCharArray()) < 0;
}

public static class WorksharingUtils
{
    public static CheckoutStatus GetCheckoutStatus(Document document, ElementId id) => GetCheckoutStatus(document, id, out _);
    public static CheckoutStatus GetCheckoutStatus(Document document, ElementId id, out string owner)
    {
        owner = document.GetElement(id)?.CheckoutOwner ?? string.Empty;
        return owner.Length == 0 ? CheckoutStatus.NotOwned
            : owner == document.Application?.Username ? CheckoutStatus.OwnedByCurrentUser : CheckoutStatus.OwnedByOtherUser;
    }
    public static ModelUpdatesStatus GetModelUpdatesStatus(Document document, ElementId id) =>
        document.GetElement(id)?.UpdatesStatus ?? ModelUpdatesStatus.CurrentWithCentral;
    public static ICollection<ElementId> CheckoutElements(Document document, ICollection<ElementId> ids)
    {
        foreach (Element e in ids.Select(document.GetElement).OfType<Element>())
            if (e.CheckoutOwner.Length == 0 && e.UpdatesStatus == ModelUpdatesStatus.CurrentWithCentral)
                e.CheckoutOwner = document.Application.Username;
        return ids.Where(id => GetCheckoutStatus(document, id) == CheckoutStatus.OwnedByCurrentUser).ToList();
    }
}

public static class ElementTransformUtils
{
    public static void MoveElement(Document document, ElementId id, XYZ translation)
    {
        Element e = document.GetElement(id) ?? throw new Exceptions.ArgumentException("No such element.");
        if (e is Viewport vp) vp.SetBoxCenter(vp.GetBoxCenter() + translation);
        else if (e.Location is LocationPoint lp) lp.Point += translation;
        else if (e.Location is LocationCurve lc) lc.Curve = Line.CreateBound(lc.Curve.GetEndPoint(0) + translation, lc.Curve.GetEndPoint(1) + translation);
    }
    /// <summary>
    /// The transform and copy options are ignored: copies land unmoved and the duplicate type names
    /// handler is never called, while Revit applies the transform.
    /// </summary>
    public static ICollection<ElementId> CopyElements(Document source, ICollection<ElementId> ids, Document destination, Transform? transform, CopyPasteOptions options) =>
        ids.Select(source.GetElement).OfType<Element>().Select(e => destination.Add(e.Copy()).Id).ToList();
}

public static class ModelPathUtils
{
    public static string ConvertModelPathToUserVisiblePath(ModelPath path) => path.Path;
}

public class CopyPasteOptions
{
    public IDuplicateTypeNamesHandler? Handler { get; private set; }
    public void SetDuplicateTypeNamesHandler(IDuplicateTypeNamesHandler handler) => Handler = handler;
}

public interface IDuplicateTypeNamesHandler
{
    DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args);
}

public class DuplicateTypeNamesHandlerArgs;
