// Stand-in for Autodesk Revit's RevitAPI: Autodesk.Revit.DB families and MEP (connectors, systems) with .Mechanical, .Plumbing, .Electrical, .Architecture and .Structure.
using System.Collections;

namespace Autodesk.Revit.DB
{
    public class Family : Element
    {
        public FamilyPlacementType FamilyPlacementType { get; set; }
        public bool IsEditable { get; set; }
        public Document? FamilyDocument { get; set; }
    }

    public class FamilySymbol : ElementType
    {
        public Family Family { get; set; } = null!;
        public bool IsActive { get; private set; }
        public void Activate() => IsActive = true;
    }

    public class FamilyInstance : Element
    {
        public FamilySymbol Symbol => (FamilySymbol)Document.GetElement(TypeId)!;
        public Element? SuperComponent { get; set; }
        public MEPModel? MEPModel { get; set; }
        public Transform Transform { get; set; } = Transform.Identity;
        public Transform GetTransform() => Transform;
    }

    public class MEPModel
    {
        public ConnectorManager? ConnectorManager { get; set; }
    }

    public class Connector(Element owner)
    {
        public Element Owner { get; } = owner;
        public int Id { get; set; }
        public ConnectorType ConnectorType { get; set; } = ConnectorType.End;
        public Domain Domain { get; set; }
        public ConnectorProfileType Shape { get; set; }
        public XYZ Origin { get; set; } = XYZ.Zero;
        public Transform CoordinateSystem { get; set; } = Transform.Identity;
        public string? Description { get; set; }
        public FlowDirectionType Direction { get; set; }
        public double Flow { get; set; }
        public double Radius { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public Mechanical.DuctSystemType DuctSystemType { get; set; }
        public Plumbing.PipeSystemType PipeSystemType { get; set; }
        public MEPSystem? MEPSystem { get; set; }
        public ConnectorSet AllRefs { get; } = new();
        public bool IsConnected => !AllRefs.IsEmpty;
        public void ConnectTo(Connector other) { AllRefs.Insert(other); other.AllRefs.Insert(this); }
        public void DisconnectFrom(Connector other) { AllRefs.Erase(other); other.AllRefs.Erase(this); }
    }

    public class ConnectorSet : IEnumerable<Connector>
    {
        private readonly List<Connector> _connectors = [];
        public int Size => _connectors.Count;
        public bool IsEmpty => _connectors.Count == 0;
        public void Insert(Connector connector) { if (!_connectors.Contains(connector)) _connectors.Add(connector); }
        public void Erase(Connector connector) => _connectors.Remove(connector);
        public IEnumerator<Connector> GetEnumerator() => _connectors.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ConnectorManager
    {
        public ConnectorSet Connectors { get; } = new();
    }

    public class MEPCurve : Element
    {
        public ConnectorManager ConnectorManager { get; } = new();
        public MEPSystem? MEPSystem { get; set; }
        public Level? ReferenceLevel => Document.GetElement(LevelId) as Level;
        /// <summary>
        /// The system type id is never applied, so the new curve has no system type or MEPSystem,
        /// while Revit gives it the named system type.
        /// </summary>
        internal static T Create<T>(Document document, T curve, ElementId systemTypeId, ElementId typeId, ElementId levelId, XYZ start, XYZ end, Domain domain)
            where T : MEPCurve
        {
            curve.TypeId = typeId;
            curve.LevelId = levelId;
            curve.Location = new LocationCurve(Line.CreateBound(start, end));
            document.Add(curve);
            foreach (XYZ at in new[] { start, end })
                curve.ConnectorManager.Connectors.Insert(new Connector(curve) { Id = curve.ConnectorManager.Connectors.Size, Origin = at, Domain = domain });
            return curve;
        }
    }

    public class MEPSystem : Element;

    public class MEPSystemType : ElementType
    {
        public string? Abbreviation { get; set; }
        public MEPSystemClassification SystemClassification { get; set; }
    }

