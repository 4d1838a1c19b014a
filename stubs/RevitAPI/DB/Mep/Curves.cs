// Stand-in for the Revit API (RevitAPI.dll): MEP curves (pipes, ducts, trays, conduits), their types
// and systems, and insulation. A curve runs along its location line with a connector at each end; its
// size lives in its built-in parameters, as in the host; its system is the one of its system type.
namespace Autodesk.Revit.DB
{
    public abstract partial class MEPCurve : HostObject
    {
        internal MEPCurve()
        {
            ConnectorManager = new ConnectorManager(this);
            AddParameter("Length", StorageType.Double, null, true, BuiltInParameter.CURVE_ELEM_LENGTH).Computed =
                () => (Location as LocationCurve)?.Curve.Length;
            AddParameter("System Name", StorageType.String, null, true, BuiltInParameter.RBS_SYSTEM_NAME_PARAM).Computed =
                () => MEPSystem?.Name;
            AddParameter("System Classification", StorageType.String, null, true, BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM).Computed =
                () => (Document?.GetElement(SystemTypeId) as MEPSystemType)?.SystemClassification.ToString();
            AddSystemAbbreviation();
        }

        public ConnectorManager ConnectorManager { get; }

        internal ElementId SystemTypeId { get; set; } = ElementId.InvalidElementId;

        /// <summary>
        /// Every curve of a given system type shares the first system of that type found in the
        /// document, whether the curves are joined or not; Revit keeps a separate system for each
        /// connected network.
        /// </summary>
        public MEPSystem MEPSystem => Document?.Elements.OfType<MEPSystem>().FirstOrDefault(s => s.GetTypeId() == SystemTypeId);

        internal abstract Domain Domain { get; }

        internal virtual ConnectorProfileType Shape => ConnectorProfileType.Round;

        internal abstract BuiltInParameter DiameterParameter { get; }

        internal virtual BuiltInParameter WidthParameter => BuiltInParameter.RBS_CURVE_WIDTH_PARAM;

        internal virtual BuiltInParameter HeightParameter => BuiltInParameter.RBS_CURVE_HEIGHT_PARAM;

        public double Diameter => get_Parameter(DiameterParameter)?.AsDouble() ?? 0;

        public double Width => get_Parameter(WidthParameter)?.AsDouble() ?? 0;

        public double Height => get_Parameter(HeightParameter)?.AsDouble() ?? 0;

        /// <summary>Makes the curve: location line, end connectors, size parameters, system.</summary>
        internal static T Make<T>(Document document, BuiltInCategory category, ElementId typeId, ElementId systemTypeId,
            ElementId levelId, XYZ start, XYZ end) where T : MEPCurve
        {
            var curve = (T)Activator.CreateInstance(typeof(T), true)!;
            curve.Location = new LocationCurve(Line.CreateBound(start, end));
            curve.SetTypeId(typeId);
            curve.LevelId = levelId ?? ElementId.InvalidElementId;
            curve.SystemTypeId = systemTypeId ?? ElementId.InvalidElementId;
            curve.AddSizeParameters();
            document.AddElement(curve, category);
            curve.Name = document.GetElement(typeId)?.Name ?? string.Empty;
            for (var i = 0; i < 2; i++)
            {
                var index = i;
                curve.ConnectorManager.All.Add(new Connector(curve, index, () => curve.EndPlace(index), curve.Domain, curve.Shape)
                {
                    RadiusSource = () => curve.Diameter / 2,
                    WidthSource = () => curve.Width,
                    HeightSource = () => curve.Height,
                });
            }
            if (curve.SystemTypeId != ElementId.InvalidElementId && curve.MEPSystem == null
                && document.GetElement(curve.SystemTypeId) is MEPSystemType systemType)
                MEPSystem.Make(document, systemType);
            return curve;
        }

        protected virtual void AddSizeParameters()
        {
            AddParameter("Diameter", StorageType.Double, null, false, DiameterParameter);
        }

        private Transform EndPlace(int index)
        {
            var line = (Location as LocationCurve)!.Curve;
            var p0 = line.GetEndPoint(0);
            var p1 = line.GetEndPoint(1);
            var z = (index == 0 ? p0 - p1 : p1 - p0).Normalize();
            var x = Math.Abs(z.Z) > 0.999 ? XYZ.BasisX : XYZ.BasisZ.CrossProduct(z).Normalize();
            return new Transform(Transform.Identity) { Origin = index == 0 ? p0 : p1, BasisZ = z, BasisX = x, BasisY = z.CrossProduct(x) };
        }

        internal override void OnDeleted() { foreach (var c in ConnectorManager.All) c.DropLinks(); }

        internal override void OnRestored() { foreach (var c in ConnectorManager.All) c.RestoreLinks(); }
    }

    public partial class MEPCurveType : ElementType
    {
        internal MEPCurveType() { }
    }

