// Stand-in for the Revit API (RevitAPI.dll): the element and category sets the host hands to commands.
using System.Collections;

namespace Autodesk.Revit.DB;

public class ElementSet : IEnumerable<Element>
{
    private readonly List<Element> _items = new();

    public int Size => _items.Count;

    public bool IsEmpty => _items.Count == 0;

    public bool Insert(Element element)
    {
        if (_items.Contains(element)) return false;
        _items.Add(element);
        return true;
    }

    public IEnumerator<Element> GetEnumerator() => _items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class CategorySet : IEnumerable<Category>
{
    private readonly List<Category> _items = new();

    public int Size => _items.Count;

    public bool IsEmpty => _items.Count == 0;

    public bool Insert(Category category)
    {
        if (Contains(category)) return false;
        _items.Add(category);
        return true;
    }

    public bool Contains(Category category) => _items.Any(c => c.Id == category.Id);

    public IEnumerator<Category> GetEnumerator() => _items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