    public class InsulationLiningBase : Element
    {
        public ElementId HostElementId { get; set; } = ElementId.InvalidElementId;
        public double Thickness { get; set; }
        public static ICollection<ElementId> GetInsulationIds(Document document, ElementId hostId) => Around<Mechanical.DuctInsulation, Plumbing.PipeInsulation>(document, hostId);
        public static ICollection<ElementId> GetLiningIds(Document document, ElementId hostId) => Around<Mechanical.DuctLining, Mechanical.DuctLining>(document, hostId);
        private static ICollection<ElementId> Around<TA, TB>(Document document, ElementId hostId) => document.Elements
            .OfType<InsulationLiningBase>().Where(e => e.HostElementId == hostId && (e is TA || e is TB)).Select(e => e.Id).ToList();
    }

    public class FabricationPart : Element
    {
        public ConnectorManager ConnectorManager { get; } = new();
        public bool Straight { get; set; }
        public bool IsAStraight() => Straight;
    }

    public class SpatialElement : Element
    {
        public double Area { get; set; }
        public string Number { get; set; } = string.Empty;
        public Level? Level => Document.GetElement(LevelId) as Level;
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public enum DuctSystemType { UndefinedSystemType, SupplyAir, ReturnAir, ExhaustAir }

    public class Duct : MEPCurve
    {
        public DuctType DuctType => (DuctType)Document.GetElement(TypeId)!;
        public static Duct Create(Document document, ElementId systemTypeId, ElementId ductTypeId, ElementId levelId, XYZ start, XYZ end) =>
            Create(document, new Duct(), systemTypeId, ductTypeId, levelId, start, end, Domain.DomainHvac);
        /// <summary>
        /// Revit sizes the new duct from the start connector. Here only the connector's origin and
        /// system are used, and the duct's first end is linked to it.
        /// </summary>
        public static Duct Create(Document document, ElementId ductTypeId, ElementId levelId, Connector startConnector, XYZ endPoint)
        {
            Duct duct = Create(document, new Duct(), ElementId.InvalidElementId, ductTypeId, levelId, startConnector.Origin, endPoint, Domain.DomainHvac);
            duct.ConnectorManager.Connectors.First().ConnectTo(startConnector);
            duct.MEPSystem = startConnector.MEPSystem;
            return duct;
        }
    }

    public class DuctType : ElementType
    {
        public ConnectorProfileType Shape { get; set; }
    }

    public class MechanicalSystem : MEPSystem;
    public class MechanicalSystemType : MEPSystemType;
    public class DuctInsulation : InsulationLiningBase;
    public class DuctLining : InsulationLiningBase;

    public class MechanicalFitting : MEPModel
    {
        public PartType PartType { get; set; }
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public enum PipeSystemType { UndefinedSystemType, Sanitary, DomesticHotWater, DomesticColdWater }

    public class Pipe : MEPCurve
    {
        public PipeType PipeType => (PipeType)Document.GetElement(TypeId)!;
        public static Pipe Create(Document document, ElementId systemTypeId, ElementId pipeTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint) =>
            Create(document, new Pipe(), systemTypeId, pipeTypeId, levelId, startPoint, endPoint, Domain.DomainPiping);
    }

    public class PipeType : ElementType;

    public class PipingSystem : MEPSystem
    {
        public PipeSystemType SystemType { get; set; }
    }

    public class PipingSystemType : MEPSystemType;
    public class PipeInsulation : InsulationLiningBase;

    public static class PlumbingUtils
    {
        // Capping is Revit's routing work; the stand-in holds the model as it is.
        public static bool PlaceCapOnOpenEnds(Document document, ElementId elementId, ElementId typeId) => false;
    }
}

namespace Autodesk.Revit.DB.Electrical
{
    public class ElectricalSystem : MEPSystem;
}

namespace Autodesk.Revit.DB.Architecture
{
    public class Room : SpatialElement;
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural, Beam, Brace, Column, Footing, UnknownFraming }
}
