// Stand-in for the Revit API (RevitAPI.dll): the creation members of a project document
// (doc.Create). A family instance is placed at a point with its symbol's category.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.Creation;

public partial class Document
{
    private readonly DB.Document _document;

    internal Document(DB.Document document) => _document = document;

    public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, StructuralType structuralType) =>
        NewFamilyInstance(location, symbol, null, structuralType);

    /// <summary>
    /// The structuralType argument is ignored in this stub, unlike Revit, which uses it to place
    /// the instance as a structural beam, column, brace or footing.
    /// </summary>
    public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType)
    {
        if (symbol == null || symbol.Document != _document) throw new Autodesk.Revit.Exceptions.ArgumentException("The symbol is not of this document.");
        if (!symbol.IsActive) throw new Autodesk.Revit.Exceptions.ArgumentException("The symbol is not active.");
        var instance = new FamilyInstance();
        instance.Location = new LocationPoint(location);
        instance.SetTypeId(symbol.Id);
        instance.LevelId = level?.Id ?? ElementId.InvalidElementId;
        _document.AddElement(instance, symbol.Category?.BuiltInCategory ?? BuiltInCategory.INVALID);
        instance.Name = symbol.Name;
        symbol.PlaceConnectors(instance);
        symbol.Family?.AddInstanceParameters(instance);
        return instance;
    }
}
