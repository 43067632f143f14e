// Stand-in for Autodesk Revit's RevitAPI: Autodesk.Revit.ApplicationServices, Autodesk.Revit.Creation and Autodesk.Revit.DB.Events.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        // Events are plain delegates: the host raises one by invoking it.
        public EventHandler<DocumentChangedEventArgs>? DocumentChanged;
        public EventHandler<DocumentClosingEventArgs>? DocumentClosing;
        public EventHandler<DocumentClosedEventArgs>? DocumentClosed;
        public string VersionNumber { get; set; } = "2026";
        public string SubVersionNumber { get; set; } = string.Empty;
        public string VersionBuild { get; set; } = string.Empty;
        public string Username { get; set; } = string.Empty;
        public List<DB.Document> Documents { get; } = [];
        public Creation.Application Create { get; } = new();
        public string SharedParametersFilename { get; set; } = string.Empty;
        /// <summary>
        /// Never reads the file: each call gives a new, empty DefinitionFile, so groups and
        /// definitions made on one are gone on the next. Revit instead parses the file and writes
        /// new definitions into it.
        /// </summary>
        public DefinitionFile? OpenSharedParameterFile() => File.Exists(SharedParametersFilename) ? new DefinitionFile() : null;
    }

    public class ControlledApplication
    {
        public EventHandler<DocumentPrintingEventArgs>? DocumentPrinting;
        public EventHandler<DocumentSynchronizedWithCentralEventArgs>? DocumentSynchronizedWithCentral;
        public EventHandler<DocumentReloadedLatestEventArgs>? DocumentReloadedLatest;
    }
}

namespace Autodesk.Revit.Creation
{
    public class Application
    {
        public CategorySet NewCategorySet() => [];
        public InstanceBinding NewInstanceBinding(CategorySet categories) => new(categories);
        public TypeBinding NewTypeBinding(CategorySet categories) => new(categories);
    }

    public class Document(DB.Document document)
    {
        /// <summary>
        /// The structural type is ignored here, while Revit uses it to place the instance as a
        /// beam, column and so on.
        /// </summary>
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType) =>
            document.Add(new FamilyInstance { TypeId = symbol.Id, Category = symbol.Category, LevelId = level.Id, Location = new LocationPoint(location) });
        public FamilyInstance NewTeeFitting(Connector connector1, Connector connector2, Connector connector3)
        {
            var tee = document.Add(new FamilyInstance { MEPModel = new MechanicalFitting { PartType = PartType.Tee, ConnectorManager = new() } });
            foreach (Connector c in new[] { connector1, connector2, connector3 })
            {
                var own = new Connector(tee) { Origin = c.Origin, Domain = c.Domain, Id = tee.MEPModel.ConnectorManager!.Connectors.Size };
                tee.MEPModel.ConnectorManager.Connectors.Insert(own);
                own.ConnectTo(c);
            }
            return tee;
        }
        /// <summary>
        /// The base equipment connector and the duct system type are ignored, and only the given
        /// connectors are joined to the new system.
        /// </summary>
        public MechanicalSystem NewMechanicalSystem(Connector? baseEquipmentConnector, ConnectorSet connectors, DuctSystemType ductSystemType) =>
            Joined(new MechanicalSystem(), connectors);
        public PipingSystem NewPipingSystem(Connector? baseEquipmentConnector, ConnectorSet connectors, PipeSystemType pipingSystemType) =>
            Joined(new PipingSystem { SystemType = pipingSystemType }, connectors);
        private T Joined<T>(T system, ConnectorSet connectors) where T : MEPSystem
        {
            document.Add(system);
            foreach (Connector c in connectors) c.MEPSystem = system;
            return system;
        }
        public Room NewRoom(Level level, UV point) =>
            document.Add(new Room { LevelId = level.Id, Location = new LocationPoint(new XYZ(point.U, point.V, level.Elevation)) });
        public Room NewRoom(Phase phase) => document.Add(new Room());
        public List<CurveElement> NewRoomBoundaryLines(SketchPlane sketchPlane, CurveArray curves, View view) =>
            curves.Select(c => document.Add(new CurveElement { GeometryCurve = c })).ToList();
        public Group NewGroup(ICollection<ElementId> elementIds)
        {
            var type = document.Add(new GroupType());
            var group = document.Add(new Group { TypeId = type.Id });
            foreach (ElementId id in elementIds) document.GetElement(id)!.GroupId = group.Id;
            return group;
        }
        public DetailCurve NewDetailCurve(View view, Curve geometryCurve)
        {
            var curve = document.Add(new DetailCurve { OwnerViewId = view.Id, GeometryCurve = geometryCurve });
            geometryCurve.Reference = new Reference(curve);
            return curve;
        }
        /// <summary>
        /// The references are ignored, so this dimension measures nothing, while Revit dimensions
        /// between the given references.
        /// </summary>
        public Dimension NewDimension(View view, Line line, ReferenceArray references, DimensionType dimensionType) =>
            document.Add(new Dimension { OwnerViewId = view.Id, TypeId = dimensionType.Id, Location = new LocationCurve(line) });
    }
}

namespace Autodesk.Revit.DB.Events
{
    public enum RevitAPIEventStatus { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public class RevitAPIPostDocEventArgs(DB.Document document) : EventArgs
    {
        public DB.Document Document { get; } = document;
    }

    public class DocumentSynchronizedWithCentralEventArgs(DB.Document document) : RevitAPIPostDocEventArgs(document);
    public class DocumentReloadedLatestEventArgs(DB.Document document) : RevitAPIPostDocEventArgs(document);

    public class DocumentChangedEventArgs(DB.Document document) : EventArgs
    {
        public DB.Document GetDocument() => document;
    }

    public class DocumentClosingEventArgs(DB.Document document, int documentId) : EventArgs
    {
        public DB.Document Document { get; } = document;
        public int DocumentId { get; } = documentId;
    }

    public class DocumentClosedEventArgs(int documentId, RevitAPIEventStatus status) : EventArgs
    {
        public int DocumentId { get; } = documentId;
        public RevitAPIEventStatus Status { get; } = status;
    }

    public class DocumentPrintingEventArgs(DB.Document document) : EventArgs
    {
        public DB.Document Document { get; } = document;
    }
}