    public partial class MEPSystem : Element
    {
        internal MEPSystem() { }

        internal static MEPSystem Make(Document document, MEPSystemType systemType)
        {
            MEPSystem system = systemType is Plumbing.PipingSystemType ? new Plumbing.PipingSystem() : new Mechanical.MechanicalSystem();
            system.SetTypeId(systemType.Id);
            document.AddElement(system, systemType.Category?.BuiltInCategory ?? BuiltInCategory.INVALID);
            var prefix = (string.IsNullOrEmpty(systemType.Abbreviation) ? systemType.Name : systemType.Abbreviation) + " ";
            system.Name = document.UniqueName(prefix);
            return system;
        }
    }

    public partial class MEPSystemType : ElementType
    {
        internal MEPSystemType() { }

        public MEPSystemClassification SystemClassification { get; internal set; }

        public string Abbreviation { get; set; } = string.Empty;
    }

    public abstract partial class InsulationLiningBase : Element
    {
        private double _thickness;

        public ElementId HostElementId { get; internal set; } = ElementId.InvalidElementId;

        public double Thickness
        {
            get => _thickness;
            set => Change(_thickness, value, v => _thickness = v);
        }

        public static ICollection<ElementId> GetInsulationIds(Document document, ElementId hostElementId) =>
            document.Elements.Where(e => e is Plumbing.PipeInsulation or Mechanical.DuctInsulation)
                .Cast<InsulationLiningBase>().Where(i => i.HostElementId == hostElementId).Select(i => i.Id).ToList();

        public static ICollection<ElementId> GetLiningIds(Document document, ElementId hostElementId) =>
            document.Elements.OfType<Mechanical.DuctLining>().Where(i => i.HostElementId == hostElementId).Select(i => i.Id).ToList();

        internal override bool DependsOn(Element element) => element.Id == HostElementId;

        internal static T Make<T>(Document document, BuiltInCategory category, ElementId hostId, ElementId typeId, double thickness)
            where T : InsulationLiningBase
        {
            var host = document.GetElement(hostId) ?? throw new Exceptions.ArgumentException("The host is not in the document.");
            if (document.GetElement(typeId) is not ElementType type) throw new Exceptions.ArgumentException("The insulation type is not in the document.");
            var item = (T)Activator.CreateInstance(typeof(T), true)!;
            item.HostElementId = hostId;
            item._thickness = thickness;
            item.SetTypeId(typeId);
            item.LevelId = host.LevelId;
            document.AddElement(item, category);
            item.Name = type.Name;
            return item;
        }
    }

    /// <summary>Makes element types for a test model, as a template project would hold them.</summary>
    public partial class ElementType
    {
        internal static T Make<T>(Document document, string name, BuiltInCategory category = BuiltInCategory.INVALID) where T : ElementType
        {
            var type = (T)Activator.CreateInstance(typeof(T), true)!;
            document.AddElement(type, category);
            type.Name = name;
            return type;
        }
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    /// <summary>
    /// Lacks some members of Revit's PipeSystemType, such as the dry fire-protection kind.
    /// </summary>
    public enum PipeSystemType
    {
        UndefinedSystemType,
        SupplyHydronic,
        ReturnHydronic,
        DomesticHotWater,
        DomesticColdWater,
        Sanitary,
        Vent,
        FireProtectWet,
        OtherPipe,
    }

    public partial class Pipe : MEPCurve
    {
        internal Pipe() { }

        internal override Domain Domain => Domain.DomainPiping;

        internal override BuiltInParameter DiameterParameter => BuiltInParameter.RBS_PIPE_DIAMETER_PARAM;

        public PipeType PipeType => Document?.GetElement(GetTypeId()) as PipeType;

        public static Pipe Create(Document document, ElementId systemTypeId, ElementId pipeTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint) =>
            Make<Pipe>(document, BuiltInCategory.OST_PipeCurves, pipeTypeId, systemTypeId, levelId, startPoint, endPoint);
    }

    public partial class FlexPipe : MEPCurve
    {
        /// <summary>
        /// Revit's FlexPipe.Create, which builds a flex pipe through a list of points, has no match
        /// in this stub.
        /// </summary>
        internal FlexPipe() { }

        internal override Domain Domain => Domain.DomainPiping;

        internal override BuiltInParameter DiameterParameter => BuiltInParameter.RBS_PIPE_DIAMETER_PARAM;
    }

    public partial class PipeType : MEPCurveType
    {
        internal PipeType() { }
    }

    public partial class PipingSystem : MEPSystem
    {
        internal PipingSystem() { }
    }

    public partial class PipingSystemType : MEPSystemType
    {
        internal PipingSystemType() { }
    }

    public partial class PipeInsulation : InsulationLiningBase
    {
        internal PipeInsulation() { }

