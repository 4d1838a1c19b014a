// Stand-in for the Revit API (RevitAPI.dll): the element collector and its filters, over the elements
// a document holds. A view-scoped collector sees the model elements of the categories the view shows and the view's own annotations.
using System.Collections;

namespace Autodesk.Revit.DB;

public partial class FilteredElementCollector : IEnumerable<Element>
{
    private readonly Document _document;
    private readonly ElementId _viewId;
    private readonly List<Func<Element, bool>> _tests = new();

    public FilteredElementCollector(Document document)
    {
        _document = document ?? throw new Exceptions.ArgumentException("The document is null.");
    }

    public FilteredElementCollector(Document document, ElementId viewId) : this(document)
    {
        if (document.GetElement(viewId) is not View) throw new Exceptions.ArgumentException("The id is not a view of the document.");
        _viewId = viewId;
    }

    public FilteredElementCollector(Document document, ICollection<ElementId> elementIds) : this(document)
    {
        var ids = elementIds.ToHashSet();
        _tests.Add(e => ids.Contains(e.Id));
    }

    private FilteredElementCollector Where(Func<Element, bool> test)
    {
        _tests.Add(test);
        return this;
    }

    /// <summary>
    /// Any type is accepted here, unlike Revit, which throws for classes with no native
    /// counterpart, such as Room; those need a category filter.
    /// </summary>
    public FilteredElementCollector OfClass(Type type) => Where(e => type.IsInstanceOfType(e));

    public FilteredElementCollector OfCategory(BuiltInCategory category) => Where(e => e.Category?.BuiltInCategory == category);

    public FilteredElementCollector WhereElementIsElementType() => Where(e => e is ElementType);

    public FilteredElementCollector WhereElementIsNotElementType() => Where(e => e is not ElementType);

    public FilteredElementCollector WherePasses(ElementFilter filter) => Where(filter.PassesElement);

    /// <summary>
    /// Unlike Revit, which throws InvalidOperationException when a collector with no filter applied
    /// is iterated or read, this stub returns every element of the document, or of the view.
    /// </summary>
    private IEnumerable<Element> Items()
    {
        IEnumerable<Element> items = _document.Elements;
        if (_viewId != null)
        {
            var view = (View)_document.GetElement(_viewId);
            // The view test here uses only the owner view, hidden categories and the plan's level,
            // while Revit goes by what the view shows: its crop region, view range and filters.
            items = items.Where(e => e is not ElementType && e is not View && e is not ProjectInfo
                                     && (!e.ViewSpecific || e.OwnerViewId == _viewId)
                                     && (e.Category == null || !view.GetCategoryHidden(e.Category.Id))
                                     // A plan shows the model elements of its own level.
                                     && (view.GenLevel == null || e.LevelId == ElementId.InvalidElementId || e.LevelId == view.GenLevel.Id));
        }
        return items.Where(e => _tests.All(t => t(e)));
    }

    public IList<Element> ToElements() => Items().ToList();

    public ICollection<ElementId> ToElementIds() => Items().Select(e => e.Id).ToList();

    public Element FirstElement() => Items().FirstOrDefault();

    public int GetElementCount() => Items().Count();

    public IEnumerator<Element> GetEnumerator() => Items().GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public abstract partial class ElementFilter
{
    protected ElementFilter(bool inverted = false) => Inverted = inverted;

    public bool Inverted { get; }

    public bool PassesFilter(Element element) => PassesElement(element);

    internal bool PassesElement(Element element) => Test(element) != Inverted;

    internal abstract bool Test(Element element);
}

public class ElementCategoryFilter : ElementFilter
{
    private readonly ElementId _categoryId;

    public ElementCategoryFilter(BuiltInCategory category, bool inverted = false) : this(new ElementId((long)category), inverted) { }

    public ElementCategoryFilter(ElementId categoryId, bool inverted = false) : base(inverted) => _categoryId = categoryId;

    internal override bool Test(Element element) => element.Category?.Id == _categoryId;
}

public class ElementMulticategoryFilter : ElementFilter
{
    private readonly HashSet<long> _ids;

    public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories, bool inverted = false) : base(inverted) =>
        _ids = categories.Select(c => (long)c).ToHashSet();

    public ElementMulticategoryFilter(ICollection<ElementId> categoryIds, bool inverted = false) : base(inverted) =>
        _ids = categoryIds.Select(c => c.Value).ToHashSet();

    internal override bool Test(Element element) => element.Category != null && _ids.Contains(element.Category.Id.Value);
}

public class ElementMulticlassFilter : ElementFilter
{
    private readonly IList<Type> _types;

    public ElementMulticlassFilter(IList<Type> types, bool inverted = false) : base(inverted) => _types = types;

    internal override bool Test(Element element) => _types.Any(t => t.IsInstanceOfType(element));
}

public class ElementWorksetFilter : ElementFilter
{
    private readonly WorksetId _worksetId;

    public ElementWorksetFilter(WorksetId worksetId, bool inverted = false) : base(inverted) => _worksetId = worksetId;

    internal override bool Test(Element element) => element.WorksetId == _worksetId;
}

public class ElementIdSetFilter : ElementFilter
{
    private readonly HashSet<ElementId> _ids;

    public ElementIdSetFilter(ICollection<ElementId> ids) => _ids = ids.ToHashSet();

    internal override bool Test(Element element) => _ids.Contains(element.Id);
}

public class ExtensibleStorageFilter : ElementFilter
{
    private readonly Guid _schemaGuid;

    public ExtensibleStorageFilter(Guid schemaGuid) => _schemaGuid = schemaGuid;

    internal override bool Test(Element element) => element.EntitySchemas.Contains(_schemaGuid);
}

public class LogicalOrFilter : ElementFilter
{
    private readonly IList<ElementFilter> _filters;

    public LogicalOrFilter(ElementFilter filter1, ElementFilter filter2) : this(new List<ElementFilter> { filter1, filter2 }) { }

    public LogicalOrFilter(IList<ElementFilter> filters) => _filters = filters;

    internal override bool Test(Element element) => _filters.Any(f => f.PassesElement(element));
}

public class LogicalAndFilter : ElementFilter
{
    private readonly IList<ElementFilter> _filters;

    public LogicalAndFilter(ElementFilter filter1, ElementFilter filter2) : this(new List<ElementFilter> { filter1, filter2 }) { }

    public LogicalAndFilter(IList<ElementFilter> filters) => _filters = filters;

    internal override bool Test(Element element) => _filters.All(f => f.PassesElement(element));
}
