// Stand-in for the Revit API (RevitAPI.dll): the element kinds the add-in names, as plain objects.
namespace Autodesk.Revit.DB;

public partial class ProjectInfo : Element
{
}

public partial class ElementType : Element
{
    public string FamilyName { get; internal set; } = string.Empty;
}

public partial class Instance : Element
{
    public virtual Transform GetTransform() => Transform.Identity;

    /// <summary>
    /// This stub only forwards GetTransform. Revit's GetTotalTransform can also include further
    /// transforms, such as true north for import instances.
    /// </summary>
    public Transform GetTotalTransform() => GetTransform();
}

public partial class HostObject : Element
{
}

public partial class Wall : HostObject
{
}

public partial class SpatialElement : Element
{
}

public partial class Level : Element
{
    private double _elevation;

    public double Elevation
    {
        get => _elevation;
        set => Change(_elevation, value, v => _elevation = v);
    }

    /// <summary>
    /// This stub gives ProjectElevation the same value as Elevation. In Revit, ProjectElevation is
    /// measured from the project base point, so the two can differ when Elevation is set up from
    /// another base.
    /// </summary>
    public double ProjectElevation => Elevation;

    public static Level Create(Document document, double elevation)
    {
        var level = document.AddElement(new Level { _elevation = elevation }, BuiltInCategory.OST_Levels);
        level.Name = document.UniqueName("Level ");
        level.AddParameter("Building Story", StorageType.Integer, 1, false, BuiltInParameter.LEVEL_IS_BUILDING_STORY);
        return level;
    }
}

public partial class Family : Element
{
    public Category FamilyCategory { get; internal set; }

    public bool IsInPlace { get; internal set; }

    public bool IsEditable { get; internal set; } = true;

    public ISet<ElementId> GetFamilySymbolIds() =>
        Document.Elements.OfType<FamilySymbol>().Where(s => s.Family == this).Select(s => s.Id).ToHashSet();
}

public partial class FamilySymbol : ElementType
{
    public Family Family { get; internal set; }

    public bool IsActive { get; private set; }

    public void Activate() => Change(IsActive, true, v => IsActive = v);
}

public partial class FamilyInstance : Instance
{
    public FamilySymbol Symbol => Document?.GetElement(GetTypeId()) as FamilySymbol;

    public Element Host { get; internal set; }

    public FamilyInstance SuperComponent { get; internal set; }

    public bool Mirrored { get; internal set; }

    public MEPModel MEPModel { get; internal set; }

    internal override bool DependsOn(Element element) => element == Host || element == SuperComponent;

    public override Transform GetTransform()
    {
        var t = Transform.Identity;
        if (Location is LocationPoint lp)
        {
            // This stub builds the transform only from tilt, rotation and point, and leaves
            // Mirrored out. In Revit, a mirrored instance's transform has a reflected basis.
            t = Tilt.Multiply(Transform.CreateRotation(XYZ.BasisZ, lp.Rotation));
            t.Origin = lp.Point;
        }
        return t;
    }
}

public partial class RevitLinkInstance : Instance
{
}

public partial class FamilySymbol
{
    /// <summary>The family's connectors, in the family's own coordinates: origin and outward direction.</summary>
    internal List<(XYZ Origin, XYZ Direction, Domain Domain, ConnectorProfileType Shape, double Radius)> Connectors { get; } = new();

    /// <summary>Gives a placed instance the family's connectors, placed by the instance's transform.</summary>
    internal void PlaceConnectors(FamilyInstance instance)
    {
        if (Connectors.Count == 0) return;
        instance.MEPModel = new MechanicalFitting(instance);
        instance.AddSystemParameters();
        for (var i = 0; i < Connectors.Count; i++)
        {
            var c = Connectors[i];
            instance.MEPModel.ConnectorManager.All.Add(new Connector(instance, i, () =>
            {
                var t = instance.GetTransform();
                var z = t.OfVector(c.Direction).Normalize();
                var x = Math.Abs(z.Z) > 0.999 ? XYZ.BasisX : XYZ.BasisZ.CrossProduct(z).Normalize();
                return new Transform(Transform.Identity) { Origin = t.OfPoint(c.Origin), BasisZ = z, BasisX = x, BasisY = z.CrossProduct(x) };
            }, c.Domain, c.Shape) { RadiusSource = () => c.Radius });
        }
    }

    /// <summary>Makes a family with one symbol, as a loaded family would bring it.</summary>
    internal static FamilySymbol Make(Document document, string familyName, string name, BuiltInCategory category)
    {
        var family = document.AddElement(new Family(), BuiltInCategory.INVALID);
        family.Name = familyName;
        family.FamilyCategory = document.Settings.Categories.get_Item(category);
        var symbol = document.AddElement(new FamilySymbol { Family = family, FamilyName = familyName }, category);
        symbol.Name = name;
        return symbol;
    }
}

public partial class FamilyInstance
{
    internal override void OnDeleted() { foreach (var c in MEPModel?.ConnectorManager.All ?? []) c.DropLinks(); }

    internal override void OnRestored() { foreach (var c in MEPModel?.ConnectorManager.All ?? []) c.RestoreLinks(); }
}
