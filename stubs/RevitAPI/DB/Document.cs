// Stand-in for the Revit API (RevitAPI.dll): a model held in memory. It keeps its elements by id and
// hands out new ids; it is what the host would load from a project file.
namespace Autodesk.Revit.DB;

public class Document
{
    private readonly Dictionary<long, Element> _elements = new();
    private long _nextId = 1000;

    public string Title { get; set; } = "Project";

    public string PathName { get; set; } = string.Empty;

    public Element GetElement(ElementId id) =>
        id != null && _elements.TryGetValue(id.Value, out var e) ? e : null;

    /// <summary>Adds an element to the model and gives it a new id (the creation calls end here).</summary>
    internal T Add<T>(T element) where T : Element
    {
        element.Id = new ElementId(_nextId++);
        element.Document = this;
        _elements.Add(element.Id.Value, element);
        return element;
    }

    internal IEnumerable<Element> Elements => _elements.Values;
}