        public static PipeInsulation Create(Document document, ElementId pipeId, ElementId pipeInsulationTypeId, double thickness) =>
            Make<PipeInsulation>(document, BuiltInCategory.OST_PipeInsulations, pipeId, pipeInsulationTypeId, thickness);
    }

    public partial class PipeInsulationType : ElementType
    {
        internal PipeInsulationType() { }
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public enum DuctSystemType
    {
        UndefinedSystemType,
        SupplyAir,
        ReturnAir,
        ExhaustAir,
        OtherAir,
    }

    public partial class Duct : MEPCurve
    {
        internal Duct() { }

        internal override Domain Domain => Domain.DomainHvac;

        internal override ConnectorProfileType Shape => DuctType?.Shape ?? ConnectorProfileType.Round;

        internal override BuiltInParameter DiameterParameter => BuiltInParameter.RBS_CURVE_DIAMETER_PARAM;

        public DuctType DuctType => Document?.GetElement(GetTypeId()) as DuctType;

        protected override void AddSizeParameters()
        {
            base.AddSizeParameters();
            AddParameter("Width", StorageType.Double, null, false, BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
            AddParameter("Height", StorageType.Double, null, false, BuiltInParameter.RBS_CURVE_HEIGHT_PARAM);
        }

        public static Duct Create(Document document, ElementId systemTypeId, ElementId ductTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint) =>
            Make<Duct>(document, BuiltInCategory.OST_DuctCurves, ductTypeId, systemTypeId, levelId, startPoint, endPoint);
    }

    public partial class FlexDuct : MEPCurve
    {
        /// <summary>
        /// Revit's FlexDuct.Create, which builds a flex duct through a list of points, has no match
        /// in this stub.
        /// </summary>
        internal FlexDuct() { }

        internal override Domain Domain => Domain.DomainHvac;

        internal override BuiltInParameter DiameterParameter => BuiltInParameter.RBS_CURVE_DIAMETER_PARAM;
    }

    public partial class DuctType : MEPCurveType
    {
        internal DuctType() { }

        public ConnectorProfileType Shape { get; internal set; } = ConnectorProfileType.Round;
    }

    public partial class MechanicalSystem : MEPSystem
    {
        internal MechanicalSystem() { }
    }

    public partial class MechanicalSystemType : MEPSystemType
    {
        internal MechanicalSystemType() { }
    }

    public partial class DuctInsulation : InsulationLiningBase
    {
        internal DuctInsulation() { }

        public static DuctInsulation Create(Document document, ElementId ductId, ElementId ductInsulationTypeId, double thickness) =>
            Make<DuctInsulation>(document, BuiltInCategory.OST_DuctInsulations, ductId, ductInsulationTypeId, thickness);
    }

    public partial class DuctLining : InsulationLiningBase
    {
        internal DuctLining() { }

        public static DuctLining Create(Document document, ElementId ductId, ElementId ductLiningTypeId, double thickness) =>
            Make<DuctLining>(document, BuiltInCategory.OST_DuctLinings, ductId, ductLiningTypeId, thickness);
    }

    public partial class DuctInsulationType : ElementType
    {
        internal DuctInsulationType() { }
    }

    public partial class DuctLiningType : ElementType
    {
        internal DuctLiningType() { }
    }
}

namespace Autodesk.Revit.DB.Electrical
{
    public partial class CableTray : MEPCurve
    {
        internal CableTray() { }

        internal override Domain Domain => Domain.DomainCableTrayConduit;

        internal override ConnectorProfileType Shape => ConnectorProfileType.Rectangular;

        internal override BuiltInParameter DiameterParameter => BuiltInParameter.INVALID;

        internal override BuiltInParameter WidthParameter => BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM;

        internal override BuiltInParameter HeightParameter => BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM;

        protected override void AddSizeParameters()
        {
            AddParameter("Width", StorageType.Double, null, false, BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM);
            AddParameter("Height", StorageType.Double, null, false, BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM);
        }

        public static CableTray Create(Document document, ElementId cableTrayType, XYZ startPoint, XYZ endPoint, ElementId levelId) =>
            Make<CableTray>(document, BuiltInCategory.OST_CableTray, cableTrayType, null, levelId, startPoint, endPoint);
    }

    public partial class Conduit : MEPCurve
    {
        internal Conduit() { }

        internal override Domain Domain => Domain.DomainCableTrayConduit;

        internal override BuiltInParameter DiameterParameter => BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM;

        public static Conduit Create(Document document, ElementId conduitTypeId, XYZ startPoint, XYZ endPoint, ElementId levelId) =>
            Make<Conduit>(document, BuiltInCategory.OST_Conduit, conduitTypeId, null, levelId, startPoint, endPoint);
    }

    public partial class CableTrayType : MEPCurveType
    {
        internal CableTrayType() { }
    }
}
