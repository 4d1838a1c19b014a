// Stand-in for the Revit API (RevitAPI.dll): placing a link instance of a link type (the type: Marking/Links.cs).
namespace Autodesk.Revit.DB;

public partial class RevitLinkInstance
{
    internal RevitLinkInstance() { }

    public static RevitLinkInstance Create(Document document, ElementId revitLinkTypeId)
    {
        if (document.GetElement(revitLinkTypeId) is not RevitLinkType type) throw new Exceptions.ArgumentException("The id is not a link type of the document.");
        var instance = new RevitLinkInstance();
        instance.SetTypeId(revitLinkTypeId);
        document.AddElement(instance, BuiltInCategory.OST_RvtLinks);
        instance.Name = $"{type.Name} : {document.Elements.OfType<RevitLinkInstance>().Count(i => i.GetTypeId() == revitLinkTypeId)}";
        return instance;
    }
}
