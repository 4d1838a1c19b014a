// Stand-in for the Revit API (RevitAPI.dll): a document's default types.
namespace Autodesk.Revit.DB;

public partial class Document
{
    private readonly Dictionary<ElementTypeGroup, ElementId> _defaultTypes = new();

    /// <summary>The type set as default for the group; else the first type of the group the document holds.</summary>
    public ElementId GetDefaultElementTypeId(ElementTypeGroup defaultTypeId)
    {
        if (_defaultTypes.TryGetValue(defaultTypeId, out var id) && GetElement(id) != null) return id;
        Element first = defaultTypeId switch
        {
            ElementTypeGroup.LinearDimensionType => Elements.OfType<DimensionType>().FirstOrDefault(t => t.StyleType == DimensionStyleType.Linear),
            ElementTypeGroup.TextNoteType => Elements.OfType<TextNoteType>().FirstOrDefault(),
            _ => null,
        };
        return first?.Id ?? ElementId.InvalidElementId;
    }

    public void SetDefaultElementTypeId(ElementTypeGroup defaultTypeId, ElementId typeId)
    {
        EnsureModifiable();
        _defaultTypes[defaultTypeId] = typeId;
    }
}
