// Stand-in for the Revit API (RevitAPI.dll): a model held in memory. It keeps its elements by id,
// hands out new ids and refuses changes outside an open transaction, as the host does.
using Autodesk.Revit.Exceptions;

namespace Autodesk.Revit.DB;

public partial class Document
{
    private readonly Dictionary<long, Element> _elements = new();
    private readonly List<Action> _undo = new();
    private long _nextId = 1000;

    public Document()
    {
        ProjectInformation = Add(new ProjectInfo());
    }

    public string Title { get; internal set; } = "Project";

    public string PathName { get; internal set; } = string.Empty;

    public bool IsFamilyDocument { get; internal set; }

    public View ActiveView { get; internal set; }

    public Settings Settings { get; } = new();

    public ApplicationServices.Application Application { get; internal set; } = new();

    public Creation.Document Create => new(this);

    public Element GetElement(string uniqueId) => _elements.Values.FirstOrDefault(e => e.UniqueId == uniqueId);

    public Element GetElement(Reference reference) => reference == null ? null : GetElement(reference.ElementId);

    public ICollection<ElementId> Delete(ElementId elementId) => Delete(new List<ElementId> { elementId });

    /// <summary>Deletes the elements and what depends on them (elements hosted by or nested in them).</summary>
    public ICollection<ElementId> Delete(ICollection<ElementId> elementIds)
    {
        EnsureModifiable();
        var gone = new List<Element>();
        var queue = new Queue<Element>(elementIds.Select(GetElement).Where(e => e != null));
        while (queue.Count > 0)
        {
            var e = queue.Dequeue();
            if (gone.Contains(e)) continue;
            if (e is ProjectInfo) throw new Exceptions.ArgumentException("The project information cannot be deleted.");
            gone.Add(e);
            foreach (var d in _elements.Values.Where(x => x.DependsOn(e))) queue.Enqueue(d);
        }
        foreach (var e in gone)
        {
            _elements.Remove(e.Id.Value);
            e.OnDeleted();
        }
        Changed(() => { foreach (var e in gone) { _elements[e.Id.Value] = e; e.OnRestored(); } });
        return gone.Select(e => e.Id).ToList();
    }

    public void Regenerate() { }

    public WorksetTable GetWorksetTable() => new(this);

    internal Guid Guid { get; } = Guid.NewGuid();

    internal IEnumerable<Element> Elements => _elements.Values.ToList();

    /// <summary>Adds an element made by a creation member; refused outside a transaction.</summary>
    internal T AddElement<T>(T element, BuiltInCategory category = BuiltInCategory.INVALID) where T : Element
    {
        EnsureModifiable();
        if (category != BuiltInCategory.INVALID) element.Category = Settings.Categories.get_Item(category);
        if (IsWorkshared && element.WorksetId == WorksetId.InvalidWorksetId) element.WorksetId = ActiveWorksetId;
        Add(element);
        Changed(() => _elements.Remove(element.Id.Value));
        return element;
    }

    /// <summary>A name of the prefix followed by the first number no element of the document carries.</summary>
    internal string UniqueName(string prefix)
    {
        var n = 1;
        while (_elements.Values.Any(e => e.Name == prefix + n)) n++;
        return prefix + n;
    }

    internal WorksetId ActiveWorksetId { get; set; } = WorksetId.InvalidWorksetId;

    public bool IsWorkshared { get; private set; }

    /// <summary>True while a transaction is open: only then may the model change.</summary>
    public bool IsModifiable => OpenTransaction != null;

    public bool IsReadOnly { get; internal set; }

    public ProjectInfo ProjectInformation { get; }

    public Element GetElement(ElementId id) =>
        id != null && _elements.TryGetValue(id.Value, out var e) ? e : null;

    public void EnableWorksharing(string worksetNameGridLevel, string worksetName)
    {
        if (IsWorkshared) throw new Exceptions.InvalidOperationException("The document is already workshared.");
        IsWorkshared = true;
        Worksets.Add(new Workset(new WorksetId(Worksets.Count + 1), worksetNameGridLevel, WorksetKind.UserWorkset));
        Worksets.Add(new Workset(new WorksetId(Worksets.Count + 1), worksetName, WorksetKind.UserWorkset));
        ActiveWorksetId = Worksets[^1].Id;
        foreach (var e in _elements.Values.Where(e => e.WorksetId == WorksetId.InvalidWorksetId))
            e.WorksetId = e is Level ? Worksets[0].Id : ActiveWorksetId;
    }

    internal Transaction OpenTransaction { get; set; }

    internal List<Workset> Worksets { get; } = new();

    /// <summary>The user this session runs as (worksharing ownership).</summary>
    internal string UserName { get; set; } = "user";

    /// <summary>Element ownership in a workshared model: element id → user name.</summary>
    internal Dictionary<long, string> Owners { get; } = new();

    /// <summary>Elements changed in the central model since this copy last synchronised.</summary>
    internal HashSet<long> UpdatedInCentral { get; } = new();

    /// <summary>Refuses a change outside an open transaction, as the host does.</summary>
    internal void EnsureModifiable()
    {
        if (!IsModifiable)
            throw new ModificationOutsideTransactionException("Attempt to modify the model outside of transaction.");
    }

    /// <summary>Records how to take back a change, for a rollback of the open transaction.</summary>
    internal void Changed(Action undo) => _undo.Add(undo);

    internal int UndoMark => _undo.Count;

    internal void UndoTo(int mark)
    {
        for (var i = _undo.Count - 1; i >= mark; i--) _undo[i]();
        _undo.RemoveRange(mark, _undo.Count - mark);
    }

    internal void Accept() { if (OpenGroups == 0) _undo.Clear(); }

    private T Add<T>(T element) where T : Element
    {
        element.Id = new ElementId(_nextId++);
        element.Document = this;
        _elements.Add(element.Id.Value, element);
        return element;
    }
}
