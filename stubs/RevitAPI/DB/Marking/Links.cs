// Stand-in for the Revit API (RevitAPI.dll): the type of a linked model. The link type carries the
// model's name, which is how the add-in names a link; the instance (RevitLinkInstance) places it.
namespace Autodesk.Revit.DB;

public partial class RevitLinkType : ElementType
{
    internal RevitLinkType() { }
}

public partial class RevitLinkInstance
{
    /// <summary>Loads a model as a link named <paramref name="name"/> and places it, as the host's "Link Revit" does.</summary>
    internal static RevitLinkInstance Make(Document host, Document linked, string name, Transform transform = null)
    {
        var type = host.AddElement(new RevitLinkType());
        type.Name = name;
        linked.Title = System.IO.Path.GetFileNameWithoutExtension(name);
        var instance = Create(host, linked, transform ?? Transform.Identity);
        instance.SetTypeId(type.Id);
        return instance;
    }
}
