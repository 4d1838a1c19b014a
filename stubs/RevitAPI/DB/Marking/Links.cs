// Stand-in for the Revit API (RevitAPI.dll): a linked model. The link type names the model; each
// instance places the linked document in the host by its transform.
namespace Autodesk.Revit.DB;

public partial class RevitLinkType : ElementType
{
    internal RevitLinkType() { }

    internal Document LinkedDocument { get; set; }
}

public partial class RevitLinkInstance
{
    private Transform _transform = Transform.Identity;

    public Document GetLinkDocument() => (Document?.GetElement(GetTypeId()) as RevitLinkType)?.LinkedDocument;

    public override Transform GetTransform() => new(_transform);

    /// <summary>Loads a model as a link named <paramref name="name"/> and places it, as the host's "Link Revit" does.</summary>
    internal static RevitLinkInstance Make(Document host, Document linked, string name, Transform transform = null)
    {
        var type = host.AddElement(new RevitLinkType { LinkedDocument = linked }, BuiltInCategory.INVALID);
        type.Name = name;
        var instance = host.AddElement(new RevitLinkInstance { _transform = transform ?? Transform.Identity }, BuiltInCategory.INVALID);
        instance.SetTypeId(type.Id);
        instance.Name = name + " : 1";
        linked.Title = System.IO.Path.GetFileNameWithoutExtension(name);
        return instance;
    }
}
