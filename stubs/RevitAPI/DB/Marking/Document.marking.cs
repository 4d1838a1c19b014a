// Stand-in for the Revit API (RevitAPI.dll): a document's default types.
namespace Autodesk.Revit.DB;

public partial class Document
{
    /// <summary>The default type of the group: the first type of the group the document holds.</summary>
    public ElementId GetDefaultElementTypeId(ElementTypeGroup defaultTypeId)
    {
        Element first = defaultTypeId switch
        {
            ElementTypeGroup.LinearDimensionType => Elements.OfType<DimensionType>().FirstOrDefault(t => t.StyleType == DimensionStyleType.Linear),
            ElementTypeGroup.TextNoteType => Elements.OfType<TextNoteType>().FirstOrDefault(),
            _ => null,
        };
        return first?.Id ?? ElementId.InvalidElementId;
    }
}
