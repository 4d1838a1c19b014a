// Stand-in for the Revit API (RevitAPI.dll): what the heat balance reads of a wall, floor or roof type:
// its layers (compound structure), each with a thickness and a material, and the material's thermal
// asset with its conductivity.
namespace Autodesk.Revit.DB;

public partial class HostObjAttributes : ElementType
{
    internal CompoundStructure Structure { get; set; }

    /// <summary>The type's layers; null for a type without them.</summary>
    public CompoundStructure GetCompoundStructure() => Structure;
}

public class CompoundStructure
{
    private readonly List<CompoundStructureLayer> _layers;

    internal CompoundStructure(IEnumerable<CompoundStructureLayer> layers) => _layers = layers.ToList();

    public IList<CompoundStructureLayer> GetLayers() => _layers.ToList();
}

public class CompoundStructureLayer
{
    internal CompoundStructureLayer(double width, ElementId materialId)
    {
        Width = width;
        MaterialId = materialId;
    }

    /// <summary>Thickness, feet.</summary>
    public double Width { get; }

    public ElementId MaterialId { get; }
}

public partial class Material
{
    public ElementId ThermalAssetId { get; internal set; } = ElementId.InvalidElementId;
}

/// <summary>A property set of materials; this stand-in holds a thermal asset only.</summary>
public partial class PropertySetElement : Element
{
    private ThermalAsset _thermal;

    internal static PropertySetElement Create(Document document, ThermalAsset asset) =>
        document.AddElement(new PropertySetElement { _thermal = asset });

    public ThermalAsset GetThermalAsset() => _thermal;
}

public class ThermalAsset
{
    /// <summary>Thermal conductivity in the host's units, kg·ft/(s³·K): W/(m·K) divided by 0.3048.</summary>
    public double ThermalConductivity { get; set; }
}
